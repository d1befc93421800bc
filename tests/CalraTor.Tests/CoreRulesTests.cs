/*
 * These tests check address matching, business-day counting, month-to-month reconciliation memory
 * and the PIN-guarded licensee store through the public calls of CalraTor.Core and
 * CalraTor.Import. Each test starts from its own TestFolder, because xUnit builds a new class
 * instance per test and calls Dispose after it. The memory and licensee tests write into
 * subfolders of that folder. They then read them back through fresh objects, so they test what is
 * saved and not what is held in memory.
 */
using CalraTor.Core;
using CalraTor.Core.Addresses;
using CalraTor.Core.Calendar;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using CalraTor.Import;

namespace CalraTor.Tests;

public sealed class CoreRulesTests : IDisposable
{
    private readonly TestFolder _files = new();

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Both strings go through AddressParser before comparison, so each case tests the parser and
    /// the comparer together.
    /// </summary>
    private static AddressComparison Compare(string a, string b) => AddressComparer.Compare(AddressParser.Parse(a), AddressParser.Parse(b));

    [Theory]
    [InlineData("Unit 3, 12 Smith Street, Nedlands WA 6009", "3/12 SMITH ST NEDLANDS WA 6009")]
    [InlineData("U3 12 Smith St., Nedlands, Western Australia 6009", "3 / 12  smith st nedlands 6009")]
    [InlineData("12 St Georges Terrace, Perth", "12 ST GEORGES TCE PERTH WA")]
    public void The_same_address_written_two_ways_is_the_same_property(string a, string b)
    {
        var result = Compare(a, b);

        // Same is expected to come with no notes; any note at all means a part was found to
        // differ.
        Assert.Equal(AddressMatchLevel.Same, result.Level);
        Assert.Empty(result.Notes);
    }

    [Theory]
    [InlineData("12 Smith St, Nedlands WA 6009", "Unit 3, 12 Smith St, Nedlands WA 6009", "Unit 3 on one report only.")]
    [InlineData("12 Smith St, Nedlands", "12 Smith Rd, Nedlands", "Street type differs: ST vs RD.")]
    [InlineData("12 Smith St, Nedlands WA 6009", "12 Smith St, Claremont WA 6010", "Suburb differs: NEDLANDS vs CLAREMONT.")]
    public void A_part_that_differs_or_is_missing_makes_it_only_probable(string a, string b, string note)
    {
        // Each case expects Probable and a note naming the differing or missing part, and Probable
        // still counts as at least probable.
        var result = Compare(a, b);

        Assert.Equal(AddressMatchLevel.Probable, result.Level);
        Assert.Contains(note, result.Notes);
        Assert.True(result.IsAtLeastProbable);
    }

    [Fact]
    public void Another_number_or_street_is_another_property()
    {
        Assert.Equal(AddressMatchLevel.Different, Compare("12 Smith St, Nedlands", "14 Smith St, Nedlands").Level);
        Assert.Equal(AddressMatchLevel.Different, Compare("12 Smith St, Nedlands", "12 Jones St, Nedlands").Level);
        // Two identical addresses with no street number are expected to be Different, not Same.
        Assert.Equal(AddressMatchLevel.Different, Compare("Smith St", "Smith St").Level);
    }

    [Fact]
    public void Business_days_count_the_start_day_and_skip_weekends_and_holidays()
    {
        var none = new HolidayCalendar("WA", []);
        var wa = StateRules.WesternAustralia;

        // 1 April 2025 is a Tuesday and counts as day 1. Skipping the weekend, days 1 to 4 run
        // Tuesday to Friday and days 5 to 9 run 7 to 11 April, so day 10 falls on Monday 14 April.
        Assert.Equal(new DateOnly(2025, 4, 14), BusinessDays.NthBusinessDayFrom(new DateOnly(2025, 4, 1), 10, none));
        // 1 March 2025 is a Saturday, so the weekend is skipped. The expected Tuesday 4 March only
        // holds if Monday 3 March is among the built-in WA holidays.
        Assert.Equal(new DateOnly(2025, 3, 4), BusinessDays.NthBusinessDayFrom(new DateOnly(2025, 3, 1), 1, wa.BuiltInHolidays));
        // WA Day, Monday 2 June 2025, is not counted.
        Assert.Equal(new DateOnly(2025, 6, 16), wa.ReconcileBy(new DateOnly(2025, 6, 30)));
    }

    [Fact]
    public void Memory_carries_explanations_and_exclusions_into_the_next_month()
    {
        var protector = new TestProtector();
        var folder = Path.Combine(_files.Path, "memory");
        var march = new ReconciliationSession(ReportFiles.ReadAdministrator(_files.Administrator()), ReportFiles.ReadAgency(_files.PropertyTree()));
        var memory = new ReconciliationMemory(folder, protector);
        // The second agency-only entry is remembered as excluded for having no bond, keyed by its
        // bond identity.
        memory.Remember(new AgencyExclusion(BondIdentity.Of(march.Current.AgencyOnly[1]), AgencyExclusionKind.NoBond, "sam", DateTimeOffset.Now));
        foreach (var item in march.Outstanding())
            march.Explain(item.Key, "Known: " + item.Key, "sam");
        march.SignOffAs("Pat Lee", "Licensee");
        // Learn is called only after every outstanding item is explained and the session is signed
        // off.
        memory.Learn(march);

        var april = new ReconciliationSession(march.AdministratorReport, march.AgencyReport);
        // A fresh memory object over the same folder and protector reads back what Learn saved.
        // April reuses March's reports, so the same keys come up.
        var applied = new ReconciliationMemory(folder, protector).Apply(april);

        Assert.Equal(4, applied);
        Assert.Empty(april.Outstanding());
        Assert.Single(april.Current.AgencyExcluded);
        // The explanation keeps its text and records the month it came from.
        Assert.Equal(("Known: A:3", "2025-03"), (april.ExplanationFor("A:3")!.Text, april.ExplanationFor("A:3")!.RememberedFrom));
    }

    [Fact]
    public void The_licensee_store_keeps_the_signature_behind_the_PIN()
    {
        var folder = Path.Combine(_files.Path, "licensee");
        var store = new LicenseeStore(folder, new TestProtector());
        // Setting a signature before any PIN exists fails the same way as a wrong PIN.
        Assert.Throws<WrongPinException>(() => store.SetSignature("1234", [1]));

        // The first PIN is set with a null old PIN, and later changes need the current one.
        store.SetPin(null, "1234");
        store.SetSignature("1234", [1, 2, 3]);
        Assert.Throws<WrongPinException>(() => store.ReadSignature("9999"));
        Assert.Throws<WrongPinException>(() => store.SetPin("9999", "5678"));
        store.SetPin("1234", "5678");

        // A new store over the same folder sees the changed PIN and the saved signature, so both
        // persist. After Reset, a store opened afterwards reports no PIN.
        var reopened = new LicenseeStore(folder, new TestProtector());
        Assert.Equal([1, 2, 3], reopened.ReadSignature("5678"));
        Assert.Throws<WrongPinException>(() => reopened.ReadSignature("1234"));
        reopened.Reset();
        Assert.False(new LicenseeStore(folder, new TestProtector()).HasPin);
    }
}
