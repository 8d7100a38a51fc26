using System.Text;

namespace TELTATRO.Agents.Drivers.Profiles
{
    /// <summary>
    /// A profile's folder name. IsHandle accepts exactly the names Mint leaves unchanged, so
    /// Mint(Mint(x)) must equal Mint(x).
    /// </summary>
    public static class AgentProfileHandle
    {
        public static string Mint(string friendlyID)
        {
            var handle = new StringBuilder(friendlyID.Length);
            var inRun = false;
            foreach (var c in friendlyID.ToLowerInvariant())
            {
                var kept = c is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '_' or '.';
                // A run of other characters becomes one '-'.
                if (kept || !inRun)
                    handle.Append(kept ? c : '-');
                inRun = !kept;
            }

            // Trimming '.' as well keeps "." and ".." from ever naming a folder.
            var minted = handle.ToString().Trim('-', '.');
            return minted.Length == 0 ? "agent" : minted;
        }
    }
}
