/*
 * Presents one reconciliation session for binding: it turns the session's current reconciliation
 * into row collections, tab headers, totals and status text, and sends the bookkeeper's decisions
 * back to the session. Every session Changed event runs Refresh. Refresh rebuilds the row lists
 * only when the session's Current object has been replaced, but renews the outstanding items, the
 * dirty flag, all property notifications and command availability each time. Linking, unlinking
 * and dismissing need an open session and a non-blank decision comment. Marking and putting back
 * need only a selection and an open session, and they also update the shared exclusion memory.
 * Sign-off takes the licensee name from the licence, can release a PIN-protected e-signature, then
 * saves, reports usage without waiting and offers a PDF.
 */
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CalraTor.App.Contracts;
using CalraTor.Core;
using CalraTor.Core.Model;
using CalraTor.Core.Workspace;
using CalraTor.Import;
using CalraTor.Licensing;
using CalraTor.Reports;

namespace CalraTor.App.ViewModels;

/// <summary>
/// One reconciliation open for work. Works with IDialogs rather than a window.
/// </summary>
public sealed partial class SessionViewModel : ObservableObject
{
    /// <summary>
    /// All user-facing date text is formatted with this culture, so month and day names do not
    /// follow the machine's culture; file names use the invariant culture instead.
    /// </summary>
    private static readonly CultureInfo Au = CultureInfo.GetCultureInfo("en-AU");
    private readonly IDialogs _dialogs;
    private readonly AppServices _services;

    public SessionViewModel(ReconciliationSession session, string? path, IDialogs dialogs, AppServices services)
    {
        Session = session;
        FilePath = path;
        _dialogs = dialogs;
        _services = services;
        // Refresh also runs once here so the lists are filled before any change arrives; because
        // Refresh sets IsDirty, a newly constructed view model starts dirty until a save succeeds.
        session.Changed += (_, _) => Refresh();
        Refresh();
    }

    private LicenseeStore Licensee => _services.Licensee;

    public ReconciliationSession Session { get; }

    [ObservableProperty]
    private string? filePath;

    [ObservableProperty]
    private bool isDirty;

    /// <summary>
    /// Once signed off, the name recorded in the sign-off wins over the current app-wide preparer.
    /// </summary>
    public string PreparedBy => Session.SignedOff?.PreparedBy ?? AppServices.PreparedBy;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(RememberedNote))]
    private int rememberedCount;

    /// <summary>
    /// Empty when nothing was remembered or the session is signed off; a count of 1 gives "1
    /// explanation was", and 3 gives "3 explanations were".
    /// </summary>
    public string RememberedNote =>
        RememberedCount != 0 && !IsSignedOff
            ? $"{RememberedCount} explanation{(RememberedCount == 1 ? " was" : "s were")} filled in from earlier months. Check each one still applies."
            : "";

    /// <summary>
    /// Null when the licence has no entitlements or an empty licensee name, which SignOff treats as
    /// "licence not activated".
    /// </summary>
    public string? LicenseeName =>
        _services.Licence.Current.Entitlements?.LicenseeName is { Length: > 0 } n ? n : null;

    public ObservableCollection<ExcludedRow> Excluded { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(PutBackCommand))]
    private ExcludedRow? selectedExcluded;

    /// <summary>
    /// Counts the session's excluded agency bonds directly, so the header stays right even before
    /// Excluded is rebuilt.
    /// </summary>
    public string ExcludedHeader => $"Needing no bond ({Session.Current.AgencyExcluded.Count})";

    /// <summary>
    /// What the bookkeeper is saying about a matching decision. Required before linking a
    /// suggestion. The link is only ever a decision a person makes.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LinkSuggestionCommand),
        nameof(DismissSuggestionCommand), nameof(UnlinkCommand), nameof(LinkSelectedCommand))]
    private string decisionComment = "";

    public ObservableCollection<MatchRow> Matches { get; } = [];

    /// <summary>
    /// Off by default, because most bonds match exactly and the ones worth reading are
    /// the ones that do not.
    /// </summary>
    [ObservableProperty]
    private bool showAllMatches;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(UnlinkCommand))]
    private MatchRow? selectedMatch;

    public ObservableCollection<AdministratorOnlyRow> AdministratorOnly { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LinkSelectedCommand))]
    private AdministratorOnlyRow? selectedAdministratorOnly;

    public ObservableCollection<AgencyOnlyRow> AgencyOnly { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LinkSelectedCommand), nameof(MarkCommercialCommand), nameof(MarkNoBondCommand))]
    private AgencyOnlyRow? selectedAgencyOnly;

    public ObservableCollection<SuggestionRow> Suggestions { get; } = [];

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(LinkSuggestionCommand), nameof(DismissSuggestionCommand))]
    private SuggestionRow? selectedSuggestion;

    public ObservableCollection<TotalRow> Totals { get; } = [];

    public ObservableCollection<OutstandingItem> Outstanding { get; } = [];

    public string Title => $"{Session.AdministratorReport.AgentName} · {PeriodText}";

    public string PeriodText =>
        Session.AdministratorReport.Period is { } period
            ? period.ToString("MMMM yyyy", Au)
            : "period unknown";

    public string Sources =>
        $"{Session.AdministratorReport.SourceName}  ·  {Session.AgencyReport.SourceName} ({SystemName(Session.AgencyReport.System)})";

    /// <summary>
    /// The header count follows the same filter as RebuildMatches: all matches, or only those with
    /// issues.
    /// </summary>
    public string MatchedTabHeader =>
        ShowAllMatches
            ? $"Matched ({Session.Current.Matched.Count})"
            : $"Matched with issues ({Session.Current.Matched.Count(m => m.HasIssues)})";
    public string AdministratorOnlyHeader => $"Administrator only ({Session.Current.AdministratorOnly.Count})";
    public string AgencyOnlyHeader => $"Agency only ({Session.Current.AgencyOnly.Count})";
    public string SuggestionsHeader => $"Suggested links ({Session.Current.Suggestions.Count})";

    public string ReconcileText
    {
        get
        {
            var t = Session.Current.Totals;
            // Only reports the Reconciles flag from Totals; the arithmetic behind the A − D + E =
            // B check is not done here.
            return t.Reconciles
                ? "A − D + E = B. The reports reconcile."
                : $"A − D + E ≠ B. Matched bonds differ by {Money.Format(t.MatchedDifference)}; see the value issues.";
        }
    }

    public bool Reconciles => Session.Current.Totals.Reconciles;

    public string ComplianceText
    {
        get
        {
            // Without an agency report date there is no deadline to test, so the text says so
            // instead of giving a verdict.
            if (Session.Current.ReconcileBy is not { } due)
                return "Reconcile-by date unknown: the agency report has no date.";
            // Before sign-off the comparison uses today's date, so the verdict can change from on
            // time to late while the session stays open; the day after the due date gives "late".
            var signedOff = Session.SignedOff is { } signOff ? DateOnly.FromDateTime(signOff.At.Date) : DateOnly.FromDateTime(DateTime.Today);
            var verdict = signedOff <= due ? "on time" : "late";
            return $"Reconcile by {due.ToString("ddd d MMM yyyy", Au)} ({Session.Rules.ReconcileWithinBusinessDays} business days). " +
                   $"{(Session.IsSignedOff ? "Signed off" : "Today is")} {signedOff.ToString("d MMM", Au)}: {verdict}.";
        }
    }

    public bool IsOnTime
    {
        get
        {
            // An unknown deadline counts as on time so no lateness warning is shown.
            if (Session.Current.ReconcileBy is not { } due)
                return true;
            var signedOff = Session.SignedOff is { } signOff ? DateOnly.FromDateTime(signOff.At.Date) : DateOnly.FromDateTime(DateTime.Today);
            return signedOff <= due;
        }
    }

    public string OutstandingText
    {
        get
        {
            if (!Session.IsSignedOff)
                return Outstanding.Count > 0
                    ? $"{Outstanding.Count} item{(Outstanding.Count == 1 ? "" : "s")} still need an explanation."
                    : "Everything is explained. Ready to sign off.";
            // Reached only when signed off, so SignedOff is non-null here.
            var who = $"Signed off by {Session.SignedOff!.Name} ({Session.SignedOff.Role}) on {Session.SignedOff.At.ToString("d MMM yyyy h:mm tt", Au)}";
            var prepared = Session.SignedOff.PreparedBy;
            return who + (prepared is not null ? ", prepared by " + prepared + "." : ".");
        }
    }

    public bool IsSignedOff => Session.IsSignedOff;

    public bool IsOpen => !Session.IsSignedOff;

    private void Refresh()
    {
        // Compared by reference: row lists are rebuilt only when the session hands over a new
        // Reconciliation object, not for every change event.
        if (!ReferenceEquals(_shown, Session.Current))
        {
            _shown = Session.Current;
            RebuildMatches();
            Replace(AdministratorOnly, Session.Current.AdministratorOnly.Select(a => new AdministratorOnlyRow(Session, a, Author)));
            Replace(AgencyOnly, Session.Current.AgencyOnly.Select(g => new AgencyOnlyRow(Session, g, Author)));
            Replace(Excluded, Session.Current.AgencyExcluded.Select(x => new ExcludedRow(x)));

            // ToDictionary throws on duplicate ids, so bond ids must be unique within the
            // administrator report and across agency-only plus nothing-held bonds.
            var admins = Session.AdministratorReport.Bonds.ToDictionary(b => b.Id);
            // A suggestion is shown only if both of its bonds can still be found here; suggestions
            // pointing at a bond that has since matched are dropped from view.
            var agencies = Session.Current.AgencyOnly.Concat(Session.Current.AgencyNothingHeld).ToDictionary(g => g.Id);
            Replace(Suggestions, Session.Current.Suggestions
                .Where(s => admins.ContainsKey(s.AdministratorId) && agencies.ContainsKey(s.AgencyId))
                .Select(s => new SuggestionRow(s, admins[s.AdministratorId], agencies[s.AgencyId])));

            // The letters A to E are the terms used by ReconcileText.
            var t = Session.Current.Totals;
            Replace(Totals,
            [
                new TotalRow("A", "Administrator report", t.Administrator.Count, t.Administrator.Amount),
                new TotalRow("B", "Agency report (held)", t.Agency.Count, t.Agency.Amount),
                new TotalRow("C", "Matched", t.Matched.Count, t.Matched.Amount),
                new TotalRow("D", "Administrator only", t.AdministratorOnly.Count, t.AdministratorOnly.Amount),
                new TotalRow("E", "Agency only", t.AgencyOnly.Count, t.AgencyOnly.Amount),
            ]);
        }

        // Outstanding items depend on comments and decisions, not only on Current, so they are
        // rebuilt on every change.
        Replace(Outstanding, Session.Outstanding());
        IsDirty = true;
        // An empty property name tells bindings that every property may have changed, which
        // re-reads all computed headers and texts at once.
        OnPropertyChanged(string.Empty);
        // CanSignOffNow and every IsOpen check depend on Session state, which no ObservableProperty
        // here tracks, so their commands have to be re-queried by hand.
        SignOffCommand.NotifyCanExecuteChanged();
        MarkCommercialCommand.NotifyCanExecuteChanged();
        MarkNoBondCommand.NotifyCanExecuteChanged();
        PutBackCommand.NotifyCanExecuteChanged();
        LinkSuggestionCommand.NotifyCanExecuteChanged();
        DismissSuggestionCommand.NotifyCanExecuteChanged();
        UnlinkCommand.NotifyCanExecuteChanged();
        LinkSelectedCommand.NotifyCanExecuteChanged();
    }

    private void RebuildMatches()
    {
        // Off by default, so only matches with issues are listed.
        var shown = ShowAllMatches
            ? Session.Current.Matched
            : Session.Current.Matched.Where(m => m.HasIssues);
        Replace(Matches, shown.Select(m => new MatchRow(Session, m, Author)));
        OnPropertyChanged(nameof(MatchedTabHeader));
    }

    /// <summary>
    /// The Reconciliation last turned into rows, checked by Refresh.
    /// </summary>
    private Reconciliation? _shown;

    /// <summary>
    /// Only the match list depends on this flag, so the other collections are left alone.
    /// </summary>
    partial void OnShowAllMatchesChanged(bool value) => RebuildMatches();

    /// <summary>
    /// Supplies the author name to rows at the time they record something, not when the row is
    /// built.
    /// </summary>
    private static string Author() => AppServices.PreparedBy;
    /// <summary>
    /// Marking needs a selected agency-only bond but, unlike linking, no decision comment.
    /// </summary>
    private bool CanMark() => SelectedAgencyOnly is not null && IsOpen;

    [RelayCommand(CanExecute = nameof(CanMark))]
    private void MarkCommercial() => Mark(AgencyExclusionKind.Commercial);

    [RelayCommand(CanExecute = nameof(CanMark))]
    private void MarkNoBond() => Mark(AgencyExclusionKind.NoBond);

    private void Mark(AgencyExclusionKind kind)
    {
        var bond = SelectedAgencyOnly!.Bond;
        // After excluding, the decision is looked up by bond identity and remembered, so the
        // exclusion can be offered again in later sessions.
        Session.Exclude(bond, kind, Author(), DecisionComment.Trim());
        var identity = BondIdentity.Of(bond);
        if (Session.Exclusions.FirstOrDefault(e => e.Identity == identity) is { } decision)
            _services.Memory.Remember(decision);
        DecisionComment = "";
    }

    private bool CanPutBack() => SelectedExcluded is not null && IsOpen;

    [RelayCommand(CanExecute = nameof(CanPutBack))]
    private void PutBack()
    {
        // Forgetting it as well stops the put-back bond from being excluded again automatically in
        // later sessions.
        var identity = SelectedExcluded!.Item.Exclusion.Identity;
        Session.RemoveExclusion(identity);
        _services.Memory.Forget(identity);
    }

    /// <summary>
    /// Clears and re-adds item by item; items is enumerated only after Clear, so the query must not
    /// read from target.
    /// </summary>
    private static void Replace<T>(ObservableCollection<T> target, IEnumerable<T> items)
    {
        target.Clear();
        foreach (var item in items)
            target.Add(item);
    }

    // A decision is only a decision if someone said why.

    private bool HasComment => !string.IsNullOrWhiteSpace(DecisionComment) && IsOpen;

    private bool CanDecideSuggestion() => SelectedSuggestion is not null && HasComment;

    [RelayCommand(CanExecute = nameof(CanDecideSuggestion))]
    private void LinkSuggestion()
    {
        var s = SelectedSuggestion!.Suggestion;
        // The trimmed comment is stored with the link, and clearing it afterwards forces a fresh
        // reason for the next decision.
        Session.Link(s.AdministratorId, s.AgencyId, DecisionComment.Trim());
        DecisionComment = "";
    }

    [RelayCommand(CanExecute = nameof(CanDecideSuggestion))]
    private void DismissSuggestion()
    {
        Session.Dismiss(SelectedSuggestion!.Suggestion, DecisionComment.Trim());
        DecisionComment = "";
    }

    private bool CanUnlink() => SelectedMatch is not null && HasComment;

    [RelayCommand(CanExecute = nameof(CanUnlink))]
    private void Unlink()
    {
        Session.Unlink(SelectedMatch!.Match, DecisionComment.Trim());
        DecisionComment = "";
    }

    private bool CanLinkSelected() =>
        SelectedAdministratorOnly is not null && SelectedAgencyOnly is not null && HasComment;

    [RelayCommand(CanExecute = nameof(CanLinkSelected))]
    private void LinkSelected()
    {
        Session.Link(SelectedAdministratorOnly!.Bond.Id, SelectedAgencyOnly!.Bond.Id, DecisionComment.Trim());
        DecisionComment = "";
    }

    [RelayCommand(CanExecute = nameof(CanSignOffNow))]
    private void SignOff()
    {
        // Stays null when signing without the e-signature; SignOffAs receives it either way.
        byte[]? signature = null;
        var name = LicenseeName;
        if (name is null)
        {
            _dialogs.Error("The reconciliation is signed off in the licensee's name, which comes from the licence. Activate the licence on this PC first (Help, Licence).");
            return;
        }
        // The PIN route is used only if the user asked for it and a signature is stored; otherwise
        // a plain confirmation is asked.
        if (UseSignature && CanUseSignature)
        {
            var answer = _dialogs.AskPin(new PinRequest(
                "Sign off",
                $"Sign off the {PeriodText} reconciliation as {name} (Licensee)" +
                $" with the licensee e-signature?\n\n" +
                $"It cannot be changed after sign-off. Enter the licensee PIN.", false, false, "Sign off", "Cancel"));
            // A null PIN means the user cancelled, so nothing is signed.
            if (answer.Pin is null)
                return;
            try { signature = Licensee.ReadSignature(answer.Pin); }
            catch (WrongPinException ex) { _dialogs.Error(ex.Message); return; }
            // A correct PIN that still yields no signature is refused, not silently downgraded to
            // an unsigned sign-off.
            if (signature is null)
            {
                _dialogs.Error("The e-signature could not be read on this PC. Load it again in Licensee settings, or sign without it.");
                return;
            }
        }
        else if (!_dialogs.Confirm(
            $"Sign off the {PeriodText} reconciliation as {name} (Licensee)?\n\nIt cannot be changed after sign-off.", "Sign off"))
            return;

        // Order matters: the session is signed off first, then its decisions are learned into
        // memory, then it is saved.
        Session.SignOffAs(name, "Licensee", signature, AppServices.PreparedBy);
        _services.Memory.Learn(Session);
        // If the file has no path and the user cancels the save dialog, the session stays signed
        // off but unsaved.
        Save();
        // Not awaited; the usage report runs on its own so sign-off is never held up by the
        // network.
        ReportUsageAsync();
        if (_dialogs.Confirm("Signed off. Save the audit report as a PDF now?", "Audit report"))
            ExportPdf();
    }

    private async Task ReportUsageAsync()
    {
        // Report the number from the administrator's report. Nothing is reported until
        // the period is known.
        if (Session.AdministratorReport.Period is not { } period)
            return;

        try
        {
            // The report is abandoned after 20 seconds; a timeout is caught below with the other
            // expected failures.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            // Resumes on the captured context because this method is started from a command on the
            // UI side.
            await _services.Licence.ReportUsageAsync(UsageReport.For(Session.AdministratorReport), timeout.Token).ConfigureAwait(true);
        }
        catch (Exception ex) when (ex is LicenseException or IOException or OperationCanceledException)
        {
            // The sign-off stands.
        }
    }

    // The licensee's own e-signature, released by their PIN.

    public bool CanUseSignature => Licensee.HasSignature;

    /// <summary>
    /// Defaults to signing with the e-signature whenever one is available.
    /// </summary>
    [ObservableProperty]
    private bool useSignature = true;

    /// <summary>
    /// Called by the owner when licensee data changes, since neither property is tracked by an
    /// ObservableProperty here.
    /// </summary>
    public void LicenseeChanged()
    {
        OnPropertyChanged(nameof(CanUseSignature));
        OnPropertyChanged(nameof(LicenseeName));
    }

    [RelayCommand]
    private void ExportPdf() => Export(
        "PDF document", ".pdf", () => AuditPdf.Create(Session, AppBranding.For(Licensee)));

    [RelayCommand]
    private void ExportExcel() => Export("Excel workbook", ".xlsx", () => AuditWorkbook.Create(Session));

    private void Export(string description, string extension, Func<byte[]> create)
    {
        // The export name is built from the invariant "yyyy-MM" period, or "unknown" without one,
        // plus " DRAFT" before sign-off.
        var period = Session.AdministratorReport.Period?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "unknown";
        var qualifier = Session.IsSignedOff ? "" : " DRAFT";
        var path = _dialogs.SaveFile($"Bond audit report {period}{qualifier}{extension}", description, extension);
        if (path is null)
            return;
        try
        {
            // The report bytes are built inside the try, but only IO and access errors are turned
            // into a message.
            File.WriteAllBytes(path, create());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error($"Could not save the report.\n\n{ex.Message}");
            return;
        }
        if (_dialogs.Confirm($"Saved {Path.GetFileName(path)}. Open it now?", "Audit report"))
        {
            // Shell execution opens the file in whatever program is registered for the extension;
            // the Process handle is disposed at once.
            using var opened = System.Diagnostics.Process.Start(
                new System.Diagnostics.ProcessStartInfo(path) { UseShellExecute = true });
        }
    }

    /// <summary>
    /// Sign-off state lives in the session, so Refresh re-queries this by hand after every change.
    /// </summary>
    private bool CanSignOffNow() => Session.CanSignOff;

    [RelayCommand]
    private void Save()
    {
        // Save asks for a path only the first time; SaveAs always asks.
        var path = FilePath ?? _dialogs.SaveFile(SuggestedFileName(), "CalraTor reconciliation", SessionFile.Extension);
        if (path is null)
            return;
        SaveTo(path);
    }

    [RelayCommand]
    private void SaveAs()
    {
        var path = _dialogs.SaveFile(SuggestedFileName(), "CalraTor reconciliation", SessionFile.Extension);
        if (path is not null)
            SaveTo(path);
    }

    private void SaveTo(string path)
    {
        try
        {
            // FilePath and IsDirty change only after SessionFile.Save returns, so a failed write
            // leaves the session dirty and the old path in place.
            SessionFile.Save(Session, path);
            FilePath = path;
            IsDirty = false;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _dialogs.Error("Could not save the reconciliation.\n\n" + ex.Message);
        }
    }

    private string SuggestedFileName()
    {
        var period = Session.AdministratorReport.Period?.ToString("yyyy-MM", CultureInfo.InvariantCulture) ?? "unknown";
        return $"Bond reconciliation {period}{SessionFile.Extension}";
    }

    /// <summary>
    /// Maps the agency system to its display name; any value without a case falls back to the enum
    /// name.
    /// </summary>
    internal static string SystemName(AgencySystem system) => system switch
    {
        AgencySystem.PropertyMe => "PropertyMe",
        AgencySystem.PropertyTree => "Property Tree",
        AgencySystem.Ailo => "Ailo",
        _ => system.ToString(),
    };
}
