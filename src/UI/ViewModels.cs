/*
 * View models for binding stations, countries, genres, podcasts and episodes. Each one exposes
 * display strings taken from its model and wraps the actions it is given as RelayCommands. Only
 * the flags that change while shown (favorite, playing, loading, followed, progress, finished)
 * raise change notifications, through the base class's Set. Detail and Count strings are built
 * once in the constructors, so later changes to the model do not reach them.
 */
using System.Windows.Input;
using RaldaRex.Core;

namespace RaldaRex.UI;

public sealed class StationVm : ObservableObject
{
    readonly Station _s;

    public StationVm(Station s, Action play, Action toggleFavorite, Action? remove = null)
    {
        _s = s;
        Play = new RelayCommand(play);
        ToggleFavorite = new RelayCommand(toggleFavorite);
        // With no remove action, Remove stays null and CanRemove is false, so a list without
        // removal can hide that control.
        Remove = remove is null ? null : new RelayCommand(remove);
        // Detail joins the genre label, region, flag and tech label with " · ", dropping empty
        // parts; a genre label G, no region, country "FR" and tech label "128k" give "G · FR ·
        // 128k".
        var parts = new List<string> { Genre };
        if (!string.IsNullOrWhiteSpace(s.Region)) { parts.Add(s.Region); }
        if (Flag is { } flag) { parts.Add(flag); }
        if (s.TechLabel.Length > 0) { parts.Add(s.TechLabel); }
        Detail = string.Join(" · ", parts.Where(p => p.Length > 0));
    }

    public Station Station => _s;
    public string Name => _s.Name;
    public string LogoUrl => _s.LogoUrl;
    /// <summary>
    /// A country code is shown only when it is set and is not "IT"; a null or "IT" country gives no
    /// flag.
    /// </summary>
    public string? Flag => _s.Country is not null and not "IT" ? _s.Country : null;
    public string Genre => Brand.GenreLabel(_s.Genre);
    public string Detail { get; }
    public ICommand Play { get; }
    public ICommand ToggleFavorite { get; }
    public ICommand? Remove { get; }
    public bool CanRemove => Remove is not null;

    bool _fav, _playing;
    public bool IsFavorite { get => _fav; set => Set(ref _fav, value); }
    public bool IsPlaying { get => _playing; set => Set(ref _playing, value); }
}

public sealed class CountryVm : ObservableObject
{
    readonly Country _c;
    public CountryVm(Country c, Action open) { _c = c; Open = new RelayCommand(open); }
    public Country Country => _c;
    public string Code => _c.Code;
    public string Name => _c.LocalizedName;
    public ICommand Open { get; }
    bool _loading;
    public bool IsLoading { get => _loading; set => Set(ref _loading, value); }
}

public sealed class GenreVm
{
    /// <summary>
    /// Count is localized once, from the count passed in here.
    /// </summary>
    public GenreVm(string genre, int count, Action open) { Genre = genre; Count = Loc.P("stations_count", count); Open = new RelayCommand(open); }
    public string Genre { get; }
    public string Label => Brand.GenreLabel(Genre);
    public string Count { get; }
    public ICommand Open { get; }
}

public sealed class PodcastVm : ObservableObject
{
    public PodcastVm(Podcast p, Action open, Action toggleFollow) { Podcast = p; Open = new RelayCommand(open); ToggleFollow = new RelayCommand(toggleFollow); }
    public Podcast Podcast { get; }
    public string Name => Podcast.Name;
    public string Author => Podcast.Author;
    public string ArtworkUrl => Podcast.ArtworkUrl;
    /// <summary>
    /// Same rule as the station flag: null or "IT" gives no flag.
    /// </summary>
    public string? Flag => Podcast.Country is not null and not "IT" ? Podcast.Country : null;
    public ICommand Open { get; }
    public ICommand ToggleFollow { get; }
    bool _followed;
    public bool IsFollowed { get => _followed; set => Set(ref _followed, value); }
}

public sealed class EpisodeVm : ObservableObject
{
    public EpisodeVm(Episode e, PodcastLibrary lib, bool showName, Action play)
    {
        Episode = e;
        Play = new RelayCommand(play);
        var parts = new List<string>();
        // The podcast name is added only when showName is true and the name is not empty.
        if (showName && e.PodcastName.Length > 0) { parts.Add(e.PodcastName); }
        if (e.DateLabel.Length > 0) { parts.Add(e.DateLabel); }
        if (e.DurationLabel.Length > 0) { parts.Add(e.DurationLabel); }
        Detail = string.Join(" · ", parts);
        Podcast? show = lib.PodcastOf(e);
        // Prefers the artwork of the podcast found in the library, falling back to the episode's
        // own.
        ArtworkUrl = show?.ArtworkUrl ?? e.ArtworkUrl;
        // Uses the episode title when there is no podcast name.
        CoverName = e.PodcastName.Length > 0 ? e.PodcastName : e.Title;
        // Progress and Finished are read from the library once; after that only their setters
        // change them.
        Progress = lib.Progress(e);
        Finished = lib.IsFinished(e);
    }

    public Episode Episode { get; }
    public string Title => Episode.Title;
    public string Detail { get; }
    public string ArtworkUrl { get; }
    public string CoverName { get; }
    public ICommand Play { get; }

    bool _playing;
    public bool IsPlaying { get => _playing; set => Set(ref _playing, value); }

    double _progress;
    /// <summary>
    /// HasProgress depends on this value, so it is raised too whenever Set reports a change.
    /// </summary>
    public double Progress { get => _progress; set { if (Set(ref _progress, value)) { Raise(nameof(HasProgress)); } } }
    /// <summary>
    /// Progress 0.4 on an unfinished episode gives true; a finished episode never shows progress.
    /// </summary>
    public bool HasProgress => Progress > 0 && !Finished;

    bool _finished;
    /// <summary>
    /// Finishing also changes HasProgress, so it is raised here as well.
    /// </summary>
    public bool Finished { get => _finished; set { if (Set(ref _finished, value)) { Raise(nameof(HasProgress)); } } }
}
