namespace WelbeTor.Launcher.Updating.Exceptions;

/// <summary>
/// An auditable failure of the pre-launch updater mechanism.
/// </summary>
public class SelfUpdateException : Exception
{
    /// <summary>
    /// Base type, so callers can catch every self-update failure at once.
    /// </summary>
    public SelfUpdateException(string message) : base(message)
    {
    }

    public SelfUpdateException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
