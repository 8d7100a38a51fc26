using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers {

	/// <summary>
	/// Shared base for drivers that send requests to a model provider in process.
	/// Keyed by the provider's FriendlyID.
	/// </summary>
	public abstract class RequestDriver : AgentDriver {

		protected RequestDriver(IModelProvider provider) {
			Provider = provider;
		}

		public IModelProvider Provider { get; }

		/// <summary>
		/// Two providers whose FriendlyIDs match ignoring case make registry construction throw.
		/// </summary>
		public override string Code => Provider.FriendlyID;

		/// <summary>
		/// The whole composed prompt goes into the request; the agent argument is not consulted.
		/// </summary>
		public override ProfileDelivery DeliverProfile(Agent agent, string composedSystemPrompt) =>
			ProfileDelivery.InRequest(composedSystemPrompt);

		public override IReadOnlyList<ToolDefinition> SupplyTools(IReadOnlyList<ToolDefinition> hostTools) => hostTools;

		/// <summary>
		/// A null or empty ConversationID cannot resume; environment and the other resume fields
		/// are ignored.
		/// </summary>
		public override bool CanResume(AgentResumePoint resumePoint, AgentTurnEnvironment environment) =>
			resumePoint.ConversationID is { } id && id != Guid.Empty;

		/// <summary>
		/// Streams the model's reply as chunks.
		/// </summary>
		public IAsyncEnumerable<ChatChunk> Stream(ChatRequest request, CancellationToken ct) =>
			Provider.Stream(request, ct);

		/// <summary>Returns the model's complete reply.</summary>
		public Task<ChatResponse> Complete(ChatRequest request, CancellationToken ct) =>
			Provider.Chat(request, ct);

	} // RequestDriver

} // namespace
