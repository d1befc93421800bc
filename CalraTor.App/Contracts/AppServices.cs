using CalraTor.Core.Workspace;
using CalraTor.Licensing;

namespace CalraTor.App.Contracts;

/// <summary>The long-lived services every screen works with, made once at start.</summary>
public sealed class AppServices(LicenseeStore licensee, ILicenseClient licence, ReconciliationMemory memory)
{
    public LicenseeStore Licensee { get; } = licensee;
    public ILicenseClient Licence { get; } = licence;
    public ReconciliationMemory Memory { get; } = memory;

    /// <summary>The Windows user preparing the reconciliation: the author of every decision and explanation.</summary>
    public static string PreparedBy => Environment.UserName;
}
