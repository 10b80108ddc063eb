/*
 * Keeps the followed shows in a JSON file and indexes every podcast and episode it sees in memory.
 * Chart and episode lists are also cached in per-country and per-show files. TopAsync and
 * EpisodesAsync check memory, then the cache file, and fetch through PodcastDirectory only when
 * refresh is set, nothing is cached, or the file is older than its TTL. Each fetch runs inside
 * FetchingAsync, so IsLoading and LoadingChanged track it by key. A known feed URL is carried onto
 * later copies of the same show. Playback positions and durations live in Settings keyed by
 * episode id and drive finished state, progress and resume.
 */
using System.Collections.Concurrent;
using System.IO;

namespace RaldaRex.Core;

/// <summary>Followed shows + the known (directory ∪ followed) podcast index + episodes cache. In-memory views are what
/// browsing reads; <see cref="FollowedChanged"/> and <see cref="LoadingChanged"/> report changes.</summary>
public sealed class PodcastLibrary
{
    /// <summary>
    /// A position within the last 20 seconds of a known duration counts as finished.
    /// </summary>
    private const long CompletionTailMs = 20_000;
    /// <summary>
    /// Positions of 5 seconds or less resume from the start.
    /// </summary>
    private const long ResumeMinMs = 5_000;

    private static readonly string FollowedFile = Path.Combine(Paths.Data, "followed_podcasts.json");
    /// <summary>
    /// Past these ages the cache file no longer satisfies the call and a fetch follows. The stale
    /// file is still loaded as a fallback first.
    /// </summary>
    private static readonly TimeSpan TopTtl = TimeSpan.FromHours(24);
    private static readonly TimeSpan EpisodesTtl = TimeSpan.FromHours(6);

    /// <summary>
    /// The gate serialises EnsureLoadedAsync, so concurrent first calls read the followed file
    /// once.
    /// </summary>
    private readonly SemaphoreSlim _gate = new(1, 1);
    /// <summary>
    /// Keyed by podcast id. It is fed by the followed file, charts, searches and lookups, and is
    /// where a feed URL is recovered for a show that arrives without one.
    /// </summary>
    private readonly ConcurrentDictionary<string, Podcast> _podcastIndex = new();
    /// <summary>
    /// Keyed by the composite "showId/hash" episode id.
    /// </summary>
    private readonly ConcurrentDictionary<string, Episode> _episodeIndex = new();
    private readonly ConcurrentDictionary<string, List<Episode>> _episodesCache = new();
    /// <summary>
    /// Keyed by uppercase country code.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<Podcast>> _topCache = new();
    /// <summary>
    /// A plain HashSet, so every access locks on the set itself.
    /// </summary>
    private readonly HashSet<string> _loading = new();
    private bool _loaded;

    /// <summary>
    /// The list is replaced as a whole on each change, with the most recent follow first.
    /// </summary>
    public IReadOnlyList<Podcast> Followed { get; private set; } = new List<Podcast>();

    public event Action? FollowedChanged;
    public event Action<string, bool>? LoadingChanged;

    public async Task EnsureLoadedAsync()
    {
        await _gate.WaitAsync();
        try
        {
            if (_loaded) return;
            // A null read, such as a missing file, gives an empty followed list.
            var stored = Json.Read<List<Podcast>>(FollowedFile) ?? new List<Podcast>();
            foreach (var p in stored) _podcastIndex[p.Id] = p;
            Followed = stored;
            _loaded = true;
        }
        finally { _gate.Release(); }
    }

    public bool IsLoading(string key) { lock (_loading) return _loading.Contains(key); }

    // --- Followed ---------------------------------------------------------

    public bool IsFollowed(string id) => Followed.Any(p => p.Id == id);

    public async Task FollowAsync(Podcast podcast)
    {
        await EnsureLoadedAsync();
        // The feed URL is filled on the object Clone returns, not on the argument. The indexed
        // copy is used only when the incoming one has no feed.
        var p = podcast.Clone();
        if (p.FeedUrl == null && _podcastIndex.TryGetValue(podcast.Id, out var known) && known.FeedUrl != null)
            p.FeedUrl = known.FeedUrl;
        _podcastIndex[p.Id] = p;

        // The show goes to the front. Re-following one already in the list moves it to the front
        // without duplicating it.
        var list = new List<Podcast> { p };
        list.AddRange(Followed.Where(x => x.Id != p.Id));
        Followed = list;
        // Every change rewrites the whole file and then raises FollowedChanged.
        Json.Write(FollowedFile, list);
        FollowedChanged?.Invoke();
    }

    public async Task UnfollowAsync(string id)
    {
        await EnsureLoadedAsync();
        var list = Followed.Where(p => p.Id != id).ToList();
        // An id that is not followed causes no write and no event.
        if (list.Count == Followed.Count) return;
        Followed = list;
        Json.Write(FollowedFile, list);
        FollowedChanged?.Invoke();
    }

    public async Task<bool> ToggleFollowAsync(Podcast podcast)
    {
        await EnsureLoadedAsync();
        if (IsFollowed(podcast.Id)) { await UnfollowAsync(podcast.Id); return false; }
        await FollowAsync(podcast);
        return true;
    }

    // --- Browsing + episodes ----------------------------------------------

    public async Task<List<Podcast>> TopAsync(string countryCode, bool refresh = false)
    {
        // Keys are uppercased, so "it" and "IT" share one cache entry and one file.
        string cc = countryCode.ToUpperInvariant();
        if (!refresh)
        {
            // The memory copy is returned whatever its age. Only refresh bypasses it.
            if (_topCache.TryGetValue(cc, out var mem)) return mem;
            var file = Path.Combine(Paths.Podcasts, $"top_{cc}.json");
            var cached = Json.Read<CachedPodcasts>(file);
            if (cached != null)
            {
                // A stale file is still put into memory and the index, so it serves as the
                // fallback when the fetch returns nothing. Later non-refresh calls then return it
                // from memory.
                Index(cached.Items);
                _topCache[cc] = cached.Items;
                if (Now() - cached.SavedAt < TopTtl.TotalMilliseconds) return cached.Items;
            }
        }
        return await FetchingAsync($"top/{cc}", async () =>
        {
            var fetched = await PodcastDirectory.TopPodcastsAsync(cc);
            // An empty result, which is how a failed request arrives, leaves the file untouched
            // and falls back to any copy already in memory.
            if (fetched.Count > 0)
            {
                Index(fetched);
                _topCache[cc] = fetched;
                Json.Write(Path.Combine(Paths.Podcasts, $"top_{cc}.json"), new CachedPodcasts { SavedAt = Now(), Items = fetched });
                return fetched;
            }
            return _topCache.TryGetValue(cc, out var mem2) ? mem2 : new List<Podcast>();
        });
    }

    public async Task<List<Podcast>> SearchAsync(string query, string? countryCode = null)
    {
        // Search results are not cached. Indexing them keeps any feed URL they carry for later
        // episode loads.
        var results = await PodcastDirectory.SearchAsync(query, countryCode);
        Index(results);
        return results;
    }

    public async Task<List<Episode>> EpisodesAsync(Podcast podcast, bool refresh = false)
    {
        string id = podcast.Id;
        if (!refresh)
        {
            if (_episodesCache.TryGetValue(id, out var mem)) return mem;
            var file = Path.Combine(Paths.Podcasts, $"eps_{id}.json");
            var cached = Json.Read<CachedEpisodes>(file);
            if (cached != null)
            {
                IndexEpisodes(cached.Items);
                _episodesCache[id] = cached.Items;
                if (Now() - cached.SavedAt < EpisodesTtl.TotalMilliseconds) return cached.Items;
            }
        }
        return await FetchingAsync($"eps/{id}", async () =>
        {
            // The feed may be found in the index or through a lookup. If none exists, the memory
            // copy or an empty list is returned without requesting a feed.
            var source = await WithFeedAsync(podcast);
            if (source == null) return _episodesCache.TryGetValue(id, out var mem2) ? mem2 : new List<Episode>();
            var fetched = await PodcastDirectory.EpisodesAsync(source);
            if (fetched.Count > 0)
            {
                IndexEpisodes(fetched);
                _episodesCache[id] = fetched;
                Json.Write(Path.Combine(Paths.Podcasts, $"eps_{id}.json"), new CachedEpisodes { SavedAt = Now(), Items = fetched });
                return fetched;
            }
            return _episodesCache.TryGetValue(id, out var mem3) ? mem3 : new List<Episode>();
        });
    }

    public List<Episode>? EpisodesInMemory(string podcastId)
        => _episodesCache.TryGetValue(podcastId, out var e) ? e : null;

    public Podcast? PodcastOf(Episode e)
        => _podcastIndex.TryGetValue(e.PodcastId, out var p) ? p : null;

    /// <summary>
    /// Uses the index first, then a lookup with the default country. A successful lookup is added
    /// to the index.
    /// </summary>
    public async Task<Podcast?> ResolvePodcastAsync(string id)
    {
        await EnsureLoadedAsync();
        if (_podcastIndex.TryGetValue(id, out var known)) return known;
        var remote = await PodcastDirectory.LookupAsync(id);
        if (remote != null) _podcastIndex[id] = remote;
        return remote;
    }

    /// <summary>
    /// Checks the memory index, then the show's cache file of any age, then a forced fetch of the
    /// feed. For "123/abc" the show id is "123". TryAdd keeps a list already in memory rather than
    /// replacing it.
    /// </summary>
    public async Task<Episode?> ResolveEpisodeAsync(string id)
    {
        if (_episodeIndex.TryGetValue(id, out var known)) return known;

        string podcastId = id.Split('/')[0];
        var cached = Json.Read<CachedEpisodes>(Path.Combine(Paths.Podcasts, $"eps_{podcastId}.json"));
        if (cached != null)
        {
            IndexEpisodes(cached.Items);
            _episodesCache.TryAdd(podcastId, cached.Items);
            var hit = cached.Items.FirstOrDefault(x => x.Id == id);
            if (hit != null) return hit;
        }
        var podcast = await ResolvePodcastAsync(podcastId);
        if (podcast == null) return null;
        return (await EpisodesAsync(podcast, refresh: true)).FirstOrDefault(x => x.Id == id);
    }

    /// <summary>
    /// Shows are fetched one after another. A failing show is skipped. Each show contributes the
    /// head of its list, and the merge is sorted newest first, with undated episodes (0) last.
    /// </summary>
    public async Task<List<Episode>> LatestOfFollowedAsync(int perShow = 2)
    {
        await EnsureLoadedAsync();
        var follows = Followed.ToList();
        var all = new List<Episode>();
        foreach (var p in follows)
        {
            try
            {
                var eps = await EpisodesAsync(p);
                all.AddRange(eps.Take(perShow));
            }
            catch { }
        }
        return all.OrderByDescending(e => e.PublishedAt).ToList();
    }

    // --- Positions + progress ---------------------------------------------

    public long Position(string episodeId)
        => Settings.Current.EpisodePositions.TryGetValue(episodeId, out var p) ? p : 0;

    public long KnownDuration(string episodeId)
        => Settings.Current.EpisodeDurations.TryGetValue(episodeId, out var d) ? d : 0;

    /// <summary>
    /// The duration falls back to the stored one. With a duration of 600,000 ms, a position of
    /// 585,000 is at least 580,000, so 600,000 is stored as completed. With no known duration, the
    /// position is stored as given (negatives clamped to 0) and the duration as 0.
    /// </summary>
    public void SavePosition(string episodeId, long positionMs, long durationMs)
    {
        long dur = durationMs > 0 ? durationMs : KnownDuration(episodeId);
        bool completed = dur > 0 && positionMs >= dur - CompletionTailMs;
        long stored = completed ? dur : Math.Max(0, positionMs);
        Settings.Current.EpisodePositions[episodeId] = stored;
        Settings.Current.EpisodeDurations[episodeId] = dur;
        Settings.Save();
    }

    /// <summary>Marks the episode finished explicitly. Without a known duration a large sentinel position is stored.</summary>
    public void MarkCompleted(string episodeId)
    {
        long dur = KnownDuration(episodeId);
        // When Settings has no duration, the feed's DurationMs from the episode index is used.
        if (dur <= 0 && _episodeIndex.TryGetValue(episodeId, out var e)) dur = e.DurationMs;
        Settings.Current.EpisodePositions[episodeId] = dur > 0 ? dur : long.MaxValue / 4;
        Settings.Current.EpisodeDurations[episodeId] = dur;
        Settings.Save();
    }

    public bool IsFinished(Episode e)
    {
        long pos = Position(e.Id);
        // A duration stored in Settings takes precedence over the one parsed from the feed.
        long dur = KnownDuration(e.Id) > 0 ? KnownDuration(e.Id) : e.DurationMs;
        // Without any duration, MarkCompleted's sentinel position is what marks it finished.
        return pos > 0 && (dur > 0 ? pos >= dur - CompletionTailMs : pos >= long.MaxValue / 4);
    }

    public double Progress(Episode e)
    {
        long pos = Position(e.Id);
        long dur = KnownDuration(e.Id) > 0 ? KnownDuration(e.Id) : e.DurationMs;
        // For example, 300,000 of 600,000 ms gives 0.5. The sentinel position with no duration
        // gives 0.
        return pos > 0 && dur > 0 ? Math.Clamp(pos / (double)dur, 0, 1) : 0;
    }

    public long ResumePositionMs(Episode e)
    {
        // Finished episodes restart from 0, and so do positions of 5 seconds or less.
        if (IsFinished(e)) return 0;
        long pos = Position(e.Id);
        return pos > ResumeMinMs ? pos : 0;
    }

    /// <summary>
    /// Unix milliseconds, the same unit as SavedAt in the cache envelopes.
    /// </summary>
    private static long Now() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    // --- Internals --------------------------------------------------------

    /// <summary>Keeps an already resolved feed when a lower-fidelity copy of the same show arrives.</summary>
    private void Index(List<Podcast> list)
    {
        foreach (var p in list)
        {
            if (p.FeedUrl == null && _podcastIndex.TryGetValue(p.Id, out var known) && known.FeedUrl != null)
            {
                var merged = p.Clone();
                merged.FeedUrl = known.FeedUrl;
                _podcastIndex[p.Id] = merged;
            }
            else _podcastIndex[p.Id] = p;
        }
    }

    private void IndexEpisodes(List<Episode> list)
    {
        foreach (var e in list) _episodeIndex[e.Id] = e;
    }

    /// <summary>
    /// The feed is looked up in three places in turn: the podcast itself, the index, then a lookup
    /// in the podcast's own country. A lookup result is indexed and, for a followed show, also
    /// written into Followed and its file without raising FollowedChanged.
    /// </summary>
    private async Task<Podcast?> WithFeedAsync(Podcast podcast)
    {
        if (podcast.FeedUrl != null) return podcast;

        var indexed = _podcastIndex.TryGetValue(podcast.Id, out var known) ? known : null;
        if (indexed?.FeedUrl != null)
        {
            var withFeed = podcast.Clone();
            withFeed.FeedUrl = indexed.FeedUrl;
            return withFeed;
        }

        var remote = await PodcastDirectory.LookupAsync(podcast.Id, podcast.Country);
        if (remote?.FeedUrl == null) return null;

        var merged = podcast.Clone();
        merged.FeedUrl = remote.FeedUrl;
        // Existing artwork is kept, and the looked-up artwork only fills a missing one.
        merged.ArtworkUrl ??= remote.ArtworkUrl;
        _podcastIndex[merged.Id] = merged;

        if (IsFollowed(merged.Id))
        {
            Followed = Followed.Select(p => p.Id == merged.Id ? merged : p).ToList();
            Json.Write(FollowedFile, Followed);
        }
        return merged;
    }

    /// <summary>
    /// The key is marked loading before the block runs and cleared in finally, so it is removed
    /// even when the block throws.
    /// </summary>
    private async Task<T> FetchingAsync<T>(string key, Func<Task<T>> block)
    {
        lock (_loading) _loading.Add(key);
        LoadingChanged?.Invoke(key, true);
        try { return await block(); }
        finally
        {
            lock (_loading) _loading.Remove(key);
            LoadingChanged?.Invoke(key, false);
        }
    }

    // --- Cache envelopes --------------------------------------------------

    private sealed class CachedPodcasts
    {
        /// <summary>
        /// Unix milliseconds at write time. TopAsync and EpisodesAsync compare Now minus this
        /// against their TTL.
        /// </summary>
        public long SavedAt { get; set; }
        public List<Podcast> Items { get; set; } = new();
    }

    private sealed class CachedEpisodes
    {
        public long SavedAt { get; set; }
        public List<Episode> Items { get; set; } = new();
    }
}
