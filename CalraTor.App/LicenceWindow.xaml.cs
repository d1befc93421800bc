using System.Windows;

namespace CalraTor.App;

/// <summary>The licence window, over a LicenceViewModel.</summary>
public partial class LicenceWindow : Window
{
    public LicenceWindow() => InitializeComponent();
}
