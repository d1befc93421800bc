using CalraTor.Core.Matching;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;

namespace CalraTor.Reports;

/// <summary>
/// Folds the session's per-bond agency rows into bonds, for the reporting layer's use.
/// </summary>
internal static class ReconciliationEngineFacade
{
    /// <summary>
    /// Groups the agency rows the same way the engine does, so the ids here line up with
    /// ManualLink.AgencyId.
    /// </summary>
    public static IReadOnlyList<AgencyBond> AgencyBonds(ReconciliationSession s) =>
        ReconciliationEngine.GroupAgencyRows(s.AgencyReport.Rows);
}
