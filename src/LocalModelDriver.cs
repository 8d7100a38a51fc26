/*
 * A RequestDriver reporting the LocalModel kind; everything else is inherited from RequestDriver.
 */
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers {

	public sealed class LocalModelDriver : RequestDriver {

		public LocalModelDriver(IModelProvider provider) : base(provider) {
		}

		public override AgentDriverKind Kind => AgentDriverKind.LocalModel;

	} // class

} // namespace
