using System.Collections.Concurrent;
using System.IO;

namespace RaldaRex.Core;

/// <summary>
/// Single source of truth for the station catalogue and everything built on top of it:
/// favourites, history, podcasts and the user-contributed custom stations.
/// </summary>
public sealed class StationRepository
{
    private const int MaxRecent = 12;

    private static readonly string CacheFile = Path.Combine(Paths.Data, "stations_cache.json");
    private static readonly string CustomFile = Path.Combine(Paths.Data, "custom_stations.json");
    private static readonly TimeSpan SyncMaxAge = TimeSpan.FromDays(7);

    private readonly SemaphoreSlim _gate = new(1, 1);
    private bool _loaded;
    private List<Station> _bundled = new();
    private List<Station> _cached = new();
    private List<Station> _custom = new();

    // World: per-country catalogues are fetched on demand and kept both in memory and on disk.
    private readonly ConcurrentDictionary<string, List<Station>> _worldCache = new();
    private readonly ConcurrentDictionary<string, Station> _worldIndex = new();
    private readonly HashSet<string> _worldSyncing = new();

    /// <summary>Stations the user added from a stream URL.</summary>
    public IReadOnlyList<Station> Custom => _custom;

    public IReadOnlyList<Station> Stations { get; private set; } = new List<Station>();
    public PodcastLibrary Podcasts { get; } = new();
    public LocalMusicLibrary Local { get; } = new();
    public AlarmStore Alarms { get; } = new();

    /// <summary>True while a directory sync is running.</summary>
    public bool Syncing { get; private set; }

    /// <summary>Raised when the station list changes.</summary>
    public event Action? StationsChanged;
    public event Action? FavoritesChanged;
    public event Action? RecentChanged;
    public event Action? SyncingChanged;

    /// <summary>Raised when a country catalogue starts/finishes syncing (code, busy).</summary>
    public event Action<string, bool>? WorldSyncingChanged;

    public async Task EnsureLoadedAsync()
    {
        await _gate.WaitAsync();
        try
        {
            // The flag is checked inside the gate, so concurrent callers load from disk only once.
            // The others wait and then return here.
            if (_loaded) return;
            (_bundled, _cached, _custom) = (
                ReadBundled(),
                Json.Read<List<Station>>(CacheFile) ?? new List<Station>(),
                Json.Read<List<Station>>(CustomFile) ?? new List<Station>());
            LoadWorldFromDisk();
            Stations = Merge(_bundled, _cached, _custom);
            _loaded = true;
        }
        finally
        {
            _gate.Release();
        }

        // This runs outside the gate and on every call, so StationsChanged fires even when the
        // catalogue was already loaded.
        await Podcasts.EnsureLoadedAsync();
        StationsChanged?.Invoke();
    }

    /// <summary>Pulls the catalogue from the directory and merges it with the bundled selection.</summary>
    public async Task<int> SyncAsync()
    {
        // A second call during a sync returns the current count without starting another fetch.
        if (Syncing) return Stations.Count;
        Syncing = true;
        SyncingChanged?.Invoke();
        try
        {
            var remote = await RadioBrowser.FetchItalianStationsAsync();

            // The cache file is written before the in-memory swap. It also serves as the first-run
            // marker in AutoSyncIfNeededAsync.
            Json.Write(CacheFile, remote);
            await _gate.WaitAsync();
            try
            {
                _cached = remote;
                Stations = Merge(_bundled, _cached, _custom);
            }
            finally
            {
                _gate.Release();
            }

            Settings.Current.LastSyncMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            Settings.Save();
            Diagnostics.Log("SYNC", $"directory updated: {remote.Count} stations");
            StationsChanged?.Invoke();
            return remote.Count;
        }
        catch (Exception ex)
        {
            Diagnostics.Log("SYNC", "directory update failed: " + ex.Message);
            // -1 tells callers the sync failed; the previous catalogue stays in place.
            return -1;
        }
        finally
        {
            Syncing = false;
            SyncingChanged?.Invoke();
        }
    }

    public async Task AutoSyncIfNeededAsync()
    {
        await EnsureLoadedAsync();
        // No cache file means no sync has ever succeeded, so this runs even when AutoSync is off.
        if (!File.Exists(CacheFile))
        {
            // First run: nothing to show with only the bundled set, so go get it now.
            await SyncAsync();
            return;
        }
        if (!Settings.Current.AutoSync) return;
        var ageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - Settings.Current.LastSyncMs;
        // SyncMaxAge is 7 days, which is 604,800,000 ms. A LastSyncMs of 0 always counts as stale.
        if (ageMs > SyncMaxAge.TotalMilliseconds) await SyncAsync();
    }

    /// <summary>
    /// The home catalogue takes precedence; the world index is only consulted when no home station
    /// has the id.
    /// </summary>
    public Station? ById(string id) =>
        Stations.FirstOrDefault(s => s.Id == id) ?? (_worldIndex.TryGetValue(id, out var world) ? world : null);

    /// <summary>The world catalogue a station belongs to (for "similar stations"), null if unknown.</summary>
    public List<Station>? WorldSiblings(string id) =>
        _worldCache.Values.FirstOrDefault(list => list.Any(s => s.Id == id));

    public List<Station> All() => Stations.OrderBy(s => s.SortKey).ToList();

    /// <summary>Most popular stations (the bundled, hand-checked ones rank above everything else).</summary>
    public List<Station> Popular(int limit = 40) =>
        Stations.OrderByDescending(s => s.Bundled).ThenByDescending(s => s.Popularity).Take(limit).ToList();

    public List<Station> FavoriteStations() =>
        Settings.Current.Favorites.Select(ById).Where(s => s != null).Select(s => s!).OrderBy(s => s.SortKey).ToList();

    public List<Station> RecentStations() =>
        Settings.Current.Recent.Select(ById).Where(s => s != null).Select(s => s!).Take(MaxRecent).ToList();

    /// <summary>Genres that actually have enough stations behind them to browse as a group.</summary>
    public Dictionary<string, int> GenreCounts() =>
        Stations.Where(s => !string.IsNullOrWhiteSpace(s.Genre))
                .GroupBy(s => s.Genre!, StringComparer.Ordinal)
                .Where(g => g.Count() >= 2)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

    /// <summary>Genres in alphabetical order.</summary>
    public List<string> Genres() =>
        GenreCounts().Keys.OrderBy(g => g, StringComparer.CurrentCultureIgnoreCase).ToList();

    public List<Station> ByGenre(string genre) =>
        Stations.Where(s => string.Equals(s.Genre, genre, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.SortKey).ToList();

    /// <summary>
    /// Administrative regions that actually have enough stations behind them to browse as a
    /// group.
    /// </summary>
    public Dictionary<string, int> RegionCounts() =>
        Stations.Select(s => s.Region?.Trim())
                .Where(r => !string.IsNullOrEmpty(r))
                .GroupBy(r => r!, StringComparer.Ordinal)
                .Where(g => g.Count() >= 2)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

    /// <summary>Regions in alphabetical order.</summary>
    public List<string> Regions() =>
        RegionCounts().Keys.OrderBy(r => r, StringComparer.CurrentCultureIgnoreCase).ToList();

    public List<Station> ByRegion(string region) =>
        Stations.Where(s => string.Equals(s.Region?.Trim(), region, StringComparison.OrdinalIgnoreCase))
                .OrderBy(s => s.SortKey).ToList();

    /// <summary>
    /// Matches on name first, then on genre, then on region; everything is normalised
    /// before comparing.
    /// </summary>
    public List<Station> Search(string query, int limit = 60) => SearchIn(Stations, query, limit);

    public List<Station> SearchAll(string query, int limit = 60)
    {
        var homeIds = Stations.Select(s => s.Id).ToHashSet();
        // Directory-only stations are added only when their id is not already in the home
        // catalogue, so nothing appears twice. Previews are excluded.
        var candidates = Stations.Concat(_worldIndex.Values.Where(s => !homeIds.Contains(s.Id) && !s.IsPreview)).ToList();
        return SearchIn(candidates, query, limit);
    }

    private static List<Station> SearchIn(IReadOnlyList<Station> candidates, string query, int limit)
    {
        var q = Countries.NormalizeKey(query);
        // A query that normalises to nothing returns no results rather than the whole catalogue.
        if (q.Length == 0) return new List<Station>();

        return candidates
            .Select(s => (Station: s, Rank: RankOf(s, q)))
            .Where(t => t.Rank is not null)
            .OrderBy(t => t.Rank).ThenBy(t => !t.Station.Bundled)
            .ThenBy(t => t.Station.Country != null && t.Station.Country != "IT")
            .ThenBy(t => t.Station.SortKey)
            .Select(t => t.Station).Take(limit).ToList();
    }

    /// <summary>
    /// A user-contributed station, from a stream URL the user found for themselves.
    /// Codec and name are trusted as given; nothing is verifiable from the URL alone.
    /// </summary>
    public async Task<Station?> AddStationByUrlAsync(string name, string streamUrl, string? codec = null)
    {
        var url = streamUrl.Trim();
        // Only strings starting with "http" are accepted, which also covers "https". Anything else
        // yields null.
        if (!url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return null;
        var title = name.Trim();
        // With a blank name the URL host is used, and the localised default only when the URL
        // cannot be parsed.
        if (title.Length == 0) title = HostOf(url) ?? Loc.S("custom_radio_default");

        var station = new Station
        {
            Id = "custom/" + Guid.NewGuid(),
            Name = title,
            StreamUrl = url,
            Genre = "Le mie radio",
            Group = "Le mie radio",
            Popularity = 1_000_000,
            Codec = codec,
        };
        return await AddCustomAsync(station);
    }

    /// <summary>Saves a station discovered online, so it can be replayed and favourited.</summary>
    public async Task<Station> AddFoundStationAsync(Station found)
    {
        // Dedupe is by stream URL, ignoring case, so saving the same stream twice returns the
        // first copy.
        var existing = _custom.FirstOrDefault(c => c.StreamUrl.Equals(found.StreamUrl, StringComparison.OrdinalIgnoreCase));
        if (existing != null) return existing;
        var station = found.Clone();
        // An already-custom station keeps its id, so favourites and history that point at it stay
        // valid. Anything else gets a fresh custom/ id.
        station.Id = found.IsCustom ? found.Id : "custom/" + Guid.NewGuid();
        station.Group = "Le mie radio";
        // Found stations rank at least 500,000, below user-typed URLs at 1,000,000 but above most
        // directory entries.
        station.Popularity = Math.Max(found.Popularity, 500_000);
        station.Bundled = false;
        return await AddCustomAsync(station);
    }

    private async Task<Station> AddCustomAsync(Station station)
    {
        await _gate.WaitAsync();
        try
        {
            // Removing any entry with the same id before appending means saving twice replaces the
            // station instead of duplicating it. The saved one moves to the end of the custom
            // list.
            _custom = _custom.Where(c => c.Id != station.Id).Append(station).ToList();
            // The file is written inside the gate, so two concurrent adds cannot interleave their
            // writes of the custom list.
            Json.Write(CustomFile, _custom);
            Stations = Merge(_bundled, _cached, _custom);
        }
        finally
        {
            _gate.Release();
        }
        StationsChanged?.Invoke();
        return station;
    }

    public async Task RemoveCustomAsync(string id)
    {
        // Unknown ids return early, so nothing is rewritten and no event fires.
        if (_custom.All(c => c.Id != id)) return;
        await _gate.WaitAsync();
        try
        {
            _custom = _custom.Where(c => c.Id != id).ToList();
            Json.Write(CustomFile, _custom);
            Stations = Merge(_bundled, _cached, _custom);
        }
        finally
        {
            _gate.Release();
        }
        // The favourite is dropped too, so it does not keep pointing at a station that no longer
        // exists.
        if (IsFavorite(id)) ToggleFavorite(id);
        StationsChanged?.Invoke();
    }

    /// <summary>A throwaway station used to listen before deciding to keep the result.</summary>
    public Station PreviewStation(string name, string streamUrl, string? codec = null)
    {
        var url = streamUrl.Trim();
        var station = new Station
        {
            Id = "preview/" + StableHash.Of(url),
            Name = name.Trim().Length == 0 ? HostOf(url) ?? Loc.S("preview") : name.Trim(),
            StreamUrl = url,
            Genre = "Anteprima",
            Group = "Anteprima",
            Codec = codec,
        };
        // Registering the preview in the world index lets ById resolve it while it plays.
        // SearchAll filters previews back out.
        _worldIndex[station.Id] = station;
        return station;
    }

    /// <summary>Searches radios from the whole world.</summary>
    public async Task<List<Station>> SearchOnlineAsync(string query, string? countryCode = null)
    {
        List<Station> results;
        try
        {
            results = await RadioBrowser.SearchStationsAsync(query, countryCode, 60);
        }
        catch
        {
            results = new List<Station>();
        }
        foreach (var s in results) _worldIndex[s.Id] = s;
        return results;
    }

    /// <summary>True while a country is being refreshed from the network.</summary>
    public bool IsWorldSyncing(string code)
    {
        // Keys are stored upper-case, so callers may pass any case.
        lock (_worldSyncing) return _worldSyncing.Contains(code.ToUpperInvariant());
    }

    /// <summary>
    /// A country's full catalogue. Served from memory, then from disk; only goes to the
    /// network when neither has it.
    /// </summary>
    public async Task<List<Station>> WorldStationsAsync(string code)
    {
        var key = code.ToUpperInvariant();
        if (_worldCache.TryGetValue(key, out var cached)) return cached;
        var fromDisk = Json.Read<List<Station>>(Path.Combine(Paths.World, key + ".json"));
        if (fromDisk != null)
        {
            CacheWorld(key, fromDisk);
            return fromDisk;
        }
        return await FetchWorldAsync(key);
    }

    /// <summary>Forces a fresh pull of a country's catalogue from the directory.</summary>
    public Task<List<Station>> RefreshWorldAsync(string code) => FetchWorldAsync(code.ToUpperInvariant());

    private async Task<List<Station>> FetchWorldAsync(string key)
    {
        lock (_worldSyncing) _worldSyncing.Add(key);
        WorldSyncingChanged?.Invoke(key, true);
        try
        {
            var fresh = await RadioBrowser.StationsByCountryAsync(key, RadioBrowser.CountryPageSize);
            // An empty reply keeps the previous in-memory list and leaves the disk file untouched.
            if (fresh.Count > 0)
            {
                CacheWorld(key, fresh);
                Json.Write(Path.Combine(Paths.World, key + ".json"), fresh);
                return fresh;
            }
            return _worldCache.TryGetValue(key, out var stale) ? stale : new List<Station>();
        }
        catch (Exception ex)
        {
            Diagnostics.Log("WORLD", key + ": " + ex.Message);
            return _worldCache.TryGetValue(key, out var stale) ? stale : new List<Station>();
        }
        finally
        {
            // This runs on success, empty reply and failure alike, so the busy flag and event
            // always clear.
            lock (_worldSyncing) _worldSyncing.Remove(key);
            WorldSyncingChanged?.Invoke(key, false);
        }
    }

    private void CacheWorld(string key, List<Station> stations)
    {
        _worldCache[key] = stations;
        foreach (var s in stations) _worldIndex[s.Id] = s;
    }

    private void LoadWorldFromDisk()
    {
        try
        {
            if (!Directory.Exists(Paths.World)) return;
            foreach (var file in Directory.GetFiles(Paths.World, "*.json"))
            {
                var list = Json.Read<List<Station>>(file);
                // The file name is the country key, upper-cased to match the keys used everywhere
                // else.
                if (list != null) CacheWorld(Path.GetFileNameWithoutExtension(file).ToUpperInvariant(), list);
            }
        }
        catch { }
    }

    // ---- Favourites & history ------------------------------------------

    public bool IsFavorite(string id) => Settings.Current.Favorites.Contains(id);

    /// <summary>Returns the new state (true = now a favourite).</summary>
    public bool ToggleFavorite(string id)
    {
        var favs = Settings.Current.Favorites;
        var added = !favs.Contains(id);
        if (added) favs.Add(id);
        else favs.Remove(id);
        Settings.Save();
        FavoritesChanged?.Invoke();
        return added;
    }

    public void RecordPlayed(string id)
    {
        if (id.StartsWith("preview/", StringComparison.Ordinal)) return; // never restore a discarded preview
        var s = Settings.Current;
        s.LastPlayedId = id;
        s.LastKind = "station";
        // The played id moves to the front, earlier occurrences are dropped, and the list is
        // capped at MaxRecent. For example, [B, A, C] after playing A becomes [A, B, C].
        var recent = new List<string> { id };
        recent.AddRange(s.Recent.Where(r => r != id));
        s.Recent = recent.Take(MaxRecent).ToList();
        Settings.Save();
        RecentChanged?.Invoke();
    }

    public void RecordEpisodePlayed(string episodeId)
    {
        Settings.Current.LastEpisodeId = episodeId;
        Settings.Current.LastKind = "episode";
        Settings.Save();
    }

    // ---- Catalogue assembly ---------------------------------------------

    private static List<Station> ReadBundled()
    {
        var list = Json.Read<List<Station>>(Path.Combine(Paths.Assets, "stations.json")) ?? new List<Station>();
        // Every bundled station is marked as bundled and Italian, whatever the asset file says.
        foreach (var s in list) { s.Bundled = true; s.Country = "IT"; }
        return list;
    }

    /// <summary>
    /// Bundled picks lead the directory entries, filling in logo, codec and bitrate from the
    /// directory where missing and taking the higher vote count; user-contributed stations come
    /// first. Duplicates collapse by name, keeping the first entry.
    /// </summary>
    private static List<Station> Merge(List<Station> bundled, List<Station> remote, List<Station> custom)
    {
        var byName = new Dictionary<string, Station>();
        // The first directory entry for each normalised name wins; later ones with the same name
        // are ignored when filling in bundled stations.
        foreach (var r in remote) byName.TryAdd(Countries.NormalizeKey(r.Name), r);

        var merged = bundled.Select(b =>
        {
            byName.TryGetValue(Countries.NormalizeKey(b.Name), out var live);
            var s = b.Clone();
            s.LogoUrl ??= live?.LogoUrl;
            // The 100,000 lift keeps bundled picks ahead of directory-only entries on popularity.
            // For example, bundled 300 with directory 5,000 gives 105,000.
            s.Popularity = Math.Max(b.Popularity, live?.Popularity ?? 0) + 100_000;
            s.Codec ??= live?.Codec;
            // A bundled bitrate above zero is kept; otherwise the directory's is used, and 0 if
            // neither has one.
            s.Bitrate = s.Bitrate > 0 ? s.Bitrate : live?.Bitrate ?? 0;
            return s;
        }).ToList();

        // Dedupe by name, then drop custom stations whose id is already present.
        var bundledNames = merged.Select(e => Countries.NormalizeKey(e.Name)).ToHashSet();
        var extras = remote.Where(r => !bundledNames.Contains(Countries.NormalizeKey(r.Name)));
        var seen = new HashSet<string>();
        // Bundled entries come before extras, so when names collide the bundled one survives.
        // seen.Add also drops repeated names within the directory list itself.
        var all = merged.Concat(extras).Where(s => seen.Add(Countries.NormalizeKey(s.Name))).ToList();

        var ids = all.Select(s => s.Id).ToHashSet();
        // Custom stations lead the list. One whose id already appears among bundled or directory
        // entries is left out, so the catalogue never holds two stations with the same id.
        return custom.Where(c => !ids.Contains(c.Id)).Concat(all).ToList();
    }

    private static string? HostOf(string url)
    {
        try { return new Uri(url).Host.Replace("www.", ""); } catch { return null; }
    }

    /// <summary>Rank of a candidate for a query: smaller is better, null means no match.</summary>
    private static int? RankOf(Station s, string q)
    {
        var name = Countries.NormalizeKey(s.Name);
        // Ranks run from 0 to 4: exact name, name prefix, name substring, genre, region.
        return name == q ? 0
             : name.StartsWith(q, StringComparison.Ordinal) ? 1
             : name.Contains(q, StringComparison.Ordinal) ? 2
             : Countries.NormalizeKey(s.Genre).Contains(q, StringComparison.Ordinal) ? 3
             : s.Region is not null && Countries.NormalizeKey(s.Region).Contains(q, StringComparison.Ordinal) ? 4
             : null;
    }
}
