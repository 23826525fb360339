/*
 * Covers licensing in two groups. LicenceStoreTests points the data folder and activation address
 * at test values through environment variables, then drives activation, re-check, the signed local
 * store and the status resolver against a loopback HTTP server. LicenceRuleTests exercises rules
 * that take the clock and device as arguments: trial clock rollback, subscription grace and seats,
 * signed offline licence files and phone activation codes. The store tests change process-wide
 * variables, so they share the "env" collection. The constructor sets the data folder before each
 * test, and Dispose puts back every variable it touched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using CyleTix.Legacy;
using Xunit;

namespace CyleTix.Tests;

/// <summary>Licence store, activation and re-check through CYLETIX_DATA_DIR and CYLETIX_ACTIVATION_URL.</summary>
[Collection("env")]
public sealed class LicenceStoreTests : IDisposable
{
    const string Key = "23456-789AB-CDEFG-HJKMN-PQRST";
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cyletix-licence-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The real value is kept so Dispose can restore it after the copied-store case changes it;
    /// restoring null removes the variable.
    /// </summary>
    readonly string _cpu = Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER");

    public LicenceStoreTests() => Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", _dir);

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("CYLETIX_DATA_DIR", null);
        Environment.SetEnvironmentVariable("CYLETIX_ACTIVATION_URL", null);
        Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", _cpu);
        try { Directory.Delete(_dir, true); } catch (IOException) { }
    }

    static string Iso(DateTime utc) => utc.ToString("yyyy-MM-ddTHH:mm:ssZ");

    /// <summary>
    /// Builds the server's JSON as activation would receive it: expiry 30 days ahead, 3 seats with
    /// 1 used, scanning and updates allowed. It then parses the JSON with the masked key.
    /// </summary>
    static LicenseEntitlement Answer(string status) => LicenseActivationClient.ParseResponse(
        "{\"status\":\"" + status + "\",\"expires_at\":\"" + Iso(DateTime.UtcNow.AddDays(30)) + "\",\"lifetime_days\":365,\"seats_total\":3,\"seats_used\":1,"
        + "\"server_time\":\"" + Iso(DateTime.UtcNow) + "\",\"update_allowed\":true,\"scan_allowed\":true,\"renew_url\":\"https://r\",\"support_url\":\"https://s\"}",
        LicenseActivationClient.MaskKey(Key));

    static int FreePort()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void RefusingServerMakesActivationInvalidAndClearsAKeptLicence()
    {
        int port = FreePort();
        var paths = new List<string>();
        using var listener = new HttpListener();
        listener.Prefixes.Add("http://127.0.0.1:" + port + "/api/");
        listener.Start();
        // Answers every request with status invalid and records each path under a lock, since the
        // test thread reads the list. Stopping or disposing the listener makes GetContext throw
        // one of the caught types, which ends the loop. IsBackground keeps the thread from holding
        // the process open.
        new Thread(() =>
        {
            try
            {
                while (true)
                {
                    var ctx = listener.GetContext();
                    lock (paths) paths.Add(ctx.Request.Url.AbsolutePath);
                    byte[] body = Encoding.UTF8.GetBytes("{\"status\":\"invalid\"}");
                    ctx.Response.OutputStream.Write(body, 0, body.Length);
                    ctx.Response.Close();
                }
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException || ex is InvalidOperationException) { }
        }) { IsBackground = true }.Start();
        Environment.SetEnvironmentVariable("CYLETIX_ACTIVATION_URL", "http://127.0.0.1:" + port + "/api/activate.php");

        var request = new ActivationRequest(Key, "total-security", "1.0.3.4", HardwareId.Get(), "PC", "Windows 7", "en", "user@example.com");
        var refused = new LicenseActivationClient().Activate(request);
        // A refusal from a server that was reached becomes Invalid, which the view shows as a bad
        // key.
        Assert.Equal(LicenseStatus.Invalid, refused.Status);
        Assert.Equal("This licence key is not valid.", LicenceView.ActivationMessage(refused));

        // A kept licence re-checked against the refusing server is cleared.
        SecureLicenseStore.SaveSecure(Answer("active"), Key, DateTime.UtcNow);
        var recheck = LicenseManager.Recheck();
        // Online is true because the server answered. Its invalid status clears the saved licence,
        // so loading the store afterwards finds nothing.
        Assert.Equal((true, LicenseStatus.Invalid, true), (recheck.Online, recheck.ServerStatus, recheck.CacheCleared));
        Assert.Equal(CacheLoadState.Absent, SecureLicenseStore.LoadSecure().State);
        // Exactly two requests reached the server: activation first, then the re-check to
        // license-status.php in the same folder as the activation address.
        Assert.Equal(new[] { "/api/activate.php", "/api/license-status.php" }, paths);

        // Unreadable answers, unknown statuses and an unreachable server are ServerError, never Invalid.
        Assert.Equal(LicenseStatus.ServerError, LicenseActivationClient.ParseResponse("<html>502</html>", "k").Status);
        Assert.Equal(LicenseStatus.ServerError, LicenseActivationClient.ParseResponse("{\"status\":\"pending\"}", "k").Status);
        // With the listener stopped, the connection fails, which yields ServerError rather than
        // Invalid.
        listener.Stop();
        var offline = new LicenseActivationClient().Activate(request);
        Assert.Equal(LicenseStatus.ServerError, offline.Status);
        Assert.StartsWith("Couldn't reach the activation server.", LicenceView.ActivationMessage(offline));
    }

    [Fact]
    public void SavedServerAnswersResolveToTheLicencePageStates()
    {
        var active = Answer("valid");
        // The server's "valid" status maps to Active, and the seat counts, scan permission and
        // renew address pass through.
        Assert.Equal((LicenseStatus.Active, 3, 1, true, "https://r"), (active.Status, active.SeatsTotal, active.SeatsUsed, active.ScanAllowed, active.RenewUrl));
        SecureLicenseStore.SaveSecure(active, Key, DateTime.UtcNow);
        var e = LicenseStatusResolver.Resolve();
        Assert.Equal((LicenseState.Licensed, LicenseVerification.ServerVerified, 30), (e.State, e.Verification, e.DaysRemaining));
        Assert.Equal("Licensed: 30 days left", LicenceView.From(e).Headline);

        // A cache five days old falls into offline grace. At eight days the headline asks the user
        // to check the licence instead.
        SecureLicenseStore.SaveSecure(active, Key, DateTime.UtcNow.AddDays(-5));
        Assert.Equal(LicenseVerification.OfflineGrace, LicenseStatusResolver.Resolve().Verification);
        SecureLicenseStore.SaveSecure(active, Key, DateTime.UtcNow.AddDays(-8));
        Assert.Equal("Check your licence", LicenceView.From(LicenseStatusResolver.Resolve()).Headline);

        SecureLicenseStore.SaveSecure(Answer("seat_limit"), Key, DateTime.UtcNow);
        e = LicenseStatusResolver.Resolve();
        // A seat-limit answer leaves the machine on the trial, with the seat limit as the
        // verification reason.
        Assert.Equal((LicenseState.Trial, LicenseVerification.SeatLimit), (e.State, e.Verification));
        Assert.Equal("Device limit reached", LicenceView.From(e).Headline);

        SecureLicenseStore.Clear();
        // With the store cleared in a fresh data folder, the resolver falls back to a trial with
        // its full 30 days.
        Assert.Equal("Trial: 30 days left", LicenceView.From(LicenseStatusResolver.Resolve()).Headline);
    }

    [Fact]
    public void TamperedOrCopiedStoreIsCacheInvalid()
    {
        string path = Path.Combine(_dir, "license.json");
        var js = new JavaScriptSerializer();
        SecureLicenseStore.SaveSecure(Answer("active"), Key, DateTime.UtcNow);
        // The store file is JSON whose data field holds the base64 of an inner JSON record. The
        // inner seat count is raised from 3 to 30 and written back with nothing else changed.
        var outer = js.Deserialize<Dictionary<string, object>>(File.ReadAllText(path));
        string inner = Encoding.UTF8.GetString(Convert.FromBase64String((string)outer["data"])).Replace("\"SeatsTotal\":3", "\"SeatsTotal\":30");
        outer["data"] = Convert.ToBase64String(Encoding.UTF8.GetBytes(inner));
        File.WriteAllText(path, js.Serialize(outer));
        var e = LicenseStatusResolver.Resolve();
        // The edited record no longer verifies, so it resolves as expired with an invalid cache.
        // Re-check then clears it, leaving the not-activated state.
        Assert.Equal((LicenseState.Expired, LicenseVerification.CacheInvalid), (e.State, e.Verification));
        Assert.Equal("Licence needs activating again", LicenceView.From(e).Headline);
        Assert.True(LicenseManager.Recheck().CacheCleared);
        Assert.Equal(LicenseVerification.NotActivated, LicenseStatusResolver.Resolve().Verification);

        // The same store read on another PC.
        SecureLicenseStore.SaveSecure(Answer("active"), Key, DateTime.UtcNow);
        // Changing only the processor identifier after saving makes the same file invalid, so the
        // store is bound to a value that includes it.
        Environment.SetEnvironmentVariable("PROCESSOR_IDENTIFIER", "another CPU");
        Assert.Equal(LicenseVerification.CacheInvalid, LicenseStatusResolver.Resolve().Verification);
    }
}

public sealed class LicenceRuleTests
{
    const string Device = "00112233445566778899AABBCCDDEEFF";

    [Fact]
    public void TrialRollbackRule()
    {
        var t0 = new DateTime(2026, 1, 10, 10, 0, 0, DateTimeKind.Utc);
        // Evaluate returns the decision and the updated state. Chaining t0 and then day 5 leaves
        // day 5 as the latest time seen, so 30 - 5 = 25 days remain.
        var day5 = TrialGuard.Evaluate(TrialGuard.Evaluate(null, t0, Device).Updated, t0.AddDays(5), Device).Updated;
        // 23 hours behind the highest time seen is drift; 25 hours is rollback, and gains no days.
        var drift = TrialGuard.Evaluate(day5, t0.AddDays(5).AddHours(-23), Device).Decision;
        var rolled = TrialGuard.Evaluate(day5, t0.AddDays(5).AddHours(-25), Device).Decision;
        // In both cases the days still count from day 5, so moving the clock back gains nothing;
        // only the tamper flag differs.
        Assert.Equal((TrialStatus.Active, false, 25), (drift.Status, drift.TamperDetected, drift.DaysRemaining));
        Assert.Equal((TrialStatus.Active, true, 25), (rolled.Status, rolled.TamperDetected, rolled.DaysRemaining));

        var ended = TrialGuard.Evaluate(day5, t0.AddDays(31), Device).Updated;
        // Once day 31 has been seen, the trial stays expired even when the clock later reads day
        // 10.
        Assert.Equal(TrialStatus.Expired, TrialGuard.Evaluate(ended, t0.AddDays(10), Device).Decision.Status);

        // A server-issued trial rolled back more than 3 days past its last server contact must re-verify;
        // a server-confirmed time clears the tamper.
        var issued = TrialGuard.Evaluate(TrialGuard.Evaluate(null, t0, Device, true, t0).Updated, t0.AddDays(5), Device).Updated;
        // The clock now reads 26 hours behind the latest time seen. The first tuple element is the
        // decision, and the second is the state that keeps the tamper flag.
        var (reverify, flagged) = TrialGuard.Evaluate(issued, t0.AddDays(4).AddHours(-2), Device);
        Assert.Equal((TrialStatus.ReverifyRequired, 0), (reverify.Status, reverify.DaysRemaining));
        // A server time of day 5 is accepted as current, restoring Active with 25 days and no
        // tamper flag.
        var confirmed = TrialGuard.Evaluate(flagged, t0.AddDays(4), Device, true, t0.AddDays(5)).Decision;
        Assert.Equal((TrialStatus.Active, false, 25), (confirmed.Status, confirmed.TamperDetected, confirmed.DaysRemaining));
    }

    [Fact]
    public void SubscriptionGraceAndSeatRules()
    {
        var now = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);
        // The licence expires a day from now, with 5 of 5 seats used and both permissions granted.
        var active = new LicenseEntitlement(LicenseStatus.Active, "k", now.AddDays(1), 0, 5, 5, now, true, true, "", "", now);
        Assert.True(SubscriptionPolicy.ScanAllowed(active, now));
        // Seats used equal to the total is allowed; one more than the total refuses scanning.
        Assert.False(SubscriptionPolicy.ScanAllowed(active with { SeatsUsed = 6 }, now));
        // A seat total of 0 lifts the seat check for updates, even with 9 seats used.
        Assert.True(SubscriptionPolicy.UpdateAllowed(active with { SeatsUsed = 9, SeatsTotal = 0 }, now));
        // Two days on, the expiry set one day ahead has passed and updates stop.
        Assert.False(SubscriptionPolicy.UpdateAllowed(active, now.AddDays(2)));

        // A server error keeps a cached licence for exactly 7 days.
        var offline = active with { Status = LicenseStatus.ServerError, CachedAtUtc = now.AddDays(-7) };
        Assert.True(SubscriptionPolicy.ScanAllowed(offline, now));
        Assert.False(SubscriptionPolicy.ScanAllowed(offline, now.AddMinutes(1)));
        Assert.False(SubscriptionPolicy.ScanAllowed(LicenseEntitlement.ServerError("k"), DateTime.UtcNow));
        Assert.False(SubscriptionPolicy.UpdateAllowed(offline with { SeatsUsed = 6 }, now));
        // A machine not yet activated still scans, while a licence the server called invalid does
        // not.
        Assert.True(SubscriptionPolicy.ScanAllowed(LicenseEntitlement.NotActivated(), now));
        Assert.False(SubscriptionPolicy.ScanAllowed(active with { Status = LicenseStatus.Invalid }, now));
    }

    [Fact]
    public void PavlicVerifierChecksSignatureDeviceExpiryAndRevocation()
    {
        using var signer = RSA.Create();
        signer.KeySize = 2048;
        RSAParameters pub = signer.ExportParameters(false);
        // Only the key id test-kid resolves, to a fresh RSA object holding the public half. Any
        // other id gets null, which the verifier reports as unknown_kid.
        RSA Resolve(string kid)
        {
            if (kid != "test-kid") return null;
            var rsa = RSA.Create();
            rsa.ImportParameters(pub);
            return rsa;
        }
        // Builds an offline licence envelope: a JSON payload signed with PKCS#1 v1.5 over SHA-256,
        // wrapped with its key id and kind, with the payload and signature both in base64.
        string Envelope(string device, DateTime expires, string kid = "test-kid", RSA by = null)
        {
            byte[] payload = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            {
                ["device_fingerprint"] = device, ["offline_activation_id"] = "A1B2", ["seat"] = 2, ["seats_total"] = 3,
                ["expires_at"] = expires.ToString("o"), ["scan_allowed"] = false,
            }));
            byte[] sig = (by ?? signer).SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return new JavaScriptSerializer().Serialize(new { kid, kind = "pavlic", payload_b64 = Convert.ToBase64String(payload), sig_b64 = Convert.ToBase64String(sig) });
        }
        var now = DateTime.UtcNow;
        var good = PavlicVerifier.Verify(Envelope(Device, now.AddDays(30)), Resolve, Device, now, new HashSet<string>());
        // The payload sets scan_allowed to false and has no update_allowed field, yet
        // UpdateAllowed comes back true, so a missing field reads as allowed.
        Assert.Equal((true, 2, 3, false, true), (good.Ok, good.Payload.Seat, good.Payload.SeatsTotal, good.Payload.ScanAllowed, good.Payload.UpdateAllowed));
        string Reason(string envelope, params string[] revoked) => PavlicVerifier.Verify(envelope, Resolve, Device, now, new HashSet<string>(revoked)).Reason;
        Assert.Equal("wrong_device", Reason(Envelope("FFEEDDCCBBAA99887766554433221100", now.AddDays(30))));
        Assert.Equal("expired", Reason(Envelope(Device, now.AddDays(-1))));
        Assert.Equal("revoked", Reason(Envelope(Device, now.AddDays(30)), "A1B2"));
        using (var other = RSA.Create()) Assert.Equal("bad_signature", Reason(Envelope(Device, now.AddDays(30), by: other)));
        Assert.Equal("unknown_kid", Reason(Envelope(Device, now.AddDays(30), "offline-lic-other")));

        // The program's import names the unknown key id.
        string file = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".pavlic");
        File.WriteAllText(file, Envelope(Device, now.AddDays(30), "offline-lic-other"));
        try { Assert.Equal("Unknown issuer key id. Update CyleTix or use a matching licence.", OfflineActivation.ImportLicence(file).Message); }
        finally { File.Delete(file); }
    }

    [Fact]
    public void PhoneIdRoundTripAndFormatRefusals()
    {
        var id = PhoneCodec.CreateId(Device);
        Assert.Matches("^PA1(-[0-9A-Z]{5}){9}-[0-9A-Z]{3}$", id.Display);
        Assert.True(PhoneCodec.TryParseId(id.Display.ToLowerInvariant().Replace('-', ' '), out var parsed));
        Assert.Equal((Device, id.NonceHex, id.Display, "total-security"), (parsed.DeviceFingerprintHex, parsed.NonceHex, parsed.Display, parsed.ProductCode));
        char[] typo = id.Display.ToCharArray();
        // Index 10 is the first character of the second five-character group (PA1 and a hyphen,
        // then five characters and a hyphen). Changing that one character makes parsing fail, so
        // the ID carries a check over its content.
        typo[10] = typo[10] == 'A' ? 'B' : 'A';
        Assert.False(PhoneCodec.TryParseId(new string(typo), out _));
        Assert.False(PhoneCodec.TryParseId("PB1" + id.Display.Substring(3), out _));
        Assert.False(PhoneCodec.TryParseId(id.Display + "*", out _));
        Assert.Throws<ArgumentException>(() => PhoneCodec.CreateId(Device.Substring(1)));

        // Wraps raw bytes in the response prefix and Crockford base32. The key provider returns
        // null, so any response that passes the format checks ends as unknown_kid.
        string Response(byte[] blob) => PhoneCodec.VerifyResponse(PhoneCodec.ResponsePrefix + "-" + CrockfordBase32.Encode(blob, 5), () => null, Device, DateTime.UtcNow, null).Reason;
        var wrongVersion = new byte[104];
        var noKey = new byte[104];
        noKey[0] = 1;
        // 104 bytes passes the length checks where 103 and 106 do not. The leading byte then
        // decides between bad_format (0) and reaching the key lookup (1).
        Assert.Equal(("too_short", "too_long", "bad_format", "unknown_kid"), (Response(new byte[103]), Response(new byte[106]), Response(wrongVersion), Response(noKey)));
        // The ID's own PA1 prefix is refused as bad_prefix. PR1 gets past the prefix check, and
        // its characters outside the alphabet fail as bad_format.
        Assert.Equal("bad_prefix", PhoneCodec.VerifyResponse("PA1-" + CrockfordBase32.Encode(noKey), () => null, Device, DateTime.UtcNow, null).Reason);
        Assert.Equal("bad_format", PhoneCodec.VerifyResponse("PR1-***", () => null, Device, DateTime.UtcNow, null).Reason);
    }
}
