using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using CalraTor.App.Contracts;
using CalraTor.App.ViewModels;
using CalraTor.Core.Workspace;
using CalraTor.Licensing;
using Microsoft.Win32;
using Velopack;

namespace CalraTor.App;

/// <summary>The start: Velopack's hook, the real services, the licence check, the splash, the main window, updates.</summary>
public sealed class App : Application
{
    [STAThread]
    public static void Main()
    {
        // Velopack handles its install, update and uninstall hooks first, and may exit here.
        VelopackApp.Build().Run();
        new App { ShutdownMode = ShutdownMode.OnExplicitShutdown }.Run();
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        var folder = LicenseeStore.DefaultFolder;
        var protector = new DpapiProtector();
        // The service's public keys are not part of this build, so no token verifies.
        var options = new LicensingOptions(
            Environment.GetEnvironmentVariable("CALRATOR_LICENSING_URL") is { Length: > 0 } url ? new Uri(url) : LicensingOptions.DefaultBaseAddress,
            LicensingOptions.DefaultIssuer,
            new Dictionary<string, ECDsa>());
        var licence = new HttpLicenseClient(new HttpClient(), options, folder, protector,
            new DeviceInfo(MachineId(), Environment.MachineName, AppInfo.Version));
        var services = new AppServices(new LicenseeStore(folder, protector), licence, new ReconciliationMemory(folder, protector));
        var dialogs = new WpfDialogs();
        var shell = new ShellViewModel(dialogs, services, folder);

        await shell.RefreshLicenceAsync();
        await new SplashWindow(shell.LicensedTo, isAbout: false).ShowForStartupAsync();

        var main = new MainWindow { DataContext = shell };
        MainWindow = main;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        main.Show();

        if (await Updates.CheckAsync() is { } update
            && dialogs.Confirm($"CalraTor {update.TargetFullRelease.Version} is available. Install it and restart now?", "Update"))
            await Updates.InstallAndRestartAsync(update);
    }

    /// <summary>Windows' own id of this installation, which stays the same across restarts.</summary>
    private static string MachineId() =>
        Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
        ?? Environment.MachineName;
}
