namespace Agent.Core.DossierScan;

/// <summary>Eén rij in een map: naam, volledig pad, of het een map is, en of de wandeling
/// hem moet overslaan. De vier dingen die de wandeling aan een echte schijf afleest.</summary>
public sealed record ScanEntry(string Name, string FullPath, bool IsDirectory, bool Skip);

/// <summary>Leest de inhoud van een map van schijf. Deze klasse doet alleen dat; wat ermee
/// gebeurt, bepaalt de wandeling. Zo test de wandeling met een map in het geheugen.</summary>
public sealed class RealFileSystem : IScanFileSystem
{
    public IEnumerable<ScanEntry> Children(string path)
    {
        // The list is materialized inside the try so that errors raised during enumeration are
        // caught here too, not later by the caller.
        IEnumerable<FileSystemInfo> items;
        try
        {
            items = new DirectoryInfo(path).EnumerateFileSystemInfos("*",
                new EnumerationOptions
                {
                    IgnoreInaccessible = true,
                    RecurseSubdirectories = false,
                    AttributesToSkip = FileAttributes.None,    // niets overslaan: de keuze valt hieronder
                    ReturnSpecialDirectories = false,          // "." en "..", daar kom je nooit terecht
                }).ToList();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException or ArgumentException)
        {
            // Een map waar we niet bij kunnen is geen reden om stil te vallen.
            return [];
        }

        // The projection is lazy; attributes are read again when the caller iterates, but no
        // further I/O call is made per entry.
        return items.Select(i =>
        {
            // Géén extra aanroep: de attributen zitten al bij de opsomming.
            var attrs = i.Attributes;
            // Een reparse point wordt overgeslagen, behalve een wolk-element (OneDrive):
            // dat is een gewoon bestand of gewone map die alleen niet lokaal staat.
            // Systeembestanden en verborgen bestanden worden altijd overgeslagen. Met de
            // hand, want FileSystemInfo heeft geen IsCloudFile.
            var skip = attrs.HasFlag(FileAttributes.ReparsePoint) && !IsCloudPlaceholder(attrs)
                    || attrs.HasFlag(FileAttributes.System)
                    || attrs.HasFlag(FileAttributes.Hidden);
            // Skipped entries are still returned with Skip set, so the walk decides what to ignore
            // and tests can feed the same flags.
            return new ScanEntry(i.Name, i.FullName, attrs.HasFlag(FileAttributes.Directory), skip);
        });
    }

    // Kenmerken van een wolk-element. De laatste drie vlaggen heeft FileAttributes niet
    // bij naam.
    private static bool IsCloudPlaceholder(FileAttributes attributes)
        => attributes.HasFlag(FileAttributes.Offline)
        || (attributes & (FileAttributes)0x00400000) != 0   // RECALL_ON_DATA_ACCESS
        || (attributes & (FileAttributes)0x00040000) != 0   // RECALL_ON_OPEN
        || (attributes & (FileAttributes)0x00080000) != 0;  // PINNED
}
