/*
 * Checks the quarantine vault: QuarantineOne builds a vault under a per-test temp folder and moves
 * one file into it, and each test then lists, restores, deletes or tampers with that item. The
 * round-trip theory runs with the last constructor flag off and on.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using CyleTix.Legacy;
using Xunit;

namespace CyleTix.Tests;

public sealed class VaultTests : IDisposable
{
    readonly string _dir = Path.Combine(Path.GetTempPath(), "cyletix-vault-" + Guid.NewGuid().ToString("N"));

    public void Dispose() { try { Directory.Delete(_dir, true); } catch (IOException) { } }

    (Win7Vault vault, string file, VaultRecord record) QuarantineOne(string content, bool perItem = false)
    {
        var vault = new Win7Vault(Path.Combine(_dir, "vault"), DataProtectionScope.CurrentUser, true, perItem);
        var file = Path.Combine(_dir, "docs", "invoice.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        File.WriteAllText(file, content);
        var result = vault.QuarantineAndRemove(file, "EICAR-Test-File", "SIGNATURE", "test");
        // Any other outcome fails here, so every test starts from one quarantined item.
        Assert.Equal(VaultOutcome.Quarantined, result.Outcome);
        return (vault, file, result.Record);
    }

    [Theory, InlineData(false), InlineData(true)]
    public void QuarantineListRestoreDeleteRoundTrip(bool perItem)
    {
        var (vault, file, record) = QuarantineOne("payload", perItem);
        Assert.False(File.Exists(file));
        var listed = Assert.Single(vault.List());
        Assert.Equal(Path.GetFullPath(file), listed.OriginalPath);
        Assert.Equal("EICAR-Test-File", listed.DetectionName);
        // The stored copy lives at blobs/<Id>.blob and must not hold the original text.
        Assert.NotEqual("payload", File.ReadAllText(Path.Combine(vault.Root, "blobs", record.Id + ".blob")));

        Assert.True(vault.Restore(record.Id));
        Assert.Equal("payload", File.ReadAllText(file));
        Assert.True(vault.WasRestored(file, record.Sha256));

        Assert.True(vault.Delete(record.Id));
        Assert.Empty(vault.List());
        // A second Delete of the same id returns false.
        Assert.False(vault.Delete(record.Id));
    }

    [Fact]
    public void RestoreRefusesToOverwriteAnExistingFile()
    {
        var (vault, file, record) = QuarantineOne("payload");
        File.WriteAllText(file, "newer file");
        // Restore returns false when the original path is taken. It leaves that file untouched,
        // and the record stays "quarantined".
        Assert.False(vault.Restore(record.Id));
        Assert.Equal("newer file", File.ReadAllText(file));
        Assert.Equal("quarantined", vault.List().Single().RestoreStatus);
    }

    [Fact]
    public void TamperedBlobIsRefused()
    {
        var (vault, file, record) = QuarantineOne("payload");
        var blob = Path.Combine(vault.Root, "blobs", record.Id + ".blob");
        var bytes = File.ReadAllBytes(blob);
        // Flipping one bit of the last byte is enough: ReadStored throws CryptographicException,
        // while Restore returns false and writes nothing.
        bytes[bytes.Length - 1] ^= 0x01;
        File.WriteAllBytes(blob, bytes);
        Assert.Throws<CryptographicException>(() => vault.ReadStored(record.Id));
        Assert.False(vault.Restore(record.Id));
        Assert.False(File.Exists(file));
    }
}
