namespace Zaltavik.Core.Models;

// Where an out document went, what for, and whether it is expected back.
public sealed record HandOff(string? For, string? To, bool ExpectReturn);
