namespace TELTATRO.Agents.Drivers.Providers;

/// <summary>
/// Which id an alias is sent as: its pinned id until the service refuses that, then its known
/// latest id. Shared by providers, so it locks; with a path, what it learned outlives the run.
/// </summary>
public class ClaudeModelDirectory
{
    private readonly string? _rejectedIDsPath;
    private readonly HashSet<string> _rejected = new(StringComparer.OrdinalIgnoreCase);

    /// <param name="rejectedIDsPath">a file holding the rejected ids one a line, or null to keep them in memory</param>
    public ClaudeModelDirectory(string? rejectedIDsPath)
    {
        _rejectedIDsPath = rejectedIDsPath;
        if (rejectedIDsPath != null && File.Exists(rejectedIDsPath))
            _rejected.UnionWith(File.ReadAllLines(rejectedIDsPath).Select(l => l.Trim()).Where(l => l.Length > 0));
    }

    public string Resolve(string name)
    {
        var family = ClaudeModels.FamilyByAlias(name);
        if (family == null)
            return name;
        lock (_rejected)
            return _rejected.Contains(family.PinnedID) ? family.KnownLatest : family.PinnedID;
    }

    public void Reject(string id)
    {
        lock (_rejected)
        {
            if (_rejected.Add(id) && _rejectedIDsPath != null)
                File.AppendAllText(_rejectedIDsPath, id + "\n");
        }
    }
}
