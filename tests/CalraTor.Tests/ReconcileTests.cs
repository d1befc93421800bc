/*
 * Reconciles the sample reports held by TestFolder. A ReconciliationSession is built from an
 * administrator report and an agency report read through ReportFiles, and its Current result is
 * checked for matches, suggestions, one-sided bonds and totals. A second test records decisions,
 * saves them through SessionFile and loads them back, checking that the decisions and the sign-off
 * survive and that a signed-off session refuses edits. The remaining tests check the readers for
 * the other agency formats and the refusal of files of the wrong kind.
 */
using CalraTor.Core;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using CalraTor.Import;

namespace CalraTor.Tests;

public sealed class ReconcileTests : IDisposable
{
    private readonly TestFolder _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Reads both sample files afresh, so every test starts from a session with no decisions.
    /// </summary>
    private ReconciliationSession Session() =>
        new(ReportFiles.ReadAdministrator(_files.Administrator()), ReportFiles.ReadAgency(_files.PropertyTree()));

    [Fact]
    public void Reconciles_a_month_read_from_the_two_reports()
    {
        var r = Session().Current;

        // The first match is made by bond reference and has no issues; the second is matched on
        // address and amount, yet its reference check fails.
        Assert.Collection(r.Matched,
            m => Assert.Equal((MatchMethod.BondReference, false), (m.Method, m.HasIssues)),
            m => Assert.Equal((MatchMethod.AddressAndAmount, CheckOutcome.Fail), (m.Method, m.Check(CheckKind.Reference).Outcome)));
        // Administrator bond 3 and agency row L7 are only suggested as a pair; both stay in their
        // one-sided lists, as the L7 entry below shows.
        var suggestion = Assert.Single(r.Suggestions);
        Assert.Equal((3, "L7"), (suggestion.AdministratorId, suggestion.AgencyId));
        Assert.Equal(["40002/25", "40003/25"], r.AdministratorOnly.Select(a => a.ReferenceText));
        Assert.Equal(["L7", "L8"], r.AgencyOnly.Select(g => g.Id));
        Assert.Equal("Bond, lodged late", r.AgencyOnly[1].First.Note);
        Assert.Single(r.AgencyNothingHeld);

        // The totals balance on each side: administrator 3800 matched plus 2600 administrator-only
        // makes 6400, and agency 3800 plus 2400 agency-only makes 6200, so Reconciles holds even
        // though the sides differ by 200.
        var t = r.Totals;
        Assert.Equal(new Total(4, 6400m), t.Administrator);
        Assert.Equal(new Total(4, 6200m), t.Agency);
        Assert.Equal(new Total(2, 3800m), t.Matched);
        Assert.Equal(new Total(2, 2600m), t.AdministratorOnly);
        Assert.Equal(new Total(2, 2400m), t.AgencyOnly);
        Assert.True(t.Reconciles);
        Assert.Equal(new DateOnly(2025, 3, 17), r.ReconcileBy);
    }

    [Fact]
    public void A_saved_session_loads_back_with_its_decisions()
    {
        var session = Session();
        var agencyOnly = session.Current.AgencyOnly[1];
        // Excluding L8, linking 3 with L7 and explaining every outstanding item leave nothing open
        // before sign-off.
        session.Exclude(agencyOnly, AgencyExclusionKind.Commercial, "sam");
        session.Link(3, "L7", "Same house, part paid");
        foreach (var item in session.Outstanding())
            session.Explain(item.Key, "Checked with the owner", "sam");
        session.SignOffAs("Pat Lee", "Licensee", [1, 2, 3], "sam");
        var path = Path.Combine(_files.Path, "March" + SessionFile.Extension);

        // The round trip is expected to keep both reports, the overrides (compared as sets, so
        // order is ignored), the explanations and the signature.
        SessionFile.Save(session, path);
        var loaded = SessionFile.Load(path);

        Assert.Equal(session.AdministratorReport.Bonds, loaded.AdministratorReport.Bonds);
        Assert.Equal(session.AgencyReport.Rows, loaded.AgencyReport.Rows);
        Assert.Equal(session.Overrides.ToHashSet(), loaded.Overrides.ToHashSet());
        Assert.Equal(session.Explanations, loaded.Explanations);
        Assert.Equal(session.SignedOff!.Signature, loaded.SignedOff!.Signature);
        // The loaded result is computed again: the link makes a third match, and together the link
        // and the exclusion empty the agency-only list.
        Assert.Equal(3, loaded.Current.Matched.Count);
        Assert.Empty(loaded.Current.AgencyOnly);
        Assert.True(loaded.IsSignedOff);
        // A signed-off session refuses any further explanation with InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => loaded.Explain("A:4", "late", "sam"));
    }

    [Fact]
    public void Ailo_and_PropertyMe_reports_are_read_by_their_own_reader()
    {
        // The two other agency formats are read from samples that describe the same properties.
        var ailo = ReportFiles.ReadAgency(_files.Ailo());
        var propertyMe = ReportFiles.ReadAgency(_files.PropertyMe());

        Assert.Equal((AgencySystem.Ailo, new DateOnly(2025, 3, 31)), (ailo.System, ailo.ReportDate));
        // Each rent keeps its own period, one monthly and one weekly, with no conversion between
        // them.
        Assert.Equal(new Rent(2166.67m, RentPeriod.Monthly), ailo.Rows[0].Rent);
        Assert.Equal(new Rent(450m, RentPeriod.Weekly), ailo.Rows[1].Rent);
        Assert.Equal((AgencySystem.PropertyMe, new DateOnly(2025, 3, 31)), (propertyMe.System, propertyMe.ReportDate));
        // The reference text is parsed into its two numeric parts.
        Assert.Equal(new BondReference(38563, 25), propertyMe.Rows[0].Reference);
        // The normalised addresses agree once the suffix that only one format includes is removed.
        Assert.Equal(ailo.Rows.Select(r => r.Address.Normalised), propertyMe.Rows.Select(r => r.Address.Normalised.Replace(" WA 6011", "")));
    }

    [Fact]
    public void Files_that_are_not_the_report_asked_for_are_refused()
    {
        var agency = _files.PropertyTree();
        var administrator = _files.Administrator();

        // Each reader refuses the other's file; a CSV matching no format, a session file holding
        // only a Version, and an administrator report whose stated count disagrees with its rows
        // all raise ImportException.
        Assert.Throws<ImportException>(() => ReportFiles.ReadAdministrator(agency));
        Assert.Throws<ImportException>(() => ReportFiles.ReadAgency(administrator));
        Assert.Throws<ImportException>(() => ReportFiles.ReadAgency(_files.File("notes.csv", "a,b\n1,2\n")));
        Assert.Throws<ImportException>(() => SessionFile.Load(_files.File("x.calrator", "{\"Version\":1}")));
        // Rewrites the count line so the file claims 5 bonds while it still holds 4, and the
        // message quotes the claimed count.
        var damaged = _files.File(TestFolder.AdministratorName, File.ReadAllText(administrator).Replace("COUNT,4", "COUNT,5"));
        Assert.Contains("says it holds 5 bonds", Assert.Throws<ImportException>(() => ReportFiles.ReadAdministrator(damaged)).Message);
    }
}
