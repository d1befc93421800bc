/*
 * Drives SessionViewModel over the sample month using ScriptedDialogs and a FakeLicenseClient
 * holding the development licence. AppServices joins a LicenseeStore and a ReconciliationMemory
 * over one licensee folder, and tests open that memory again from disk to see what the view model
 * stored. Rows, commands and dialog scripts are used as the window would use them: editing
 * explanations, linking and unlinking a suggestion, marking and putting back exclusions, signing
 * off with or without a PIN, and saving or exporting.
 */
using CalraTor.App.Contracts;
using CalraTor.App.ViewModels;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using CalraTor.Import;
using CalraTor.Licensing;

namespace CalraTor.Tests;

public sealed class SessionViewModelTests : IDisposable
{
    private readonly TestFolder _files = new();
    private readonly ScriptedDialogs _dialogs = new();
    private readonly FakeLicenseClient _licence = new(FakeLicenseClient.Development());
    private readonly AppServices _services;
    private readonly SessionViewModel _vm;

    public SessionViewModelTests()
    {
        var protector = new TestProtector();
        // The store and the memory share the folder and a TestProtector, so a ReconciliationMemory
        // built the same way later reads what this one wrote.
        _services = new AppServices(new LicenseeStore(Path.Combine(_files.Path, "licensee"), protector), _licence,
            new ReconciliationMemory(Path.Combine(_files.Path, "licensee"), protector));
        var session = new ReconciliationSession(ReportFiles.ReadAdministrator(_files.Administrator()), ReportFiles.ReadAgency(_files.PropertyTree()));
        // No file path is given, so the session starts unsaved and the first Save asks for a name.
        _vm = new SessionViewModel(session, null, _dialogs, _services);
    }

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Explains every match with issues and every one-sided row, which the sign-off tests need
    /// before SignOffCommand can run.
    /// </summary>
    private void ExplainAll()
    {
        foreach (var row in _vm.Matches.Where(m => m.HasIssues)) row.Explanation = "Agency never recorded the reference.";
        foreach (var row in _vm.AdministratorOnly.ToList()) row.Explanation = "Tenancy ended; refund pending.";
        foreach (var row in _vm.AgencyOnly.ToList()) row.Explanation = "Lodged late.";
    }

    [Fact]
    public void Explaining_a_row_clears_it_from_the_outstanding_list()
    {
        // This row is administrator bond 4, whose key is A:4.
        var row = _vm.AdministratorOnly[1];
        Assert.Contains(_vm.Outstanding, o => o.Key == row.Key);

        row.Explanation = "Tenancy ended; refund pending.";

        Assert.DoesNotContain(_vm.Outstanding, o => o.Key == row.Key);
        // The explanation is recorded under AppServices.PreparedBy as its author.
        Assert.Equal(AppServices.PreparedBy, _vm.Session.ExplanationFor("A:4")!.Author);
        // Whitespace counts as no explanation, so the row becomes outstanding again.
        row.Explanation = " ";
        Assert.Contains(_vm.Outstanding, o => o.Key == row.Key);
    }

    [Fact]
    public void Linking_a_suggestion_needs_a_comment_and_makes_a_match()
    {
        _vm.SelectedSuggestion = Assert.Single(_vm.Suggestions);
        // Linking stays disabled until a comment is given.
        Assert.False(_vm.LinkSuggestionCommand.CanExecute(null));

        _vm.DecisionComment = "Same house; $100 held back for cleaning.";
        Assert.True(_vm.LinkSuggestionCommand.CanExecute(null));
        _vm.LinkSuggestionCommand.Execute(null);

        Assert.Empty(_vm.Suggestions);
        Assert.Contains(_vm.Matches, m => m.Match.Method == MatchMethod.Manual && m.Match.Administrator.Id == 3);
        // Linking clears the comment box, ready for the next decision.
        Assert.Equal("", _vm.DecisionComment);
        _vm.SelectedMatch = _vm.Matches.Single(m => m.Match.Method == MatchMethod.Manual);
        _vm.DecisionComment = "Not the same tenancy after all.";
        _vm.UnlinkCommand.Execute(null);
        // Unlinking a link made by hand undoes it, so the pair is only suggested again.
        Assert.Contains(_vm.AdministratorOnly, a => a.Bond.Id == 3);
        Assert.Single(_vm.Suggestions);
    }

    [Fact]
    public void A_bond_marked_as_needing_none_is_remembered_until_it_is_put_back()
    {
        // This row is L8, which the later assertions look for.
        _vm.SelectedAgencyOnly = _vm.AgencyOnly[1];
        _vm.MarkCommercialCommand.Execute(null);

        var excluded = Assert.Single(_vm.Excluded);
        Assert.Equal("Commercial bond", excluded.Reason);
        Assert.DoesNotContain(_vm.AgencyOnly, g => g.Bond.Id == "L8");
        // A fresh memory over the folder shows the exclusion was written to disk; putting the row
        // back removes it there too.
        Assert.Single(new ReconciliationMemory(Path.Combine(_files.Path, "licensee"), new TestProtector()).Exclusions);

        _vm.SelectedExcluded = excluded;
        _vm.PutBackCommand.Execute(null);

        Assert.Contains(_vm.AgencyOnly, g => g.Bond.Id == "L8");
        Assert.Empty(new ReconciliationMemory(Path.Combine(_files.Path, "licensee"), new TestProtector()).Exclusions);
    }

    [Fact]
    public void Signing_off_saves_reports_usage_and_offers_the_PDF()
    {
        // Sign-off stays disabled while any row is unexplained.
        Assert.False(_vm.SignOffCommand.CanExecute(null));
        ExplainAll();
        _vm.SelectedAgencyOnly = _vm.AgencyOnly[0];
        var requeried = 0;
        // Counts CanExecuteChanged so the test can show that the commands are queried again after
        // sign-off.
        _vm.MarkCommercialCommand.CanExecuteChanged += (_, _) => requeried++;
        var path = Path.Combine(_files.Path, "march.calrator");
        // One yes is queued for a confirmation and one path for the save; any further Confirm,
        // such as the PDF offer shown last, gets no.
        _dialogs.ConfirmAnswers.Enqueue(true);
        _dialogs.SaveAnswers.Enqueue(path);

        _vm.SignOffCommand.Execute(null);

        // With no PIN set up, the name comes from the development licence.
        Assert.Equal(("Development licensee", "Licensee"), (_vm.Session.SignedOff!.Name, _vm.Session.SignedOff.Role));
        // The still-selected agency-only row can no longer be marked, and the buttons are told so.
        Assert.True(requeried > 0 && !_vm.MarkCommercialCommand.CanExecute(null));
        Assert.True(SessionFile.Load(path).IsSignedOff);
        Assert.False(_vm.IsDirty);
        // Sign-off reports one usage record for the month's 4 administrator bonds to the licence
        // client.
        Assert.Equal("2025-03, 4 bonds", Assert.Single(_licence.Usage).Describe());
        Assert.Equal("Signed off. Save the audit report as a PDF now?", _dialogs.Shown[^1]);
        // Explanations are also kept across sessions in ReconciliationMemory.
        Assert.Contains("Tenancy ended; refund pending.", new ReconciliationMemory(Path.Combine(_files.Path, "licensee"), new TestProtector()).Explanations.Values.Select(e => e.Text));
    }

    [Fact]
    public void The_e_signature_is_released_only_by_the_licensee_PIN()
    {
        // Sets a PIN with no previous one, stores a signature under it, and tells the view model
        // the licensee changed, so sign-off now asks for the PIN.
        _services.Licensee.SetPin(null, "2468");
        _services.Licensee.SetSignature("2468", [9, 8, 7]);
        _vm.LicenseeChanged();
        ExplainAll();
        // A wrong PIN stops sign-off with an error.
        _dialogs.PinAnswers.Enqueue(new PinAnswer("1111", false));

        _vm.SignOffCommand.Execute(null);

        Assert.Equal("That PIN is not right.", Assert.Single(_dialogs.Errors));
        Assert.False(_vm.IsSignedOff);
        _dialogs.PinAnswers.Enqueue(new PinAnswer("2468", false));
        // A null save answer declines the save, yet the session is signed off with the stored
        // signature.
        _dialogs.SaveAnswers.Enqueue(null);
        _vm.SignOffCommand.Execute(null);
        Assert.Equal([9, 8, 7], _vm.Session.SignedOff!.Signature);
    }

    [Fact]
    public void Save_asks_for_a_name_once_and_exports_are_named_as_drafts_before_sign_off()
    {
        // Save asks once and then reuses first; Save As asks again and moves to second. Exports
        // made before sign-off carry DRAFT in their suggested names.
        var first = Path.Combine(_files.Path, "first.calrator");
        var second = Path.Combine(_files.Path, "second.calrator");
        _dialogs.SaveAnswers.Enqueue(first);
        _vm.SaveCommand.Execute(null);
        _vm.SaveCommand.Execute(null);
        _dialogs.SaveAnswers.Enqueue(second);
        _vm.SaveAsCommand.Execute(null);
        _dialogs.SaveAnswers.Enqueue(Path.Combine(_files.Path, "audit.pdf"));
        _vm.ExportPdfCommand.Execute(null);
        _dialogs.SaveAnswers.Enqueue(Path.Combine(_files.Path, "audit.xlsx"));
        _vm.ExportExcelCommand.Execute(null);

        Assert.Equal(["save as Bond reconciliation 2025-03.calrator", "save as Bond reconciliation 2025-03.calrator",
            "save as Bond audit report 2025-03 DRAFT.pdf", "save as Bond audit report 2025-03 DRAFT.xlsx"], _dialogs.Shown.Where(s => s.StartsWith("save as", StringComparison.Ordinal)));
        Assert.Equal(second, _vm.FilePath);
        Assert.True(File.Exists(first) && File.Exists(second));
        Assert.StartsWith("%PDF", File.ReadAllText(Path.Combine(_files.Path, "audit.pdf"))[..4]);
        // The workbook's first two bytes are checked against a fixed header.
        Assert.Equal([0x50, 0x4B], File.ReadAllBytes(Path.Combine(_files.Path, "audit.xlsx"))[..2]);
    }
}
