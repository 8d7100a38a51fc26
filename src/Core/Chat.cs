using System.Text.Json;

namespace TELTATRO.Agents.Core {

	public sealed record ToolDefinition(string Name, string Description, JsonElement InputSchema);

	public class ChatRequest {
		public string Model { get; set; } = "";
		public string? System { get; set; }
		public List<ChatMessage> Messages { get; set; } = [];
		public IReadOnlyList<ToolDefinition>? Tools { get; set; }
		public int MaxTokens { get; set; }
		// The service's own defaults; sampling params are sent only where the model takes them.
		public double Temperature { get; set; } = 1.0;
		public double TopP { get; set; } = 1.0;
		public string? Effort { get; set; }
	} // ChatRequest

	public class ChatMessage {
		/// <summary>"user" or "assistant".</summary>
		public string Role { get; set; } = "user";
		public List<ChatContent> Content { get; set; } = [];
	} // ChatMessage

	/// <summary>
	/// One content block. Type is the Messages API block type: text, thinking, redacted_thinking,
	/// image, document, tool_use or tool_result.
	/// </summary>
	public class ChatContent {
		public string Type { get; set; } = "text";
		public string? Text { get; set; }
		public string? MediaType { get; set; }
		/// <summary>Base64 data of an image or document.</summary>
		public string? Data { get; set; }
		public string? ToolUseID { get; set; }
		public string? ToolName { get; set; }
		public JsonElement? ToolInput { get; set; }
		public string? ToolResultJson { get; set; }
		public bool ToolResultIsError { get; set; }
		/// <summary>A thinking block's signature, or a redacted block's data.</summary>
		public string? ThinkingSignature { get; set; }
	} // ChatContent

	public class ChatResponse {
		public string Model { get; set; } = "";
		public string StopReason { get; set; } = "";
		public int TokensIn { get; set; }
		public int TokensOut { get; set; }
		public List<ChatContent> Content { get; } = [];
	} // ChatResponse

	public enum ChatChunkType {
		Start,
		TextDelta,
		ThinkingStart,
		ThinkingEnd,
		RedactedThinking,
		ToolStart,
		ToolInputDelta,
		ToolEnd,
		Ping,
		Stop
	}

	/// <summary>One streamed event; which fields are set depends on Type.</summary>
	public class ChatChunk {
		public ChatChunkType Type { get; set; }
		public string? Model { get; set; }
		public string? TextDelta { get; set; }
		public string? ThinkingText { get; set; }
		public string? ThinkingSignature { get; set; }
		public string? ToolUseID { get; set; }
		public string? ToolName { get; set; }
		public string? InputJson { get; set; }
		public string? StopReason { get; set; }
		public int TokensIn { get; set; }
		public int TokensOut { get; set; }
	} // ChatChunk

} // namespace
