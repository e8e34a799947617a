namespace WelbeTor.Launcher.Updating.Exceptions;

/// <summary>
/// A self-update failure caused by hash or Authenticode validation.
/// </summary>
public sealed class SelfUpdateSecurityException : SelfUpdateException
{
    /// <summary>
    /// Carries no inner exception, because it reports a rejected check rather than a wrapped fault.
    /// </summary>
    public SelfUpdateSecurityException(string message) : base(message)
    {
    }
}
