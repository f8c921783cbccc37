/*
 * Shows freshly generated share links one per line and lets the user pick an expiry from a fixed
 * list of minute values. When currentExpiryInfo is given, the dialog switches to a manage mode
 * that shows that text and preselects a keep-current-expiry choice. Copying is handed to the
 * caller's copy function. OK stores the chosen value in Minutes and closes with DialogResult true,
 * so the caller should read Minutes only after a true result.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using Zaltavik.Core.Localization;

namespace Zaltavik.App.Views;

/// <summary>
/// 顯示剛產生的分享連結，並讓使用者選期限再重產。此對話框只負責
/// 呈現與回傳結果（由 <see cref="Minutes"/> 取得），實際複製與更新資料
/// 由父層處理，透過傳進來的 copy 委派。
/// </summary>
public partial class ShareLinkDialog
{
    /// <summary>「保留現行期限」哨兵：把 <see cref="Minutes"/> 填成此值代表不改期限。</summary>
    public const int KeepExpiry = -1;
    private readonly Func<string, Task> _copy;

    public ShareLinkDialog(IReadOnlyList<string> links, int defaultMinutes, bool allAlreadyShared, Func<string, Task> copy,
        string? currentExpiryInfo = null)
    {
        _copy = copy;
        InitializeComponent();

        LinkBox.Text = string.Join(Environment.NewLine, links);
        // Height follows the link count but is capped at six lines: 2 links give 2 lines, and 10
        // links give 6.
        LinkBox.MinLines = Math.Min(links.Count, 6);

        var choices = new List<Choice>
        {
            new(5, Loc.T("share.menu5m")),
            new(60, Loc.T("share.menu1h")),
            new(480, Loc.T("share.menu8h")),
            new(1440, Loc.T("share.menu1d")),
            new(10080, Loc.T("share.menu7d")),
            new(0, Loc.T("share.menuNever")),
        };
        ExpiryBox.DisplayMemberPath = nameof(Choice.Name);
        ExpiryBox.SelectedValuePath = nameof(Choice.Minutes);

        if (currentExpiryInfo != null)
        {
            // 管理對話框：資訊文字換成每個項目現在的期限，並多一個「保留現行期限」預選。
            choices.Insert(0, new Choice(KeepExpiry, Loc.T("share.keepExpiry")));
            DescText.Text = Loc.T("share.manageDesc");
            InfoText.Text = currentExpiryInfo;
            ExpiryBox.ItemsSource = choices;
            ExpiryBox.SelectedValue = KeepExpiry;
        }
        else
        {
            DescText.Text = Loc.T("share.dialogDesc");
            InfoText.Text = Loc.T("share.dialogNote");
            ExpiryBox.ItemsSource = choices;
            // The default is used only when it matches a listed value. For example, 30 is not in
            // the list, so the selection falls back to 5. A default of 0 selects the never-expires
            // entry.
            ExpiryBox.SelectedValue = choices.Any(c => c.Minutes == defaultMinutes) ? defaultMinutes : 5;
            // 全部項目都已在分享中時，停用期限選單。
            ExpiryBox.IsEnabled = !allAlreadyShared;
        }

        // Focus and selection wait for Loaded so the box is on screen, and the links can be copied
        // straight away with the keyboard.
        Loaded += (_, _) =>
        {
            LinkBox.Focus();
            LinkBox.SelectAll();
        };
    }

    public int Minutes { get; private set; }

    private async void Copy_Click(object sender, RoutedEventArgs e)
    {
        await _copy(LinkBox.Text);
        // The label changes only after the awaited copy has finished.
        CopyButton.Content = Loc.T("share.copied");
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        // With nothing selected this gives 5. In manage mode the preselected entry yields
        // KeepExpiry (-1), and 0 means never.
        Minutes = ExpiryBox.SelectedValue is int m ? m : 5;
        DialogResult = true;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
    }

    private sealed record Choice(int Minutes, string Name);
}
