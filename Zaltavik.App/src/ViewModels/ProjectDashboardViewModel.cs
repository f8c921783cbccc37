using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Storage;
using Wpf.Ui.Controls;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// The project dashboard: one tile per process of the project, and the full board of the selected one.
/// </summary>
public sealed partial class ProjectDashboardViewModel : ObservableObject
{
    /// <summary>
    /// `ProcessCount.Kind` is `null` exactly for the OUT process, which is its own pipe rather
    /// than a folder process. One key names it, so the selection, the match, and a `ProcessItem.Key`
    /// all agree on it instead of each carrying its own literal.
    /// </summary>
    public const string OutKey = "out";

    private readonly Action<Note> _openNote;
    private readonly Func<Note, MainListItem> _listItemOf;
    private ProjectInfo? _info;

    [ObservableProperty]
    private string _selectedProcess = null!;

    /// <summary>Topic path highlighted by the selected card.</summary>
    private string? _highlightedTopic;

    /// <summary>The card chosen on the board — kept across refreshes, re-applied.</summary>
    private string? _selectedCardKey;

    /// <summary>Path → expanded? — shared by every process's board.</summary>
    private readonly Dictionary<string, bool> _expandedTopics = new(StringComparer.CurrentCultureIgnoreCase);

    /// <summary>Right-hand panel of the board; null = no card selected.</summary>
    [ObservableProperty]
    private BoardCardItem? _selectedDocument;

    private BoardCardItem? _selectedCard;

    private IReadOnlyList<ProcessCount> _counts = Array.Empty<ProcessCount>();
    private IReadOnlyList<Note> _documents = Array.Empty<Note>();

    public ProjectDashboardViewModel(Action<Note> openNote, Func<Note, MainListItem> listItemOf)
    {
        _openNote = openNote;
        _listItemOf = listItemOf;
    }

    [ObservableProperty] private string _project = string.Empty;
    [ObservableProperty] private string _description = string.Empty;
    [ObservableProperty] private IReadOnlyList<ProcessItem> _processes = Array.Empty<ProcessItem>();

    /// <summary>The full board columns of the selected process — no process selected, it is empty.</summary>
    [ObservableProperty] private IReadOnlyList<BoardColumnItem> _board = Array.Empty<BoardColumnItem>();

    /// <summary>The board pane's heading — the selected process's own name.</summary>
    [ObservableProperty] private string _boardTitle = string.Empty;

    /// <summary>True while a process stands raised — the body view menu's board mode keys on it.</summary>
    public bool HasBoard => SelectedProcess is not null;

    public void Refresh(string project, IEnumerable<Note> notes, ProjectInfo? info)
    {
        // The comparison ignores case, so the same project name in another case keeps the
        // selection, the chosen card and the open folders.
        var projectChanged = !project.Equals(Project, StringComparison.OrdinalIgnoreCase);
        if (projectChanged)
        {
            // Setting the property runs OnSelectedProcessChanged at once, and that handler
            // rebuilds tiles and board from the fields as they stand. The rebuild at the end of
            // Refresh then brings both up to date.
            SelectedProcess = null!;
            _selectedCardKey = null;          // a new project opens cold
            SelectedDocument = null;
            _expandedTopics.Clear();
        }

        Project = project;
        Description = info?.Description ?? string.Empty;
        _info = info;
        _documents = ProjectDocumentCounts.DocumentsOf(notes, project).ToList();
        _counts = ProjectDocumentCounts.ByProcess(_documents, project, info);
        // A project change selects the first folder process. OUT has a null Kind, so it is
        // skipped, and a project with only OUT documents opens with no process selected.
        if (projectChanged && _counts.FirstOrDefault(c => c.Kind is not null) is { Kind: { } first })
            SelectedProcess = DocumentKinds.Key(first);

        BuildProcesses();
        BuildBoard();
    }

    /// <summary>
    /// The full board of the selected process, rebuilt whenever the project's notes or the choice change.
    /// No process selected → no columns, which the view reads as "collapsed, nothing below".
    /// </summary>
    private void BuildBoard()
    {
        var selected = DocumentKinds.Ordered.Cast<DocumentKind?>()
            .FirstOrDefault(k => DocumentKinds.Key(k!.Value) == SelectedProcess);
        // A selected key that matches no kind and is not OutKey, for example a process no longer
        // known, is shown as an empty board rather than as an error.
        if (SelectedProcess is null || (selected is null && SelectedProcess != OutKey))
        {
            BoardTitle = string.Empty;
            Board = Array.Empty<BoardColumnItem>();
            return;
        }

        // This must be cleared before the columns are mapped. CardOf sets _selectedCard again only
        // when the remembered key still matches a card on the new board, so a card that has gone
        // leaves no stale reference.
        _selectedCard = null;
        _highlightedTopic = null;
        BoardTitle = selected is { } kind ? KindLabel(kind) : Loc.T("dashboard.process.out");
        var columns = selected is { } k
            ? ProjectBoard.ForKind(_documents, Project, _info, k)
            : ProjectBoard.ForOut(_documents);
        Board = columns.Select(column => new BoardColumnItem(
            Loc.T("dashboard.board.columnPrefix").Replace("{0}", column.Key),
            column.Key,
            EntriesOf(column.Key, column.Key, column.Notes, showPurpose: column.Key == "out"),
            column.Notes.Count)).ToList();
        RefreshHighlight();
    }

    /// <summary>
    /// Restyles the topic folder the selected card belongs to. Called after every relevant change;
    /// works on whatever board is built, so the call sites need not know.
    /// </summary>
    private void RefreshHighlight()
    {
        // With a card chosen, the highlight follows the folder that holds it, or none if the card
        // is loose. With no card, the topic set last, for instance by a folder click, is kept.
        if (_selectedCard is not null)
            _highlightedTopic = Board.SelectMany(c => c.Entries).OfType<BoardTopicItem>()
                .FirstOrDefault(f => f.Cards.Contains(_selectedCard))?.Path;
        foreach (var folder in Board.SelectMany(c => c.Entries).OfType<BoardTopicItem>())
            folder.IsHighlighted = _highlightedTopic is not null
                && string.Equals(folder.Path, _highlightedTopic, StringComparison.CurrentCultureIgnoreCase);
    }

    /// <summary>
    /// A column's board entries — its topic folders first, and its loose documents as cards after them.
    /// </summary>
    private List<object> EntriesOf(string columnKey, string statusKey, IReadOnlyList<Note> notes, bool showPurpose)
    {
        var topicEntries = new List<object>();
        var untopicked = new List<object>();
        foreach (var group in ProjectBoard.GroupByTopic(notes))
        {
            var cards = group.Notes.Select(n => CardOf(n, showPurpose)).ToList();
            if (group.Topic is null)
            {
                untopicked.AddRange(cards);
            }
            else
            {
                // A group without a path falls back to its topic name as the key for both
                // expansion state and highlight.
                var key = group.Path ?? group.Topic;
                topicEntries.Add(new BoardTopicItem(group.Topic, statusKey, cards, folder => ToggleTopic(folder, key))
                {
                    // Survives a rebuild — the board is rebuilt on every refresh.
                    Path = key,
                    IsExpanded = _expandedTopics.TryGetValue(key, out var open) ? open : true,
                });
            }
        }

        // Folders come first and loose cards after them, each kept in the order GroupByTopic
        // yields.
        return topicEntries.Concat(untopicked).ToList();
    }

    // The same folder appearing in two columns opens and closes as one, so every BoardTopicItem
    // carrying this path follows the click.
    private void ToggleTopic(BoardTopicItem folder, string key)
    {
        var expanded = !folder.IsExpanded;
        _expandedTopics[key] = expanded;
        _highlightedTopic = key;
        RefreshHighlight();
        // The clicked folder is appended so it follows the click even when it is not among the
        // current board's entries. Matching on Path ignores case, as the expansion map does.
        foreach (var twin in Board.SelectMany(c => c.Entries).OfType<BoardTopicItem>().Append(folder))
            if (string.Equals(twin.Path, key, StringComparison.CurrentCultureIgnoreCase))
                twin.IsExpanded = expanded;
    }

    /// <summary>
    /// One document mapped onto a board card. Only an OUT document carries its purpose (when asked)
    /// and its recipient.
    /// </summary>
    private BoardCardItem CardOf(Note note, bool showPurpose)
    {
        var status = NoteStatus.Get(note);
        var outdoor = status == DocumentStatus.Out;
        var purpose = outdoor && showPurpose ? NoteStatus.GetOutFor(note) : null;
        var to = outdoor ? NoteStatus.GetOutTo(note) : null;
        var listItem = _listItemOf(note);
        var card = new BoardCardItem(listItem,
            new RelayCommand(() => _openNote(note)),
            SelectCard,
            purpose is null ? null : Loc.F("status.out.forFormat", purpose),
            to is null ? null : Loc.F("dashboard.board.outTo", to))
        {   // restored after a refresh — the same card, while it still exists on the board
            Note = note,
            IsSelected = listItem.Key == _selectedCardKey,
        };
        if (card.IsSelected)
        {
            _selectedCard = card;
            SelectedDocument = card;
        }

        return card;
    }

    /// <summary>Closes the panel and drops the card selection.</summary>
    public void ClearSelection()
    {
        if (_selectedCard is not null) _selectedCard.IsSelected = false;
        _selectedCard = null;
        _selectedCardKey = null;
        SelectedDocument = null;
        _highlightedTopic = null;
        RefreshHighlight();
    }

    /// <summary>
    /// Marks one card as chosen and shows it in the panel; the topic highlight follows the card.
    /// </summary>
    private void SelectCard(BoardCardItem card)
    {
        if (_selectedCard is not null) _selectedCard.IsSelected = false;
        _selectedCard = card;
        _selectedCardKey = card.Item.Key;
        card.IsSelected = true;
        SelectedDocument = card;
        // Clearing this lets RefreshHighlight derive the folder from the newly chosen card rather
        // than keep a folder picked by an earlier toggle.
        _highlightedTopic = null;        // folder style drops as the highlight takes over
        RefreshHighlight();
    }

    private void BuildProcesses()
    {
        var number = 0;
        Processes = _counts.Select(c =>
        {
            // Numbers start at 1 and follow _counts order. "00" pads to two digits: 1 gives "01",
            // and 120 gives "120".
            var index = ++number;
            var key = c.Kind is { } kind ? DocumentKinds.Key(kind) : OutKey;
            return new ProcessItem(
                Key: key,
                Number: index.ToString("00"),
                Label: c.Kind is { } labelKind ? KindLabel(labelKind) : Loc.T("dashboard.process.out"),
                Description: Loc.T(c.Kind is { } descKind ? DocumentKinds.LabelKey(descKind) + ".desc" : "dashboard.process.outDesc"),
                Symbol: c.Kind is { } sym ? FolderNodeViewModel.KindSymbol(sym) : SymbolRegular.Document20,
                Count: c.Count,
                IsSelected: key == SelectedProcess,
                Select: new RelayCommand(() => SelectedProcess = key == SelectedProcess ? null! : key),
                Accent: Frozen(ColorOf(c.Kind), 0xFF),
                Tint: Frozen(ColorOf(c.Kind), 0x1F),
                Bar: c.Kind is { } bk ? BarOf(bk) : []);
        }).ToList();
    }

    /// <summary>
    /// The three-segment status distribution drawn behind a process tile. Unlabelled: the segment
    /// colors already say which state each one is, and the chart is never clickable.
    /// </summary>
    private IReadOnlyList<BarSegment> BarOf(DocumentKind kind)
    {
        // Only Draft, Working and Done are counted, so OUT documents of this kind appear in the
        // tile count but not in any bar segment.
        var ofKind = _documents.Where(d => ProjectDocumentCounts.KindOf(d, Project, _info) == kind).ToList();
        return new[]
            {
                DocumentStatus.Draft, DocumentStatus.Working, DocumentStatus.Done,
            }.Select(status => new BarSegment(
                NoteStatus.Key(status), ofKind.Count(d => NoteStatus.Get(d) == status)))
            .ToList();
    }

    /// <summary>
    /// A null kind (OUT) and any kind not listed share the neutral colour.
    /// </summary>
    private static Color ColorOf(DocumentKind? kind) => kind switch
    {
        DocumentKind.Decision => Color.FromRgb(0x1F, 0x9D, 0x55),
        DocumentKind.Note => Color.FromRgb(0x2F, 0x7C, 0xF6),
        DocumentKind.Analysis => Color.FromRgb(0x7C, 0x5C, 0xFC),
        DocumentKind.Summary => Color.FromRgb(0xF0, 0x8A, 0x24),
        DocumentKind.Plan => Color.FromRgb(0xD6, 0x40, 0x9F),
        DocumentKind.Specification => Color.FromRgb(0x0E, 0xA5, 0xA4),
        _ => Color.FromRgb(0x64, 0x74, 0x8B),
    };

    private static Brush Frozen(Color color, byte alpha)
    {
        var brush = new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        // A frozen brush cannot change, so it needs no change tracking and can be shared across
        // threads.
        brush.Freeze();
        return brush;
    }

    private string KindLabel(DocumentKind kind) =>
        ProjectKinds.SettingOf(_info, kind)?.Label is { } custom && !string.IsNullOrWhiteSpace(custom)
            ? custom
            : Loc.T(DocumentKinds.LabelKey(kind));

    partial void OnSelectedProcessChanged(string value)
    {
        OnPropertyChanged(nameof(HasBoard));
        // Folder open states are shared by every board, so switching process resets them all to
        // the expanded default.
        _expandedTopics.Clear();          // a new process opens cold
        BuildProcesses();
        BuildBoard();
    }
}
