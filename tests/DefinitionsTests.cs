/*
 * Runs the desktop and shield copies of the legacy definitions code against the same inputs, using
 * xUnit theories whose rows carry each copy's scan or read method as a delegate. It also drives
 * the desktop program's entry point and the updater directly. The extern alias lets the two
 * assemblies' LegacyDefinitions types be named side by side. Each test instance gets a fresh
 * temporary folder from a field initializer, and Dispose removes it, so file names only need to
 * differ within one test.
 */
extern alias shield;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using CyleTix.Legacy;
using Xunit;
using ShieldDefinitions = shield::CyleTix.Legacy.LegacyDefinitions;

// Tests redirect the console and set process-wide variables: they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CyleTix.Tests;

public sealed class DefinitionsTests : IDisposable
{
    const string Eicar = "X5O!P%@AP[4\\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    readonly string _dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cyletix-defs-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>
    /// A missing folder raises DirectoryNotFoundException, which is an IOException, so it is
    /// ignored like a locked file; other exceptions still fail the test.
    /// </summary>
    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    string Write(string name, string text) { var path = Path.Combine(_dir, name); File.WriteAllText(path, text); return path; }

    public static IEnumerable<object[]> Scanners() => new[]
    {
        new object[] { "desktop", (Func<string, string>)(p => new LegacyDefinitions().Scan(p)) },
        new object[] { "shield", (Func<string, string>)(p => new ShieldDefinitions().Scan(p)) },
    };

    [Theory, MemberData(nameof(Scanners))]
    public void EicarIsFoundBeforeAnySignatureTable(string copy, Func<string, string> scan)
    {
        // The test string followed by CR LF and a 0x1A byte still matches. Other trailing text, an
        // empty file and plain text all give null, meaning no detection.
        Assert.Equal("EICAR-Test-File", scan(Write(copy + "-eicar.com", Eicar + "\r\n\x1A")));
        Assert.Null(scan(Write(copy + "-tail.com", Eicar + "trailing text")));
        Assert.Null(scan(Write(copy + "-empty.com", "")));
        Assert.Null(scan(Write(copy + "-clean.txt", "just a letter")));
    }

    /// <summary>
    /// Lays out a definitions file as four ASCII magic bytes, then the header length from
    /// BitConverter in machine byte order, then the JSON header, then the payload. A 200-byte
    /// header and a 7-byte payload make 4 + 4 + 200 + 7 = 215 bytes.
    /// </summary>
    byte[] Evvinex(Dictionary<string, object> meta, byte[] payload, string magic = "PAV1")
    {
        var metaBytes = Encoding.UTF8.GetBytes(new JavaScriptSerializer().Serialize(meta));
        return Encoding.ASCII.GetBytes(magic).Concat(BitConverter.GetBytes(metaBytes.Length)).Concat(metaBytes).Concat(payload).ToArray();
    }

    public static IEnumerable<object[]> Readers() => new[]
    {
        new object[] { (Action<string>)(p => LegacyDefinitions.ReadEvvinex(p)) },
        new object[] { (Action<string>)(p => ShieldDefinitions.ReadEvvinex(p)) },
    };

    [Theory, MemberData(nameof(Readers))]
    public void EvvinexHeaderChecksRunBeforeTheSignatureGate(Action<string> read)
    {
        var payload = Encoding.ASCII.GetBytes("payload");
        string sha;
        // The hash uses the production Hex helper, so the header's sha256 matches the payload
        // bytes exactly and each bad file differs only in the field it breaks.
        using (var hasher = SHA256.Create()) sha = LegacyDefinitions.Hex(hasher.ComputeHash(payload));
        var meta = new Dictionary<string, object>
        {
            ["magic"] = "EVVINEX1", ["format"] = "cyletix-evvinex-bin32", ["version"] = "1", ["createdUtc"] = "2026-01-01T00:00:00Z",
            ["expiresUtc"] = "2027-01-01T00:00:00Z", ["category"] = "malware", ["recordCount"] = 0, ["sha256"] = sha,
            ["signature"] = Convert.ToBase64String(new byte[64]),
        };
        // Every case overwrites the same file. Anything other than an InvalidDataException, or no
        // exception at all, fails the test, and the returned message tells which check fired.
        string Fails(byte[] file) { var path = Path.Combine(_dir, "x.evvinex"); File.WriteAllBytes(path, file); return Assert.Throws<InvalidDataException>(() => read(path)).Message; }

        // Each file is valid up to the one check it breaks, so the messages show that magic, then
        // header length, then payload hash are tested before any signature work.
        Assert.Equal("Invalid EVVINEX magic", Fails(Evvinex(meta, payload, "PAV2")));
        Assert.Equal("Invalid EVVINEX header length", Fails(Encoding.ASCII.GetBytes("PAV1").Concat(BitConverter.GetBytes(0)).Concat(payload).ToArray()));
        Assert.Equal("EVVINEX payload hash mismatch", Fails(Evvinex(meta, Encoding.ASCII.GetBytes("altered"))));
        // A well-formed file reaches the signature check, which needs the vendor's key (HOST.md).
        Assert.Equal("Definition public key missing", Fails(Evvinex(meta, payload)));
    }

    /// <summary>
    /// Calls the desktop assembly's Main through reflection, with the argument array as its only
    /// parameter. The int cast expects Main to return int, and exceptions thrown by Main arrive
    /// wrapped in TargetInvocationException.
    /// </summary>
    static int RunDesktop(params string[] args) => (int)typeof(LegacyDefinitions).Assembly.EntryPoint.Invoke(null, new object[] { args });

    [Fact]
    public void SelfTestScanReportsFailureWhenNoDefinitionsLoad()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        // The definitions folder is the empty temp folder, so loading fails: the self-test returns
        // 2 and prints FAILED followed by the exception type.
        try { Assert.Equal(2, RunDesktop("--selftest-scan", _dir, Write("a.txt", "x"))); }
        finally { Console.SetOut(previous); }
        Assert.StartsWith("FAILED FileNotFoundException", output.ToString());
    }

    [Fact]
    public void UpdateWithoutARouteEndsAsNetworkFailureInTheLog()
    {
        // Port 0 lets the OS choose a free port, and stopping the listener leaves nothing on it,
        // so the update request is refused.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        Assert.Equal(LegacyUpdater.ExitNetwork, LegacyUpdater.Run(_dir, "http://127.0.0.1:" + port + "/manifest.json"));
        Assert.Contains("Definitions update FAILED (WebException)", File.ReadAllText(Path.Combine(_dir, "update.log")));
        Assert.False(File.Exists(Path.Combine(_dir, "core.evvinex")));
    }

    [Fact]
    public void UpdateExitCodesSeparateNetworkDataAndBusy()
    {
        // WebException maps to 10, data errors such as InvalidDataException or
        // KeyNotFoundException map to 11, IOException maps to 12, and any other exception maps to
        // 1.
        Assert.Equal(10, LegacyUpdater.ExitCodeFor(new WebException("down")));
        Assert.Equal(11, LegacyUpdater.ExitCodeFor(new InvalidDataException("EVVINEX feed signature invalid")));
        Assert.Equal(11, LegacyUpdater.ExitCodeFor(new KeyNotFoundException()));
        Assert.Equal(12, LegacyUpdater.ExitCodeFor(new IOException("locked")));
        Assert.Equal(1, LegacyUpdater.ExitCodeFor(new OutOfMemoryException()));
    }
}
