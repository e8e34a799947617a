namespace WelbeTor.Launcher.Updating.Models;

/// <summary>
/// Result of Windows Authenticode verification for a self-update candidate.
/// </summary>
public sealed record AuthenticodeVerificationResult(bool IsSigned, bool IsTrusted, string PublisherThumbprint, string Description);
