#nullable enable

namespace CalraTor.App.ViewModels;

/// <summary>
/// Every modal the shell needs. The screens never create a window; they
/// route through this seam.
/// </summary>
public interface IDialogs
{
    /// <summary>Open a file. Returns the chosen path, or null on cancel.</summary>
    string? OpenFile(string title, string filter);

    /// <summary>Save-as. Returns the chosen path, or null on cancel.</summary>
    string? SaveFile(string suggestedName, string description, string extension);

    /// <summary>A yes/no confirmation. True only on an explicit yes.</summary>
    bool Confirm(string message, string title);

    /// <summary>A plain error notice (modal; the user must acknowledge).</summary>
    void Error(string message);

    /// <summary>A plain informational notice (modal; must acknowledge).</summary>
    void Info(string message);

    /// <summary>The admin PIN dialog.</summary>
    PinAnswer AskPin(PinRequest request);

    /// <summary>The Licensee settings dialog.</summary>
    void ShowLicenseeSettings(LicenseeSettingsViewModel settings);

    /// <summary>The licence diagnostics dialog.</summary>
    void ShowLicence(LicenceViewModel licence);

    /// <summary>The About box, showing the licensed name.</summary>
    void ShowAbout(string licensedTo);
}
