/*
 * Records where an agent's conversation stopped; all fields but ConversationID default to null.
 */
namespace TELTATRO.Agents.Drivers {

	public sealed record AgentResumePoint(
		Guid? ConversationID,
		string? SessionID = null,
		string? MachineName = null,
		string? WorkingDirectory = null,
		DateTimeOffset? DateLastActivity = null
	);

} // namespace
