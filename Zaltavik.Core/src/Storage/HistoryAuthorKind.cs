/*
 * Three kinds of history author, User, Mcp and External; User is default.
 */
namespace Zaltavik.Core.Storage;

public enum HistoryAuthorKind
{
    User,

    Mcp,

    External
}
