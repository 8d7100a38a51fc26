namespace TELTATRO.Agents.Drivers {

	/// <summary>
	/// How an agent's profile text reaches the model: either as the request's system prompt
	/// or as the body of a managed block.
	/// </summary>
	public sealed record ProfileDelivery(
		string? RequestSystemPrompt,
		string? ManagedBlockBody
	) {
		/// <summary>
		/// Each factory fills exactly one field and leaves the other null, which marks the route.
		/// </summary>
		public static ProfileDelivery InRequest(string systemPrompt) => new(systemPrompt, null);
		public static ProfileDelivery InManagedBlock(string blockBody) => new(null, blockBody);
	} // record ProfileDelivery

} // namespace
