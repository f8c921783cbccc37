using Zaltavik.Core.Localization;
using Zaltavik.Core.Storage;

namespace Zaltavik.App.ViewModels;

// Settings row text for a folder's default note template, noting whether the
// folder has its own assignment or inherits the template.
public static class DefaultTemplateLabel
{
    public static async Task<string> BuildAsync(
        ITemplateService templates,
        FolderTemplateAssignments assignments,
        string area,
        string folderPath)
    {
        var template = await templates.GetForFolderAsync(area, folderPath);
        var own = await assignments.GetOwnAsync(area, folderPath);
        // The key depends on whether the folder has its own assignment, while the name shown is
        // always the template that actually applies, even when it is inherited.
        return Loc.F(own == null ? "main.defaultTemplateInherited" : "main.defaultTemplateNamed", template.Name);
    }
}
