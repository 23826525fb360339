/*
 * Tests the real-time shield in its own assembly: ShieldHost run from console-style settings with
 * no definitions, ShieldPolicy's path rules, and ShieldEngine driven by fake scan, quarantine and
 * drive-list delegates. It also covers handing service vault records over to a user vault, and the
 * shield program's list and restore commands run through its entry point. Host and engine report
 * from their own threads, so events land in concurrent queues, and tests wait for them by polling
 * with WaitFor. ShieldProgramTests works in the default machine-wide vault folder and deletes its
 * record in finally.
 */
extern alias shield;
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using CyleTix.Legacy;
using shield::CyleTix.Win7Shield;
using Xunit;

public sealed class ShieldTests
{
    internal static string TempDir()
    {
        string dir = Path.Combine(Path.GetTempPath(), "cyletix-shield-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// Checks the condition every 100 ms and fails with "timed out" once the deadline passes; a
    /// condition that is already true returns at once.
    /// </summary>
    static void WaitFor(Func<bool> done, int seconds)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "timed out");
            Thread.Sleep(100);
        }
    }

    /// <summary>Settings as the console mode builds them; the definitions folder does not exist.</summary>
    static ShieldSettings ConsoleSettings(string dir)
    {
        var settings = new ShieldSettings
        {
            StateFolder = Path.Combine(dir, "state"), VaultFolder = Path.Combine(dir, "vault"),
            DefinitionsFolder = Path.Combine(dir, "no-definitions"), WatchProcesses = false,
            Roots = [Directory.CreateDirectory(Path.Combine(dir, "root")).FullName],
        };
        // Cleared so that no default exclusion can cover a root under the temp folder.
        settings.ExcludedFolders.Clear();
        return settings;
    }

    [Fact]
    public void HostReportsAWrittenFileUnscannedWhenNoDefinitionsLoad()
    {
        string dir = TempDir();
        ShieldSettings settings = ConsoleSettings(dir);
        string file = Path.Combine(settings.Roots[0], "new.exe");
        var events = new ConcurrentQueue<ShieldEvent>();
        using (var host = new ShieldHost(settings, events.Enqueue))
        {
            host.Start();
            File.WriteAllText(file, "not yet known");
            // With no definitions loaded, the written file is reported as Unscanned rather than as
            // clean or as a threat; the wait allows up to a minute.
            WaitFor(() => events.Any(e => e.Kind == ShieldEventKind.Unscanned && e.Path == file), 60);
        }
        Assert.DoesNotContain(events, e => e.Kind == ShieldEventKind.Detection);
        Assert.Contains("\"kind\":\"Unscanned\"", File.ReadAllText(Path.Combine(settings.StateFolder, "events.jsonl")));
        // The events also go to events.jsonl in the state folder, and status.json reports no
        // records held by the service.
        Assert.Equal("{\"heldByService\":0}", File.ReadAllText(Path.Combine(settings.StateFolder, "status.json")));
    }

    [Fact]
    public void PolicyExcludesFoldersAndLeavesWindowsFilesInPlace()
    {
        var policy = new ShieldPolicy(@"C:\Windows", [@"C:\ProgramData\CyleTix\"]);
        // Exclusion ignores case and covers the folder itself without its trailing separator. A
        // sibling folder that only shares the name as a prefix is still scanned.
        Assert.False(policy.ShouldScan(@"c:\programdata\cyletix\vault\a.blob"));
        Assert.False(policy.ShouldScan(@"C:\ProgramData\CyleTix"));
        Assert.True(policy.ShouldScan(@"C:\ProgramData\CyleTixOther\a.exe"));
        // Files under the Windows folder, matched the same way, may not be remediated; an empty
        // Windows path restricts nothing.
        Assert.False(policy.MayRemediate(@"c:\windows\system32\a.dll"));
        Assert.True(policy.MayRemediate(@"C:\Windows2\a.dll"));
        Assert.True(new ShieldPolicy("", []).MayRemediate(@"C:\Windows\a.dll"));
    }

    [Fact]
    public void EngineQuarantinesRetriesInUseReportsWindowsFilesAndSkipsUnchangedCleanFiles()
    {
        string root = TempDir();
        string windows = Directory.CreateDirectory(Path.Combine(root, "Windows")).FullName;
        string clean = Path.Combine(root, "clean.txt"), bad = Path.Combine(root, "bad.exe"), system = Path.Combine(windows, "bad.dll");
        foreach (string path in new[] { clean, bad, system })
        {
            File.WriteAllText(path, path);
        }
        // Flipping present makes the fake drive list gain and lose the root, which the engine sees
        // on its 100 ms drive poll.
        bool present = false;
        int ended = 0;
        var scans = new ConcurrentQueue<string>();
        var quarantines = new ConcurrentQueue<string>();
        var events = new ConcurrentQueue<ShieldEvent>();
        // In these fakes, only clean.txt scans clean, the first quarantine call finds the file in
        // use and later calls succeed, and the policy treats the Windows folder under the temp
        // root as the system folder.
        using var engine = new ShieldEngine(new ShieldOptions
        {
            ListRoots = () => present ? [root] : [],
            Scan = path => { scans.Enqueue(path); return path == clean ? null : "Test-Threat"; },
            ScannerVersion = () => "1",
            // The first quarantine finds the file in use.
            Quarantine = (path, _) => { quarantines.Enqueue(path); return quarantines.Count == 1 ? QuarantineOutcome.InUse : QuarantineOutcome.Quarantined; },
            TerminateByImage = _ => Interlocked.Increment(ref ended),
            Report = events.Enqueue,
            Policy = new ShieldPolicy(windows, []),
            RetryMs = 100, DrivePollMs = 100,
        });
        engine.Start();
        // The root arrives, goes and arrives again: each arrival sweeps it.
        present = true;
        WaitFor(() => events.Count(e => e.Action == "SweepFinished") == 1, 30);
        present = false;
        WaitFor(() => events.Any(e => e.Kind == ShieldEventKind.DriveRemoved), 30);
        present = true;
        WaitFor(() => events.Count(e => e.Action == "SweepFinished") == 2, 30);

        // Across both sweeps, the unchanged clean file is scanned only once. bad.exe is
        // quarantined three times: the in-use attempt, its retry, and the second sweep. The one
        // termination matches the one in-use outcome. The file under the Windows folder is only
        // reported, once per sweep.
        Assert.Single(scans, clean);
        Assert.Equal(1, ended);
        Assert.Equal(new[] { bad, bad, bad }, quarantines);
        Assert.Equal(new[] { "Quarantined", "Quarantined" }, events.Where(e => e.Path == bad).Select(e => e.Action));
        Assert.Equal(new[] { "Reported", "Reported" }, events.Where(e => e.Path == system).Select(e => e.Action));
    }

    [Fact]
    public void HandoverMovesARecordIntoTheUserVaultOnce()
    {
        string dir = TempDir();
        ShieldSettings settings = ConsoleSettings(dir);
        // The user vault lives under this root, and a 100 ms hand-over interval lets several
        // cycles run during the wait.
        settings.UserVaultRoot = Path.Combine(dir, "user");
        settings.HandoverMs = 100;
        // The record goes into the machine-scoped service vault before the host starts, as if the
        // service had captured it.
        VaultRecord record = new Win7Vault(settings.VaultFolder, DataProtectionScope.LocalMachine, false)
            .AddCaptured(Encoding.ASCII.GetBytes("payload"), Path.Combine(dir, "a.exe"), "Test-Threat", "SIGNATURE", "test", null, null);
        var events = new ConcurrentQueue<ShieldEvent>();
        using (var host = new ShieldHost(settings, events.Enqueue))
        {
            host.Start();
            WaitFor(() => events.Any(e => e.Action == "HandedOver"), 30);
            // More hand-over cycles run during this pause, so the single HandedOver event shows
            // the record moves only once.
            Thread.Sleep(500);
        }
        VaultRecord moved = Assert.Single(new Win7Vault(LegacyPaths.VaultDirUnder(settings.UserVaultRoot)).List());
        // The moved record keeps its id and quarantine time, and the service vault is left empty.
        Assert.Equal((record.Id, record.QuarantinedUtc), (moved.Id, moved.QuarantinedUtc));
        Assert.Empty(new Win7Vault(settings.VaultFolder, DataProtectionScope.LocalMachine, false).List());
        Assert.Single(events, e => e.Action == "HandedOver");
        Assert.Equal("{\"heldByService\":0}", File.ReadAllText(Path.Combine(settings.StateFolder, "status.json")));
    }
}

/// <summary>Program's commands use the machine-wide shield vault and the process's console.</summary>
[Collection("env")]
public sealed class ShieldProgramTests
{
    /// <summary>
    /// Sends stdout and stderr to one writer and invokes the shield assembly's Main with args as
    /// its single argument. The finally block restores both streams even when Main throws.
    /// </summary>
    static (int Code, string Output) Run(params string[] args)
    {
        var output = new StringWriter();
        TextWriter stdout = Console.Out, stderr = Console.Error;
        Console.SetOut(output);
        Console.SetError(output);
        try
        {
            return ((int)typeof(ShieldHost).Assembly.EntryPoint.Invoke(null, [args]), output.ToString());
        }
        finally
        {
            Console.SetOut(stdout);
            Console.SetError(stderr);
        }
    }

    [Fact]
    public void ListRestoreAndUsageErrors()
    {
        string original = Path.Combine(ShieldTests.TempDir(), "restored.txt");
        var vault = new Win7Vault(new ShieldSettings().VaultFolder, DataProtectionScope.LocalMachine, false);
        VaultRecord record = vault.AddCaptured(Encoding.ASCII.GetBytes("payload"), original, "Test-Threat", "SIGNATURE", "test", null, null);
        try
        {
            (int code, string output) = Run("--list");
            Assert.Equal(0, code);
            Assert.Contains(record.Id + "  ", output);

            (code, output) = Run("--restore", record.Id);
            Assert.Equal((0, "payload"), (code, File.ReadAllText(original)));
            Assert.Contains("Restored.", output);

            (code, output) = Run("--restore", "nosuchid");
            // An unknown id fails with a non-zero code and no success message; --restore without
            // an id returns 2.
            Assert.NotEqual(0, code);
            Assert.DoesNotContain("Restored.", output);

            Assert.Equal(2, Run("--restore").Code);
        }
        finally
        {
            vault.Delete(record.Id);
        }
    }
}
