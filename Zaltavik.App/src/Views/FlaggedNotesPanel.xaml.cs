using System.Windows;
using System.Windows.Controls;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Models;
using Zaltavik.Core.Search;
using UserControl = System.Windows.Controls.UserControl;

namespace Zaltavik.App.Views;

/// <summary>The "Flagged" sidebar panel: every note flagged in every source, with an Unflag per note (that is,
/// removing it from the panel — the note is not deleted).</summary>
public partial class FlaggedNotesPanel : UserControl
{
    private readonly NoteIndex _index;
    private readonly Action<Note> _open;
    private readonly Func<Note, Task> _unflag;
    private readonly EventHandler _changed;

    public FlaggedNotesPanel(NoteIndex index, Action<Note> open, Func<Note, Task> unflag)
    {
        _index = index;
        _open = open;
        _unflag = unflag;
        this.InitializeComponent();
        // Posted through the dispatcher so a Changed raised off the UI thread still reloads on it.
        _changed = (_, _) => this.Dispatcher.BeginInvoke(this.Reload);
        // A panel of the notebook side panel stays instantiated while hidden (its visibility is just toggled),
        // so only listen for changes while it's actually shown — and re-read straight away, since the set of
        // flagged notes may have changed while it was away.
        this.IsVisibleChanged += (_, _) =>
        {
            // Always detached first, so repeated visibility changes never attach the handler
            // twice.
            _index.Changed -= _changed;
            if (this.IsVisible)
            {
                _index.Changed += _changed;
                this.Reload();
            }
        };
    }

    private void Reload()
    {
        // Sorted by title ignoring case in the current culture; Details is the area's folder name,
        // with "/" and the note's folder path appended when it has one.
        var rows = _index.Notes.Select(i => i.Note).Where(n => n.Flagged)
            .OrderBy(n => n.Title, StringComparer.CurrentCultureIgnoreCase)
            .Select(n => new Row(n, n.Title, string.IsNullOrEmpty(n.FolderPath)
                ? NoteAreas.FolderName(NoteAreas.Of(n))
                : NoteAreas.FolderName(NoteAreas.Of(n)) + "/" + n.FolderPath)).ToList();
        this.NoteList.ItemsSource = rows;
        // The status shows either the empty message or the count of flagged notes.
        this.Header.Status = rows.Count == 0 ? Loc.T("flaggedPanel.empty") : Loc.F("flaggedPanel.statusSome", rows.Count);
    }

    private async void Unflag_Click(object sender, RoutedEventArgs e)
    {
        // Each row's buttons carry their note in Tag, bound in the item template.
        if ((sender as FrameworkElement)?.Tag is Note note)
        {
            // The list isn't touched here; it updates when the index raises Changed while the
            // panel is shown.
            await _unflag(note);
        }
    }

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as FrameworkElement)?.Tag is Note note)
        {
            _open(note);
        }
    }

    private sealed record Row(Note Note, string Title, string Details);
}
