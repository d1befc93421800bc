using System.IO;
using CalraTor.Core.Workspace;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CalraTor.App.ViewModels;

/// <summary>
/// The licensee settings page: the agency logo, the e-signature and the
/// licensee PIN, kept on this PC.
/// </summary>
public sealed partial class LicenseeSettingsViewModel : ObservableObject
{
    private const string ImageFilter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg";
    private const long MaxImageBytes = 2 * 1024 * 1024;

    private readonly LicenseeStore _store;
    private readonly IDialogs _dialogs;

    // The current PIN, which the store's reads and writes are made with.
    private string _pin;

    public LicenseeSettingsViewModel(LicenseeStore store, string pin, IDialogs dialogs)
    {
        _store = store;
        _pin = pin;
        _dialogs = dialogs;
        AgencyLogo = store.AgencyLogo;
        // Only the signature read takes the PIN; the logo is read without it.
        Signature = store.ReadSignature(pin);
    }

    /// <summary>The agency logo on this PC; null when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasAgencyLogo))]
    public partial byte[]? AgencyLogo { get; set; }

    /// <summary>The e-signature on this PC; null when there is none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasSignature))]
    public partial byte[]? Signature { get; set; }

    public bool HasAgencyLogo => AgencyLogo is not null;

    public bool HasSignature => Signature is not null;

    [RelayCommand]
    private void ChooseAgencyLogo()
    {
        var image = PickImage("Agency logo");
        if (image is null) return;

        // The store is written first, so the shown logo changes only after the save returns.
        _store.SetAgencyLogo(_pin, image);
        AgencyLogo = image;
    }

    [RelayCommand]
    private void RemoveAgencyLogo()
    {
        _store.SetAgencyLogo(_pin, null);
        AgencyLogo = null;
    }

    [RelayCommand]
    private void ChooseSignature()
    {
        var image = PickImage("E-signature (a scan or photo of the signature, ideally on white)");
        if (image is null) return;

        // As with the logo, the page reflects the signature only once the store has taken it.
        _store.SetSignature(_pin, image);
        Signature = image;
    }

    [RelayCommand]
    private void RemoveSignature()
    {
        if (!_dialogs.Confirm("Remove the e-signature from this PC?", "E-signature")) return;

        _store.SetSignature(_pin, null);
        Signature = null;
    }

    [RelayCommand]
    private void ChangePin()
    {
        var newPin = _dialogs.AskPin(new PinRequest(
            Title: "Change PIN",
            Message: "Choose a new licensee PIN.",
            IsNew: true, OfferReset: false,
            OkText: "OK", CancelText: "Cancel")).Pin;
        // A null PIN means the dialog was cancelled, so nothing changes.
        if (newPin is null) return;

        // The store is updated with the old PIN before _pin is replaced. If SetPin throws, _pin
        // keeps the PIN the store still holds.
        _store.SetPin(_pin, newPin);
        _pin = newPin;
        _dialogs.Info("The PIN is changed.");
    }

    /// <summary>
    /// Reads an image the licensee picks, within the size limit and only
    /// if it is a PNG or JPEG. The size is checked before the file is read.
    /// </summary>
    private byte[]? PickImage(string title)
    {
        var path = _dialogs.OpenFile(title, ImageFilter);
        if (path is null) return null;

        // The length is checked before reading so an oversized file is never loaded into memory.
        // The limit is 2 * 1024 * 1024 = 2,097,152 bytes, and a file of exactly that size passes.
        if (new FileInfo(path).Length > MaxImageBytes)
        {
            _dialogs.Error("That image is over 2 MB. Please use a smaller one.");
            return null;
        }

        var bytes = File.ReadAllBytes(path);
        // The extension filter alone does not prove the format, so the content is checked too.
        if (!LooksLikeImage(bytes))
        {
            _dialogs.Error("That file is not a PNG or JPEG image.");
            return null;
        }

        return bytes;
    }

    /// <summary>True for a PNG or JPEG, judged by its opening bytes.</summary>
    internal static bool LooksLikeImage(byte[] b)
        => (b.Length > 8 && b[0] == 0x89 && b[1] == 0x50 && b[2] == 0x4E && b[3] == 0x47)
           || (b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF);
}
