/*
 * Presents the licence state held by an ILicenseClient for binding: status wording, entitlement
 * details and the usage waiting to be sent. Activate, Refresh and Deactivate each go through Run.
 * Run sets IsBusy, gives the client call a 30-second cancellation token and turns a
 * LicenseException into an error dialog. It then raises a change for every property, so the
 * computed ones re-read client.Current. Changes to IsBusy and KeyText re-evaluate the commands'
 * CanExecute checks, so only one call runs at a time and Activate is enabled only for a key that
 * normalises.
 */
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using CalraTor.Licensing;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalraTor.App.ViewModels;

public sealed partial class LicenceViewModel : ObservableObject
{
    /// <summary>
    /// A fixed culture keeps counts and dates in Details the same whatever the PC's regional
    /// settings are.
    /// </summary>
    static readonly CultureInfo Au = CultureInfo.GetCultureInfo("en-AU");

    readonly ILicenseClient client;
    readonly IDialogs dialogs;

    public LicenceViewModel(ILicenseClient client, IDialogs dialogs)
    {
        this.client = client;
        this.dialogs = dialogs;
        // Backing field of the generated KeyText property; the field is non-nullable, so it is set
        // here.
        keyText = "";
    }

    public ILicenseClient Client => client;

    public const string PrivacyText =
        "Each month, after sign-off, CalraTor sends Tallowood Agency only the month " +
        "and the number of bonds reconciled, for example \"2026-11, 57 bonds\". " +
        "No names, addresses, references, amounts or other details ever leave this PC.";

    public string? Notice { get; init; }

    public LicenseState State => client.Current;
    /// <summary>
    /// Activation is judged by entitlements being present, not by Status, so any status whose state
    /// still carries entitlements keeps Refresh and Deactivate available.
    /// </summary>
    public bool IsActivated => State.Entitlements is not null;
    public bool NeedsKey => !IsActivated;

    public string StatusText => State.Status switch
    {
        LicenseStatus.Valid => "Licensed",
        LicenseStatus.ExpiringSoon => "Licensed, ending soon",
        LicenseStatus.RefreshOverdue => "Licensed, check overdue",
        LicenseStatus.Expired => "Expired",
        LicenseStatus.Revoked => "Revoked",
        LicenseStatus.Invalid => "Not valid",
        _ => "Not activated",
    };

    /// <summary>
    /// Only Valid counts as good; ExpiringSoon and RefreshOverdue still read as licensed but are
    /// not good.
    /// </summary>
    public bool IsGood => State.Status == LicenseStatus.Valid;
    public string Message => State.Message;

    /// <summary>
    /// An empty agent name shows as "any". A MaxBonds of int.MaxValue shows as "unlimited";
    /// otherwise 1200, for example, shows as "1,200".
    /// </summary>
    public string Details => State.Entitlements is { } e
        ? string.Join("\n",
            $"Agency: {e.AgencyName}",
            $"Licensee: {e.LicenseeName}",
            $"Bond administrator agent name: {(e.SgbaAgentName.Length > 0 ? e.SgbaAgentName : "any")}",
            $"State: {e.State}",
            $"Licence: {e.Tier}, up to {(e.MaxBonds == int.MaxValue ? "unlimited" : e.MaxBonds.ToString(Au))} bonds, {e.MaxDevices} PCs",
            $"Valid {e.ValidFrom.ToString("d MMM yyyy", Au)} to {e.ValidTo.ToString("d MMM yyyy", Au)}")
        : "";

    // Visibility, never hidden: exactly what is waiting to be sent.
    public string PendingText =>
        client is HttpLicenseClient h && h.PendingUsage.Count > 0
            ? "Waiting to send: " + string.Join("; ", h.PendingUsage.Select(u => u.Describe()))
            : client is FakeLicenseClient f && f.Usage.Count > 0
                ? "Recorded this session (development licence, not sent): " + string.Join("; ", f.Usage.Select(u => u.Describe()))
                : "";

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    string keyText;

    // At most one licence check in flight; the 30 second timeout keeps a
    // press from pinning the window.
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand), nameof(RefreshCommand), nameof(DeactivateCommand))]
    bool isBusy;

    /// <summary>
    /// A null from Normalise means the text is not a usable key, so the command stays disabled.
    /// </summary>
    bool CanActivate() => !IsBusy && LicenceKey.Normalise(KeyText) is not null;

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private Task Activate() => Run(async ct =>
    {
        await client.ActivateAsync(KeyText, ct).ConfigureAwait(true);
        // Cleared only after the client call returns; if the call throws, Run reports the error
        // and the typed key stays for correcting.
        KeyText = "";
    });

    bool CanUseService() => !IsBusy && IsActivated;

    [RelayCommand(CanExecute = nameof(CanUseService))]
    private Task Refresh() => Run(ct => client.RefreshAsync(ct));

    [RelayCommand(CanExecute = nameof(CanUseService))]
    private Task Deactivate()
    {
        if (!dialogs.Confirm(
            "Deactivate CalraTor on this PC? This frees the seat so the licence can be used on another PC.",
            "Deactivate"))
        {
            // Declining returns without setting IsBusy or calling the client.
            return Task.CompletedTask;
        }
        return Run(ct => client.DeactivateAsync(ct));
    }

    private async Task Run(Func<CancellationToken, Task> action)
    {
        IsBusy = true;
        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
            // The token cancels after 30 seconds. Only LicenseException is caught below; any other
            // exception leaves Run after the finally block has reset IsBusy.
            await action(cts.Token).ConfigureAwait(true);
        }
        catch (LicenseException ex)
        {
            dialogs.Error(ex.Message);
        }
        finally
        {
            IsBusy = false;
            // Whole-object notification: NotifyCanExecuteChangedFor handles
            // the commands; this refreshes every conditionally-visible card.
            OnPropertyChanged(string.Empty);
        }
    }
}
