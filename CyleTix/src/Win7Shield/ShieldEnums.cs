namespace CyleTix.Win7Shield;

/// <summary>What a ShieldEvent reports.</summary>
public enum ShieldEventKind
{
    Detection,
    ProcessBlocked,
    Unscanned,
    Monitoring,
    DriveArrived,
    DriveRemoved,
}

/// <summary>
/// What became of a detected file. The engine retries InUse after ending the processes that run
/// the file.
/// </summary>
public enum QuarantineOutcome
{
    Quarantined,
    PendingRemoval,
    AlreadyRemoved,
    InUse,
    Refused,
}
