namespace Zaltavik.Core.Models;

/// <summary>Nudges the contributor towards a topic the group already uses in another kind,
/// rather than a near-miss of it.</summary>
public static class TopicSuggestions
{
    /// <summary>Of <paramref name="topicsInOtherKinds"/>, the ones not in <paramref name="topicsHere"/>:
    /// compared case-insensitively, distinct and sorted.</summary>
    public static IReadOnlyList<string> Missing(
        IEnumerable<string> topicsInOtherKinds, IEnumerable<string> topicsHere)
    {
        // The set is seeded with the topics already used here, so Add also rejects those topics,
        // compared without regard to case.
        var here = new HashSet<string>(topicsHere, StringComparer.CurrentCultureIgnoreCase);
        var missing = new List<string>();
        foreach (var topic in topicsInOtherKinds)
            if (here.Add(topic)) missing.Add(topic); // Add: distinct case-insensitively, the first spelling kept.
        // Sorting happens after de-duplication, so the output order does not depend on the input
        // order. Only the spelling kept for each topic depends on it.
        missing.Sort(StringComparer.CurrentCultureIgnoreCase);
        return missing;
    }
}
