/*
 * Covers the licence window and the licensee-settings window. The licence window is checked
 * against a FakeLicenseClient for key checking, activation and deactivation, and against an
 * HttpLicenseClient behind a TestHandler that refuses every key, to see how a service error is
 * shown. The licensee window uses a LicenseeStore in the test folder to check image size and type
 * and to show that the signature moves to a new PIN.
 */
using System.Net;
using System.Security.Cryptography;
using CalraTor.App.ViewModels;
using CalraTor.Core.Workspace;
using CalraTor.Licensing;

namespace CalraTor.Tests;

public sealed class SettingsViewModelTests : IDisposable
{
    private readonly TestFolder _files = new();
    private readonly ScriptedDialogs _dialogs = new();

    public void Dispose() => _files.Dispose();

    [Fact]
    public async Task The_licence_window_activates_a_well_formed_key_and_asks_before_deactivating()
    {
        // A short key keeps Activate disabled; a lower-case key separated by spaces is accepted,
        // and the box is cleared after activation.
        var vm = new LicenceViewModel(new FakeLicenseClient(), _dialogs) { KeyText = "BG-12345" };
        Assert.False(vm.ActivateCommand.CanExecute(null));
        Assert.Equal("Not activated", vm.StatusText);

        vm.KeyText = "bg abcde fghjk mnpqr stvwx";
        await vm.ActivateCommand.ExecuteAsync(null);
        Assert.Equal(("Licensed", "", true), (vm.StatusText, vm.KeyText, vm.IsActivated));

        // Deactivation asks first; with no answer queued, Confirm says no and the licence stays
        // active.
        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.True(vm.IsActivated);
        _dialogs.ConfirmAnswers.Enqueue(true);
        await vm.DeactivateCommand.ExecuteAsync(null);
        Assert.False(vm.IsActivated);
    }

    [Fact]
    public async Task A_key_the_service_refuses_shows_its_message_and_stays_typed()
    {
        using var key = ECDsa.Create();
        // Every request gets 404 with an invalid_key body; the view model shows the service's
        // message as an error.
        var client = new HttpLicenseClient(
            new HttpClient(new TestHandler(_ => TestHandler.Json(HttpStatusCode.NotFound, "{\"code\":\"invalid_key\",\"message\":\"This licence key is not recognised.\"}"))),
            new LicensingOptions(new Uri("http://licensing.test/api/calrator/v1/"), LicensingOptions.DefaultIssuer, new Dictionary<string, ECDsa>()),
            _files.Path, new TestProtector(), new DeviceInfo("m", "PC", "2.0.0"));
        var vm = new LicenceViewModel(client, _dialogs) { KeyText = "BG-ABCDE-FGHJK-MNPQR-STVWX" };

        await vm.ActivateCommand.ExecuteAsync(null);

        Assert.Equal("This licence key is not recognised.", Assert.Single(_dialogs.Errors));
        // The typed key is kept so it can be corrected, and the busy flag is cleared after the
        // failure.
        Assert.Equal("BG-ABCDE-FGHJK-MNPQR-STVWX", vm.KeyText);
        Assert.False(vm.IsBusy);
    }

    [Fact]
    public void Licensee_images_are_checked_and_the_signature_follows_a_PIN_change()
    {
        var store = new LicenseeStore(Path.Combine(_files.Path, "licensee"), new TestProtector());
        store.SetPin(null, "1234");
        var vm = new LicenseeSettingsViewModel(store, "1234", _dialogs);
        // The bytes that the image-type check accepts, used as both the logo and the signature.
        byte[] png = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0];

        // Adding 2 MiB of padding puts the file over the limit, and a text file fails the type
        // check; neither changes the stored logo.
        _dialogs.OpenAnswers.Enqueue(_files.File("big.png", [.. png, .. new byte[2 * 1024 * 1024]]));
        vm.ChooseAgencyLogoCommand.Execute(null);
        _dialogs.OpenAnswers.Enqueue(_files.File("notes.png", "not an image"));
        vm.ChooseAgencyLogoCommand.Execute(null);
        Assert.Equal(["That image is over 2 MB. Please use a smaller one.", "That file is not a PNG or JPEG image."], _dialogs.Errors);
        Assert.Null(store.AgencyLogo);

        _dialogs.OpenAnswers.Enqueue(_files.File("logo.png", png));
        vm.ChooseAgencyLogoCommand.Execute(null);
        _dialogs.OpenAnswers.Enqueue(_files.File("signature.png", png));
        vm.ChooseSignatureCommand.Execute(null);
        // The PIN change asks for a new PIN, after which the signature can be read only with it,
        // and the old PIN raises WrongPinException.
        _dialogs.PinAnswers.Enqueue(new PinAnswer("98765", false));
        vm.ChangePinCommand.Execute(null);

        Assert.Equal(png, store.AgencyLogo);
        Assert.True(_dialogs.PinRequests[0].IsNew);
        Assert.Equal(png, store.ReadSignature("98765"));
        Assert.Throws<WrongPinException>(() => store.ReadSignature("1234"));
        Assert.Equal(png, new LicenseeSettingsViewModel(store, "98765", _dialogs).Signature);
    }
}
