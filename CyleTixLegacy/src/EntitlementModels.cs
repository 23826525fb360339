/*
 * Records that carry a cached license entitlement and the results built on it. Two factories give
 * fixed entitlements for the not-activated and server-error cases.
 */
using System;

namespace CyleTix.Legacy;

public sealed record LicenseEntitlement(
    LicenseStatus Status, string KeyMasked, DateTime? ExpiryUtc,int LifetimeDays,
    int SeatsTotal, int SeatsUsed, DateTime ServerTimeUtc,
    bool UpdateAllowed, bool ScanAllowed, string RenewUrl, string SupportUrl, DateTime CachedAtUtc)
{
    /// <summary>
    /// Both feature flags are true, and both timestamps are the current UTC time.
    /// </summary>
    public static LicenseEntitlement NotActivated() =>
        new(LicenseStatus.NotActivated,"",null,0,0,0,DateTime.UtcNow,true,true,"https://vendor.example","https://vendor.example",DateTime.UtcNow);
    /// <summary>
    /// Keeps the masked key but clears both feature flags, so SubscriptionPolicy denies scan and
    /// update for this value.
    /// </summary>
    public static LicenseEntitlement ServerError(string keyMasked) =>
        new(LicenseStatus.ServerError,keyMasked,null,0,0,0,DateTime.UtcNow,false,false,"https://vendor.example","https://vendor.example",DateTime.UtcNow);
}

public sealed record SecureLoad(
    CacheLoadState State, LicenseEntitlement Entitlement,
    DateTime HighestSeenUtc, DateTime LastServerCheckUtc, string FullKey);

public sealed record RecheckResult(bool Ran, bool Online, LicenseStatus ServerStatus, bool CacheCleared);

public sealed record EffectiveLicense(
    LicenseState State, int DaysRemaining, DateTime Expires, int SeatsUsed,
    int SeatsTotal, string KeyMasked, bool Activated,
    LicenseVerification Verification, DateTime LastVerifiedUtc);
