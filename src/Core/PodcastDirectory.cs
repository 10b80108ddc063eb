/*
 * Reads Apple's podcast chart and its iTunes search and lookup endpoints into Podcast objects, and
 * downloads a show's RSS feed to build Episode objects. All requests share one HttpClient through
 * GetAsync, which turns any failure into null, so the public methods return an empty list or null
 * instead of throwing. Search and lookup results both go through ParseSearch, the only place a
 * FeedUrl is set. Chart entries carry no feed, so EpisodesAsync yields nothing for them until a
 * FeedUrl is supplied. ParseFeed relies on ParseDate, ParseDuration and StripHtml to normalise
 * each item's fields.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace RaldaRex.Core;

/// <summary>
/// Podcast directory + feed parsing. Two open, keyless services, no proxy:
/// Apple Podcasts (directory/search/lookup) and the raw RSS feed (episodes).
/// </summary>
public static class PodcastDirectory
{
    /// <summary>
    /// One client is shared by every request. Redirects are followed and compressed bodies are
    /// decoded, and a 30 second timeout surfaces as an exception that GetAsync turns into null.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true, AutomaticDecompression = System.Net.DecompressionMethods.All })
    {
        Timeout = TimeSpan.FromSeconds(30),
    };

    /// <summary>
    /// These namespaces select the itunes-prefixed image, summary and duration elements and the
    /// media:content element. Names used without them match only unprefixed RSS elements.
    /// </summary>
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";
    private static readonly XNamespace Media = "http://search.yahoo.com/mrss/";

    /// <summary>
    /// ParseDate tries these exact formats only after the general invariant-culture parse has
    /// failed. They cover RFC 822 style dates with and without a weekday, ISO 8601 with an offset,
    /// and a bare date.
    /// </summary>
    private static readonly string[] DateFormats =
    {
        "ddd, d MMM yyyy HH:mm:ss zzz", "ddd, d MMM yyyy HH:mm:ss Z", "d MMM yyyy HH:mm:ss zzz",
        "yyyy-MM-dd'T'HH:mm:sszzz", "yyyy-MM-dd",
    };

    /// <summary>
    /// The static constructor runs before any member is used, so the User-Agent header is set once,
    /// before the first request.
    /// </summary>
    static PodcastDirectory() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("RaldaRex-PC/1.0 (Windows)");

    // --- Apple Podcasts ---------------------------------------------------

    public static async Task<List<Podcast>> TopPodcastsAsync(string countryCode, int limit = 50)
    {
        // The chart path takes the country in lowercase, while the Country stored on each result
        // is uppercase.
        string cc = countryCode.ToLowerInvariant();
        string? body = await GetAsync($"{Host("https://rss.marketingtools.apple.com")}/api/v2/{cc}/podcasts/top/{limit}/podcasts.json");
        if (body == null) return new List<Podcast>();

        try
        {
            using var doc = JsonDocument.Parse(body);
            var results = new List<Podcast>();
            // A body without feed.results gives an empty list, not null.
            if (!doc.RootElement.TryGetProperty("feed", out var feed) ||
                !feed.TryGetProperty("results", out var entries)) return results;

            foreach (var e in entries.EnumerateArray())
            {
                string? id = Str(e, "id");
                string? name = Str(e, "name");
                if (id == null || name == null) continue;

                string genre = "";
                if (e.TryGetProperty("genres", out var genres) && genres.ValueKind == JsonValueKind.Array)
                {
                    // Only the first genre is used. On an empty array FirstOrDefault returns a
                    // default JsonElement whose ValueKind is Undefined, so genre stays empty.
                    var first = genres.EnumerateArray().FirstOrDefault();
                    if (first.ValueKind == JsonValueKind.Object) genre = Str(first, "name") ?? "";
                }

                results.Add(new Podcast
                {
                    Id = id,
                    Name = name,
                    Author = Str(e, "artistName") ?? "",
                    ArtworkUrl = BigArtwork(Str(e, "artworkUrl100")),
                    Genre = genre,
                    Country = countryCode.ToUpperInvariant(),
                });
            }
            return results;
        }
        catch { return new List<Podcast>(); }
    }

    public static async Task<List<Podcast>> SearchAsync(string query, string? countryCode = null, int limit = 40)
    {
        string q = query.Trim();
        if (q.Length == 0) return new List<Podcast>();
        // Without a country the request defaults to IT. The code is uppercased so that it matches
        // the Country stored by ParseSearch.
        string cc = string.IsNullOrWhiteSpace(countryCode) ? "IT" : countryCode.ToUpperInvariant();
        // The term is percent-escaped, so "true crime" is sent as "true%20crime".
        string? body = await GetAsync($"{Host("https://itunes.apple.com")}/search?media=podcast&entity=podcast&limit={limit}&country={cc}&term={Uri.EscapeDataString(q)}");
        return body == null ? new List<Podcast>() : ParseSearch(body, cc);
    }

    public static async Task<Podcast?> LookupAsync(string id, string? countryCode = null)
    {
        string cc = string.IsNullOrWhiteSpace(countryCode) ? "IT" : countryCode.ToUpperInvariant();
        string? body = await GetAsync($"{Host("https://itunes.apple.com")}/lookup?id={id}&entity=podcast&country={cc}");
        // Only the result whose Id equals the requested id is kept, so a response listing other
        // entries gives null.
        return body == null ? null : ParseSearch(body, cc).FirstOrDefault(p => p.Id == id);
    }

    /// <summary>
    /// RALDAREX_PODCAST_DIRECTORY, one base address (a stand-in), replaces both Apple hosts; it is
    /// read on every call.
    /// </summary>
    private static string Host(string real) =>
        Environment.GetEnvironmentVariable("RALDAREX_PODCAST_DIRECTORY") is { } v && !string.IsNullOrWhiteSpace(v) ? v.Trim().TrimEnd('/') : real;

    // --- Episodes ---------------------------------------------------------

    public static async Task<List<Episode>> EpisodesAsync(Podcast podcast, int limit = 100)
    {
        // A show without a feed URL yields no episodes and makes no request.
        if (podcast.FeedUrl == null) return new List<Episode>();
        string? xml = await GetAsync(podcast.FeedUrl);
        if (xml == null) return new List<Episode>();
        // Malformed XML and other parse errors are logged with the show name and give an empty
        // list.
        try { return ParseFeed(xml, podcast, limit); }
        catch (Exception e)
        {
            Diagnostics.Log("PODCAST", $"feed of {podcast.Name}: {e.Message}");
            return new List<Episode>();
        }
    }

    private static async Task<string?> GetAsync(string url)
    {
        try
        {
            // Non-success statuses such as 404 or 500 give null, just like network errors and
            // timeouts.
            using var resp = await Http.GetAsync(url);
            if (!resp.IsSuccessStatusCode) return null;
            return await resp.Content.ReadAsStringAsync();
        }
        catch { return null; }
    }

    /// <summary>
    /// Numbers come back as their raw JSON text, so a numeric id 123 becomes "123". Missing keys,
    /// other value kinds, blank strings and the literal text "null" all give null.
    /// </summary>
    private static string? Str(JsonElement o, string key)
    {
        if (!o.TryGetProperty(key, out var el)) return null;
        string? v = el.ValueKind switch
        {
            JsonValueKind.String => el.GetString(),
            JsonValueKind.Number => el.GetRawText(),
            _ => null,
        };
        return string.IsNullOrWhiteSpace(v) || v == "null" ? null : v;
    }

    /// <summary>
    /// The size token is swapped for the larger variant. URLs without the token are returned
    /// unchanged, and null stays null.
    /// </summary>
    private static string? BigArtwork(string? url) => url?.Replace("100x100bb", "600x600bb");

    /// <summary>
    /// Search and lookup both use this parser. Collection fields are preferred over track fields.
    /// If parsing throws, the entries collected so far are still returned.
    /// </summary>
    private static List<Podcast> ParseSearch(string body, string country)
    {
        var results = new List<Podcast>();
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("results", out var entries)) return results;
            foreach (var e in entries.EnumerateArray())
            {
                string? id = Str(e, "collectionId") ?? Str(e, "trackId");
                string? name = Str(e, "collectionName") ?? Str(e, "trackName");
                if (id == null || name == null) continue;
                // Only a value that starts with "http" (which also covers https), in any case,
                // becomes FeedUrl. Anything else leaves FeedUrl null.
                string? feed = Str(e, "feedUrl");
                results.Add(new Podcast
                {
                    Id = id,
                    Name = name,
                    Author = Str(e, "artistName") ?? "",
                    ArtworkUrl = Str(e, "artworkUrl600") ?? BigArtwork(Str(e, "artworkUrl100")),
                    FeedUrl = feed != null && feed.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? feed : null,
                    Genre = Str(e, "primaryGenreName") ?? "",
                    Country = country,
                });
            }
        }
        catch { }
        return results;
    }

    private static List<Episode> ParseFeed(string xml, Podcast podcast, int limit)
    {
        // Ignoring the DTD keeps a DOCTYPE from throwing. Turning off character checking lets
        // feeds with invalid XML characters still load.
        var settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, CheckCharacters = false };
        using var reader = XmlReader.Create(new StringReader(xml), settings);
        // Only an RSS root with a channel child is read. Other document shapes give an empty list.
        var channel = XDocument.Load(reader).Root?.Element("channel");
        if (channel == null) return new List<Episode>();

        // Channel artwork comes from the itunes image href, or else from the plain RSS image/url.
        // It is the fallback for items without their own image.
        string? channelArt = (string?)channel.Element(Itunes + "image")?.Attribute("href")
                             ?? (string?)channel.Element("image")?.Element("url");

        var result = new List<Episode>();
        foreach (var item in channel.Elements("item"))
        {
            string? title = item.Element("title")?.Value.Trim();
            // Untitled items are skipped and do not count toward the limit.
            if (string.IsNullOrEmpty(title)) continue;

            string? audioUrl = null, mime = null;
            // The first enclosure with a url is taken, and a later one replaces it only if its
            // type starts with "audio" (case-sensitive). So [video/mp4 clip, audio/mpeg file]
            // picks the audio file.
            foreach (var enc in item.Elements("enclosure"))
            {
                string? url = (string?)enc.Attribute("url");
                string type = ((string?)enc.Attribute("type") ?? "").Trim();
                if (url == null) continue;
                if (audioUrl == null || type.StartsWith("audio"))
                {
                    audioUrl = url;
                    mime = type.Length == 0 ? null : type;
                }
            }
            if (audioUrl == null)
            {
                // media:content is consulted only when no enclosure had a url. The first entry
                // with an audio type or a .mp3 ending wins.
                foreach (var mc in item.Elements(Media + "content"))
                {
                    string? url = (string?)mc.Attribute("url");
                    string type = ((string?)mc.Attribute("type") ?? "").Trim();
                    if (url == null) continue;
                    if (type.StartsWith("audio") || url.EndsWith(".mp3", StringComparison.OrdinalIgnoreCase))
                    {
                        audioUrl = url;
                        mime = type.Length == 0 ? null : type;
                        break;
                    }
                }
            }

            string? audio = audioUrl?.Trim();
            // If the chosen URL is not http(s), the whole item is dropped.
            if (audio == null || !audio.StartsWith("http", StringComparison.OrdinalIgnoreCase)) continue;

            string? guid = item.Element("guid")?.Value.Trim();
            // The hash of the guid, or of the audio URL when there is no guid, is joined to the
            // show id as "showId/hash". ResolveEpisodeAsync in the library splits on that slash to
            // find the show.
            string id = StableHash.Of(string.IsNullOrEmpty(guid) ? audio : guid!);
            // itunes:summary is preferred over description. HTML is stripped, and the result is
            // then cut to 1200 characters.
            string desc = item.Element(Itunes + "summary")?.Value ?? item.Element("description")?.Value ?? "";
            string dur = item.Element(Itunes + "duration")?.Value ?? "";
            string? art = (string?)item.Element(Itunes + "image")?.Attribute("href");
            string clean = StripHtml(desc);

            result.Add(new Episode
            {
                Id = podcast.Id + "/" + id,
                PodcastId = podcast.Id,
                PodcastName = podcast.Name,
                Title = title!,
                AudioUrl = audio,
                MimeType = mime,
                DurationMs = ParseDuration(dur),
                PublishedAt = ParseDate(item.Element("pubDate")?.Value),
                Description = clean.Length > 1200 ? clean.Substring(0, 1200) : clean,
                ArtworkUrl = art ?? channelArt ?? podcast.ArtworkUrl,
            });
            // The limit counts kept episodes only. Once it is reached, the remaining items are not
            // read.
            if (result.Count >= limit) break;
        }

        // Episodes are sorted newest first only when every one has a date. If any PublishedAt is
        // 0, feed order is kept.
        if (result.Count > 0 && result.All(e => e.PublishedAt > 0))
            result = result.OrderByDescending(e => e.PublishedAt).ToList();
        return result;
    }

    /// <summary>
    /// Returns Unix milliseconds, or 0 for missing or unparseable text, which callers treat as
    /// undated.
    /// </summary>
    private static long ParseDate(string? raw)
    {
        string? trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return 0;
        if (DateTimeOffset.TryParse(trimmed, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out var dt))
            return dt.ToUnixTimeMilliseconds();
        // A trailing GMT, UTC or UT zone word after whitespace becomes "+0000", so the exact
        // formats with an offset can match it.
        string t = Regex.Replace(trimmed!, @"\s(GMT|UTC|UT)$", " +0000");
        if (DateTimeOffset.TryParseExact(t, DateFormats, System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AllowWhiteSpaces, out dt))
            return dt.ToUnixTimeMilliseconds();
        return 0;
    }

    /// <summary>
    /// Returns milliseconds. "1:02:03" gives 3723 s = 3,723,000 ms, "45:10" gives 2710 s, and
    /// "3600" gives 3600 s. Any fraction after a dot is dropped per field, so "90.5" gives 90 s. A
    /// non-numeric field or more than three fields gives 0.
    /// </summary>
    private static long ParseDuration(string? raw)
    {
        string? trimmed = raw?.Trim();
        if (string.IsNullOrEmpty(trimmed)) return 0;
        var parts = trimmed!.Split(':');
        var nums = new List<long>();
        foreach (string p in parts)
        {
            if (!long.TryParse(p.Trim().Split('.')[0], out long v)) return 0;
            nums.Add(v);
        }
        long seconds = nums.Count switch
        {
            1 => nums[0],
            2 => nums[0] * 60 + nums[1],
            3 => nums[0] * 3600 + nums[1] * 60 + nums[2],
            _ => 0,
        };
        return seconds * 1000;
    }

    private static string StripHtml(string s)
    {
        // Line breaks and paragraph ends become newlines before the tag removal on the next step,
        // so they survive as text.
        string stripped = Regex.Replace(s, @"<br\s*/?>", "\n", RegexOptions.IgnoreCase);
        stripped = Regex.Replace(stripped, @"</p>", "\n", RegexOptions.IgnoreCase);
        stripped = Regex.Replace(stripped, @"<[^>]+>", "");
        // Entities are decoded after the tags are removed, so an escaped "&lt;b&gt;" remains as
        // literal text "<b>".
        stripped = System.Net.WebUtility.HtmlDecode(stripped);
        // Runs of three or more newlines collapse to one blank line.
        stripped = Regex.Replace(stripped, "\n{3,}", "\n\n");
        return stripped.Trim();
    }
}
