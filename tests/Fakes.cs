/*
 * Test doubles: an HttpMessageHandler that plays the Messages API from a callback, a logger that
 * keeps warnings in a list, and an IModelProvider that echoes the request's model back.
 */
using System.Net;
using System.Runtime.CompilerServices;
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.Providers;
using TELTATRO.Common.Logging;

namespace TELTATRO.Agents.Drivers.Tests;

/// <summary>Answers as the Messages API would, from a function of each request, and records what was sent.</summary>
sealed class FakeMessagesApi(Func<HttpRequestMessage, string, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// One entry per request in send order; tests index into it to inspect what went out.
    /// </summary>
    public List<(string Url, Dictionary<string, string> Headers, string Body)> Sent { get; } = [];

    public static HttpResponseMessage Reply(string content, HttpStatusCode status = HttpStatusCode.OK) =>
        new(status) { Content = new StringContent(content) };

    /// <summary>
    /// The tests assert on this key and base address in the sent URL and headers.
    /// </summary>
    public AnthropicProvider Provider(ClaudeModelDirectory? directory = null) =>
        new(new HttpClient(this), "test-key", "http://messages.test/", directory);

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // The body is read before answering, so the callback can choose its reply from it.
        var body = request.Content == null ? "" : await request.Content.ReadAsStringAsync(ct);
        // Only request headers are kept, not content headers, and several values of one header are
        // joined with commas.
        Sent.Add((request.RequestUri!.ToString(), request.Headers.ToDictionary(h => h.Key, h => string.Join(",", h.Value)), body));
        return answer(request, body);
    }
}

sealed class RecordingLogger : IErrorLogger
{
    public List<string> Warnings { get; } = [];
    public void AddWarningToErrorLog(string message) => Warnings.Add(message);
}

sealed class FakeLocalModel(string friendlyID) : IModelProvider
{
    public string FriendlyID => friendlyID;

    public Task<ChatResponse> Chat(ChatRequest request, CancellationToken ct) =>
        Task.FromResult(new ChatResponse { Model = request.Model });

    public async IAsyncEnumerable<ChatChunk> Stream(ChatRequest request, [EnumeratorCancellation] CancellationToken ct)
    {
        // Yields first so the stream completes asynchronously, as a real provider's would.
        await Task.Yield();
        yield return new ChatChunk { Type = ChatChunkType.TextDelta, TextDelta = request.Model };
    }
}
