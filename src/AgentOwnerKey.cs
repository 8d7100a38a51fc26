/*
 * Value-equal key pairing an optional kind string with a GUID.
 */
namespace TELTATRO.Agents.Drivers {

	public readonly record struct AgentOwnerKey(string? Kind, Guid ID);

} // namespace
