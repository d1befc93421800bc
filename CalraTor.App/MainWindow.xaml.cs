using System.ComponentModel;
using System.Windows;
using CalraTor.App.ViewModels;

namespace CalraTor.App;

/// <summary>The main window, over a ShellViewModel.</summary>
public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();

    protected override void OnClosing(CancelEventArgs e)
    {
        // Unsaved work is only lost when the user says so.
        e.Cancel = DataContext is ShellViewModel shell && !shell.ConfirmDiscard();
        base.OnClosing(e);
    }

    private void OnExit(object sender, RoutedEventArgs e) => Close();

    // A recent file's menu item carries the file as its data context.
    private void OnRecent(object sender, RoutedEventArgs e)
    {
        if (e.OriginalSource is System.Windows.Controls.MenuItem { DataContext: RecentItem item } && DataContext is ShellViewModel shell)
            shell.OpenRecentCommand.Execute(item);
    }
}
