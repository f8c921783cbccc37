/*
 * Tests the Markdown page renderer, the outline parser, the task toggler and the editor helpers.
 * Each editor helper takes the text plus a caret or selection offset. It returns a TextEdit, or
 * null when the key press should behave as usual. A TextEdit gives the replaced span, the inserted
 * text and where the selection lands. Tests apply it with ApplyTo and compare the whole resulting
 * text.
 */
using Xunit;
using Zaltavik.Core.Markdown;
using Zaltavik.Core.Markdown.Editing;

namespace Zaltavik.Tests;

public sealed class MarkdownTests
{
    [Fact]
    public void Page_RendersMarkdownWithClickableTasksAndDiagramScripts()
    {
        // The highlighter delegate handles only "cs". For every other language it returns null, so
        // the renderer falls back to its own output.
        var renderer = new MarkdownHtmlRenderer((language, code) => language == "cs" ? "<b>" + code.Trim() + "</b>" : null);
        const string markdown = "# Plan\n\n- [ ] one\n- [x] two\n\n```cs\nvar x;\n```\n\n```mermaid\ngraph A-->B\n```\n";

        var page = renderer.RenderPage(markdown, dark: true, interactiveTasks: true, mermaidScriptUrl: "/m.js");
        var plain = renderer.RenderPage("text", mermaidScriptUrl: "/m.js");

        Assert.StartsWith("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>", page);
        Assert.Contains(">Plan</h1>", page);
        Assert.Contains("background: #1e1e1e", page);
        // Each checkbox passes its task index to t. t(1) is the second box, and interactive tasks
        // are not disabled.
        Assert.Contains("onclick=\"t(1)\"", page);
        Assert.DoesNotContain("disabled", page);
        Assert.Contains("<pre><code><b>var x;</b></code></pre>", page);
        // Mermaid source is HTML-escaped, so "-->" becomes "--&gt;" inside the pre block.
        Assert.Contains("<pre class=\"mermaid\">graph A--&gt;B", page);
        Assert.Contains("<script src=\"/m.js\"></script>", page);
        Assert.DoesNotContain("<script", plain);
        Assert.DoesNotContain("#1e1e1e", plain);
    }

    [Fact]
    public void Body_NeutralizesUnsafeLinksAndRawHtml()
    {
        // The resolver gives "other.md" no href and the title "Other"; every other link gets the
        // "/s/" prefix.
        var html = new MarkdownHtmlRenderer().RenderBody(
            "<script>x()</script>\n\n[a](javascript:alert(1)) [b](https://e.com) [c](docs/c.md#top) [d](x.txt) [e][r] [f](other.md) <me@e.com>\n\n[r]: data:text/html,x",
            href => new(href == "other.md" ? null : "/s/" + href, href == "other.md" ? "Other" : null));

        Assert.DoesNotContain("<script>", html);
        Assert.Contains("&lt;script&gt;", html);
        // A javascript: link becomes "#".
        Assert.Contains("<a href=\"#\">a</a>", html);
        Assert.Contains("<a href=\"https://e.com\">b</a>", html);
        Assert.Contains("<a href=\"/s/docs/c.md#top\">c</a>", html);
        // "x.txt" also becomes "#", even though the resolver offered "/s/x.txt" for it.
        Assert.Contains("<a href=\"#\">d</a>", html);
        // A reference link whose definition uses a data: URL is neutralized like an inline link.
        Assert.Contains("<a href=\"#\">e</a>", html);
        // When the resolver returns no href, the link is inert and shows the resolver's title
        // instead of its own text "f".
        Assert.Contains("<a href=\"#\" class=\"inert\">Other</a>", html);
        Assert.Contains("<a href=\"mailto:me@e.com\">me@e.com</a>", html);
    }

    [Fact]
    public void Outline_ListsRealHeadingsAsPlainText()
    {
        // The "#" line inside the fence is not a heading. The setext heading is recognized and its
        // link reduced to text.
        var outline = MarkdownOutline.Parse("# **Bold** `x`\ntext\n\n```\n# not a heading\n```\n\nSetext [link](a.md)\n---\n### Two\n");

        Assert.Equal(3, outline.Count);
        Assert.Equal(new OutlineHeading(0, 1, "Bold x", 0, 0), outline[0]);
        Assert.Equal((1, 2, "Setext link", 46), (outline[1].Index, outline[1].Level, outline[1].Text, outline[1].Offset));
        Assert.Equal(new OutlineHeading(2, 3, "Two", 9, 70), outline[2]);
        // Whitespace-only input has no headings.
        Assert.Empty(MarkdownOutline.Parse("  "));
    }

    [Fact]
    public void TaskToggle_FlipsOnlyTheChosenCheckbox()
    {
        // The task inside the fence is not counted. Index 0 is "one" and index 1 is the nested
        // "two".
        const string markdown = "```\n- [ ] code\n```\n- [ ] one\n  - [X] two\n";

        // An uppercase X counts as checked and is cleared to a space.
        Assert.Equal("```\n- [ ] code\n```\n- [ ] one\n  - [ ] two\n", MarkdownTaskToggler.Toggle(markdown, 1));
        // An unchecked box is set with a lowercase x.
        Assert.Equal("```\n- [ ] code\n```\n- [x] one\n  - [X] two\n", MarkdownTaskToggler.Toggle(markdown, 0));
        // Only two tasks lie outside the fence, so index 2 and negative indices return null.
        Assert.Null(MarkdownTaskToggler.Toggle(markdown, 2));
        Assert.Null(MarkdownTaskToggler.Toggle(markdown, -1));
    }

    [Theory]
    [InlineData("  9) a|", "  9) a\n  10) |")]
    [InlineData("- [x] done|", "- [x] done\n- [ ] |")]
    [InlineData("> - a|", "> - a\n> - |")]
    [InlineData("x\n- |\ny", "x\n|\ny")]
    [InlineData("> > |", "> |")]
    [InlineData("- a\r\n- b|", "- a\r\n- b\r\n- |")]
    [InlineData("-| a", null)]
    [InlineData("```\n- a|", null)]
    [InlineData("plain|", null)]
    public void Enter_ContinuesOrEndsListsAndQuotes(string before, string? after)
    {
        // The '|' marks the caret. It is removed before calling OnEnter and put back at
        // SelectionStart after the edit.
        var caret = before.IndexOf('|');
        var text = before.Remove(caret, 1);

        var edit = ListEditing.OnEnter(text, caret);

        Assert.Equal(after, edit is null ? null : edit.ApplyTo(text).Insert(edit.SelectionStart, "|"));
    }

    [Fact]
    public void Indent_NestsListItemsByMarkerWidthAndSkipsFences()
    {
        // Each list line is indented by its own marker's width: 2 for "- " and 4 for "10. ".
        // Fenced lines are left alone, and the quote gains another "> ".
        const string text = "- a\n10. b\n```\n- c\n```\n> q";

        var indented = ListEditing.Indent(text, 0, text.Length, outdent: false)!.ApplyTo(text);
        Assert.Equal("  - a\n    10. b\n```\n- c\n```\n> > q", indented);
        // Outdenting the indented text restores the original exactly.
        Assert.Equal(text, ListEditing.Indent(indented, 0, indented.Length, outdent: true)!.ApplyTo(indented));
        // Outdenting plain text and a single-level quote changes nothing here, so null comes back.
        Assert.Null(ListEditing.Indent("plain\n> q", 0, 9, outdent: true));
    }

    [Fact]
    public void Selection_IsWrappedToggledAndLinked()
    {
        // The wrapped word stays selected: selection starts at 3, inside the backticks, with
        // length 3.
        Assert.Equal(new TextEdit(2, 3, "`abc`", 3, 3), SelectionWrapping.WrapTyped("x abc", 2, 3, '`'));
        // Typing '[' over a selection builds a link and puts the caret at 6, between the empty
        // parentheses.
        Assert.Equal(new TextEdit(0, 3, "[abc]()", 6), SelectionWrapping.WrapTyped("abc", 0, 3, '['));
        // With no selection there is nothing to wrap.
        Assert.Null(SelectionWrapping.WrapTyped("abc", 1, 0, '*'));
        // Toggling a marker that already surrounds the selection removes it and reselects the bare
        // word at 0.
        Assert.Equal(new TextEdit(0, 7, "abc", 0, 3), SelectionWrapping.Toggle("**abc**", 2, 3, "**"));
        // A single star next to a bold marker is half of it, so italics are added, not removed.
        Assert.Equal("***abc***", SelectionWrapping.Toggle("**abc**", 2, 3, "*").ApplyTo("**abc**"));
        // A selected URL (11 characters) goes into the parentheses, and the caret goes to 1,
        // inside the empty brackets.
        Assert.Equal(new TextEdit(0, 11, "[](https://e.c)", 1), SelectionWrapping.Link("https://e.c x", 0, 11));
    }

    [Fact]
    public void Brackets_PairBeforeSpaceAndStepOverTheirCloser()
    {
        // An opener typed before a space is paired, and the caret lands between the pair.
        Assert.Equal(new TextEdit(1, 0, "()", 2), BracketPairing.TypeChar("a b", 1, '('));
        // Before a letter the opener is typed as usual.
        Assert.Null(BracketPairing.TypeChar("ab", 1, '('));
        // Typing ")" before an existing ")" inserts nothing and steps the caret past it to 3.
        Assert.Equal(new TextEdit(2, 0, "", 3), BracketPairing.TypeChar("(a)", 2, ')'));
        // A backtick right after a word is not paired.
        Assert.Null(BracketPairing.TypeChar("word", 4, '`'));
        // Empty text pairs the backtick.
        Assert.Equal(new TextEdit(0, 0, "``", 1), BracketPairing.TypeChar("", 0, '`'));
    }

    [Fact]
    public void Completion_IsDetectedByContextAndAppliedFromTheSlashMenu()
    {
        Assert.Equal(new CompletionContext(CompletionKind.Slash, 3, "tab"), CompletionDetector.Detect("a\n /tab", 7));
        Assert.Equal(new CompletionContext(CompletionKind.FenceLanguage, 3, "py"), CompletionDetector.Detect("```py", 5));
        Assert.Equal(new CompletionContext(CompletionKind.NoteLinkTitle, 2, "My No"), CompletionDetector.Detect("x [[My No", 9));
        Assert.Equal(new CompletionContext(CompletionKind.NoteLinkPath, 4, "doc"), CompletionDetector.Detect("[a](doc", 7));
        // A slash inside an open fence is not a command.
        Assert.Null(CompletionDetector.Detect("```\n/tab", 8));
        // Once the link's ")" is closed, the caret is past any completion.
        Assert.Null(CompletionDetector.Detect("[a](b) c", 8));

        Assert.Equal("h1", SlashMenu.Filter("")[0].Id);
        Assert.Equal(["code-java", "code-javascript"], SlashMenu.Filter("java").Select(i => i.Id));
        // "tabl" is only a prefix, yet "table" ranks first.
        Assert.Equal("table", SlashMenu.Filter("tabl")[0].Id);

        const string text = "Text[^1]\n\n[^1]: one\n/foot";
        var context = CompletionDetector.Detect(text, text.Length)!;
        var footnote = SlashMenu.Filter("foot")[0];
        // Footnote numbering continues from the existing [^1]. The reference and its definition
        // get [^2], and the caret ends after the definition's marker.
        var edit = CompletionApplier.Slash(text, context, text.Length, footnote);
        Assert.Equal("Text[^1]\n\n[^1]: one\n[^2]\n\n[^2]: ", edit.ApplyTo(text));
        Assert.Equal(edit.ApplyTo(text).Length, edit.SelectionStart);
        var table = CompletionApplier.Slash("/table", new(CompletionKind.Slash, 0, "table"), 6, SlashMenu.Filter("table")[0]);
        Assert.Equal(2, table.SelectionStart);
        // The table template's caret marker is removed from the insert; its position became
        // SelectionStart 2.
        Assert.DoesNotContain(SlashMenu.CaretMarker, table.Insert);

        // A path completed before an existing ")" in a CRLF note reuses it and leaves the caret after it.
        const string crlf = "a\r\n[b](do)";
        // Start 7 is where "do" begins after "a\r\n[b](". The caret 9 is just after it.
        var link = CompletionApplier.NoteLink(crlf, new(CompletionKind.NoteLinkPath, 7, "do"), 9,
            new LinkTarget("X", "docs/x.md"), "a.md");
        // "do" (2 characters) becomes "docs/x.md" (9 characters). crlf.Length + 7 is therefore the
        // end of the text, just past the reused ")".
        Assert.Equal(("a\r\n[b](docs/x.md)", crlf.Length + 7), (link.ApplyTo(crlf), link.SelectionStart));
    }
}
