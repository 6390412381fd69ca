namespace Apps2Samsung.Portability;

public static class UserPaths
{
    /// <summary>A cache folder below the base folder, made when missing.</summary>
    public static string Cache(string baseDir, string name)
    {
        var path = Path.Combine(baseDir, name);
        Directory.CreateDirectory(path);
        return path;
    }
}
