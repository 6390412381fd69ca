namespace Apps2Samsung.TvStore;

/// <summary>What is left to do after arming, for TV-Store to install apps on the TV by itself.</summary>
public enum TvStoreNextStep
{
    /// <summary>Host PC IP already names the TV itself.</summary>
    Done,

    /// <summary>Host PC IP names another machine (usually this one, as arming needs).</summary>
    ChangeHostPcIp,

    /// <summary>The TV did not tell its Host PC IP.</summary>
    CheckHostPcIp,
}

public static class TvStoreNextSteps
{
    /// <summary>
    /// TV-Store installs through the TV's own sdbd, which only serves the Host PC IP set in
    /// Developer Mode: so that must be the TV's own address or 127.0.0.1.
    /// </summary>
    public static TvStoreNextStep For(string? developerIp, string? ownIp)
    {
        if (string.IsNullOrWhiteSpace(developerIp)) return TvStoreNextStep.CheckHostPcIp;
        return developerIp == "127.0.0.1" || developerIp == ownIp ? TvStoreNextStep.Done : TvStoreNextStep.ChangeHostPcIp;
    }

    /// <summary>The localization key of the step; its text takes {0} TV-Store's version and {1} the TV's address.</summary>
    public static string MessageKey(TvStoreNextStep step) => step switch
    {
        TvStoreNextStep.Done => "tvStoreNextDone",
        TvStoreNextStep.ChangeHostPcIp => "tvStoreNextChangeHostPcIp",
        _ => "tvStoreNextCheckHostPcIp",
    };
}
