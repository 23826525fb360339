/*
 * Runs one AES-GCM encrypt or decrypt call through the Windows CNG API. Encrypt and Decrypt both
 * funnel into Run. Run opens an AES provider, switches it to GCM chaining and imports the raw key.
 * It pins the nonce, associated data, tag and data buffers so native code can read and write them,
 * then makes a single CNG call. Every handle and pin is released in its finally block. No state is
 * shared between calls.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Cryptography;

namespace CyleTix.Legacy;

/// <summary>AES-GCM through bcrypt.dll directly.</summary>
internal static class AesGcmCng
{
    /// <summary>
    /// The NTSTATUS code CNG returns when a GCM tag does not verify; Run matches it before the
    /// general status check.
    /// </summary>
    private const uint AuthTagMismatch = 0xC000A002;

    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern uint BCryptOpenAlgorithmProvider(out IntPtr algorithm, string id, string? implementation, int flags);
    [DllImport("bcrypt.dll", CharSet = CharSet.Unicode)]
    private static extern uint BCryptSetProperty(IntPtr handle, string name, byte[] value, int size, int flags);
    [DllImport("bcrypt.dll")]
    private static extern uint BCryptGenerateSymmetricKey(IntPtr algorithm, out IntPtr key, IntPtr keyObject, int keyObjectSize, byte[] secret, int secretSize, int flags);
    [DllImport("bcrypt.dll")]
    private static extern uint BCryptEncrypt(IntPtr key, IntPtr input, int inputSize, ref AuthInfo info, IntPtr iv, int ivSize, IntPtr output, int outputSize, out int written, int flags);
    [DllImport("bcrypt.dll")]
    private static extern uint BCryptDecrypt(IntPtr key, IntPtr input, int inputSize, ref AuthInfo info, IntPtr iv, int ivSize, IntPtr output, int outputSize, out int written, int flags);
    [DllImport("bcrypt.dll")]
    private static extern uint BCryptDestroyKey(IntPtr key);
    [DllImport("bcrypt.dll")]
    private static extern uint BCryptCloseAlgorithmProvider(IntPtr algorithm, int flags);

    /// <summary>
    /// Writes plain.Length bytes of ciphertext into cipher starting at cipherOffset; for example, a
    /// 100-byte plain with cipherOffset 12 fills cipher[12..111]. CNG writes the computed tag into
    /// tag, whose length sets the tag size.
    /// </summary>
    public static void Encrypt(byte[] key, byte[] nonce, byte[] plain, byte[] cipher, int cipherOffset, byte[] tag, byte[] aad)
        => Run(key, nonce, plain, 0, plain.Length, cipher, cipherOffset, tag, aad, encrypt: true);

    /// <summary>
    /// Here tag is an input holding the expected tag; a mismatch surfaces as a
    /// CryptographicException before any caller can use plain.
    /// </summary>
    public static void Decrypt(byte[] key, byte[] nonce, byte[] cipher, int cipherOffset, int cipherLength, byte[] tag, byte[] plain, byte[] aad)
        => Run(key, nonce, cipher, cipherOffset, cipherLength, plain, 0, tag, aad, encrypt: false);

    private static void Run(byte[] key, byte[] nonce, byte[] input, int inputOffset, int length, byte[] output, int outputOffset, byte[] tag, byte[] aad, bool encrypt)
    {
        // This sits outside the try because there is nothing to clean up yet if opening fails.
        Check(BCryptOpenAlgorithmProvider(out IntPtr algorithm, "AES", null, 0));
        IntPtr symmetricKey = IntPtr.Zero;
        var pins = new List<GCHandle>();
        // Every pinned handle is recorded, so the finally block frees it even if a later pin or
        // CNG call throws.
        IntPtr Pin(byte[] data) { var handle = GCHandle.Alloc(data, GCHandleType.Pinned); pins.Add(handle); return handle.AddrOfPinnedObject(); }
        try
        {
            // CNG string properties are null-terminated UTF-16, so the explicit terminator is
            // included in mode.Length.
            byte[] mode = System.Text.Encoding.Unicode.GetBytes("ChainingModeGCM\0");
            Check(BCryptSetProperty(algorithm, "ChainingMode", mode, mode.Length, 0));
            // A null key-object buffer of size zero lets CNG allocate the key object memory
            // itself.
            Check(BCryptGenerateSymmetricKey(algorithm, out symmetricKey, IntPtr.Zero, 0, key, key.Length, 0));
            var info = new AuthInfo
            {
                Size = Marshal.SizeOf<AuthInfo>(), Version = 1,
                Nonce = Pin(nonce), NonceLength = nonce.Length,
                AuthData = Pin(aad), AuthDataLength = aad.Length,
                Tag = Pin(tag), TagLength = tag.Length
            };
            IntPtr inPtr = IntPtr.Zero, outPtr = IntPtr.Zero;
            // An empty payload passes null pointers with size zero, and only the nonce, associated
            // data and tag get pinned; GCM still produces or checks a tag over the associated
            // data.
            if (length > 0)
            {
                Pin(input); Pin(output);
                inPtr = Marshal.UnsafeAddrOfPinnedArrayElement(input, inputOffset);
                outPtr = Marshal.UnsafeAddrOfPinnedArrayElement(output, outputOffset);
            }
            // The IV argument stays null because the GCM nonce travels in AuthInfo. The output
            // size equals the input size because GCM adds no padding.
            uint status = encrypt
                ? BCryptEncrypt(symmetricKey, inPtr, length, ref info, IntPtr.Zero, 0, outPtr, length, out _, 0)
                : BCryptDecrypt(symmetricKey, inPtr, length, ref info, IntPtr.Zero, 0, outPtr, length, out _, 0);
            if (status == AuthTagMismatch) throw new CryptographicException("Vault data failed its integrity check");
            Check(status);
        }
        finally
        {
            foreach (var handle in pins) handle.Free();
            // The key is destroyed before its provider is closed, since the key was created from
            // that provider.
            if (symmetricKey != IntPtr.Zero) BCryptDestroyKey(symmetricKey);
            BCryptCloseAlgorithmProvider(algorithm, 0);
        }
    }

    private static void Check(uint status)
    {
        if (status != 0) throw new CryptographicException($"CNG failure 0x{status:X8}", new Win32Exception((int)status));
    }

    /// <summary>
    /// Mirrors the CNG authenticated-cipher info structure field for field. The MAC context, AAD
    /// length, data length and flags stay zero, so no chaining across calls is requested.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct AuthInfo
    {
        public int Size;
        public int Version;
        public IntPtr Nonce;
        public int NonceLength;
        public IntPtr AuthData;
        public int AuthDataLength;
        public IntPtr Tag;
        public int TagLength;
        public IntPtr MacContext;
        public int MacContextLength;
        public int AadLength;
        public long DataLength;
        public int Flags;
    }
}
