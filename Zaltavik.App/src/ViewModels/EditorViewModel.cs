using System.Collections.ObjectModel;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Zaltavik.App.Interop;
using Zaltavik.App.Views;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using Zaltavik.Core.Settings;
using Zaltavik.Core.Storage;
using Zaltavik.Core.Vault;

namespace Zaltavik.App.ViewModels;

/// <summary>
///     Binds the note editor to the selected <see cref="Note" />, marks it
///     dirty on change and autosaves after a quiet period. The open/save and
///     autosave paths serialize on one gate, and saving is guarded by the
///     note's file version, so MCP writes cannot be clobbered by a stale
///     autosave of the same file from this editor.
/// </summary>
public sealed partial class EditorViewModel : ObservableObject
{
    /// <summary>
    /// This is the quiet period after the last change before an autosave runs. Each MarkDirty
    /// restarts it.
    /// </summary>
    private static readonly TimeSpan AutosaveDelay = TimeSpan.FromMilliseconds(800);

    /// <summary>
    /// Field names must be one or more letters, digits, underscores or hyphens. Spaces and other
    /// punctuation are refused.
    /// </summary>
    private static readonly Regex FieldNamePattern = new(@"^[\p{L}\p{N}_-]+$", RegexOptions.Compiled);

    /// <summary>
    /// These keys hold the note's own metadata, so a user field may not use them; the match ignores
    /// case.
    /// </summary>
    private static readonly HashSet<string> ReservedFieldNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "_fields",
        "_default",
        "_id",
        "_status",
        "_outFor",
        "_outTo",
        "_outReturn",
        "_title",
        "_tags",
        "_created",
        "_updated",
        "_flagged",
        "_createdBy",
        "_updatedBy",
        "_location"
    };

    private readonly McpAutoTag _mcpTag;

    /// <summary>
    /// One gate serializes opening, closing, flushing, refreshing and locking. The *Core methods
    /// assume the caller already holds it.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    private readonly INoteRepository _repository;
    private readonly INoteRepository _projectRepository;
    private readonly IVaultRepository _vaultRepository;
    private readonly IVaultService _vault;
    private readonly ITemplateService _templates;
    private readonly NoteIndex _noteIndex;
    private readonly SynchronizationContext? _uiContext;

    private readonly Timer _autosaveTimer;

    private Note? _note;
    private string? _templateFile;
    private string? _openPath;
    private bool _dirty;
    private int _editVersion;
    private bool _loading;
    private bool _syncingTags;
    private bool _typingText;
    private bool _syncingTemplate;

    private string _text = string.Empty;

    [ObservableProperty] public partial string Title { get; set; } = string.Empty;

    [ObservableProperty] public partial string TagsText { get; set; } = string.Empty;

    [ObservableProperty] public partial bool IsReadOnly { get; set; } = true;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPreview), nameof(ShowHeaderForm),
        nameof(ShowFieldsForm), nameof(CanPreview))]
    public partial bool IsNoteOpen { get; set; }

    [ObservableProperty] public partial string StatusText { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPreview), nameof(CanPreview))]
    public partial bool IsClipboardOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowFieldsForm))]
    public partial bool IsTemplateOpen { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowPreview), nameof(ShowHeaderForm),
        nameof(ShowFieldsForm), nameof(ShowOutRow), nameof(ShowStatusRow))]
    public partial bool IsPreviewMode { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSourceText))]
    public partial string SourceText { get; set; } = string.Empty;

    /// <summary>Whether the shown text names the app it was copied from.</summary>
    public bool HasSourceText => SourceText.Length > 0;

    [ObservableProperty] public partial string DatesText { get; set; } = string.Empty;

    [ObservableProperty] public partial string NewFieldName { get; set; } = string.Empty;

    [ObservableProperty] public partial string NewFieldValue { get; set; } = string.Empty;

    [ObservableProperty] public partial string FieldError { get; set; } = string.Empty;

    public ObservableCollection<FieldItemViewModel> Fields { get; } = [];

    public ObservableCollection<string> TagChips { get; } = [];

    public ObservableCollection<TagItem> TagItems { get; } = [];

    [ObservableProperty] public partial string NewTagText { get; set; } = string.Empty;

    [ObservableProperty] public partial string BreadcrumbText { get; set; } = string.Empty;

    public IReadOnlyList<StatusOption> StatusOptions { get; } =
        Enum.GetValues<DocumentStatus>()
            .Select(s => new StatusOption(NoteStatus.Key(s),
                NoteStatus.Label(s),
                Loc.T(string.Concat("status.", NoteStatus.Key(s), ".hint"))))
            .ToList();

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOutRow), nameof(ShowStatusRow))]
    public partial string StatusKey { get; set; } = NoteStatus.Key(DocumentStatus.Draft);

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOutRow), nameof(ShowStatusRow))]
    public partial string OutTo { get; set; } = string.Empty;

    [ObservableProperty] public partial string OutLead { get; set; } = string.Empty;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasStatusHint), nameof(ShowStatusRow))]
    public partial string StatusHint { get; set; } = string.Empty;

    [ObservableProperty] public partial bool OutReturn { get; set; }

    /// <summary>
    ///     True while an earlier version of the note is shown; the
    ///     edit/preview toggle is off then.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(TogglePreviewCommand))]
    public partial bool IsViewingVersion { get; set; }

    /// <summary>The open note, or null when nothing is open.</summary>
    public Note? OpenNote => _note;

    public bool CanPreview => IsNoteOpen || IsClipboardOpen;

    private NoteOpenMode _defaultMode;
    private bool _editNextOpen;

    /// <summary>
    ///     What a note looks like when opened — the starting point of the
    ///     edit/preview toggle.
    /// </summary>
    public NoteOpenMode DefaultMode
    {
        get => _defaultMode;
        set
        {
            _defaultMode = value;
            ApplyDefaultMode();
        }
    }

    /// <summary>Edit the next note opened, whatever the default mode is.</summary>
    public void EditNextOpen() => _editNextOpen = true;

    private void ApplyDefaultMode()
    {
        if (_editNextOpen)
        {
            _editNextOpen = false;
            IsPreviewMode = false;
            return;
        }

        switch (DefaultMode)
        {
            case NoteOpenMode.Edit:
                IsPreviewMode = false;
                break;
            case NoteOpenMode.Preview:
                IsPreviewMode = true;
                break;
        }
    }

    /// <summary>
    ///     Raised when the document text changes for any reason other than the
    ///     user typing — a save, a close, template field edits — so the caller
    ///     can resync a bound editor without looping back.
    /// </summary>
    public event EventHandler<string>? TextLoaded;

    /// <summary>
    ///     Asked, when a project note has no conflict-free save, whether to
    ///     overwrite the file on disk; gets the note's title.
    /// </summary>
    public Func<string, Task<bool>>? ResolveConflictAsync { get; set; }

    /// <summary>Separates the hand-off lead from its recipient, when there is one.</summary>
    public string OutSeparator => OutTo.Length > 0 ? " · " : string.Empty;

    /// <summary>Whether the hand-off row shows — a project note handed off.</summary>
    public bool ShowOutRow => ShowStatus && StatusKey == NoteStatus.Key(DocumentStatus.Out);

    public bool HasStatusHint => StatusHint.Length > 0;

    public bool ShowStatusRow => ShowStatus && (ShowOutRow || HasStatusHint);

    /// <summary>
    ///     Asks who a project document is handed to, given the project and
    ///     the current hand-off; null when the question was cancelled.
    /// </summary>
    public System.Func<string, HandOff?, HandOff?>? AskHandOff { get; set; }

    [RelayCommand]
    private void EditHandOff()
    {
        var loaded = _note;
        if (loaded is not { IsProject: true }
            || NoteStatus.Get(loaded) != DocumentStatus.Out
            || AskHandOff is not { } ask)
        {
            return;
        }

        // The current hand-off is passed in so the question can start from it. A null answer means
        // the dialog was cancelled.
        var handOff = ask(ProjectOfNote(loaded), NoteStatus.GetHandOff(loaded));
        if (handOff is null)
        {
            return;
        }

        NoteStatus.SetHandOff(loaded, handOff);
        FillHandOff(loaded);
        MarkDirty();
    }

    /// <summary>The project a note lives in — its first path segment.</summary>
    private static string ProjectOfNote(Note note)
    {
        // Only the first path segment is used, so "site/pages/home" gives "site". A note at the
        // root gives an empty string.
        return note.FolderPath.Split('/')[0];
    }

    private void FillHandOff(Note note)
    {
        var handOff = NoteStatus.GetHandOff(note);
        OutTo = handOff?.To ?? string.Empty;
        OutReturn = handOff?.ExpectReturn ?? false;
        OutLead = handOff is null
            ? string.Empty
            : handOff.For is { } target
                ? Loc.F("status.out.forFormat", target)
                : NoteStatus.Label(DocumentStatus.Out);
    }

    [RelayCommand(CanExecute = nameof(CanOpenOutTo))]
    private void OpenOutTo() => OutToOpener.Open(OutTo);

    private bool CanOpenOutTo()
    {
        return OutToOpener.CanOpen(OutTo);
    }

    private void FillStatus(Note note)
    {
        ShowStatus = note.IsProject;
        StatusKey = NoteStatus.Key(NoteStatus.Get(note));
        FillHandOff(note);
        UpdateStatusHint();
    }

    private void UpdateStatusHint()
    {
        StatusHint = string.Empty;
        if (_note is not { IsProject: true } note
            || NoteStatus.Get(note) is not (DocumentStatus.Draft or DocumentStatus.Working))
        {
            return;
        }

        // The stale hint is hidden while there are unsaved edits, since saving will update the
        // date.
        if (_dirty)
        {
            return;
        }

        // The hint appears once a draft or working project note has gone 30 days without change.
        if (NoteStatus.StaleDays(note, DateTime.Now, 30) is { } days)
        {
            StatusHint = Loc.F("status.stale", days);
        }
    }

    [RelayCommand]
    private void AddTag()
    {
        // Stray commas and spaces around a typed tag are removed, so " ,work, " adds "work".
        var tag = NewTagText.Trim().Trim(',').Trim();
        NewTagText = string.Empty;
        // A tag that differs from an existing chip only in case is not added a second time.
        if (tag.Length == 0 || TagChips.Any(t => string.Equals(t, tag, StringComparison.CurrentCultureIgnoreCase)))
        {
            return;
        }

        TagChips.Add(tag);
        WriteTagsFromChips();
    }

    /// <summary>Every tag in the loaded notes plus the open one, for autocomplete.</summary>
    public IReadOnlyList<string> GetAvailableTags()
    {
        return _noteIndex.Notes
            .SelectMany(n => n.Note.Tags)
            .Concat(TagChips)
            .Where(t => t.Length > 0)
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderBy(t => t, StringComparer.CurrentCultureIgnoreCase)
            .ToList();
    }

    /// <summary>
    ///     Sets the open note's tags from outside the editor — the tags
    ///     strip's chips, which act on the note rather than on this
    ///     editor's own chip text.
    /// </summary>
    public void SetTags(IEnumerable<string> tags)
    {
        TagChips.Clear();
        foreach (var tag in tags)
        {
            TagChips.Add(tag);
        }

        WriteTagsFromChips();
    }

    /// <summary>Pins or un-pins the open note; it saves with the next save.</summary>
    public void SetFlagged(bool flagged)
    {
        if (_note is null || _note.Flagged == flagged)
        {
            return;
        }

        _note.Flagged = flagged;
        MarkDirty();
    }

    /// <summary>
    ///     Switches <paramref name="tag" /> on or off the open note from
    ///     the tags popup, adding or dropping its chip. The body text is
    ///     left alone.
    /// </summary>
    public void SetTagPresent(string tag, bool present)
    {
        var existing = TagChips.FirstOrDefault(t =>
            string.Equals(t, tag, StringComparison.CurrentCultureIgnoreCase));
        if (present && existing is null)
        {
            // A newly switched-on tag goes to the front of the chip list.
            TagChips.Insert(0, tag);
        }
        else if (!present && existing is not null)
        {
            TagChips.Remove(existing);
        }
        else
        {
            return;
        }

        WriteTagsFromChips();
    }

    [RelayCommand]
    private void RemoveTag(string? tag)
    {
        if (tag is not null && TagChips.Remove(tag))
        {
            WriteTagsFromChips();
        }
    }

    /// <summary>
    ///     Keeps the tag chips and the <see cref="TagsText" /> string in step
    ///     in both directions. Both setters run under the same guard, so a
    ///     chip change and a text change can never feed back into each other.
    /// </summary>
    private void WriteTagsFromChips()
    {
        // _syncingTags tells OnTagsTextChanged not to rebuild the chips from the text that was
        // just built from them.
        _syncingTags = true;
        TagsText = string.Join(", ", TagChips);
        _syncingTags = false;
        RefreshTagItems();
    }

    /// <summary>Rebuilds the tag items from the chips, marking the MCP switch tag.</summary>
    private void RefreshTagItems()
    {
        TagItems.Clear();
        foreach (var tag in TagChips)
        {
            var switchTag = _mcpTag.SwitchTag;
            TagItems.Add(new TagItem(tag, switchTag is not null
                                          && string.Equals(tag, switchTag, StringComparison.CurrentCultureIgnoreCase)));
        }
    }

    private static IEnumerable<string> SplitTags(string text)
    {
        return text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    /// <summary>
    ///     The folder path above a note — area first, the way the tree groups
    ///     notes — as plain text, "Notes › work › landing". Empty at the root.
    /// </summary>
    public static string BreadcrumbOf(Note note)
    {
        // The area label comes first and empty path segments are skipped, so "work//landing" gives
        // "Notes › work › landing".
        return string.Join(" › ",
            new[]
                {
                    note.IsVault ? Loc.T("common.vault") : note.IsProject ? Loc.T("common.projects") : Loc.T("common.notes")
                }.Concat(
                    note.FolderPath.Split('/', StringSplitOptions.RemoveEmptyEntries)));
    }

    /// <summary>Whether the rendered preview is what should show.</summary>
    public bool ShowPreview => IsPreviewMode && CanPreview;

    /// <summary>Whether the structured form (header + fields) shows — note edit mode only.</summary>
    public bool ShowHeaderForm => IsNoteOpen && !IsPreviewMode;

    /// <summary>Whether the fields form shows — a note in edit mode or an open template.</summary>
    public bool ShowFieldsForm => ShowHeaderForm || IsTemplateOpen;

    [RelayCommand(CanExecute = nameof(CanTogglePreview))]
    private void TogglePreview() => IsPreviewMode = !IsPreviewMode;

    private bool CanTogglePreview() => !IsViewingVersion;

    /// <summary>
    ///     Raised after a new secret field lands on a note outside the
    ///     vault, so the shell can move the note there.
    /// </summary>
    public event EventHandler? SecretFieldAddedToPlainNote;

    /// <summary>Whether the open note lives in the encrypted vault folder.</summary>
    public bool IsOpenNoteInVault => _note?.IsVault ?? false;

    /// <summary>Whether the open note is a project document rather than an inbox note.</summary>
    public bool IsOpenNoteInProject => _note?.IsProject ?? false;

    /// <summary>
    ///     The open note's area — a move stays inside it, and the tree drops
    ///     an area disabled in settings, whose notes show nowhere.
    /// </summary>
    public NoteArea OpenArea => _note is null ? NoteArea.Snippets : NoteAreas.Of(_note);

    private static string KeyOf(bool isVault, bool isProject)
    {
        // The prefix keeps the same relative path distinct across the vault, project and notes
        // areas.
        return isVault ? "v:" : isProject ? "p:" : "n:";
    }

    /// <summary>Path of the open note, or <c>null</c> when nothing is open.</summary>
    public string? OpenPath => _openPath;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ShowOutRow), nameof(ShowStatusRow))]
    public partial bool ShowStatus { get; set; }

    /// <summary>Area key and path of the last note shown; showing it again keeps the edit/preview mode.</summary>
    private string? _shownKey;

    [ObservableProperty] public partial bool ShowSecretWarning { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(NewFieldTypeLabel), nameof(ShowNewFieldType))]
    public partial FieldDefinition NewFieldDefinition { get; set; } = FieldDefinition.Text;

    public string NewFieldTypeLabel => NewFieldDefinition.Type == FieldType.Choice
        ? Loc.F("fieldType.choiceCount", NewFieldDefinition.Options.Count)
        : FieldPropertiesDialog.TypeName(NewFieldDefinition.Type);

    public bool ShowNewFieldType => NewFieldDefinition.Type != FieldType.Text;

    [ObservableProperty] public partial bool NewFieldIsDefault { get; set; }

    private void UpdateSecretWarning()
    {
        ShowSecretWarning = _note is { IsVault: false }
                            && Fields.Any(f => f.Definition.Type == FieldType.Secret);
    }

    /// <summary>
    ///     Makes <paramref name="field" /> the one a collapsed note shows;
    ///     passing <c>null</c> clears the choice so the first field stands in.
    /// </summary>
    public void SetDefaultField(FieldItemViewModel? field)
    {
        foreach (var existing in Fields)
        {
            existing.IsDefault = ReferenceEquals(existing, field);
        }

        MarkDirty();
    }

    /// <summary>
    ///     Turns a field secret (hidden, masked, encrypted with the
    ///     vault) or back to plain text. Only a field that can be marked
    ///     turns secret, and only a secret field turns plain again.
    /// </summary>
    public void SetFieldSecret(FieldItemViewModel field, bool secret)
    {
        // Only a field that allows marking can become secret, and only a secret field can turn
        // back into plain text.
        if (secret ? !field.CanMarkSecret : field.Definition.Type != FieldType.Secret)
        {
            return;
        }

        field.SetDefinition(secret ? FieldDefinition.Secret : FieldDefinition.Text);
        UpdateSecretWarning();
        MarkDirty();
    }

    /// <summary>
    ///     Renames <paramref name="field" />; returns false and sets
    ///     <see cref="FieldError" /> when the name is empty, reserved,
    ///     or already used by another field of this note.
    /// </summary>
    public bool RenameField(FieldItemViewModel field, string newName)
    {
        newName = newName.Trim();
        // The unchanged name returns before validation, so a field never clashes with its own
        // name.
        if (newName == field.Name)
        {
            return true;
        }

        var error = ValidateFieldName(newName, field);
        if (error is not null)
        {
            FieldError = error;
            return false;
        }

        field.Name = newName;
        FieldError = string.Empty;
        MarkDirty();
        return true;
    }

    /// <summary>
    ///     The rename error for <paramref name="name" /> in this note, or
    ///     <c>null</c> when the name is acceptable. <paramref name="except" />
    ///     is the field being renamed; its own current name is not a clash.
    /// </summary>
    public string? ValidateFieldName(string name, FieldItemViewModel? except)
    {
        if (!FieldNamePattern.IsMatch(name))
        {
            return Loc.T("editor.fieldNameInvalid");
        }

        if (ReservedFieldNames.Contains(name))
        {
            return Loc.F("editor.reservedField", name);
        }

        // Duplicates are found case-insensitively, so "Due" and "due" cannot both exist on one
        // note.
        if (Fields.Any(f => !ReferenceEquals(f, except)
                            && f.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
        {
            return Loc.F("editor.fieldExists", name);
        }

        return null;
    }

    /// <summary>
    ///     Applies the field properties dialog's result: renames, changes
    ///     the definition (Secret moves the note like any other marking),
    ///     and sets the collapsed note's stand-in field.
    /// </summary>
    public void ApplyFieldProperties(FieldItemViewModel field, string name,
        FieldDefinition definition, bool isDefault)
    {
        if (!RenameField(field, name))
        {
            return;
        }

        // Any change of definition counts here, not only a change to Secret; the event below
        // checks for Secret separately.
        var becameSecret = field.Definition != definition;
        if (becameSecret)
        {
            field.SetDefinition(definition);
            UpdateSecretWarning();
        }

        if (isDefault != field.IsDefault)
        {
            SetDefaultField(isDefault ? field : null);
        }

        MarkDirty();

        if (becameSecret && definition.Type == FieldType.Secret
                         && _note is { IsVault: false })
        {
            SecretFieldAddedToPlainNote?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>Masks every revealed field value again.</summary>
    public void HideSecrets()
    {
        foreach (var field in Fields)
        {
            field.Hide();
        }
    }

    [RelayCommand]
    private void RemoveField(FieldItemViewModel? field)
    {
        if (field is null || !Fields.Remove(field))
        {
            return;
        }

        field.Edited -= OnFieldEdited;
        field.Hide();
        UpdateSecretWarning();
        MarkDirty();
    }

    private void AttachField(FieldItemViewModel field)
    {
        field.Edited += OnFieldEdited;
        Fields.Add(field);
    }

    private void OnFieldEdited(object? sender, EventArgs e)
    {
        MarkDirty();
    }

    private static string SignatureOf(IEnumerable<FieldItemViewModel> fields)
    {
        // Only Text fields contribute their value. Other field kinds are compared by name, type,
        // options and default flag alone, so their values do not force a rebuild.
        return string.Join("\n", fields.Select(f => $"{f.Name}|{f.Definition.Type}|" +
                                                    $"{string.Join(",", f.Definition.Options)}|" +
                                                    $"{(f.Definition.Type == FieldType.Text ? f.Value : "")}|" +
                                                    f.IsDefault));
    }

    /// <summary>
    ///     Rebuilds the fields form from the template's current header block,
    ///     but only when it actually differs — so it leaves typed-in progress
    ///     alone while a note or field edit is in flight.
    /// </summary>
    private void ShowTemplateFields(string text)
    {
        if (_syncingTemplate || _templates.ReadFields(text) is not { } set)
        {
            return;
        }

        var incoming = set.Fields.Select(f => new FieldItemViewModel(
            f.Name, f.Value, f.Definition, true)
        {
            IsDefault = set.DefaultField is { } df && df.Equals(f.Name, StringComparison.OrdinalIgnoreCase),
        }).ToList();
        // An identical signature means the body's header already matches the form, so the form is
        // left as it is and any typed-in progress stays.
        if (SignatureOf(incoming) == SignatureOf(Fields))
        {
            return;
        }

        _syncingTemplate = true;
        try
        {
            foreach (var field in Fields)
            {
                field.Edited -= OnFieldEdited;
                field.Hide();
            }

            Fields.Clear();
            foreach (var field in incoming)
            {
                AttachField(field);
            }
        }
        finally
        {
            _syncingTemplate = false;
        }
    }

    /// <summary>
    ///     Writes the fields form back into the body's header block, so a
    ///     header edit lands in the file through the same autosave as typing.
    /// </summary>
    private void WriteTemplateFieldsToText()
    {
        var fields = Fields.Select(f => new TemplateField(f.Name, f.ToStoredValue(), f.Definition)).ToList();
        var defaultField = Fields.FirstOrDefault(f => f.IsDefault)?.Name;
        string written;
        try
        {
            written = _templates.WriteFields(_text, fields, defaultField);
        }
        catch (NoteFormatException)
        {
            StatusText = Loc.T("editor.templateHeaderInvalid");
            return;
        }

        if (written != _text)
        {
            _syncingTemplate = true;
            try
            {
                SetText(written);
            }
            finally
            {
                _syncingTemplate = false;
            }
        }
    }

    public EditorViewModel(INoteRepository repository,
        [FromKeyedServices("projects")]
        INoteRepository projectRepository, IVaultRepository vaultRepository,
        IVaultService vault, NoteIndex noteIndex,
        ITemplateService templateService, McpAutoTag mcpTag)
    {
        _mcpTag = mcpTag;
        _repository = repository;
        _projectRepository = projectRepository;
        _vaultRepository = vaultRepository;
        _vault = vault;
        _templates = templateService;
        _noteIndex = noteIndex;

        // This is captured at construction, which is expected on the UI thread. When it is null,
        // the posted actions run inline on whatever thread raised them.
        _uiContext = SynchronizationContext.Current;
        // The timer fires on a thread-pool thread, so the flush is posted back to the UI context.
        // FlushAsync then waits on the gate like every other path, so an autosave never overlaps
        // an open, close or refresh.
        _autosaveTimer = new Timer(_ => PostToUi(() => _ = FlushAsync()),
            null, Timeout.Infinite, Timeout.Infinite);

        noteIndex.Changed += (_, _) => PostToUi(() => RefreshFromDiskAsync());
        vault.StateChanged += (_, _) => PostToUi(() => CloseVaultNoteIfLockedAsync());
    }

    /// <summary>
    ///     Shows <paramref name="relativePath" />, flushing any unsaved changes
    ///     of the previously open note first. Re-opening the note that is
    ///     already open leaves the editor untouched.
    /// </summary>
    public async Task OpenNoteAsync(string relativePath, bool isVault = false, bool isProject = false)
    {
        await _gate.WaitAsync();
        try
        {
            if (_note is not null && _note.IsVault == isVault && _note.IsProject == isProject
                                  && string.Equals(_openPath, relativePath, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await FlushCoreAsync();
            // The key is compared with its area prefix, so the default mode is only reapplied when
            // a different note is shown. Reopening the same note after a clipboard entry or
            // template keeps the mode the user chose.
            if (!string.Equals(KeyOf(isVault, isProject) + relativePath, _shownKey, StringComparison.OrdinalIgnoreCase))
            {
                ApplyDefaultMode();
            }

            await LoadCoreAsync(relativePath, isVault, isProject);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Shows read-only text (a clipboard entry) with the app it came
    ///     from, flushing the open note first. Never touches the repository.
    /// </summary>
    public async Task OpenReadOnlyTextAsync(string title, string text, string? sourceApp = null)
    {
        await _gate.WaitAsync();
        try
        {
            await FlushCoreAsync();
            ClearCore();
            _shownKey = null;
            // Setting Title inside _loading keeps it from trying to mark the cleared editor dirty.
            _loading = true;
            Title = title;
            _loading = false;
            SourceText = string.IsNullOrEmpty(sourceApp)
                ? string.Empty
                : Loc.F("editor.copiedFrom", sourceApp);
            // The clipboard flag is set while IsReadOnly is still true from ClearCore, so user
            // edits to this text are ignored.
            IsClipboardOpen = true;
            SetText(text);
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Saves any pending changes and clears the editor.</summary>
    public async Task CloseAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await FlushCoreAsync();
            ClearCore();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>Writes unsaved changes to the repository right now.</summary>
    public async Task FlushAsync()
    {
        await _gate.WaitAsync();
        try
        {
            await FlushCoreAsync();
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Called from the UI with the current text on every user edit; marks
    ///     the content dirty and keeps the form in step with the body.
    /// </summary>
    public void OnUserEdited(string text)
    {
        if ((_note is null && _templateFile is null) || IsReadOnly)
        {
            return;
        }

        _text = text;
        ShowProgressInForm(text);
        UpdateStatusHint();

        // This flag is only set around MarkDirty, so the template write-back above can tell a
        // keystroke apart from a form edit.
        _typingText = true;
        try
        {
            MarkDirty();
        }
        finally
        {
            _typingText = false;
        }

        if (_templateFile is not null)
        {
            ShowTemplateFields(text);
        }
    }

    /// <summary>Keeps the progress field in step with the body's Tasks.</summary>
    private void ShowProgressInForm(string text)
    {
        // This only runs when the note has a progress field. When the body has no tasks, the field
        // keeps its value.
        if (_note is null || Fields.FirstOrDefault(f => TaskProgress.IsProgressField(f.Name)) is not { } field)
        {
            return;
        }

        var count = TaskProgress.Count(text);
        if (count.HasTasks)
        {
            // The percent is written with the invariant culture, so the stored value does not
            // depend on the user's locale.
            field.Value = count.Percent.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    /// <summary>Marks the content dirty and schedules an autosave.</summary>
    private void MarkDirty()
    {
        if ((_note is null && _templateFile is null) || IsReadOnly || _loading)
        {
            return;
        }

        // Form edits on a template are written back into the body text here. Typing already
        // changed the body, and a rebuild from the body is already in step, so those two cases
        // skip the write-back to avoid a loop between the text and the form.
        if (_templateFile is not null && !_typingText && !_syncingTemplate)
        {
            WriteTemplateFieldsToText();
        }

        _editVersion++;
        _dirty = true;
        StatusText = Loc.T("editor.unsaved");
        _autosaveTimer.Change(AutosaveDelay, Timeout.InfiniteTimeSpan);
    }

    [RelayCommand]
    private void AddField()
    {
        var name = NewFieldName.Trim();
        var error = ValidateFieldName(name, null);
        if (error is not null)
        {
            FieldError = error;
            return;
        }

        // Template fields are created as if in the vault, and adding a secret to a template raises
        // no move event.
        var vault = (_note?.IsVault ?? false) || _templateFile is not null;
        var value = NewFieldValue.Trim();
        var definition = NewFieldDefinition;
        var becameSecret = definition.Type == FieldType.Secret;

        switch (definition.Type)
        {
            case FieldType.Choice:
                AttachField(new FieldItemViewModel(name,
                    value.Length > 0 ? value : definition.Options[0], definition, vault));
                break;
            case FieldType.Date:
                // Only an exact yyyy-MM-dd value is kept; anything else leaves the date empty.
                var isDate = DateTime.TryParseExact(value, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _);
                AttachField(new FieldItemViewModel(name, isDate ? value : string.Empty,
                    definition, vault));
                break;
            case FieldType.Number:
            case FieldType.Secret:
                AttachField(new FieldItemViewModel(name, value, definition, vault));
                break;
            default:
                // Text that parses as a list turns the field into a list with its first entry
                // selected.
                if (FieldDefinitions.TryParseListText(value, out var listDefinition))
                {
                    AttachField(new FieldItemViewModel(name,
                        listDefinition.Options[0], listDefinition, vault));
                }
                else
                {
                    AttachField(new FieldItemViewModel(name, value, null, vault));
                }

                break;
        }

        NewFieldName = string.Empty;
        NewFieldValue = string.Empty;
        NewFieldDefinition = FieldDefinition.Text;
        FieldError = string.Empty;
        if (NewFieldIsDefault)
        {
            // The field just attached is the last one in the list, so it becomes the default.
            SetDefaultField(Fields[^1]);
            NewFieldIsDefault = false;
        }

        UpdateSecretWarning();
        MarkDirty();

        // The event fires after the save is scheduled, so the shell moves a note that already
        // holds the new field.
        if (becameSecret && !vault)
        {
            SecretFieldAddedToPlainNote?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    ///     Loads a note and shows it; a note that cannot be read or is gone
    ///     leaves the editor cleared.
    /// </summary>
    private async Task LoadCoreAsync(string relativePath, bool isVault, bool isProject = false)
    {
        Note? note;
        try
        {
            note = await LoadFromRepositoryAsync(relativePath, isVault, isProject);
        }
        catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException
                                       or CorruptVaultFileException or VaultLockedException)
        {
            ClearCore();
            StatusText = Loc.F("editor.cannotOpenNote", ex.Message);
            return;
        }

        if (note is null)
        {
            ClearCore();
            return;
        }

        ShowNote(note);
        SetText(note.Content);
    }

    /// <summary>Makes <paramref name="note" /> the open note and fills the form from it.</summary>
    private void ShowNote(Note note)
    {
        // _loading is set while the form fills, so setting Title and TagsText here does not mark
        // the freshly loaded note dirty.
        _loading = true;
        _note = note;
        _openPath = note.RelativePath;
        _shownKey = KeyOf(note.IsVault, note.IsProject) + note.RelativePath;
        _templateFile = null;
        IsTemplateOpen = false;
        _dirty = false;
        IsReadOnly = false;
        IsNoteOpen = true;
        IsClipboardOpen = false;
        SourceText = string.Empty;
        StatusText = string.Empty;
        FieldError = string.Empty;
        NewFieldName = string.Empty;
        NewFieldValue = string.Empty;
        FillHeader(note);
        FillStatus(note);
        _loading = false;
    }

    /// <summary>
    ///     Rebuilds the form from the open note's metadata fields. Leaves the
    ///     loading flag untouched; callers wrap the whole rebuild in it.
    /// </summary>
    private void FillHeader(Note note)
    {
        Title = note.Title;
        TagsText = string.Join(", ", note.Tags);
        BreadcrumbText = BreadcrumbOf(note);
        DatesText = FormatDates(note);

        foreach (var field in Fields)
        {
            field.Edited -= OnFieldEdited;
            field.Hide();
        }

        Fields.Clear();
        // A field is the default only when its name matches the stored default exactly, including
        // case.
        var defaultField = NoteDefaultField.Get(note);
        foreach (var (name, value) in note.Fields)
        {
            // Reserved system keys stay on the note but are never shown as editable fields.
            if (NoteSystemFields.IsReserved(name))
            {
                continue;
            }

            AttachField(new FieldItemViewModel(name, value,
                FieldDefinitions.Get(note.Fields, name), note.IsVault)
            {
                IsDefault = name == defaultField,
            });
        }

        UpdateSecretWarning();
    }

    /// <summary>Writes the form fields back onto the document's metadata and body.</summary>
    private void ApplyHeader(Note note)
    {
        // A blank title keeps the note's previous title rather than saving an empty one.
        if (!string.IsNullOrWhiteSpace(Title))
        {
            note.Title = Title.Trim();
        }

        note.Tags = TagsText.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Metadata is rebuilt in a fixed order: _id, the status fields, the user fields, then
        // _fields, _default and the task progress. Any reserved key not copied here is dropped
        // from the note.
        var rebuilt = new OrderedDictionary<string, object>();
        if (NoteId.Get(note) is { } noteId)
        {
            rebuilt["_id"] = noteId;
        }

        // The status fields are kept as they were; only those the note carries are copied.
        foreach (var reserved in new[]
                 {
                     "_status", "_outFor",
                     "_outTo", "_outReturn"
                 })
        {
            if (note.Fields.TryGetValue(reserved, out var kept))
            {
                rebuilt[reserved] = kept;
            }
        }

        foreach (var field in Fields)
        {
            // A user field with a name already copied above would overwrite that value, which is
            // why the reserved names are refused.
            rebuilt[field.Name] = field.ToStoredValue();
        }

        if (FieldDefinitions.Build(Fields.Select(
                f => new System.Collections.Generic.KeyValuePair<string, FieldDefinition>(f.Name, f.Definition))) is { } kinds)
        {
            rebuilt["_fields"] = kinds;
        }

        if (Fields.FirstOrDefault(f => f.IsDefault) is { } def)
        {
            rebuilt["_default"] = def.Name;
        }

        TaskProgress.WriteTo(rebuilt, note.Content);

        note.Fields = rebuilt;
    }

    private async Task FlushCoreAsync()
    {
        // The pending autosave is stopped first, so a timer tick cannot queue a second flush
        // behind this one for the same changes.
        _autosaveTimer.Change(Timeout.Infinite, Timeout.Infinite);
        if (_dirty && _templateFile is not null)
        {
            await FlushTemplateAsync(_templateFile);
            return;
        }

        if (!_dirty || _note is null)
        {
            return;
        }

        var note = _note;
        var version = _editVersion;
        note.Content = _text;
        ApplyHeader(note);
        // A note with the same id as another indexed note gets a fresh id before saving, so two
        // files never share one id.
        if (_noteIndex.IsIdUsedByAnother(note))
        {
            NoteId.Renew(note); // a copied note keeps its id only while its original is gone
        }
        bool saved;
        try
        {
            saved = await SaveWithConflictHandlingAsync(note);
        }
        catch (VaultLockedException)
        {
            // A vault that locks during a save clears the editor without writing, and the unsaved
            // edits are dropped.
            ClearCore(); // the vault locked itself; the file stays as it was
            StatusText = Loc.T("editor.vaultLockedUnsaved");
            return;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // After a failed write the note stays dirty and no new autosave is scheduled; the next
            // edit or flush tries again.
            StatusText = Loc.F("editor.saveFailed", ex.Message);
            return;
        }

        if (!saved)
        {
            return;
        }

        _noteIndex.Update(note);
        DatesText = FormatDates(note);
        // The version is read before the save awaits. If it moved since then, more edits came in
        // during the write, so the note stays dirty and another autosave is scheduled instead of
        // the newer text being marked saved.
        if (_editVersion == version)
        {
            _dirty = false;
            StatusText = Loc.F("editor.savedAt", DateTime.Now);
        }
        else
        {
            // More typing arrived while the file was being written.
            _autosaveTimer.Change(AutosaveDelay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    ///     Saves the note, asking — and then force-saving on yes — when
    ///     the file changed on disk since it was read. Returns whether
    ///     the save went through; on <c>false</c> either nothing changed
    ///     or the editor now holds the external version for review.
    /// </summary>
    private async Task<bool> SaveWithConflictHandlingAsync(Note note)
    {
        try
        {
            await SaveToRepositoryAsync(note, overwrite: false);
            return true;
        }
        catch (NoteConflictException)
        {
            // Without a handler, or when the user says no, the disk version wins and is loaded in
            // place.
            if (ResolveConflictAsync is not null && await ResolveConflictAsync(note.Title))
            {
                await SaveToRepositoryAsync(note, overwrite: true);
                return true;
            }

            // On a declined conflict the file is reloaded in place. This method already runs under
            // the gate, and LoadCoreAsync does not take it, so the reload cannot deadlock.
            await LoadCoreAsync(note.RelativePath, note.IsVault, note.IsProject);
            if (_note is not null)
            {
                StatusText = Loc.T("editor.externalLoaded");
            }

            return false;
        }
    }

    private async Task RefreshFromDiskAsync()
    {
        await _gate.WaitAsync();
        try
        {
            var path = _note?.RelativePath;
            // With local edits pending the disk version is ignored; the next save reports the
            // conflict instead.
            if (path is null || _dirty)
            {
                return; // unsaved local edits win over external changes
            }

            Note? fresh;
            try
            {
                fresh = await LoadFromRepositoryAsync(path, _note!.IsVault, _note.IsProject);
            }
            catch (Exception ex) when (ex is NoteFormatException or IOException or UnauthorizedAccessException
                                           or CorruptVaultFileException or VaultLockedException)
            {
                return;
            }

            if (fresh is null)
            {
                ClearCore(); // the open note was deleted externally (e.g. over MCP)
                return;
            }

            // The note is only reshown when the file's write time differs. An index change that
            // did not touch this file leaves the form and any cursor state alone.
            if (fresh.FileLastWriteUtc != _note!.FileLastWriteUtc)
            {
                ShowNote(fresh);
                // The editor text is only replaced when the content really differs, so a
                // metadata-only change does not reset the bound editor.
                if (fresh.Content != _text)
                {
                    SetText(fresh.Content);
                }

                StatusText = Loc.F("editor.changedExternallyAt", DateTime.Now);
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    ///     Opens a template file for editing, flushing any open note first.
    ///     Re-opening the template that is already open does nothing.
    /// </summary>
    public async Task OpenTemplateAsync(string fileName, string displayName)
    {
        await _gate.WaitAsync();
        try
        {
            // Reopening the same template returns before the flush, so pending edits to it stay
            // pending.
            if (string.Equals(_templateFile, fileName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            await FlushCoreAsync();
            string? text;
            try
            {
                text = await _templates.ReadTextAsync(fileName);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                ClearCore();
                StatusText = Loc.F("editor.cannotOpenTemplate", ex.Message);
                return;
            }

            // The editor is cleared only after the read succeeds, and a null text leaves it empty.
            ClearCore();
            _shownKey = null;
            if (text is null)
            {
                return;
            }

            // _loading keeps the title and status changes here from marking the template dirty the
            // moment it opens.
            _loading = true;
            _templateFile = fileName;
            IsTemplateOpen = true;
            IsReadOnly = false;
            Title = displayName;
            StatusText = Loc.T("editor.templateHint");
            _loading = false;
            SetText(text);
            // The form is filled after the text is set, because ShowTemplateFields reads the
            // header from that text.
            ShowTemplateFields(text);
        }
        finally
        {
            _gate.Release();
        }
    }

    private async Task FlushTemplateAsync(string fileName)
    {
        var version = _editVersion;
        var text = _text;
        try
        {
            await _templates.SaveTextAsync(fileName, text);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            StatusText = Loc.F("editor.saveFailed", ex.Message);
            return;
        }

        // As with notes, edits that arrived during the write keep the template dirty and schedule
        // another save.
        if (_editVersion != version)
        {
            _autosaveTimer.Change(AutosaveDelay, Timeout.InfiniteTimeSpan);
            return;
        }

        _dirty = false;
        // The template is saved even when its header is invalid; the problem shows only in the
        // status text.
        var headerError = _templates.Validate(text);
        StatusText = headerError is null
            ? Loc.F("editor.savedAt", DateTime.Now)
            : Loc.F("editor.savedHeaderInvalid", headerError);
    }

    private Task<Note?> LoadFromRepositoryAsync(string relativePath, bool isVault, bool isProject = false)
    {
        // The area flags pick the repository. The vault takes precedence over projects, and
        // otherwise the notes repository is used.
        return isVault ? _vaultRepository.LoadAsync(relativePath)
            : isProject ? _projectRepository.LoadAsync(relativePath)
            : _repository.LoadAsync(relativePath);
    }

    private Task SaveToRepositoryAsync(Note note, bool overwrite)
    {
        return note.IsVault ? _vaultRepository.SaveAsync(note, overwrite)
            : note.IsProject ? _projectRepository.SaveAsync(note, overwrite)
            : _repository.SaveAsync(note, overwrite);
    }

    private async Task CloseVaultNoteIfLockedAsync()
    {
        // The unlocked check runs before the gate, so an unlock event never waits behind a save in
        // progress.
        if (_vault.IsUnlocked)
        {
            return;
        }

        await _gate.WaitAsync();
        try
        {
            if (_note?.IsVault == true)
            {
                ClearCore();
                StatusText = Loc.T("vault.lockedShort");
            }
        }
        finally
        {
            _gate.Release();
        }
    }

    private void ClearCore()
    {
        _autosaveTimer.Change(Timeout.Infinite, Timeout.Infinite);

        _loading = true;
        _note = null;
        _templateFile = null;
        IsTemplateOpen = false;
        _openPath = null;
        _dirty = false;
        IsReadOnly = true;
        IsNoteOpen = false;
        IsClipboardOpen = false;
        ShowStatus = false;
        StatusHint = string.Empty;
        Title = string.Empty;
        TagsText = string.Empty;
        DatesText = string.Empty;
        BreadcrumbText = string.Empty;
        SourceText = string.Empty;
        StatusText = string.Empty;
        // Handlers are detached before the list is cleared, so hiding or dropping fields cannot
        // mark the cleared editor dirty.
        foreach (var field in Fields)
        {
            field.Edited -= OnFieldEdited;
        }

        HideSecrets();
        Fields.Clear();
        ShowSecretWarning = false;
        _loading = false;
        // The text is reset after _loading drops, so TextLoaded tells the bound editor to empty
        // itself.
        SetText(string.Empty);
    }

    private void SetText(string text)
    {
        _text = text;
        TextLoaded?.Invoke(this, text);
    }

    private static string FormatDates(Note note)
    {
        // A missing date shows as a dash. The pattern comes from localization, but digits use the
        // invariant culture.
        var created = note.Created?.ToString(Loc.T("format.dateTime"), System.Globalization.CultureInfo.InvariantCulture) ?? "—";
        var updated = note.Updated?.ToString(Loc.T("format.dateTime"), System.Globalization.CultureInfo.InvariantCulture) ?? "—";
        return Loc.F("editor.createdUpdated", WithAuthor(created, note.CreatedBy),
            WithAuthor(updated, note.UpdatedBy));
    }

    /// <summary>A date with who made it, in notes that name their author.</summary>
    private static string WithAuthor(string date, string? author)
    {
        return string.IsNullOrEmpty(author) ? date : Loc.F("editor.dateByAuthor", date, author);
    }

    private void PostToUi(Action action)
    {
        if (_uiContext is null)
        {
            action();
            return;
        }

        _uiContext.Post(_ => action(), null);
    }

    partial void OnTitleChanged(string value)
    {
        MarkDirty();
    }

    partial void OnTagsTextChanged(string value)
    {
        if (!_syncingTags)
        {
            TagChips.Clear();
            // When the text is the source, the chips are rebuilt from it with the MCP tag placed
            // first.
            foreach (var tag in _mcpTag.McpFirst(SplitTags(value)))
            {
                TagChips.Add(tag);
            }

            RefreshTagItems();
        }

        // This runs in both directions, so a chip change still marks the note dirty.
        MarkDirty();
    }

    /// <summary>
    ///     Applies a status picked in the menu to the open project note. Handing
    ///     it off asks who to; cancelling puts the previous status back.
    /// </summary>
    partial void OnStatusKeyChanged(string? oldValue, string newValue)
    {
        // Status picks are applied only to project notes and only to keys that parse. Changes made
        // while loading are ignored.
        if (_loading || _note is not { IsProject: true } note || !NoteStatus.TryParse(newValue, out var status))
        {
            return;
        }

        HandOff? handOff = null;
        if (status == DocumentStatus.Out && AskHandOff is { } ask)
        {
            // A new hand-off is asked for with no previous recipient.
            handOff = ask(ProjectOfNote(note), null);
            if (handOff is null)
            {
                // The revert is queued rather than done inline, because StatusKey is still being
                // set when this handler runs. _loading keeps the reverted value from being applied
                // again as a new status pick.
                Application.Current.Dispatcher.BeginInvoke(new Action(() =>
                {
                    _loading = true;
                    try
                    {
                        StatusKey = oldValue ?? NoteStatus.Key(DocumentStatus.Draft);
                    }
                    finally
                    {
                        _loading = false;
                    }
                }));
                return;
            }
        }

        NoteStatus.Set(note, status, handOff);
        FillHandOff(note);
        UpdateStatusHint();
        MarkDirty();
    }

    partial void OnOutToChanged(string value)
    {
        OpenOutToCommand.NotifyCanExecuteChanged();
        OnPropertyChanged(nameof(OutSeparator));
    }

    /// <summary>A status the editor's menu offers, with the help line shown for it.</summary>
    public sealed record StatusOption(string Key, string Label, string Hint);
}
