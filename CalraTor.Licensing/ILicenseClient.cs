namespace CalraTor.Licensing;

/// <summary>The licence on this PC, and the calls that change it.</summary>
public interface ILicenseClient
{
    /// <summary>What the licence allows now, judged offline from what is held on this PC.</summary>
    LicenseState Current { get; }

    /// <summary>Whether the licence should be checked with the service again.</summary>
    bool RefreshDue { get; }

    /// <exception cref="LicenseException">The key is refused or the service cannot be reached.</exception>
    Task<LicenseState> ActivateAsync(string licenceKey, CancellationToken ct);

    Task<LicenseState> RefreshAsync(CancellationToken ct);

    Task DeactivateAsync(CancellationToken ct);

    /// <summary>Reports a signed-off month's bond count.</summary>
    Task ReportUsageAsync(UsageReport usage, CancellationToken ct);
}
