/*
 * Turns AvalonEdit input events into edit plans computed by the Core markdown helpers and applies
 * them back to the document. Key presses go first to the open drop-down and then to the shortcuts;
 * single typed characters may wrap a selection or pair a bracket; typed text and caret moves
 * re-run completion detection to open, filter or hide the drop-down. Every plan goes through
 * Apply, whose _applying flag stops the caret and text events it triggers from refreshing the
 * drop-down in the middle of an edit. Link targets are fetched once per open drop-down and
 * discarded by Hide.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;
using System.Windows.Threading;
using ICSharpCode.AvalonEdit;
using ICSharpCode.AvalonEdit.Document;
using ICSharpCode.AvalonEdit.Editing;
using Zaltavik.Core.Localization;
using Zaltavik.Core.Markdown.Editing;
using Zaltavik.Core.Models;

namespace Zaltavik.App.Editor;

/// <summary>
/// Puts the typing layer on a markdown editor: the markdown shortcuts
/// (Ctrl+B, Ctrl+I, Ctrl+K), the drop-down for "/" blocks and "```" languages, note
/// links for [[ and ]( and markdown list editing. The pure
/// logic sits in <c>Zaltavik.Core</c>; this class only translates AvalonEdit events
/// into plans and back.
/// </summary>
internal sealed class MarkdownEditorAssist
{
    /// <summary>
    /// Upper bound on the note link entries that NoteLinks.Filter returns for one drop-down.
    /// </summary>
    private const int MaxLinkEntries = 30;

    private readonly TextEditor _editor;
    private readonly Func<IReadOnlyList<LinkTarget>> _getLinkTargets;
    private readonly Func<string?> _getCurrentPath;
    private readonly CompletionPopup _popup;
    /// <summary>
    /// Filled on the first link drop-down and kept until Hide, so typing within one drop-down does
    /// not call the supplier again.
    /// </summary>
    private IReadOnlyList<LinkTarget>? _linkTargets;
    /// <summary>
    /// True only while Apply runs; Refresh returns at once during that time, and the callers
    /// refresh explicitly after the edit is complete.
    /// </summary>
    private bool _applying;

    public MarkdownEditorAssist(
        TextEditor editor,
        Func<IReadOnlyList<LinkTarget>> getLinkTargets,
        Func<string?> getCurrentPath)
    {
        _editor = editor;
        _getLinkTargets = getLinkTargets;
        _getCurrentPath = getCurrentPath;

        _popup = new CompletionPopup(editor.TextArea.TextView);
        _popup.Chosen += Accept;

        var area = editor.TextArea;
        area.PreviewKeyDown += OnPreviewKeyDown;
        area.PreviewTextInput += OnPreviewTextInput;
        // Typed text may open a closed drop-down, while a caret move only updates one that is
        // already open, or hides it.
        area.TextEntered += (_, _) => Refresh(openIfClosed: true);
        area.Caret.PositionChanged += (_, _) => Refresh(openIfClosed: false);
        // The check is deferred to Background priority so the focus change can settle first; if
        // focus has come back to the text area by then, the drop-down stays open.
        area.LostKeyboardFocus += (_, _) => editor.Dispatcher.BeginInvoke(new Action(() =>
        {
            if (!area.IsKeyboardFocused)
                Hide();
        }), DispatcherPriority.Background);
        // The drop-down is placed at a line and column, so it is closed rather than left behind
        // when the view scrolls.
        area.TextView.ScrollOffsetChanged += (_, _) => Hide();
    }

    /// <summary>
    /// Closes the drop-down and drops the cached link targets, so the next drop-down
    /// reads them afresh.
    /// </summary>
    public void Hide()
    {
        _popup.Hide();
        _linkTargets = null;
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Keys the drop-down does not consume fall through to the shortcut handling below.
        if (_popup.IsOpen && HandlePopupKey(e))
            return;

        // Read-only document (archive, recycle bin, vault while locked) and rectangular
        // selection: no shortcut intervenes in the editor.
        if (_editor.IsReadOnly || _editor.TextArea.Selection is RectangleSelection)
            return;

        var modifiers = Keyboard.Modifiers;
        var selection = _editor.SelectionStart;
        var length = _editor.SelectionLength;
        TextEdit? edit = null;

        if (modifiers == ModifierKeys.Control && e.Key == Key.Space)
        {
            e.Handled = true;
            TriggerCompletion();
            return;
        }

        // When none of these produces a plan, edit stays null and the key reaches AvalonEdit's own
        // handling; Enter continues lists only with no modifiers and no selection, and Shift+Tab
        // outdents.
        if (ShortcutMarker(modifiers, e.Key) is { } marker)
            edit = SelectionWrapping.Toggle(_editor.Text, selection, length, marker);
        else if (modifiers == ModifierKeys.Control && e.Key == Key.K)
            edit = SelectionWrapping.Link(_editor.Text, selection, length);
        else if (e.Key == Key.Enter && modifiers == ModifierKeys.None && length == 0)
            edit = ListEditing.OnEnter(_editor.Text, selection);
        else if (e.Key == Key.Tab && modifiers is ModifierKeys.None or ModifierKeys.Shift)
            edit = ListEditing.Indent(_editor.Text, selection, length, outdent: modifiers == ModifierKeys.Shift);

        if (edit == null)
            return;

        // Marking the key handled stops AvalonEdit from also inserting it; the refresh only
        // updates a drop-down that is already open.
        e.Handled = true;
        Apply(edit);
        Refresh(openIfClosed: false);
    }

    private void TriggerCompletion()
    {
        if (!_editor.TextArea.Selection.IsEmpty)
            return;
        var caret = _editor.CaretOffset;
        var before = _editor.Document.GetText(0, caret);
        // When the caret is not in a completion context, the text is probed as if "/" had been
        // typed, and a real "/" is inserted only if that probe yields a slash context.
        if (CompletionDetector.Detect(before, caret) == null)
        {
            // Empty position: start the slash block menu like typing "/".
            var afterSlash = CompletionDetector.Detect(before + "/", caret + 1);
            if (afterSlash == null || afterSlash.Kind != CompletionKind.Slash)
                return;
            Apply(new TextEdit(caret, 0, "/", caret + 1, 0));
        }

        Refresh(openIfClosed: true);
    }

    private static string? ShortcutMarker(ModifierKeys modifiers, Key key)
    {
        // Modifiers must match exactly, so Ctrl+Alt+B gives no marker; Ctrl+Shift+X and
        // Ctrl+Shift+C are handled separately below.
        if (modifiers == ModifierKeys.Control)
            return key switch
            {
                Key.B => "**",
                Key.I => "*",
                Key.U => "++",
                _ => null
            };
        if (modifiers == (ModifierKeys.Control | ModifierKeys.Shift))
            return key switch
            {
                Key.X => "~~",
                Key.C => "`",
                _ => null
            };
        return null;
    }

    /// <summary>Keys while the drop-down is open. The editor caret stays out of this.</summary>
    private bool HandlePopupKey(KeyEventArgs e)
    {
        switch (e.Key)
        {
            case Key.Down:
                _popup.Move(1);
                break;
            case Key.Up:
                _popup.Move(-1);
                break;
            case Key.PageDown:
                _popup.Move(8);
                break;
            case Key.PageUp:
                _popup.Move(-8);
                break;
            // The modifier condition covers both keys, so Shift+Enter falls to default and is left
            // to the editor; Enter with no selected entry is still swallowed.
            case Key.Enter or Key.Tab when Keyboard.Modifiers == ModifierKeys.None:
                var selected = _popup.Selected;
                if (selected == null)
                    break;
                Accept(selected);
                break;
            case Key.Escape:
                Hide();
                break;
            default:
                return false;
        }

        e.Handled = true;
        return true;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only single-character input in a writable editor with a normal selection is considered.
        if (_editor.IsReadOnly || e.Text.Length != 1 || _editor.TextArea.Selection is RectangleSelection)
            return;
        var typed = e.Text[0];
        TextEdit? edit = null;
        // With a selection the typed character may wrap it; without one, only the listed bracket
        // and backtick characters are paired.
        if (_editor.SelectionLength > 0)
            edit = SelectionWrapping.WrapTyped(_editor.Text, _editor.SelectionStart, _editor.SelectionLength, typed);
        else if (typed is '(' or ')' or '[' or ']' or '`' or '{' or '}')
            edit = BracketPairing.TypeChar(_editor.Text, _editor.CaretOffset, typed);
        if (edit == null)
            return;
        e.Handled = true;
        Apply(edit);
        // The refresh may open the drop-down, because a character like "[" can complete a "[["
        // marker.
        Refresh(openIfClosed: true);
    }

    private void Refresh(bool openIfClosed)
    {
        if (_applying)
            return;
        // A non-empty selection, a read-only editor or a caret move while closed all hide the
        // drop-down, which also clears the link cache.
        if (_editor.IsReadOnly || !_editor.TextArea.Selection.IsEmpty || (!openIfClosed && !_popup.IsOpen))
        {
            Hide();
            return;
        }

        var caret = _editor.CaretOffset;
        var line = _editor.Document.GetLineByOffset(caret);
        var lineBefore = _editor.Document.GetText(line.Offset, caret - line.Offset);
        // The marker test applies only while closed; once open, the drop-down keeps following the
        // query for as long as the detector finds a context.
        if (!_popup.IsOpen && !MayStartCompletion(lineBefore))
            return;

        var context = CompletionDetector.Detect(_editor.Document.GetText(0, caret), caret);
        var entries = context == null ? new List<CompletionEntry>() : BuildEntries(context);
        if (context == null || entries.Count == 0)
        {
            Hide();
            return;
        }

        // The drop-down is anchored at the start of the completion context, not at the caret, so
        // it stays in place while the query grows.
        var location = _editor.Document.GetLocation(context.Start);
        _popup.Show(entries, location.Line, location.Column);
    }

    /// <summary>
    /// The detector may open a context halfway through a word. The drop-down only opens
    /// on its own once a marker ("/", a fence, "[[" or "](") stands on the line before the caret.
    /// </summary>
    private static bool MayStartCompletion(string lineBefore) =>
        lineBefore.Contains('/') || lineBefore.Contains("```") || lineBefore.Contains("~~~")
        || lineBefore.Contains("[[") || lineBefore.Contains("](");

    private List<CompletionEntry> BuildEntries(CompletionContext context)
    {
        switch (context.Kind)
        {
            case CompletionKind.Slash:
                // Items that carry a language use a format label with the language filled in; the
                // others use a plain localised label.
                return SlashMenu.Filter(context.Query).Select(item => new CompletionEntry(
                    item.Language == null ? Loc.T(item.LabelKey) : Loc.F(item.LabelKey, item.Language),
                    Hint(item),
                    item)).ToList();
            case CompletionKind.FenceLanguage:
                return CodeLanguages.Filter(context.Query).Select(l => new CompletionEntry(l, null, l)).ToList();
            default:
                _linkTargets ??= _getLinkTargets();
                // Vault targets show "vault/" before their path as the hint, so they can be told
                // apart from ordinary notes with the same path.
                return NoteLinks.Filter(_linkTargets, context.Query, MaxLinkEntries).Select(t => new CompletionEntry(
                    t.Title,
                    t.Area == NoteArea.Vault ? "vault/" + t.Path : t.Path,
                    t)).ToList();
        }
    }

    private static string? Hint(SlashItem item)
    {
        if (item.Language != null)
            return null;
        // The hint is the first line of the insert text after the caret marker is resolved,
        // trimmed, and shown only if it has 1 to 6 characters, e.g. a first line of "```" shows
        // "```".
        var first = SlashMenu.ResolveCaret(item.Insert).Item1.Split('\n')[0].Trim();
        return first.Length > 0 && first.Length <= 6 ? first : null;
    }

    private void Accept(CompletionEntry entry)
    {
        var caret = _editor.CaretOffset;
        var text = _editor.Text;
        // The context is detected afresh at the current caret rather than reused from Refresh, so
        // the plan matches the text as it is now.
        var context = CompletionDetector.Detect(text, caret);
        Hide();
        if (context == null)
            return;

        // The payload type picks the applier; an unknown payload leaves the document unchanged.
        var edit = entry.Payload switch
        {
            SlashItem item => CompletionApplier.Slash(text, context, caret, item),
            string language => CompletionApplier.FenceLanguage(text, context, caret, language),
            LinkTarget target => CompletionApplier.NoteLink(text, context, caret, target, _getCurrentPath()),
            _ => null
        };
        if (edit != null)
            Apply(edit);
        // Focus is put back on the editor whether or not an edit was applied.
        _editor.Focus();
    }

    /// <summary>Applies an edit plan as a single undo action and sets the caret.</summary>
    private void Apply(TextEdit edit)
    {
        _applying = true;
        try
        {
            var document = _editor.Document;
            // A plan that removes and inserts nothing only moves the caret or selection, so the
            // document is not touched; RunUpdate makes a real change a single undo step.
            if (edit.RemoveLength > 0 || edit.Insert!.Length > 0)
            {
                using (document.RunUpdate())
                    document.Replace(edit.Offset, edit.RemoveLength, edit.Insert);
            }

            var area = _editor.TextArea;
            area.ClearSelection();
            if (edit.SelectionLength > 0)
            {
                // With a selection the caret sits at its end, e.g. start 10 and length 4 put the
                // caret at 14.
                area.Selection = Selection.Create(area, edit.SelectionStart, edit.SelectionStart + edit.SelectionLength);
                area.Caret.Offset = edit.SelectionStart + edit.SelectionLength;
            }
            else
            {
                area.Caret.Offset = edit.SelectionStart;
            }

            area.Caret.BringCaretToView();
        }
        finally
        {
            // Reset in finally so a failing edit cannot leave Refresh switched off for good.
            _applying = false;
        }
    }
}
