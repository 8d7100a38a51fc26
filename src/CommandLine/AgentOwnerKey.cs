namespace TELTATRO.Agents.Drivers.CommandLine;

/// <summary>
/// Identifies the entity that owns an agent run.
/// </summary>
/// <param name="Kind">A stable owner-kind label such as <c>assist</c>
/// or <c>workspace</c>.</param>
/// <param name="ID">The owner entity outermost key. For assist-card
/// runs this is the card's <c>TELTATRO.Assist.Card.ID</c>.</param>
public readonly record struct AgentOwnerKey(string Kind, Guid ID);
