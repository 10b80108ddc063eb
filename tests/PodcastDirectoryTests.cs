using System.Globalization;
using System.IO;
using RaldaRex.Core;
using RaldaRex.Stubs;
using Xunit;

namespace RaldaRex.Tests;

/// <summary>Charts, search, feeds and lookups, from the podcast directory's stand-in.</summary>
public sealed class PodcastDirectoryTests : IDisposable
{
    private readonly StubServers _stubs = StubServers.Start();

    public PodcastDirectoryTests()
    {
        // Followed shows and every podcast cache are removed so that each test reads from the
        // stub.
        _stubs.SetEnvironment();
        Directory.CreateDirectory(Paths.Data);
        File.Delete(Path.Combine(Paths.Data, "followed_podcasts.json"));
        if (Directory.Exists(Paths.Podcasts)) Directory.Delete(Paths.Podcasts, true);
    }

    public void Dispose()
    {
        _stubs.Dispose();
        Environment.SetEnvironmentVariable("RALDAREX_RADIO_BROWSER", null);
        Environment.SetEnvironmentVariable("RALDAREX_PODCAST_DIRECTORY", null);
    }

    [Fact]
    public async Task Top_ListsTheCountrysChartWithLargeArtwork_AndCachesIt()
    {
        var top = await new PodcastLibrary().TopAsync("it");

        Assert.Equal(["Caffè Nero Notizie", "Storie di Montagna", "Bit e Byte"], top.Select(p => p.Name));
        var p = top[0];
        // The chart gives 100x100bb.bmp artwork; the library asks for 600x600bb.bmp instead.
        Assert.Equal(("1530011", "Redazione Aurora", "News", "IT", $"{_stubs.PodcastDirectory}/art/1530011/600x600bb.bmp"),
            (p.Id, p.Author, p.Genre, p.Country, p.ArtworkUrl));
        // The chart is cached under the country in upper case: "it" gives top_IT.json.
        Assert.True(File.Exists(Path.Combine(Paths.Podcasts, "top_IT.json")));
    }

    /// <summary>Without a country the Italian store is searched.</summary>
    [Theory]
    [InlineData(null, "Bit e Byte", "IT")]
    [InlineData("us", "Code & Coffee", "US")]
    public async Task Search_FindsTheStoresShowsWithTheirFeeds(string? country, string name, string cc)
    {
        var found = await new PodcastLibrary().SearchAsync("technology", country);

        var p = Assert.Single(found);
        Assert.Equal((name, cc, $"{_stubs.PodcastDirectory}/feeds/{p.Id}.xml"), (p.Name, p.Country, p.FeedUrl));
    }

    /// <summary>
    /// A chart entry has no feed, so it is looked up first. Rows: a feed out of order with mm:ss
    /// durations; hh:mm:ss and plain seconds with local offsets; a missing duration.
    /// </summary>
    [Theory]
    [InlineData("1530012", "Sentieri di maggio|Le guide di una volta|Il rifugio sotto la neve",
        "2025-05-11T09:00:00Z|2025-05-04T09:00:00Z|2025-04-20T09:00:00Z", "2490|2285|2710",
        "Solo testo & un corsivo.|Tre generazioni.\nCon l'archivio.|Una notte tra vento e silenzio.")]
    [InlineData("1530011", "Martedì: il punto del mattino|Lunedì: il punto del mattino|Speciale elezioni",
        "2025-05-13T06:30:00+02:00|2025-05-12T06:30:00+02:00|2025-05-09T20:00:00+02:00", "3723|3520|5400",
        "Notizie & rassegna stampa.\nIn studio:\nGiulia Neri\nPaolo Sarti|Apertura sui mercati & sul meteo.|Commenti \"a caldo\".\nSeconda parte\ndopo le 22.")]
    [InlineData("1530013", "Il cloud spiegato bene|Password & sicurezza",
        "2025-05-10T18:00:00+02:00|2025-05-03T18:00:00+02:00", "1932|0", "Cos'è il cloud.|2FA & passkey.")]
    public async Task Episodes_ReadTheFeed_NewestFirst_WithDatesDurationsAndPlainText(
        string id, string titles, string dates, string seconds, string texts)
    {
        var lib = new PodcastLibrary();
        // "IT" here and "it" above name the same chart.
        var show = (await lib.TopAsync("IT")).Single(p => p.Id == id);

        var eps = await lib.EpisodesAsync(show);

        // Episodes come newest first even when the feed lists them out of order.
        Assert.Equal(titles.Split('|'), eps.Select(e => e.Title));
        Assert.Equal(dates.Split('|').Select(d => DateTimeOffset.Parse(d, CultureInfo.InvariantCulture).ToUnixTimeMilliseconds()),
            eps.Select(e => e.PublishedAt));
        // Durations are read as mm:ss, hh:mm:ss or plain seconds, so "1:02:03" gives 3723. A
        // missing duration gives 0.
        Assert.Equal(seconds.Split('|').Select(s => long.Parse(s) * 1000), eps.Select(e => e.DurationMs));
        // Descriptions escaped as text and those in CDATA both come out as the same plain text.
        Assert.Equal(texts.Split('|'), eps.Select(e => e.Description));
        Assert.All(eps, e => Assert.StartsWith(_stubs.Streams + "/episode/", e.AudioUrl));
    }

    [Fact]
    public async Task ResolveEpisode_WithNothingCached_LooksUpItsShowAndReadsTheFeed()
    {
        var first = new PodcastLibrary();
        var show = (await first.SearchAsync("montagna")).Single();
        var saved = (await first.EpisodesAsync(show))[1];
        // With the episode cache gone, only a lookup of the show and a new read of its feed can
        // find the episode.
        File.Delete(Path.Combine(Paths.Podcasts, $"eps_{show.Id}.json"));

        // A new repository holds nothing in memory, so the episode id alone must be enough.
        var e = await new StationRepository().Podcasts.ResolveEpisodeAsync(saved.Id);

        Assert.Equal((saved.Title, saved.AudioUrl, saved.PublishedAt), (e?.Title, e?.AudioUrl, e?.PublishedAt));
    }
}
