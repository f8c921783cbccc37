/*
 * Splits MCP activity into two kinds: Read, the default, and Change.
 */
namespace Zaltavik.Core.Settings;

public enum McpActivityKind
{
    Read,

    Change
}
