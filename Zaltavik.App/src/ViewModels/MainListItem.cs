/*
 * Holds one list row, which can be a note, a project or a clipboard entry, and derives from its
 * fields the flags and strings the view shows. Each computed property is worked out again every
 * time it is read, and TagItems builds a new list each time. Optional values that are missing
 * count as empty, zero or false.
 */
using Zaltavik.Core.Clipboard;
using Zaltavik.Core.Models;

namespace Zaltavik.App.ViewModels;

/// <summary>
/// Record equality compares the Tags list by reference, so two rows whose tag lists are equal but
/// separate objects are not equal.
/// </summary>
public sealed record MainListItem(
    string Key,
    string Title,
    string Detail,
    string Text,
    ClipboardItem? Clipboard = null,
    //Dashboard カード用の属性。既定値は一覧(行)表示と同じ見た目を保つ。
    string Preview = "",
    string Status = "",
    TaskProgress? Progress = null,
    bool NoteFlagged = false,
    //共有しているメモかどうか。
    bool NoteShared = false,
    //Document ブロックの書類ステータス。閉じているかどうかの判定に使う。
    DocumentStatus? DocStatus = null,
    //停滞警告の文言。空なら警告なし。
    string StaleText = "",
    //返却ありで手元にあるもの。
    bool ExpectReturn = false,
    //タグ。
    IReadOnlyList<string>? Tags = null,
    //MCP からの操作があったときだけ、そのタグに [MCP] マーカーを付ける
    string? McpTag = null)
{
    /// <summary>
    /// A null Tags is read as an empty array, so HasTagList and TagItems never have to deal with
    /// null.
    /// </summary>
    public IReadOnlyList<string> TagList => Tags ?? Array.Empty<string>();
    public bool HasTagList => TagList.Count > 0;

    //タグごとに [MCP] マーカーの有無を添えた表示用項目。
    public IReadOnlyList<TagItem> TagItems => TagList.Select(
        t => new TagItem(t, McpTag is not null && string.Equals(t, McpTag, StringComparison.CurrentCultureIgnoreCase))).ToList();

    //Status が書かれているかどうか。
    public bool HasStatus => Status.Length > 0;

    //キーが "p:" で始まるものはプロジェクト。
    public bool IsProject => Key.StartsWith("p:", StringComparison.Ordinal);

    //閉じたメモ(Document)。
    public bool IsClosed => DocStatus is { } d && NoteStatus.IsClosed(d, ExpectReturn);

    //停滞警告があるかどうか。
    public bool IsStale => StaleText.Length > 0;

    //書類ステータスから決まる安定キー(書類でないメモは空)。
    public string StatusKey => DocStatus is { } d ? NoteStatus.Key(d) : string.Empty;

    //返却印(要返却かつ手元にあるもの)。
    public bool ShowReturnMark => DocStatus == DocumentStatus.Out && ExpectReturn;

    //書類でないメモの Status 行。
    public bool HasFieldStatus => HasStatus && DocStatus is null;

    //タスク進捗があるかどうか。
    public bool HasProgress => Progress is { HasTasks: true };

    //進捗率(進捗がなければ 0)。
    public double ProgressPercent => Progress?.Percent ?? 0;

    /// <summary>
    /// For example, Done 3, Total 4 and Percent 75 give "3/4 · 75 %". Percent is shown as given and
    /// is not worked out from Done and Total.
    /// </summary>
    public string ProgressText => Progress is { HasTasks: true } p ? $"{p.Done}/{p.Total} · {p.Percent} %" : string.Empty;

    /// <summary>クリップボード項目かどうか。</summary>
    public bool IsClipboardItem => Clipboard is not null;
    /// <summary>
    /// A row with no clipboard entry is never pinned. Flagged comes only from NoteFlagged.
    /// </summary>
    public bool IsPinned => Clipboard?.IsPinned ?? false;
    public bool IsFlagged => NoteFlagged;

    /// <summary>共有しているメモかどうか。</summary>
    public bool IsShared => NoteShared;

    /// <summary>ピン留め / フラグのいずれかが付いているもの。</summary>
    public bool IsMarked => IsPinned || IsFlagged;

    /// <summary>
    /// Converting the row to a string gives only its Title.
    /// </summary>
    public override string ToString() => Title;
}
