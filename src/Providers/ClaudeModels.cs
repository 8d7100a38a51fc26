namespace TELTATRO.Agents.Drivers.Providers;

/// <summary>
/// A model family: the alias callers name, the id it is known to answer to, the dated id it
/// resolves to first, and what its requests must carry.
/// </summary>
public sealed record ClaudeModelFamily(
    string Alias,
    string KnownLatest,
    string PinnedID,
    bool SamplingRemoved = false,
    bool BlankEffortIsHigh = false,
    bool AdaptiveThinking = false,
    bool ChecksThinkingHistory = false,
    bool ServerSideFallback = false);

public static class ClaudeModels
{
    public static readonly IReadOnlyList<ClaudeModelFamily> Families =
    [
        new("haiku", "claude-haiku-4-5", "claude-haiku-4-5-20251001"),
        new("sonnet", "claude-sonnet-4-5", "claude-sonnet-4-5-20250929", SamplingRemoved: true, AdaptiveThinking: true),
        new("opus", "claude-opus-4-5", "claude-opus-4-5-20251101", true, true, true, true, true)
    ];

    public static ClaudeModelFamily? FamilyByAlias(string name) =>
        Families.FirstOrDefault(f => string.Equals(f.Alias, name, StringComparison.OrdinalIgnoreCase));

    /// <summary>The family of an alias, its latest id or one of its dated ids.</summary>
    public static ClaudeModelFamily? FamilyOf(string id) =>
        FamilyByAlias(id) ?? Families.FirstOrDefault(f => id.StartsWith(f.KnownLatest, StringComparison.Ordinal));

    public static string ResolveKnownLatest(string name) => FamilyByAlias(name)?.KnownLatest ?? name;

    public static bool IsSamplingRemoved(string id) => FamilyOf(id)?.SamplingRemoved == true;
    public static bool SendsAdaptiveThinking(string id) => FamilyOf(id)?.AdaptiveThinking == true;
    public static bool ChecksThinkingHistory(string id) => FamilyOf(id)?.ChecksThinkingHistory == true;
    public static bool SupportsServerSideFallback(string id) => FamilyOf(id)?.ServerSideFallback == true;
}
