using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace CyleTix.Legacy
{
    /// <summary>The definitions update for the Windows 7 build. It first stages
    /// every file and checks each one against its entry in the signed manifest.
    /// It then loads the complete staged set. Only after that does it commit the
    /// files into the live folder. A bad download or a set that does not load
    /// leaves the live set untouched.</summary>
    public static class LegacyUpdater
    {
        /// <summary>
        /// The manifest and its detached signature sit in the same folder, so every file name below
        /// resolves relative to this URL.
        /// </summary>
        public const string DefaultManifestUrl = "https://definitions.example/updates/definitions/manifest.json";

        public static string Update(string folder, string manifestUrl = null)
        {
            var url = manifestUrl ?? DefaultManifestUrl;
            // WebClient on .NET Framework 4.8 follows this process-wide setting, so HTTPS here
            // always negotiates TLS 1.2.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            Directory.CreateDirectory(folder);
            // The lock file is held with FileShare.None for the whole update, so a second updater
            // on the same folder fails with an IOException instead of interleaving its moves with
            // this one.
            using (new FileStream(Path.Combine(folder, "evvinex-update.lock"),
                FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None))
            using (var http = new WebClient())
            {
                var manifestBytes = http.DownloadData(url);
                // The signature is fetched as base64 text; surrounding whitespace or a trailing
                // newline is trimmed before decoding.
                var signatureBytes = Convert.FromBase64String(Encoding.ASCII.GetString(http.DownloadData(new Uri(new Uri(url), "manifest.sig"))).Trim());
                var root = VerifiedManifest(manifestBytes, signatureBytes);
                // The manifest is verified before this flag is read, so only a signed manifest can
                // pause updates. Run matches this exact message to return ExitPaused.
                if (!(bool)root["autoUpdate"]) throw new InvalidDataException("Publisher paused updates");
                var sequence = Convert.ToInt64(root["sequence"]);
                var previousManifestPath = Path.Combine(folder, "manifest.json");
                var previousSignaturePath = Path.Combine(folder, "manifest.sig");
                // The stored manifest is checked against its own signature again, so an edited
                // local copy cannot lower the rollback floor. If either file is missing there is
                // no floor and any sequence is accepted.
                if (File.Exists(previousManifestPath) && File.Exists(previousSignaturePath))
                {
                    var previous = VerifiedManifest(File.ReadAllBytes(previousManifestPath),
                        Convert.FromBase64String(File.ReadAllText(previousSignaturePath).Trim()));
                    var previousSequence = Convert.ToInt64(previous["sequence"]);
                    // A lower sequence is rejected even when it is correctly signed, which stops
                    // replay of an older feed.
                    if (sequence < previousSequence) throw new InvalidDataException("Feed rollback rejected");
                    // An equal sequence means the live set is already current, so nothing is
                    // downloaded or replaced.
                    if (sequence == previousSequence) return (string)root["baseVersion"];
                }
                // A unique stage folder per run keeps a crashed run's leftovers from mixing with
                // this one; the finally below removes it either way.
                var stage = Path.Combine(folder, ".evvinex-stage-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stage);
                try
                {
                    var files = ManifestFiles(root);
                    foreach (var name in Required)
                    {
                        // SingleOrDefault throws if a name is listed twice, so a duplicate entry
                        // also fails the update.
                        var entry = files.SingleOrDefault(f => (string)f["name"] == name)
                            ?? throw new InvalidDataException("Manifest lacks " + name);
                        var content = http.DownloadData(new Uri(new Uri(url), name));
                        // Both size and SHA-256 must match the signed entry. The message prefix
                        // must stay equal to HashMismatch, or Run stops retrying.
                        using (var sha = SHA256.Create())
                            if (content.Length != Convert.ToInt64(entry["size"])
                                || !string.Equals(LegacyDefinitions.Hex(sha.ComputeHash(content)), (string)entry["sha256"], StringComparison.OrdinalIgnoreCase))
                                throw new InvalidDataException("EVVINEX download hash mismatch: " + name);
                        var target = Path.Combine(stage, name);
                        File.WriteAllBytes(target, content);
                        // Each .evvinex file is parsed as soon as it is written, so a malformed one
                        // fails before the rest is downloaded.
                        if (name.EndsWith(".evvinex", StringComparison.Ordinal)) LegacyDefinitions.ReadEvvinex(target);
                    }
                    // The whole staged set must load together before anything live is touched.
                    LegacyDefinitions.Load(stage);
                    File.WriteAllBytes(Path.Combine(stage, "manifest.json"), manifestBytes);
                    File.WriteAllText(Path.Combine(stage, "manifest.sig"), Convert.ToBase64String(signatureBytes));
                    // This runs before the move loop, so last-good captures the set that is about
                    // to be replaced.
                    KeepLastGood(folder);
                    // The manifest files are moved last, so the stored sequence only advances once
                    // every definition file is in place.
                    foreach (var name in Required.Concat(new[] { "manifest.sig", "manifest.json" }))
                    {
                        var target = Path.Combine(folder, name);
                        // The live folder is briefly mixed if a move fails partway. An earlier
                        // file is then new while the stored manifest still holds the old sequence,
                        // so the next run retries.
                        if (File.Exists(target)) File.Delete(target);
                        File.Move(Path.Combine(stage, name), target);
                    }
                    return (string)root["baseVersion"];
                }
                finally { Directory.Delete(stage, true); }
            }
        }

        /// <summary>Copies the live set into last-good, but only when that set
        /// loads, so a damaged set never becomes the rollback target.</summary>
        static void KeepLastGood(string folder)
        {
            // Load failures are swallowed here; only a set that loads may overwrite last-good, and
            // a failed load skips the copy without failing the update.
            try { LegacyDefinitions.Load(folder); }
            catch (Exception ex) when (ex is InvalidDataException || ex is IOException
                || ex is UnauthorizedAccessException || ex is System.Security.Cryptography.CryptographicException
                || ex is FormatException || ex is ArgumentException) { return; }
            var dir = Path.Combine(folder, "last-good");
            Directory.CreateDirectory(dir);
            foreach (var name in Required)
            {
                var live = Path.Combine(folder, name);
                // Missing live files are skipped, so on first install last-good may hold only part
                // of a set.
                if (File.Exists(live)) File.Copy(live, Path.Combine(dir, name), true);
            }
        }

        /// <summary>
        /// This list sets both what the manifest must contain and what is committed; every name is
        /// required.
        /// </summary>
        static readonly string[] Required =
        {
            "core.evvinex", "malware.evvinex", "yara.evvinex", "heuristics.evvinex", "network.evvinex",
            "evvinex.set", "pavbases.sha256", "evvinex-manifest.json", "installed.pavdefs",
            "threat-feed.sha256", "threat-feed.yara", "threat-feed-urls.txt", "threat-feed-ips.txt",
            "cyletix-hashes-v1.txt",
        };

        public static Dictionary<string, object>[] ManifestFiles(IDictionary<string, object> root)
        {
            if (!root.TryGetValue("files", out var value)) throw new InvalidDataException("Manifest has no files list");
            // The cast fails with InvalidCastException if an entry is not a JSON object;
            // ExitCodeFor maps that to ExitBadData.
            return LegacyDefinitions.AsSequence(value).Cast<Dictionary<string, object>>().ToArray();
        }

        /// <summary>Separates a connection that is down from a bad feed or a
        /// definitions problem. A scripted updater can then tell a machine that
        /// simply has no route apart from a real fault. The codes are kept
        /// apart from 1, which stands for any other failure.</summary>
        public static int ExitCodeFor(Exception ex)
        {
            // The order matters: network types are checked first, so a WebException is never
            // classed as bad data.
            if (ex is WebException || ex is SocketException) return ExitNetwork;
            if (ex is InvalidDataException || ex is InvalidCastException || ex is InvalidOperationException
                || ex is FormatException || ex is KeyNotFoundException || ex is CryptographicException
                || ex is ArgumentException) return ExitBadData;
            // IOException includes the lock file being held by another run, which is why it counts
            // as busy rather than bad data.
            if (ex is IOException || ex is UnauthorizedAccessException) return ExitBusy;
            return ExitOther;
        }

        public const int ExitOk = 0;
        public const int ExitOther = 1;
        public const int ExitNetwork = 10;
        public const int ExitBadData = 11;
        public const int ExitBusy = 12;
        /// <summary>The publisher paused updates (autoUpdate is off in the
        /// manifest).</summary>
        public const int ExitPaused = 13;

        const string HashMismatch = "EVVINEX download hash mismatch";

        /// <summary>A one-shot definitions update for use without a console.
        /// Its outcome goes to stderr, update.log, the event log and the trace.</summary>
        public static int Run(string folder, string manifestUrl = null)
        {
            try
            {
                string version;
                try { version = Update(folder, manifestUrl); }
                catch (InvalidDataException fault) when (fault.Message.StartsWith(HashMismatch, StringComparison.Ordinal))
                {
                    // A hash mismatch can come from a feed update that is still
                    // being published while this one runs, so it gets a single
                    // retry.
                    Report(folder, true, "Definitions update retrying after: " + fault.Message);
                    // The retry is not guarded, so a second mismatch goes to the outer catch and
                    // ends as ExitBadData.
                    version = Update(folder, manifestUrl);
                }
                Report(folder, false, "Definitions update OK, set " + version);
                return ExitOk;
            }
            catch (Exception ex)
            {
                // The paused case is told apart by its exact message text, so it must stay the
                // same as the text thrown in Update.
                if (ex is InvalidDataException && ex.Message == "Publisher paused updates")
                {
                    Report(folder, true, "Definitions update skipped: publisher paused updates");
                    return ExitPaused;
                }
                Report(folder, true, "Definitions update FAILED (" + ex.GetType().Name + "): " + ex.Message + ". The previous definitions stay in use.");
                return ExitCodeFor(ex);
            }
        }

        static void Report(string folder, bool error, string message)
        {
            var line = DateTime.UtcNow.ToString("u") + (error ? " ERROR " : " INFO  ") + message;
            // Each sink has its own try, so one failing output never stops the others.
            try { Console.Error.WriteLine(line); } catch (IOException) { }
            try { Directory.CreateDirectory(folder); File.AppendAllText(Path.Combine(folder, "update.log"), line + Environment.NewLine); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException) { }
            try
            {
                // Creating an event source needs admin rights; without them the exception is
                // swallowed and only the other outputs get the line.
                if (!EventLog.SourceExists("CyleTix")) EventLog.CreateEventSource("CyleTix", "Application");
                EventLog.WriteEntry("CyleTix", message, error ? EventLogEntryType.Error : EventLogEntryType.Information, error ? 3601 : 3600);
            }
            catch (Exception ex) when (ex is InvalidOperationException || ex is System.ComponentModel.Win32Exception
                || ex is System.Security.SecurityException || ex is UnauthorizedAccessException) { }
            Trace.WriteLine(line);
        }

        static Dictionary<string, object> VerifiedManifest(byte[] manifest, byte[] signature)
        {
            // Manifests over 1 MiB are refused before signature checking or parsing.
            if (manifest.Length > 1024 * 1024 || !LegacyDefinitions.VerifySignature(manifest, signature))
                throw new InvalidDataException("EVVINEX feed signature invalid");
            return LegacyDefinitions.ParseJsonObject(Encoding.UTF8.GetString(manifest));
        }
    }
}
