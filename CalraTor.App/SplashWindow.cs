/*
 * Shows one window either as a timed startup splash or as an About box. The constructor fills in
 * the version and licensee text; for About it also reveals the extra panel and makes the window
 * fully opaque at once. ShowForStartupAsync drives the startup path through two chained opacity
 * animations and returns a task that completes only once the window has closed.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Navigation;
using System.Windows.Threading;

namespace CalraTor.App;

// One window serves both the startup splash and the About panel: same
// version, licensee string and email link.
public partial class SplashWindow : Window
{
    static readonly Duration Fade = new(TimeSpan.FromMilliseconds(600));

    readonly bool _isAbout;

    public SplashWindow(string licensedTo, bool isAbout)
    {
        InitializeComponent();
        _isAbout = isAbout;
        LicensedTo.Text = licensedTo;
        VersionText.Text = "Version " + AppInfo.Version;
        if (isAbout)
        {
            AboutPart.Visibility = Visibility.Visible;
            ShowInTaskbar = false;
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            // About never runs the fade, so it is made fully opaque here.
            Opacity = 1;
        }
        MouseLeftButtonDown += (_, e) =>
        {
            // DragMove throws unless the left button is down, so the check guards the call.
            if (e.ButtonState == MouseButtonState.Pressed) DragMove();
        };
    }

    // Fade in, hold 3s, then fade the whole window out. Resolves when gone.
    public Task ShowForStartupAsync()
    {
        TaskCompletionSource done = new();
        Show();
        DoubleAnimation fade = new(0, 1, Fade);
        fade.Completed += async (_, _) =>
        {
            await Task.Delay(TimeSpan.FromSeconds(3)).ConfigureAwait(true);
            DoubleAnimation gone = new(1, 0, Fade);
            // done completes only after Close, so a caller awaiting the task resumes once the
            // window is gone.
            gone.Completed += (_, _) => { Close(); done.SetResult(); };
            BeginAnimation(UIElement.OpacityProperty, gone);
        };
        BeginAnimation(UIElement.OpacityProperty, fade);
        return done.Task;
    }

    void OnOk(object sender, RoutedEventArgs e)
    {
        // On the splash this does nothing; that window closes only through the fade-out.
        if (_isAbout) Close();
    }

    void OnEmail(object sender, RequestNavigateEventArgs e)
    {
        // Shell execute hands the link to its default handler. The returned Process, which may be
        // null, is disposed at once. Handled stops WPF from navigating itself.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true })?.Dispose();
        e.Handled = true;
    }
}
