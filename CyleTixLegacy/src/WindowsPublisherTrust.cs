using System;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Microsoft.Win32.SafeHandles;

namespace CyleTix.Legacy;

/// <summary>Authenticode check through Windows' own trust provider (wintrust.dll).</summary>
internal static class WindowsPublisherTrust
{
    /// <summary>WINTRUST_ACTION_GENERIC_VERIFY_V2, the Authenticode policy.</summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const int UiNone = 2, ChoiceFile = 1, StateActionVerify = 1, StateActionClose = 2;

    /// <summary>WINTRUST_FILE_INFO.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct TrustFile { public int Size; public string Path; public IntPtr File; public IntPtr KnownSubject; }

    /// <summary>WINTRUST_DATA as Windows 7 defines it.</summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public IntPtr PolicyCallbackData, SipClientData; public int UiChoice, RevocationChecks, UnionChoice;
        public IntPtr File; public int StateAction; public IntPtr StateData, UrlReference; public int ProvFlags, UiContext;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr stateData);
    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr provData, int signer, bool counterSigner, int counterSignerIndex);
    [DllImport("wintrust.dll")]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, int certificate);

    /// <summary>True only when the file behind <paramref name="handle"/> carries an Authenticode
    /// signature that Windows verifies and whose signer is Microsoft Windows.</summary>
    public static bool IsMicrosoftWindows(string path, SafeFileHandle handle)
    {
        var file = new TrustFile { Size = Marshal.SizeOf<TrustFile>(), Path = path, File = handle.DangerousGetHandle() };
        IntPtr filePointer = Marshal.AllocHGlobal(file.Size);
        Marshal.StructureToPtr(file, filePointer, false);
        var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), UiChoice = UiNone, UnionChoice = ChoiceFile, File = filePointer, StateAction = StateActionVerify };
        var action = GenericVerifyV2;
        try
        {
            if (WinVerifyTrust(IntPtr.Zero, ref action, ref data) != 0) return false;
            IntPtr signer = WTHelperGetProvSignerFromChain(WTHelperProvDataFromStateData(data.StateData), 0, false, 0);
            IntPtr leaf = signer == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvCertFromChain(signer, 0);
            if (leaf == IntPtr.Zero) return false;
            // CRYPT_PROVIDER_CERT starts with its size, then the signer's certificate context.
            using var certificate = new X509Certificate2(Marshal.ReadIntPtr(leaf, IntPtr.Size));
            return certificate.GetNameInfo(X509NameType.SimpleName, false) == "Microsoft Windows";
        }
        finally
        {
            // The verify action keeps state that only the close action frees.
            data.StateAction = StateActionClose;
            WinVerifyTrust(IntPtr.Zero, ref action, ref data);
            Marshal.DestroyStructure<TrustFile>(filePointer);
            Marshal.FreeHGlobal(filePointer);
        }
    }
}
