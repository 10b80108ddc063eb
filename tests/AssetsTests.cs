/*
 * Loads the countries list, the station catalogue and the two language files from the real assets
 * folder, as the app does at start. It checks that each of them is present and usable.
 */
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

/// <summary>The shipped assets, read as App reads them at start.</summary>
public sealed class AssetsTests
{
    [Fact]
    public async Task TheBundledCatalogueAndTheCountries_Load()
    {
        Countries.Load();
        var repo = new StationRepository();
        await repo.EnsureLoadedAsync();

        Assert.Equal("Italy", Countries.ByCode("it")!.Name);
        // Every continent must have at least one country.
        Assert.All(Enum.GetValues<Continent>(), c => Assert.NotEmpty(Countries.Of(c)));
        var bundled = repo.Stations.Where(s => s.Bundled).ToList();
        Assert.True(bundled.Count >= 10);
        // Each bundled station needs an http or https stream to be playable.
        Assert.All(bundled, s => Assert.StartsWith("http", s.StreamUrl));
        Assert.NotEmpty(repo.Genres());
        Assert.NotEmpty(repo.Regions());
    }

    /// <summary>A key of each file, in the base and in English, with its placeholder filled.</summary>
    [Theory]
    [InlineData("it")]
    [InlineData("en-US")]
    public void EachLanguageFile_GivesItsTexts(string tag)
    {
        Loc.Load(Paths.Assets, tag);
        var texts = new[] { Loc.P("stations_count", 7), Loc.S("pc_version", "1.2.3"), Loc.S("setup_finish") };
        // Loading the other language right after lets the last check prove that each file has its
        // own text for all three keys.
        Loc.Load(Paths.Assets, tag == "it" ? "en-US" : "it");
        var other = new[] { Loc.P("stations_count", 7), Loc.S("pc_version", "1.2.3"), Loc.S("setup_finish") };

        Assert.Contains("7", texts[0]);
        Assert.Contains("1.2.3", texts[1]);
        // A missing key comes back as "[key]", so no bracket means the key was found.
        Assert.DoesNotContain("[", texts[2]);
        Assert.All(texts.Zip(other), t => Assert.NotEqual(t.First, t.Second));
    }
}
