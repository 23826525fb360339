namespace CyleTix.Legacy;

/// <summary>What became of a file the vault was asked to quarantine and remove.</summary>
public enum VaultOutcome
{
    Quarantined,
    PendingRemoval,
    AlreadyRemoved,
    Skipped,
    Failed,
    CaptureFailed,
    /// <summary>Windows antivirus refused the read (HRESULT 0x800700E1).</summary>
    VirusInfected,
    WindowsAntivirusOwned = VirusInfected,
}
