using System.IO;

namespace RaldaRex.Core;

/// <summary>
/// Plain evidence trail for streaming, radio discovery and alarms, trimmed to
/// its last lines once it grows, so it stays small enough to send.
/// </summary>
public static class Diagnostics
{
    public static string FilePath => Path.Combine(Paths.Data, "diagnostics.log");
    private static readonly object Gate = new();
    private const int MaxLines = 400;

    /// <summary>Raised on the thread that wrote the line, for the UI to pick up.</summary>
    public static event Action<string>? Appended;

    public static void Log(string tag, string message)
    {
        // The line is formatted outside the lock, so the time shows when Log was called, not when
        // the lock was won.
        var line = $"{DateTime.Now:dd/MM HH:mm:ss}  [{tag}] {message}";
        try
        {
            lock (Gate)
            {
                // The folder is created each time, so logging works before anything else has made
                // the data folder.
                Directory.CreateDirectory(Paths.Data);
                File.AppendAllText(FilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                var info = new FileInfo(FilePath);
                // Past 96 KB the file is cut to its last 400 lines, so it shrinks at once and
                // grows again before the next cut.
                if (info.Length > 96 * 1024)
                {
                    var keep = File.ReadAllLines(FilePath).TakeLast(MaxLines).ToArray();
                    File.WriteAllLines(FilePath, keep, System.Text.Encoding.UTF8);
                }
            }
        }
        catch { /* diagnostics never interrupts a working app */ }
        // Listeners get the line even if writing it failed.
        Appended?.Invoke(line);
    }

    public static string ReadAll()
    {
        try
        {
            lock (Gate)
            {
                return File.Exists(FilePath) ? File.ReadAllText(FilePath, System.Text.Encoding.UTF8) : "";
            }
        }
        catch { return ""; }
    }

    public static void Clear()
    {
        // Under the same lock as Log, so a clear never interleaves with an append or a trim.
        try { lock (Gate) { File.WriteAllText(FilePath, ""); } }
        catch { }
    }
}
