using System.ComponentModel;
using LibVLCSharp.Shared;
using RaldaRex.Core;

namespace RaldaRex.Playback;

/// <summary>
/// The one player of the app, on VLC: it plays a queue of items (stations, episodes, tracks) and
/// reports what plays. VLC raises its events on its own threads and must not be called back from
/// them, so every event is handed to the thread that created the player — through its
/// SynchronizationContext where there is one, else to the thread pool under a lock.
/// </summary>
public sealed class Player : INotifyPropertyChanged, IDisposable
{
    /// <summary>Episode positions are saved this often while they play.</summary>
    private static readonly TimeSpan SaveEvery = TimeSpan.FromSeconds(5);

    private static readonly Lazy<Equalizer> Eq = new(() => { LibVLCSharp.Shared.Core.Initialize(); return new Equalizer(); });

    private readonly StationRepository _repo;
    private readonly SynchronizationContext? _context = SynchronizationContext.Current;
    private readonly object _gate = new();
    private readonly LibVLC _vlc;
    private readonly MediaPlayer _mp;
    private readonly System.Threading.Timer _skipTimer;
    private readonly System.Threading.Timer _fadeTimer;

    private List<QueueItem> _queue = new();
    private int _index;
    private Media? _media;
    /// <summary>Bumped by every start, so a late VLC event of an earlier item is dropped.</summary>
    private int _generation;
    private int _skips;
    private DateTime _lastSave;
    private bool _paused;
    private int _fadeStep, _fadeSteps;

    public event PropertyChangedEventHandler? PropertyChanged;
    public event Action? ItemChanged;
    public event Action? SongChanged;

    public Player(StationRepository repo)
    {
        _repo = repo;
        LibVLCSharp.Shared.Core.Initialize();
        _vlc = new LibVLC("--no-video");
        _mp = new MediaPlayer(_vlc);
        _skipTimer = new System.Threading.Timer(_ => Post(SkipIfStalled), null, Timeout.Infinite, Timeout.Infinite);
        _fadeTimer = new System.Threading.Timer(_ => Post(FadeStep), null, Timeout.Infinite, Timeout.Infinite);

        _mp.Playing += (_, _) => OnVlc(OnPlaying);
        _mp.Paused += (_, _) => OnVlc(() => { _paused = true; IsPlaying = false; SavePosition(); });
        _mp.Stopped += (_, _) => OnVlc(() => IsPlaying = false);
        _mp.EndReached += (_, _) => OnVlc(OnEnd);
        _mp.EncounteredError += (_, _) => OnVlc(OnError);
        _mp.TimeChanged += (_, e) => OnVlc(() => OnTime(e.Time));
        _mp.LengthChanged += (_, e) => OnVlc(() => LengthMs = e.Length);
        ApplyVolume();
        ApplyEqualizer();
    }

    // ---- State ------------------------------------------------------------

    private QueueItem? _current;
    public QueueItem? Current
    {
        get => _current;
        private set
        {
            _current = value;
            Raise(nameof(Current)); Raise(nameof(HasItem)); Raise(nameof(Title)); Raise(nameof(Subtitle)); Raise(nameof(IsEpisode));
        }
    }

    public bool HasItem => Current != null;
    public string Title => Current?.Title ?? "";
    public string Subtitle => Current?.Subtitle ?? "";
    public bool IsEpisode => Current?.Kind == ItemKind.Episode;

    private string? _song;
    /// <summary>The stream's now-playing title (ICY StreamTitle), which VLC reports as NowPlaying.</summary>
    public string? Song
    {
        get => _song;
        private set
        {
            if (_song == value) return;
            _song = value;
            Raise(nameof(Song));
            SongChanged?.Invoke();
        }
    }

    private bool _playing;
    public bool IsPlaying { get => _playing; private set { if (_playing != value) { _playing = value; Raise(nameof(IsPlaying)); } } }

    private long _position, _length;
    public long PositionMs { get => _position; private set { if (_position / 1000 != value / 1000) { _position = value; Raise(nameof(PositionMs)); } else _position = value; } }
    public long LengthMs { get => _length; private set { if (_length != value) { _length = value; Raise(nameof(LengthMs)); } } }

    public int Volume
    {
        get => Settings.Current.Volume;
        set
        {
            var v = Math.Clamp(value, 0, 100);
            if (v == Settings.Current.Volume) return;
            Settings.Current.Volume = v;
            Settings.Save();
            ApplyVolume();
            Raise(nameof(Volume));
        }
    }

    public bool Muted
    {
        get => Settings.Current.Muted;
        set
        {
            if (value == Settings.Current.Muted) return;
            Settings.Current.Muted = value;
            Settings.Save();
            ApplyVolume();
            Raise(nameof(Muted));
        }
    }

    // ---- Playing ------------------------------------------------------------

    public void PlayStation(Station s, IReadOnlyList<Station> queue)
    {
        var items = queue.Select(QueueItem.Of).ToList();
        var at = items.FindIndex(i => i.Station!.Id == s.Id);
        if (at < 0) { items.Insert(0, QueueItem.Of(s)); at = 0; }
        Start(items, at);
    }

    /// <summary>The queue a station plays in when its page gives none.</summary>
    public IReadOnlyList<Station> QueueFor(Station s)
    {
        var current = _queue.Where(i => i.Kind == ItemKind.Station).Select(i => i.Station!).ToList();
        if (current.Any(c => c.Id == s.Id)) return current;
        return (IReadOnlyList<Station>?)_repo.WorldSiblings(s.Id) ?? _repo.Stations;
    }

    /// <summary>Plays an episode within its queue (null: the episode alone).</summary>
    public void PlayEpisode(Episode e, IReadOnlyList<Episode>? queue)
    {
        var items = (queue ?? new[] { e }).Select(QueueItem.Of).ToList();
        var at = items.FindIndex(i => i.Episode!.Id == e.Id);
        if (at < 0) { items.Insert(0, QueueItem.Of(e)); at = 0; }
        Start(items, at);
    }

    public void Next() => Step(+1);
    public void Previous() => Step(-1);

    private void Step(int by)
    {
        lock (_gate)
        {
            if (_queue.Count == 0) return;
            Start(_queue, ((_index + by) % _queue.Count + _queue.Count) % _queue.Count);
        }
    }

    public void TogglePlayPause()
    {
        lock (_gate)
        {
            if (IsPlaying) Pause();
            else if (Current == null) _ = ResumeLast();
            else if (_paused) { _paused = false; _mp.SetPause(false); }
            else Start(_queue, _index);
        }
    }

    public void Pause()
    {
        lock (_gate)
        {
            if (!IsPlaying) return;
            // A live stream that cannot pause is stopped; it starts again live.
            if (_mp.CanPause) _mp.SetPause(true);
            else Stop();
        }
    }

    public void Stop()
    {
        lock (_gate)
        {
            SavePosition();
            _generation++;
            _skipTimer.Change(Timeout.Infinite, Timeout.Infinite);
            _paused = false;
            _mp.Stop();
            IsPlaying = false;
        }
    }

    /// <summary>Plays again what was playing last: a station, or an episode at its saved position.</summary>
    public async Task ResumeLast()
    {
        var s = Settings.Current;
        if (s.LastKind == "episode" && s.LastEpisodeId is { } episodeId)
        {
            var e = await _repo.Podcasts.ResolveEpisodeAsync(episodeId);
            if (e != null) PlayEpisode(e, _repo.Podcasts.EpisodesInMemory(e.PodcastId));
        }
        else if (s.LastPlayedId is { } id && _repo.ById(id) is { } station)
        {
            PlayStation(station, QueueFor(station));
        }
    }

    /// <summary>Raises the sound from silence to the set volume, for an alarm.</summary>
    public void FadeIn(int seconds)
    {
        lock (_gate)
        {
            _fadeSteps = Math.Max(1, seconds * 4);
            _fadeStep = 0;
            ApplyVolume();
            _fadeTimer.Change(250, 250);
        }
    }

    public void Seek(long ms)
    {
        lock (_gate)
        {
            if (Current == null) return;
            _mp.Time = Math.Max(0, ms);
            PositionMs = ms;
        }
    }

    private void Start(List<QueueItem> queue, int index)
    {
        lock (_gate)
        {
            SavePosition();
            _queue = queue;
            _index = index;
            var item = queue[index];
            var generation = ++_generation;
            _paused = false;
            IsPlaying = false;
            LengthMs = item.Episode?.DurationMs ?? 0;
            _position = 0;
            Raise(nameof(PositionMs));
            Current = item;
            Song = null;

            var url = item.Url;
            // A Url that is not an absolute URI is a file path (a local track).
            var media = Uri.TryCreate(url, UriKind.Absolute, out var uri)
                ? new Media(_vlc, uri)
                : new Media(_vlc, url, FromType.FromPath);
            media.MetaChanged += (_, e) =>
            {
                if (e.MetadataType != MetadataType.NowPlaying) return;
                var now = media.Meta(MetadataType.NowPlaying);
                OnVlc(() => { if (generation == _generation) Song = string.IsNullOrWhiteSpace(now) ? null : now.Trim(); }, generation);
            };
            switch (item.Kind)
            {
                case ItemKind.Station:
                    _repo.RecordPlayed(item.Station!.Id);
                    if (Settings.Current.AutoSkipUnreachable)
                        _skipTimer.Change(TimeSpan.FromSeconds(Math.Max(1, Settings.Current.AutoSkipSeconds)), Timeout.InfiniteTimeSpan);
                    break;
                case ItemKind.Episode:
                    _repo.RecordEpisodePlayed(item.Episode!.Id);
                    var from = _repo.Podcasts.ResumePositionMs(item.Episode);
                    if (from > 0) { media.AddOption($":start-time={from / 1000.0:0.###}".Replace(',', '.')); _position = from; }
                    break;
            }
            if (item.Kind != ItemKind.Station) _skipTimer.Change(Timeout.Infinite, Timeout.Infinite);
            Diagnostics.Log("PLAY", $"{item.Kind}: {item.Title} <{url}>");

            var old = _media;
            _media = media;
            _mp.Play(media);
            old?.Dispose();
            _lastSave = DateTime.UtcNow;
            ItemChanged?.Invoke();
        }
    }

    // ---- VLC events ---------------------------------------------------------------

    private void OnPlaying()
    {
        _paused = false;
        _skips = 0;
        _skipTimer.Change(Timeout.Infinite, Timeout.Infinite);
        if (Settings.Current.AudioDevice.Length > 0) _mp.SetOutputDevice(Settings.Current.AudioDevice, null);
        ApplyVolume();
        IsPlaying = true;
    }

    private void OnTime(long time)
    {
        PositionMs = time;
        if (IsEpisode && DateTime.UtcNow - _lastSave > SaveEvery) SavePosition();
    }

    private void OnEnd()
    {
        IsPlaying = false;
        if (Current?.Kind == ItemKind.Episode)
        {
            _repo.Podcasts.MarkCompleted(Current.Episode!.Id);
            _generation++;
            // The last of the queue stays; the pages hear of it to show it finished.
            if (_index + 1 < _queue.Count) Start(_queue, _index + 1);
            else ItemChanged?.Invoke();
            return;
        }
        Diagnostics.Log("PLAY", $"ended: {Title}");
    }

    private void OnError()
    {
        IsPlaying = false;
        Diagnostics.Log("PLAY", $"stream failed: {Title} <{Current?.Url}>");
        if (Current?.Kind == ItemKind.Station && Settings.Current.AutoSkipUnreachable) SkipStation();
    }

    private void SkipIfStalled()
    {
        if (Current?.Kind != ItemKind.Station || IsPlaying || _paused) return;
        Diagnostics.Log("PLAY", $"no sound from {Title} within {Settings.Current.AutoSkipSeconds} s");
        SkipStation();
    }

    /// <summary>Gives way to the next station, once around the queue at most.</summary>
    private void SkipStation()
    {
        if (++_skips >= _queue.Count) { _skips = 0; Stop(); return; }
        Diagnostics.Log("PLAY", "skipping to the next station");
        Start(_queue, (_index + 1) % _queue.Count);
    }

    private void FadeStep()
    {
        _fadeStep++;
        if (_fadeStep >= _fadeSteps) _fadeTimer.Change(Timeout.Infinite, Timeout.Infinite);
        ApplyVolume();
    }

    /// <summary>The position of the episode that plays now, kept for a resume.</summary>
    private void SavePosition()
    {
        if (Current?.Kind != ItemKind.Episode || _position <= 0) return;
        _lastSave = DateTime.UtcNow;
        _repo.Podcasts.SavePosition(Current.Episode!.Id, _position, _length);
    }

    private void ApplyVolume()
    {
        _mp.Mute = Muted;
        // While an alarm fades in, the set volume is reached step by step.
        _mp.Volume = _fadeStep < _fadeSteps ? Volume * _fadeStep / _fadeSteps : Volume;
    }

    /// <summary>A VLC event, handed on to the player's own thread; stale ones are dropped.</summary>
    private void OnVlc(Action a, int? generation = null)
    {
        var g = generation ?? _generation;
        Post(() => { if (g == _generation) a(); });
    }

    private void Post(Action a)
    {
        if (_context != null) _context.Post(_ => a(), null);
        else ThreadPool.QueueUserWorkItem(_ => { lock (_gate) a(); });
    }

    private void Raise(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    // ---- Output devices ----------------------------------------------------------

    /// <summary>VLC's devices for its audio output; Name is what SetOutputDevice takes.</summary>
    public List<(string Name, string Description)> Devices() =>
        _mp.AudioOutputDeviceEnum.Select(d => (d.DeviceIdentifier ?? "", d.Description ?? "")).ToList();

    /// <summary>"" is the system default.</summary>
    public void SetDevice(string name)
    {
        Settings.Current.AudioDevice = name;
        Settings.Save();
        _mp.SetOutputDevice(name, null);
    }

    // ---- Equalizer (VLC's own presets and bands) -------------------------------

    public static int PresetCount => (int)Eq.Value.PresetCount;
    public static string PresetName(int i) => Eq.Value.PresetName((uint)i) ?? "";
    public static int BandCount => (int)Eq.Value.BandCount;
    public static float BandFrequency(int i) => Eq.Value.BandFrequency((uint)i);

    private static bool PresetChosen => Settings.Current.EqPreset >= 0 && Settings.Current.EqPreset < PresetCount;

    /// <summary>The chosen preset's bands, else the user's own.</summary>
    public float[] CurrentBands()
    {
        if (!PresetChosen) return Settings.Current.EqBands.ToArray();
        using var preset = new Equalizer((uint)Settings.Current.EqPreset);
        return Enumerable.Range(0, BandCount).Select(b => preset.Amp((uint)b)).ToArray();
    }

    public float CurrentPreamp()
    {
        if (!PresetChosen) return Settings.Current.EqPreamp;
        using var preset = new Equalizer((uint)Settings.Current.EqPreset);
        return preset.Preamp;
    }

    /// <summary>Puts the equalizer on playback when it is enabled, and takes it off otherwise.</summary>
    public void ApplyEqualizer()
    {
        if (!Settings.Current.EqEnabled) { _mp.UnsetEqualizer(); return; }
        using var eq = new Equalizer();
        eq.SetPreamp(CurrentPreamp());
        var bands = CurrentBands();
        for (var b = 0; b < bands.Length && b < BandCount; b++) eq.SetAmp(bands[b], (uint)b);
        _mp.SetEqualizer(eq);
    }

    public void Dispose()
    {
        Stop();
        _skipTimer.Dispose();
        _fadeTimer.Dispose();
        _mp.Dispose();
        _media?.Dispose();
        _vlc.Dispose();
    }
}
