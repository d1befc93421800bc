/*
 * Runs the main window: it holds at most one open SessionViewModel in Session, built either from
 * two imported report files or from a saved reconciliation, and keeps a most-recent-first list of
 * up to ten full paths mirrored to recent.txt in the licensee folder. Every command that would
 * replace or close the open session first calls ConfirmDiscard. The shell listens to the current
 * session's PropertyChanged, so a save under a new name adds that path to Recent, and Show moves
 * this listener when the session is swapped. The licence and licensee-settings commands open modal
 * dialogs through IDialogs, then call LicenseeChanged on the session and raise LicensedTo.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Threading;
using CalraTor.App.Contracts;
using CalraTor.Core.Workspace;
using CalraTor.Import;
using CalraTor.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalraTor.App.ViewModels;

/// <summary>
/// The main window's commands: start or open a reconciliation, the recent files, the licence,
/// the licensee settings and the About box. Works with IDialogs rather than a window.
/// </summary>
public sealed partial class ShellViewModel : ObservableObject
{
    /// <summary>
    /// Remember drops entries from the end after each insert until the list holds no more than this
    /// many.
    /// </summary>
    private const int RecentCount = 10;

    private readonly IDialogs _dialogs;
    private readonly AppServices _services;
    /// <summary>
    /// Holds one full path per line, most recent first; blank lines are skipped when it is read
    /// back.
    /// </summary>
    private readonly string _recentFile;

    /// <param name="folder">The licensee folder, where the recent files list is kept.</param>
    public ShellViewModel(IDialogs dialogs, AppServices services, string folder)
    {
        _dialogs = dialogs;
        _services = services;
        _recentFile = Path.Combine(folder, "recent.txt");
        // Paths are loaded as written and not checked here, so a file that has since gone is only
        // caught when OpenRecent tries it.
        if (File.Exists(_recentFile))
            foreach (var line in File.ReadAllLines(_recentFile).Where(l => l.Length > 0))
                Recent.Add(new RecentItem(line));
    }

    /// <summary>
    /// The generated Session property also raises CanExecuteChanged on CloseCommand, so Close is
    /// enabled only while HasSession is true.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(CloseCommand))]
    private SessionViewModel? session;

    /// <summary>Most recent first.</summary>
    public ObservableCollection<RecentItem> Recent { get; } = [];

    /// <summary>The licensee and agency the licence names, for the splash and the About box.</summary>
    public string LicensedTo => _services.Licence.Current.Entitlements is { } e
        ? $"Licensed to {e.LicenseeName}, {e.AgencyName}"
        : "Not activated";

    /// <summary>At start, a licence that is due is checked again; a failure leaves it as it was.</summary>
    public async Task RefreshLicenceAsync()
    {
        // When no refresh is due, this returns without raising LicensedTo.
        if (!_services.Licence.RefreshDue) return;
        try
        {
            // Cancels the service call after 20 seconds, so startup waits no longer than that; the
            // cancellation arrives as the OperationCanceledException caught below.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // ConfigureAwait(true) resumes on the caller's context, so the property change raised
            // after the await runs there too. Exceptions other than the two caught below reach the
            // caller.
            await _services.Licence.RefreshAsync(timeout.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LicenseException or OperationCanceledException)
        {
            // Offline or refused: the stored licence stands until the next start.
        }
        // Raised after both success and a caught failure, so bound text reads Licence.Current
        // again.
        OnPropertyChanged(nameof(LicensedTo));
    }

    /// <summary>True when there is nothing unsaved to lose, or the user agrees to lose it.</summary>
    public bool ConfirmDiscard() =>
        Session is not { IsDirty: true }
        || _dialogs.Confirm("The open reconciliation has changes that are not saved. Discard them?", "Unsaved changes");

    [RelayCommand]
    private void NewReconciliation()
    {
        // Confirming first means that cancelling either file picker afterwards leaves the open
        // session as it was.
        if (!ConfirmDiscard()) return;
        var administratorPath = _dialogs.OpenFile("The bond administrator's report (WA BondsOnline)", "CSV files (*.csv)|*.csv");
        if (administratorPath is null) return;
        var agencyPath = _dialogs.OpenFile("The agency's report (PropertyMe, Property Tree or Ailo)", "Agency reports (*.xlsx;*.csv)|*.xlsx;*.csv");
        if (agencyPath is null) return;
        try
        {
            var administrator = ReportFiles.ReadAdministrator(administratorPath);
            var agency = ReportFiles.ReadAgency(agencyPath);
            // Check gives a refusal reason, or null when the licence allows it, and needs the
            // administrator report, so it runs after both files are read.
            if (LicenceRules.Check(_services.Licence.Current, administrator) is { } reason)
            {
                _dialogs.Error(reason);
                return;
            }
            var reconciliation = new ReconciliationSession(administrator, agency);
            // Apply reapplies remembered decisions to the new session and returns how many it
            // applied, which the session view model displays.
            var remembered = _services.Memory.Apply(reconciliation);
            // A new reconciliation has no file path yet, so Show adds nothing to Recent until a
            // save sets FilePath.
            Show(new SessionViewModel(reconciliation, null, _dialogs, _services) { RememberedCount = remembered });
        }
        catch (ImportException ex)
        {
            // Only ImportException is shown as an error; any other exception propagates.
            _dialogs.Error(ex.Message);
        }
    }

    [RelayCommand]
    private void Open()
    {
        if (!ConfirmDiscard()) return;
        if (_dialogs.OpenFile("Open a reconciliation", $"CalraTor reconciliations (*{SessionFile.Extension})|*{SessionFile.Extension}") is { } path)
            OpenFile(path);
    }

    [RelayCommand]
    private void OpenRecent(RecentItem item)
    {
        // A file that has vanished is taken off the list and the list is rewritten, without asking
        // about unsaved work because nothing is replaced.
        if (!File.Exists(item.Path))
        {
            _dialogs.Error($"{item.Name} is no longer at {item.Path}.");
            Recent.Remove(item);
            SaveRecent();
            return;
        }
        if (ConfirmDiscard()) OpenFile(item.Path);
    }

    private void OpenFile(string path)
    {
        try
        {
            // A session just read from its file has nothing unsaved.
            Show(new SessionViewModel(SessionFile.Load(path), path, _dialogs, _services) { IsDirty = false });
        }
        catch (ImportException ex)
        {
            _dialogs.Error(ex.Message);
        }
    }

    /// <summary>
    /// The old session is detached first, so its later FilePath changes no longer reach Remember.
    /// </summary>
    private void Show(SessionViewModel opened)
    {
        if (Session is not null) Session.PropertyChanged -= OnSessionChanged;
        Session = opened;
        opened.PropertyChanged += OnSessionChanged;
        if (opened.FilePath is not null) Remember(opened.FilePath);
    }

    // A reconciliation saved under a new name joins the recent files.
    private void OnSessionChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Reads the path from the current Session rather than from the sender, and reacts to
        // FilePath only.
        if (e.PropertyName == nameof(SessionViewModel.FilePath) && Session?.FilePath is { } path) Remember(path);
    }

    /// <summary>
    /// Paths are made full and compared case-insensitively, so a known file moves to the front
    /// rather than being listed twice. Example: with ten entries A to J, remembering C gives C, A,
    /// B, D to J; remembering a new K makes eleven, and J is dropped.
    /// </summary>
    private void Remember(string path)
    {
        var full = Path.GetFullPath(path);
        if (Recent.FirstOrDefault(r => string.Equals(r.Path, full, StringComparison.OrdinalIgnoreCase)) is { } known)
            Recent.Remove(known);
        Recent.Insert(0, new RecentItem(full));
        while (Recent.Count > RecentCount) Recent.RemoveAt(Recent.Count - 1);
        SaveRecent();
    }

    private void SaveRecent()
    {
        // WriteAllLines fails when the folder does not exist, so it is created first;
        // CreateDirectory does nothing when the folder is already there. The whole file is
        // rewritten each time.
        Directory.CreateDirectory(Path.GetDirectoryName(_recentFile)!);
        File.WriteAllLines(_recentFile, Recent.Select(r => r.Path));
    }

    private bool HasSession() => Session is not null;

    [RelayCommand(CanExecute = nameof(HasSession))]
    private void Close()
    {
        if (ConfirmDiscard()) Session = null;
    }

    [RelayCommand]
    private void Licence()
    {
        // The dialog is modal, so the next two lines run once it closes, picking up any activation
        // or deactivation made inside it.
        _dialogs.ShowLicence(new LicenceViewModel(_services.Licence, _dialogs));
        Session?.LicenseeChanged();
        OnPropertyChanged(nameof(LicensedTo));
    }

    [RelayCommand]
    private void LicenseeSettings()
    {
        var store = _services.Licensee;
        string? pin;
        // With no stored PIN, a new one is chosen. Otherwise the PIN is asked for: Forgot resets
        // the store after confirmation and asks for a new one, Cancel stops, and a wrong PIN stops
        // with an error.
        if (!store.HasPin)
        {
            pin = NewPin();
        }
        else
        {
            var answer = _dialogs.AskPin(new PinRequest("Licensee settings", "Enter the licensee PIN.", OfferReset: true));
            if (answer.ForgotPin)
            {
                if (!_dialogs.Confirm("This removes the licensee PIN, the agency logo and the e-signature from this PC, and then asks for a new PIN. Go ahead?", "Forgot your PIN?"))
                    return;
                store.Reset();
                pin = NewPin();
            }
            else if (answer.Pin is null)
            {
                return;
            }
            else if (!store.CheckPin(answer.Pin))
            {
                _dialogs.Error("That PIN is not right.");
                return;
            }
            else
            {
                pin = answer.Pin;
            }
        }
        // Null when the new-PIN dialog was cancelled, so the settings window does not open.
        if (pin is null) return;
        // The settings view model receives the PIN that was just checked or chosen.
        _dialogs.ShowLicenseeSettings(new LicenseeSettingsViewModel(store, pin, _dialogs));
        Session?.LicenseeChanged();
    }

    private string? NewPin()
    {
        // With IsNew, PinDialog enables OK only for a PIN that PinLock.IsAcceptable accepts;
        // Cancel gives a null Pin.
        var pin = _dialogs.AskPin(new PinRequest("Licensee PIN",
            "Choose a licensee PIN of 4 to 12 digits. It guards the agency logo and the e-signature on this PC.", IsNew: true)).Pin;
        // The PIN is stored only when one was chosen; a cancelled dialog sets nothing.
        if (pin is not null) _services.Licensee.SetPin(null, pin);
        return pin;
    }

    [RelayCommand]
    private void About() => _dialogs.ShowAbout(LicensedTo);
}
