namespace CyleTix.Legacy;

/// <summary>
/// The server's answer for a licence key. Valid and Licensed are Active, TrialLicensed is
/// Trial and SeatLimit is DeviceLimit: callers name one state under two names.
/// </summary>
public enum LicenseStatus
{
    NotActivated,
    Active,
    Trial,
    Expired,
    ServerError,
    Invalid,
    Blocked,
    DeviceLimit,
    ProductNotAllowed,
    Valid = Active,
    Licensed = Active,
    TrialLicensed = Trial,
    SeatLimit = DeviceLimit,
}

/// <summary>The licence state the program shows; Licensed is Active.</summary>
public enum LicenseState
{
    Trial,
    Active,
    Expired,
    Licensed = Active,
}

public enum LicenseVerification
{
    NotActivated,
    ServerVerified,
    OfflineGrace,
    RecheckRequired,
    SeatLimit,
    CacheInvalid,
}

public enum CacheLoadState
{
    Absent,
    Ok,
    Legacy,
    Tampered,
    WrongDevice,
    Corrupt,
}

public enum TrialStatus
{
    Active,
    Expired,
    ReverifyRequired,
}
