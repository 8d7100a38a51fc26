namespace TELTATRO.Agents.Drivers.CommandLine.Context;

/// <summary>
/// A resolved working directory and a rendered context block for one
/// agent-owner run.
/// </summary>
/// <param name="WorkingDirectory">
/// The directory the CLI runs in. Never <see langword="null"/>; if no
/// source resolves one, the caller falls back to the current process
/// directory before constructing this record.
/// </param>
/// <param name="ContextBody">
/// The markdown the owner contributes to the preamble.
/// <see langword="null"/> when the owner has no context to add.
/// </param>
public sealed record AgentOwnerContext(
    string WorkingDirectory,
    string? ContextBody);
