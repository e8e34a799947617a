/*
 * Contract for checking a file's Authenticode signature, optionally against an expected publisher
 * thumbprint.
 */
using WelbeTor.Launcher.Updating.Models;

namespace WelbeTor.Launcher.Updating.Abstractions;

public interface IAuthenticodeVerifier
{
    Task<AuthenticodeVerificationResult> VerifyAsync(string filePath, string? trustedPublisherThumbprint, CancellationToken cancellationToken = default);
}
