using Zaltavik.Core.Models;

namespace Zaltavik.Mcp;

/// <summary>
/// Who the MCP server says it writes for: the client that called it, and the user on whose
/// account the call runs (spec: notes created by the MCP are signed with both).
/// </summary>
/// <remarks>
/// <para>
/// The client name comes with every tool call (the MCP <c>initialize</c> request), so it is read
/// from the request filter rather than once at startup: just before a call, the server's
/// <c>ClientInfo</c> is taken, which is for the transport and not the call itself. Calls run one at
/// a time over the wire, so the "last call" is the call that is being handled; when several clients
/// share one server (HTTP), the last one says who wrote for the moment.
/// </para>
/// </remarks>
public sealed class McpAuthor : INoteAuthor
{
    /// <summary>
    /// Used when the client sends no name or one that cleans to empty.
    /// </summary>
    public const string UnknownClient = "MCP client";

    // Read on every save (possibly from other threads) while the filter writes them per call.
    private volatile string _client = UnknownClient;
    /// <summary>
    /// Empty until the settings give a profile name; Name then shows the client alone.
    /// </summary>
    private volatile string _person = string.Empty;

    /// "Person (via Client)", or just the client while the account has no name (see NoteSignature).
    public string Name
        => _person.Length > 0 ? $"{_person} (via {_client})" : _client;

    /// Read on every request (McpContext.OpenAsync): the account the server acts on.
    public void SetPerson(string? personName) => _person = NoteSignature.Clean(personName);

    public void SetClient(string? clientName)
    {
        // A name that cleans to empty falls back to UnknownClient, so the signature never ends up
        // blank.
        var name = NoteSignature.Clean(clientName);
        _client = name.Length > 0 ? name : UnknownClient;
    }
}
