/*
 * Defines the patching exception family. PatchException is the base whose message RunAsync passes
 * to the progress sink, and the manifest, archive and integrity failures derive from it.
 */
namespace WelbeTor.Launcher.Patching.Exceptions;

public class PatchException : Exception
{
    public PatchException(string message)
        : base(message)
    {
    }

    public PatchException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class PatchManifestException : PatchException
{
    public PatchManifestException(string message)
        : base(message)
    {
    }

    public PatchManifestException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

public sealed class PatchArchiveException : PatchException
{
    public PatchArchiveException(string message)
        : base(message)
    {
    }

    public PatchArchiveException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// PatchEngine throws this for archive CRC32, extracted size and extracted CRC32 mismatches; it has
/// no inner-exception constructor.
/// </summary>
public sealed class PatchIntegrityException : PatchException
{
    public PatchIntegrityException(string message)
        : base(message)
    {
    }
}
