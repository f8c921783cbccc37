/*
 * Three MCP client kinds, declared as plain enum values from zero.
 */
namespace Zaltavik.Core.Settings;

public enum McpClient
{
    ClaudeDesktop,
    ClaudeCode,
    VsCode
}
