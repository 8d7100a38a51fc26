/*
 * Declares an asynchronous source that resolves an owner's context from its ID, labelled by an
 * owner kind string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Context;

public interface IAgentOwnerContextSource
{
    string OwnerKind { get; }
    Task<AgentOwnerContext> Resolve(Guid ownerID, CancellationToken token);
}
