namespace Apps2Samsung.Models;

/// <summary>A Samsung TV found on the network, with what its REST API and ports told.</summary>
public sealed class NetworkDevice
{
    public string IpAddress { get; set; } = string.Empty;
    public string DeviceName { get; set; } = string.Empty;
    public string ModelName { get; set; } = string.Empty;
    /// <summary>"1" when Developer Mode is on, "0" when off.</summary>
    public string? DeveloperMode { get; set; }
    public string? DeveloperIP { get; set; }
    public bool DebugPortOpen { get; set; }
    public string MacAddress { get; set; } = string.Empty;
    /// <summary>Why TV-Store's relay did not answer, when the TV goes through it.</summary>
    public string? RelayError { get; set; }
}
