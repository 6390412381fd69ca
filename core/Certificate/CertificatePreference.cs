using Apps2Samsung.Interfaces;

namespace Apps2Samsung.Certificate;

/// <summary>The desktop app's certificate level setting: "Public", "Partner", "Platform" or "" (none saved).</summary>
public static class CertificatePreference
{
    public static string Normalize(string? value) => (value ?? string.Empty).Trim().ToLowerInvariant() switch
    {
        "public" => "Public",
        "partner" => "Partner",
        "platform" => "Platform",
        _ => string.Empty,
    };

    /// <summary>Partner when the preference or the package asks for it, else Public.</summary>
    public static CertificatePrivilegeLevel ResolveLevel(string preference, bool requiresPartner)
        => requiresPartner || Normalize(preference) is "Partner" or "Platform"
            ? CertificatePrivilegeLevel.Partner
            : CertificatePrivilegeLevel.Public;
}

/// <summary>The desktop app's choice of certificate: "Samsung" (the default) or "Tizen".</summary>
public static class CertificateKind
{
    public static string Normalize(string? value)
        => string.Equals(value?.Trim(), "Tizen", StringComparison.OrdinalIgnoreCase) ? "Tizen" : "Samsung";
}
