using System.Windows;
using CalraTor.App.ViewModels;
using CalraTor.Core.Workspace;

namespace CalraTor.App;

/// <summary>Asks for the licensee PIN; a new PIN must be 4 to 12 digits before OK is allowed.</summary>
public partial class PinDialog : Window
{
    private readonly PinRequest _request;

    public PinDialog(PinRequest request)
    {
        InitializeComponent();
        _request = request;
        Title = request.Title;
        MessageText.Text = request.Message;
        OkButton.Content = request.OkText;
        CancelButton.Content = request.CancelText;
        ForgotPart.Visibility = request.OfferReset ? Visibility.Visible : Visibility.Collapsed;
        OkButton.IsEnabled = !request.IsNew;
        Loaded += (_, _) => PinBox.Focus();
    }

    /// <summary>Cancelled until OK or "Forgot your PIN?" is chosen.</summary>
    public PinAnswer Answer { get; private set; } = new(null, false);

    private void OnPinChanged(object sender, RoutedEventArgs e) =>
        OkButton.IsEnabled = !_request.IsNew || PinLock.IsAcceptable(PinBox.Password);

    private void OnOk(object sender, RoutedEventArgs e)
    {
        Answer = new PinAnswer(PinBox.Password, false);
        DialogResult = true;
    }

    private void OnForgot(object sender, RoutedEventArgs e)
    {
        Answer = new PinAnswer(null, true);
        DialogResult = true;
    }
}
