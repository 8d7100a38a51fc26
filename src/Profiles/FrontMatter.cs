using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace TELTATRO.Agents.Drivers.Profiles
{
    /// <summary>
    /// The YAML front matter of a profile folder's PROFILE.md.
    ///
    /// This is deliberately not a YAML library. A profile can reach this code from a file
    /// someone else wrote (which is what picking up a third-party agent repository means),
    /// so the reader only takes plain strings apart and never creates objects: there is no
    /// directive, anchor, alias or tag handling.
    ///
    /// This reads and writes exactly this file's shape, and nothing else.
    /// </summary>
    public sealed class FrontMatter
    {
        /// <summary>
        /// Top-level "key: value" lines, unquoted.
        /// </summary>
        public Dictionary<string, string> Values { get; } = new (StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// "key:" followed by indented "name: value" lines.
        /// </summary>
        public Dictionary<string, Dictionary<string, string>> Maps { get; } = new (StringComparer.OrdinalIgnoreCase);
    }

    public static class FrontMatterReader
    {
        private const string Fence = "---";

        /// <returns>the front matter, and whatever followed the closing fence</returns>
        public static (FrontMatter FrontMatter, string Markdown) Parse(string text)
        {
            var lines = text.Replace("\r\n", "\n").Split('\n');

            var opening = 0;
            // Blank lines may come before the opening fence. Only trailing whitespace is ignored
            // on a fence, so an indented "---" is not one.
            while (opening < lines.Length && lines[opening].Trim().Length == 0)
                opening++;
            if (opening == lines.Length || lines[opening].TrimEnd() != Fence)
                throw new MalformedProfileException("front matter must open with a '---' line");

            // The first fence after the opening one closes the block.
            var closing = Array.FindIndex(lines, opening + 1, l => l.TrimEnd() == Fence);
            if (closing < 0)
                throw new MalformedProfileException("front matter has no closing '---' line");

            var frontMatter = new FrontMatter();
            string? mapKey = null;
            Dictionary<string, string>? map = null;

            for (var i = opening + 1; i < closing; i++)
            {
                var line = lines[i];
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed.StartsWith('#'))
                    continue;

                // Indexing is in range because a non-empty trimmed line means a non-empty line.
                // Indentation alone decides whether an entry belongs to the open map.
                var indented = char.IsWhiteSpace(line[0]);
                // i + 1 is the 1-based line number in the whole file, counting any lines before
                // the opening fence.
                var (name, value, isMapHeader) = SplitPair(trimmed, i + 1);

                if (indented)
                {
                    // An indented entry is accepted only after a "key:" header. After a plain
                    // value the map has already been closed.
                    if (map is null)
                        throw new MalformedProfileException($"line {i + 1}: indented entry '{name}' has no parent key");
                    // A repeated name overwrites the earlier one, here and in Values.
                    map[name] = value;
                    continue;
                }

                // Any unindented line ends the current map before it is handled.
                CloseMap(frontMatter, mapKey, map);

                if (isMapHeader)
                {
                    mapKey = name;
                    map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                }
                else
                {
                    mapKey = null;
                    map = null;
                    frontMatter.Values[name] = value;
                }
            }
            // A map still open at the closing fence is stored here.
            CloseMap(frontMatter, mapKey, map);

            // The body is rejoined with "\n", so CRLF in the file comes back as LF.
            var markdown = string.Join("\n", lines.Skip(closing + 1));
            return (frontMatter, markdown);
        }

        private static void CloseMap(FrontMatter frontMatter, string? key, Dictionary<string, string>? map)
        {
            if (key is null || map is null)
                return;

            // An empty map is what the writer emits for a slot chosen not to keep a
            // capability ("denied": empty), and it must read back as the same empty
            // entry, not collapse into an absent-and-therefore-defaulted one.
            if (map.Count is not 0)
                frontMatter.Maps[key] = map;
            else
                frontMatter.Values[key] = "";
        }

        private static (string Name, string Value, bool IsMapHeader) SplitPair(string trimmedLine, int lineNumber)
        {
            var separator = trimmedLine.IndexOf(':');
            // Splits at the first colon, so a key can never contain one but a value may. A line
            // with no colon or an empty key is rejected.
            if (separator <= 0)
                throw new MalformedProfileException($"line {lineNumber}: expected 'key: value' but found '{trimmedLine}'");

            var name = trimmedLine[..separator].Trim();
            if (name.Any(char.IsWhiteSpace))
                throw new MalformedProfileException($"line {lineNumber}: key '{name}' contains whitespace");

            var raw = trimmedLine[(separator + 1)..].Trim();
            // Only an empty raw value marks a map header. A quoted "" is a plain empty value,
            // which is why the writer quotes empty strings.
            return (name, Unquote(raw, lineNumber), raw.Length == 0);
        }

        /// <summary>
        /// Unquoted is the default, and what the writer produces for every value it can
        /// write unquoted. Single quotes escape only themselves. Double quotes take only
        /// the \", \\ and \n escapes.
        /// </summary>
        private static string Unquote(string raw, int lineNumber)
        {
            if (raw.StartsWith('\''))
                return UnquoteSingle(raw, lineNumber);

            if (!raw.StartsWith('"'))
                return raw;

            // A lone '"' has length 1 and counts as unterminated. The value must end with its
            // closing quote, with nothing after it.
            if (raw.Length < 2 || !raw.EndsWith('"'))
                throw new MalformedProfileException($"line {lineNumber}: unterminated quoted value");

            var inner = raw[1..^1];
            var unquoted = new StringBuilder(inner.Length);
            for (var i = 0; i < inner.Length; i++)
            {
                if (inner[i] != '\\')
                {
                    unquoted.Append(inner[i]);
                    continue;
                }

                if (++i == inner.Length)
                    throw new MalformedProfileException($"line {lineNumber}: dangling escape in quoted value");

                unquoted.Append(inner[i] switch
                {
                    '"' => '"',
                    '\\' => '\\',
                    'n' => '\n',
                    _ => throw new MalformedProfileException($"line {lineNumber}: unknown escape '\\{inner[i]}'")
                });
            }
            return unquoted.ToString();
        }

        private static string UnquoteSingle(string raw, int lineNumber)
        {
            if (raw.Length < 2 || !raw.EndsWith('\''))
                throw new MalformedProfileException($"line {lineNumber}: unterminated quoted value");

            var inner = raw[1..^1];
            for (var i = 0; i < inner.Length; i++)
            {
                if (inner[i] != '\'')
                    continue;
                // A doubled quote is one literal quote, so its second half is skipped. For
                // example, 'it''s' reads as it's.
                if (i + 1 < inner.Length && inner[i + 1] == '\'')
                    i++;
                else
                    throw new MalformedProfileException($"line {lineNumber}: a single quote inside a single-quoted value must be doubled");
            }
            return inner.Replace("''", "'");
        }
    }

    public static class FrontMatterWriter
    {
        // Values are written unquoted unless reading them back unquoted would change them.
        public static void AppendValue(StringBuilder markdown, string key, string value, int indent = 0)
            => markdown.Append(' ', indent).Append(key).Append(": ").Append(Quote(value)).Append('\n');

        /// <summary>
        /// With no indented entries after it, this reads back as an empty value, not as an absent
        /// key.
        /// </summary>
        public static void AppendMapKey(StringBuilder markdown, string key)
            => markdown.Append(key).Append(":\n");

        private static string Quote(string value)
        {
            // Unquoted, each of these would read back differently. Empty reads as a map header,
            // edge whitespace is trimmed, a leading quote starts quoting, and a newline splits the
            // line.
            var needsQuotes = value.Length is 0
                || value != value.Trim()
                || value[0] is '"' or '\'' or '#'
                || value.Contains('\n')
                || value.Contains('\\');

            if (!needsQuotes)
                return value;

            // Backslashes are escaped first so the escapes added next are not doubled. For
            // example, a"b\c becomes "a\"b\\c".
            return "\"" + value.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n") + "\"";
        }
    }

    /// <summary>
    /// A profile the reader will not take apart. Distinct from a file that is simply
    /// absent: a folder that is not a profile is ignored, one that looks like one must
    /// be refused with a message.
    /// </summary>
    public sealed class MalformedProfileException : Exception
    {
        public MalformedProfileException(string message) : base(message) { }
    }
}
