/*
 * Starts the Windows 7 build in one of several modes chosen from the command line. The self-test,
 * update and scheduled-scan modes run without a window and return an exit code. The screenshot and
 * tray modes, and the normal window, come after visual styles are set up. Scheduled scans move
 * detections into the vault through QuarantineDetected, which honours files the user restored. The
 * tray runs as a single instance per session, guarded by a named mutex. AppForm is a tabbed window
 * that passes the quarantine panel's Reload to the scan panel and reloads tabs when they are
 * selected.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using CyleTix.Legacy.Ui;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Legacy
{
    /// <summary>Entry point of the Windows 7 build. It handles the
    /// command-line modes, the tray process and the main window.</summary>
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // With two arguments the self-test only loads definitions and reports verdict NONE. A
            // third argument names a file to scan.
            if (args.Length == 2 && args[0] == "--selftest-scan")
                return SelfTestScan(args[1], null);
            if (args.Length == 3 && args[0] == "--selftest-scan")
                return SelfTestScan(args[1], args[2]);
            // These modes return before the TLS call below. The --update path still gets TLS 1.2,
            // because LegacyUpdater.Update sets it itself.
            if (args.Length == 1 && args[0] == "--update") return RunUpdate();
            if (args.Length == 2 && args[0] == "--scheduled-scan") return RunScheduledScan(args[1]);
            // HTTPS is forced to TLS 1.2 before anything goes online.
            LegacyHttp.ForceTls12();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Headless UI render of the shell's pages.
            if (args.Length == 2 && args[0] == "--screenshot")
                return ShellForm.RenderScreenshots(args[1]);
            if (args.Length == 1 && args[0] == "--tray")
                return RunTray();
            // The Explorer verb on This PC asks for "::computer": every fixed
            // drive is scanned then.
            var requested = ExplorerScanRequest.Parse(args);
            // The Computer request expands to every ready fixed drive. No request gives an empty
            // list, and anything else is a single path.
            var targets = requested == ExplorerScanRequest.Computer ? FixedDrives()
                : requested == null ? new List<string>() : new List<string> { requested };
            // The page index chosen here is passed to ShellForm. For example, "--licence" gives 6,
            // a scan target gives 1, and no arguments give 0.
            var page = args.Length == 1 && args[0] == QuarantineArgument ? 4
                : args.Length == 1 && args[0] == LicenceArgument ? 6
                : targets.Count > 0 ? 1 : 0;
            Application.Run(new ShellForm(targets, page));
            return 0;
        }

        public const string QuarantineArgument = "--quarantine";
        public const string LicenceArgument = "--licence";

        static int SelfTestScan(string folder, string path)
        {
            try
            {
                var defs = LegacyDefinitions.Load(folder);
                // The ?? operator binds tighter than ?:, so a null result from Scan prints CLEAN
                // only when a path was given. A typical line is "verdict=CLEAN ageDays=… records=…
                // version=…".
                Console.WriteLine("verdict=" + (path == null ? "NONE" : defs.Scan(path) ?? "CLEAN")
                    + " ageDays=" + defs.AgeDays(DateTimeOffset.UtcNow)
                    + " records=" + defs.RecordCount + " version=" + defs.Version);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine("FAILED " + ex.GetType().Name + ": " + ex.Message);
                // Any failure, including a set that does not load, gives exit code 2 and one
                // FAILED line on stdout.
                return 2;
            }
        }

        /// <summary>
        /// Returns LegacyUpdater's exit codes: 0 for success, 1 for other failures, and 10 to 13
        /// for the specific failures.
        /// </summary>
        static int RunUpdate() => LegacyUpdater.Run(LegacyDefinitions.UpdateFolder);

        /// <summary>The scheduled-scan target. It runs a quick or a full scan
        /// with the legacy engine and quarantines whatever it finds. Then it
        /// appends the result to the scan log.</summary>
        static int RunScheduledScan(string type)
        {
            try
            {
                var defs = LegacyDefinitions.LoadNewest();
                var settings = W7Store.Load();
                // The type is compared without regard to case. Any value other than "full" runs a
                // quick scan.
                var full = string.Equals(type, "full", StringComparison.OrdinalIgnoreCase);
                IEnumerable<string> roots;
                if (full) roots = FixedDrives();
                else
                {
                    var profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                    roots = new List<string>();
                    foreach (var name in new[] { "Downloads", "Desktop" })
                        if (Directory.Exists(Path.Combine(profile, name))) ((List<string>)roots).Add(Path.Combine(profile, name));
                    // A quick scan covers the profile's Downloads and Desktop folders, when they
                    // exist, plus the temp folder. A failure to get the temp path is ignored, so
                    // the scan goes on without it.
                    try { ((List<string>)roots).Add(Path.GetTempPath()); } catch { }
                }
                long files = 0, threats = 0, unreadable = 0;
                var detections = new List<string>();
                // The unreadable count rises in two ways: through the callback for enumeration
                // failures, and through the catch below for files that cannot be scanned.
                foreach (var file in LegacyFiles.Enumerate(roots, () => unreadable++))
                {
                    // Excluded files are skipped before scanning, so they do not count in files.
                    if (settings.Exclusions.Count > 0 && W7Store.IsExcluded(file, settings.Exclusions)) continue;
                    try
                    {
                        var threat = defs.Scan(file);
                        files++;
                        if (threat != null)
                        {
                            threats++;
                            detections.Add(threat + "  " + file);
                            // The quarantine outcome text is discarded here. The detection is
                            // logged whether or not the move succeeded.
                            QuarantineDetected(file, threat, "scheduled");
                        }
                    }
                    catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { unreadable++; }
                }
                // One log entry is written at the end. An exception outside the per-file catch
                // returns 2 and writes no entry.
                W7Store.AppendScan(new ScanLogEntry
                {
                    WhenUtc = DateTime.UtcNow.ToString("o"), Type = full ? "full scan (scheduled)" : "quick scan (scheduled)",
                    Files = files, Threats = threats, Unreadable = unreadable, Detections = detections,
                });
                return 0;
            }
            catch { return 2; }
        }

        static List<string> FixedDrives() => DriveInfo.GetDrives()
            // IsReady throws for an unready removable drive (the ejected-CD
            // case) — it must not take the whole enumeration down with it.
            .Where(d => { try { return d.IsReady && d.DriveType == DriveType.Fixed; } catch (IOException) { return false; } })
            .Select(d => d.RootDirectory.FullName).ToList();

        /// <summary>
        /// The trailing backslash is trimmed because "D:\" followed by the closing quote would read
        /// as an escaped quote on the command line. The returned Process, which may be null, is
        /// disposed at once.
        /// </summary>
        internal static void StartScan(string root) => Process.Start(Application.ExecutablePath,
            "--scan-target \"" + root.TrimEnd('\\') + "\"")?.Dispose();

        internal static void Open(string argument) => Process.Start(Application.ExecutablePath, argument)?.Dispose();

        /// <summary>Moves a detected file into the encrypted vault and returns
        /// the outcome as text.</summary>
        internal static string QuarantineDetected(string path, string threat, string source)
        {
            // Files under the Windows folder are reported but never moved.
            var windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\') + "\\";
            // A backslash is appended to the Windows path so that a sibling such as
            // "C:\WindowsApps" does not match "C:\Windows".
            if (Path.GetFullPath(path).StartsWith(windows, StringComparison.OrdinalIgnoreCase))
                return "Reported: Windows file, not moved";
            try
            {
                var vault = new Win7Vault(null, DataProtectionScope.CurrentUser, true, false);
                // A file the user restored stays where it is.
                if (vault.WasRestored(path, HashOf(path))) return "Left in place: you restored this file";
                var result = vault.QuarantineAndRemove(path, threat, "SIGNATURE", source);
                return result.Outcome == VaultOutcome.Quarantined ? "Quarantined"
                    : result.Outcome == VaultOutcome.PendingRemoval ? "Quarantined; removal finishes at next start"
                    : result.Outcome == VaultOutcome.AlreadyRemoved ? "Already removed"
                    : result.Outcome == VaultOutcome.WindowsAntivirusOwned ? "Blocked by Windows antivirus"
                    : "Could not quarantine: " + result.Reason;
            }
            catch (Exception ex) when (Win7Vault.IsVaultFailure(ex))
            {
                // Only exceptions that IsVaultFailure accepts become a message. Any other
                // exception propagates to the caller.
                return "Could not quarantine: " + ex.GetType().Name;
            }
        }

        static string HashOf(string path)
        {
            // The sharing flags let the file be read while another process holds it open for
            // writing or deletion. The whole file is buffered in memory before it is hashed.
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            using (var mem = new MemoryStream())
            {
                stream.CopyTo(mem);
                return Win7Vault.Sha256Hex(mem.ToArray());
            }
        }

        /// <summary>The background tray process. Only one instance runs per
        /// session. It registers the This PC verb and then runs the tray.</summary>
        static int RunTray()
        {
            bool first;
            // The Local\ prefix scopes the mutex to the current session. The using block holds it
            // until the tray's message loop ends.
            using (var single = new Mutex(true, "Local\\CyleTix.Win7.Tray", out first))
            {
                if (!first) return 0;   // already running
                // The This PC verb is registered for the running executable on
                // every launch.
                try { ExplorerContextMenu.EnsureThisPcVerb(Application.ExecutablePath); }
                catch (Exception ex) when (ex is UnauthorizedAccessException || ex is System.Security.SecurityException || ex is IOException)
                {
                    Trace.TraceWarning("This PC menu not registered: " + ex.GetType().Name);
                }
                Application.Run(new TrayContext());
                return 0;
            }
        }
    }

    /// <summary>Tabbed window with three tabs: Scan, Quarantine and Licence.</summary>
    sealed class AppForm : Form
    {
        /// <summary>
        /// These indices match the order in which the tabs are added below.
        /// </summary>
        public const int ScanPage = 0, QuarantinePage = 1, LicencePage = 2;

        public AppForm(List<string> roots, int page)
        {
            Text = "CyleTix (Windows 7)";
            Width = 820;
            Height = 540;
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            var tabs = new TabControl { Dock = DockStyle.Fill };
            var quarantine = new QuarantinePanel { Dock = DockStyle.Fill };
            // The scan panel receives quarantine.Reload, so the quarantine panel has to be created
            // first.
            var scan = new ScanPanel(roots, quarantine.Reload) { Dock = DockStyle.Fill };
            var licence = new LicencePanel { Dock = DockStyle.Fill };
            foreach (var (name, control) in new[] { ("Scan", (Control)scan), ("Quarantine", quarantine), ("Licence", licence) })
            {
                var tab = new TabPage(name);
                tab.Controls.Add(control);
                tabs.TabPages.Add(tab);
            }
            // The start page is selected before the handler is attached, so the initial selection
            // does not trigger a Reload through it.
            tabs.SelectedIndex = page;
            tabs.SelectedIndexChanged += delegate
            {
                if (tabs.SelectedIndex == QuarantinePage) quarantine.Reload();
                if (tabs.SelectedIndex == LicencePage) licence.Reload();
            };
            Controls.Add(tabs);
            FormClosing += delegate { scan.Closing(); };
        }
    }
}
