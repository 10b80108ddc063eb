using System.IO;

namespace RaldaRex.Core;

/// <summary>
/// The device's own music: the folder picked by the user, scanned recursively
/// and remembered between sessions.
///
/// The walk is bounded on purpose (depth, folders and tracks), so a very large
/// folder yields a sample rather than a frozen picker. The track limit is
/// generous (5 000 tracks).
///
/// Tag reading is delegated to a function the platform provides, because
/// platforms do not read audio metadata the same way.
/// </summary>
public sealed class LocalMusicLibrary
{
    private const int MaxDepth = 8;
    private const int MaxTracks = 5000;
    private const int MaxFolders = 1500;

    private static readonly HashSet<string> AudioExtensions = new(StringComparer.OrdinalIgnoreCase)
    { ".mp3", ".m4a", ".aac", ".flac", ".ogg", ".opus", ".wav", ".wma", ".mp4", ".m4b",
      ".mkv", ".3gp", ".aiff", ".ape" };

    private static readonly string CacheFile = Path.Combine(Paths.Data, "local_tracks.json");

    private readonly Dictionary<string, Track> _index = new();
    private bool _loaded;
    // Counts the scans started, so a scan that a newer one has overtaken publishes nothing.
    private int _scan;

    public event Action? Changed;

    public IReadOnlyList<Track> Tracks { get; private set; } = new List<Track>();
    public string FolderName { get; private set; } = "";
    public string Folder => Settings.Current.LocalFolder;
    public bool Scanning { get; private set; }
    public int Scanned { get; private set; }

    /// <summary>Set by the platform. Returns title / artist / album / duration.</summary>
    public Func<string, Task<(string? Title, string? Artist, string? Album, long DurationMs)>>? TagReader { get; set; }

    public void EnsureLoaded()
    {
        if (_loaded) return;
        // Set before reading, so a missing or unreadable cache is not retried on every call.
        _loaded = true;
        var cached = Json.Read<Cached>(CacheFile);
        // A cache written for another folder is ignored, leaving the list empty until a rescan.
        if (cached == null || cached.Folder != Folder) return;
        Publish(cached.Tracks, cached.Name);
    }

    public Track? ById(string id) => _index.TryGetValue(id, out var t) ? t : null;

    /// <summary>Music queue = the whole library, starting at the chosen track.</summary>
    public (List<Track> Queue, int Start) QueueFrom(Track track)
    {
        // An empty library still yields a playable queue holding only the chosen track.
        var queue = Tracks.Count > 0 ? Tracks.ToList() : new List<Track> { track };
        // FindIndex returns -1 when the track is not in the library; clamping to 0 starts the
        // queue at the first track instead of failing.
        var start = Math.Max(0, queue.FindIndex(t => t.Id == track.Id));
        return (queue, start);
    }

    public async Task SetFolderAsync(string folder)
    {
        Settings.Current.LocalFolder = folder;
        Settings.Save();
        // Marks the library loaded so a later EnsureLoaded does not replace the fresh scan with
        // the old cache.
        _loaded = true;
        await RescanAsync();
    }

    public void ClearFolder()
    {
        Settings.Current.LocalFolder = "";
        Settings.Save();
        Publish(new List<Track>(), "");
        try { File.Delete(CacheFile); } catch { }
    }

    /// <summary>Walk the folder off the UI thread, then read tags one file at a time.</summary>
    public async Task RescanAsync()
    {
        var folder = Folder;
        // A missing or deleted folder clears the list but leaves the cache file and the setting in
        // place.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
        {
            Publish(new List<Track>(), "");
            return;
        }
        var scan = ++_scan;
        Scanning = true;
        Scanned = 0;
        Changed?.Invoke();
        try
        {
            var found = await Task.Run(() => Walk(folder));
            var withTags = new List<Track>(found.Count);
            foreach (var t in found)
            {
                withTags.Add(await ReadTagsAsync(t));
                Scanned = withTags.Count;
                // Listeners hear progress every 25 tracks rather than per file, to limit UI
                // refreshes.
                if (withTags.Count % 25 == 0) Changed?.Invoke();
            }
            // A folder picked (with its own scan) or cleared while this scan read tags makes its
            // tracks stale.
            if (scan != _scan || folder != Folder) return;
            var name = new DirectoryInfo(folder).Name;
            Publish(withTags, name);
            // The cache is written only after a complete scan; an exception from a tag reader is
            // caught per track, so it does not stop this.
            Json.Write(CacheFile, new Cached { Folder = folder, Name = name, ScannedAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), Tracks = withTags });
            Diagnostics.Log("MUSIC", $"scanned {withTags.Count} files in {folder}");
        }
        finally
        {
            // Runs even when the walk throws, so the scanning state never stays set; an overtaken
            // scan leaves it to the newer one.
            if (scan == _scan) Scanning = false;
            Changed?.Invoke();
        }
    }

    // Breadth-first, so the caps cut off the deepest folders first.
    private static List<Track> Walk(string root)
    {
        var found = new List<Track>();
        var queue = new Queue<(string Dir, int Depth)>();
        queue.Enqueue((root, 0));
        var visited = 0;
        // Each cap ends the walk; a folder counts as visited even when it cannot be listed.
        while (queue.Count > 0 && found.Count < MaxTracks && visited < MaxFolders)
        {
            var (dir, depth) = queue.Dequeue();
            visited++;
            string[] files;
            string[] subdirs;
            try
            {
                files = Directory.GetFiles(dir);
                subdirs = Directory.GetDirectories(dir);
            }
            catch { continue; }    // permission, vanished mid-scan — skip quietly
            // Files are sorted case-insensitively so track order and Index stay the same across
            // rescans.
            foreach (var f in files.Where(f => AudioExtensions.Contains(Path.GetExtension(f))).OrderBy(f => f, StringComparer.OrdinalIgnoreCase))
            {
                if (found.Count >= MaxTracks) break;
                found.Add(new Track
                {
                    Id = StableHash.Of(f),
                    Path = f,
                    Title = Path.GetFileNameWithoutExtension(f),
                    Index = found.Count,
                });
            }
            // Folders at MaxDepth are still read, but their subfolders are never queued.
            if (depth < MaxDepth)
                foreach (var d in subdirs.OrderBy(d => d, StringComparer.OrdinalIgnoreCase)) queue.Enqueue((d, depth + 1));
        }
        return found;
    }

    private async Task<Track> ReadTagsAsync(Track t)
    {
        if (TagReader == null) return t;
        try
        {
            var tags = await TagReader(t.Path);
            // A blank tag title keeps the file name; artist and album are overwritten even when
            // empty.
            if (!string.IsNullOrWhiteSpace(tags.Title)) t.Title = tags.Title!.Trim();
            t.Artist = tags.Artist?.Trim() ?? "";
            t.Album = tags.Album?.Trim() ?? "";
            t.DurationMs = tags.DurationMs;
        }
        catch { }    // a track without readable tags still plays under its file name
        return t;
    }

    private void Publish(List<Track> list, string name)
    {
        // The index is rebuilt from scratch; duplicate ids keep the last track.
        _index.Clear();
        foreach (var t in list) _index[t.Id] = t;
        Tracks = list;
        FolderName = name;
        Changed?.Invoke();
    }

    private sealed class Cached
    {
        public string Folder { get; set; } = "";
        public string Name { get; set; } = "";
        public long ScannedAt { get; set; }
        public List<Track> Tracks { get; set; } = new();
    }
}
