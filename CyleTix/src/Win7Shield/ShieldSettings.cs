using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CyleTix.Legacy;

namespace CyleTix.Win7Shield;

/// <summary>
/// Where the shield keeps its state and vault, what it watches and what it hands over. The
/// defaults are the service's; the console mode overrides them from its options.
/// </summary>
public sealed class ShieldSettings
{
    private IReadOnlyList<string>? _roots;

    /// <summary>The shield's own vault, beside its state folder.</summary>
    public string VaultFolder { get; set; } =
        LegacyPaths.VaultDirUnder(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData));

    /// <summary>Where status.json and the event file are written: the folder ShieldStatus reads.</summary>
    public string StateFolder { get; set; } = ShieldStatus.Folder;

    /// <summary>A definitions folder to load; <c>null</c> loads the newest installed set.</summary>
    public string? DefinitionsFolder { get; set; }

    /// <summary>The local application data folder whose vault receives handed-over records.</summary>
    public string? UserVaultRoot { get; set; }

    /// <summary>How often records are handed over to the user's vault; 0 hands nothing over.</summary>
    public int HandoverMs { get; set; }

    /// <summary>The product's own data folders, which are never scanned.</summary>
    public List<string> ExcludedFolders { get; set; } =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "CyleTix"),
        LegacyPaths.DataDir,
    ];

    /// <summary>
    /// The watched roots. Unless set, the ready fixed and removable drives, read again on each get.
    /// </summary>
    public IReadOnlyList<string> Roots
    {
        get => _roots ?? ReadyDrives();
        set => _roots = value;
    }

    public bool WatchProcesses { get; set; } = true;

    private static IReadOnlyList<string> ReadyDrives() => DriveInfo.GetDrives()
        // IsReady throws for a drive that vanishes while it is queried.
        .Where(d => { try { return d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable); } catch (IOException) { return false; } })
        .Select(d => d.RootDirectory.FullName)
        .ToList();
}
