/*
 * Exercises AnthropicProvider against FakeMessagesApi, which records each request and answers from
 * a function of it, so a test can check both the JSON and headers sent and what the provider makes
 * of the reply. The tests cover request building and reply parsing for Chat, error text from Chat
 * and Stream, the mapping of server-sent events to chunks, body fields and beta headers by model
 * family, and paging of the model list. They also cover the fallback from a refused pinned id to
 * an alias, which ClaudeModelDirectory then remembers. Each test builds its own fake, so recorded
 * requests never mix between tests.
 */
using System.Net;
using System.Text.Json;
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.Providers;

namespace TELTATRO.Agents.Drivers.Tests;

public class AnthropicProviderTests
{
    /// <summary>
    /// The id a fresh ClaudeModelDirectory gives for opus, as the fallback tests show: it goes out
    /// first, and the directory still returns it when nothing was remembered.
    /// </summary>
    private const string Pinned = "claude-opus-4-5-20251101";

    /// <summary>
    /// Builds the smallest request a test needs: one message with the text hello and 64 max tokens.
    /// configure runs last, so it can override these values or append messages.
    /// </summary>
    private static ChatRequest Request(string model, Action<ChatRequest>? configure = null)
    {
        var request = new ChatRequest
        {
            Model = model,
            MaxTokens = 64,
            Messages = [new ChatMessage { Content = [new ChatContent { Text = "hello" }] }]
        };
        configure?.Invoke(request);
        return request;
    }

    /// <summary>
    /// Reads the model id back from a recorded body, which is how the fallback tests tell the
    /// pinned id from the alias.
    /// </summary>
    private static string Model(string body) => JsonDocument.Parse(body).RootElement.GetProperty("model").GetString()!;

    [Fact]
    public async Task Chat_sends_the_request_and_parses_every_block_of_the_reply()
    {
        // The reply holds one block of each kind the provider parses, plus a block of unknown type
        // other, which must be dropped rather than parsed.
        var api = new FakeMessagesApi((_, _) => FakeMessagesApi.Reply("""
            {"model":"claude-haiku-4-5-20251001","stop_reason":"tool_use","usage":{"input_tokens":12,"output_tokens":34},
             "content":[{"type":"thinking","thinking":"hmm","signature":"sig"},{"type":"redacted_thinking","data":"secret"},
                        {"type":"text","text":"hi"},{"type":"tool_use","id":"t1","name":"grep","input":{"q":"a"}},{"type":"other"}]}
            """));
        // The history sends a thinking block with its signature, a tool_use without input and a
        // tool_result marked as an error, covering each outbound block shape checked below.
        var request = Request("haiku", r =>
        {
            r.System = "be brief";
            r.Tools = [new ToolDefinition("grep", "search", JsonDocument.Parse("""{"type":"object"}""").RootElement)];
            r.Messages.Add(new ChatMessage
            {
                Role = "assistant",
                Content = [new ChatContent { Type = "thinking", Text = "t", ThinkingSignature = "s" }, new ChatContent { Type = "tool_use", ToolUseID = "t0", ToolName = "grep" }]
            });
            r.Messages.Add(new ChatMessage { Content = [new ChatContent { Type = "tool_result", ToolUseID = "t0", ToolResultJson = "[]", ToolResultIsError = true }] });
        });

        var response = await api.Provider().Chat(request, CancellationToken.None);

        // Exactly one request goes out, and its URL is the base address with v1/messages appended.
        var (url, headers, body) = Assert.Single(api.Sent);
        Assert.Equal("http://messages.test/v1/messages", url);
        Assert.Equal("test-key", headers["x-api-key"]);
        Assert.Equal("2023-06-01", headers["anthropic-version"]);
        // Haiku gets no beta header; the family test below shows which family does.
        Assert.False(headers.ContainsKey("anthropic-beta"));
        var sent = JsonDocument.Parse(body).RootElement;
        // The short name haiku goes out as a full model id, so names are resolved before sending.
        Assert.Equal("claude-haiku-4-5-20251001", sent.GetProperty("model").GetString());
        Assert.Equal(64, sent.GetProperty("max_tokens").GetInt32());
        Assert.False(sent.GetProperty("stream").GetBoolean());
        Assert.Equal("be brief", sent.GetProperty("system").GetString());
        Assert.Equal("object", sent.GetProperty("tools")[0].GetProperty("input_schema").GetProperty("type").GetString());
        var messages = sent.GetProperty("messages");
        Assert.Equal("""{"type":"text","text":"hello"}""", messages[0].GetProperty("content")[0].GetRawText());
        Assert.Equal("s", messages[1].GetProperty("content")[0].GetProperty("signature").GetString());
        // A tool_use with no ToolInput is sent with an empty object as its input.
        Assert.Equal("{}", messages[1].GetProperty("content")[1].GetProperty("input").GetRawText());
        // A tool result goes out with its JSON as a plain string in content and its error flag as
        // is_error.
        Assert.Equal("""{"type":"tool_result","tool_use_id":"t0","content":"[]","is_error":true}""", messages[2].GetProperty("content")[0].GetRawText());

        Assert.Equal(("claude-haiku-4-5-20251001", "tool_use", 12, 34), (response.Model, response.StopReason, response.TokensIn, response.TokensOut));
        // Four blocks come back, not five: the other block is gone.
        Assert.Equal(["thinking", "redacted_thinking", "text", "tool_use"], response.Content.Select(c => c.Type));
        Assert.Equal(("hmm", "sig"), (response.Content[0].Text, response.Content[0].ThinkingSignature));
        // A redacted_thinking block keeps its data in ThinkingSignature, so it can be sent back
        // unchanged.
        Assert.Equal("secret", response.Content[1].ThinkingSignature);
        Assert.Equal("hi", response.Content[2].Text);
        Assert.Equal(("t1", "grep", "a"), (response.Content[3].ToolUseID, response.Content[3].ToolName, response.Content[3].ToolInput!.Value.GetProperty("q").GetString()));
    }

    [Fact]
    public async Task An_error_status_throws_with_the_services_text_from_Chat_and_Stream()
    {
        // Every request, streaming or not, gets a 500 whose body is the word overloaded.
        var api = new FakeMessagesApi((_, _) => FakeMessagesApi.Reply("overloaded", HttpStatusCode.InternalServerError));

        var chat = await Assert.ThrowsAsync<HttpRequestException>(() => api.Provider().Chat(Request("haiku"), CancellationToken.None));
        // The stream is read to the end so that an error raised while reading it surfaces inside
        // the assertion.
        var stream = await Assert.ThrowsAsync<HttpRequestException>(async () => await api.Provider().Stream(Request("haiku"), CancellationToken.None).ToListAsync());

        // The message is built from Anthropic, the status code and the body text, and it is
        // identical for both calls.
        Assert.Equal("Anthropic 500: overloaded", chat.Message);
        Assert.Equal(chat.Message, stream.Message);
        // Of the two recorded requests, only the one from Stream asks for streaming.
        Assert.Single(api.Sent, s => s.Body.Contains("\"stream\":true"));
    }

    [Fact]
    public async Task Stream_turns_each_event_into_its_chunk_and_skips_a_line_that_is_not_json()
    {
        // Of these nineteen lines, one of them not JSON, eleven chunks come out. message_start,
        // ping and message_delta give one chunk each. Each content_block_start except the text one
        // gives a chunk, and so does each text_delta and input_json_delta. content_block_stop
        // gives a chunk only after thinking and tool_use. Thinking deltas, signature deltas and
        // message_stop give none.
        var events = new[]
        {
            """{"type":"message_start","message":{"model":"m1","usage":{"input_tokens":5}}}""",
            "not json",
            """{"type":"content_block_start","content_block":{"type":"thinking","thinking":""}}""",
            """{"type":"content_block_delta","delta":{"type":"thinking_delta","thinking":"a"}}""",
            """{"type":"content_block_delta","delta":{"type":"thinking_delta","thinking":"b"}}""",
            """{"type":"content_block_delta","delta":{"type":"signature_delta","signature":"sig"}}""",
            """{"type":"content_block_stop"}""",
            """{"type":"content_block_start","content_block":{"type":"redacted_thinking","data":"secret"}}""",
            """{"type":"content_block_stop"}""",
            """{"type":"content_block_start","content_block":{"type":"text","text":""}}""",
            """{"type":"content_block_delta","delta":{"type":"text_delta","text":"Hi"}}""",
            """{"type":"content_block_stop"}""",
            """{"type":"content_block_start","content_block":{"type":"tool_use","id":"t1","name":"grep","input":{}}}""",
            """{"type":"content_block_delta","delta":{"type":"input_json_delta","partial_json":"{\"q\":"}}""",
            """{"type":"content_block_delta","delta":{"type":"input_json_delta","partial_json":"1}"}}""",
            """{"type":"content_block_stop"}""",
            """{"type":"ping"}""",
            """{"type":"message_delta","delta":{"stop_reason":"tool_use"},"usage":{"output_tokens":7}}""",
            """{"type":"message_stop"}"""
        };
        // Every event is named x, so the provider must take the type from the JSON data, not from
        // the event line.
        var sse = string.Concat(events.Select(e => $"event: x\ndata: {e}\n\n"));
        var api = new FakeMessagesApi((_, _) => FakeMessagesApi.Reply(sse));

        var chunks = await api.Provider().Stream(Request("haiku"), CancellationToken.None).ToListAsync();

        Assert.Equal(
            [ChatChunkType.Start, ChatChunkType.ThinkingStart, ChatChunkType.ThinkingEnd, ChatChunkType.RedactedThinking,
             ChatChunkType.TextDelta, ChatChunkType.ToolStart, ChatChunkType.ToolInputDelta, ChatChunkType.ToolInputDelta,
             ChatChunkType.ToolEnd, ChatChunkType.Ping, ChatChunkType.Stop],
            chunks.Select(c => c.Type));
        Assert.Equal(("m1", 5), (chunks[0].Model, chunks[0].TokensIn));
        // The thinking deltas a and b are gathered and handed out only at ThinkingEnd, as ab
        // together with the signature.
        Assert.Equal(("ab", "sig"), (chunks[2].ThinkingText, chunks[2].ThinkingSignature));
        Assert.Equal("secret", chunks[3].ThinkingSignature);
        Assert.Equal("Hi", chunks[4].TextDelta);
        Assert.Equal(("t1", "grep"), (chunks[5].ToolUseID, chunks[5].ToolName));
        Assert.Equal("{\"q\":", chunks[6].InputJson);
        // ToolEnd repeats the tool id and carries the input joined from both partial_json pieces,
        // while each ToolInputDelta carries only its own piece.
        Assert.Equal(("t1", "{\"q\":1}"), (chunks[8].ToolUseID, chunks[8].InputJson));
        Assert.Equal(("tool_use", 7), (chunks[10].StopReason, chunks[10].TokensOut));
        Assert.True(JsonDocument.Parse(api.Sent[0].Body).RootElement.GetProperty("stream").GetBoolean());
    }

    [Fact]
    public async Task A_refused_pinned_id_is_retried_once_on_the_latest_alias_and_remembered_in_the_shared_file()
    {
        // A unique temp file backs the directory, so a second ClaudeModelDirectory on the same
        // path can show what was saved.
        var path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        // Only the pinned id is refused with 404; every other id, the alias included, gets a plain
        // text reply.
        var api = new FakeMessagesApi((_, body) => Model(body) == Pinned
            ? FakeMessagesApi.Reply("unknown model", HttpStatusCode.NotFound)
            : FakeMessagesApi.Reply("""{"content":[{"type":"text","text":"ok"}]}"""));
        var provider = api.Provider(new ClaudeModelDirectory(path));

        await provider.Chat(Request("opus"), CancellationToken.None);
        await provider.Chat(Request("opus"), CancellationToken.None);

        // Three requests go out: the pinned id, its retry on the alias, then the second call,
        // which goes straight to the alias because the fallback was remembered.
        Assert.Equal([Pinned, "claude-opus-4-5", "claude-opus-4-5"], api.Sent.Select(s => Model(s.Body)));
        // A fresh directory reading the same file resolves opus to the alias, so the choice was
        // written to the file and not only held in memory.
        Assert.Equal("claude-opus-4-5", new ClaudeModelDirectory(path).Resolve("opus"));
        File.Delete(path);
    }

    [Fact]
    public async Task When_the_alias_is_refused_too_the_first_refusal_comes_back_and_nothing_is_rejected()
    {
        var directory = new ClaudeModelDirectory(null);
        // Every id is refused with a body that names the refused id, so the thrown message shows
        // which refusal came back.
        var api = new FakeMessagesApi((_, body) => FakeMessagesApi.Reply("refused " + Model(body), HttpStatusCode.NotFound));

        var refusal = await Assert.ThrowsAsync<HttpRequestException>(() => api.Provider(directory).Chat(Request("opus"), CancellationToken.None));

        // The refusal of the pinned id is thrown, not the alias's, although the alias was tried
        // last.
        Assert.Equal($"Anthropic 404: refused {Pinned}", refusal.Message);
        // One try and one retry; the retry itself is not retried.
        Assert.Equal(2, api.Sent.Count);
        // Since the alias failed too, nothing is remembered, and the directory still resolves opus
        // to the pinned id.
        Assert.Equal(Pinned, directory.Resolve("opus"));
    }

    [Fact]
    public async Task The_body_and_beta_headers_follow_the_model_family()
    {
        // Each call gets its own fake answering with an empty object, so only the request under
        // test is recorded; a missing beta header comes back as null.
        async Task<(JsonElement Body, string? Beta)> Sent(string model, Action<ChatRequest>? configure = null)
        {
            var api = new FakeMessagesApi((_, _) => FakeMessagesApi.Reply("{}"));
            await api.Provider().Chat(Request(model, configure), CancellationToken.None);
            var (_, headers, body) = api.Sent[0];
            return (JsonDocument.Parse(body).RootElement, headers.GetValueOrDefault("anthropic-beta"));
        }

        var haiku = await Sent("haiku");
        // Haiku gets temperature 1.0 and neither top_p nor thinking by default; top_p appears only
        // when the request sets it.
        Assert.Equal(1.0, haiku.Body.GetProperty("temperature").GetDouble());
        Assert.False(haiku.Body.TryGetProperty("top_p", out _));
        Assert.False(haiku.Body.TryGetProperty("thinking", out _));
        Assert.Equal(0.5, (await Sent("haiku", r => r.TopP = 0.5)).Body.GetProperty("top_p").GetDouble());

        // Sonnet sends no temperature, asks for adaptive thinking, and adds output_config only
        // when an effort is given.
        var sonnet = await Sent("sonnet");
        Assert.False(sonnet.Body.TryGetProperty("temperature", out _));
        Assert.False(sonnet.Body.TryGetProperty("output_config", out _));
        Assert.Equal("""{"type":"adaptive"}""", sonnet.Body.GetProperty("thinking").GetRawText());
        Assert.False(sonnet.Body.TryGetProperty("fallbacks", out _));
        Assert.Null(sonnet.Beta);
        Assert.Equal("low", (await Sent("sonnet", r => r.Effort = "low")).Body.GetProperty("output_config").GetProperty("effort").GetString());

        // Opus defaults effort to high, binds thinking with drop_block on a prefix mismatch, asks
        // for the default fallbacks and sends two beta flags.
        var opus = await Sent("opus");
        Assert.Equal("high", opus.Body.GetProperty("output_config").GetProperty("effort").GetString());
        Assert.Equal("drop_block", opus.Body.GetProperty("thinking").GetProperty("block_binding").GetProperty("prefix_mismatch_behavior").GetString());
        Assert.Equal("default", opus.Body.GetProperty("fallbacks").GetString());
        // The fake joins repeated header values with commas, so this holds whether the provider
        // sends one header or two.
        Assert.Equal("server-side-fallback-2026-07-01,thinking-binding-controls-2026-08-01", opus.Beta);
    }

    [Fact]
    public async Task ListModelIDs_follows_the_pages()
    {
        // The fake tells the pages apart by after_id=b in the query, so the second request must
        // carry the first page's last_id.
        var api = new FakeMessagesApi((request, _) => FakeMessagesApi.Reply(request.RequestUri!.Query.Contains("after_id=b")
            ? """{"data":[{"id":"c"}],"has_more":false,"last_id":"c"}"""
            : """{"data":[{"id":"a"},{"id":"b"}],"has_more":true,"last_id":"b"}"""));

        // Two requests give a, b and then c in page order, and has_more false on the second page
        // stops the paging.
        Assert.Equal(["a", "b", "c"], await api.Provider().ListModelIDs(CancellationToken.None));
        Assert.Equal(2, api.Sent.Count);
    }
}
