namespace Apps2Samsung.Packaging;

/// <summary>A package that can't be read, or signed with the certificate given.</summary>
public sealed class PackageSignException : Exception
{
    public PackageSignException(string message, Exception? inner = null) : base(message, inner) { }
}

public static class WgtPrivileges
{
    /// <summary>True when the package's manifest asks for a privilege of the partner level.</summary>
    public static bool RequiresPartner(string path)
        => throw new NotImplementedException("Package signing: `sign`");
}
