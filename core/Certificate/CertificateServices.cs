namespace Apps2Samsung.Certificate;

/// <summary>A certificate whose validity starts later than now (the PC's clock is behind).</summary>
public sealed class CertificateNotYetValidException : Exception
{
    public CertificateNotYetValidException(CertificateNotYetValidResult result)
        : base($"The new certificate is valid only from {result.ValidFromLocal:yyyy-MM-dd HH:mm}; check this machine's clock, or try again then.")
    {
        Result = result;
    }

    public CertificateNotYetValidResult Result { get; }
}

public sealed record CertificateNotYetValidResult(DateTime ValidFromLocal);

/// <summary>Samsung's sign-in and certificate addresses.</summary>
public sealed record CertificateEndpoints(string SignIn, string Author, string Distributor)
{
    /// <summary>Samsung's own servers, or all three under APPS2SAMSUNG_CERT_SERVER when it is set.</summary>
    public static CertificateEndpoints Default => ForBase(Environment.GetEnvironmentVariable("APPS2SAMSUNG_CERT_SERVER"));

    public static CertificateEndpoints ForBase(string? baseUrl) => string.IsNullOrWhiteSpace(baseUrl)
        ? new("https://account.samsung.com/accounts/TDC/signInGate", "https://dev.tizen.samsung.com/apis/v2/authors", "https://dev.tizen.samsung.com/apis/v2/distributors")
        : new(baseUrl.TrimEnd('/') + "/signin", baseUrl.TrimEnd('/') + "/apis/v2/authors", baseUrl.TrimEnd('/') + "/apis/v2/distributors");
}
