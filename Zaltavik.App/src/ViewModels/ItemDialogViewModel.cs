using CommunityToolkit.Mvvm.ComponentModel;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Viewmodel of the single Create / Move / Delete dialog: the shared
/// folder+note picker plus, for create, a title and an inline content editor.
/// Pure logic (no window) so it is unit-testable.
/// </summary>
public sealed partial class ItemDialogViewModel : ObservableObject
{
    /// <summary>Character cap for the read-only delete preview.</summary>
    private const int PreviewMaxChars = 600;

    private readonly ITemplateService _templateService;
    private readonly FolderTemplateAssignments _templateAssignments;
    private readonly IVaultService _vault;

    public DestinationPickerViewModel Picker { get; }

    private ItemDialogRequest _request =
        new(ItemDialogMode.Move, string.Empty, string.Empty, string.Empty, null, null, null, string.Empty, string.Empty, false, string.Empty, false);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowDestinationLine))]
    private bool _showPicker = true;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowContentBox), nameof(ShowStructuredMessage), nameof(ShowStructuredHint))] private bool _templateStructured;
    private int _templateRefresh;
    private NoteTemplate? _effectiveTemplate;

    [ObservableProperty] private TemplateChoice? _selectedTemplate;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(TemplateEditable))] private bool _templateLocked;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(CanAccept))] private string _title = string.Empty;
    [ObservableProperty] private string _previewMarkdown = string.Empty;
    [ObservableProperty] private string _content = string.Empty;
    private string _fullText = string.Empty;
    [ObservableProperty] private IReadOnlyList<TemplateChoice> _templates = [];
    [ObservableProperty] private string _errorMessage = string.Empty;

    public ItemDialogViewModel(DestinationPickerViewModel picker, ITemplateService templateService, FolderTemplateAssignments templateAssignments, IVaultService vault)
    {
        Picker = picker;
        _templateService = templateService;
        _templateAssignments = templateAssignments;
        _vault = vault;
        picker.PropertyChanged += OnPickerChanged;
    }

    // ─── Request-driven display ──────────────────────────────────────────────

    public string WindowTitle => _request.WindowTitle;
    public string ConfirmText => _request.ConfirmText;
    public string Summary => _request.Summary;
    public bool ShowSummary => Summary.Length > 0;

    public bool ShowNewItemFields => _request.Mode is ItemDialogMode.New or ItemDialogMode.NewFromText;
    /// <summary>Create only: the title field + content text box.</summary>
    public bool ShowContent => ShowNewItemFields;

    /// <summary>Move/Delete show a disabled version of the normal editor.</summary>
    public bool IsContentReadOnly => !_request.ContentEditable;

    private bool IsEmptyNewItem => ShowNewItemFields && _request.Content.Length == 0;

    /// <summary>Hide the empty content editor for compact structured templates.</summary>
    public bool ShowContentBox => ShowContent && (!IsEmptyNewItem || !TemplateStructured);

    public bool ShowStructuredMessage => ShowContent && IsEmptyNewItem && TemplateStructured;

    public bool ShowStructuredHint => ShowContent && !IsEmptyNewItem && TemplateStructured;

    /// <summary>
    /// New items whose picker is collapsed show a read-only destination line
    /// instead of the picker.
    /// </summary>
    public bool ShowDestinationLine => !ShowPicker && ShowNewItemFields;

    /// <summary>
    /// The read-only destination line: "root › folder › …" built from the
    /// area's root label and the destination's folder names as shown in the tree.
    /// </summary>
    public string DestinationText
    {
        get
        {
            var destination = Picker.Destination;
            return destination is null
                ? string.Empty
                : string.Join(" › ",
                    new[] { Loc.T(destination.Area == NoteArea.Projects ? "common.projects" : destination.Area == NoteArea.Vault ? "common.vault" : "common.notes") }
                        .Concat(FolderNames(destination.FolderPath)));
        }
    }

    /// <summary>
    /// Maps each path prefix to its tree header, for example "a/b" yields the headers of "a" and
    /// "a/b"; a prefix missing from the tree falls back to its raw segment. Matching ignores case.
    /// </summary>
    private IEnumerable<string> FolderNames(string folderPath)
    {
        var nodes = FolderTreeBuilder.Walk(Picker.Roots).ToList();
        var prefix = string.Empty;
        // Empty segments from leading, trailing or doubled slashes are skipped, and an empty path
        // adds nothing after the root label.
        foreach (var segment in folderPath.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            prefix = prefix.Length == 0 ? segment : prefix + "/" + segment;
            // Copied per iteration so the lambda captures this prefix and not the variable that
            // keeps changing.
            var path = prefix;
            yield return nodes.FirstOrDefault(n => n.FolderPath.Equals(path, StringComparison.OrdinalIgnoreCase))?.Header ?? segment;
        }
    }

    /// <summary>
    /// The template dropdown is editable unless the picked node already fixes
    /// the document kind.
    /// </summary>
    public bool TemplateEditable => !TemplateLocked;

    /// <summary>
    /// The Move-type safety hint when the destination's storage type differs
    /// from the moved note's: to Notes a vault note is decrypted to plain
    /// Markdown, to Vault a Notes note is encrypted. Same storage → none.
    /// </summary>
    public string WarningText
    {
        get
        {
            var destination = Picker.Destination;
            var sourceArea = _request.SourceArea;
            // No source area means the item is not being moved, so no storage change can occur.
            if (destination is null || sourceArea is null)
            {
                return string.Empty;
            }

            if (destination.Area == NoteArea.Vault && sourceArea != NoteArea.Vault)
            {
                return Loc.T("move.toVaultWarning");
            }

            return destination.Area != NoteArea.Vault && sourceArea == NoteArea.Vault
                ? Loc.T("move.toNotesWarning")
                : string.Empty;
        }
    }

    public bool HasWarning => WarningText.Length > 0;

    /// <summary>Delegates to the picker — the same rule as picking a node.</summary>
    public bool CanAccept => Picker.CanAccept;

    public async Task InitializeAsync(ItemDialogRequest request)
    {
        _request = request;
        _fullText = request.Content;

        Title = request.Title;
        ErrorMessage = request.Error;
        // The picker is forced open when there is an error to fix, and for every mode other than
        // creating, because only new items can use the collapsed destination line.
        ShowPicker = !request.DestinationCollapsed || request.Error.Length > 0
            || request.Mode is not (ItemDialogMode.New or ItemDialogMode.NewFromText);
        // Only read-only previews are cut; the full text is kept in _fullText so a Move or Delete
        // still carries the untruncated content in the result. With 600 as the cap, 601 characters
        // or more give 600 plus an ellipsis.
        Content = !request.ContentEditable && request.Content.Length > PreviewMaxChars
            ? request.Content[..PreviewMaxChars] + "…"
            : request.Content;
        // These properties read the request directly and have no backing field, so they are raised
        // by hand once it is replaced.
        foreach (var property in new[]
                 {
                     nameof(WindowTitle), nameof(ConfirmText), nameof(Summary), nameof(ShowSummary),
                     nameof(ShowNewItemFields), nameof(ShowContent), nameof(IsContentReadOnly), nameof(ShowContentBox), nameof(ShowStructuredMessage), nameof(ShowStructuredHint)
                 })
        {
            OnPropertyChanged(property);
        }

        // Only a Move passes the source area, so the picker can judge cross-area moves; create and
        // delete pass null.
        await Picker.InitializeAsync(
            request.Initial,
            request.MovingFolder,
            request.Mode != ItemDialogMode.Move ? null : request.SourceArea);

        if (ShowNewItemFields)
        {
            // Entry 0 is the folder default and carries a null template, so a null in the result
            // means the folder's rule decides.
            var list = (await _templateService.ListAsync()).Templates;
            // First entry = the folder's default template; its label is
            // recomputed on every destination change.
            var choices = new List<TemplateChoice> { new(Loc.T("main.defaultForFolder"), null) };
            choices.AddRange(list.Select(t => new TemplateChoice(t.Name, t)));
            Templates = choices;
            SelectedTemplate = choices[0];
            await RefreshTemplateAsync();
        }

        RaiseDestinationDependents();
    }

    /// <summary>
    /// Tries to unlock the vault; on success the picker reloads so its
    /// placeholder resolves. Returns an error message, or null on success.
    /// </summary>
    public async Task<string?> UnlockVaultAsync(string password)
    {
        try
        {
            await _vault.UnlockAsync(password);
        }
        catch (InvalidVaultPasswordException)
        {
            return Loc.T("vault.wrongPassword");
        }
        catch (VaultNotSetUpException)
        {
            return Loc.T("vault.notSetUp");
        }
        catch (CorruptVaultFileException ex)
        {
            return Loc.F("main.vaultDataDamaged", ex.Message);
        }

        // Reloaded only after a successful unlock; any other exception from UnlockAsync propagates
        // to the caller.
        await Picker.ReloadAsync();
        return null;
    }

    public bool IsVaultSetUp => _vault.IsSetUp;

    /// <summary>
    /// The result for the confirmed dialog, or null while no acceptable destination is chosen.
    /// </summary>
    public ItemDialogResult? BuildResult()
    {
        // Both checks are needed: a destination can exist while the picker still refuses it.
        var destination = Picker.Destination;
        if (destination is null || !Picker.CanAccept)
        {
            return null;
        }

        return new ItemDialogResult(
            destination,
            Title.Trim(),
            ShowNewItemFields && !TemplateLocked ? SelectedTemplate?.Template : null,
            ShowContentBox
                ? _request.ContentEditable ? Content : _fullText
                : string.Empty);
    }

    partial void OnTitleChanged(string value) => UpdatePreview();

    /// <summary>
    /// Fire-and-forget; RefreshStructuredAsync catches the expected storage and vault errors
    /// itself.
    /// </summary>
    partial void OnSelectedTemplateChanged(TemplateChoice? value) => _ = RefreshStructuredAsync();

    private void OnPickerChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(DestinationPickerViewModel.Destination)
            or nameof(DestinationPickerViewModel.SelectedNode))
        {
            RaiseDestinationDependents();
            if (ShowNewItemFields)
            {
                // Not awaited; overlapping calls are resolved by the refresh counter in
                // RefreshTemplateAsync.
                _ = RefreshTemplateAsync();
            }
        }
    }

    /// <summary>
    /// New items: resolves the effective template (the chosen one or the
    /// folder's default) and whether it is structured.
    /// </summary>
    private async Task RefreshStructuredAsync()
    {
        if (!ShowNewItemFields)
        {
            return;
        }

        try
        {
            var template = SelectedTemplate?.Template;
            // The folder's own template is looked up only for an acceptable destination, so an
            // unusable node never drives the structured state.
            if (template is null && Picker.Destination is { } destination && Picker.CanAccept)
            {
                template = await _templateService.GetForFolderAsync(
                    NoteAreas.FolderName(destination.Area), destination.FolderPath);
            }

            _effectiveTemplate = template;
            // A template that puts content in a code block still shows the editor, even when it is
            // structured.
            TemplateStructured = template is not null && template.IsStructured()
                        && !template.PutsContentInCodeBlock();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or VaultLockedException)
        {
            _effectiveTemplate = null;
            TemplateStructured = false;
        }

        UpdatePreview();
    }

    private void UpdatePreview()
    {
        // The preview is built only while the empty structured message is visible; in every other
        // state it is cleared.
        if (!ShowStructuredMessage || _effectiveTemplate is not { } template || Picker.Destination is not { } destination)
        {
            PreviewMarkdown = string.Empty;
            return;
        }

        // An empty or whitespace title still gives a preview, titled with the area's default
        // new-item name.
        var title = Title.Trim().Length > 0 ? Title.Trim() : Loc.T(destination.Area == NoteArea.Projects ? "main.newDocument" : "main.newNote");
        try
        {
            // The last argument marks vault destinations, so the preview matches how the note
            // would be created there.
            PreviewMarkdown = _templateService.CreateNote(template, title, destination.FolderPath, null, destination.Area == NoteArea.Vault).Content;
        }
        catch (ArgumentException)
        {
            PreviewMarkdown = string.Empty;
        }
    }

    private void RaiseDestinationDependents()
    {
        OnPropertyChanged(nameof(CanAccept));
        OnPropertyChanged(nameof(WarningText));
        OnPropertyChanged(nameof(HasWarning));
        OnPropertyChanged(nameof(DestinationText));
    }

    /// <summary>
    /// Locks the template when the picked node fixes the document kind, and
    /// relabels the default entry after the destination folder's rule.
    /// </summary>
    private async Task RefreshTemplateAsync()
    {
        TemplateLocked = Picker.SelectedNode?.DocKind is not null;
        // The lock state is updated even when the relabel is skipped, so the dropdown follows the
        // selected node at once.
        if (Templates.Count == 0 || Picker.Destination is not { } destination || !Picker.CanAccept)
        {
            return;
        }

        var refresh = ++_templateRefresh;
        try
        {
            var defaultLabel = await DefaultTemplateLabel.BuildAsync(
                _templateService, _templateAssignments,
                NoteAreas.FolderName(destination.Area), destination.FolderPath);
            // A destination change that lands while the label is still being built starts a newer
            // refresh; only the latest one may rewrite the list, so a slow earlier folder's label
            // never overwrites the current one.
            if (refresh != _templateRefresh || Templates.Count == 0)
            {
                return;
            }

            // Captured before the list is replaced: a new list instance means the old default
            // entry no longer compares equal, so this decides whether the selection should follow
            // the relabelled default.
            var atDefault = SelectedTemplate is null || SelectedTemplate == Templates[0];
            var choices = Templates.ToList();
            choices[0] = new TemplateChoice(defaultLabel, null);
            Templates = choices;
            // A locked template always sits on the default entry, since the picked node already
            // fixes the document kind and any explicit choice is discarded in the result.
            if (atDefault || TemplateLocked)
            {
                SelectedTemplate = choices[0];
            }

            await RefreshStructuredAsync();
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException or ArgumentException or VaultLockedException)
        {
            // Unreadable destination folder — keep the current entry.
        }
    }
}
