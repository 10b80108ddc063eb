/*
 * Plain data models for radio stations, countries, podcasts, episodes, music tracks and alarms,
 * stored as JSON through System.Text.Json. Properties marked JsonIgnore are derived on every read
 * from the stored ones and are never written out. The Clone methods give copies that an editor can
 * change without touching the original.
 */
using System.Text.Json.Serialization;

namespace RaldaRex.Core;

public sealed class Station
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    public string Genre { get; set; } = "Varie";
    public string Group { get; set; } = "Altre";
    public string? Region { get; set; }
    public string? LogoUrl { get; set; }
    public string? Homepage { get; set; }
    public int Bitrate { get; set; }
    public int Popularity { get; set; }
    public bool Bundled { get; set; }
    public string? Country { get; set; }
    public string? Codec { get; set; }

    [JsonIgnore] public string SortKey => Name.ToLowerInvariant();
    /// <summary>
    /// The kind of station is read from its id prefix with an ordinal, case-sensitive match.
    /// </summary>
    [JsonIgnore] public bool IsCustom => Id.StartsWith("custom/", StringComparison.Ordinal);
    [JsonIgnore] public bool IsPreview => Id.StartsWith("preview/", StringComparison.Ordinal);
    /// <summary>
    /// A ".m3u8" anywhere in the URL counts, query string included, as does a codec of "HLS" in any
    /// letter case.
    /// </summary>
    [JsonIgnore] public bool IsHls => StreamUrl.Contains(".m3u8", StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(Codec, "HLS", StringComparison.OrdinalIgnoreCase);

    /// <summary>"AAC 128k" — codec and bitrate, whichever are known.</summary>
    [JsonIgnore] public string TechLabel
    {
        get
        {
            var parts = new List<string>();
            // A blank codec or "UNKNOWN" is left out. For example, codec "aac" at 128 gives "AAC
            // 128k", and a station with neither known gives an empty string.
            if (!string.IsNullOrWhiteSpace(Codec) && !Codec.Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
                parts.Add(Codec!.ToUpperInvariant());
            if (Bitrate > 0) parts.Add($"{Bitrate}k");
            return string.Join(" ", parts);
        }
    }

    /// <summary>
    /// The copy is shallow, but every property is a string, number or bool, so the copy shares
    /// nothing that can be changed in place.
    /// </summary>
    public Station Clone() => (Station)MemberwiseClone();
}

public sealed class Country
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    [JsonPropertyName("continent")] public string ContinentKey { get; set; } = "EUROPE";
    /// <summary>
    /// A missing or unrecognised continent key falls back to Europe.
    /// </summary>
    [JsonIgnore] public Continent Continent => ContinentKey switch
    {
        "NORTH_AMERICA" => Continent.NorthAmerica,
        "SOUTH_AMERICA" => Continent.SouthAmerica,
        "ASIA" => Continent.Asia,
        "AFRICA" => Continent.Africa,
        "OCEANIA" => Continent.Oceania,
        _ => Continent.Europe,
    };

    [JsonIgnore] public string LocalizedName => Core.Countries.LocalizedName(Code, Name);
}

/// <summary>A podcast show.</summary>
public sealed class Podcast
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Author { get; set; } = "";
    public string Genre { get; set; } = "";
    public string? ArtworkUrl { get; set; }
    public string? FeedUrl { get; set; }
    public string? Country { get; set; }

    public Podcast Clone() => (Podcast)MemberwiseClone();
}

public sealed class Episode
{
    public string Id { get; set; } = "";
    public string PodcastId { get; set; } = "";
    public string PodcastName { get; set; } = "";
    public string Title { get; set; } = "";
    public string AudioUrl { get; set; } = "";
    public string Description { get; set; } = "";
    public string? MimeType { get; set; }
    public long DurationMs { get; set; }
    public long PublishedAt { get; set; }
    public string? ArtworkUrl { get; set; }

    [JsonIgnore] public string DurationLabel
    {
        get
        {
            if (DurationMs <= 0) return "";
            // Integer division drops the seconds. For example, 5 430 000 ms is 90 minutes and
            // gives "1h 30m", 2 700 000 ms gives "45 min", and anything under a minute gives "0
            // min".
            var minutes = DurationMs / 60000;
            var hours = minutes / 60;
            var rest = minutes % 60;
            return hours <= 0 ? $"{rest} min" : $"{hours}h {rest}m";
        }
    }
    /// <summary>
    /// The format uses the current culture's month abbreviations and the device's local time zone.
    /// </summary>
    [JsonIgnore] public string DateLabel =>
        PublishedAt > 0 ? DateTimeOffset.FromUnixTimeMilliseconds(PublishedAt).ToLocalTime().ToString("d MMM yyyy") : "";
}

/// <summary>One audio file found in the music library.</summary>
public sealed class Track
{
    public string Id { get; set; } = "";           // stable hash of the path, survives a rescan
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string Artist { get; set; } = "";
    public string Album { get; set; } = "";
    public long DurationMs { get; set; }
    public int Index { get; set; }                 // position in the scanned list

    /// <summary>
    /// Blank parts are skipped, so a track with only an artist shows just the artist, and one with
    /// neither shows an empty string.
    /// </summary>
    [JsonIgnore] public string Subtitle => string.Join(" · ", new[] { Artist, Album }.Where(s => !string.IsNullOrWhiteSpace(s)));
    /// <summary>
    /// Minutes are not rolled into hours. For example, 245 000 ms gives "4:05" and 3 700 000 ms
    /// gives "61:40".
    /// </summary>
    [JsonIgnore] public string DurationLabel => DurationMs > 0 ? $"{DurationMs / 60000}:{DurationMs / 1000 % 60:00}" : "";
}

public sealed class Alarm
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public int Hour { get; set; } = 7;
    public int Minute { get; set; }
    /// <summary>
    /// The values are compared against (int)DayOfWeek, where Sunday is 0. An empty list makes the
    /// alarm a one-shot.
    /// </summary>
    public List<int> Days { get; set; } = new();
    public bool Enabled { get; set; } = true;
    public string StationName { get; set; } = "";
    public string StreamUrl { get; set; } = "";
    public string Label { get; set; } = "";

    public int FadeInSeconds { get; set; } = 30;

    public int AutoStopMinutes { get; set; } = 60;

    /// <summary>Where the wake-up sound comes from.</summary>
    public AlarmSource Source { get; set; }

    public string? StationId { get; set; }

    /// <summary>Last time the alarm fired, epoch millis.</summary>
    public long LastFiredAt { get; set; }

    [JsonIgnore] public bool Repeats => Days.Count > 0;
    [JsonIgnore] public string TimeLabel => $"{Hour:00}:{Minute:00}";

    /// <summary>Next trigger time, rolled forward to a later day when needed — never in the past.</summary>
    public DateTime NextTriggerAt(DateTime? nowOpt = null)
    {
        var now = nowOpt ?? DateTime.Now;
        // The search starts today at the alarm's hour and minute, with the seconds set to zero.
        var candidate = new DateTime(now.Year, now.Month, now.Day, Hour, Minute, 0);
        if (Days.Count == 0)
        {
            if (candidate <= now) candidate = candidate.AddDays(1);
            return candidate;
        }
        for (var i = 0; i < 8; i++)
        {
            // The comparison is strict. For example, at Monday 07:00:30 an alarm for 07:00 on day
            // 1 skips today and returns the following Monday.
            if (candidate > now && Days.Contains((int)candidate.DayOfWeek)) return candidate;
            candidate = candidate.AddDays(1);
        }
        return candidate;
    }

    public Alarm Clone()
    {
        var a = (Alarm)MemberwiseClone();
        // The day list is copied so that editing the clone's days leaves the original's unchanged.
        a.Days = new List<int>(Days);
        return a;
    }
}
