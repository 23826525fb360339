/*
 * Checks the shell-integration helpers: parsing the scan-target argument, a tracker that compares
 * drive lists between polls, the registry verb for the computer node, and the reader that turns
 * new lines of the shield's event file into tray alerts. The registry test writes under the
 * current user's hive and deletes its key in finally. The alert test works in its own temporary
 * folder.
 */
using System;
using System.IO;
using CyleTix.Legacy;
using CyleTix.ModernUI.Engine;
using Microsoft.Win32;
using Xunit;

namespace CyleTix.Tests;

public class ExplorerTrayTests
{
    [Fact]
    public void ParseReadsEachScanTargetForm()
    {
        // The value after --scan-target comes back as given, spaces included, except that a bare
        // drive letter gains a trailing backslash. A missing flag, a flag with no value, or a
        // different flag gives null.
        Assert.Equal("/data/in box", ExplorerScanRequest.Parse(["--scan-target", "/data/in box"]));
        Assert.Equal("::computer", ExplorerScanRequest.Parse(["--scan-target", "::computer"]));
        Assert.Equal("E:\\", ExplorerScanRequest.Parse(["--scan-target", "E:"]));
        Assert.Null(ExplorerScanRequest.Parse([]));
        Assert.Null(ExplorerScanRequest.Parse(["--scan-target"]));
        Assert.Null(ExplorerScanRequest.Parse(["--tray"]));
    }

    [Fact]
    public void TrackerLearnsFirstThenReportsArrivalsAndDepartures()
    {
        var tracker = new DriveArrivalTracker();
        var c = new DriveSnapshot("C:\\", DriveType.Fixed);
        var e = new DriveSnapshot("E:\\", DriveType.Removable);
        // The first update only learns which drives are present, so nothing already plugged in is
        // reported.
        var first = tracker.Update([c, e], "C:\\");
        Assert.Empty(first.Arrivals);
        Assert.Empty(first.Departures);
        var gone = tracker.Update([c], "C:\\");
        Assert.Equal(["E:\\"], gone.Departures);
        Assert.Empty(gone.Arrivals);
        // E was recorded as gone, so its return counts as an arrival, reported with the root
        // string from the new snapshot.
        var back = tracker.Update([c, new DriveSnapshot("e:\\", DriveType.Removable)], "C:\\");
        Assert.Equal(["e:\\"], back.Arrivals);
        // A system drive that shows up late (as after a re-mount) is never offered for a scan.
        var system = new DriveArrivalTracker();
        system.Update([e], "C:\\");
        Assert.Empty(system.Update([c, e], "C:\\").Arrivals);
    }

    [Fact]
    public void ThisPcVerbRunsTheGivenExecutableOnTheComputer()
    {
        try
        {
            ExplorerContextMenu.EnsureThisPcVerb("/opt/a/CyleTix.exe");
            // The second call replaces the first command. The default value of the command subkey,
            // read with a null name, names the latest executable in quotes, followed by the
            // computer target.
            ExplorerContextMenu.EnsureThisPcVerb("/opt/b/CyleTix.exe");
            using var command = Registry.CurrentUser.OpenSubKey(ExplorerContextMenu.ThisPcVerbKey + "\\command");
            Assert.Equal("\"/opt/b/CyleTix.exe\" --scan-target ::computer", command.GetValue(null));
        }
        finally { Registry.CurrentUser.DeleteSubKeyTree(ExplorerContextMenu.ThisPcVerbKey, false); }
    }

    [Fact]
    public void AlertsSkipWhatWasThereAndShowEachNewDetection()
    {
        string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string file = Path.Combine(folder, TrayContext.EventFileName);
        static string Line(string kind, string threat) =>
            "{\"utc\":\"2026-01-01T00:00:00.0000000Z\",\"kind\":\"" + kind + "\",\"path\":\"C:\\\\x.exe\",\"threat\":\"" + threat + "\",\"action\":\"Quarantined\",\"detail\":\"\"}\n";
        try
        {
            // -1 marks a reader that has seen nothing. After the first call over one existing line
            // it holds 1, and that line produces no alert.
            long read = -1;
            File.WriteAllText(file, Line("Detection", "Old"));
            Assert.Empty(TrayContext.NewServiceAlerts(file, ref read));
            Assert.Equal(1, read);
            // Detection and ProcessBlocked lines become alerts whose body is the path and the
            // action. The Monitoring line and the unparsable line are skipped without stopping the
            // read, so the line after them is still reported.
            File.AppendAllText(file, Line("Detection", "EICAR") + Line("Monitoring", "") + "not json\n" + Line("ProcessBlocked", "Bad"));
            var alerts = TrayContext.NewServiceAlerts(file, ref read);
            Assert.Equal([("Threat found: EICAR", "C:\\x.exe (Quarantined)"), ("Process blocked: Bad", "C:\\x.exe (Quarantined)")], alerts);
            Assert.Empty(TrayContext.NewServiceAlerts(file, ref read));
            // A file the shield writes only after the tray started holds nothing old.
            long fresh = -1;
            File.Delete(file);
            // With the file absent, the first call returns nothing, and a line appended afterwards
            // is reported.
            Assert.Empty(TrayContext.NewServiceAlerts(file, ref fresh));
            File.AppendAllText(file, Line("Detection", "New"));
            Assert.Single(TrayContext.NewServiceAlerts(file, ref fresh));
        }
        finally { Directory.Delete(folder, true); }
    }
}
