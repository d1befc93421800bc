/*
 * Tests ShellViewModel, which opens reconciliations through scripted dialogs under a licence and a
 * licensee folder. Each Shell call builds fresh services over the same folder, so a second shell
 * acts as a restart and sees the recent files and exclusions left by the first. The tests cover
 * starting a reconciliation from two chosen reports, refusals for a missing licence or an unknown
 * report, closing with unsaved changes, reopening recent files, and the PIN gate in front of
 * licensee settings.
 */
using CalraTor.App.Contracts;
using CalraTor.App.ViewModels;
using CalraTor.Core.Workspace;
using CalraTor.Licensing;

namespace CalraTor.Tests;

public sealed class ShellViewModelTests : IDisposable
{
    private readonly TestFolder _files = new();
    private readonly ScriptedDialogs _dialogs = new();
    private string Folder => Path.Combine(_files.Path, "licensee");

    public void Dispose() => _files.Dispose();

    /// <summary>
    /// Uses the development licence unless a client is passed, which lets a test try other licence
    /// states.
    /// </summary>
    private ShellViewModel Shell(ILicenseClient? licence = null) => new(_dialogs,
        new AppServices(new LicenseeStore(Folder, new TestProtector()), licence ?? new FakeLicenseClient(FakeLicenseClient.Development()),
            new ReconciliationMemory(Folder, new TestProtector())), Folder);

    [Fact]
    public void A_new_reconciliation_is_read_from_the_two_reports_under_the_licence()
    {
        var memory = new ReconciliationMemory(Folder, new TestProtector());
        // An exclusion remembered beforehand under an address-and-name key is applied to the new
        // session, which the Excluded count then shows.
        memory.Remember(new Core.Model.AgencyExclusion("addr:5 OTHER AVE SUBIACO WA 6008|KIM NG", Core.Model.AgencyExclusionKind.NoBond, "sam", DateTimeOffset.Now));
        var shell = Shell();
        // The first Open answer is the administrator report and the second is the agency report.
        _dialogs.OpenAnswers.Enqueue(_files.Administrator());
        _dialogs.OpenAnswers.Enqueue(_files.PropertyTree());

        shell.NewReconciliationCommand.Execute(null);

        Assert.Empty(_dialogs.Errors);
        Assert.Equal("Acme Realty · March 2025", shell.Session!.Title);
        Assert.Single(shell.Session.Excluded);
        // A new reconciliation has no file until it is saved.
        Assert.Null(shell.Session.FilePath);
    }

    [Fact]
    public void A_reconciliation_is_refused_without_a_licence_or_a_report()
    {
        // The queue is shared with the next shell, and the notes.csv error below does appear, so
        // the unlicensed command must use both queued files before it refuses.
        var unlicensed = Shell(new FakeLicenseClient());
        _dialogs.OpenAnswers.Enqueue(_files.Administrator());
        _dialogs.OpenAnswers.Enqueue(_files.PropertyTree());
        unlicensed.NewReconciliationCommand.Execute(null);

        var shell = Shell();
        _dialogs.OpenAnswers.Enqueue(_files.Administrator());
        _dialogs.OpenAnswers.Enqueue(_files.File("notes.csv", "nothing,here\n"));
        shell.NewReconciliationCommand.Execute(null);

        Assert.Equal(["CalraTor needs an active licence to reconcile.", "notes.csv is not a report CalraTor recognises (PropertyMe, Property Tree or Ailo)."], _dialogs.Errors);
        Assert.Null(unlicensed.Session);
        Assert.Null(shell.Session);
    }

    [Fact]
    public void An_opened_file_is_among_the_recent_files_after_a_restart()
    {
        var shell = Shell();
        _dialogs.OpenAnswers.Enqueue(_files.Administrator());
        _dialogs.OpenAnswers.Enqueue(_files.PropertyTree());
        shell.NewReconciliationCommand.Execute(null);
        var saved = Path.Combine(_files.Path, "March.calrator");
        _dialogs.SaveAnswers.Enqueue(saved);
        shell.Session!.SaveCommand.Execute(null);
        // Editing after the save makes the session dirty. The first Close therefore asks, gets no
        // from the empty queue and keeps the session; the second Close is confirmed.
        shell.Session.AdministratorOnly[0].Explanation = "Part paid.";
        shell.CloseCommand.Execute(null);
        Assert.NotNull(shell.Session);
        _dialogs.ConfirmAnswers.Enqueue(true);
        shell.CloseCommand.Execute(null);
        Assert.Null(shell.Session);

        // A restarted shell lists the saved file as recent and opens it with no unsaved changes.
        var restarted = Shell();
        var recent = Assert.Single(restarted.Recent);
        restarted.OpenRecentCommand.Execute(recent);
        Assert.Equal((saved, false), (restarted.Session!.FilePath, restarted.Session.IsDirty));

        // Once the file is gone, opening it reports an error that names it without its extension.
        File.Delete(saved);
        restarted.OpenRecentCommand.Execute(recent);
        Assert.Equal($"March is no longer at {saved}.", Assert.Single(_dialogs.Errors));
    }

    [Fact]
    public void Licensee_settings_sit_behind_a_PIN_that_can_be_reset()
    {
        var shell = Shell();
        var opened = new List<LicenseeSettingsViewModel>();
        _dialogs.OnLicenseeSettings = opened.Add;
        // No PIN exists yet, so the first request sets one.
        _dialogs.PinAnswers.Enqueue(new PinAnswer("1234", false));
        shell.LicenseeSettingsCommand.Execute(null);
        Assert.True(_dialogs.PinRequests[^1].IsNew);

        // A separate store over the folder saves a signature under that PIN before a wrong PIN is
        // refused.
        new LicenseeStore(Folder, new TestProtector()).SetSignature("1234", [1]);
        _dialogs.PinAnswers.Enqueue(new PinAnswer("4321", false));
        shell.LicenseeSettingsCommand.Execute(null);
        Assert.Equal("That PIN is not right.", Assert.Single(_dialogs.Errors));

        // The reset path: the PIN dialog asks for a reset, the confirmation is accepted, and a new
        // PIN is set, after which settings open with no signature.
        _dialogs.PinAnswers.Enqueue(new PinAnswer(null, true));
        _dialogs.ConfirmAnswers.Enqueue(true);
        _dialogs.PinAnswers.Enqueue(new PinAnswer("5555", false));
        shell.LicenseeSettingsCommand.Execute(null);

        // Request 1 is the wrong-PIN check, which offers a reset; settings opened twice, first on
        // setup and then after the reset.
        Assert.True(_dialogs.PinRequests[1].OfferReset);
        Assert.Equal(2, opened.Count);
        Assert.False(opened[1].HasSignature);
        Assert.True(new LicenseeStore(Folder, new TestProtector()).CheckPin("5555"));
    }
}
