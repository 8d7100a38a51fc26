using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace TELTATRO.Agents.Drivers.Profiles
{
    /// <summary>
    /// A profile folder's STARTERS.md. Unlike PROFILE.md it is not front matter;
    /// it is a markdown bullet list coming and going as JSON.
    /// </summary>
    public static class AgentStartersDocument
    {
        public const string Heading = "# Starters";

        /// <summary>
        /// STARTERS.md to the starters JSON stored on the agent.
        /// </summary>
        public static string Read(string startersMarkdown)
        {
            var starters = new List<string>();
            var readingItems = false;

            // Line endings are normalized so a CRLF file splits into the same lines as an LF one.
            foreach (var line in startersMarkdown.Replace("\r\n", "\n").Split('\n'))
            {
                var bullet = ListItemText(line);
                if (bullet != null)
                {
                    starters.Add(bullet);
                    readingItems = true;
                }
                else if (readingItems && line.Length > 0 && char.IsWhiteSpace(line[0]) && line.Trim().Length > 0)
                {
                    // An indented, non-blank line right after an item continues it with one space:
                    // "- Ask about" then "  tests" gives "Ask about tests".
                    starters[^1] += " " + line.Trim();
                }
                else
                {
                    // A blank, heading or unindented non-item line ends the item, so a later
                    // indented line is not joined to it.
                    readingItems = false;
                }
            }

            return JsonSerializer.Serialize(starters, StartersJsonOptions);
        }

        /// <summary>
        /// startersJson to STARTERS.md.
        /// </summary>
        public static string Write(string startersJson)
        {
            var markdown = new StringBuilder(Heading).Append("\n\n");
            // Blank input or JSON null writes just the heading, which reads back as [].
            var starters = string.IsNullOrWhiteSpace(startersJson)
                ? []
                : JsonSerializer.Deserialize<List<string>>(startersJson) ?? [];
            foreach (var starter in starters)
                markdown.Append("- ").Append(starter.ReplaceLineEndings(" ")).Append('\n');

            return markdown.ToString();
        }

        /// <summary>
        /// The item's text when the line opens one. A bullet needs its marker
        /// followed by the space that separates it from the text, which is what
        /// keeps an intraword hyphen or a negative number from reading as one.
        /// </summary>
        private static string? ListItemText(string line)
        {
            if (line.Length == 0 || char.IsWhiteSpace(line[0]))
                return null;

            // Length > 2 means a bare "- " with no text is not an item.
            if (line.Length > 2 && line[0] is '-' or '+' or '*' && line[1] == ' ')
                return line[2..].Trim();

            var digits = 0;
            while (digits < line.Length && char.IsAsciiDigit(line[digits]))
                digits++;
            // Numbered items look like "12. Text" or "3) Text". "-5" already failed above because
            // its second character is not a space.
            if (digits > 0 && digits + 1 < line.Length && line[digits] is ')' or '.' && line[digits + 1] == ' ')
                return line[(digits + 2)..].Trim();

            return null;
        }

        // Characters written as-is, not \uXXXX escaped.
        private static readonly JsonSerializerOptions StartersJsonOptions = new ()
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
    }
}
