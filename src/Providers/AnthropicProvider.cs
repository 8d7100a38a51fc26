/*
 * Sends chat requests to the Anthropic Messages API over plain HTTP, both as one buffered reply
 * and as a server-sent event stream. Chat and Stream both go through Send: it resolves the
 * requested model through the directory and posts a body built by BuildRequestBody, with headers
 * from AddHeaders. If that post is refused, Send tries once more on the family's known latest
 * alias. Chat hands the whole reply to ParseResponse, while Stream turns each event line into
 * ChatChunk values and keeps the open tool call and thinking block in local state across lines.
 * MapContentForRequest turns stored content back into request blocks, so that the thinking blocks
 * produced by both readers go back unchanged. ListModelIDs pages through the models endpoint by
 * cursor.
 */
using System.Net;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Providers;

/// <summary>Direct Anthropic Messages API provider (no SDK — raw HTTP+SSE).</summary>
public class AnthropicProvider : IModelProvider
{
    /// <summary>
    /// Shared client; this class never disposes it, only the requests and responses it creates.
    /// </summary>
    private readonly HttpClient _http;
    private readonly string _apiKey;
    private readonly string _baseUrl;
    /// <summary>
    /// Send uses it to map the requested id before posting and tells it through Reject which ids
    /// were refused; when none is passed, a new one is built from null.
    /// </summary>
    private readonly ClaudeModelDirectory _directory;

    public string FriendlyID => "anthropic";

    public AnthropicProvider(HttpClient http, string apiKey, string baseURL = "https://api.anthropic.com", ClaudeModelDirectory? directory = null)
    {
        _http = http;
        _apiKey = apiKey;
        _baseUrl = baseURL.TrimEnd('/');
        _directory = directory ?? new ClaudeModelDirectory(null);
    }

    public async Task<ChatResponse> Chat(ChatRequest req, CancellationToken ct)
    {
        using var resp = await Send(req, stream: false, ct);
        // The body is read before the status check, so a failed call's exception message carries
        // the server's error text.
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException($"Anthropic {(int)resp.StatusCode}: {text}");
        return ParseResponse(text);
    }

    public async IAsyncEnumerable<ChatChunk> Stream(ChatRequest req, [EnumeratorCancellation] CancellationToken ct)
    {
        // A non-success status throws before any chunk is yielded; on success the response, stream
        // and reader stay open until enumeration ends or the enumerator is disposed.
        using var resp = await Send(req, stream: true, ct);
        if (!resp.IsSuccessStatusCode)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            throw new HttpRequestException($"Anthropic {(int)resp.StatusCode}: {text}");
        }
        using var stream = await resp.Content.ReadAsStreamAsync(ct);
        using var reader = new StreamReader(stream);

        // These values outlive a single line because one content block arrives as separate start,
        // delta and stop events.
        string? currentToolId = null, currentToolName = null;
        var toolInput = new StringBuilder();
        // Thinking-block state (signature accumulates from signature_delta).
        bool inThinking = false;
        var thinking = new StringBuilder();
        var thinkingSignature = new StringBuilder();

        // The loop ends quietly on cancellation at the top of each pass, at end of stream, or on a
        // [DONE] payload; ReadLineAsync also observes the token and can throw.
        while (!ct.IsCancellationRequested)
        {
            var line = await reader.ReadLineAsync(ct);
            if (line == null) break;
            // Event-name lines, comments and blank separators are skipped; only "data: " payloads
            // are parsed.
            if (line.Length == 0 || !line.StartsWith("data: ")) continue;
            var data = line["data: ".Length..];
            if (data == "[DONE]") break;

            JsonDocument doc;
            // A payload that is not valid JSON is dropped and reading continues, so one bad line
            // does not end the stream.
            try { doc = JsonDocument.Parse(data); } catch { continue; }
            using (doc)
            {
                var root = doc.RootElement;
                // Types not handled below, such as message_stop, fall through the switch and yield
                // nothing.
                var t = root.TryGetProperty("type", out var tp) ? tp.GetString() : null;
                switch (t)
                {
                    case "message_start":
                        var msg = root.GetProperty("message");
                        int toksIn = 0;
                        if (msg.TryGetProperty("usage", out var u) && u.TryGetProperty("input_tokens", out var it))
                            toksIn = it.GetInt32();
                        // Which model actually served (relevant when an alias was passed
                        // or when the fallback chain took over).
                        string? respModel = msg.TryGetProperty("model", out var mm) ? mm.GetString() : null;
                        // TokensIn stays 0 when the start event has no usage or no input_tokens.
                        yield return new ChatChunk { Type = ChatChunkType.Start, TokensIn = toksIn, Model = respModel };
                        break;
                    case "content_block_start":
                        var cb = root.GetProperty("content_block");
                        var cbType = cb.GetProperty("type").GetString();
                        // Text blocks yield no start chunk; their text reaches the consumer only
                        // through text_delta events.
                        if (cbType == "tool_use")
                        {
                            currentToolId = cb.GetProperty("id").GetString();
                            currentToolName = cb.GetProperty("name").GetString();
                            // Cleared so that fragments from the previous tool call are not
                            // prepended to this one.
                            toolInput.Clear();
                            yield return new ChatChunk { Type = ChatChunkType.ToolStart, ToolUseID = currentToolId, ToolName = currentToolName };
                        }
                        else if (cbType == "thinking")
                        {
                            inThinking = true;
                            thinking.Clear();
                            thinkingSignature.Clear();
                            yield return new ChatChunk { Type = ChatChunkType.ThinkingStart };
                        }
                        else if (cbType == "redacted_thinking")
                        {
                            // Standalone block with ciphertext in `data`: preserved for
                            // round-tripping, no deltas to accumulate.
                            yield return new ChatChunk
                            {
                                Type = ChatChunkType.RedactedThinking,
                                ThinkingSignature = cb.TryGetProperty("data", out var d) ? d.GetString() : ""
                            };
                        }
                        break;
                    case "content_block_delta":
                        var delta = root.GetProperty("delta");
                        var deltaType = delta.GetProperty("type").GetString();
                        if (deltaType == "text_delta")
                        {
                            yield return new ChatChunk { Type = ChatChunkType.TextDelta, TextDelta = delta.GetProperty("text").GetString() };
                        }
                        else if (deltaType == "input_json_delta" && currentToolId != null)
                        {
                            // Fragments are both forwarded raw and accumulated; ToolEnd later
                            // carries the whole string, e.g. "{\"a\":" then "1}" gives
                            // "{\"a\":1}". Deltas that arrive with no tool block open are ignored.
                            var partial = delta.GetProperty("partial_json").GetString() ?? "";
                            toolInput.Append(partial);
                            yield return new ChatChunk { Type = ChatChunkType.ToolInputDelta, ToolUseID = currentToolId, InputJson = partial };
                        }
                        else if (deltaType == "thinking_delta" && inThinking)
                        {
                            // Thinking text and signature are not yielded piece by piece;
                            // consumers see them only once, in ThinkingEnd.
                            thinking.Append(delta.TryGetProperty("thinking", out var td) ? td.GetString() : "");
                        }
                        else if (deltaType == "signature_delta" && inThinking)
                        {
                            thinkingSignature.Append(delta.TryGetProperty("signature", out var sd) ? sd.GetString() : "");
                        }
                        break;
                    case "content_block_stop":
                        // A stop for a plain text block, when neither a tool nor a thinking block
                        // is open, yields nothing.
                        if (currentToolId != null)
                        {
                            yield return new ChatChunk { Type = ChatChunkType.ToolEnd, ToolUseID = currentToolId, ToolName = currentToolName, InputJson = toolInput.ToString() };
                            currentToolId = null;
                            currentToolName = null;
                        }
                        else if (inThinking)
                        {
                            yield return new ChatChunk
                            {
                                Type = ChatChunkType.ThinkingEnd,
                                ThinkingText = thinking.ToString(),
                                ThinkingSignature = thinkingSignature.ToString()
                            };
                            inThinking = false;
                        }
                        break;
                    case "message_delta":
                        var stop = root.GetProperty("delta");
                        // A missing stop_reason becomes "end_turn", but one present as JSON null
                        // gives null, because GetString returns null for a null value.
                        string? reason = stop.TryGetProperty("stop_reason", out var sr) ? sr.GetString() : "end_turn";
                        int toksOut = 0;
                        // Output tokens are read from the event's top-level usage, not from inside
                        // delta; they default to 0.
                        if (root.TryGetProperty("usage", out var u2) && u2.TryGetProperty("output_tokens", out var ot))
                            toksOut = ot.GetInt32();
                        yield return new ChatChunk { Type = ChatChunkType.Stop, StopReason = reason, TokensOut = toksOut };
                        break;
                    case "ping":
                        // Keep-alives are passed on so consumers can see the connection is still
                        // live.
                        yield return new ChatChunk { Type = ChatChunkType.Ping };
                        break;
                }
            }
        }
    }

    /// <summary>
    /// One request, one round of refusal-retrying. A refusal (400, 403 or 404) on a
    /// pinned id whose family declares a known-good latest alias is retried once on
    /// that alias; if the alias succeeds, the directory is told to skip the refused id.
    /// Deliberately NOT transport-class retries: a refusal means the id is wrong.
    /// </summary>
    private async Task<HttpResponseMessage> Send(ChatRequest req, bool stream, CancellationToken ct)
    {
        // The resolved id can differ from req.Model, for example when the directory has already
        // learned to skip a refused id.
        var resolved = _directory.Resolve(req.Model);
        var resp = await Post(req, resolved, stream, ct);

        // The fallback is looked up from the requested name, not the resolved id, and the retry is
        // skipped when the status is not a refusal, when the family has no latest alias, or when
        // that alias is what was just sent. Example: a pinned id gets 404, its family's latest
        // alias differs, so the alias is posted next.
        var latest = ClaudeModels.FamilyByAlias(req.Model)?.KnownLatest;
        if (!_refusalsWorthRetrying.Contains(resp.StatusCode) || latest == null || latest == resolved)
            return resp;

        // Fall back to the family's known-good alias.
        HttpResponseMessage retry;
        // If the retry throws, the first response is disposed before the exception propagates, so
        // neither response leaks.
        try { retry = await Post(req, latest, stream, ct); }
        catch { resp.Dispose(); throw; }
        // When the retry also fails, the caller gets the original refusal and the directory learns
        // nothing.
        if (!retry.IsSuccessStatusCode) { retry.Dispose(); return resp; }

        resp.Dispose();
        // Only a refusal followed by a successful retry on the alias reaches this point.
        _directory.Reject(resolved); // learned: skip straight to the alias next time
        return retry;
    }

    private async Task<HttpResponseMessage> Post(ChatRequest req, string model, bool stream, CancellationToken ct)
    {
        // The request message is disposed when this method returns; the response it produced is
        // owned and disposed by the caller.
        using var hreq = new HttpRequestMessage(HttpMethod.Post, _baseUrl + "/v1/messages")
        {
            Content = JsonContent.Create<object>(BuildRequestBody(req, stream, model))
        };
        AddHeaders(hreq, model);
        // Streaming returns once headers arrive so events can be read as they come; otherwise the
        // whole body is buffered before returning.
        return await _http.SendAsync(hreq, stream ? HttpCompletionOption.ResponseHeadersRead : HttpCompletionOption.ResponseContentRead, ct);
    }

    /// <summary>Pages through /v1/models and returns every model id.</summary>
    public async Task<List<string>> ListModelIDs(CancellationToken ct)
    {
        var ids = new List<string>();
        string? afterId = null;
        do
        {
            using var hreq = new HttpRequestMessage(HttpMethod.Get,
                _baseUrl + "/v1/models?limit=1000" + (afterId == null ? "" : "&after_id=" + Uri.EscapeDataString(afterId)));
            AddHeaders(hreq, "");
            using var resp = await _http.SendAsync(hreq, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            if (!resp.IsSuccessStatusCode)
                throw new HttpRequestException($"Anthropic {(int)resp.StatusCode}: {text}");
            // A reply without a "data" array throws from GetProperty rather than returning a
            // partial list.
            using var doc = JsonDocument.Parse(text);
            foreach (var entry in doc.RootElement.GetProperty("data").EnumerateArray())
            {
                if (entry.TryGetProperty("id", out var idProp))
                {
                    var id = idProp.GetString();
                    // Entries whose id is missing, null or empty are skipped.
                    if (!string.IsNullOrEmpty(id))
                        ids.Add(id);
                }
            }
            // Paging continues only when has_more is the JSON literal true and last_id exists; a
            // null last_id also ends the loop. Example: has_more true with last_id "x" requests
            // the next page after "x", while has_more false stops.
            afterId = doc.RootElement.TryGetProperty("has_more", out var hasMore) && hasMore.ValueKind == JsonValueKind.True
                && doc.RootElement.TryGetProperty("last_id", out var lastId)
                ? lastId.GetString()
                : null;
        } while (afterId != null);
        return ids;
    }

    /// <summary>Auth, API version, and the beta headers the given model needs.</summary>
    private void AddHeaders(HttpRequestMessage hreq, string model)
    {
        hreq.Headers.Add("x-api-key", _apiKey);
        hreq.Headers.Add("anthropic-version", "2023-06-01");
        // All applicable beta flags are joined with commas into one anthropic-beta header, and the
        // header is left out when none apply.
        var betas = new List<string>();
        if (ClaudeModels.SupportsServerSideFallback(model))
            betas.Add("server-side-fallback-2026-07-01");
        if (ClaudeModels.ChecksThinkingHistory(model))
            betas.Add("thinking-binding-controls-2026-08-01");
        if (betas.Count > 0)
            hreq.Headers.Add("anthropic-beta", string.Join(",", betas));
    }

    /// <summary>
    /// Builds the Messages API body: sampling params, or effort and adaptive thinking
    /// for models that reject sampling params, plus server-side fallbacks, system
    /// prompt and tools.
    /// </summary>
    internal static object BuildRequestBody(ChatRequest req, bool stream = false, string? model = null)
    {
        // Without an explicit model, the id is resolved through ClaudeModels rather than the
        // instance directory, so ids the directory has rejected are not considered here.
        model ??= ClaudeModels.ResolveKnownLatest(req.Model);
        // The message projection is lazy and only runs when the body is serialized in Post.
        var msgs = req.Messages.Select(m => new
        {
            role = m.Role,
            content = m.Content.Select(MapContentForRequest).ToList()
        });

        // stream is always written, so Chat sends an explicit false.
        var body = new Dictionary<string, object?>
        {
            ["model"] = model,
            ["max_tokens"] = req.MaxTokens,
            ["messages"] = msgs,
            ["stream"] = stream
        };

        if (ClaudeModels.IsSamplingRemoved(model))
        {
            // Sampling params are rejected here: send an effort level (explicit, or
            // "high" when the family treats a blank effort as high) and, where the
            // model supports it, adaptive thinking.
            var effort = !string.IsNullOrWhiteSpace(req.Effort)
                ? req.Effort
                : ClaudeModels.FamilyOf(model)?.BlankEffortIsHigh == true ? "high" : null;
            // Example: Effort blank and a family with BlankEffortIsHigh sends effort "high"; blank
            // Effort with any other family leaves output_config out entirely.
            if (effort != null)
                body["output_config"] = new Dictionary<string, object?> { ["effort"] = effort };
            if (ClaudeModels.SendsAdaptiveThinking(model))
            {
                // block_binding is added under the same ChecksThinkingHistory test that makes
                // AddHeaders send the matching beta flag, so body and header stay in step.
                body["thinking"] = ClaudeModels.ChecksThinkingHistory(model)
                    ? new Dictionary<string, object?>
                    {
                        ["type"] = "adaptive",
                        ["block_binding"] = new Dictionary<string, object?> { ["prefix_mismatch_behavior"] = "drop_block" }
                    }
                    : new Dictionary<string, object?> { ["type"] = "adaptive" };
            }
        }
        else
        {
            // On this branch temperature is always sent, while top_p is sent only when it differs
            // from 1.0, e.g. 0.9 is sent and 1.0 is omitted.
            body["temperature"] = req.Temperature;
            if (Math.Abs(req.TopP - 1.0) > 0.0001)
                body["top_p"] = req.TopP; // only when caller overrode default
        }

        // Server-side fallback for every model that supports it.
        if (ClaudeModels.SupportsServerSideFallback(model)) body["fallbacks"] = "default";
        // A null, empty or whitespace system prompt leaves the key out.
        if (!string.IsNullOrWhiteSpace(req.System)) body["system"] = req.System;
        // A null or empty tool list leaves the tools key out.
        if (req.Tools is { Count: > 0 })
        {
            body["tools"] = req.Tools.Select(t => new
            {
                name = t.Name,
                description = t.Description,
                input_schema = t.InputSchema
            }).ToList();
        }
        return body;
    }

    /// <summary>
    /// Unknown content types are sent as text blocks. Documents always go as PDF whatever MediaType
    /// holds, and images default to image/png. The redacted_thinking ciphertext travels in
    /// ThinkingSignature, the same field both readers fill from "data".
    /// </summary>
    private static object MapContentForRequest(ChatContent c) => c.Type switch
    {
        "text" => new { type = "text", text = c.Text ?? "" },
        // Thinking blocks round-trip WITH their signature or multi-turn
        // tool-use conversations 400 ("cannot be modified").
        "thinking" => new { type = "thinking", thinking = c.Text ?? "", signature = c.ThinkingSignature ?? "" },
        "redacted_thinking" => new { type = "redacted_thinking", data = c.ThinkingSignature ?? "" },
        "image" => new { type = "image", source = new { type = "base64", media_type = c.MediaType ?? "image/png", data = c.Data ?? "" } },
        "document" => new { type = "document", source = new { type = "base64", media_type = "application/pdf", data = c.Data ?? "" } },
        "tool_use" => new
        {
            type = "tool_use",
            id = c.ToolUseID,
            name = c.ToolName,
            // A missing or non-object input is sent as {}.
            input = c.ToolInput is { ValueKind: JsonValueKind.Object } ti ? ti : _emptyInputObject
        },
        "tool_result" => new
        {
            type = "tool_result",
            tool_use_id = c.ToolUseID,
            content = c.ToolResultJson ?? "",
            is_error = c.ToolResultIsError
        },
        _ => new { type = "text", text = c.Text ?? "" }
    };

    /// <summary>
    /// Only these statuses cause Send to try the fallback alias; other failures, such as rate
    /// limits or server errors, are returned unchanged.
    /// </summary>
    private static readonly HashSet<HttpStatusCode> _refusalsWorthRetrying = new()
    {
        HttpStatusCode.BadRequest,
        HttpStatusCode.Forbidden,
        HttpStatusCode.NotFound
    };

    // The literal {} document, cloned once (a JsonElement default points at nothing).
    private static readonly JsonElement _emptyInputObject =
        JsonDocument.Parse("{}").RootElement.Clone();

    /// <summary>
    /// Used only by Chat; it throws on invalid JSON and on any content block that has no type.
    /// </summary>
    private static ChatResponse ParseResponse(string json)
    {
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        // A missing or null model becomes "", and a missing or null stop_reason becomes
        // "end_turn".
        var resp = new ChatResponse
        {
            Model = root.TryGetProperty("model", out var m) ? m.GetString() ?? "" : "",
            StopReason = root.TryGetProperty("stop_reason", out var sr) ? sr.GetString() ?? "end_turn" : "end_turn"
        };
        // Without usage, both token counts keep their default values.
        if (root.TryGetProperty("usage", out var u))
        {
            resp.TokensIn = u.TryGetProperty("input_tokens", out var ti) ? ti.GetInt32() : 0;
            resp.TokensOut = u.TryGetProperty("output_tokens", out var toks) ? toks.GetInt32() : 0;
        }
        if (root.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
        {
            // Block types other than the four handled below are dropped from the response.
            foreach (var block in content.EnumerateArray())
            {
                var bType = block.GetProperty("type").GetString();
                if (bType == "text")
                {
                    resp.Content.Add(new ChatContent { Type = "text", Text = block.GetProperty("text").GetString() });
                }
                else if (bType == "thinking")
                {
                    resp.Content.Add(new ChatContent
                    {
                        Type = "thinking",
                        Text = block.TryGetProperty("thinking", out var th) ? th.GetString() : "",
                        ThinkingSignature = block.TryGetProperty("signature", out var sg) ? sg.GetString() : ""
                    });
                }
                else if (bType == "redacted_thinking")
                {
                    resp.Content.Add(new ChatContent
                    {
                        Type = "redacted_thinking",
                        ThinkingSignature = block.TryGetProperty("data", out var d) ? d.GetString() : ""
                    });
                }
                else if (bType == "tool_use")
                {
                    resp.Content.Add(new ChatContent
                    {
                        Type = "tool_use",
                        ToolUseID = block.GetProperty("id").GetString(),
                        ToolName = block.GetProperty("name").GetString(),
                        ToolInput = block.GetProperty("input").Clone()
                    });
                }
            }
        }
        return resp;
    }
}
