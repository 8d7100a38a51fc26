namespace TELTATRO.Agents.Drivers.CommandLine.Context;

/// <summary>
/// Resolves one agent owner into its working directory and context
/// block.
/// </summary>
/// <remarks>
/// <para>
/// A source is an adapter over a source a driver already holds — it
/// owns the access logic, so it has direct access, never a
/// function-valued parameter. One driver typically registers several
/// sources, one per <see cref="OwnerKind"/>; the driver dispatches on
/// <c>AgentOwner.Kind</c> and calls the matching
/// source's <see cref="Resolve"/>.
/// </para>
/// <para>
/// Nothing lives in the application's DI container: no driver references
/// <c>Microsoft.Extensions.DependencyInjection</c>, and a driver is
/// perfectly happy taking this dependency as a plain
/// constructor argument.
/// </para>
/// </remarks>
public interface IAgentOwnerContextSource
{
    /// <summary>
    /// The stable owner-kind label this source serves, matching the
    /// <c>Kind</c> an <c>AgentOwner</c> subclass reports
    /// (<c>"assist"</c>).
    /// </summary>
    string OwnerKind { get; }

    /// <summary>
    /// Resolves an owner into its working directory and context block.
    /// </summary>
    /// <param name="ownerID">
    /// The owner entity outermost key under which the run was recorded.
    /// </param>
    /// <param name="token">
    /// A cancellation token observed across every read.
    /// </param>
    Task<AgentOwnerContext> Resolve(Guid ownerID, CancellationToken token);
}
