using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CyleTix.ModernUI.Engine;

/// <summary>One ready drive as seen by a poll.</summary>
internal sealed record DriveSnapshot(string Root, DriveType Type);

/// <summary>Tells which drive roots appeared and vanished between two polls.</summary>
internal sealed class DriveArrivalTracker
{
    private HashSet<string>? _known;

    /// <summary>The first call only learns the drives present at start; later calls return the roots
    /// that appeared and vanished since the last call. The system drive is never an arrival.</summary>
    public (IReadOnlyList<string> Arrivals, IReadOnlyList<string> Departures) Update(IEnumerable<DriveSnapshot> drives, string? systemRoot)
    {
        var now = new HashSet<string>(drives.Select(d => d.Root), StringComparer.OrdinalIgnoreCase);
        var previous = _known;
        _known = now;
        if (previous is null) return ([], []);
        var arrivals = now.Where(r => !previous.Contains(r) && !string.Equals(r, systemRoot, StringComparison.OrdinalIgnoreCase)).ToList();
        var departures = previous.Where(r => !now.Contains(r)).ToList();
        return (arrivals, departures);
    }
}
