// The library's one short example: saves an agent's profile into the folder given first, reads
// it back, sends the message given second through the registry's Anthropic driver and prints the
// reply as it streams, then the model ids the service lists.
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers;
using TELTATRO.Agents.Drivers.Profiles;
using TELTATRO.Agents.Drivers.Providers;
using TELTATRO.Common.Logging;

var queries = new MarkdownAgentProfileQueries(args[0], new StandardErrorLogger());
var handle = new MarkdownAgentProfileCommands(queries).Save(new Agent
{
    FriendlyID = "Echo Helper",
    SystemPrompt = "You answer in one short paragraph.",
    StartersJson = """["Say hello","Name the models you know"]"""
});
var agent = queries.GetByHandle(handle)!;
Console.WriteLine($"Profile '{handle}': {agent.FriendlyID}, starters {agent.StartersJson}");

var http = new HttpClient();
var apiKey = Environment.GetEnvironmentVariable("ANTHROPIC_API_KEY") ?? "";
var baseURL = Environment.GetEnvironmentVariable("ANTHROPIC_BASE_URL");
var provider = baseURL == null ? new AnthropicProvider(http, apiKey) : new AnthropicProvider(http, apiKey, baseURL);
var driver = new AgentDriverRegistry([new APIDriver(provider)]).Get<RequestDriver>("anthropic");

var request = new ChatRequest
{
    Model = "opus",
    MaxTokens = 1024,
    System = driver.DeliverProfile(agent, agent.SystemPrompt!).RequestSystemPrompt,
    Messages = [new ChatMessage { Content = [new ChatContent { Text = args[1] }] }]
};
await foreach (var chunk in driver.Stream(request, CancellationToken.None))
{
    if (chunk.Type == ChatChunkType.TextDelta)
        Console.Write(chunk.TextDelta);
}
Console.WriteLine();
Console.WriteLine("Models: " + string.Join(", ", await provider.ListModelIDs(CancellationToken.None)));

sealed class StandardErrorLogger : IErrorLogger
{
    public void AddWarningToErrorLog(string message) => Console.Error.WriteLine(message);
}
