using TELTATRO.Agents.Core;
using TELTATRO.Common.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TELTATRO.Agents.Drivers.Profiles
{
    /// <summary>
    /// An Agent read from its profile, with the folder's handle.
    ///
    /// The handle is not the same as Agent.FriendlyID. A folder name has to be a safe
    /// path component, and a handle made by hand still has to resolve, so both are kept.
    /// </summary>
    public sealed record MarkdownAgentProfile(string Handle, Agent Agent);

    public class MarkdownAgentProfileCommands
    {
        private readonly MarkdownAgentProfileQueries _queries;

        public MarkdownAgentProfileCommands(MarkdownAgentProfileQueries queries)
        {
            _queries = queries;
        }

        /// <summary>
        /// Writes the agent's profile. A new agent is given a handle minted from its
        /// FriendlyID, moved aside if that name is already taken; an agent that already
        /// has a profile keeps the folder it has, so renaming the agent does not rename
        /// its profile folder.
        /// </summary>
        /// <returns>the handle written</returns>
        public string Save(Agent agent)
        {
            // An existing folder is looked up first, so only a new agent ever gets a freshly
            // minted handle.
            var handle = ExistingHandle(agent) ?? FreeHandle(AgentProfileHandle.Mint(agent.FriendlyID));
            Save(handle, agent);
            return handle;
        }

        /// <summary>
        /// Writes the agent's profile into the named folder.
        /// </summary>
        public void Save(string handle, Agent agent)
        {
            if (string.IsNullOrWhiteSpace(agent.SystemPrompt))
            {
                // A profile with no system prompt would save, and then refuse to read
                // back - the folder would sit on disk and never load.
                throw new ArgumentException($"Agent '{agent.FriendlyID}' has no system prompt; a profile without one cannot be read back.", nameof(agent));
            }

            var folder = _queries.FolderFor(handle);
            Directory.CreateDirectory(folder);

            WriteReplacing(Path.Combine(folder, MarkdownAgentProfileQueries.ProfileFileName), AgentProfileDocument.Write(agent));
            WriteReplacing(Path.Combine(folder, MarkdownAgentProfileQueries.StartersFileName), AgentStartersDocument.Write(agent.StartersJson));
        }

        private string? ExistingHandle(Agent agent)
        {
            var profiles = _queries.ListProfiles();
            var byID = agent.ID == Guid.Empty
                ? null
                : profiles.FirstOrDefault(p => p.Agent.ID == agent.ID);
            // A name match counts only when one side has no ID, so two agents with distinct IDs
            // and the same FriendlyID keep separate folders. Names compare case-insensitively.
            var byName = profiles.FirstOrDefault(p =>
                string.Equals(p.Agent.FriendlyID, agent.FriendlyID, StringComparison.OrdinalIgnoreCase)
                && (p.Agent.ID == Guid.Empty || agent.ID == Guid.Empty));

            // An ID match wins over a name match.
            return (byID ?? byName)?.Handle;
        }

        private string FreeHandle(string minted)
        {
            var handle = minted;
            var disambiguator = 2;
            // Tries the minted name, then adds "-2", "-3" and so on until no folder of that name
            // exists: "helper", "helper-2", "helper-3".
            while (Directory.Exists(_queries.FolderFor(handle)))
            {
                handle = $"{minted}-{disambiguator}";
                disambiguator++;
            }
            return handle;
        }

        private static void WriteReplacing(string path, string content)
        {
            // Content goes to a side file first and replaces the target only once fully written. A
            // failed write leaves the previous file in place.
            var temporary = path + ".tmp";
            File.WriteAllText(temporary, content);
            File.Move(temporary, path, overwrite: true);
        }
    }

    public class MarkdownAgentProfileQueries
    {
        /// <summary>
        /// The folder under the root that holds one profile folder per agent.
        /// </summary>
        public const string AgentsFolderName = "Agents";

        public const string ProfileFileName = "PROFILE.md";
        public const string StartersFileName = "STARTERS.md";

        private readonly IErrorLogger _errorLogger;

        public MarkdownAgentProfileQueries(string root, IErrorLogger errorLogger)
        {
            AgentsFolder = Path.Combine(root, AgentsFolderName);
            _errorLogger = errorLogger;
        }

        public string AgentsFolder { get; }

        public IReadOnlyList<Agent> List() =>
            ListProfiles().Select(profile => profile.Agent).ToList();

        public IReadOnlyList<MarkdownAgentProfile> ListProfiles()
        {
            if (!Directory.Exists(AgentsFolder))
                return [];

            var profiles = new List<MarkdownAgentProfile>();
            // Sorted so the list order does not depend on the order in which the file system
            // returns folders.
            foreach (var folder in Directory.GetDirectories(AgentsFolder).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                var handle = Path.GetFileName(folder);
                // Folders whose names are not handles are skipped. A warning is logged only when
                // one holds a PROFILE.md, so unrelated folders stay silent.
                if (!IsHandle(handle))
                {
                    if (File.Exists(Path.Combine(folder, ProfileFileName)))
                        _errorLogger.AddWarningToErrorLog($"Agent profile skipped, {folder}: '{handle}' is not a profile handle (lowercase letters, digits, '-', '_', '.')");
                    continue;
                }

                var profile = TryRead(handle);
                if (profile is not null)
                    profiles.Add(profile);
            }
            return profiles;
        }

        public Agent? GetByHandle(string handle) => TryRead(handle)?.Agent;

        /// <summary>
        /// A handle is a non-empty name that Mint leaves unchanged.
        /// </summary>
        public static bool IsHandle(string handle) =>
            handle.Length > 0
            && AgentProfileHandle.Mint(handle) == handle;

        internal string FolderFor(string handle)
        {
            if (!IsHandle(handle))
                throw new ArgumentException($"'{handle}' is not a profile folder name", nameof(handle));
            return Path.Combine(AgentsFolder, handle);
        }

        private MarkdownAgentProfile? TryRead(string handle)
        {
            // This sits outside the try, so a name that is not a handle throws ArgumentException
            // instead of reading as absent, for GetByHandle too.
            var folder = FolderFor(handle);
            var profilePath = Path.Combine(folder, ProfileFileName);
            // No PROFILE.md means the folder is not a profile, so it is ignored without a warning.
            if (!File.Exists(profilePath))
                return null;

            try
            {
                var agent = AgentProfileDocument.Read(File.ReadAllText(profilePath), handle);

                var startersPath = Path.Combine(folder, StartersFileName);
                // STARTERS.md is optional. When it is absent, StartersJson keeps whatever the
                // profile read gave it.
                if (File.Exists(startersPath))
                    agent.StartersJson = AgentStartersDocument.Read(File.ReadAllText(startersPath));

                return new MarkdownAgentProfile(handle, agent);
            }
            catch (Exception ex) when (ex is MalformedProfileException or IOException or UnauthorizedAccessException)
            {
                _errorLogger.AddWarningToErrorLog($"Agent profile skipped, {profilePath}: {ex.Message}");
                return null;
            }
        }
    }
}
