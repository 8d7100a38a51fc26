using System.Collections.Generic;

namespace TELTATRO.Agents.Drivers.Context
{
    /// <summary>
    /// Where an agent's sessions run, and the context its owner gives it.
    /// </summary>
    public sealed record AgentOwnerContext(string WorkingDirectory, string ContextBody)
    {
        /// <summary>
        /// Extra roots the CLI may read. Empty unless set.
        /// </summary>
        public IReadOnlyList<string> AdditionalDirectories { get; init; } = System.Array.Empty<string>();
    }
}
