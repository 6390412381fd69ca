namespace Apps2Samsung.Interfaces;

/// <summary>The two levels of a Samsung signing certificate.</summary>
public enum CertificatePrivilegeLevel
{
    Public,
    Partner,
}
