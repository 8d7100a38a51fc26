/*
 * A RequestDriver reporting the API kind; every other behavior is inherited.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers {

	public sealed class APIDriver : RequestDriver {

		public APIDriver(IModelProvider provider) : base(provider) {
		}

		public override AgentDriverKind Kind => AgentDriverKind.API;

	} // APIDriver
}
