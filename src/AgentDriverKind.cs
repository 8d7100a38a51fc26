/*
 * Defines three values that distinguish kinds of agent driver.
 */
namespace TELTATRO.Agents.Drivers;

public enum AgentDriverKind
{
    API,
    LocalModel,
    CommandLine
}
