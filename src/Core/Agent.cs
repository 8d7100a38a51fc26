namespace TELTATRO.Agents.Core {

	public class Agent {

		public Guid ID { get; set; }
		public string FriendlyID { get; set; } = "";
		public string? SystemPrompt { get; set; }

		/// <summary>The starters as a JSON array of strings.</summary>
		public string? StartersJson { get; set; }

	} // Agent

} // namespace
