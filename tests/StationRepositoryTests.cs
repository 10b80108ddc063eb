using System.IO;
using System.Text.Json;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class StationRepositoryTests
{
    private static readonly string CacheFile = Path.Combine(Paths.Data, "stations_cache.json");
    private static readonly string CustomFile = Path.Combine(Paths.Data, "custom_stations.json");

    public StationRepositoryTests()
    {
        Settings.Current.Favorites = new();
        Settings.Current.Recent = new();
    }

    private static List<JsonElement> Bundled() =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(Paths.Assets, "stations.json"))).RootElement.EnumerateArray().ToList();

    private static string Id(JsonElement e) => e.GetProperty("id").GetString()!;
    private static string Name(JsonElement e) => e.GetProperty("name").GetString()!;
    private static int Int(JsonElement e, string key) => e.TryGetProperty(key, out var v) ? v.GetInt32() : 0;

    private static void Put(string path, Station[]? list)
    {
        Directory.CreateDirectory(Paths.Data);
        if (list is null) File.Delete(path);
        else File.WriteAllText(path, JsonSerializer.Serialize(list, Json.Options));
    }

    private static async Task<StationRepository> Load(Station[]? cache = null, Station[]? custom = null)
    {
        Put(CacheFile, cache);
        Put(CustomFile, custom);
        return await Reload();
    }

    internal static async Task<StationRepository> Reload()
    {
        var repo = new StationRepository();
        await repo.EnsureLoadedAsync();
        return repo;
    }

    [Fact]
    public async Task EnsureLoaded_ShowsTheBundledCatalogue()
    {
        var repo = await Load();

        Assert.Equal(Bundled().Select(Id), repo.Stations.Select(s => s.Id));
        Assert.All(repo.Stations, s => Assert.True(s.Bundled && s.Country == "IT"));
    }

    [Fact]
    public async Task Merge_FillsBundledStationsFromTheDirectory()
    {
        var bare = Bundled().First(e => !e.TryGetProperty("logoUrl", out _) && !e.TryGetProperty("codec", out _) && Int(e, "bitrate") == 0);
        var rated = Bundled().First(e => Int(e, "bitrate") > 0);

        var repo = await Load(cache: [
            new Station { Id = "rb/1", Name = Name(bare).ToUpperInvariant() + " !", LogoUrl = "logo", Codec = "AAC", Bitrate = 64, Popularity = Int(bare, "popularity") + 5000 },
            new Station { Id = "rb/2", Name = Name(rated), Bitrate = 32, Popularity = 1 }]);

        var b = repo.ById(Id(bare))!;
        Assert.Equal(("logo", "AAC", 64, Int(bare, "popularity") + 105_000), (b.LogoUrl, b.Codec, b.Bitrate, b.Popularity));
        var r = repo.ById(Id(rated))!;
        Assert.Equal((Int(rated, "bitrate"), Int(rated, "popularity") + 100_000), (r.Bitrate, r.Popularity));
        Assert.Null(repo.ById("rb/1"));
        Assert.Null(repo.ById("rb/2"));
    }

    [Fact]
    public async Task Merge_PutsCustomFirstThenBundledThenDirectory_WithoutDuplicates()
    {
        var ids = Bundled().Select(Id).ToList();

        var repo = await Load(
            cache: [new Station { Id = "rb/a", Name = "Zqx One" }, new Station { Id = "rb/b", Name = "zqx ONE!" }, new Station { Id = "rb/c", Name = "Zqx Two" }],
            custom: [new Station { Id = "custom/1", Name = "Mine" }, new Station { Id = ids[0], Name = "Shadow" }]);

        Assert.Equal(ids.Prepend("custom/1").Concat(["rb/a", "rb/c"]), repo.Stations.Select(s => s.Id));
    }

    [Fact]
    public async Task Search_RanksExactThenPrefixThenInsideThenGenreThenRegion()
    {
        var repo = await Load(cache: [
            new Station { Id = "none", Name = "Gamma" },
            new Station { Id = "region", Name = "Beta", Region = "Val Zqx" },
            new Station { Id = "genre", Name = "Alpha", Genre = "Zqx Mix" },
            new Station { Id = "inside", Name = "Radio Zqx" },
            new Station { Id = "prefix", Name = "Zqx Live" },
            new Station { Id = "exact", Name = "ZQX" }]);

        Assert.Equal(["exact", "prefix", "inside", "genre", "region"], repo.Search("zqx").Select(s => s.Id));
        Assert.Empty(repo.Search(" !? "));
    }

    [Fact]
    public async Task Search_BreaksTiesBundledFirstThenItalian()
    {
        var first = Bundled()[0];
        var repo = await Load(
            cache: [new Station { Id = "fr", Name = "Zqx A", Country = "FR" }, new Station { Id = "it", Name = "Zqx B", Country = "IT" }],
            custom: [new Station { Id = "custom/twin", Name = Name(first) }]);

        Assert.Equal([Id(first), "custom/twin"], repo.Search(Name(first)).Take(2).Select(s => s.Id));
        Assert.Equal(["it", "fr"], repo.Search("zqx").Select(s => s.Id));
    }

    [Fact]
    public async Task GenreAndRegionCounts_KeepOnlyGroupsOfTwoOrMore()
    {
        var repo = await Load(cache: [
            new Station { Id = "1", Name = "Zqx 1", Genre = "Zgen", Region = "Zreg" },
            new Station { Id = "2", Name = "Zqx 2", Genre = "Zgen", Region = " Zreg " },
            new Station { Id = "3", Name = "Zqx 3", Genre = "Zsolo", Region = "Zlone" }]);

        var genres = repo.GenreCounts();
        var regions = repo.RegionCounts();

        Assert.Equal(2, genres["Zgen"]);
        Assert.False(genres.ContainsKey("Zsolo"));
        Assert.Equal(2, regions["Zreg"]);
        Assert.False(regions.ContainsKey("Zlone"));
        Assert.Equal(["1", "2"], repo.ByRegion("Zreg").Select(s => s.Id));
    }

    [Fact]
    public async Task ToggleFavorite_AddsThenRemoves_AndListsOnlyKnownStations()
    {
        var repo = await Load();
        var id = repo.Stations[0].Id;

        Assert.True(repo.ToggleFavorite(id));
        Assert.True(repo.ToggleFavorite("gone/1"));
        Assert.Equal([id], repo.FavoriteStations().Select(s => s.Id));

        Assert.False(repo.ToggleFavorite(id));
        Assert.False(repo.IsFavorite(id));
    }

    [Theory]
    [InlineData("b", "a,b,c", "b,a,c")]
    [InlineData("n", "1,2,3,4,5,6,7,8,9,10,11,12", "n,1,2,3,4,5,6,7,8,9,10,11")]
    [InlineData("preview/9", "a,b", "a,b")]
    public void RecordPlayed_MovesToTheFrontWithoutRepeats(string id, string before, string after)
    {
        Settings.Current.Recent = before.Split(',').ToList();

        new StationRepository().RecordPlayed(id);

        Assert.Equal(after, string.Join(",", Settings.Current.Recent));
    }

    [Theory]
    [InlineData("  Mine ", " https://s.example/live ", "Mine")]
    [InlineData("", "http://www.radio.it/x", "radio.it")]
    [InlineData(" ", "http:::", "<default>")]
    [InlineData("Mine", "ftp://s.example/live", null)]
    public async Task AddStationByUrl_TakesHttpOnly_AndTheHostForAMissingName(string name, string url, string? expected)
    {
        var repo = await Load();

        var s = await repo.AddStationByUrlAsync(name, url);

        if (expected is null)
        {
            Assert.Null(s);
            Assert.False(File.Exists(CustomFile));
            return;
        }
        Assert.Equal(expected == "<default>" ? Loc.S("custom_radio_default") : expected, s!.Name);
        var again = (await Reload()).Stations[0];
        Assert.Equal((s.Id, s.Name, url.Trim()), (again.Id, again.Name, again.StreamUrl));
    }

    [Fact]
    public async Task AddFoundStation_KeepsOneStationPerStreamUrl()
    {
        var repo = await Load();

        var saved = await repo.AddFoundStationAsync(new Station { Id = "rb/x", Name = "Found", StreamUrl = "http://f.example/1", Popularity = 10, Bundled = true });
        var twice = await repo.AddFoundStationAsync(new Station { Id = "rb/y", Name = "Other", StreamUrl = "HTTP://F.EXAMPLE/1" });
        var custom = await repo.AddFoundStationAsync(new Station { Id = "custom/keep", StreamUrl = "http://f.example/2", Popularity = 700_000 });

        Assert.Same(saved, twice);
        Assert.True(saved.IsCustom && !saved.Bundled && saved.Popularity == 500_000);
        Assert.Equal(("custom/keep", 700_000), (custom.Id, custom.Popularity));
        Assert.Equal([saved.Id, "custom/keep"], (await Reload()).Custom.Select(s => s.Id));
    }

    [Fact]
    public async Task RemoveCustom_DropsTheStationAndItsFavourite()
    {
        var repo = await Load();
        var s = (await repo.AddStationByUrlAsync("Mine", "http://m.example/s"))!;
        repo.ToggleFavorite(s.Id);

        await repo.RemoveCustomAsync(s.Id);

        Assert.Null(repo.ById(s.Id));
        Assert.False(repo.IsFavorite(s.Id));
        Assert.Empty((await Reload()).Custom);
    }

    [Fact]
    public async Task PreviewStation_IsFoundByIdButLeftOutOfSearchAll()
    {
        var repo = await Load();

        var p = repo.PreviewStation(" ", "http://www.zqxprev.example/s");

        Assert.Equal("zqxprev.example", p.Name);
        Assert.Same(p, repo.ById(p.Id));
        Assert.Empty(repo.SearchAll("zqxprev"));
    }
}
