/*
 * Works out the app's effective licence state from a stored entitlement cache, falling back to a
 * local 30-day trial record. Resolve runs ResolveCore and then demotes any result that
 * SubscriptionPolicy.OverSeat flags. ResolveCore trusts only a cache that loaded Ok; an active or
 * trial entitlement is graded by how long ago the server last confirmed it. With no usable
 * entitlement, DefaultTrial decides: under a lock it loads trial.json, passes it through
 * TrialGuard.Evaluate, saves the updated record and, at most once per process, queues a background
 * server check.
 */
using System;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy
{
    public static class LicenseStatusResolver
    {
        // How long a server check stays "fresh".
        public const int FreshDays = 2;

        /// <summary>
        /// The seat check runs after every ResolveCore path, so even a server-verified Active
        /// result becomes Trial; the with-expression keeps every other field.
        /// </summary>
        public static EffectiveLicense Resolve()
        {
            EffectiveLicense e = ResolveCore();
            // v1.0.3: a local plan that claims more devices than the server licences
            // is never "active".
            if (SubscriptionPolicy.OverSeat(e.SeatsUsed, e.SeatsTotal))
                return e with { State = LicenseState.Trial, Verification = LicenseVerification.SeatLimit };
            return e;
        }

        private static EffectiveLicense ResolveCore()
        {
            var cr = SecureLicenseStore.LoadSecure();
            // Corrupt or tampered caches end here as Expired with no trial fallback, while any
            // other non-Ok cache state falls through to DefaultTrial.
            if (cr.State == CacheLoadState.Corrupt || cr.State == CacheLoadState.Tampered)
                return new EffectiveLicense(LicenseState.Expired, 0, DateTime.MinValue, 0, 0, "", false, LicenseVerification.CacheInvalid, DateTime.MinValue);
            LicenseEntitlement ent = cr.State == CacheLoadState.Ok ? cr.Entitlement : null;
            if (ent != null && ent.Status == LicenseStatus.DeviceLimit)
            {
                // v1.0.3: a seat-limited device is never a valid local license — it
                // must resolve NON-active even in the offline/grace window.
                return new EffectiveLicense(LicenseState.Trial,
                    DaysRemaining: ent.ExpiryUtc.HasValue ? Math.Max(0, (int)Math.Ceiling((ent.ExpiryUtc.Value - DateTime.UtcNow).TotalDays)) : 0,
                    Expires: ent.ExpiryUtc.HasValue ? ent.ExpiryUtc.Value.ToLocalTime() : DateTime.MinValue,
                    SeatsUsed: ent.SeatsUsed, SeatsTotal: ent.SeatsTotal,
                    KeyMasked: ent.KeyMasked, Activated: true,
                    Verification: LicenseVerification.SeatLimit,
                    LastVerifiedUtc: cr.LastServerCheckUtc);
            }
            if (ent != null && (ent.Status == LicenseStatus.Active || ent.Status == LicenseStatus.Trial))
            {
                // A missing expiry becomes DateTime.MinValue, which later means no expiry: the
                // expired check is skipped and remaining days come from the default trial.
                DateTime expiryLocal = ent.ExpiryUtc.HasValue ? ent.ExpiryUtc.Value.ToLocalTime() : DateTime.MinValue;
                // Elapsed time is measured from SecureLicenseStore.EffectiveNow, given the highest
                // timestamp the cache has recorded, rather than from the raw clock.
                DateTime now = SecureLicenseStore.EffectiveNow(cr.HighestSeenUtc);
                if (expiryLocal > DateTime.MinValue && ent.ExpiryUtc.Value < now)
                    return new EffectiveLicense(LicenseState.Expired, 0, expiryLocal, ent.SeatsUsed, ent.SeatsTotal, ent.KeyMasked, true, LicenseVerification.ServerVerified, cr.LastServerCheckUtc);

                // Example: a last check 1.5 days ago gives ServerVerified, 5 days gives
                // OfflineGrace, and 8 days gives RecheckRequired; a cache with no recorded check
                // gets OfflineGrace whatever its age.
                double sinceCheck = (now - cr.LastServerCheckUtc).TotalDays;
                LicenseVerification verification = cr.LastServerCheckUtc <= DateTime.MinValue ? LicenseVerification.OfflineGrace
                    : sinceCheck <= FreshDays ? LicenseVerification.ServerVerified
                    : sinceCheck <= 7 ? LicenseVerification.OfflineGrace
                    : LicenseVerification.RecheckRequired;
                // Active needs both an Active entitlement and a check no older than 7 days; a
                // Trial entitlement stays Trial.
                LicenseState state = verification == LicenseVerification.RecheckRequired ? LicenseState.Trial
                    : ent.Status == LicenseStatus.Active ? LicenseState.Active : LicenseState.Trial;
                // This uses the system clock rather than the effective time above and rounds up:
                // an expiry 1.2 days away gives 2, and a past one gives 0.
                int remaining = expiryLocal > DateTime.MinValue
                    ? Math.Max(0, (int)Math.Ceiling((expiryLocal - DateTime.Now).TotalDays))
                    : DefaultTrial.Evaluate().DaysRemaining;
                return new EffectiveLicense(state, remaining, expiryLocal, ent.SeatsUsed, ent.SeatsTotal, ent.KeyMasked, true, verification, cr.LastServerCheckUtc);
            }
            // A trial status of Active maps to Trial; Expired or ReverifyRequired both map to
            // Expired.
            var trial = DefaultTrial.Evaluate();
            return new EffectiveLicense(trial.Status == TrialStatus.Active ? LicenseState.Trial : LicenseState.Expired,
                trial.DaysRemaining, trial.ExpiryUtc.ToLocalTime(), 0, 0, "", false, LicenseVerification.NotActivated, DateTime.MinValue);
        }
    }

    /// <summary>
    /// The persisted trial record; DefaultTrial writes it to trial.json and reads it back field by
    /// field.
    /// </summary>
    public sealed record TrialState(
        string TrialId, string HwId,
        DateTime FirstSeenLocalUtc, DateTime HighestSeenUtc,
        DateTime LastSeenLocalUtc, DateTime ExpiryUtc,
        DateTime LastServerGoodUtc, bool ServerIssued, bool TamperDetected);

    public sealed record TrialDecision(
        TrialStatus Status, int DaysRemaining, bool TamperDetected,
        DateTime EffectiveNowUtc, DateTime ExpiryUtc);

    /// <summary>
    /// Pure decision logic with no I/O; callers must persist the returned Updated state themselves.
    /// </summary>
    public static class TrialGuard
    {
        public const int TrialDays = 30;
        /// <summary>
        /// Example: with the highest seen time at day 5 10:00, a local time of day 4 09:00 (25
        /// hours back) counts as a rollback, but day 4 11:00 (23 hours back) does not.
        /// </summary>
        public const double RollbackToleranceHours = 24.0;
        public const int OnlineReverifyGraceDays = 3;

        public static (TrialDecision Decision, TrialState Updated) Evaluate(
            TrialState prior, DateTime localNowUtc, string hwId,
            bool serverVerified = false, DateTime? serverNowUtc = null)
        {
            // On first run the trial starts at the server time when one is verified, otherwise at
            // local time, and expires TrialDays later.
            if (prior == null)
            {
                var stamp = serverVerified && serverNowUtc.HasValue ? serverNowUtc.Value : localNowUtc;
                var created = new TrialState(Guid.NewGuid().ToString("N"), hwId,
                    stamp, stamp, stamp, stamp.AddDays(TrialDays),
                    serverVerified ? stamp : DateTime.MinValue, serverVerified, false);
                return (Decide(TrialStatus.Active, stamp, created.ExpiryUtc, false), created);
            }

            bool rollback = localNowUtc < prior.HighestSeenUtc.AddHours(-RollbackToleranceHours);
            // The highest seen time only moves forward, so setting the clock back never shortens
            // the elapsed trial time.
            var highest = localNowUtc > prior.HighestSeenUtc ? localNowUtc : prior.HighestSeenUtc;
            var effNow = serverVerified && serverNowUtc.HasValue ? serverNowUtc.Value : highest;

            bool tamper = prior.TamperDetected || rollback;
            var lastGood = prior.LastServerGoodUtc;
            bool serverIssued = prior.ServerIssued;

            // A server-verified time clears tamper, including any stored flag, and becomes the new
            // last-good anchor.
            if (serverVerified && serverNowUtc.HasValue)
            {
                var now = serverNowUtc.Value;
                tamper = false;
                lastGood = now;
                if (now > highest) highest = now;
                effNow = now;
                serverIssued = true;
            }

            TrialStatus status;
            // Only server-issued trials flagged for tamper face the reverify grace. Example: a
            // last good check 4 days before effNow gives ReverifyRequired even before expiry,
            // because 4 exceeds the 3-day grace.
            if (tamper && !serverVerified && prior.ServerIssued)
            {
                DateTime anchor = lastGood > DateTime.MinValue ? lastGood : prior.FirstSeenLocalUtc;
                var gap = effNow - anchor;
                if (gap.TotalDays > OnlineReverifyGraceDays)
                    status = TrialStatus.ReverifyRequired;
                else
                    status = effNow >= prior.ExpiryUtc ? TrialStatus.Expired : TrialStatus.Active;
            }
            else
            {
                status = effNow >= prior.ExpiryUtc ? TrialStatus.Expired : TrialStatus.Active;
            }

            // Expiry is carried over unchanged; only timestamps, flags and the hardware id are
            // refreshed.
            var updated = prior with
            {
                HighestSeenUtc = highest, LastSeenLocalUtc = localNowUtc,
                LastServerGoodUtc = lastGood, ServerIssued = serverIssued,
                TamperDetected = tamper, HwId = hwId,
            };
            return (Decide(status, effNow, prior.ExpiryUtc, tamper), updated);
        }

        /// <summary>
        /// Days remaining are reported only for Active and rounded up, so an expiry 29.1 days away
        /// gives 30.
        /// </summary>
        private static TrialDecision Decide(TrialStatus status, DateTime now, DateTime expiry, bool tamper)
        {
            return new TrialDecision(
                status,
                status == TrialStatus.Active ? (int)Math.Max(0.0, Math.Ceiling((expiry - now).TotalDays)) : 0,
                tamper, now, expiry);
        }
    }

    public static partial class DefaultTrial
    {
        /// <summary>
        /// Serializes the load, evaluate and save sequence and guards the one-time server check
        /// flag.
        /// </summary>
        private static readonly object Gate = new object();
        private static bool s_serverCheckStarted;

        private static string StorePath => System.IO.Path.Combine(LegacyPaths.DataDir, "trial.json");

        public static TrialDecision Evaluate()
        {
            lock (Gate)
            {
                string hw = HardwareId.Get();
                var prior = Load();
                var now = DateTime.UtcNow;
                // If the stored hardware id differs, ignoring case, the expiry is moved to
                // yesterday and tamper is set, so TrialGuard returns Expired. An empty stored id
                // skips this check.
                if (prior != null && prior.HwId.Length > 0 &&
                    !string.Equals(prior.HwId, hw, StringComparison.OrdinalIgnoreCase))
                {
                    prior = prior with { HwId = hw, ExpiryUtc = now.AddDays(-1), TamperDetected = true };
                }

                // The decision is made with no server time; verification only happens in the
                // queued background check.
                var (decision, updated) = TrialGuard.Evaluate(prior, now, hw);
                Save(updated);

                // The background check is skipped when CYLETIX_DATA_DIR is set and starts at most
                // once per process; the returned decision does not wait for it.
                if (!s_serverCheckStarted && string.IsNullOrEmpty(
                        Environment.GetEnvironmentVariable("CYLETIX_DATA_DIR")))
                {
                    s_serverCheckStarted = true;
                    ThreadPool.QueueUserWorkItem(_ => CheckServer(hw));
                }
                return decision;
            }
        }

        /// <summary>
        /// A missing file or any listed read or parse failure returns null, which TrialGuard treats
        /// as a first run.
        /// </summary>
        private static TrialState Load()
        {
            try
            {
                if (!System.IO.File.Exists(StorePath)) return null;
                var d = new JavaScriptSerializer()
                    .Deserialize<System.Collections.Generic.Dictionary<string, object>>(
                        System.IO.File.ReadAllText(StorePath));
                return new TrialState(
                    S(d, "TrialId"), S(d, "HwId"),
                    DateS(d, "FirstSeenLocalUtc"), DateS(d, "HighestSeenUtc"),
                    DateS(d, "LastSeenLocalUtc"), DateS(d, "ExpiryUtc"),
                    DateS(d, "LastServerGoodUtc"),
                    B(d, "ServerIssued"), B(d, "TamperDetected"));
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException
                || ex is ArgumentException || ex is InvalidOperationException || ex is FormatException)
            {
                return null;
            }
        }

        /// <summary>
        /// I/O and access failures are swallowed, so Evaluate still returns its decision even when
        /// the state was not persisted.
        /// </summary>
        private static void Save(TrialState s)
        {
            try
            {
                System.IO.Directory.CreateDirectory(LegacyPaths.DataDir);
                var json = new JavaScriptSerializer().Serialize(new System.Collections.Generic.Dictionary<string, object>
                {
                    { "TrialId", s.TrialId },
                    { "HwId", s.HwId },
                    { "FirstSeenLocalUtc", SecureLicenseStore.IsoDate(s.FirstSeenLocalUtc) },
                    { "HighestSeenUtc", SecureLicenseStore.IsoDate(s.HighestSeenUtc) },
                    { "LastSeenLocalUtc", SecureLicenseStore.IsoDate(s.LastSeenLocalUtc) },
                    { "ExpiryUtc", SecureLicenseStore.IsoDate(s.ExpiryUtc) },
                    { "LastServerGoodUtc", SecureLicenseStore.IsoDate(s.LastServerGoodUtc) },
                    { "ServerIssued", s.ServerIssued },
                    { "TamperDetected", s.TamperDetected },
                });
                System.IO.File.WriteAllText(StorePath, json);
            }
            catch (Exception ex) when (ex is System.IO.IOException || ex is UnauthorizedAccessException) { }
        }

        private static DateTime DateS(System.Collections.Generic.Dictionary<string, object> d, string name)
            => SecureLicenseStore.ParseDate(S(d, name));

        /// <summary>
        /// A missing or non-string value yields an empty string.
        /// </summary>
        private static string S(System.Collections.Generic.Dictionary<string, object> d, string name)
            => d.TryGetValue(name, out object o) && o is string s ? s : "";

        /// <summary>
        /// A missing or non-bool value yields false.
        /// </summary>
        private static bool B(System.Collections.Generic.Dictionary<string, object> d, string name)
            => d.TryGetValue(name, out object o) && o is bool b && b;
    }
}
