namespace CalraTor.Licensing;

/// <summary>
/// For tests: an <see cref="ILicenseClient"/> whose verdict is whatever the test says it is.
/// </summary>
public sealed class FakeLicenseClient : ILicenseClient
{
    private readonly List<UsageReport> _usage = new();

    /// <summary>
    /// With no entitlements the client starts unlicensed; otherwise it starts with a valid licence
    /// backed by the given entitlements.
    /// </summary>
    public FakeLicenseClient(Entitlements? entitlements = null)
    {
        Current = entitlements is null
            ? LicenseState.None
            : new LicenseState(LicenseStatus.Valid, entitlements);
    }

    /// <summary>
    /// A fixed Medium-tier WA licence, valid to 2099, used both by tests and by every fake
    /// activation.
    /// </summary>
    public static Entitlements Development(string licenceId = "dev") => new(
        licenceId, "Development agency", "", "WA",
        Core.Model.AgencySystem.Unknown, LicenceTier.Medium, Entitlements.TierLimit(LicenceTier.Medium),
        2, "Development licensee", "", true, true,
        new DateOnly(2026, 1, 1), new DateOnly(2099, 12, 31));

    public LicenseState Current { get; private set; }
    public bool RefreshDue => false;
    public IReadOnlyList<UsageReport> Usage => _usage;

    public Task<LicenseState> ActivateAsync(string licenceKey, CancellationToken ct)
    {
        // Still validates the key, so a test that activates with a typo fails like it would for real.
        string key = LicenceKey.Normalise(licenceKey)
            ?? throw new LicenseException("invalid_key", "That is not a CalraTor licence key. Keys look like BG-XXXXX-XXXXX-XXXXX-XXXXX.");
        // Any well-formed key activates; the normalised key becomes the licence id, so tests can
        // tell activations apart.
        Current = new LicenseState(LicenseStatus.Valid, Development(key), "Development licence: developer build only.");
        return Task.FromResult(Current);
    }

    public Task<LicenseState> RefreshAsync(CancellationToken ct) => Task.FromResult(Current);

    public Task DeactivateAsync(CancellationToken ct)
    {
        // Deactivation returns to the unlicensed state even if the client was built with
        // entitlements.
        Current = LicenseState.None;
        return Task.CompletedTask;
    }

    public Task ReportUsageAsync(UsageReport usage, CancellationToken ct)
    {
        // Usage reports are only recorded, never sent, so tests can inspect them through Usage.
        _usage.Add(usage);
        return Task.CompletedTask;
    }
}
