using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RaldaRex.Stubs;

// Stands in for the servers' own databases: data/stations.txt (radio-browser's stations),
// data/podcasts.json (the directory's shows and their episodes), data/titles.txt (songs on air).
// In the data, {streams} and {icy} stand for the base addresses of those stand-ins.
public sealed record StubData(List<RbStation> Stations, List<Show> Shows, List<string> Titles, string Streams)
{
    /// <summary>Lower-case field names, as radio-browser writes them ("url_resolved" is named apart).</summary>
    public static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = new Lower(),
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
    };

    public static StubData Load(string streams, string icy)
    {
        var dir = Path.Combine(AppContext.BaseDirectory, "data");
        string Read(string file) => File.ReadAllText(Path.Combine(dir, file)).Replace("{streams}", streams).Replace("{icy}", icy);
        // A row becomes the JSON object of its non-empty columns, read like radio-browser's own.
        var rows = Read("stations.txt").Split('\n').Where(l => l.Trim().Length > 0 && !l.StartsWith('#'))
                                      .Select(l => l.TrimEnd('\r').Split('|')).ToList();
        var stations = rows.Skip(1).Select(r => JsonSerializer.Deserialize<RbStation>(JsonSerializer.Serialize(
            rows[0].Zip(r).Where(c => c.Second.Length > 0).ToDictionary(c => c.First, c => c.Second)), Json)!).ToList();
        foreach (var s in stations)
        {
            if (s.UrlResolved.Length == 0) s.UrlResolved = s.Url;
            if (s.StationUuid.Length == 0)
                s.StationUuid = new Guid(MD5.HashData(Encoding.UTF8.GetBytes(s.Name + "|" + s.CountryCode))).ToString();
        }
        return new StubData(stations, JsonSerializer.Deserialize<List<Show>>(Read("podcasts.json"), Json)!,
            Read("titles.txt").Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0).ToList(), streams);
    }

    /// <summary>The station whose url or url_resolved is this address, if any.</summary>
    public RbStation? StationAt(string url) =>
        Stations.FirstOrDefault(s => s.Url == url || s.UrlResolved == url);

    /// <summary>The songs of one station: the shared list, started at a place of its own.</summary>
    public List<string> TitlesOf(string key)
    {
        int k = (int)(Audio.Hash(key) % Titles.Count);
        return Titles.Skip(k).Concat(Titles.Take(k)).ToList();
    }

    private sealed class Lower : JsonNamingPolicy
    {
        public override string ConvertName(string name) => name.ToLowerInvariant();
    }
}

/// <summary>A station as radio-browser answers it; lastcheckok is 1 unless the data says 0.</summary>
public sealed class RbStation
{
    public string StationUuid { get; set; } = "";
    public string Name { get; set; } = "";
    public string Url { get; set; } = "";
    [JsonPropertyName("url_resolved")] public string UrlResolved { get; set; } = "";
    public string Favicon { get; set; } = "";
    public string Homepage { get; set; } = "";
    public string Tags { get; set; } = "";
    public string State { get; set; } = "";
    public string Codec { get; set; } = "";
    public string CountryCode { get; set; } = "";
    public int Bitrate { get; set; }
    public int ClickCount { get; set; }
    public int LastCheckOk { get; set; } = 1;

    /// <summary>The last segment of the stream's path, e.g. "deejay" for .../stream/deejay.</summary>
    [JsonIgnore] public string Slug => UrlResolved.TrimEnd('/').Split('/')[^1];
}

/// <summary>A show of the directory; its chart rank is its place among its country's shows.</summary>
public sealed record Show(long Id, string Cc, string Name, string Author, string Genre, List<ShowEpisode> Episodes);

/// <summary>Duration as the feed writes it ("1:02:03", "45:10", "1800" or "": none, 60 s of audio).</summary>
public sealed record ShowEpisode(string Title, DateTimeOffset Date, string Duration, string Html)
{
    public int Seconds => Duration.Length == 0 ? 60 : Duration.Split(':').Aggregate(0, (total, part) => total * 60 + int.Parse(part));
}
