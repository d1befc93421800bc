using System.Windows;

namespace CalraTor.App;

/// <summary>The licensee settings page, over a LicenseeSettingsViewModel.</summary>
public partial class LicenseeSettingsWindow : Window
{
    public LicenseeSettingsWindow() => InitializeComponent();
}
