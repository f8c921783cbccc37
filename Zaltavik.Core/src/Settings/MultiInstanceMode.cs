namespace Zaltavik.Core.Settings;

/// <summary>How far the single-instance rule of the desktop app reaches.</summary>
public enum MultiInstanceMode
{
    /// <summary>One instance per user session; other sessions each run their own.</summary>
    Local,

    /// <summary>One instance on the machine, across all sessions.</summary>
    Global
}
