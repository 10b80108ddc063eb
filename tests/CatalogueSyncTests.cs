using System.IO;
using RaldaRex.Core;
using RaldaRex.Stubs;
using Xunit;

namespace RaldaRex.Tests;

/// <summary>The catalogue, the world's stations and the online search, from the radio-browser stand-in.</summary>
public sealed class CatalogueSyncTests : IDisposable
{
    private static readonly string CacheFile = Path.Combine(Paths.Data, "stations_cache.json");
    /// <summary>
    /// A field initializer runs before the constructor body, so the servers are listening before
    /// SetEnvironment reads their addresses.
    /// </summary>
    private readonly StubServers _stubs = StubServers.Start();

    public CatalogueSyncTests()
    {
        _stubs.SetEnvironment();
        Directory.CreateDirectory(Paths.Data);
        File.Delete(CacheFile);
        File.Delete(Path.Combine(Paths.Data, "custom_stations.json"));
        if (Directory.Exists(Paths.World)) Directory.Delete(Paths.World, true);
    }

    public void Dispose()
    {
        _stubs.Dispose();
        Environment.SetEnvironmentVariable("RALDAREX_RADIO_BROWSER", null);
        Environment.SetEnvironmentVariable("RALDAREX_PODCAST_DIRECTORY", null);
    }

    private static List<string> Names(IEnumerable<Station> list) => list.Select(s => s.Name).ToList();

    [Fact]
    public async Task Sync_MergesTheItalianDirectoryIntoTheBundledList_AndCachesIt()
    {
        var repo = await StationRepositoryTests.Reload();
        var bundled = repo.Stations.Count;

        // 25 Italian rows: two failed their check, "RTL 102.5 HD" and "Radio Company 128k" fold into
        // their twins; of the 21 left, 12 share a bundled station's name.
        Assert.Equal(21, await repo.SyncAsync());

        Assert.Equal(["Radio Amore Catania", "Radio Birikina", "Radio Company HD", "Radio Margherita", "Radio Nebbia",
            "Radio Sportiva", "Radio Toscana Classica", "Radio Vecchia Onda", "Radio Web Italia"],
            Names(repo.Stations.Where(s => !s.Bundled)).Order(StringComparer.Ordinal));
        Assert.Equal(bundled + 9, repo.Stations.Count);
        var rai = repo.Stations.Single(s => s.Name == "Rai Radio 1");
        // A matched bundled station stays bundled, but it takes its logo, codec and click count
        // from the directory.
        Assert.Equal((true, _stubs.Streams + "/logo/rai1.bmp", "MP3", 105_200), (rai.Bundled, rai.LogoUrl, rai.Codec, rai.Popularity));
        var hd = repo.Stations.Single(s => s.Name == "Radio Company HD");
        Assert.Equal((_stubs.Streams + "/stream/companyhd", "AAC", 256, "Pop", "Veneto", "IT"),
            (hd.StreamUrl, hd.Codec, hd.Bitrate, hd.Genre, hd.Region, hd.Country));
        // A reload reads the cache that the sync wrote, and every Id must come back in the same
        // order.
        Assert.Equal(repo.Stations.Select(s => s.Id), (await StationRepositoryTests.Reload()).Stations.Select(s => s.Id));
    }

    [Fact]
    public async Task Search_FindsTheDirectorysStationsByNameAndRegion()
    {
        var repo = await StationRepositoryTests.Reload();
        await repo.SyncAsync();

        Assert.Equal(["Radio Company HD"], Names(repo.Search("company")));
        // "sicilia" is in neither name, so these two stations match on their region.
        Assert.Equal(["Radio Amore Catania", "Radio Margherita"], Names(repo.Search("sicilia")));
    }

    [Fact]
    public async Task GenresAndRegions_GainTheGroupsTheDirectoryFills()
    {
        var repo = await StationRepositoryTests.Reload();
        // Taken before the sync, so Except below leaves only the groups that the directory added.
        var (genres, regions) = (repo.Genres(), repo.Regions());

        await repo.SyncAsync();

        // One station alone makes no group: "Sport", "Classical", and Umbria, whose only station is bundled.
        Assert.Equal(["Italian", "Oldies"], repo.Genres().Except(genres));
        Assert.Equal(["Piemonte", "Sicilia", "Toscana", "Veneto"], repo.Regions().Except(regions));
        Assert.DoesNotContain("Umbria", repo.Regions());
    }

    [Fact]
    public async Task AutoSyncIfNeeded_OnAFirstRun_SyncsEvenWithAutoSyncOff()
    {
        // Settings.Current is shared by every test, so AutoSync is set back to true once the call
        // returns.
        Settings.Current.AutoSync = false;
        Settings.Current.LastSyncMs = 0;
        var repo = new StationRepository();

        await repo.AutoSyncIfNeededAsync();
        Settings.Current.AutoSync = true;

        Assert.True(File.Exists(CacheFile));
        Assert.Contains(repo.Stations, s => s.Name == "Radio Company HD");
        // A LastSyncMs of 0 marks a first run; the sync must stamp the time so that it no longer
        // counts as one.
        Assert.True(Settings.Current.LastSyncMs > 0);
    }

    [Fact]
    public async Task WorldStations_FetchesACountry_ThenAFreshRepositoryReadsItsFile()
    {
        // The code is passed as "fr", yet the file is named FR.json, so codes are matched in upper
        // case.
        var fetched = await new StationRepository().WorldStationsAsync("fr");

        Assert.Equal(["France Ondes Info", "Paris Jazz Club", "Radio Provence Soleil"], Names(fetched));
        Assert.True(File.Exists(Path.Combine(Paths.World, "FR.json")));
        _stubs.Dispose(); // nothing answers now: only the file can give the list
        var repo = new StationRepository();
        var again = await repo.WorldStationsAsync("FR");
        Assert.Equal(fetched.Select(s => (s.Id, s.StreamUrl)), again.Select(s => (s.Id, s.StreamUrl)));
        // After reading the file, the fresh repository also resolves these stations by Id.
        Assert.Equal("Paris Jazz Club", repo.ById(fetched[1].Id)?.Name);
    }

    [Fact]
    public async Task RefreshWorld_ReplacesTheCountrysFileWithTheDirectorysList()
    {
        var file = Path.Combine(Paths.World, "DE.json");
        Json.Write(file, new List<Station> { new() { Id = "old/1", Name = "Old" } });
        var repo = new StationRepository();
        // The seeded file answers without the directory being asked.
        Assert.Equal(["Old"], Names(await repo.WorldStationsAsync("DE")));

        var fresh = await repo.RefreshWorldAsync("de");

        // Hamburg's check failed; "Berlin Welle 128k" folds into "Berlin Welle".
        Assert.Equal(["Berlin Welle", "Isar Rock"], Names(fresh));
        Assert.Equal(fresh.Select(s => s.Id), Json.Read<List<Station>>(file)!.Select(s => s.Id));
        // The refreshed list becomes the one the repository hands out, the same instance rather
        // than a new read.
        Assert.Same(fresh, await repo.WorldStationsAsync("DE"));
    }

    /// <summary>Name matches first, then tag matches; the country narrows both.</summary>
    [Theory]
    [InlineData(null, "Isar Rock|Radio Capital|Virgin Radio")]
    [InlineData("it", "Radio Capital|Virgin Radio")]
    public async Task SearchOnline_FindsByNameThenByTag_AndKnowsTheStationsAfter(string? country, string expected)
    {
        var repo = new StationRepository();

        var found = await repo.SearchOnlineAsync("rock", country);

        Assert.Equal(expected, string.Join("|", Names(found)));
        // Stations found online are registered, so ById returns the very same objects.
        Assert.All(found, s => Assert.Same(s, repo.ById(s.Id)));
    }
}
