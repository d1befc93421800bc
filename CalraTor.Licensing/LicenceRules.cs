using CalraTor.Core.Model;

namespace CalraTor.Licensing;

/// <summary>
/// The licensing rules as pure functions, so the joint-agency decision and the bond-count limit
/// are unit-testable without an HTTP client, a key file on disk, or a UI.
/// </summary>
public static class LicenceRules
{
    /// <summary>
    /// The reason a report may not reconcile under this licence, or null when it may.
    /// </summary>
    public static string? Check(LicenseState state, AdministratorReport report)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(report);

        // The licence's own message wins over the generic one, so an expired or revoked state
        // explains itself.
        if (!state.AllowsReconciling || state.Entitlements is not { } e)
            return state.Message ?? "CalraTor needs an active licence to reconcile.";

        // The bond-count limit is checked before state and agent, so an oversized report reports
        // its size even when it is also from the wrong state.
        if (report.Bonds.Count > e.MaxBonds)
            return $"This report holds {report.Bonds.Count} bonds; the {e.Tier} licence covers up to {e.MaxBonds}. " +
                   "Contact support@licensing.example to move to a larger licence.";

        // A licence with no state set, blank or whitespace, accepts reports from any state; the
        // comparison ignores case, so "wa" matches "WA".
        if (!string.IsNullOrWhiteSpace(e.State) &&
            !string.Equals(e.State, report.State, StringComparison.OrdinalIgnoreCase))
            return $"The licence is for {e.State}; this report is from {report.State}.";

        if (!string.IsNullOrWhiteSpace(e.SgbaAgentName))
        {
            var reportAgent = report.AgentName;
            // A report with no agent name passes this check; only a named agent that differs is
            // refused.
            if (reportAgent is not null && !SameName(reportAgent, e.SgbaAgentName))
                return $"This report is for {reportAgent.Trim()}; the licence is for {e.SgbaAgentName}.";
        }

        return null;
    }

    // Matched loosely: case and spacing are not the difference that stops a reconcile.
    private static bool SameName(string a, string b) =>
        string.Equals(Squash(a), Squash(b), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Splitting on null separators means any whitespace, so "  Smith   Realty " becomes "Smith
    /// Realty" before the case-blind compare.
    /// </summary>
    private static string Squash(string s) =>
        string.Join(' ', s.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
}
