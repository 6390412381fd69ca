namespace Apps2Samsung.Stubs.Tv;

public sealed partial class TvStub
{
    /// <summary>sdbd on 26101.</summary>
    private Task StartSdbAsync() => Task.CompletedTask;
}
