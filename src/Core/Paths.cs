/*
 * Works out the app's folder locations once: assets beside the executable, a per-user data folder
 * under local application data with logos, world and podcasts subfolders, and a default recordings
 * folder under the user's music folder. The static constructor runs once, on first use of the
 * class, and Ensure creates the data folders when called.
 */
using System.IO;

namespace RaldaRex.Core;

public static class Paths
{
    public static string AppDir { get; } = AppContext.BaseDirectory;
    public static string Assets { get; } = Path.Combine(AppContext.BaseDirectory, "Assets");
    public static string Data { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "RaldaRex");
    public static string Logos { get; } = Path.Combine(Data, "logos");
    public static string World { get; } = Path.Combine(Data, "world");
    public static string Podcasts { get; } = Path.Combine(Data, "podcasts");
    public static string DefaultRecordings { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyMusic), "RaldaRex");

    static Paths()
    {
        // Move the data folder of the older name over to the current one.
        try
        {
            var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var oldDir = Path.Combine(local, "RadioBrivonia");
            var newDir = Path.Combine(local, "RaldaRex");
            // The move is skipped when the current folder already exists, so existing data is
            // never overwritten. Any error is swallowed, so reading a path never throws.
            if (Directory.Exists(oldDir) && !Directory.Exists(newDir)) Directory.Move(oldDir, newDir);
        }
        catch { }
    }

    public static void Ensure()
    {
        // CreateDirectory does nothing for a folder that already exists, so Ensure can be called
        // repeatedly.
        foreach (var d in new[] { Data, Logos, World, Podcasts }) Directory.CreateDirectory(d);
    }
}
