namespace TELTATRO.Agents.Drivers {

	public class AgentDriverRegistry {

		private readonly Dictionary<string, AgentDriver> _byCode;

		public AgentDriverRegistry(IEnumerable<AgentDriver> drivers) {
			// ToDictionary throws on a duplicate code, including codes differing only in case, so
			// clashes fail at construction.
			_byCode = drivers.ToDictionary(d => d.Code, StringComparer.OrdinalIgnoreCase);
		}

		public AgentDriver Get(string code) {
			// A null code makes TryGetValue throw ArgumentNullException before this message is
			// reached.
			if (!_byCode.TryGetValue(code, out AgentDriver driver))
				throw new InvalidOperationException($"No agent driver registered for '{code}'");
			return driver;
		}

		/// <summary>Resolves a driver of a known concrete type. Fails loudly when the
		/// registered driver is not of that type.</summary>
		public TDriver Get<TDriver>(string code) where TDriver : AgentDriver {
			AgentDriver driver = Get(code);
			if (driver is not TDriver typed)
				throw new InvalidOperationException(
					$"Driver '{code}' is a {driver.Kind} driver, which cannot run as {typeof(TDriver).Name}");
			return typed;
		}

		public IEnumerable<string> Available => _byCode.Keys;

	}  // class AgentDriverRegistry

}  // namespace
