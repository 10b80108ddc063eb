/*
 * Matches the request path against each route and answers from the shared data: the chart and
 * search filter shows by country code and cap the count at a numeric limit or 50; search also
 * needs a non-empty term found in name, author or genre; lookup matches the id exactly; feeds and
 * artwork URLs point back at this same base address.
 */
using System.Globalization;
using System.Text.Json;
using System.Xml.Linq;

namespace RaldaRex.Stubs;

// Stands in for Apple's podcast directory as PodcastDirectory.cs calls it (the top chart
// /api/v2/{cc}/podcasts/top/{limit}/podcasts.json, /search and /lookup, on one address for both
// hosts) and for each show's own host: its RSS feed /feeds/{id}.xml and its artwork, all made from
// data/podcasts.json. Episode audio is on the streams stand-in.
public static class PodcastDirectoryStub
{
    private static readonly XNamespace Itunes = "http://www.itunes.com/dtds/podcast-1.0.dtd";

    public static Task HandleAsync(Exchange ex, StubData data)
    {
        var parts = ex.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        var q = ex.Query;
        switch (parts)
        {
            case ["api", "v2", var cc, "podcasts", "top", var limit, "podcasts.json"]:
                var chart = data.Shows.Where(s => s.Cc.Equals(cc, StringComparison.OrdinalIgnoreCase))
                    .Take(int.TryParse(limit, out var n) ? n : 50)
                    .Select(s => new
                    {
                        id = s.Id.ToString(), name = s.Name, artistName = s.Author, artworkUrl100 = Art(ex, s, 100), genres = new[] { new { name = s.Genre } },
                    });
                return Json(ex, new { feed = new { title = "Top Shows", country = cc, results = chart } });
            case ["search"]:
                string term = q["term"] ?? "", country = q["country"] ?? "US";
                var found = data.Shows.Where(s => s.Cc.Equals(country, StringComparison.OrdinalIgnoreCase)
                        && term.Length > 0 && new[] { s.Name, s.Author, s.Genre }.Any(f => f.Contains(term, StringComparison.OrdinalIgnoreCase)))
                    .Take(int.TryParse(q["limit"], out var max) ? max : 50);
                return Results(ex, found);
            case ["lookup"]:
                return Results(ex, data.Shows.Where(s => s.Id.ToString() == q["id"]));
            case ["feeds", var file] when file.EndsWith(".xml"):
                var show = data.Shows.FirstOrDefault(s => $"{s.Id}.xml" == file);
                return show == null ? ex.NotFoundAsync()
                    : ex.SendAsync(200, "application/rss+xml", Feed(ex, show, data.Streams));
            // Artwork comes back as a one-colour BMP picked by the show id, sized from the number
            // before the "x", where Apple's artwork URLs give JPEG images.
            case ["art", var id, var size] when size.EndsWith("bb.bmp"):
                return ex.SendAsync(200, "image/bmp", Audio.Bmp(id, int.TryParse(size.Split('x')[0], out var px) ? px : 100));
            default:
                return ex.NotFoundAsync();
        }
    }

    private static string Art(Exchange ex, Show s, int size) => $"{ex.Base}/art/{s.Id}/{size}x{size}bb.bmp";

    private static Task Json(Exchange ex, object body) =>
        ex.SendAsync(200, "application/json", JsonSerializer.Serialize(body));

    private static Task Results(Exchange ex, IEnumerable<Show> shows)
    {
        var results = shows.Select(s => new
        {
            kind = "podcast", collectionId = s.Id, artistName = s.Author, collectionName = s.Name,
            feedUrl = $"{ex.Base}/feeds/{s.Id}.xml", artworkUrl600 = Art(ex, s, 600), primaryGenreName = s.Genre,
        }).ToList();
        return Json(ex, new { resultCount = results.Count, results });
    }

    /// <summary>
    /// RSS 2.0 with the itunes namespace, items in the data's order (not sorted). Descriptions are
    /// HTML, escaped as text or in CDATA by turns, as feeds do; dates are RFC 822.
    /// </summary>
    private static string Feed(Exchange ex, Show s, string media)
    {
        var channel = new XElement("channel",
            new XElement("title", s.Name),
            new XElement("link", $"{ex.Base}/feeds/{s.Id}.xml"),
            new XElement("description", $"{s.Name} di {s.Author}"),
            new XElement(Itunes + "author", s.Author),
            new XElement(Itunes + "image", new XAttribute("href", Art(ex, s, 600))));
        foreach (var (e, i) in s.Episodes.Select((e, i) => (e, i + 1)))
        {
            channel.Add(new XElement("item",
                new XElement("title", e.Title),
                new XElement("description", i % 2 == 0 ? new XCData(e.Html) : e.Html),
                new XElement("pubDate", Rfc822(e.Date)),
                new XElement("guid", new XAttribute("isPermaLink", "false"), $"{s.Id}-{i}"),
                new XElement("enclosure",
                    new XAttribute("url", $"{media}/episode/{e.Seconds}/{s.Id}-{i}.wav"),
                    new XAttribute("length", 44 + (long)e.Seconds * Audio.BytesPerSecond),
                    new XAttribute("type", "audio/wav")),
                e.Duration.Length > 0 ? new XElement(Itunes + "duration", e.Duration) : null));
        }
        var rss = new XElement("rss", new XAttribute("version", "2.0"),
            new XAttribute(XNamespace.Xmlns + "itunes", Itunes.NamespaceName), channel);
        return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n" + rss;
    }

    /// <summary>"Mon, 12 May 2025 06:30:00 +0200", or "... GMT" when the offset is zero.</summary>
    private static string Rfc822(DateTimeOffset d) =>
        d.ToString("ddd, dd MMM yyyy HH:mm:ss ", CultureInfo.InvariantCulture)
        + (d.Offset == TimeSpan.Zero ? "GMT" : d.ToString("zzz", CultureInfo.InvariantCulture).Replace(":", ""));
}
