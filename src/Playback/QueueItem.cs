using RaldaRex.Core;

namespace RaldaRex.Playback;

/// <summary>
/// One unit of playback focus — a station, a podcast episode, or a local track.
/// Lives in Playback so the queue and player can agree on it; the UI only renders it.
/// Kept as a tagged record rather than an interface: the three kinds differ only in
/// which field carries the load, and every consumer switches on Kind anyway.
/// Exactly one of Station, Episode or Track must be set, matching Kind; construct through Of so
/// every accessor's null-forgiving read holds.
/// </summary>
public sealed class QueueItem
{
    public ItemKind Kind { get; init; }
    public Station? Station { get; init; }
    public Episode? Episode { get; init; }
    public Track? Track { get; init; }

    /// <summary>
    /// Kind and payload are set together here; an object initializer setting Kind alone would make
    /// every switch below throw on null.
    /// </summary>
    public static QueueItem Of(Station s) => new() { Kind = ItemKind.Station, Station = s };
    public static QueueItem Of(Episode e) => new() { Kind = ItemKind.Episode, Episode = e };
    public static QueueItem Of(Track t) => new() { Kind = ItemKind.Track, Track = t };

    /// <summary>Stable id — survives restarts.</summary>
    public string Id => Kind switch
    {
        ItemKind.Station => "station/" + Station!.Id,
        ItemKind.Episode => "episode/" + Episode!.Id,
        _ => "local/" + Track!.Id,
    };

    /// <summary>What VLC plays — a stream URL for live things, a file path for tracks.</summary>
    public string Url => Kind switch
    {
        ItemKind.Station => Station!.StreamUrl,
        ItemKind.Episode => Episode!.AudioUrl,
        _ => Track!.Path,
    };

    public string Title => Kind switch
    {
        ItemKind.Station => Station!.Name,
        ItemKind.Episode => Episode!.Title,
        _ => Track!.Title,
    };

    /// <summary>
    /// Stations show a localized live label instead of per-item text, since a stream has no episode
    /// or album line.
    /// </summary>
    public string Subtitle => Kind switch
    {
        ItemKind.Station => Loc.S("live"),
        ItemKind.Episode => Episode!.PodcastName,
        _ => Track!.Subtitle,
    };

    /// <summary>
    /// Local tracks never carry artwork here, so the UI falls back to a cover or the monogram.
    /// </summary>
    public string? ArtworkUrl => Kind switch
    {
        ItemKind.Station => Station!.LogoUrl,
        ItemKind.Episode => Episode!.ArtworkUrl,
        _ => null,
    };

    /// <summary>Name used for the monogram when there is neither artwork nor a cover.</summary>
    public string MonogramName => Kind switch
    {
        ItemKind.Station => Station!.Name,
        ItemKind.Episode => Episode!.PodcastName,
        _ => Track!.Album.Length > 0 ? Track.Album : Track.Title,
    };

    /// <summary>
    /// Only stations count as live; episodes stream over the network yet are not live.
    /// </summary>
    public bool IsLive => Kind == ItemKind.Station;
}
