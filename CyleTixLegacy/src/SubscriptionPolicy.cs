/*
 * Gates scanning and updating on an entitlement's status, feature flag, seat counts, expiry and
 * cache age, and the two gates apply identical rules.
 */
using System;

namespace CyleTix.Legacy;

public static class SubscriptionPolicy
{
    public const int OfflineGraceDays = 7;

    /// <summary>
    /// The limit is inclusive: a cache exactly 7.0 days old passes and 7.01 days fails.
    /// </summary>
    public static bool WithinGrace(LicenseEntitlement e, DateTime nowUtc) =>
        (nowUtc - e.CachedAtUtc).TotalDays <= OfflineGraceDays;

    /// <summary>
    /// A total of zero or less disables the check, so 50 used of 0 is never over.
    /// </summary>
    public static bool OverSeat(int used, int total) => total > 0 && used > total;

    private static bool ValidityOk(LicenseEntitlement e, DateTime nowUtc) =>
        !OverSeat(e.SeatsUsed, e.SeatsTotal) && (e.ExpiryUtc == null || e.ExpiryUtc.Value >= nowUtc);

    /// <summary>
    /// Expired status alone does not block; only the expiry date compared with nowUtc does.
    /// </summary>
    public static bool ScanAllowed(LicenseEntitlement e, DateTime nowUtc) => e.Status switch
    {
        LicenseStatus.Active or LicenseStatus.Expired => e.ScanAllowed && ValidityOk(e, nowUtc),
        LicenseStatus.ServerError => !OverSeat(e.SeatsUsed, e.SeatsTotal) && e.ScanAllowed && WithinGrace(e, nowUtc),
        LicenseStatus.NotActivated=> true,
        _ => false
    };

    public static bool UpdateAllowed(LicenseEntitlement e, DateTime nowUtc) => e.Status switch
    {
        LicenseStatus.Active or LicenseStatus.Expired => e.UpdateAllowed && ValidityOk(e, nowUtc),
        LicenseStatus.ServerError => !OverSeat(e.SeatsUsed, e.SeatsTotal) && e.UpdateAllowed && WithinGrace(e, nowUtc),
        LicenseStatus.NotActivated=> true,
        _ => false
    };
}
