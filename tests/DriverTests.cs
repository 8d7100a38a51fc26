/*
 * Checks the two driver kinds and the registry that finds them by code. APIDriver wraps an
 * AnthropicProvider over the fake Messages API, and LocalModelDriver wraps an IModelProvider whose
 * FriendlyID becomes its code.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Tests;

public class DriverTests
{
    /// <summary>
    /// Shared by all the tests, which only read it.
    /// </summary>
    private static readonly ChatRequest Hello = new()
    {
        Model = "haiku",
        MaxTokens = 16,
        Messages = [new ChatMessage { Content = [new ChatContent { Text = "hello" }] }]
    };

    [Fact]
    public void Registry_resolves_codes_ignoring_case_and_refuses_wrong_types_unknown_codes_and_clashes()
    {
        // The API driver's code comes out as anthropic, and the local driver's code is its
        // provider's FriendlyID, ollama.
        var api = new APIDriver(new FakeMessagesApi((_, _) => FakeMessagesApi.Reply("{}")).Provider());
        var local = new LocalModelDriver(new FakeLocalModel("ollama"));
        var registry = new AgentDriverRegistry([api, local]);

        Assert.Same(api, registry.Get("ANTHROPIC"));
        Assert.Same(local, registry.Get<RequestDriver>("Ollama"));
        Assert.Equal(["anthropic", "ollama"], registry.Available.Order());
        // Asking for a code as the wrong driver type throws InvalidOperationException, and its
        // message names the kind that was found.
        var wrongType = Assert.Throws<InvalidOperationException>(() => registry.Get<LocalModelDriver>("anthropic"));
        Assert.Contains("API driver", wrongType.Message);
        Assert.Throws<InvalidOperationException>(() => registry.Get("missing"));
        // Two codes that differ only in case clash, so the constructor refuses them with
        // ArgumentException.
        Assert.Throws<ArgumentException>(() => new AgentDriverRegistry([local, new LocalModelDriver(new FakeLocalModel("OLLAMA"))]));
    }

    [Fact]
    public async Task APIDriver_delivers_the_profile_in_the_request_and_completes_through_AnthropicProvider()
    {
        var api = new FakeMessagesApi((_, _) => FakeMessagesApi.Reply("""{"model":"m","content":[{"type":"text","text":"hi"}]}"""));
        var driver = new APIDriver(api.Provider());
        IReadOnlyList<ToolDefinition> tools = [new ToolDefinition("grep", "search", default)];

        Assert.Equal(("anthropic", AgentDriverKind.API), (driver.Code, driver.Kind));
        Assert.Equal(ProfileDelivery.InRequest("composed"), driver.DeliverProfile(new Agent(), "composed"));
        Assert.Same(tools, driver.SupplyTools(tools));
        var environment = new AgentTurnEnvironment(null, null);
        // Resuming needs a resume point with a non-empty Guid; both null and Guid.Empty give
        // false.
        Assert.False(driver.CanResume(new AgentResumePoint(null), environment));
        Assert.False(driver.CanResume(new AgentResumePoint(Guid.Empty), environment));
        Assert.True(driver.CanResume(new AgentResumePoint(Guid.NewGuid()), environment));

        var response = await driver.Complete(Hello, CancellationToken.None);

        Assert.Equal("hi", Assert.Single(response.Content).Text);
        Assert.Single(api.Sent);
    }

    [Fact]
    public async Task LocalModelDriver_is_keyed_by_its_provider_and_streams_and_completes_through_it()
    {
        var driver = new LocalModelDriver(new FakeLocalModel("ollama"));

        Assert.Equal(("ollama", AgentDriverKind.LocalModel), (driver.Code, driver.Kind));
        // FakeLocalModel echoes the request's model, so getting haiku back shows the request
        // reached the provider unchanged.
        Assert.Equal("haiku", (await driver.Complete(Hello, CancellationToken.None)).Model);
        Assert.Equal("haiku", Assert.Single(await driver.Stream(Hello, CancellationToken.None).ToListAsync()).TextDelta);
    }
}
