using System.Text;
using TELTATRO.Agents.Core;

namespace TELTATRO.Agents.Drivers.Profiles
{
    /// <summary>
    /// A profile folder's PROFILE.md: front matter holding the agent's id and name, then the
    /// system prompt as the markdown body.
    /// </summary>
    public static class AgentProfileDocument
    {
        public static string Write(Agent agent)
        {
            var markdown = new StringBuilder("---\n");
            if (agent.ID != Guid.Empty)
                FrontMatterWriter.AppendValue(markdown, "id", agent.ID.ToString());
            FrontMatterWriter.AppendValue(markdown, "name", agent.FriendlyID);
            return markdown.Append("---\n").Append(agent.SystemPrompt).ToString();
        }

        /// <param name="handle">the folder's name, which stands in for a missing name</param>
        public static Agent Read(string text, string handle)
        {
            var (frontMatter, body) = FrontMatterReader.Parse(text);

            var id = Guid.Empty;
            if (frontMatter.Values.TryGetValue("id", out var idText) && !Guid.TryParse(idText, out id))
                throw new MalformedProfileException($"id '{idText}' is not a GUID");
            if (string.IsNullOrWhiteSpace(body))
                throw new MalformedProfileException("the profile has no system prompt");

            return new Agent
            {
                ID = id,
                FriendlyID = frontMatter.Values.TryGetValue("name", out var name) && !string.IsNullOrWhiteSpace(name) ? name : handle,
                SystemPrompt = body
            };
        }
    }
}
