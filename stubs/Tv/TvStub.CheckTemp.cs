namespace Apps2Samsung.Stubs.Tv;

// Temporary: the sdbd side (TvStub.Sdb.cs) declares this; this file goes at the merge.
public sealed partial class TvStub
{
    partial void CheckPackage(string packagePath, string packageId, ref string? failure);
}
