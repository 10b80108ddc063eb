/*
 * Replaces countries.json in the assets with four countries, and loads a temporary language folder
 * that names three continents in Italian. Every test therefore reads a known list. Dispose puts
 * back the earlier text, or deletes the file if there was none.
 */
using System.IO;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class CountriesTests : IDisposable
{
    private static readonly string File_ = Path.Combine(Paths.Assets, "countries.json");
    /// <summary>
    /// Read in a field initializer, which runs before the constructor overwrites the file.
    /// </summary>
    private readonly string? _original = File.Exists(File_) ? File.ReadAllText(File_) : null;

    public CountriesTests()
    {
        Directory.CreateDirectory(Paths.Assets);
        File.WriteAllText(File_, """
            [{"code":"IT","name":"Italia","continent":"EUROPE"},
             {"code":"PG","name":"Papua Nuova Guinea","continent":"OCEANIA"},
             {"code":"GW","name":"Guinea-Bissau","continent":"AFRICA"},
             {"code":"AX","name":"Åland","continent":"EUROPE"}]
            """);
        var lang = Path.Combine(Path.GetTempPath(), "countries-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(lang, "lang", "values"));
        File.WriteAllText(Path.Combine(lang, "lang", "values", "strings.xml"),
            "<resources><string name=\"continent_europe\">Europa</string><string name=\"continent_oceania\">Oceania</string>" +
            "<string name=\"continent_africa\">Africa</string></resources>");
        // Loaded before Countries.Load so that continent names are available in Italian.
        Loc.Load(lang, "it");
        Countries.Load();
    }

    public void Dispose()
    {
        if (_original is null) File.Delete(File_);
        else File.WriteAllText(File_, _original);
    }

    [Fact]
    public void Load_ReadsTheCountriesOfTheAssets()
    {
        // The file's order is kept as it is, not sorted.
        Assert.Equal(["IT", "PG", "GW", "AX"], Countries.All.Select(c => c.Code));
        Assert.Equal(Continent.Oceania, Countries.ByCode("pg")!.Continent);
    }

    [Theory]
    [InlineData("nuova", true, "PG")]
    [InlineData("uova", true, "")]
    [InlineData("uova", false, "PG")]
    [InlineData("bissau", true, "GW")]
    [InlineData("ALAND", true, "AX")]
    [InlineData("pg", true, "PG")]
    [InlineData("ocean", false, "PG")]
    [InlineData("oceania", true, "")]
    [InlineData("  ", false, "")]
    public void Search_MatchesWordsCodesAndContinents(string query, bool wordStart, string expected)
    {
        // wordStart limits matches to word starts: "uova" finds Papua Nuova only without it.
        // Diacritics and case are ignored ("ALAND" finds Åland), and codes match too. Without
        // wordStart, "ocean" finds PG through its continent, while "oceania" with wordStart finds
        // nothing. Blank input finds nothing.
        Assert.Equal(expected, string.Join(",", Countries.Search(query, wordStart).Select(c => c.Code)));
    }

    [Theory]
    [InlineData("Côte d’Ivoire", "cote divoire")]
    [InlineData("  Rock -  Pop ", "rock pop")]
    [InlineData(" ", "")]
    public void NormalizeKey_KeepsLettersDigitsAndSingleSpaces(string input, string expected)
    {
        // "Côte d’Ivoire" becomes "cote divoire": the accent is dropped, the apostrophe is removed
        // without a gap, and punctuation and runs of spaces become single spaces.
        Assert.Equal(expected, Countries.NormalizeKey(input));
    }

    // An unknown region falls back, a known one gets a real name; both are kept until reset.
    [Theory]
    [InlineData("ZZ", true)]
    [InlineData("IT", false)]
    public void LocalizedName_FallsBackOnlyWithoutAName(string code, bool fallsBack)
    {
        var name = Countries.LocalizedName(code, "fallback");

        Assert.Equal(fallsBack, name == "fallback");
        Assert.False(string.IsNullOrWhiteSpace(name));
        // A name, once given, is kept: a different fallback returns the first answer until
        // ResetNames.
        Assert.Equal(name, Countries.LocalizedName(code, "other"));
        Countries.ResetNames();
        Assert.Equal(fallsBack ? "other" : name, Countries.LocalizedName(code, "other"));
    }
}
