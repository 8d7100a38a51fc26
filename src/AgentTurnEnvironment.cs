/*
 * Machine, working directory and optional current time for one agent turn.
 */
namespace TELTATRO.Agents.Drivers {

	public sealed record AgentTurnEnvironment(
		string? MachineName,
		string? WorkingDirectory,
		DateTimeOffset? Now = null
	);

} // namespace
