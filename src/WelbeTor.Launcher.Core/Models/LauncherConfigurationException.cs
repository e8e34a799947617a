namespace WelbeTor.Launcher.Core.Models;

/// <summary>
/// Indicates invalid configuration supplied by the launcher author.
/// </summary>
public sealed class LauncherConfigurationException : Exception
{
    /// <summary>Creates a new exception instance.</summary>
    public LauncherConfigurationException(string message) : base(message)
    {
    }

    /// <summary>Creates a new exception instance.</summary>
    public LauncherConfigurationException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
