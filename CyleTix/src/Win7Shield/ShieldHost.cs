using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading;
using System.Web.Script.Serialization;
using CyleTix.Legacy;

namespace CyleTix.Win7Shield;

/// <summary>
/// Joins the shield's parts: the engine with its definitions, vault and policy, the process-start
/// monitor, the event file and status.json the tray reads, and the handover of quarantined records
/// to the user's vault.
/// </summary>
public sealed class ShieldHost : IDisposable
{
    private readonly ShieldSettings _settings;
    private readonly Action<ShieldEvent>? _onEvent;
    private readonly Win7Vault _vault;
    private readonly ShieldEngine _engine;
    private readonly object _fileGate = new();
    private readonly object _definitionsGate = new();
    private LegacyDefinitions? _definitions;
    private DateTime _definitionsLoadedUtc;
    private ProcessStartMonitor? _monitor;
    private Timer? _handover;

    public ShieldHost(ShieldSettings settings, Action<ShieldEvent>? onEvent)
    {
        _settings = settings;
        _onEvent = onEvent;
        Directory.CreateDirectory(settings.StateFolder);
        // Machine-wide key scope and no per-user ACL, so the service and an administrator's
        // console read the same vault.
        _vault = new Win7Vault(settings.VaultFolder, DataProtectionScope.LocalMachine, applyUserAcl: false);
        _engine = new ShieldEngine(new ShieldOptions
        {
            ListRoots = () => settings.Roots,
            Scan = path => Definitions().Scan(path),
            ScannerVersion = () => Definitions().Version,
            Quarantine = Quarantine,
            Terminate = ProcessStartMonitor.Terminate,
            TerminateByImage = ProcessStartMonitor.TerminateByImage,
            Report = Report,
            Policy = new ShieldPolicy(Environment.GetFolderPath(Environment.SpecialFolder.Windows), settings.ExcludedFolders),
        });
    }

    private string EventFile => Path.Combine(_settings.StateFolder, "events.jsonl");

    public void Start()
    {
        WriteStatus();
        _engine.Start();
        if (_settings.WatchProcesses)
        {
            _monitor = new ProcessStartMonitor(
                _engine.OnProcessStarted,
                problem => Report(new ShieldEvent(DateTime.UtcNow, ShieldEventKind.Monitoring, "", "", "ProcessMonitor", problem)));
            _monitor.Start();
        }
        if (_settings.UserVaultRoot is not null && _settings.HandoverMs > 0)
        {
            _handover = new Timer(_ => HandOver(), null, _settings.HandoverMs, Timeout.Infinite);
        }
    }

    /// <summary>
    /// The definitions, loaded on first use and again after 6 hours. A set that does not load
    /// leaves the file unscanned, never clean.
    /// </summary>
    private LegacyDefinitions Definitions()
    {
        lock (_definitionsGate)
        {
            if (_definitions is null || DateTime.UtcNow - _definitionsLoadedUtc > TimeSpan.FromHours(6))
            {
                try
                {
                    _definitions = _settings.DefinitionsFolder is null
                        ? LegacyDefinitions.LoadNewest()
                        : LegacyDefinitions.Load(_settings.DefinitionsFolder);
                    _definitionsLoadedUtc = DateTime.UtcNow;
                }
                catch (Exception error) when (
                    error is InvalidDataException or IOException or UnauthorizedAccessException or
                        CryptographicException or FormatException or ArgumentException)
                {
                    throw new ScannerUnavailableException("Definitions did not load: " + error.Message);
                }
            }
            return _definitions;
        }
    }

    private QuarantineOutcome Quarantine(string path, string threat)
    {
        VaultActionResult result = _vault.QuarantineAndRemove(path, threat, "SIGNATURE", "shield");
        return result.Outcome switch
        {
            VaultOutcome.Quarantined => QuarantineOutcome.Quarantined,
            VaultOutcome.PendingRemoval => QuarantineOutcome.PendingRemoval,
            VaultOutcome.AlreadyRemoved => QuarantineOutcome.AlreadyRemoved,
            // The bytes could not be read, most often because a running process holds the file.
            VaultOutcome.CaptureFailed => QuarantineOutcome.InUse,
            _ => QuarantineOutcome.Refused,
        };
    }

    /// <summary>
    /// Hands each quarantined record over to the user's vault under its own id and time, so a
    /// repeat never duplicates it, then deletes it here.
    /// </summary>
    private void HandOver()
    {
        try
        {
            var userVault = new Win7Vault(LegacyPaths.VaultDirUnder(_settings.UserVaultRoot));
            foreach (VaultRecord record in _vault.List().Where(r => r.RestoreStatus == "quarantined"))
            {
                userVault.AddCaptured(_vault.ReadStored(record.Id), record.OriginalPath, record.DetectionName,
                    record.Verdict, record.SourceScanId, record.Id, record.QuarantinedUtc);
                _vault.Delete(record.Id);
                Report(new ShieldEvent(DateTime.UtcNow, ShieldEventKind.Monitoring, record.OriginalPath,
                    record.DetectionName, "HandedOver", "moved to the user vault"));
            }
            WriteStatus();
        }
        catch (Exception error) when (Win7Vault.IsVaultFailure(error))
        {
            Report(new ShieldEvent(DateTime.UtcNow, ShieldEventKind.Monitoring, _settings.UserVaultRoot!, "",
                "HandoverFailed", error.GetType().Name));
        }
        finally
        {
            try
            {
                _handover?.Change(_settings.HandoverMs, Timeout.Infinite);
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>Hands the event on, and appends it to the event file the tray reads.</summary>
    private void Report(ShieldEvent e)
    {
        _onEvent?.Invoke(e);
        string line = new JavaScriptSerializer().Serialize(new Dictionary<string, object>
        {
            ["utc"] = e.Utc.ToString("o"), ["kind"] = e.Kind.ToString(), ["path"] = e.Path,
            ["threat"] = e.Threat, ["action"] = e.Action, ["detail"] = e.Detail,
        });
        lock (_fileGate)
        {
            File.AppendAllText(EventFile, line + "\n");
        }
        if (e.Kind == ShieldEventKind.Detection)
        {
            WriteStatus();
        }
    }

    /// <summary>status.json: how many records this vault holds that were not handed over.</summary>
    private void WriteStatus()
    {
        int held = _vault.List().Count(r => r.RestoreStatus == "quarantined");
        string json = new JavaScriptSerializer().Serialize(new Dictionary<string, object> { ["heldByService"] = held });
        lock (_fileGate)
        {
            File.WriteAllText(Path.Combine(_settings.StateFolder, "status.json"), json);
        }
    }

    public void Dispose()
    {
        _monitor?.Dispose();
        _handover?.Dispose();
        _engine.Dispose();
    }
}
