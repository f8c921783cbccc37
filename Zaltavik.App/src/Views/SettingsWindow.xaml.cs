/*
 * Fills a settings form from the loaded AppSettings, lets the user edit it through controls and
 * sub-dialogs, and on Save writes the controls back, applies the result and only then persists it.
 * LoadAsync copies stored values into the controls and builds one HotkeyRowViewModel per known
 * action. _settings, _capturedApps and _hotkeys are working copies that the dialogs and key
 * handlers change in memory until Save. A search box filters the page by collapsing sections and
 * their children. The section index and the scroll position follow each other, with
 * _syncingSelection keeping one from re-triggering the other.
 */
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.App.Interop;
using Zaltavik.App.Sharing;
using Zaltavik.App.Startup;
using Zaltavik.App.ViewModels;
using Zaltavik.Core.Clipboard.SmartFolders;
using Zaltavik.Core.Hotkeys;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Wpf.Ui.Controls;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;

namespace Zaltavik.App.Views;

/// <summary>
/// A single scrollable page: a search box, a thin section index, and every
/// setting group laid out together. Filtering only changes visibility, so
/// nothing the user typed elsewhere is lost.
/// </summary>
public partial class SettingsWindow : FluentWindow
{
	private readonly ISettingsService _settingsService;
	private readonly SettingsApplier _applier;
	private readonly MainWindow _mainWindow;
	private readonly IServiceProvider _services;
	/// <summary>
	/// Working copy of the settings. It is a default instance until LoadAsync replaces it, and Save
	/// writes this same object.
	/// </summary>
	private AppSettings _settings = new();
	/// <summary>
	/// Chosen apps are kept apart from _settings and written into it only on Save, so a cancelled
	/// window leaves the loaded list untouched.
	/// </summary>
	private List<string> _capturedApps = [];
	/// <summary>
	/// Bound to HotkeyList once in the constructor; LoadAsync clears and refills it rather than
	/// replacing it, so the binding stays valid.
	/// </summary>
	private readonly ObservableCollection<HotkeyRowViewModel> _hotkeys = [];
	/// <summary>
	/// True only while LoadMcp fills the MCP controls, so the tag validation in McpTag_TextChanged
	/// does not fire on loaded text.
	/// </summary>
	private bool _loadingMcp;
	/// <summary>
	/// Set by ShowSmartFoldersSection and read by ApplyFilter, which keeps the Smart Folders part
	/// collapsed while this is false, whatever the query.
	/// </summary>
	private bool _smartFoldersAvailable;
	/// <summary>
	/// Raised while the scroll handler moves the index selection, so SectionList_SelectionChanged
	/// does not scroll the page back to that section's top.
	/// </summary>
	private bool _syncingSelection;
	/// <summary>
	/// Built lazily on the first ApplyFilter call, after InitializeComponent has created the
	/// section panels.
	/// </summary>
	private List<SectionEntry> _sections = [];

	public SettingsWindow(ISettingsService settingsService, SettingsApplier applier,
		MainWindow mainWindow, IServiceProvider services)
	{
		_services = services;
		_settingsService = settingsService;
		_applier = applier;
		_mainWindow = mainWindow;

		InitializeComponent();

		// The combo boxes show each choice record's Name and report its Value. Their ItemsSource
		// is set later, in LoadAsync and LoadShare.
		HotkeyList.ItemsSource = _hotkeys;
		LanguageBox.DisplayMemberPath = nameof(LanguageInfo.NativeName);
		LanguageBox.SelectedValuePath = nameof(LanguageInfo.Code);
		ThemeBox.DisplayMemberPath = "Name";
		ThemeBox.SelectedValuePath = "Value";
		OpenModeBox.DisplayMemberPath = "Name";
		OpenModeBox.SelectedValuePath = "Value";
		McpClientBox.DisplayMemberPath = "Name";
		McpClientBox.SelectedValuePath = "Value";
	}

	public async Task LoadAsync()
	{
		_settings = await _settingsService.LoadAsync();
		WorkspaceCatalog.Normalize(_settings);
		ShowActiveWorkspace();
		ClipboardManagerBox.IsChecked = _settings.ClipboardManagerEnabled;
		PopupToolkitBox.IsChecked = _settings.PopupToolkitFilter;
		MaxHistoryBox.Text = _settings.MaxHistoryItems.ToString();
		// The collection expression copies the stored list, so the captured-apps dialog never
		// edits the loaded settings directly.
		_capturedApps = [.. _settings.CapturedClipboardApps];
		CaptureOnlySelectedBox.IsChecked = _settings.CaptureOnlySelectedApps;
		ShowCapturedAppsCount();
		AutoLockBox.Text = _settings.VaultAutoLockMinutes.ToString();
		ClearSecondsBox.Text = _settings.ClipboardClearSeconds.ToString();
		// The start-with-Windows state is read from the live registration, not from the settings,
		// and is written back only after a successful save.
		StartWithWindowsBox.IsChecked = WindowsStartupRegistration.IsEnabled();

		LanguageBox.ItemsSource = Loc.Languages;
		LanguageBox.SelectedValue = Loc.Normalize(_settings.Language);
		ThemeBox.ItemsSource = ThemeChoices;
		ThemeBox.SelectedValue = _settings.Theme;
		OpenModeBox.ItemsSource = ModeChoices;
		OpenModeBox.SelectedValue = _settings.NoteOpenMode;

		RecycleBinDaysBox.ItemsSource = new List<KeyValuePair<int, string>>
		{
			new(7, Loc.F("settings.binDays", 7)),
			new(30, Loc.F("settings.binDays", 30)),
			new(90, Loc.F("settings.binDays", 90)),
			new(0, Loc.T("settings.binNever"))
		};
		// Stored values other than 0, 7, 30 or 90 show as 30. For example, 14 displays as 30 and
		// becomes 30 on the next Save.
		RecycleBinDaysBox.SelectedValue = (_settings.RecycleBinDays is 0 or 7 or 30 or 90)
			? _settings.RecycleBinDays : 30;
		DragDropBox.IsChecked = _settings.AllowDragDrop;
		// The width is snapped to a multiple of 20 and kept within 360–800. For example, 505 gives
		// 505/20 = 25.25, which rounds to 25 and so to 500, while 900 becomes 800.
		DockWidthSlider.Value = Math.Clamp(
			Math.Round(_settings.DockedWindowWidth / 20d) * 20d, 360d, 800d);
		// The slider works in percent. A stored 0.75 becomes 75, and 0.2 is clamped to 0.4 and
		// becomes 40. Save divides by 100 again.
		PopupOpacitySlider.Value = Math.Round(Math.Clamp(_settings.PopupOpacity, 0.4, 1d) * 100d);

		LoadMcp();
		LoadShare();
		ShowSmartFoldersSection();

		// One row per entry in HotkeyActions.All, with an empty gesture where none is stored.
		// Since Save rebuilds Hotkeys from these rows, stored actions that are not in that list
		// are dropped on save.
		_hotkeys.Clear();
		foreach (var (action, name) in HotkeyActions.All)
		{
			_settings.Hotkeys.TryGetValue(action, out var gesture);
			_hotkeys.Add(new HotkeyRowViewModel(action, name, gesture ?? string.Empty));
		}
		RefreshHotkeyWarnings();
	}

	/// <summary>
	/// The Smart Folders part of the clipboard section is shown only when the
	/// service offers at least one group.
	/// </summary>
	private void ShowSmartFoldersSection()
	{
		// Re-running the filter right away collapses or shows the Smart Folders part to match the
		// new flag.
		_smartFoldersAvailable = _services.GetRequiredService<SmartFolderService>().Groups.Count > 0;
		ApplyFilter();
	}

	private void BuildSectionList()
	{
		StackPanel[] panels =
		[
			SecGeneral, SecMcp, SecShare, SecShortcuts, SecPopup, SecClipboard, SecVault, SecAppearance
		];
		// Each panel's first child must be a TextBlock header, whose text becomes the index title.
		// The array order is the order of the index.
		_sections = [.. panels.Select(p => new SectionEntry(p, ((TextBlock)p.Children[0]).Text))];
		SectionList.ItemsSource = _sections;
		SectionList.SelectedIndex = 0;
	}

	private void SectionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
	{
		if (_syncingSelection || SectionList.SelectedItem is not SectionEntry entry)
			return;

		// Layout is forced first, so the position measured next reflects any visibility the filter
		// just changed.
		SettingsScroll.UpdateLayout();
		// The panel's top is measured within the scrolled content, so it can be used directly as
		// the vertical offset to scroll to.
		var top = entry.Panel.TranslatePoint(new Point(0, 0), SettingsPanel).Y;
		SettingsScroll.ScrollToVerticalOffset(Math.Max(0, top));
	}

	private void SettingsScroll_ScrollChanged(object? sender, ScrollChangedEventArgs e)
	{
		// VerticalChange is 0 on a resize-driven update (the content changed, not the
		// offset), which would otherwise wipe the selection on every window resize.
		if (e.VerticalChange == 0 && e.ExtentHeightChange == 0)
			return;

		SectionEntry? current = null;
		// Visible, not just has-a-top: after a search the hidden groups keep their
		// last layout position, so judging the top by position alone selects one of
		// them and scrolls the page back to it.
		foreach (var entry in _sections)
		{
			if (entry.Panel.Visibility != Visibility.Visible)
				continue;

			var top = entry.Panel.TranslatePoint(new Point(0, 0), SettingsPanel).Y;
			// A section counts as passed once its top is within 24 pixels of the viewport top.
			// Because the loop runs in page order, the last one that qualifies is the section
			// being read.
			if (top <= SettingsScroll.VerticalOffset + 24)
				current = entry;
		}

		// The last section can never reach the top of the viewport, so at the very
		// bottom it simply stays the previous one no matter how far they scroll.
		// Selecting it on the final offset keeps the index honest.
		if (SettingsScroll.VerticalOffset >= SettingsScroll.ScrollableHeight - 1
			&& SettingsScroll.ScrollableHeight > 0)
		{
			// If no section is visible, the earlier choice stands.
			current = _sections.LastOrDefault(s => s.Panel.Visibility == Visibility.Visible) ?? current;
		}

		if (current == null || ReferenceEquals(current, SectionList.SelectedItem))
			return;

		// The flag brackets only the assignment, so a later click on the index scrolls normally
		// again.
		_syncingSelection = true;
		SectionList.SelectedItem = current;
		_syncingSelection = false;
	}

	private void SearchBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyFilter();

	/// <summary>
	/// When a section's title matches, all its children stay visible; otherwise only the children
	/// whose collected text contains the query stay visible. An empty query shows everything except
	/// an unavailable Smart Folders part. The index is hidden while searching, and the page scrolls
	/// to the top after each change.
	/// </summary>
	private void ApplyFilter()
	{
		if (_sections.Count == 0)
			BuildSectionList();

		var query = SearchBox.Text.Trim();
		var any = false;

		foreach (var entry in _sections)
		{
			var show = query.Length == 0 || Contains(entry.Title, query);
			var match = false;
			// Children[0] is the section's own header; match the rest, and always keep the info bar.
			foreach (var child in ((Panel)entry.Panel).Children.OfType<FrameworkElement>().Skip(1))
			{
				// Worked out before the InfoBar test, so it is applied to every other child,
				// including when the query is empty.
				var available = child != SmartFoldersSection || _smartFoldersAvailable;
				if (child is InfoBar)
					continue;
				var matches = available && (show || Contains(CollectText(child), query));
				child.Visibility = matches ? Visibility.Visible : Visibility.Collapsed;
				// A matching plain TextBlock is shown but does not keep its section visible on its
				// own. A section whose only hit is descriptive text stays collapsed unless its
				// title matches.
				if (matches && child is not TextBlock) match = true;
			}
			show = query.Length == 0 || show || match;
			entry.Panel.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
			any |= show;
		}

		SectionList.Visibility = query.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
		NoResultsText.Visibility = any ? Visibility.Collapsed : Visibility.Visible;
		SettingsScroll.ScrollToTop();
	}

	private static bool Contains(string text, string query)
		=> text.Contains(query, StringComparison.CurrentCultureIgnoreCase);

	/// <summary>Collects the user-facing text of a control (and anything nested in it) for search.</summary>
	private string CollectText(object element)
	{
		var parts = new List<string>();
		Gather(element, parts);
		// The hotkey list's items are HotkeyRowViewModel objects, which Gather skips because they
		// are neither strings nor dependency objects, so their action names are added here.
		if (element == HotkeyList)
			parts.AddRange(_hotkeys.Select(h => h.Name));
		return string.Join(' ', parts);
	}

	/// <summary>
	/// Walks the logical tree recursively. Strings and TextBlocks end a branch, a CardControl adds
	/// its header, and a ContentControl adds string content before its children are walked.
	/// Repeated text does no harm because the result is only searched.
	/// </summary>
	private static void Gather(object? element, List<string> parts)
	{
		if (element is string s) { parts.Add(s); return; }
		if (element is TextBlock tb) { parts.Add(tb.Text); return; }
		if (element is not DependencyObject dep) return;

		if (element is CardControl card && card.Header is { } header) Gather(header, parts);
		if (element is ContentControl content && content.Content is string headerText) parts.Add(headerText);

		foreach (var child in LogicalTreeHelper.GetChildren(dep))
			Gather(child, parts);
	}

	private void ConfigureSmartFolders_Click(object sender, RoutedEventArgs e)
	{
		// The dialog works on the current groups and settings. Its choices are copied into
		// _settings only on OK and are saved only by Save.
		var dialog = new SmartFoldersDialog(
			_services.GetRequiredService<SmartFolderService>().Groups, _settings) { Owner = this };
		if (dialog.ShowDialog() != true) return;

		_settings.EnabledSmartFolderGroups = dialog.Enabled;
		_settings.SmartFolderOrder = dialog.Order;
		_settings.SmartFolderOptions = dialog.Options;
	}

	private void ShowActiveWorkspace()
	{
		var active = WorkspaceCatalog.GetActive(_settings);
		WorkspaceText.Text = active == null ? string.Empty : active.Name + " – " + active.Path;
	}

	private async void ManageWorkspaces_Click(object sender, RoutedEventArgs e)
	{
		// The mode is set and the dialog is loaded before it is shown modally. The settings are
		// reloaded afterwards whatever the dialog returned.
		var dialog = _services.GetRequiredService<WorkspacesDialog>();
		dialog.Owner = this;
		dialog.WindowStartupLocation = WindowStartupLocation.CenterOwner;
		dialog.ShowAsManager();
		await dialog.LoadAsync();
		dialog.ShowDialog();

		// The dialog saved the catalog itself; pick up its result.
		var fresh = await _settingsService.LoadAsync();
		WorkspaceCatalog.Normalize(fresh);
		// Only the workspace fields are taken from the reloaded settings, so edits still pending
		// in this window are kept.
		_settings.Workspaces = fresh.Workspaces;
		_settings.ActiveWorkspace = fresh.ActiveWorkspace;
		ShowActiveWorkspace();
	}

	private void ChooseCapturedApps_Click(object sender, RoutedEventArgs e)
	{
		// The dialog starts from the current working list, and its Result replaces that list only
		// on OK.
		var dialog = new CapturedAppsDialog(_capturedApps) { Owner = this };
		if (dialog.ShowDialog() != true)
			return;

		_capturedApps = dialog.Result;
		ShowCapturedAppsCount();
	}

	private void ConfigureToolkit_Click(object sender, RoutedEventArgs e)
	{
		// Tags already in use are handed to the dialog together with the current toolkit options,
		// and the edited values come back only on OK.
		var existingTags = _services.GetRequiredService<AdvancedSearchService>().GetTags();
		var dialog = new ToolkitOptionsDialog(_settings.ToolkitSecrets, _settings.ToolkitCodeBlocks,
			_settings.ToolkitPinned, _settings.ToolkitTags, existingTags) { Owner = this };
		if (dialog.ShowDialog() != true) return;

		_settings.ToolkitSecrets = dialog.Secrets;
		_settings.ToolkitCodeBlocks = dialog.CodeBlocks;
		_settings.ToolkitPinned = dialog.Pinned;
		_settings.ToolkitTags = dialog.Tags;
	}

	private void ShowCapturedAppsCount()
	{
		// The label is left blank when no app is chosen rather than showing a zero count.
		CapturedAppsCount.Text = _capturedApps.Count == 0
			? string.Empty
			: Loc.F("settings.capturedAppsCount", _capturedApps.Count);
	}

	private async void ChangePassword_Click(object sender, RoutedEventArgs e)
		=> await _mainWindow.ChangeMasterPasswordAsync(this);

	private void LoadShare()
	{
		ShareEnabledBox.IsChecked = _settings.NetworkSharingEnabled;
		SharePortBox.Text = _settings.NetworkSharingPort.ToString();
		ShareHostBox.DisplayMemberPath = "Name";
		ShareHostBox.SelectedValuePath = "Value";
		ShareHostBox.ItemsSource = ShareHostChoices;
		// Host mode is stored as a bool but shown as the ShareHostChoices values, where 1 means IP
		// address and 0 means host name.
		ShareHostBox.SelectedValue = _settings.NetworkSharingUseIpAddress ? 1 : 0;
		ShareExpiryBox.DisplayMemberPath = "Name";
		ShareExpiryBox.SelectedValuePath = "Value";
		ShareExpiryBox.ItemsSource = ShareExpiryChoices;
		// A stored expiry that is not among the choices shows as 5 minutes; for example, 30
		// displays as 5.
		ShareExpiryBox.SelectedValue = ShareExpiryChoices.Any(c => c.Value == _settings.NetworkSharingDefaultExpiryMinutes)
			? _settings.NetworkSharingDefaultExpiryMinutes : 5;
		ShareRevokeOnExitBox.IsChecked = _settings.NetworkSharingRevokeOnExit;

		var sharing = _services.GetRequiredService<NetworkSharingService>();
		// The status is read once when the form loads. Idle shows no text, and any status not
		// listed here shows the error text with its detail.
		ShareStatusText.Text = sharing.Status switch
		{
			ShareServerStatus.Off => Loc.T("share.status.off"),
			ShareServerStatus.Idle => string.Empty,
			ShareServerStatus.Running => Loc.F("share.status.running", sharing.StatusDetail),
			ShareServerStatus.NotPrivateNetwork => Loc.T("share.status.notPrivate"),
			ShareServerStatus.PortBusy => Loc.F("share.status.portBusy", sharing.StatusDetail),
			_ => Loc.F("share.status.error", sharing.StatusDetail)
		};
	}

	private void ShareShowList_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new SharedNotesWindow(
			_services.GetRequiredService<NetworkSharingService>(),
			_services.GetRequiredService<ClipboardWriter>())
		{ Owner = this };
		dialog.Show();
	}

	private void LoadMcp()
	{
		_loadingMcp = true;

		McpEnabledBox.IsChecked = _settings.McpEnabled;
		McpTagBox.Text = _settings.McpNoteTag;

		McpClientBox.ItemsSource = McpClientChoices;
		// The client choice is not stored in the settings, so each load starts at the first entry.
		McpClientBox.SelectedIndex = 0;

		_loadingMcp = false;

		ShowMcpTarget();
	}

	/// <summary>Says where the settings table lives, so the user knows which client the copy fits.</summary>
	private void ShowMcpTarget()
	{
		if (McpClientBox.SelectedValue is not McpClient client)
			return;

		// The text key is built from the enum name, for example "mcp.target.ClaudeCode".
		McpTargetText.Text = Loc.T("mcp.target." + client);
	}

	private void ShowMcpWarning(string? message)
	{
		McpWarning.Message = message ?? string.Empty;
		// The warning bar opens only when there is a non-empty message, so passing null both
		// clears and closes it.
		McpWarning.IsOpen = !string.IsNullOrEmpty(message);
	}

	private void McpTag_TextChanged(object sender, TextChangedEventArgs e)
	{
		if (_loadingMcp)
			return;

		// Checks the tag as the user types. Save repeats the same check and refuses to continue
		// while the tag is rejected.
		ShowMcpWarning(McpSettingsRules.IsRejectedTag(McpTagBox.Text) ? Loc.T("mcp.tagInvalid") : null);
	}

	private void McpShowLog_Click(object sender, RoutedEventArgs e)
	{
		var dialog = new McpLogWindow { Owner = this };
		dialog.Show();
	}

	private void McpMaintenance_Click(object sender, RoutedEventArgs e)
		=> MaintenanceFlow.RunForWorkspace(this);

	private void McpClient_SelectionChanged(object sender, SelectionChangedEventArgs e) => ShowMcpTarget();

	/// <summary>
	/// Copies the settings for the client picked in the dropdown, rather than a
	/// different one per button – Claude Desktop, Claude Code and VS Code all
	/// keep their MCP servers in different files (see McpClientConfig.cs).
	/// </summary>
	private async void McpCopyConfig_Click(object sender, RoutedEventArgs e)
	{
		if (McpClientBox.SelectedValue is not McpClient client)
			return;

		// Without the server executable there is nothing to configure, so a warning is shown and
		// the clipboard is left unchanged.
		var exe = McpServerLocator.Find();
		if (exe == null)
		{
			ShowMcpWarning(Loc.T("mcp.exeMissing"));
			return;
		}

		ShowMcpWarning(null);
		await _services.GetRequiredService<ClipboardWriter>()
			.SetTextAsync(McpClientConfig.Build(client, exe));
		// The target line switches to a copied message naming the client's settings location.
		McpTargetText.Text = Loc.F("mcp.copied", Loc.T("mcp.target." + client));
	}

	/// <summary>Gives the clicked box keyboard focus so it can record a shortcut.</summary>
	private void HotkeyBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
	{
		((FrameworkElement)sender).Focus();
		// Marking the press handled stops further handling of the click once focus is in the box.
		e.Handled = true;
	}

	private void HotkeyBox_PreviewKeyDown(object sender, KeyEventArgs e)
	{
		if (sender is not FrameworkElement { DataContext: HotkeyRowViewModel row })
			return;

		// Alt combinations arrive as System, IME input as ImeProcessed.
		var key = e.Key == Key.ImeProcessed ? e.ImeProcessedKey
			: e.Key == Key.System ? e.SystemKey
			: e.Key;
		// The modifiers come from the keyboard state at the moment of the press, not from the key
		// event itself.
		var modifiers = ToModifiers(Keyboard.Modifiers);

		// Let a bare Tab/Shift-Tab move focus on to the next box instead.
		if (key == Key.Tab && modifiers == HotkeyModifiers.None)
			return;

		// Every key other than a bare Tab is handled from here on, so nothing typed reaches the
		// box as text.
		e.Handled = true;

		// Modifier keys on their own wait for the main key.
		if (key is Key.None or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt
			or Key.LeftShift or Key.RightShift or Key.LWin or Key.RWin)
			return;

		if (modifiers == HotkeyModifiers.None)
		{
			// A bare Backspace or Delete clears the shortcut.
			if (key is Key.Back or Key.Delete)
			{
				row.Text = string.Empty;
				RefreshHotkeyWarnings();
			}
			// A bare Escape gives no warning.
			else if (key != Key.Escape)
				row.Warning = Loc.T("settings.shortcutNeedsModifier");
			return;
		}

		// The gesture's own text is parsed back so the row stores its normalised form. For
		// example, Ctrl+Shift+K gives Ctrl and Shift as modifiers with the main key K. If parsing
		// fails, the raw text is kept as typed.
		var typed = new HotkeyGesture(modifiers, key.ToString()).ToString();
		row.Text = HotkeyGesture.TryParse(typed, out var gesture) ? gesture.ToString() : typed;
		RefreshHotkeyWarnings();
	}

	private void HotkeyClear_Click(object sender, RoutedEventArgs e)
	{
		if (sender is not FrameworkElement { DataContext: HotkeyRowViewModel row })
			return;

		row.Text = string.Empty;
		RefreshHotkeyWarnings();
	}

	/// <summary>Maps WPF's modifier keys onto the hotkey modifiers.</summary>
	private static HotkeyModifiers ToModifiers(ModifierKeys keys)
	{
		var result = HotkeyModifiers.None;
		if (keys.HasFlag(ModifierKeys.Control)) result |= HotkeyModifiers.Ctrl;
		if (keys.HasFlag(ModifierKeys.Alt)) result |= HotkeyModifiers.Alt;
		if (keys.HasFlag(ModifierKeys.Shift)) result |= HotkeyModifiers.Shift;
		if (keys.HasFlag(ModifierKeys.Windows)) result |= HotkeyModifiers.Win;
		return result;
	}

	/// <summary>
	/// Clears each row's warning and then sets it again. A gesture used by another row names the
	/// first such row, so both rows of a clash warn about each other. Otherwise a Ctrl+Alt gesture
	/// gets the AltGr warning. Empty or unparseable rows get no warning.
	/// </summary>
	private void RefreshHotkeyWarnings()
	{
		foreach (var row in _hotkeys)
		{
			row.Warning = string.Empty;
			if (!HotkeyGesture.TryParse(row.Text, out var gesture))
				continue;

			var other = _hotkeys.FirstOrDefault(o => !ReferenceEquals(o, row)
				&& HotkeyGesture.TryParse(o.Text, out var parsed) && parsed == gesture);
			if (other != null)
				row.Warning = Loc.F("settings.sameShortcut", other.Name);
			else if (gesture.UsesCtrlAlt)
				row.Warning = Loc.T("settings.altGrWarning");
		}
	}

	/// <summary>
	/// Numbers are checked in form order, and the first invalid one stops Save with a message and
	/// focus, before anything is written. Then the tag is checked. Then every control is copied
	/// into _settings and applied. If shortcuts are reported as in use or invalid, only the hotkeys
	/// are rolled back and the window stays open, with the other values still written into
	/// _settings in memory.
	/// </summary>
	private async void Save_Click(object sender, RoutedEventArgs e)
	{
		ErrorText.Text = string.Empty;
		if (!TryReadNumber(MaxHistoryBox, Loc.T("settings.labelHistory"), 1, 10000, out var history)
			|| !TryReadNumber(AutoLockBox, Loc.T("settings.labelAutoLock"), 1, 1440, out var autoLock)
			|| !TryReadNumber(ClearSecondsBox, Loc.T("settings.labelClipboardClear"), 1, 3600, out var clearSeconds)
			|| !TryReadNumber(SharePortBox, Loc.T("share.port"), 1024, 65535, out var sharePort))
			return;

		if (McpSettingsRules.IsRejectedTag(McpTagBox.Text))
		{
			ErrorText.Text = Loc.T("mcp.tagInvalid");
			McpTagBox.Focus();
			return;
		}

		// Kept so rejected shortcuts can be rolled back.
		var previous = new Dictionary<string, string>(_settings.Hotkeys);
		_settings.McpEnabled = McpEnabledBox.IsChecked == true;
		_settings.McpNoteTag = McpTagBox.Text.Trim();
		_settings.NetworkSharingEnabled = ShareEnabledBox.IsChecked == true;
		_settings.NetworkSharingPort = sharePort;
		_settings.NetworkSharingUseIpAddress = ShareHostBox.SelectedValue is int hostMode && hostMode == 1;
		_settings.NetworkSharingDefaultExpiryMinutes = ShareExpiryBox.SelectedValue is int expiry ? expiry : 5;
		_settings.NetworkSharingRevokeOnExit = ShareRevokeOnExitBox.IsChecked == true;
		_settings.MaxHistoryItems = history;
		_settings.CapturedClipboardApps = _capturedApps;
		_settings.CaptureOnlySelectedApps = CaptureOnlySelectedBox.IsChecked == true;
		_settings.Language = Loc.Normalize(LanguageBox.SelectedValue as string);
		_settings.Theme = ThemeBox.SelectedValue is AppTheme theme ? theme : AppTheme.System;
		_settings.NoteOpenMode = OpenModeBox.SelectedValue is NoteOpenMode mode ? mode : NoteOpenMode.NotSet;
		_settings.PopupOpacity = PopupOpacitySlider.Value / 100d;
		_settings.VaultAutoLockMinutes = autoLock;
		_settings.ClipboardClearSeconds = clearSeconds;
		_settings.ClipboardManagerEnabled = ClipboardManagerBox.IsChecked == true;
		_settings.PopupToolkitFilter = PopupToolkitBox.IsChecked == true;
		_settings.AllowDragDrop = DragDropBox.IsChecked == true;
		_settings.RecycleBinDays = RecycleBinDaysBox.SelectedValue is int days ? days : 30;
		_settings.DockedWindowWidth = DockWidthSlider.Value;
		_settings.Hotkeys = _hotkeys.ToDictionary(r => r.Action, r => r.Text);

		var problems = SettingsApplier.DescribeProblems(
			_applier.Apply(_settings).Where(r => r.Status is HotkeyStatus.InUse or HotkeyStatus.Invalid));
		if (problems.Count > 0)
		{
			_settings.Hotkeys = previous;
			// Applying again brings the previous shortcuts back into effect after the rejected set
			// was tried.
			_applier.Apply(_settings);
			ErrorText.Text = string.Join(Environment.NewLine, problems);
			return;
		}

		try
		{
			await _settingsService.SaveAsync(_settings);
			// The startup registration changes only after the settings file is saved. If saving
			// throws, the registration is left as it was.
			WindowsStartupRegistration.SetEnabled(StartWithWindowsBox.IsChecked == true);
		}
		catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or SecurityException)
		{
			ErrorText.Text = Loc.F("settings.saveFailed", ex.Message);
			return;
		}

		Close();
	}

	private void Cancel_Click(object sender, RoutedEventArgs e) => Close();

	/// <summary>
	/// The range is inclusive at both ends. For example, a port of "80" fails the 1024 minimum. On
	/// failure the error names the label and the range, and focus moves to the box.
	/// </summary>
	private bool TryReadNumber(TextBox box, string label, int min, int max, out int value)
	{
		if (int.TryParse(box.Text.Trim(), out value) && value >= min && value <= max)
			return true;

		ErrorText.Text = Loc.F("settings.enterNumber", label, min, max);
		box.Focus();
		return false;
	}

	/// <summary>
	/// Static initialisers run once, so these labels are translated in the language active when the
	/// class is first used.
	/// </summary>
	private static readonly ThemeChoice[] ThemeChoices =
	[
		new(AppTheme.System, Loc.T("settings.themeSystem")),
		new(AppTheme.Light, Loc.T("settings.themeLight")),
		new(AppTheme.Dark, Loc.T("settings.themeDark"))
	];

	private static readonly ModeChoice[] ModeChoices =
	[
		new(NoteOpenMode.NotSet, Loc.T("settings.modeNotSet")),
		new(NoteOpenMode.Edit, Loc.T("settings.modeEdit")),
		new(NoteOpenMode.Preview, Loc.T("settings.modePreview"))
	];

	private sealed record ThemeChoice(AppTheme Value, string Name);

	private sealed record ModeChoice(NoteOpenMode Value, string Name);

	private static readonly McpClientChoice[] McpClientChoices =
	[
		new(McpClient.ClaudeDesktop, "Claude Desktop"),
		new(McpClient.ClaudeCode, "Claude Code"),
		new(McpClient.VsCode, "VS Code")
	];

	private sealed record McpClientChoice(McpClient Value, string Name);

	/// <summary>
	/// ToString returns the title, so the section index can show each entry as its title.
	/// </summary>
	private sealed record SectionEntry(StackPanel Panel, string Title)
	{
		public override string ToString() => Title;
	}

	/// <summary>
	/// The values 0 and 1 are what Save reads back as the host mode.
	/// </summary>
	private static readonly ShareChoice[] ShareHostChoices =
	[
		new(0, Loc.T("share.hostName")),
		new(1, Loc.T("share.hostIp"))
	];

	/// <summary>
	/// Values are in minutes; 0 is the entry labelled as never expiring.
	/// </summary>
	private static readonly ShareChoice[] ShareExpiryChoices =
	[
		new(5, Loc.T("share.menu5m")),
		new(60, Loc.T("share.menu1h")),
		new(480, Loc.T("share.menu8h")),
		new(1440, Loc.T("share.menu1d")),
		new(10080, Loc.T("share.menu7d")),
		new(0, Loc.T("share.menuNever"))
	];

	private sealed record ShareChoice(int Value, string Name);
}
