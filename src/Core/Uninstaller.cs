using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace RaldaRex.Core;

// Remove all traces of RaldaRex from this machine.
public static class Uninstaller
{
    /// <summary>
    /// Deleting this whole key removes the entry from the per-user installed programs list; step 3
    /// deletes it with its subkeys.
    /// </summary>
    const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RaldaRex";
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    // The program folder = where this process lives.
    public static string Folder => Paths.AppDir;

    // A complete installation: the exe plus its station list.
    public static bool LooksInstalled =>
        File.Exists(Path.Combine(Folder, "RaldaRex.exe"))
        && File.Exists(Path.Combine(Folder, "Assets", "stations.json"));

    // Stop every running instance, delete the shortcuts, the autostart
    // entry, and the uninstall-list entry. `keepData` preserves the
    // user's config/recordings in %LOCALAPPDATA%\RaldaRex.
    // The program folder itself is removed separately (ScheduleFolderRemoval)
    // because Windows can't delete a directory its own process is running in.
    public static void Run(bool keepData)
    {
        // 0. Stop ALL instances. Single-instance means normally one
        // process, but killing every RaldaRex.exe keeps the folder
        // deletable.
        foreach (var p in Process.GetProcessesByName("RaldaRex"))
        {
            // Skipping our own process keeps the uninstall running; killing it would stop every
            // later step.
            if (p.Id == Environment.ProcessId) continue;
            // Each process may already have exited or be denied; failures are swallowed and the
            // wait is capped at five seconds per process.
            try { p.Kill(); p.WaitForExit(5000); } catch { }
        }

        // 1. Desktop shortcut.
        try
        {
            File.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "RaldaRex.lnk"));
        }
        catch { }

        // 2. Start menu.
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "RaldaRex");
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }

        // 3. Uninstall registration.
        try { Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false); } catch { }

        // 4. Autostart.
        try
        {
            // A missing Run key yields null, so both deletes are skipped rather than throwing.
            using var run = Registry.CurrentUser.OpenSubKey(RunKey, writable: true);
            run?.DeleteValue("RaldaRex", throwOnMissingValue: false);
            run?.DeleteValue("RadioBrivonia", throwOnMissingValue: false); // legacy
        }
        catch { }

        // 5. Legacy names from the v1 "Radio Brivonia" installer.
        try
        {
            File.Delete(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                "Radio Brivonia.lnk"));
        }
        catch { }
        try
        {
            var dir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Programs), "Radio Brivonia");
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
        catch { }
        try
        {
            Registry.CurrentUser.DeleteSubKeyTree(
                @"Software\Microsoft\Windows\CurrentVersion\Uninstall\RadioBrivonia",
                throwOnMissingSubKey: false);
        }
        catch { }

        // 6. User data (optional).
        if (!keepData)
        {
            // Removing Paths.Data deletes config and recordings for good; it runs only when the
            // caller passed keepData false.
            try { if (Directory.Exists(Paths.Data)) Directory.Delete(Paths.Data, recursive: true); }
            catch { }
        }
    }

    public static void ScheduleFolderRemoval()
    {
        // The guard ensures the recursive rd only ever targets a folder holding both
        // RaldaRex.exe and Assets\stations.json, not an arbitrary folder the process runs from.
        if (!LooksInstalled) return;

        // `for` retries while our process still occupies the folder.
        // `for /l` is used instead of `timeout` because timeout fails
        // with exit code 1 when stdin is redirected, which kept this
        // loop spinning even after a successful rd.
        var script = $"/c for /l %i in (1,1,30) do (ping 127.0.0.1 -n 2 > nul & " +
                     $"rd /s /q \"{Folder}\" & if not exist \"{Folder}\" exit)";
        try
        {
            // The working directory is the temp folder so cmd itself does not hold a handle on the
            // folder it is deleting.
            Process.Start(new ProcessStartInfo("cmd.exe", script)
            {
                CreateNoWindow = true,
                UseShellExecute = false,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = Path.GetTempPath(),
            });
        }
        catch { }
    }
}
