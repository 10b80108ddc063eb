/*
 * Queries the Radio Browser station search API and turns its JSON into Station lists. The public
 * methods only build query strings. FetchAsync tries each mirror in turn and deserializes
 * leniently. ToStations then drops unusable entries, collapses near-duplicate names to one best
 * entry, maps each to a Station and sorts by click count. SearchStationsAsync searches by name and
 * adds a tag search only when the name search finds too few results.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace RaldaRex.Core;

/// <summary>Free public catalog: community-driven, no account, queried through several mirrors.</summary>
public static class RadioBrowser
{
    /// <summary>
    /// This is the upper bound for any single request. StationsByCountryAsync caps its doubled
    /// request size here.
    /// </summary>
    private const int Limit = 5000;
    public const int CountryPageSize = 100;
    private static readonly string[] Mirrors =
    {
        "https://de1.api.radio-browser.info",
        "https://de2.api.radio-browser.info",
        "https://at1.api.radio-browser.info",
        "https://all.api.radio-browser.info",
    };

    /// <summary>
    /// One shared client serves every request. The 45-second timeout applies to each mirror
    /// attempt, so a request that falls through all four mirrors can take up to about three minutes
    /// before failing.
    /// </summary>
    public static readonly HttpClient Http = new(
        new HttpClientHandler { AutomaticDecompression = System.Net.DecompressionMethods.All })
    { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// Accepts numbers sent as strings and property names in any letter case.
    /// </summary>
    private static readonly JsonSerializerOptions Lenient = new()
    {
        PropertyNameCaseInsensitive = true,
        NumberHandling = JsonNumberHandling.AllowReadingFromString,
        AllowTrailingCommas = true,
    };

    /// <summary>
    /// Runs on first use of the class, so the User-Agent is set before any request goes out.
    /// </summary>
    static RadioBrowser() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("RaldaRex-PC/1.0 (Windows)");

    public static Task<List<Station>> FetchItalianStationsAsync() =>
        FetchAsync($"countrycode=IT&hidebroken=true&order=clickcount&reverse=true&limit={Limit}");

    /// <summary>
    /// Asks for twice the wanted count, capped at Limit, because deduplication can shrink the list.
    /// It then keeps the first limit entries by popularity. For example, limit 100 requests 200,
    /// and limit 3000 requests 5000.
    /// </summary>
    public static async Task<List<Station>> StationsByCountryAsync(string countryCode, int limit = CountryPageSize)
        => (await FetchAsync($"countrycode={countryCode.ToUpperInvariant()}&hidebroken=true&order=clickcount&reverse=true&limit={Math.Min(limit * 2, Limit)}")).Take(limit).ToList();

    public static async Task<List<Station>> SearchStationsAsync(string query, string? countryCode = null, int limit = 60)
    {
        var q = query.Trim();
        // An empty or whitespace-only query returns an empty list without any network call.
        if (q.Length == 0) return new List<Station>();
        var encoded = Uri.EscapeDataString(q);
        var countryFilter = string.IsNullOrWhiteSpace(countryCode) ? "" : "&countrycode=" + countryCode!.ToUpperInvariant();
        var common = $"hidebroken=true&order=clickcount&reverse=true{countryFilter}";

        List<Station> byName;
        try { byName = await FetchAsync($"name={encoded}&{common}&limit={limit * 2}"); }
        catch { byName = new List<Station>(); }
        // Eight or more name matches count as enough, so no tag search is run. A failure in either
        // search becomes an empty list, so network errors don't escape this method.
        if (byName.Count >= 8) return byName.Take(limit).ToList();
        List<Station> byTag;
        try { byTag = await FetchAsync($"tag={encoded}&{common}&limit={limit * 2}"); }
        catch { byTag = new List<Station>(); }
        var seen = new HashSet<string>();
        // Name matches come first. seen.Add returns false for an Id already listed, so a station
        // found by both searches appears once, in its name-search position.
        return byName.Concat(byTag).Where(s => seen.Add(s.Id)).Take(limit).ToList();
    }

    private static async Task<List<Station>> FetchAsync(string queryParams)
    {
        Exception? last = null;
        // Mirrors are tried in array order and the first successful response wins; only when every
        // mirror fails is the last error rethrown. RALDAREX_RADIO_BROWSER, one base address (a
        // stand-in), replaces the mirrors; it is read on every call.
        var local = Environment.GetEnvironmentVariable("RALDAREX_RADIO_BROWSER");
        // A configured address is trimmed of whitespace and trailing slashes, so the appended path
        // doesn't produce a double slash.
        foreach (var mirror in string.IsNullOrWhiteSpace(local) ? Mirrors : new[] { local.Trim().TrimEnd('/') })
        {
            try
            {
                var url = mirror + "/json/stations/search?" + queryParams;
                using var resp = await Http.GetAsync(url);
                // A non-success status becomes an exception, so the catch records it and the loop
                // moves on to the next mirror.
                if (!resp.IsSuccessStatusCode) throw new HttpRequestException($"HTTP {(int)resp.StatusCode}");
                var json = await resp.Content.ReadAsStringAsync();
                // A JSON null body gives an empty list. Malformed JSON throws and also falls
                // through to the next mirror.
                var dtos = JsonSerializer.Deserialize<List<Dto>>(json, Lenient) ?? new List<Dto>();
                return ToStations(dtos);
            }
            catch (Exception ex) { last = ex; }
        }
        throw last ?? new InvalidOperationException("no mirror available");
    }

    /// <summary>
    /// Within each group of entries sharing a key, the winner is ordered by last check result, then
    /// most clicks, then an https stream over http.
    /// </summary>
    private static List<Station> ToStations(List<Dto> dtos) =>
        dtos.Where(d => d.Usable)
            .GroupBy(DedupKey)
            .Select(g => g.OrderByDescending(d => d.LastCheckOk).ThenByDescending(d => d.ClickCount)
                          .ThenByDescending(d => d.Stream.StartsWith("https", StringComparison.OrdinalIgnoreCase) ? 1 : 0).First())
            .Select(ToStation)
            .OrderByDescending(s => s.Popularity)
            .ToList();

    /// <summary>
    /// Removes quality markers as whole words, so variants of one station share a key. For example,
    /// "radio one 128k" and "radio one hd" both become "radio one".
    /// </summary>
    private static readonly Regex Quality = new(@"\b(\d{2,3}\s?k(bps)?|hd|hq|uhd|aac\+?|mp3|flac|stereo)\b", RegexOptions.Compiled);

    private static string DedupKey(Dto d)
    {
        var key = Countries.Normalize(d.Name);
        key = Quality.Replace(key, " ");
        // Each run of other characters collapses to one space. A name left empty falls back to the
        // stream URL, so such an entry is grouped only with entries using the same stream.
        key = Regex.Replace(key, @"[^a-z0-9]+", " ").Trim();
        return string.IsNullOrEmpty(key) ? d.Stream : key;
    }

    private static Station ToStation(Dto d)
    {
        // The genre is the first non-empty comma-separated tag with its first letter capitalized.
        // For example, " jazz,blues" gives "Jazz", and no tags gives "Varie".
        var genre = d.Tags.Split(',').Select(t => t.Trim()).FirstOrDefault(t => t.Length > 0);
        if (genre != null && genre.Length > 0) genre = char.ToUpperInvariant(genre[0]) + genre[1..];
        var state = d.State.Trim();
        // Only a two-letter code is kept as Country; anything else becomes null.
        var country = d.CountryCode.Trim().ToUpperInvariant();
        return new Station
        {
            Id = "rb/" + d.StationUuid,
            Name = d.Name.Trim(),
            StreamUrl = d.Stream,
            Genre = genre ?? "Varie",
            Group = state.Length > 0 ? state : "Altre",
            Region = state.Length > 0 ? state : null,
            LogoUrl = d.Favicon.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? d.Favicon : null,
            Homepage = d.Homepage.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? d.Homepage : null,
            Bitrate = d.Bitrate,
            Popularity = d.ClickCount,
            Country = country.Length == 2 ? country : null,
            Codec = string.IsNullOrWhiteSpace(d.Codec) || d.Codec.Trim().Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase) ? null : d.Codec.Trim(),
        };
    }

    private sealed class Dto
    {
        [JsonPropertyName("stationuuid")] public string StationUuid { get; set; } = "";
        [JsonPropertyName("name")] public string Name { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("url_resolved")] public string UrlResolved { get; set; } = "";
        [JsonPropertyName("favicon")] public string Favicon { get; set; } = "";
        [JsonPropertyName("homepage")] public string Homepage { get; set; } = "";
        [JsonPropertyName("tags")] public string Tags { get; set; } = "";
        [JsonPropertyName("state")] public string State { get; set; } = "";
        [JsonPropertyName("codec")] public string Codec { get; set; } = "";
        [JsonPropertyName("countrycode")] public string CountryCode { get; set; } = "";
        [JsonPropertyName("bitrate")] public int Bitrate { get; set; }
        [JsonPropertyName("clickcount")] public int ClickCount { get; set; }
        [JsonPropertyName("lastcheckok")] public int LastCheckOk { get; set; }

        /// <summary>
        /// Uses the resolved URL when present, otherwise the listed URL.
        /// </summary>
        public string Stream => !string.IsNullOrWhiteSpace(UrlResolved) ? UrlResolved : Url;
        /// <summary>
        /// Entries with no stream or name, or whose last check did not pass, are dropped before
        /// grouping.
        /// </summary>
        public bool Usable => !string.IsNullOrWhiteSpace(Stream) && !string.IsNullOrWhiteSpace(Name) && LastCheckOk == 1;
    }
}
