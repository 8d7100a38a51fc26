/*
 * Abstract contract for agent drivers: identifying code and kind, profile delivery, tool supply
 * and resume checks.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers {

	public abstract class AgentDriver {

		public abstract string Code { get; }
		public abstract AgentDriverKind Kind { get; }

		public abstract ProfileDelivery DeliverProfile(Agent agent, string composedSystemPrompt);

		public abstract IReadOnlyList<ToolDefinition> SupplyTools(
			IReadOnlyList<ToolDefinition> hostTools);

		/// <summary>
		/// Decides whether a stored resume point can continue in the given turn environment.
		/// </summary>
		public abstract bool CanResume(AgentResumePoint resumePoint, AgentTurnEnvironment environment);

	} // AgentDriver


} // namespace
