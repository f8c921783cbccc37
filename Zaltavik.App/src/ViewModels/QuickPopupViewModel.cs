using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

public sealed partial class QuickPopupViewModel : ObservableObject
{
    private const int MaxResults = 200;

    private readonly IClipboardHistory _history;
    private readonly ClipboardManagerSwitch _clipboardSwitch;
    private readonly ClipboardPinService _pinService;
    private readonly SearchService _searchService;
    private readonly IVaultService _vault;
    private readonly SynchronizationContext? _uiContext;

    /// <summary>The row selected in the popup, or null.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(SelectedPreview), nameof(ShowPreview))]
    private PopupItem? _selectedItem;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsClipboardTab), nameof(IsNotesTab),
        nameof(IsVaultTab), nameof(ShowVaultPrompt), nameof(ShowResults),
        nameof(VaultPromptText), nameof(EmptyText), nameof(ShowPreview))]
    private PopupTab _selectedTab;

    /// <summary>The row the open field list belongs to, to keep it open when the list refreshes.</summary>
    private string? _fieldListKey;

    /// <summary>
    /// True while a note's fields are shown instead of the notes list.
    /// </summary>
    /// <remarks>
    /// This replaces the list rather than floating above it, since it can
    /// hold as many fields as the note has and the popup is sized for a
    /// search box.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowResults), nameof(ShowPreview))]
    private bool _isFieldListOpen;

    /// <summary>The highlighted row of the open field list, moved with the arrow keys.</summary>
    [ObservableProperty]
    private PopupFieldItem? _selectedField;

    /// <summary>The open field list's rows.</summary>
    public IReadOnlyList<PopupFieldItem> FieldItems { get; private set; } = Array.Empty<PopupFieldItem>();

    /// <summary>True while neither the vault prompt nor the field list replaces the list.</summary>
    public bool ShowResults => !ShowVaultPrompt && !IsFieldListOpen;

    /// <summary>Whether the selected row has anything to open a field list over, for the footer hint.</summary>
    public bool CanOpenFieldList
    {
        get
        {
            Note? note = SelectedItem?.Note;
            return note is not null
                && (NoteFieldText.CopyableFields(note).Count > 0
                    || NoteCodeBlocks.Get(note.Content).Count > 0);
        }
    }

    /// <summary>
    /// The rows an open field list holds, in the order the keys name them:
    /// the copyable fields first, then one row per code block.
    /// </summary>
    private static List<PopupFieldItem> BuildRows(Note note)
    {
        string? defaultName = NoteDefaultField.Get(note);
        var rows = new List<PopupFieldItem>();
        foreach (string name in NoteFieldText.CopyableFields(note))
            rows.Add(PopupFieldItem.FromField(note, name, rows.Count + 1, name == defaultName));

        int codeIndex = 0;
        foreach (NoteCodeBlock block in NoteCodeBlocks.Get(note.Content))
            rows.Add(PopupFieldItem.FromCodeBlock(note, block, rows.Count + 1, ++codeIndex));
        return rows;
    }

    /// <summary>
    /// Opens the selected row's fields when it has any to open.
    /// </summary>
    /// <returns>
    /// True if the popup now shows the field list.
    /// </returns>
    public bool OpenFieldList()
    {
        // Opening again while a list is already open keeps the current list and highlight.
        if (IsFieldListOpen) return true;
        // The null selection and rows without a note (clips) are rejected together.
        if (SelectedItem is not { Note: { } note }) return false;
        if (ShowVaultPrompt) return false;

        var rows = BuildRows(note);
        if (rows.Count == 0) return false;

        // The highlight lands on the row's own field or the note's default
        // one, not always the first row.
        string? preferred = SelectedItem.FieldName ?? NoteDefaultField.Get(note);
        // FieldItems is a plain property, so the change is raised by hand.
        FieldItems = rows;
        OnPropertyChanged(nameof(FieldItems));
        // Code-block rows are excluded, so a field name that matches a code block's name can't
        // take the highlight. FieldItems[0] is safe because rows.Count was checked above.
        SelectedField = FieldItems.FirstOrDefault(f => !f.IsCode && f.Name == preferred) ?? FieldItems[0];
        FieldListTitle = note.Title;
        // Recorded so Refresh can tell whether the row this list belongs to is still selected.
        _fieldListKey = SelectedItem.Key;
        IsFieldListOpen = true;
        return true;
    }

    public void CloseFieldList()
    {
        if (!IsFieldListOpen) return;
        // The flag is cleared first, so ShowResults and ShowPreview update before the rows are
        // emptied.
        IsFieldListOpen = false;
        FieldItems = Array.Empty<PopupFieldItem>();
        OnPropertyChanged(nameof(FieldItems));
        SelectedField = null;
        FieldListTitle = string.Empty;
        _fieldListKey = null;
    }

    public void MoveFieldSelection(int delta)
    {
        if (FieldItems.Count == 0) return;
        // Index -1 with no selection means a delta of +1 lands on the first row. The clamp then
        // keeps the result inside the list at both ends.
        int index = SelectedField is null ? -1 : FieldItems.ToList().IndexOf(SelectedField);
        SelectedField = FieldItems[Math.Clamp(index + delta, 0, FieldItems.Count - 1)];
    }

    /// <returns>The row with that 1-based number, or null.</returns>
    public PopupFieldItem? FieldByNumber(int number) =>
        number >= 1 && number <= 9 && number <= FieldItems.Count ? FieldItems[number - 1] : null;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    private string _query = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowEmpty), nameof(EmptyText))]
    private IReadOnlyList<PopupItem> _items = Array.Empty<PopupItem>();

    [ObservableProperty] private string _fieldListTitle = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    private bool _onlyPinned;

    /// <summary>
    /// Whether to show only the clips the toolkit marks worth keeping.
    /// </summary>
    /// <remarks>
    /// Reset to <see cref="ToolkitOnlyDefault"/> each time the popup opens.
    /// </remarks>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(EmptyText))]
    private bool _toolkitOnly = true;

    public bool ToolkitOnlyDefault { get; set; } = true;

    /// <summary>
    /// Which items the toolkit filter treats as worth keeping.
    /// </summary>
    public ToolkitCriteria ToolkitCriteria { get; set; } = ToolkitCriteria.Default;

    public QuickPopupViewModel(IClipboardHistory history, ClipboardPinService pinService,
        SearchService searchService, NoteIndex noteIndex, IVaultService vault,
        ClipboardManagerSwitch clipboardSwitch)
    {
        _clipboardSwitch = clipboardSwitch;
        // Raised from the switch's own thread, so it is posted to the UI thread like the other
        // events.
        clipboardSwitch.Changed += (_, _) => PostToUi(() =>
        {
            OnPropertyChanged(nameof(ClipboardEnabled));
            // Switching the manager off while "Clipboard" is the current
            // tab would leave it empty with no way in.
            if (!clipboardSwitch.Enabled && SelectedTab == PopupTab.Clipboard)
                SelectedTab = PopupTab.Notes;
        });
        _history = history;
        _pinService = pinService;
        _searchService = searchService;
        _vault = vault;
        // Captured at construction, so the view model must be created on the UI thread for events
        // to be marshalled. If no context is captured, every handler runs inline on the raising
        // thread.
        _uiContext = SynchronizationContext.Current;

        history.Changed += (_, _) => RefreshOnUiThread();
        noteIndex.Changed += (_, _) => RefreshOnUiThread();
        vault.StateChanged += (_, _) => PostToUi(() =>
        {
            // The field list is open over a decrypted note: locking has to close it.
            if (!vault.IsUnlocked) CloseFieldList();
            OnPropertyChanged(nameof(ShowResults));
            OnPropertyChanged(nameof(ShowVaultPrompt));
            OnPropertyChanged(nameof(VaultPromptText));
            OnPropertyChanged(nameof(CanUnlockVault));
            // The selection is dropped because the list's contents change entirely between the
            // locked and unlocked states.
            Refresh(keepSelection: false);
        });
    }

    public bool IsClipboardTab => SelectedTab == PopupTab.Clipboard;

    // Re-raised when ClipboardManagerSwitch changes.
    public bool ClipboardEnabled => _clipboardSwitch.Enabled;
    public bool IsNotesTab => SelectedTab == PopupTab.Notes;
    public bool IsVaultTab => SelectedTab == PopupTab.Vault;

    /// <summary>
    /// True when the vault tab's prompt replaces the list — while the
    /// vault is locked.
    /// </summary>
    public bool ShowVaultPrompt => IsVaultTab && !_vault.IsUnlocked;

    /// <summary>
    /// "No vault yet" sends the user to Settings; a locked one gets a
    /// password field instead, so the prompt's wording differs between
    /// the two cases.
    /// </summary>
    public string VaultPromptText => !_vault.IsSetUp
        ? Loc.T("popup.vaultNotSetUpPrompt")
        : Loc.T("popup.vaultLockedPrompt");

    /// <summary>Whether the popup's unlock box is worth showing at all.</summary>
    public bool CanUnlockVault => _vault.IsSetUp;

    public bool ShowEmpty => Items.Count == 0 && !ShowVaultPrompt;

    public string EmptyText
    {
        get
        {
            // A non-empty query takes priority over every tab and filter message.
            if (Query.Length > 0) return Loc.F("popup.noResults", Query);
            return SelectedTab switch
            {
                PopupTab.Notes => ToolkitOnly ? Loc.T("popup.noToolkitItems") : Loc.T("popup.noNotes"),
                PopupTab.Vault => ToolkitOnly ? Loc.T("popup.noToolkitItems") : Loc.T("popup.vaultEmpty"),
                _ => ToolkitOnly ? Loc.T("popup.noToolkitItems")
                    : OnlyPinned ? Loc.T("popup.noPinned")
                    : Loc.T("main.emptyClipboard"),
            };
        }
    }

    /// <summary>
    /// Whether the preview box should be drawn at all.
    /// </summary>
    /// <remarks>
    /// False over the vault tab, a sensitive clip, and while a field list
    /// is open over the right side: that column is where the box sits, so
    /// the two could only overlap.
    /// </remarks>
    public bool ShowPreview => !IsVaultTab && SelectedItem?.IsSensitive != true && !IsFieldListOpen;

    public string SelectedPreview => ShowPreview ? SelectedItem?.PreviewText ?? string.Empty : string.Empty;

    partial void OnSelectedItemChanged(PopupItem? value) => OnPropertyChanged(nameof(CanOpenFieldList));

    partial void OnSelectedTabChanged(PopupTab value)
    {
        // The field list belongs to a row of the old tab's results, so it is closed before the
        // list is rebuilt.
        CloseFieldList();
        Refresh(keepSelection: false);
    }

    partial void OnQueryChanged(string value)
    {
        // A new query replaces the rows, so the field list's row may no longer be shown.
        CloseFieldList();
        Refresh(keepSelection: false);
    }

    partial void OnOnlyPinnedChanged(bool value) => Refresh(keepSelection: false);

    partial void OnToolkitOnlyChanged(bool value) => Refresh(keepSelection: false);

    public void Reset(PopupTab tab)
    {
        CloseFieldList();
        // Never reopen on a tab with no content for the user: with the setting
        // off, "Clipboard" would be an empty box.
        SelectedTab = tab == PopupTab.Clipboard && !ClipboardEnabled ? PopupTab.Notes : tab;
        ToolkitOnly = ToolkitOnlyDefault;
        Query = string.Empty;
        // Refreshes explicitly because none of the assignments above may have changed a value, and
        // an unchanged property raises no change handler.
        Refresh(keepSelection: false);
    }

    public void SwitchTab(int direction)
    {
        CloseFieldList();
        int count = Enum.GetValues<PopupTab>().Length;
        var tab = SelectedTab;
        // Adding count before the modulo keeps a negative direction from producing a negative
        // index. With three tabs and direction -1 from tab 0, (0 - 1 + 3) % 3 = 2. The loop skips
        // the clipboard tab while it is disabled. This assumes the enum's values run 0..count-1
        // and that another tab always remains.
        do tab = (PopupTab)(((int)tab + direction + count) % count);
        while (tab == PopupTab.Clipboard && !ClipboardEnabled);
        SelectedTab = tab;
    }

    [RelayCommand]
    private void ShowClipboard() => SelectedTab = PopupTab.Clipboard;

    [RelayCommand]
    private void ShowNotes() => SelectedTab = PopupTab.Notes;

    [RelayCommand]
    private void ShowVault() => SelectedTab = PopupTab.Vault;

    /// <summary>
    /// Unlocks the vault from the vault tab's prompt.
    /// </summary>
    /// <remarks>
    /// Returns the failure message instead of showing a MessageBox, or null
    /// on success.
    /// </remarks>
    public async Task<string?> UnlockVaultAsync(string password)
    {
        // Checked first, so the vault is never asked to unlock when none exists.
        if (!_vault.IsSetUp) return Loc.T("vault.notSetUp");
        try
        {
            await _vault.UnlockAsync(password);
            return null;
        }
        catch (InvalidVaultPasswordException)
        {
            return Loc.T("vault.wrongPassword");
        }
        catch (CorruptVaultFileException)
        {
            return Loc.T("vault.configDamaged");
        }
    }

    public void MoveSelection(int delta)
    {
        if (Items.Count == 0) return;
        // The lookup is by key rather than reference, because Refresh rebuilds the PopupItem
        // objects.
        int index = SelectedItem is null ? -1 : IndexOf(SelectedItem.Key);
        SelectedItem = Items[Math.Clamp(index + delta, 0, Items.Count - 1)];
    }

    public async Task TogglePinSelectedAsync()
    {
        // Only clips can be pinned. Notes and field rows are ignored.
        if (SelectedItem?.ClipboardItem is { } item)
            await _pinService.TogglePinAsync(item);
    }

    /// <remarks>
    /// Unpins a pinned clip first, then removes it from the history.
    /// </remarks>
    [RelayCommand]
    private async Task DeleteItemAsync(PopupItem? item)
    {
        if (item?.ClipboardItem is not { } clip) return;
        // Unpinning is awaited first, so the removal never runs while the pin service still holds
        // the clip as pinned.
        if (clip.IsPinned) await _pinService.UnpinAsync(clip);
        _history.Remove(clip.Id);
    }

    [RelayCommand]
    private void ClearAll() => _history.Clear();

    private void RefreshOnUiThread() => PostToUi(() => Refresh(keepSelection: true));

    /// <summary>
    /// Runs <paramref name="action"/> immediately when already on the UI
    /// thread (or when no UI context was captured), and posts it otherwise.
    /// </summary>
    private void PostToUi(Action action)
    {
        // Running inline on the UI thread keeps the change synchronous, so the caller sees the
        // refreshed state straight away.
        if (_uiContext is null || SynchronizationContext.Current == _uiContext)
            action();
        else
            _uiContext.Post(_ => action(), null);
    }

    private void Refresh(bool keepSelection)
    {
        string? selectedKey = keepSelection ? SelectedItem?.Key : null;

        // Checked before any search runs, so a locked vault is never queried.
        if (ShowVaultPrompt)
        {
            // The list is replaced wholesale by the prompt: every other
            // accessor (ShowEmpty, keyboard selection, Enter) keys off
            // Items and SelectedItem, so both are cleared together.
            Items = Array.Empty<PopupItem>();
            SelectedItem = null;
            return;
        }

        var scope = SelectedTab switch
        {
            PopupTab.Notes => SearchScope.Notes,
            PopupTab.Vault => SearchScope.Vault,
            _ => SearchScope.Clipboard,
        };
        IEnumerable<SearchResult> results = _searchService.Search(Query, scope, true);
        if (ToolkitOnly)
        {
            // Filtered after the search rather than inside the queries.
            results = results.Where(r => r.Note is { } note
                ? ToolkitFilter.Matches(note, ToolkitCriteria)
                : ToolkitFilter.Matches(r.ClipboardItem!, ToolkitCriteria));
        }

        if (SelectedTab == PopupTab.Clipboard)
        {
            if (OnlyPinned)
            {
                results = results.Where(r => r.ClipboardItem?.IsPinned == true);
            }
            // Ordered by match tier, newest first within each tier.
            results = results.OrderBy(r => r.Match).ThenByDescending(r => r.ClipboardItem!.CopiedAt);
        }

        // Caps the list at MaxResults (200) after all filtering and ordering, so the pinned and
        // toolkit filters never leave the list short because hidden rows used up the cap.
        Items = results.Take(MaxResults).Select(r =>
            r.Note is { } note
                ? r.FieldName is { } field ? PopupItem.FromField(note, field) : PopupItem.FromNote(note)
                : PopupItem.FromClipboard(r.ClipboardItem!)).ToList();

        // Section dividers group the notes and vault tabs' results by folder,
        // so they are assigned after the order above is final.
        if (SelectedTab is PopupTab.Notes or PopupTab.Vault) AssignSectionHeaders(Items);

        // Keeps the previous row by key when keepSelection is true, and otherwise falls back to
        // the first row. With an empty list SelectedItem becomes null.
        SelectedItem = Items.FirstOrDefault(i => i.Key == selectedKey) ?? Items.FirstOrDefault();

        // This check runs after SelectedItem has been reassigned, since it compares the new
        // selection's key with the key the list was opened for.
        if (IsFieldListOpen)
        {
            // Close the fields when the highlighted row is gone; a refresh that left
            // the same selected item (another clip arriving, say) must not dismiss them
            if (SelectedItem?.Key != _fieldListKey) CloseFieldList();
        }
    }

    /// <summary>
    /// Assigns each item the path it is filed under, but only where that path
    /// differs from the row above — turning the list into a set of dividers
    /// rather than labelling every row. Rows with no folder share the common
    /// notes header.
    /// </summary>
    private static void AssignSectionHeaders(IReadOnlyList<PopupItem> items)
    {
        string? current = null;
        foreach (PopupItem item in items)
        {
            // Notes with an empty or missing folder fall under the shared localized header. For
            // example, a folder-less note that follows another folder-less note gets no header of
            // its own.
            string section = item.Note is { FolderPath.Length: > 0 } note
                ? note.FolderPath
                : Loc.T("common.notes");
            // Items with no new section keep whatever SectionHeader they already had. That value
            // is left unset here because Refresh builds fresh items each time.
            if (section == current) continue;
            item.SectionHeader = section;
            current = section;
        }
    }

    private int IndexOf(string key)
    {
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Key == key) return i;
        return -1;
    }
}
