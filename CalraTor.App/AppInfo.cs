using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using Velopack;
using Velopack.Sources;

namespace CalraTor.App;

public static class AppInfo
{
    /// <summary>
    /// Three-part version from the assembly; the literal is used only when the assembly carries no
    /// version.
    /// </summary>
    public static string Version => typeof(AppInfo).Assembly.GetName().Version?.ToString(3) ?? "2.0.0";
}

public static class Updates
{
    public const string FeedUrl = "https://updates.example/downloads/calrator/";

    /// <summary>
    /// A fresh manager per call; a request to the feed times out after 30 minutes.
    /// </summary>
    static UpdateManager Manager() =>
        new(new SimpleWebSource(FeedUrl, timeout: 30));

    // A failed check means fail quiet and run the installed version.
    public static async Task<UpdateInfo?> CheckAsync()
    {
        try
        {
            UpdateManager mgr = Manager();
            // Only an installed copy checks the feed; running from a build folder returns null,
            // the same as no update.
            return mgr.IsInstalled ? await mgr.CheckForUpdatesAsync().ConfigureAwait(true) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or InvalidOperationException or TaskCanceledException)
        {
            return null;
        }
    }

    public static async Task InstallAndRestartAsync(UpdateInfo update)
    {
        UpdateManager manager = Manager();
        await manager.DownloadUpdatesAsync(update).ConfigureAwait(true);
        // Applies the update and restarts the app, so nothing after this call should be relied on
        // to run.
        manager.ApplyUpdatesAndRestart(update);
    }
}
