/*
 * Shows each IDialogs request as a modal WPF dialog or message box, parented to the main window
 * when it is visible and unowned otherwise.
 */
using System.Windows;
using CalraTor.App.ViewModels;
using Microsoft.Win32;

namespace CalraTor.App;

/// <summary>The dialogs as WPF windows and message boxes, owned by the main window.</summary>
public sealed class WpfDialogs : IDialogs
{
    /// <summary>
    /// Before the main window is shown (for instance during the startup licence refresh and
    /// splash), this is null and dialogs open without an owner.
    /// </summary>
    private static Window? Owner => Application.Current.MainWindow is { IsVisible: true } main ? main : null;

    public string? OpenFile(string title, string filter)
    {
        var dialog = new OpenFileDialog { Title = title, Filter = filter };
        // ShowDialog returns a nullable bool; only true gives a path, and cancelling or closing
        // gives null.
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Example: description "PDF report" with extension ".pdf" gives the filter "PDF report
    /// (*.pdf)|*.pdf"; AddExtension appends DefaultExt to a name typed without one.
    /// </summary>
    public string? SaveFile(string suggestedName, string description, string extension)
    {
        var dialog = new SaveFileDialog
        {
            FileName = suggestedName,
            DefaultExt = extension,
            Filter = $"{description} (*{extension})|*{extension}",
            AddExtension = true,
        };
        return dialog.ShowDialog(Owner) == true ? dialog.FileName : null;
    }

    /// <summary>
    /// Only Yes returns true; No, or closing the box, returns false.
    /// </summary>
    public bool Confirm(string message, string title) => Show(message, title, MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

    public void Error(string message) => Show(message, "CalraTor", MessageBoxButton.OK, MessageBoxImage.Error);

    public void Info(string message) => Show(message, "CalraTor", MessageBoxButton.OK, MessageBoxImage.Information);

    private static MessageBoxResult Show(string message, string title, MessageBoxButton buttons, MessageBoxImage image) =>
        Owner is { } owner ? MessageBox.Show(owner, message, title, buttons, image) : MessageBox.Show(message, title, buttons, image);

    public PinAnswer AskPin(PinRequest request)
    {
        // PinDialog.Answer starts as cancelled, so closing the dialog without OK or Forgot returns
        // no PIN.
        var dialog = new PinDialog(request) { Owner = Owner };
        dialog.ShowDialog();
        return dialog.Answer;
    }

    public void ShowLicenseeSettings(LicenseeSettingsViewModel settings) =>
        new LicenseeSettingsWindow { DataContext = settings, Owner = Owner }.ShowDialog();

    public void ShowLicence(LicenceViewModel licence) =>
        new LicenceWindow { DataContext = licence, Owner = Owner }.ShowDialog();

    public void ShowAbout(string licensedTo) =>
        new SplashWindow(licensedTo, isAbout: true) { Owner = Owner }.ShowDialog();
}
