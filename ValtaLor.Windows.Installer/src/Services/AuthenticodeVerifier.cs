/*
 * Decides whether a file carries an Authenticode signature that Windows trusts and whose signing
 * certificate names Microsoft Corporation as its organization. IsSignedByMicrosoft first asks
 * WinVerifyTrust through HasTrustedSignature, and only when that succeeds does it read the signer
 * certificate from the file and check its subject. The two structs mirror the native structures
 * that call takes.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace ValtaLor.Windows.Installer.Services;

/// <summary>
/// Verifies a downloaded file's Authenticode signature through Windows (WinVerifyTrust) and
/// checks that its signer is Microsoft.
/// </summary>
public static class AuthenticodeVerifier
{
    private const string MicrosoftOrganization = "O=Microsoft Corporation";
    /// <summary>
    /// Not readonly, because WinVerifyTrust takes it by ref, and a readonly static field can't be
    /// passed by ref outside a static constructor.
    /// </summary>
    private static Guid _genericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    public static bool IsSignedByMicrosoft(string path, out string subject)
    {
        subject = string.Empty;
        // Off Windows, or when the signature doesn't verify, the answer is false and the subject
        // stays empty.
        if (!OperatingSystem.IsWindows() || !HasTrustedSignature(path))
            return false;
        try
        {
            using var certificate = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
            subject = certificate.Subject;
        }
        catch (CryptographicException)
        {
            return false;
        }

        // Only an exact "O=Microsoft Corporation" component matches. subject keeps the
        // certificate's subject even when this returns false.
        return subject.Split(',').Any(part => part.Trim() == MicrosoftOrganization);
    }

    private static bool HasTrustedSignature(string path)
    {
        var fileInfo = new WinTrustFileInfo { StructSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(), FilePath = path };
        // Copied to unmanaged memory because WinTrustData refers to the file info by pointer.
        var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
        Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
        var data = new WinTrustData
        {
            StructSize = (uint)Marshal.SizeOf<WinTrustData>(),
            UiChoice = 2, // WTD_UI_NONE
            UnionChoice = 1, // WTD_CHOICE_FILE
            File = fileInfoPointer,
            StateAction = 1 // WTD_STATEACTION_VERIFY
        };
        try
        {
            // Zero means the signature verified; any other result counts as untrusted.
            return WinVerifyTrust(IntPtr.Zero, ref _genericVerifyV2, ref data) == 0;
        }
        finally
        {
            // The close call releases the state the verify call left in StateData, and it runs
            // even when verifying threw. DestroyStructure frees the marshaled path string before
            // the block itself is freed.
            data.StateAction = 2; // WTD_STATEACTION_CLOSE
            WinVerifyTrust(IntPtr.Zero, ref _genericVerifyV2, ref data);
            Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
            Marshal.FreeHGlobal(fileInfoPointer);
        }
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref WinTrustData data);

    /// <summary>
    /// Field order and types must match the native structure, because Marshal copies it field by
    /// field and StructSize tells Windows its size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WinTrustFileInfo
    {
        public uint StructSize;
        public string FilePath;
        public IntPtr FileHandle;
        public IntPtr KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructSize;
        public IntPtr PolicyCallbackData;
        public IntPtr SipClientData;
        public uint UiChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public IntPtr File;
        public uint StateAction;
        public IntPtr StateData;
        public IntPtr UrlReference;
        public uint ProviderFlags;
        public uint UiContext;
        public IntPtr SignatureSettings;
    }
}
