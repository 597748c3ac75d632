/*
 * Verifies a file's Authenticode signature through wintrust.dll and checks an installer against
 * its feed. Inspect fills native WINTRUST structures and runs WinVerifyTrust with a retained state
 * handle. It then reads the first signer's certificate subject and whether a counter-signature
 * exists, and always closes that state afterwards. VerifyAsync compares the four-part file version
 * with the feed version, then requires a timestamp and an exact publisher match, throwing
 * InvalidDataException on any failure.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ValriNor.Platform;

public static class WindowsSignature {
    public sealed record Signature(string Publisher, bool Timestamped);

    /// <summary>
    /// Values for the WINTRUST_DATA fields: no UI, revocation checked on the whole chain but not
    /// the root, a file subject, MD2/MD4 rejected, and the verify/close state actions.
    /// </summary>
    private const uint TrustUiNone = 2;
    private const uint RevokeWholeChain = 1;
    private const uint FileChoice = 1;
    private const uint ActionVerify = 1;
    private const uint ActionClose = 2;
    private const uint RevocationCheckChainExcludeRoot = 0x80;
    private const uint DisableMd2Md4 = 0x2000;

    /// <summary>
    /// Throws on any failed step, so a returned Signature always comes from a chain WinVerifyTrust
    /// accepted.
    /// </summary>
    public static Signature Inspect(string path) {
        var file = new FileInfo {
            Size = (uint)Marshal.SizeOf<FileInfo>(),
            Path = path
        };
        // The file info is copied to unmanaged memory because TrustData.File must point to it
        // while WinVerifyTrust runs.
        var pointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        Marshal.StructureToPtr(file, pointer, false);
        var data = new TrustData {
            Size = (uint)Marshal.SizeOf<TrustData>(),
            Ui = TrustUiNone,
            Revocation = RevokeWholeChain,
            Choice = FileChoice,
            File = pointer,
            Action = ActionVerify,
            Flags = DisableMd2Md4 | RevocationCheckChainExcludeRoot
        };
        // The policy GUID WinVerifyTrust evaluates this request under, passed by reference on both
        // the verify and the close call.
        var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        try {
            // Any nonzero result, including an unreachable revocation server, is treated as a
            // failed signature.
            if (WinVerifyTrust(0, ref action, ref data) != 0) throw new InvalidDataException("Windows could not verify the update's signature. Retry with an Internet connection.");
            var provider = WTHelperProvDataFromStateData(data.State);
            if (provider == 0) throw new InvalidDataException("The update has no verified signature data.");
            // Signer index 0, not a counter-signer, is the primary signer whose certificate names
            // the publisher.
            var signer = WTHelperGetProvSignerFromChain(provider, 0, false, 0);
            if (signer == 0) throw new InvalidDataException("The update has no verified publisher.");
            var providerSigner = Marshal.PtrToStructure<ProviderSigner>(signer);
            var certificate = WTHelperGetProvCertFromChain(signer, 0);
            // Rejects signer data whose reported size is below the managed layout, so Error and
            // CounterSignerCount are never trusted from a shorter native structure.
            if (certificate == 0 || providerSigner.Error != 0 || providerSigner.Size < Marshal.SizeOf<ProviderSigner>()) throw new InvalidDataException("The update's publisher could not be verified.");
            var prefix = Marshal.PtrToStructure<CertificatePrefix>(certificate);
            // Only the certificate context pointer is read from the provider certificate; it
            // builds a managed certificate whose Subject becomes the publisher.
            using var signerCertificate = new X509Certificate2(prefix.Certificate);
            return new Signature(signerCertificate.Subject, providerSigner.CounterSignerCount > 0);
        } finally {
            // The close action frees the state handle kept by the verify action; it runs before
            // the file info is freed because data.File still points to it.
            data.Action = ActionClose;
            WinVerifyTrust(0, ref action, ref data);
            // DestroyStructure frees the native copy of the marshalled Path string before the
            // block itself is released.
            Marshal.DestroyStructure<FileInfo>(pointer);
            Marshal.FreeHGlobal(pointer);
        }
    }
    /// <summary>
    /// Runs on the thread pool because signature verification can block on revocation lookups.
    /// </summary>
    public static Task VerifyAsync(string path, string publisher, string version) => Task.Run(() => {
        var info = FileVersionInfo.GetVersionInfo(path);
        if ($"{info.FileMajorPart}.{info.FileMinorPart}.{info.FileBuildPart}.{info.FilePrivatePart}" != version) throw new InvalidDataException("The installer version did not match its signed feed.");
        var signature = Inspect(path);
        // Publisher is compared case-insensitively with the whole subject distinguished name, not
        // just its common name.
        if (!signature.Timestamped || !string.Equals(signature.Publisher, publisher, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("The update must have a timestamped signature from the configured ValriNor publisher.");
    });
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FileInfo {
        public uint Size;
        [MarshalAs(UnmanagedType.LPWStr)]
        public string Path;
        public IntPtr Handle;
        public IntPtr Subject;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData {
        public uint Size;
        public IntPtr Policy;
        public IntPtr Client;
        public uint Ui;
        public uint Revocation;
        public uint Choice;
        public IntPtr File;
        public uint Action;
        public IntPtr State;
        public IntPtr Url;
        public uint Flags;
        public uint Context;
        public IntPtr SignatureSettings;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct ProviderSigner {
        public uint Size;
        public uint TimeLow;
        public uint TimeHigh;
        public uint CertificateCount;
        public IntPtr Certificates;
        public uint SignerType;
        public IntPtr Signer;
        public uint Error;
        public uint CounterSignerCount;
        public IntPtr CounterSigners;
        public IntPtr Chain;
    }
    [StructLayout(LayoutKind.Sequential)]
    private struct CertificatePrefix {
        public uint Size;
        public IntPtr Certificate;
    }
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr window, ref Guid action, ref TrustData data);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data, uint signer, [MarshalAs(UnmanagedType.Bool)] bool counter, uint index);
    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);
}
