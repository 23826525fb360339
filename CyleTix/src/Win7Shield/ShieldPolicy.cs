using System;
using System.Collections.Generic;
using System.Linq;

namespace CyleTix.Win7Shield;

/// <summary>
/// Which paths the shield scans (none under an excluded folder) and which it may remediate (none
/// under the Windows folder). Paths compare case-insensitively, on folder boundaries.
/// </summary>
public sealed class ShieldPolicy
{
    private readonly string _windowsFolder;
    private readonly string[] _excludedFolders;

    public ShieldPolicy(string windowsFolder, IEnumerable<string> excludedFolders)
    {
        _windowsFolder = windowsFolder ?? "";
        _excludedFolders = excludedFolders.ToArray();
    }

    public bool ShouldScan(string path) => !_excludedFolders.Any(folder => IsInOrUnder(path, folder));

    public bool MayRemediate(string path) => !IsInOrUnder(path, _windowsFolder);

    /// <summary>An empty folder contains nothing, so an unknown Windows folder marks no file.</summary>
    private static bool IsInOrUnder(string path, string folder)
    {
        if (string.IsNullOrEmpty(folder))
        {
            return false;
        }
        string trimmed = folder.TrimEnd('\\', '/');
        return path.StartsWith(trimmed, StringComparison.OrdinalIgnoreCase)
            && (path.Length == trimmed.Length || path[trimmed.Length] is '\\' or '/');
    }
}
