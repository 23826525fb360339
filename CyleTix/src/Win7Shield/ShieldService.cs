/*
 * Hosts the shield as the Windows service. OnStart refuses any OS version other than 6.1 by
 * logging a warning and stopping with exit code 1. Otherwise it starts a ShieldHost with default
 * settings and no event callback. Stop and shutdown both dispose that host, and _host stays null
 * when the start was refused.
 */
using System;
using System.ServiceProcess;

namespace CyleTix.Win7Shield;

/// <summary>Windows service host for the shield.</summary>
internal sealed class ShieldService : ServiceBase
{
    private ShieldHost? _host;

    public ShieldService()
    {
        ServiceName = "CyleTixWin7Shield";
        CanStop = true;
        CanShutdown = true;
    }

    protected override void OnStart(string[] args)
    {
        var os = Environment.OSVersion.Version;
        if (os.Major != 6 || os.Minor != 1)
        {
            // Only Windows 7 (6.1) is supported; the service refuses to start elsewhere.
            EventLog.WriteEntry(
                "CyleTix Win7 Shield is only for Windows 7; it will not run on " + os + ".",
                System.Diagnostics.EventLogEntryType.Warning);
            ExitCode = 1;
            Stop();
            return;
        }

        _host = new ShieldHost(new ShieldSettings(), null);
        _host.Start();
    }

    protected override void OnStop() => _host?.Dispose();

    protected override void OnShutdown() => _host?.Dispose();
}
