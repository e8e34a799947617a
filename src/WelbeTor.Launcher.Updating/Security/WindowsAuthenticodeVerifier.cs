/*
 * Checks an executable's Authenticode signature on Windows by calling WinVerifyTrust with
 * hand-marshalled native structures, then optionally compares the signer certificate's hash with a
 * pinned thumbprint. The work is synchronous, and each outcome is returned as an already completed
 * task. On other platforms, or when WinVerifyTrust returns non-zero, the result is neither signed
 * nor trusted. On a zero status the file counts as signed, and it is trusted only when no
 * thumbprint is pinned or the pinned one matches.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelbeTor.Launcher.Updating.Abstractions;
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Security;

public sealed class WindowsAuthenticodeVerifier : IAuthenticodeVerifier
{
    /// <summary>
    /// Action identifier for WinVerifyTrust; it is copied into a local before each call because the
    /// function takes it by ref.
    /// </summary>
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");
    /// <summary>
    /// Asks WinVerifyTrust to show no user interface.
    /// </summary>
    private const uint WtdUiNone = 2;
    /// <summary>
    /// Revocation is checked for the whole chain, so a revoked certificate fails this step.
    /// </summary>
    private const uint WtdRevokeWholeChain = 1;
    /// <summary>
    /// Selects the file variant of the union, so FileInfo must point at a WinTrustFileInfo.
    /// </summary>
    private const uint WtdChoiceFile = 1;
    /// <summary>
    /// No verification state is kept, so no second call is needed to release it.
    /// </summary>
    private const uint WtdStateActionIgnore = 0;
    private const uint WtdProvFlagsSafer = 0x00000100;

    /// <summary>
    /// Field order and sizes must match the native structure exactly; nint fields take the pointer
    /// size of the running process.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustFileInfo
    {
        public uint StructureSize;
        public nint FilePath;
        public nint FileHandle;
        public nint KnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WinTrustData
    {
        public uint StructureSize;
        public nint PolicyCallbackData;
        public nint SipClientData;
        public uint UserInterfaceChoice;
        public uint RevocationChecks;
        public uint UnionChoice;
        public nint FileInfo;
        public uint StateAction;
        public nint StateData;
        public nint UrlReference;
        public uint ProviderFlags;
        public uint UserInterfaceContext;
    }

    [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = true)]
    private static extern int WinVerifyTrust(nint windowHandle, ref Guid actionId, nint trustData);

    public Task<AuthenticodeVerificationResult> VerifyAsync(string filePath, string? trustedPublisherThumbprint, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(filePath);
        cancellationToken.ThrowIfCancellationRequested();

        if (!OperatingSystem.IsWindows())
        {
            return Task.FromResult(new AuthenticodeVerificationResult(false, false, null, "Authenticode verification is only available on Windows."));
        }

        int trustStatus = VerifyTrust(filePath);
        if (trustStatus != 0)
        {
            return Task.FromResult(new AuthenticodeVerificationResult(false, false, null, $"WinVerifyTrust rejected the executable (0x{trustStatus:X8})."));
        }

        // Whitespace is removed and letters are upper-cased, so a pasted thumbprint such as "ab cd
        // ..." compares equal to the certificate's form.
        string expected = NormalizeThumbprint(trustedPublisherThumbprint);
        // A pin of 64 characters, or no pin at all, uses the SHA-256 certificate hash; any other
        // length, such as a 40-character pin, uses the Thumbprint property instead.
        string? actual = ReadPublisherThumbprint(filePath, expected.Length is 0 or 64);
        // If the certificate could not be read, actual is null and a non-empty pin never matches.
        bool publisherMatches = expected.Length == 0 || string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase);
        return Task.FromResult(new AuthenticodeVerificationResult(
            IsSigned: true,
            IsTrusted: publisherMatches,
            PublisherThumbprint: actual,
            Description: publisherMatches
                ? expected.Length == 0 ? "Authenticode signature is valid and trusted by Windows." : "Authenticode signature and pinned publisher certificate are valid."
                : "The Authenticode signature is valid, but the publisher thumbprint does not match config.json."));
    }

    /// <summary>
    /// Allocates unmanaged memory for the path string, the file info and the trust data, which
    /// point at each other. In finally, each block is freed only if it was allocated, so a failure
    /// partway through releases just what exists.
    /// </summary>
    private static int VerifyTrust(string filePath)
    {
        nint fileInfoPointer = nint.Zero;
        nint trustDataPointer = nint.Zero;
        nint subjectPointer = nint.Zero;
        try
        {
            subjectPointer = Marshal.StringToCoTaskMemUni(Path.GetFullPath(filePath));
            WinTrustFileInfo fileInfo = new()
            {
                StructureSize = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                FilePath = subjectPointer,
                FileHandle = nint.Zero,
                KnownSubject = nint.Zero
            };

            fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            // The block was just allocated and holds no earlier structure, so there is nothing old
            // to release.
            Marshal.StructureToPtr(fileInfo, fileInfoPointer, fDeleteOld: false);

            WinTrustData trustData = new()
            {
                StructureSize = (uint)Marshal.SizeOf<WinTrustData>(),
                PolicyCallbackData = nint.Zero,
                SipClientData = nint.Zero,
                UserInterfaceChoice = WtdUiNone,
                RevocationChecks = WtdRevokeWholeChain,
                UnionChoice = WtdChoiceFile,
                FileInfo = fileInfoPointer,
                StateAction = WtdStateActionIgnore,
                StateData = nint.Zero,
                UrlReference = nint.Zero,
                ProviderFlags = WtdProvFlagsSafer,
                UserInterfaceContext = 0
            };

            trustDataPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustData>());
            Marshal.StructureToPtr(trustData, trustDataPointer, fDeleteOld: false);
            Guid actionId = GenericVerifyV2;
            return WinVerifyTrust(nint.Zero, ref actionId, trustDataPointer);
        }
        finally
        {
            if (trustDataPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(trustDataPointer);
            }

            if (fileInfoPointer != nint.Zero)
            {
                Marshal.FreeHGlobal(fileInfoPointer);
            }

            if (subjectPointer != nint.Zero)
            {
                Marshal.FreeCoTaskMem(subjectPointer);
            }
        }
    }

    /// <summary>
    /// CreateFromSignedFile throws CryptographicException when no signer certificate can be read,
    /// and that case is returned as null.
    /// </summary>
    private static string? ReadPublisherThumbprint(string filePath, bool useSha256)
    {
        try
        {
            using X509Certificate signer = X509Certificate.CreateFromSignedFile(filePath);
            using X509Certificate2 certificate = new(signer);
            return NormalizeThumbprint(useSha256
                ? certificate.GetCertHashString(HashAlgorithmName.SHA256)
                : certificate.Thumbprint);
        }
        catch (CryptographicException)
        {
            return null;
        }
    }

    /// <summary>
    /// Null becomes an empty string; for example "ab 12\tcd" becomes "AB12CD".
    /// </summary>
    private static string NormalizeThumbprint(string? value)
        => new string((value ?? string.Empty).Where(character => !char.IsWhiteSpace(character)).ToArray()).ToUpperInvariant();
}
