using System.Windows;
using Zaltavik.Core.Localization;
using Wpf.Ui.Controls;

namespace Zaltavik.App.Views;

/// <summary>
/// Sets what the toolkit gathers (Settings → Toolkit contents): secrets, code blocks, pinned
/// items and chosen tags. The properties hold the choice once the dialog returns true.
/// </summary>
public partial class ToolkitOptionsDialog : FluentWindow
{
    private readonly IReadOnlyList<string> _existingTags;

    /// <param name="existingTags">The tags the notes carry, offered when choosing tags.</param>
    public ToolkitOptionsDialog(bool secrets, bool codeBlocks, bool pinned,
        IEnumerable<string> tags, IEnumerable<string> existingTags)
    {
        InitializeComponent();
        _existingTags = existingTags.ToList();
        SecretsBox.IsChecked = secrets;
        CodeBlocksBox.IsChecked = codeBlocks;
        PinnedBox.IsChecked = pinned;
        Tags = tags.ToList();
        ShowTags();
    }

    public bool Secrets { get; private set; }
    public bool CodeBlocks { get; private set; }
    public bool Pinned { get; private set; }

    /// <summary>The chosen tags, as the tag picker last left them.</summary>
    public List<string> Tags { get; private set; }

    private void ChooseTags_Click(object sender, RoutedEventArgs e)
    {
        var picker = new TagPickerDialog(_existingTags, Tags) { Owner = this };
        if (picker.ShowDialog() == true)
        {
            Tags = picker.Result.ToList();
            ShowTags();
        }
    }

    private void ShowTags() =>
        TagsText.Text = Tags.Count == 0 ? Loc.T("toolkit.noTags") : string.Join(", ", Tags);

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Secrets = SecretsBox.IsChecked == true;
        CodeBlocks = CodeBlocksBox.IsChecked == true;
        Pinned = PinnedBox.IsChecked == true;
        DialogResult = true;
    }
}
