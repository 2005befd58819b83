namespace Agent.Core.DossierScan;

/// <summary>
/// Where the scan looks for anything, so the walk is checked against the types
/// it found rather than against a shared disk. Production goes through
/// FileSystem, the tests through their own.
/// </summary>
public interface IScanFileSystem
{
    /// <summary>The entries in a folder, empty for one that cannot be read.</summary>
    IEnumerable<ScanEntry> Children(string path);
}
