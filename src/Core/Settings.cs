using System.IO;
using System.Text.Json.Serialization;

namespace RaldaRex.Core;

public sealed class Settings
{
    // Saving is throttled: bursts (volume drags, the EQ editor) would otherwise hammer the disk.
    private static readonly object Gate = new();
    private static System.Threading.Timer? _saveTimer;
    // The thread that asks for saves (the UI's), where the lists and dictionaries change.
    private static SynchronizationContext? _context;
    public static Settings Current { get; private set; } = new();
    /// <summary>
    /// Resolving Paths.Data here triggers the Paths static constructor, so any data-folder move is
    /// done before the settings file is read.
    /// </summary>
    private static readonly string FilePath = Path.Combine(Paths.Data, "settings.json");

    public static void Load()
    {
        Paths.Ensure();
        Current = Json.Read<Settings>(FilePath) ?? new Settings();
        // EqBands defaults to non-null, but a settings.json written by an older build
        // (or hand-edited) can still lack it; never hand null to the UI.
        if (Current.EqBands == null || Current.EqBands.Length != 10) Current.EqBands = new float[10];
    }

    public static void Save()
    {
        lock (Gate)
        {
            // The timer is created once, stopped, and reused for every later save request. Its write
            // is posted back to the UI thread, so it never walks a collection while it changes.
            _context = SynchronizationContext.Current ?? _context;
            _saveTimer ??= new System.Threading.Timer(_ => { if (_context != null) _context.Post(_ => SaveNow(), null); else SaveNow(); },
                null, Timeout.Infinite, Timeout.Infinite);
            // Each call pushes the write 400 ms into the future, so a burst produces a single
            // write 400 ms after the last change.
            _saveTimer.Change(400, Timeout.Infinite);
        }
    }

    /// <summary>Immediate write.</summary>
    public static void SaveNow()
    {
        // Shares the lock with Save so a timed write and an explicit write never run together.
        lock (Gate) Json.Write(FilePath, Current);
    }

    public bool PrivacyNoticeShown { get; set; }
    public bool WindowMaximized { get; set; }
    public string Theme { get; set; } = "system";
    public string Language { get; set; } = "system";
    public double WindowWidth { get; set; } = 1180;
    public double WindowHeight { get; set; } = 780;
    /// <summary>
    /// NaN means no saved position yet.
    /// </summary>
    public double WindowLeft { get; set; } = double.NaN;
    public double WindowTop { get; set; } = double.NaN;
    public int LastTab { get; set; } = 0;
    public List<string> Favorites { get; set; } = new();
    public List<string> Recent { get; set; } = new();

    // Playback resume
    public string? LastPlayedId { get; set; }
    public string LastKind { get; set; } = "station";
    public int Volume { get; set; } = 80;
    public bool Muted { get; set; }
    public string? LastEpisodeId { get; set; }
    public bool AutoSkipUnreachable { get; set; } = true;
    public int AutoSkipSeconds { get; set; } = 8;
    public bool AutoSync { get; set; } = true;
    public long LastSyncMs { get; set; }
    public bool ResumeOnStart { get; set; }

    // Audio output: empty string = system default.
    public string AudioDevice { get; set; } = "";
    public bool EqEnabled { get; set; }
    /// <summary>
    /// -1 means no preset is selected.
    /// </summary>
    public int EqPreset { get; set; } = -1;
    public float EqPreamp { get; set; } = 12f;
    public float[] EqBands { get; set; } = new float[10];
    public bool BtAutoStart { get; set; }

    // Bluetooth car kit
    public List<string> BtTrusted { get; set; } = new();
    public bool BtPauseOnDisconnect { get; set; } = true;
    [JsonIgnore]
    public bool CarModeConfigured => BtTrusted.Count > 0;

    // Media keys / tray / mini player
    public bool MediaKeys { get; set; } = true;
    public bool CloseToTray { get; set; } = true;
    public bool MiniPlayerOnTop { get; set; } = true;

    // Recording
    public string RecordFolder { get; set; } = "";   // "" = default (My Music)
    public Dictionary<string, long> EpisodePositions { get; set; } = new(); // ms, per episode id
    public Dictionary<string, long> EpisodeDurations { get; set; } = new(); // ms, per episode id

    // Local music library
    public string LocalFolder { get; set; } = "";   // "" = none chosen
    public bool NotifySongChange { get; set; }
    public bool StartWithWindows { get; set; }
}
