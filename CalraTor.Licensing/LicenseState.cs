using System.Globalization;
using CalraTor.Core.Model;

namespace CalraTor.Licensing;

public enum LicenseStatus { NotActivated, Valid, ExpiringSoon, RefreshOverdue, Expired, Revoked, Invalid }

/// <summary>The tiers a licence is sold in; any tier past Large has no bond limit.</summary>
public enum LicenceTier { Small, Medium, Large, Unlimited }

/// <summary>The licence's standing, what it entitles, and a message for the operator.</summary>
public sealed record LicenseState(LicenseStatus Status, Entitlements? Entitlements, string? Message = null)
{
    /// <summary>No licence on this PC.</summary>
    public static LicenseState None { get; } = new(LicenseStatus.NotActivated, null);

    /// <summary>An ending or overdue licence still reconciles; it only warns.</summary>
    public bool AllowsReconciling => Status is LicenseStatus.Valid or LicenseStatus.ExpiringSoon or LicenseStatus.RefreshOverdue;
}

/// <summary>A licensing failure, with the service's code ("invalid_key", "offline", ...).</summary>
public sealed class LicenseException(string code, string message, Exception? inner = null) : Exception(message, inner)
{
    public string Code { get; } = code;
}

/// <summary>What is reported after a sign-off: the report month and how many bonds it held.</summary>
public sealed record UsageReport(string Period, int BondCount)
{
    public static UsageReport For(AdministratorReport report)
    {
        ArgumentNullException.ThrowIfNull(report);
        return new(report.Period!.Value.ToString("yyyy-MM", CultureInfo.InvariantCulture), report.Bonds.Count);
    }

    /// <summary>As the licence window shows it: "2026-11, 57 bonds".</summary>
    public string Describe() => string.Create(CultureInfo.InvariantCulture, $"{Period}, {BondCount} bonds");
}
