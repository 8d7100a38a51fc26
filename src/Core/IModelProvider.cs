/*
 * Declares a source of chat replies, with an id, a call for a whole reply and a call that streams
 * chunks.
 */
namespace TELTATRO.Agents.Core {

	public interface IModelProvider {

		string FriendlyID { get; }

		Task<ChatResponse> Chat(ChatRequest request, CancellationToken ct);

		IAsyncEnumerable<ChatChunk> Stream(ChatRequest request, CancellationToken ct);

	} // IModelProvider

} // namespace
