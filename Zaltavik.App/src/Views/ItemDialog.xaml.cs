using System.Runtime.InteropServices;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using Zaltavik.App.ViewModels;
using Zaltavik.App.Startup;
using Zaltavik.App.Editor;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Logging;
using Zaltavik.Core.Markdown;

namespace Zaltavik.App.Views;

/// <summary>
/// The new-file/new-folder/new-project dialog. Interaction stays here: validation and
/// OK/Cancel behavior belong to the window, not a shared control.
/// </summary>
public partial class ItemDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly ItemDialogViewModel _viewModel;
    private readonly ThemeService _theme;
    /// <summary>
    /// Debounces preview rendering: each relevant change restarts the 250 ms timer, so only a pause
    /// in typing renders.
    /// </summary>
    private readonly DispatcherTimer _previewTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };
    private readonly PreviewHost _previewHost;
    private readonly MarkdownHtmlRenderer _renderer;
    private ItemDialogResult? _result;

    /// <summary>Picker panel width when shown (beside the form).</summary>
    private const double PickerWidth = 340.0;

    public ItemDialog(ItemDialogViewModel viewModel, ThemeService theme, IAppLogger logger)
    {
        _viewModel = viewModel;
        _theme = theme;
        DataContext = viewModel;
        InitializeComponent();
        _previewHost = new PreviewHost(TemplatePreview, logger, null);
        // Markdown templates preview through the same renderer and highlighter as the
        // workbench preview.
        _renderer = new MarkdownHtmlRenderer((language, code) =>
            EditorHighlighting.HighlightToHtml(language, code, theme.IsDark));
        // Disposes the WebView2 on close and stops the timer so a pending tick cannot render into
        // a disposed control.
        Closed += (_, _) => { _previewTimer.Stop(); TemplatePreview.Dispose(); };
        // Stopped on tick so each burst of changes renders once.
        _previewTimer.Tick += (_, _) => { _previewTimer.Stop(); RenderPreview(); };
        viewModel.PropertyChanged += (_, e) =>
        {
            // Only the Markdown template branch reads the rendered preview; re-rendering
            // on every body keystroke for other kinds would be wasted work.
            if (e.PropertyName is nameof(ItemDialogViewModel.PreviewMarkdown) or nameof(ItemDialogViewModel.ShowStructuredMessage))
            {
                _previewTimer.Stop();
                _previewTimer.Start();
            }
        };
    }

    private void RenderPreview()
    {
        // Toggling ShowStructuredMessage off also reaches here and renders nothing.
        if (!_viewModel.ShowStructuredMessage)
            return;
        var dark = _theme.IsDark;
        TemplatePreview.DefaultBackgroundColor = dark ? Color.FromArgb(30, 30, 30) : Color.White;
        _previewHost.ShowHtml(_renderer.RenderPage(_viewModel.PreviewMarkdown, dark, false, "https://zaltavik-assets.local/mermaid.min.js"));
    }

    /// <summary>Shows the dialog and returns the chosen destination/content, or
    /// <see langword="null"/> when cancelled.</summary>
    public async Task<ItemDialogResult?> AskAsync(ItemDialogRequest request, Window? owner = null)
    {
        // The view model must be initialized before the layout, since ApplyPickerLayout and the
        // sizing read ShowPicker and ShowNewItemFields.
        await _viewModel.InitializeAsync(request);
        ApplyPickerLayout();
        // A hidden owner is ignored and the dialog stays centred on screen.
        if (owner is { IsVisible: true })
        {
            Owner = owner;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
        }
        // Picker width plus the 12 px gap column, e.g. 620 + 340 + 12 = 972 wide.
        var pickerExtra = _viewModel.ShowPicker ? PickerWidth + 12.0 : 0.0;
        // Templates/project keep the form-only width; item creation widens for the picker.
        (Width, Height) = request.Mode is ItemDialogMode.CreateTemplate or ItemDialogMode.CreateProject
            ? (480, 520)
            : (620 + pickerExtra, 560);
        // Fields first when creating; the picker first on the move/link flows, so the
        // arrow keys navigate rather than typing into the filter. The move dialog opens
        // modal over the folder picker (which owns the parent); activating the dialog
        // itself on load keeps it visibly in front of that parent.
        Loaded += (_, _) =>
        {
            Activate();
            if (_viewModel.ShowNewItemFields)
            {
                TitleBox.Focus();
                TitleBox.SelectAll();
            }
            else
            {
                Picker.FocusTree();
            }
        };
        // Blocks until closed; _result is set only by OK with a valid result, otherwise null.
        ShowDialog();
        return _result;
    }

    /// <summary>Collapses the picker column for modes that don't need it, so the form
    /// keeps its original width.</summary>
    private void ApplyPickerLayout()
    {
        // Without the new-item fields the picker fills the whole width and the right form side
        // collapses.
        if (!_viewModel.ShowNewItemFields)
        {
            PickerColumn.MinWidth = 0;
            PickerColumn.Width = new GridLength(1, GridUnitType.Star);
            GapColumn.Width = new GridLength(0);
            RightColumn.MinWidth = 0;
            RightColumn.Width = new GridLength(0);
            RightPanel.Visibility = Visibility.Collapsed;
            PickerSplitter.Visibility = Visibility.Collapsed;
            return;
        }
        var showPicker = _viewModel.ShowPicker;
        PickerBorder.Visibility = showPicker ? Visibility.Visible : Visibility.Collapsed;
        PickerSplitter.Visibility = showPicker ? Visibility.Visible : Visibility.Collapsed;
        // Splitter drags cannot shrink the picker below 240 px while it is shown.
        PickerColumn.MinWidth = showPicker ? 240 : 0;
        PickerColumn.Width = new GridLength(showPicker ? PickerWidth : 0);
        GapColumn.Width = new GridLength(showPicker ? 12 : 0);
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // A null result keeps the dialog open; the view model is expected to report why through
        // ErrorMessage.
        var result = _viewModel.BuildResult();
        if (result == null)
            return;
        _result = result;
        DialogResult = true;
    }

    /// <summary>Opens the vault password prompt from the new-item dialog and unlocks
    /// the vault. A wrong password reprompts so the prompt keeps coming back until the
    /// user types the right one or cancels.</summary>
    private async void Picker_UnlockRequested(object? sender, EventArgs e)
    {
        // Clears any earlier error so only this attempt's message shows.
        _viewModel.ErrorMessage = string.Empty;
        if (!_viewModel.IsVaultSetUp)
        {
            _viewModel.ErrorMessage = Loc.T("vault.notSetUp");
            return;
        }
        string? reason = null;
        // Loops until the password prompt is cancelled (null) or unlocking returns no failure
        // reason; each failure reason is shown in the next prompt.
        while (true)
        {
            var password = VaultPasswordDialog.AskPassword(this, reason);
            if (password is null)
                return;
            reason = await _viewModel.UnlockVaultAsync(password);
            if (reason is null)
                return;
        }
    }
}
