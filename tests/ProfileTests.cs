/*
 * Tests markdown agent profiles. ProfileTests saves and reads agents through
 * MarkdownAgentProfileCommands, built over a MarkdownAgentProfileQueries rooted in a fresh temp
 * folder, and checks that bad folders are skipped and reported to a RecordingLogger rather than
 * thrown. ProfileDocumentTests checks the helpers for handles, starter lists and front matter on
 * plain strings, with no files involved.
 */
using System.Text;
using TELTATRO.Agents.Core;
using TELTATRO.Agents.Drivers.Profiles;

namespace TELTATRO.Agents.Drivers.Tests;

public sealed class ProfileTests : IDisposable
{
    /// <summary>
    /// A new folder for each test instance, which Dispose removes with everything in it.
    /// </summary>
    private readonly string _root = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
    private readonly RecordingLogger _logger = new();
    private readonly MarkdownAgentProfileQueries _queries;
    private readonly MarkdownAgentProfileCommands _commands;

    public ProfileTests()
    {
        _queries = new MarkdownAgentProfileQueries(_root, _logger);
        _commands = new MarkdownAgentProfileCommands(_queries);
    }

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static Agent NewAgent(string name) =>
        new() { ID = Guid.NewGuid(), FriendlyID = name, SystemPrompt = "You help.\n\nWith: everything", StartersJson = """["Ask me","Plan it"]""" };

    [Fact]
    public void Save_mints_and_disambiguates_handles_keeps_the_folder_on_rename_and_reads_back()
    {
        var helper = NewAgent("Helper");
        // Handles come from the name in lower case, so HELPER clashes with helper and gets the
        // suffix -2.
        Assert.Equal("helper", _commands.Save(helper));
        Assert.Equal("helper-2", _commands.Save(NewAgent("HELPER")));
        helper.FriendlyID = "Renamed";
        // Saving the same ID under a new name keeps the folder and handle it already had.
        Assert.Equal("helper", _commands.Save(helper));

        var read = _queries.GetByHandle("helper")!;
        Assert.Equal((helper.ID, "Renamed", helper.SystemPrompt, helper.StartersJson), (read.ID, read.FriendlyID, read.SystemPrompt, read.StartersJson));
        Assert.Equal(["helper", "helper-2"], _queries.ListProfiles().Select(p => p.Handle));
        // List gives the agents in the same order as ListProfiles gives their handles.
        Assert.Equal(["Renamed", "HELPER"], _queries.List().Select(a => a.FriendlyID));
        // A prompt of only whitespace is refused.
        Assert.Throws<ArgumentException>(() => _commands.Save(new Agent { FriendlyID = "blank", SystemPrompt = " " }));
        Assert.Empty(_logger.Warnings);
    }

    [Fact]
    public void Malformed_profiles_and_misnamed_folders_are_skipped_with_a_warning()
    {
        void Put(string folder, string profile)
        {
            Directory.CreateDirectory(Path.Combine(_queries.AgentsFolder, folder));
            File.WriteAllText(Path.Combine(_queries.AgentsFolder, folder, "PROFILE.md"), profile);
        }
        // Four of these are bad: an id that is not a Guid, a prompt of only whitespace, no front
        // matter fence, and a folder name that is not a handle.
        Put("bad-id", "---\nid: nope\n---\nPrompt");
        Put("no-prompt", "---\nname: x\n---\n \n");
        Put("no-fence", "Prompt");
        Put("Misnamed", "---\n---\nPrompt");
        Put("unnamed", "---\nname: \" \"\n---\nPrompt");
        // A folder without PROFILE.md is skipped with no warning, as the count of four shows.
        Directory.CreateDirectory(Path.Combine(_queries.AgentsFolder, "Not A Profile"));

        var profile = Assert.Single(_queries.ListProfiles());

        // A blank quoted name falls back to the folder's handle and a missing id to Guid.Empty,
        // and neither case logs a warning.
        Assert.Equal(("unnamed", Guid.Empty, "Prompt"), (profile.Agent.FriendlyID, profile.Agent.ID, profile.Agent.SystemPrompt));
        Assert.Equal(4, _logger.Warnings.Count);
        Assert.Contains(_logger.Warnings, w => w.Contains("'Misnamed' is not a profile handle"));
        Assert.Null(_queries.GetByHandle("bad-id"));
        // A handle that would lead out of the agents folder is refused outright.
        Assert.Throws<ArgumentException>(() => _queries.GetByHandle("../x"));
    }
}

public class ProfileDocumentTests
{
    [Fact]
    public void Mint_keeps_handle_characters_and_is_its_own_fixed_point()
    {
        // The cases show letters lowered, other characters each turned into one hyphen, dots and
        // hyphens trimmed from both ends, and a name left empty becoming agent.
        foreach (var (name, handle) in new[] { ("Code Reviewer!", "code-reviewer"), ("a-!b_c.d", "a--b_c.d"), (" ..Ünï ", "n"), ("..", "agent") })
        {
            Assert.Equal(handle, AgentProfileHandle.Mint(name));
            // Minting a handle again gives the same handle back, so a stored handle stays stable.
            Assert.Equal(handle, AgentProfileHandle.Mint(handle));
        }
    }

    [Fact]
    public void Starters_read_bullets_numbered_items_and_continuation_lines_and_write_back()
    {
        // An indented line continues the item above it, but a blank line ends the item, so "not
        // joined" is dropped. -5 degrees is not a bullet because no space follows the dash, and
        // CRLF line endings are handled.
        var markdown = "# Starters\n\n- Ask about\n  tests\r\n2. Second\n3) Third\n\n  not joined\n-5 degrees\n* Last\n";

        Assert.Equal("""["Ask about tests","Second","Third","Last"]""", AgentStartersDocument.Read(markdown));
        // Write puts a heading and one bullet per starter, turning a newline inside a starter into
        // a space.
        Assert.Equal("# Starters\n\n- two lines\n- é\n", AgentStartersDocument.Write("""["two\nlines","é"]"""));
        Assert.Equal("""["two lines","é"]""", AgentStartersDocument.Read(AgentStartersDocument.Write("""["two\nlines","é"]""")));
        // Empty input writes a list with no items, which reads back as [].
        Assert.Equal("[]", AgentStartersDocument.Read(AgentStartersDocument.Write("")));
    }

    [Fact]
    public void FrontMatter_quotes_what_would_not_read_back_and_keeps_an_empty_map()
    {
        // Values that are empty, padded, quoted, start with a hash, span lines, hold a backslash
        // or hold a colon must all come back equal.
        string[] values = ["", " padded ", "\"quoted\"", "'single'", "#hash", "two\nlines", @"back\slash", "plain: colon"];
        var text = new StringBuilder("---\n");
        for (var i = 0; i < values.Length; i++)
            FrontMatterWriter.AppendValue(text, "k" + i, values[i]);
        // A map key with no entries reads back as an empty value, not as a map.
        FrontMatterWriter.AppendMapKey(text, "denied");
        text.Append("tools:\n  read: yes\n---\nbody");

        var (frontMatter, markdown) = FrontMatterReader.Parse(text.ToString());

        Assert.Equal(values, values.Select((_, i) => frontMatter.Values["k" + i]));
        Assert.Equal("", frontMatter.Values["denied"]);
        Assert.Equal("yes", frontMatter.Maps["tools"]["read"]);
        // Inside single quotes, a doubled quote reads as one.
        Assert.Equal("it's", FrontMatterReader.Parse("---\nk: 'it''s'\n---\n").FrontMatter.Values["k"]);
        Assert.Equal("body", markdown);
    }

    [Fact]
    public void FrontMatter_reports_a_malformed_line_with_its_number()
    {
        Assert.Equal("line 4: expected 'key: value' but found 'no colon'",
            Assert.Throws<MalformedProfileException>(() => FrontMatterReader.Parse("\n---\nname: x\nno colon\n---\n")).Message);
        // An indented entry with no map key above it is an error, as are an unclosed quote and a
        // missing closing fence.
        Assert.Contains("line 2: indented entry", Assert.Throws<MalformedProfileException>(() => FrontMatterReader.Parse("---\n  a: b\n---\n")).Message);
        Assert.Contains("line 2: unterminated", Assert.Throws<MalformedProfileException>(() => FrontMatterReader.Parse("---\na: \"b\n---\n")).Message);
        Assert.Contains("no closing", Assert.Throws<MalformedProfileException>(() => FrontMatterReader.Parse("---\na: b\n")).Message);
    }
}
