/*
 * Runs the notification-area side of the app on the UI thread. The constructor builds the menu and
 * starts three WinForms timers: a daily licence re-check, drive polling and service-alert display.
 * It also queues a background job that finishes pending removals and re-checks the licence. While
 * the service is not running, FileSystemWatchers on user folders and newly arrived drives push
 * changed paths into a bounded queue. A single background thread drains that queue, scans each
 * file with periodically reloaded definitions and quarantines hits. Balloon tips are posted back
 * to the UI thread through a hidden control.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using CyleTix.Legacy.Ui;
using CyleTix.ModernUI.Engine;

namespace CyleTix.Legacy;

/// <summary>Notification-area icon: context menu, daily licence re-check, 5 s drive polling and real-time folder watching while the service is absent.</summary>
internal sealed partial class TrayContext : ApplicationContext
{
    private readonly NotifyIcon _icon = new() { Visible = true, Text = "CyleTix (Windows 7)" };
    private readonly Control _ui = new();
    private readonly List<FileSystemWatcher> _watchers = [];
    /// <summary>
    /// TryAdd has no timeout, so once 2000 paths are pending, new events are dropped rather than
    /// blocking the watcher callbacks.
    /// </summary>
    private readonly BlockingCollection<string> _queue = new(boundedCapacity: 2000);
    private readonly DriveArrivalTracker _tracker = new();
    private readonly System.Windows.Forms.Timer _driveTimer = new() { Interval = 5000 };
    private readonly System.Windows.Forms.Timer _alertTimer = new() { Interval = 5000 };
    /// <summary>
    /// 86,400,000 ms is 24 hours.
    /// </summary>
    private readonly System.Windows.Forms.Timer _licenceTimer = new() { Interval = 86_400_000 };
    private long _eventsRead = -1L;
    public TrayContext()
    {
        // Reading Handle creates the hidden window on this thread, which BeginInvoke needs when
        // the worker later marshals balloon tips here.
        _ = _ui.Handle;
        _icon.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
        _icon.ContextMenu = new ContextMenu(
        [
            new MenuItem("Open scan window", (_, _) => { System.Diagnostics.Process.Start(Application.ExecutablePath)?.Dispose(); }),
            new MenuItem("Quarantine", (_, _) => Program.Open("--quarantine")),
            new MenuItem("Licence", (_, _) => Program.Open("--licence")),
            new MenuItem("Exit", (_, _) => { _icon.Visible = false; ExitThread(); })
        ]);
        // Finish any pending deletions on a background thread; a vault failure never stops the tray from starting.
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try { new Win7Vault().ProcessPendingRemovals(); }
            catch (Exception ex) when (Win7Vault.IsVaultFailure(ex)) { System.Diagnostics.Trace.TraceWarning($"Pending removals skipped: {ex.GetType().Name}"); }
            // This runs in the same work item after the removal attempt, even when the vault step
            // was skipped.
            LicenseManager.Recheck();
        });
        // Daily background licence re-check.
        _licenceTimer.Tick += (_, _) => ThreadPool.QueueUserWorkItem(_ => LicenseManager.Recheck()); _licenceTimer.Start();
        // Watch the user's folders only while the service is absent.
        if (!ShieldStatus.ServiceRunning())
        {
            string profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            foreach (string folder in new[] { "Downloads", "Desktop", "Documents" }) Watch(Path.Combine(profile, folder));
        }
        new Thread(Worker) { IsBackground = true, Name = "CyleTix-Win7-RT" }.Start();
        // Poll for drive arrivals and removals.
        _driveTimer.Tick += (_, _) => CheckDrives(); _driveTimer.Start();
        // Show tray alerts for new service events.
        _alertTimer.Tick += (_, _) => ShowServiceAlerts(); _alertTimer.Start();
    }
    private void Watch(string root)
    {
        try
        {
            // A missing folder is skipped silently; only I/O, argument and access errors are
            // logged.
            if (!Directory.Exists(root)) return;
            var watcher = new FileSystemWatcher(root)
            { IncludeSubdirectories = true, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite };
            // Changed can fire several times for one write, so the same path may be queued and
            // scanned more than once.
            watcher.Created += (_, e) => _queue.TryAdd(e.FullPath);
            watcher.Changed += (_, e) => _queue.TryAdd(e.FullPath);
            watcher.Renamed += (_, e) => _queue.TryAdd(e.FullPath);
            watcher.EnableRaisingEvents = true;
            _watchers.Add(watcher);
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            System.Diagnostics.Trace.TraceWarning($"Cannot watch folder: {ex.GetType().Name}");
        }
    }
    private void CheckDrives()
    {
        var drives = new List<DriveSnapshot>();
        foreach (var info in DriveInfo.GetDrives())
        {
            // Drives that are not ready, such as empty card readers, are left out, so the tracker
            // treats them as absent.
            try { if (info.IsReady) drives.Add(new DriveSnapshot(info.RootDirectory.FullName, info.DriveType)); }
            catch (IOException) { /* drive vanished between enumeration and query */ }
        }
        // The system drive's root is passed so the tracker can tell it apart from other drives
        // (Mono has no system directory: its system root is "/").
        var (arrivals, departures) = _tracker.Update(drives, Path.GetPathRoot(Environment.SystemDirectory is "" ? "/" : Environment.SystemDirectory));

        // While the service is running, new drives are not watched here.
        bool serviceRunning = ShieldStatus.ServiceRunning();
        // ToArray snapshots the matches so removing from _watchers does not disturb the
        // enumeration.
        foreach (string root in departures)
            foreach (var owned in _watchers.Where(w => string.Equals(w.Path, root, StringComparison.OrdinalIgnoreCase)).ToArray())
            { owned.Dispose(); _watchers.Remove(owned); }
        foreach (string root in arrivals)
        {
            if (!serviceRunning) Watch(root);
            // The prompt appears only when the stored UsbAutoScan setting is on. Its wording
            // depends on whether the service is already checking the drive.
            if (CyleTix.Legacy.Ui.W7Store.Load().UsbAutoScan
                && MessageBox.Show(serviceRunning
                    ? $"{root} was connected and is being checked in the background. Open a full scan window for it now?"
                    : $"{root} was connected. Scan the whole drive for threats now?",
                    "New drive connected", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                Program.StartScan(root);
        }
    }
    private void Worker()
    {
        LegacyDefinitions? definitions = null;
        var loadedAt = DateTime.MinValue;
        // Blocks until a path is queued, then handles paths one at a time in arrival order.
        foreach (string path in _queue.GetConsumingEnumerable())
        {
            try
            {
                // Reload the definitions at least every 6 hours.
                if (definitions is null || DateTime.UtcNow - loadedAt > TimeSpan.FromHours(6))
                { definitions = LegacyDefinitions.LoadNewest(); loadedAt = DateTime.UtcNow; }
                // The short delay gives the writer time to finish. A file deleted or renamed away
                // in the meantime is skipped by the existence check.
                Thread.Sleep(500);
                if (!File.Exists(path)) continue;
                string? threat = definitions.Scan(path);
                if (threat is null) continue;
                string action = Program.QuarantineDetected(path, threat, source: "realtime");
                // NotifyIcon belongs to the UI thread, so the balloon is posted there; it asks for
                // a 15-second display.
                _ui.BeginInvoke(() => _icon.ShowBalloonTip(15000, "Threat found: " + threat, path + " (" + action + ")", ToolTipIcon.Warning));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                System.Diagnostics.Trace.TraceWarning($"Real-time scan skipped: {ex.GetType().Name}");
            }
        }
    }
}
