namespace Apps2Samsung.Stubs.Tv;

public sealed partial class TvStub
{
    /// <summary>The REST API on 8001.</summary>
    private Task StartRestAsync() => Task.CompletedTask;
}
