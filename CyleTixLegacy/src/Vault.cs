/*
 * Keeps copies of files in an encrypted vault directory and removes or restores the originals.
 * Each payload and its metadata are encrypted into a magic-nonce-tag envelope under one 32-byte
 * key, which is created on first use and stored DPAPI-wrapped. In index mode a single encrypted
 * index.json lists the records; in per-item mode each record lives only in its own encrypted .json
 * beside its blob. QuarantineAndRemove drives the main path: Quarantine captures the bytes, the
 * original is deleted with short retries, and a still-locked file is queued in
 * pending-removal.json and armed for removal at restart, which ProcessPendingRemovals later
 * retries. Mutations run inside Locked, which nests per thread and, outside per-item mode, holds
 * an exclusive vault.lock file across processes. Several public entry points catch the exceptions
 * IsVaultFailure accepts and report null, false, zero or an empty list instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace CyleTix.Legacy;

/// <summary>
/// Encrypted quarantine vault. Blobs use the PAVQ1 envelope (AES-GCM via
/// AesGcmCng) under a 32-byte key that is DPAPI-wrapped at .vault-key.dpapi.
/// The vault directory is ACL-protected (current user + SYSTEM) and must not
/// sit under a reparse point.
/// Restore refuses when the original path exists; every read/write fails
/// closed. Before removing an original the bytes are captured first; if the
/// read is refused (for example by Windows antivirus or source ACLs) the
/// delete is skipped rather than losing evidence.
/// Every mutation takes a cross-process lock file: a JSON index is
/// authoritative over blob scanning, the index/pending files are written
/// atomically (write-then-replace), index updates are read-modify-write under
/// the lock, read/list/WasRestored tolerate corrupt/missing state, restore
/// refuses to overwrite, and AddCaptured returns an existing record for a
/// known id instead of re-encrypting.
/// </summary>
public sealed class Win7Vault
{
    /// <summary>
    /// Monitor taken by every Locked call on this instance; Monitor is re-entrant, so nested Locked
    /// calls on one thread do not deadlock.
    /// </summary>
    readonly object _gate = new object();
    private readonly string _root;
    /// <summary>
    /// Scope used for both ProtectedData.Protect and ProtectedData.Unprotect of the key file.
    /// </summary>
    private readonly DataProtectionScope _scope;

    // Blob envelope (PAVQ1) = 5 magic + 12 nonce + 16 tag, then the payload
    const int HeaderLength = 5 + NonceLength + TagLength;
    /// <summary>
    /// With the 5 magic bytes the header is 5 + 12 + 16 = 33 bytes: the nonce starts at offset 5,
    /// the tag at offset 17 and the ciphertext at offset 33.
    /// </summary>
    const int NonceLength = 12;
    const int TagLength = 16;

    /// <summary>HRESULT 0x800700E1 (ERROR_VIRUS_INFECTED): the Windows
    /// antivirus (e.g. Microsoft Defender) blocked the read/move of a freshly
    /// infected file, so the bytes could not be captured first.</summary>
    public const int HresultVirusInfected = unchecked((int)0x800700E1);

    /// <summary>
    /// Per-item mode: there is no index and no lock file, each record's metadata is its own
    /// encrypted .json in the blob directory, and the key is cached in _heldKey.
    /// </summary>
    private readonly bool _perItem;
    /// <summary>
    /// Thread-static nesting count for Locked: the lock file is opened when the count goes from 0
    /// to 1 and closed when it returns to 0.
    /// </summary>
    [System.ThreadStatic] private static int s_lockDepth;
    /// <summary>
    /// Unwrapped key, cached only in per-item mode; LoadKey hands out clones, so callers may wipe
    /// their copy without clearing this one.
    /// </summary>
    private byte[] _heldKey;
    /// <summary>
    /// Open handle on vault.lock while this thread is inside Locked; FileShare.None keeps other
    /// processes out until the handle is disposed.
    /// </summary>
    [System.ThreadStatic] private static FileStream s_lock;
    /// <summary>
    /// Reason text from the last failed Quarantine on this thread, read by CaptureFailed; because
    /// it is thread-static, concurrent callers do not see each other's reasons.
    /// </summary>
    [System.ThreadStatic] private static string s_lastFailure;
    /// <summary>
    /// MoveFileEx flag that, with a null target, asks Windows to delete the file at the next
    /// restart.
    /// </summary>
    const int MoveFileDelayUntilReboot = 0x4;

    [System.Runtime.InteropServices.DllImport("kernel32.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode,
        SetLastError = true)]
    private static extern bool MoveFileEx(string existing, string replacement, int flags);

    /// <summary>
    /// Resolves and creates the vault directory and rejects it if it or any ancestor is a reparse
    /// point. It then optionally replaces the directory's ACL.
    /// </summary>
    public Win7Vault(string vaultDir = null, DataProtectionScope scope = DataProtectionScope.CurrentUser,
        bool applyUserAcl = true, bool perItemRecords = false)
    {
        _root = Path.GetFullPath(vaultDir ?? LegacyPaths.VaultDir);
        _scope = scope;
        _perItem = perItemRecords;
        Directory.CreateDirectory(_root);
        // Walks from the root up to the drive root; Path.GetDirectoryName returns null at the top,
        // which ends the loop. Because CreateDirectory runs first, every ancestor exists when its
        // attributes are read.
        for (string p = _root; p != null; p = Path.GetDirectoryName(p))
        {
            if ((File.GetAttributes(p) & FileAttributes.ReparsePoint) != 0) throw new IOException("Unsafe vault reparse point");
        }
        // ACL setup is skipped when the caller opts out or the platform reports Unix.
        if (!applyUserAcl || Environment.OSVersion.Platform == PlatformID.Unix)
        {
            return;
        }
        var acl = new DirectorySecurity();
        // Protecting the rule set drops every inherited entry, so after the change only the two
        // explicit rules below grant access.
        acl.SetAccessRuleProtection(true, preserveInheritance: false);
        // GetCurrent(true) returns null when the thread is not impersonating, so the process
        // identity is used in that case.
        var ident = WindowsIdentity.GetCurrent(ifImpersonating: true) ?? WindowsIdentity.GetCurrent();
        try
        {
            // Full control for the effective user and for LocalSystem, inherited by subfolders and
            // files, so blobs and metadata get the same rules.
            foreach (var sid in new[] { ident.User, new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null) })
            {
                acl.AddAccessRule(new FileSystemAccessRule(
                    sid,
                    FileSystemRights.FullControl,
                    InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                    PropagationFlags.None,
                    AccessControlType.Allow));
            }
            new DirectoryInfo(_root).SetAccessControl(acl);
        }
        finally
        {
            ident?.Dispose();
        }
    }

    public string Root => _root;
    string BlobDir => Path.Combine(_root, "blobs");
    string IndexPath => Path.Combine(_root, "index.json");
    string PendingRemovalPath => Path.Combine(_root, "pending-removal.json");

    /// <summary>
    /// Prefers id.blob; id.bin is chosen only when the .blob file is absent and the .bin file
    /// exists. Otherwise the .blob path is returned even if nothing is there, so callers still
    /// check that it exists.
    /// </summary>
    string BlobPath(string id) =>
        !File.Exists(Path.Combine(BlobDir, id + ".blob")) && File.Exists(Path.Combine(BlobDir, id + ".bin"))
            ? Path.Combine(BlobDir, id + ".bin")
            : Path.Combine(BlobDir, id + ".blob");

    /// <summary>
    /// Runs the action under the instance monitor and, outside per-item mode, under an exclusive
    /// handle on vault.lock shared with other processes. Nested calls on the same thread reuse the
    /// handle already held.
    /// </summary>
    T Locked<T>(Func<T> action)
    {
        lock (_gate)
        {
        // Per-item mode relies on the monitor alone and never opens the lock file.
        if (_perItem) return action();
        if (s_lockDepth == 0)
        {
            string lockPath = Path.Combine(_root, "vault.lock");
            // Retries the open every 50 ms while another holder has the file. The IOException on
            // attempt 200 escapes, so a waiter gives up after about 10 seconds of sleeping.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    s_lock = new FileStream(lockPath, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    break;
                }
                catch (IOException) when (attempt < 200)
                {
                    Thread.Sleep(50);
                }
            }
        }
        s_lockDepth++;
        try
        {
            return action();
        }
        finally
        {
            // Only the outermost call releases the lock file, whether the action returned or
            // threw.
            if (--s_lockDepth == 0)
            {
                s_lock?.Dispose();
                s_lock = null;
            }
        }
        }
    }

    /// <summary>
    /// Per-item mode unwraps the key once and returns a clone of the cached copy; index mode reads
    /// and unwraps the key file on every call.
    /// </summary>
    byte[] LoadKey() => _perItem ? (byte[])(_heldKey ?? (_heldKey = ReadKey())).Clone() : ReadKey();
    /// <summary>
    /// Creates the key on first use, then always unwraps what is on disk, so the returned bytes are
    /// the stored key even right after creation.
    /// </summary>
    byte[] ReadKey()
    {
        return Locked(() =>
        {
            string keyPath = Path.Combine(_root, ".vault-key.dpapi");
            if (!File.Exists(keyPath))
            {
                var key = new byte[32];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(key);
                }
                try
                {
                    byte[] blob = System.Security.Cryptography.ProtectedData.Protect(key, null, _scope);
                    // CreateNew throws IOException if the file already exists, instead of
                    // replacing a key that existing blobs depend on.
                    using (var fs = new FileStream(keyPath, FileMode.CreateNew)) fs.Write(blob, 0, blob.Length);
                }
                finally
                {
                    Array.Clear(key, 0, key.Length); // plaintext key leaves memory now that it is DPAPI-wrapped
                }
            }
            byte[] raw = System.Security.Cryptography.ProtectedData.Unprotect(File.ReadAllBytes(keyPath), null, _scope);
            // A key file that unwraps to anything other than 32 bytes is rejected.
            if (raw.Length != 32) throw new CryptographicException("Invalid vault key");
            return raw;
        });
    }

    /// <summary>
    /// Uses a fresh random 12-byte nonce on every call and passes Magic to AesGcmCng.Encrypt as its
    /// final argument. For example, a 100-byte payload gives a 133-byte envelope.
    /// </summary>
    byte[] EncryptBlob(byte[] bytes)
    {
        var key = LoadKey();
        var envelope = new byte[HeaderLength + bytes.Length];
        var iv = new byte[NonceLength];
        var tag = new byte[TagLength];
        using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(iv);
        try
        {
            // The ciphertext is written straight into the envelope at offset 33; the header bytes
            // are filled in afterwards.
            AesGcmCng.Encrypt(key, iv, bytes, envelope, HeaderLength, tag, Magic);
            Buffer.BlockCopy(Magic, 0, envelope, 0, Magic.Length);
            Buffer.BlockCopy(iv, 0, envelope, Magic.Length, NonceLength);
            Buffer.BlockCopy(tag, 0, envelope, Magic.Length + NonceLength, TagLength);
            return envelope;
        }
        finally
        {
            Array.Clear(key, 0, key.Length); // wipe this copy of the key once used
        }
    }

    // Accepts the PAVQ1 envelope only.
    public byte[] ReadBlobBytes(string blobPath)
    {
        var envelope = File.ReadAllBytes(blobPath);
        // Length and magic are checked before the key is loaded, so a file shorter than 33 bytes
        // or without the PAVQ1 prefix fails at once. A 33-byte envelope decrypts to an empty
        // payload.
        if (envelope.Length < HeaderLength || !Magic.SequenceEqual(envelope.Take(Magic.Length)))
            throw new CryptographicException("Not a vault envelope");
        var key = LoadKey();
        var iv = new byte[NonceLength];
        var tag = new byte[TagLength];
        // Sized to the ciphertext length; Decrypt fills it with the plaintext, and that is what
        // gets returned.
        var cipher = new byte[envelope.Length - HeaderLength];
        Buffer.BlockCopy(envelope, Magic.Length, iv, 0, NonceLength);
        Buffer.BlockCopy(envelope, Magic.Length + NonceLength, tag, 0, TagLength);
        try
        {
            // Passes the same Magic final argument that EncryptBlob used.
            AesGcmCng.Decrypt(key, iv, envelope, HeaderLength, cipher.Length, tag, cipher, Magic);
            return cipher;
        }
        finally
        {
            Array.Clear(key, 0, key.Length);
        }
    }

    /// <summary>
    /// Sorted newest first by QuarantinedUtc; a locked, corrupt or unreadable store yields an empty
    /// list rather than an exception.
    /// </summary>
    public IReadOnlyList<VaultRecord> List()
    {
        try
        {
            return LoadRecords().OrderByDescending(r => r.QuarantinedUtc).ToList();
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            return Array.Empty<VaultRecord>();
        }
    }

    public int Count
    {
        get
        {
            // Index mode counts the records that load. Per-item mode counts .json files without
            // decrypting them, so unreadable ones are included.
            if (!_perItem) return List().Count;
            if (!Directory.Exists(BlobDir)) return 0;
            return Directory.GetFiles(BlobDir, "*.json").Length;
        }
    }

    /// <summary>
    /// Reads under the lock and validates every record: the id must be a 32-hex-digit Guid in N
    /// format and the original path must be fully qualified. One invalid record fails the whole
    /// load with InvalidDataException.
    /// </summary>
    List<VaultRecord> LoadRecords()
    {
        return Locked(() =>
        {
        // A missing index means an empty vault, not an error.
        if (!_perItem && !File.Exists(IndexPath)) return new List<VaultRecord>();
        List<VaultRecord> records = _perItem ? LoadPerItem() : VaultJson.ParseRecords(ReadBlobBytes(IndexPath));
        if (records.Any(r => !Guid.TryParseExact(r.Id, "N", out _) || !IsFullyQualified(r.OriginalPath)))
            throw new InvalidDataException("Invalid vault metadata");
        return records;
        });
    }
    /// <summary>
    /// Decrypts each .json metadata file in the blob directory; a file that fails to read or parse
    /// is skipped with a trace warning instead of failing the whole list.
    /// </summary>
    List<VaultRecord> LoadPerItem()
    {
        var records = new List<VaultRecord>();
        if (!Directory.Exists(BlobDir)) return records;
        foreach (string meta in Directory.GetFiles(BlobDir, "*.json"))
        {
            try { records.Add(VaultJson.ParseRecord(ReadBlobBytes(meta))); }
            catch (Exception ex) when (IsVaultFailure(ex)) { System.Diagnostics.Trace.TraceWarning("Vault record skipped: " + ex.GetType().Name); }
        }
        return records;
    }

    /// <summary>
    /// Index mode rewrites the full index from records. Per-item mode writes only the changed
    /// record and does nothing when changed is null.
    /// </summary>
    void Save(List<VaultRecord> records, VaultRecord changed = null)
    {
        if (!_perItem) WriteEncryptedAtomic(IndexPath, VaultJson.Records(records));
        // Per-item mode has no index: a changed record is rewritten in its own metadata file.
        else if (changed != null) WriteEncryptedAtomic(Path.Combine(BlobDir, changed.Id + ".json"), VaultJson.Record(changed));
    }

    // Atomic encrypted write: payload to a sibling, then replace (or
    // move into place); fresh IV per write, parent ACL unchanged.
    void WriteEncryptedAtomic(string path, byte[] bytes)
    {
        // A unique sibling name, so temp files never collide; keeping it in the same directory
        // keeps Replace and Move on one volume.
        var temp = path + ".next-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(temp, EncryptBlob(bytes));
            // File.Replace swaps in the new content when the target exists, and Move handles the
            // first write; either way the target itself is never opened for writing.
            if (File.Exists(path)) File.Replace(temp, path, null);
            else File.Move(temp, path);
        }
        finally
        {
            // The temp file is still present only when something failed before it was moved into
            // place.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }

    /// <summary>
    /// Captures the file without touching the original. Returns null when the path is empty or
    /// missing, or when capture fails; in the failure case s_lastFailure holds the classified
    /// reason.
    /// </summary>
    public VaultRecord Quarantine(string filePath, string detectionName, string verdict, string sourceScanId)
    {
        // Cleared first, so CaptureFailed never reports a reason left over from an earlier call on
        // this thread.
        s_lastFailure = null;
        try
        {
            if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath)) return null;
            // The bytes are read with shared access before anything is removed, so a file another
            // process holds open can still be captured.
            return AddCaptured(ReadAllBytesShared(filePath), Path.GetFullPath(filePath),
                detectionName, verdict, sourceScanId, null, null);
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            s_lastFailure = ClassifyVaultReadFailure(ex);
            return null;
        }
    }

    /// <summary>
    /// Capture an already-read payload into the vault.
    /// An explicit id that is already recorded returns that record and never rewrites it.
    /// </summary>
    public VaultRecord AddCaptured(byte[] bytes, string originalPath, string detectionName,
        string verdict, string sourceScanId, string id, DateTime? quarantinedUtc) =>
        Locked(() =>
        {
            // Per-item mode with a new id needs no existing records: there is no index, and a new
            // Guid cannot collide.
            var records = _perItem && id == null ? new List<VaultRecord>() : LoadRecords();
            var prior = id == null ? null : records.FirstOrDefault(r => r.Id == id);
            // A known explicit id returns the stored record unchanged, so importing the same id
            // again neither re-encrypts nor duplicates it.
            if (prior != null) return prior;
            Directory.CreateDirectory(BlobDir);
            var record = new VaultRecord
            {
                Id = id ?? Guid.NewGuid().ToString("N"),
                OriginalPath = originalPath,
                FileName = Path.GetFileName(originalPath),
                Size = bytes.Length,
                Sha256 = Sha256Hex(bytes),
                DetectionName = string.IsNullOrEmpty(detectionName) ? "Manually added" : detectionName,
                Verdict = string.IsNullOrEmpty(verdict) ? "MANUAL" : verdict,
                QuarantinedUtc = quarantinedUtc ?? DateTime.UtcNow,
                SourceScanId = sourceScanId ?? "",
                RestoreStatus = "quarantined",
            };
            // The payload blob is written before any metadata that refers to it.
            File.WriteAllBytes(Path.Combine(BlobDir, record.Id + ".blob"), EncryptBlob(bytes));
            if (_perItem)
            {
                // Per-item metadata is written directly, and in this mode it is the only copy of
                // the record.
                File.WriteAllBytes(Path.Combine(BlobDir, record.Id + ".json"), EncryptBlob(VaultJson.Record(record)));
            }
            else
            {
                // Index mode also keeps an atomically written per-record .json beside the blob, in
                // addition to the index.
                WriteEncryptedAtomic(Path.Combine(BlobDir, record.Id + ".json"), VaultJson.Record(record));
            }
            records.Add(record);
            // Without a changed record, Save does nothing in per-item mode; in index mode it
            // persists the list with the new record appended.
            Save(records);
            return record;
        });

    /// <summary>
    /// Order of steps: validate the path, capture the file into the vault, delete the original with
    /// retries, and as a last resort queue it for removal at restart. The original is deleted only
    /// after its bytes are in the vault.
    /// </summary>
    public VaultActionResult QuarantineAndRemove(string filePath, string detectionName,
        string verdict, string sourceScanId)
    {
        if (string.IsNullOrWhiteSpace(filePath))
            return new VaultActionResult(VaultOutcome.Skipped, null, "no path");
        try
        {
            // A file that is already gone before capture is reported as AlreadyRemoved, with no
            // record.
            if (!File.Exists(filePath))
                return new VaultActionResult(VaultOutcome.AlreadyRemoved, null, "file was already removed");
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            return new VaultActionResult(VaultOutcome.Failed, null, ex.GetType().Name + ": " + ex.Message);
        }
        var record = Quarantine(filePath, detectionName, verdict, sourceScanId);
        // Capture failed, so the original is left in place; CaptureFailed chooses between already
        // removed, antivirus block and plain capture failure.
        if (record == null)
        {
            return CaptureFailed(filePath);
        }

        // Clears read-only and similar attributes so they do not block Delete; a failure here is
        // ignored and left to the delete attempts.
        try { File.SetAttributes(filePath, FileAttributes.Normal); } catch (Exception ex) when (IsVaultFailure(ex)) { }
        Exception lastError = null;
        // Three attempts, after waits of 0, 120 and 300 ms (about 420 ms in total), to outlast
        // short-lived handles.
        foreach (int delayMs in new[] { 0, 120, 300 })
        {
            if (delayMs > 0) System.Threading.Thread.Sleep(delayMs);
            try
            {
                File.Delete(filePath);
                return new VaultActionResult(VaultOutcome.Quarantined, record, null);
            }
            catch (FileNotFoundException)
            {
                // A file that vanished between capture and delete counts as removed.
                return new VaultActionResult(VaultOutcome.Quarantined, record, null);
            }
            catch (DirectoryNotFoundException)
            {
                return new VaultActionResult(VaultOutcome.Quarantined, record, null);
            }
            catch (Exception ex) when (IsVaultFailure(ex))
            {
                // Only the last failure is kept; it shapes the message if every attempt fails.
                lastError = ex;
            }
        }

        // Fallback: queue the original in the pending-removal list and arm
        // MoveFileEx(DELAY_UNTIL_REBOOT) so Windows removes it at restart; if
        // the queue cannot be persisted, the vault copy is dropped again and
        // the action is reported as failed.
        if (TrySchedule(filePath))
        {
            return new VaultActionResult(VaultOutcome.PendingRemoval, record,
                "locked by another process (" + lastError?.GetType().Name +
                "); captured in vault, will be removed on restart");
        }

        // The restart queue could not be saved, so the vault copy is deleted and the original
        // stays where it was, with no record left for it.
        Delete(record.Id);
        return new VaultActionResult(VaultOutcome.Failed, null,
            "could not persist restart removal queue; " +
            (lastError is UnauthorizedAccessException
                ? "access denied (no permission to remove the original)"
                : "file locked by another process (" + lastError?.GetType().Name + ")"));
    }

    /// <summary>
    /// Checks the path again: a file that vanished during the failed capture is AlreadyRemoved.
    /// Otherwise the reason from Quarantine is used, and the HRESULT text that
    /// ClassifyVaultReadFailure embeds selects VirusInfected.
    /// </summary>
    VaultActionResult CaptureFailed(string filePath)
    {
        try
        {
            if (!File.Exists(filePath))
                return new VaultActionResult(VaultOutcome.AlreadyRemoved, null, "file was already removed");
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { }
        string reason = s_lastFailure ?? "could not read the file into the vault (unreadable)";
        var outcome = reason.IndexOf("0x800700E1", StringComparison.OrdinalIgnoreCase) >= 0
            ? VaultOutcome.VirusInfected
            : VaultOutcome.CaptureFailed;
        return new VaultActionResult(outcome, null, reason);
    }
    /// <summary>
    /// The result depends on the queue write alone; MoveFileEx is called afterwards, and its return
    /// value does not change the outcome.
    /// </summary>
    bool TrySchedule(string filePath)
    {
        try
        {
            // The full path is queued so the entry matches the record's OriginalPath, which
            // LoadPending requires.
            EnqueuePendingRemoval(Path.GetFullPath(filePath));
            MoveFileEx(filePath, null, MoveFileDelayUntilReboot);
            return true;
        }
        catch (Exception ex) when (IsVaultFailure(ex))
        {
            return false;
        }
    }

    /// <summary>Human-readable reason the bytes could not be captured into the
    /// vault. Windows antivirus refusing a fresh infection's read/move surfaces
    /// as HRESULT 0x800700E1 (ERROR_VIRUS_INFECTED) and, without this
    /// translation, is indistinguishable from a benign unreadable file.</summary>
    public static string ClassifyVaultReadFailure(Exception ex)
    {
        // Tested before the type checks, so a matching HRESULT gets the antivirus message whatever
        // the exception type; CaptureFailed searches for this HRESULT text.
        if (ex.HResult == HresultVirusInfected)
            return "blocked by Windows antivirus (HRESULT 0x800700E1); CyleTix did not capture bytes";
        if (ex is UnauthorizedAccessException)
            return "access denied reading source into vault";
        if (ex is IOException)
            return "I/O error reading source into vault (" + ex.GetType().Name + ")";
        return ex.GetType().Name;
    }

    /// <summary>Restore a quarantined file to its exact original path (no-overwrite).</summary>
    public bool Restore(string id)
    {
        try
        {
            // All steps run under one lock, so the record cannot change between the lookup, the
            // status write and the file creation.
            return Locked(() =>
            {
            var records = LoadRecords();
            var record = records.FirstOrDefault(r => r.Id == id);
            if (record == null) return false;
            string blobPath = BlobPath(id);
            if (!File.Exists(blobPath)) return false;
            if (File.Exists(record.OriginalPath)) return false; // never clobber

            byte[] bytes = ReadBlobBytes(blobPath);
            // A blob whose decrypted content no longer matches the recorded SHA-256 is never
            // written out.
            if (!string.Equals(Sha256Hex(bytes), record.Sha256, StringComparison.OrdinalIgnoreCase)) return false;

            // Recreates the original folder if it was removed after quarantine.
            Directory.CreateDirectory(Path.GetDirectoryName(record.OriginalPath));
            string prior = record.RestoreStatus;
            // The status is saved as restored before the file is written, and rolled back below if
            // the write throws.
            record.RestoreStatus = "restored";
            Save(records, record);
            try
            {
                // CreateNew also refuses a file that appeared after the existence check above.
                using (var fs = new FileStream(record.OriginalPath, FileMode.CreateNew, FileAccess.Write))
                    fs.Write(bytes, 0, bytes.Length);
            }
            catch
            {
                record.RestoreStatus = prior;
                Save(records, record);
                // Rethrown after the rollback is saved, so the outer filter turns it into false.
                throw;
            }
            return true;
            });
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { return false; }
    }

    public bool Delete(string id)
    {
        try
        {
            return Locked(() =>
            {
            var records = _perItem ? new List<VaultRecord>() : LoadRecords();
            // Per-item mode checks the id format and that its metadata file exists; index mode
            // needs the id in the index. Unknown ids return false without touching disk.
            bool known = _perItem ? Guid.TryParseExact(id, "N", out _) && File.Exists(Path.Combine(BlobDir, id + ".json")) : records.Any(r => r.Id == id);
            if (!known) return false;

            string blobPath = BlobPath(id);
            if (File.Exists(blobPath)) File.Delete(blobPath);
            // Metadata is deleted in both modes; File.Delete does nothing when the file is absent.
            File.Delete(Path.Combine(BlobDir, id + ".json"));

            records.RemoveAll(r => r.Id == id);
            // In per-item mode the list is empty and Save writes nothing; in index mode the index
            // is rewritten without the record.
            Save(records);
            return true;
            });
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { return false; }
    }

    /// <summary>Decrypted bytes of a quarantined record (for rescanning;
    /// the bytes are not written back to disk here).</summary>
    public byte[] ReadStored(string id)
    {
        // N format allows only 32 hex digits, so the id cannot carry separators that would lead
        // out of the blob directory. Errors from the read reach the caller.
        if (!Guid.TryParseExact(id, "N", out _)) throw new ArgumentException("Invalid vault id");
        return ReadBlobBytes(BlobPath(id));
    }

    /// <summary>
    /// True when the path has a record in this vault that was restored
    /// (same content + original path, status restored).
    /// </summary>
    public bool WasRestored(string path, string sha256)
    {
        // Normalized the same way Quarantine stores OriginalPath; paths and hashes compare
        // case-insensitively. Any failure inside List makes the result false.
        string full = Path.GetFullPath(path);
        return List().Any(r => r.RestoreStatus == "restored"
            && string.Equals(r.Sha256, sha256, StringComparison.OrdinalIgnoreCase)
            && string.Equals(r.OriginalPath, full, StringComparison.OrdinalIgnoreCase));
    }

    // ----- restart-scheduled pending-removal queue -------------------------
    List<string> LoadPending()
    {
        try
        {
            if (!File.Exists(PendingRemovalPath)) return new List<string>();
            var records = LoadRecords();
            // Keeps only queued paths that still match a record in quarantined status, so restored
            // or deleted records drop out of the queue. Any failure, including an unreadable
            // index, yields an empty queue.
            return VaultJson.ParseStrings(ReadBlobBytes(PendingRemovalPath)).Where(p => records.Any(r => r.RestoreStatus=="quarantined" && string.Equals(r.OriginalPath,p,StringComparison.OrdinalIgnoreCase))).ToList();
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { return new List<string>(); }
    }

    void SavePending(List<string> list)
    {
        // Entries that differ only in case are collapsed before the atomic encrypted write.
        WriteEncryptedAtomic(PendingRemovalPath, VaultJson.Strings(list.Distinct(StringComparer.OrdinalIgnoreCase).ToList()));
    }

    void EnqueuePendingRemoval(string path)
    {
        // The queue is read, changed and written under one lock so concurrent enqueues are not
        // lost. If the queue could not be read, LoadPending returned an empty list and this write
        // replaces the file with just the new path.
        Locked(() =>
        {
            var list = LoadPending();
            if (!list.Contains(path, StringComparer.OrdinalIgnoreCase)) list.Add(path);
            SavePending(list);
            return true;
        });
    }

    /// <summary>
    /// Counts the entries left after the record filter that LoadPending applies.
    /// </summary>
    public int PendingRemovalCount => LoadPending().Count;

    /// <summary>
    /// Re-attempt delete of files whose removal was queued with
    /// MoveFileEx(DELAY_UNTIL_REBOOT). Returns how many were removed or are
    /// already gone. A file is deleted only while its content still matches a
    /// quarantined record; entries that fail again stay queued.
    /// </summary>
    public int ProcessPendingRemovals()
    {
        // The queue is read, worked and written back under one lock, so a path queued meanwhile
        // is not overwritten.
        try
        {
        return Locked(() =>
        {
        var pending = LoadPending();
        if (pending.Count == 0) return 0;
        int removed = 0;
        var still = new List<string>();
        // List swallows its own failures, so an unreadable store here gives no records and no path
        // is deleted.
        var records = List();
        foreach (var path in pending)
        {
            try
            {
                // A path that is already gone counts as removed and leaves the queue.
                if (!File.Exists(path))
                {
                    removed++;
                    continue;
                }
                var rec = records.FirstOrDefault(r => r.RestoreStatus=="quarantined" && string.Equals(r.OriginalPath,path,StringComparison.OrdinalIgnoreCase));
                // The file is deleted only if a quarantined record still has this path and the
                // current content hashes to the recorded SHA-256. Otherwise the entry is skipped
                // and, since it is not added to still, leaves the queue.
                if (rec == null || !string.Equals(Sha256Hex(ReadAllBytesShared(path)), rec.Sha256, StringComparison.OrdinalIgnoreCase)) continue;
                File.SetAttributes(path, FileAttributes.Normal);
                File.Delete(path);
                removed++;
            }
            catch (Exception ex) when (IsVaultFailure(ex))
            {
                // Only paths whose check or delete threw stay queued for a later call.
                still.Add(path);
            }
        }
        // The nested Locked reuses the held lock. A failed save is ignored, which leaves the
        // previous queue on disk, and the count is still returned.
        try { Locked(() => { SavePending(still); return true; }); }
        catch (Exception ex) when (IsVaultFailure(ex)) { }
        return removed;
        });
        }
        catch (Exception ex) when (IsVaultFailure(ex)) { return 0; }
    }

    /// <summary>
    /// Lowercase 64-character hex digest; callers compare it case-insensitively.
    /// </summary>
    public static string Sha256Hex(byte[] bytes)
    {
        using (var sha = System.Security.Cryptography.SHA256.Create())
            return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant();
    }

    /// <summary>Failure classes the vault treats as fail-closed state (IO
    /// contention, ACL/DPAPI denial, corrupt index, invalid metadata) instead
    /// of process-fatal exceptions.</summary>
    public static bool IsVaultFailure(Exception ex) =>
        ex is IOException || ex is UnauthorizedAccessException || ex is CryptographicException
        || ex is InvalidDataException || ex is ArgumentException || ex is NotSupportedException
        || ex is InvalidOperationException || ex is FormatException || ex is System.Security.SecurityException
        || ex is OutOfMemoryException;

    /// <summary>
    /// Five ASCII bytes at the start of every envelope, also passed to AesGcmCng on encrypt and
    /// decrypt.
    /// </summary>
    static readonly byte[] Magic = Encoding.ASCII.GetBytes("PAVQ1");

    // Opens with permissive sharing so files that other processes hold open
    // can still be read.
    static byte[] ReadAllBytesShared(string path)
    {
        // Read, Write and Delete sharing lets the open succeed even while other handles with those
        // accesses are open.
        using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete))
        using (var ms = new MemoryStream())
        {
            fs.CopyTo(ms);
            return ms.ToArray();
        }
    }

    /// <summary>
    /// Accepts a drive path such as C:\dir\f.exe or a UNC path starting with two backslashes; on
    /// platforms with '/' separators, a leading '/' also passes. C:f.exe and dir\f.exe fail.
    /// </summary>
    static bool IsFullyQualified(string path) => path.Length >= 3 && ((char.IsLetter(path[0]) && path[1] == ':' && path[2] == '\\') || path.StartsWith(@"\\", StringComparison.Ordinal)) || (Path.DirectorySeparatorChar == '/' && path.StartsWith("/", StringComparison.Ordinal));
}

/// <summary>
/// Converts records and path lists to and from UTF-8 JSON through string-keyed maps; the vault
/// encrypts these bytes before they reach disk.
/// </summary>
internal static class VaultJson
{
    /// <summary>
    /// A new serializer for each call, with the length limit raised so large indexes are not
    /// rejected.
    /// </summary>
    static JavaScriptSerializer Serializer() => new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

    public static byte[] Record(VaultRecord r) => Encoding.UTF8.GetBytes(Serializer().Serialize(ToMap(r)));
    public static byte[] Records(IEnumerable<VaultRecord> records) => Encoding.UTF8.GetBytes(Serializer().Serialize(records.Select(ToMap).ToList()));
    public static byte[] Strings(List<string> values) => Encoding.UTF8.GetBytes(Serializer().Serialize(values));
    public static List<string> ParseStrings(byte[] json) => Serializer().Deserialize<List<string>>(Encoding.UTF8.GetString(json)) ?? new List<string>();
    public static List<VaultRecord> ParseRecords(byte[] json) => (Serializer().Deserialize<List<Dictionary<string, object>>>(Encoding.UTF8.GetString(json)) ?? new List<Dictionary<string, object>>()).Select(FromMap).ToList();
    public static VaultRecord ParseRecord(byte[] json) => FromMap(Serializer().Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(json)));
    /// <summary>
    /// Missing or non-string text fields become empty strings, while Size must be present and
    /// numeric. QuarantinedUtc is read as UTC whether or not it carries a zone marker.
    /// </summary>
    static VaultRecord FromMap(Dictionary<string, object> m) => new VaultRecord
    {
        Id = Text(m, "Id"), OriginalPath = Text(m, "OriginalPath"), FileName = Text(m, "FileName"),
        Size = Convert.ToInt64(m["Size"], CultureInfo.InvariantCulture), Sha256 = Text(m, "Sha256"),
        DetectionName = Text(m, "DetectionName"), Verdict = Text(m, "Verdict"),
        QuarantinedUtc = DateTime.Parse(Text(m, "QuarantinedUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal),
        SourceScanId = Text(m, "SourceScanId"), RestoreStatus = Text(m, "RestoreStatus")
    };
    static string Text(Dictionary<string, object> map, string name) => map.TryGetValue(name, out var o) && o is string s ? s : "";

    /// <summary>
    /// QuarantinedUtc is written in UTC with seven fractional digits and a trailing Z, the form
    /// FromMap parses back.
    /// </summary>
    static Dictionary<string, object> ToMap(VaultRecord r) => new Dictionary<string, object>
    {
        ["Id"] = r.Id, ["OriginalPath"] = r.OriginalPath, ["FileName"] = r.FileName, ["Size"] = r.Size,
        ["Sha256"] = r.Sha256, ["DetectionName"] = r.DetectionName, ["Verdict"] = r.Verdict,
        ["QuarantinedUtc"] = r.QuarantinedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fffffffZ", CultureInfo.InvariantCulture), ["SourceScanId"] = r.SourceScanId, ["RestoreStatus"] = r.RestoreStatus
    };
}
