using CalraTor.Core.Model;

namespace CalraTor.Licensing;
/// <summary>What a licence lets the operator use, and the limits it was sold for.</summary>
public sealed record Entitlements(
    string LicenceId,
    string AgencyName,
    string SgbaAgentName,
    string State,
    AgencySystem System,
    LicenceTier Tier,
    int MaxBonds,
    int MaxDevices,
    string LicenseeName,
    string TriennialCertificate,
    bool OperatorNameEditable,
    bool DemoMode,
    DateOnly ValidFrom,
    DateOnly ValidTo)
{
    /// <summary>How many bonds a tier allows; an unlimited tier is whatever the machine can hold.</summary>
    public static int TierLimit(LicenceTier tier) => tier switch
    {
        LicenceTier.Small => 200,
        LicenceTier.Medium => 400,
        LicenceTier.Large => 600,
        _ => Int32.MaxValue
    };
}
