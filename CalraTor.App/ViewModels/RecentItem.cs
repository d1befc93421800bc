namespace CalraTor.App.ViewModels;

/// <summary>A recently opened file.</summary>
public sealed record RecentItem(string Path)
{
    /// <summary>The file name without its extension.</summary>
    public string Name => System.IO.Path.GetFileNameWithoutExtension(Path);
}
