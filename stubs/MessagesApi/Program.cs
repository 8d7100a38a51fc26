// A stand-in for the Anthropic Messages API, not that service: it serves only what
// AnthropicProvider calls, and computes each reply from the request, so that the library runs
// on a machine that cannot reach the service.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
// The ids served, in order. Unset, every id is served and none is listed.
var models = (Environment.GetEnvironmentVariable("MODELS") ?? "")
    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

app.MapPost("/v1/messages", async (HttpContext http) =>
{
    // Only the presence of x-api-key is checked here, so any key passes; the real service answers
    // 401 to a key it does not accept.
    if (!http.Request.Headers.ContainsKey("x-api-key"))
        return Error(401, "authentication_error", "x-api-key header is required");
    var request = (await JsonNode.ParseAsync(http.Request.Body))!;
    var model = (string?)request["model"] ?? "";
    // The service refuses an id it does not know, which is what sets off the provider's fallback.
    if (models.Length > 0 && !models.Contains(model))
        return Error(404, "not_found_error", $"model: {model}");

    var messages = request["messages"]!.AsArray();
    var userText = string.Join(" ", Texts(messages.LastOrDefault(m => (string?)m!["role"] == "user")));
    var blocks = new List<JsonObject>();
    if (request["thinking"] != null)
    {
        var thought = $"The user wrote {Words(userText)} words to {model}.";
        var signature = Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(thought)));
        blocks.Add(new() { ["type"] = "thinking", ["thinking"] = thought, ["signature"] = signature });
    }
    blocks.Add(new() { ["type"] = "text", ["text"] = userText });
    var tool = request["tools"]?.AsArray().Select(t => (string)t!["name"]!)
        .FirstOrDefault(name => userText.Contains(name, StringComparison.OrdinalIgnoreCase));
    if (tool != null)
        blocks.Add(new() { ["type"] = "tool_use", ["id"] = $"toolu_{messages.Count}", ["name"] = tool, ["input"] = new JsonObject { ["text"] = userText } });
    var stopReason = tool != null ? "tool_use" : "end_turn";
    // These counts are whitespace-separated words, not the tokens the real service counts.
    var tokensIn = messages.Sum(m => Texts(m).Sum(Words)) + Words((string?)request["system"] ?? "");
    var tokensOut = blocks.Sum(b => Words((string?)b["text"] ?? (string?)b["thinking"] ?? ""));

    if ((bool?)request["stream"] != true)
        return Results.Json(new JsonObject
        {
            ["type"] = "message",
            ["role"] = "assistant",
            ["model"] = model,
            ["content"] = new JsonArray([.. blocks]),
            ["stop_reason"] = stopReason,
            ["usage"] = new JsonObject { ["input_tokens"] = tokensIn, ["output_tokens"] = tokensOut }
        });

    http.Response.ContentType = "text/event-stream";
    async Task Send(JsonObject data)
    {
        await http.Response.WriteAsync($"event: {data["type"]}\ndata: {data.ToJsonString()}\n\n");
        await http.Response.Body.FlushAsync();
    }

    await Send(new()
    {
        ["type"] = "message_start",
        ["message"] = new JsonObject { ["type"] = "message", ["role"] = "assistant", ["model"] = model, ["content"] = new JsonArray(), ["usage"] = new JsonObject { ["input_tokens"] = tokensIn, ["output_tokens"] = 0 } }
    });
    for (var i = 0; i < blocks.Count; i++)
    {
        var block = blocks[i];
        var type = (string)block["type"]!;
        JsonObject start = type == "tool_use"
            ? new() { ["type"] = type, ["id"] = (string?)block["id"], ["name"] = tool, ["input"] = new JsonObject() }
            : new() { ["type"] = type, [type] = "" };
        await Send(new() { ["type"] = "content_block_start", ["index"] = i, ["content_block"] = start });

        var input = block["input"]?.ToJsonString() ?? "";
        IEnumerable<JsonObject> deltas = type switch
        {
            "thinking" =>
            [
                new() { ["type"] = "thinking_delta", ["thinking"] = (string?)block["thinking"] },
                new() { ["type"] = "signature_delta", ["signature"] = (string?)block["signature"] }
            ],
            "tool_use" => new[] { input[..(input.Length / 2)], input[(input.Length / 2)..] }
                .Select(part => new JsonObject { ["type"] = "input_json_delta", ["partial_json"] = part }),
            _ => ((string)block["text"]!).Split(' ').Select((word, k) => new JsonObject { ["type"] = "text_delta", ["text"] = k == 0 ? word : " " + word })
        };
        foreach (var delta in deltas)
            await Send(new() { ["type"] = "content_block_delta", ["index"] = i, ["delta"] = delta });
        await Send(new() { ["type"] = "content_block_stop", ["index"] = i });
    }
    await Send(new() { ["type"] = "ping" });
    await Send(new()
    {
        ["type"] = "message_delta",
        ["delta"] = new JsonObject { ["stop_reason"] = stopReason },
        ["usage"] = new JsonObject { ["output_tokens"] = tokensOut }
    });
    await Send(new() { ["type"] = "message_stop" });
    return Results.Empty;
});

// This route checks no x-api-key header, which the real service requires.
app.MapGet("/v1/models", (int? limit, string? after_id) =>
{
    var start = after_id == null ? 0 : Array.IndexOf(models, after_id) + 1;
    // A page here holds at most two ids whatever limit asks, unlike the real service, which
    // defaults to 20 and allows far more, so even a short list spans pages.
    var page = models.Skip(start).Take(Math.Min(limit ?? 20, 2)).ToArray();
    return Results.Json(new
    {
        data = page.Select(id => new { type = "model", id }),
        has_more = start + page.Length < models.Length,
        first_id = page.FirstOrDefault(),
        last_id = page.LastOrDefault()
    });
});

app.Run();

static IResult Error(int status, string type, string message) =>
    Results.Json(new { type = "error", error = new { type, message } }, statusCode: status);

static IEnumerable<string> Texts(JsonNode? message) =>
    message?["content"]?.AsArray().Where(b => (string?)b!["type"] == "text").Select(b => (string?)b!["text"] ?? "") ?? [];

static int Words(string text) => text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Length;
