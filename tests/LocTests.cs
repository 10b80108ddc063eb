/*
 * Writes Android-style resource XML into a fresh temporary folder, then loads it with Loc.Load for
 * a language tag. The tests cover the folder chain each tag reads, the precedence of the files
 * within a folder, and how Android format strings and plurals turn into the text returned by S and
 * P. Loc is static, so each Load replaces what the previous one held.
 */
using System.IO;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class LocTests
{
    /// <summary>
    /// Each tuple becomes lang/{Folder}/{File} under one new directory. The body is wrapped in an
    /// XML header and a resources element.
    /// </summary>
    private static string Assets(params (string Folder, string File, string Body)[] files)
    {
        // A new GUID per call, so tests never read each other's files.
        var dir = Path.Combine(Path.GetTempPath(), "loc-" + Guid.NewGuid().ToString("N"));
        foreach (var (folder, file, body) in files)
        {
            var lang = Path.Combine(dir, "lang", folder);
            Directory.CreateDirectory(lang);
            File.WriteAllText(Path.Combine(lang, file), "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<resources>" + body + "</resources>");
        }
        return dir;
    }

    private static string Str(string name, string text) => $"<string name=\"{name}\">{text}</string>";

    [Fact]
    public void Load_ShowsTheChosenLanguage()
    {
        var dir = Assets(("values", "strings.xml", Str("play", "Riproduci") + Str("stop", "Ferma")),
                         ("values-en", "strings.xml", Str("play", "Play")));

        // "stop" exists only in the base folder, so a key missing from values-en falls back to it.
        Loc.Load(dir, "en-US");

        Assert.Equal("en-US", Loc.ResolvedTag);
        Assert.Equal("Play", Loc.S("play"));
        Assert.Equal("Ferma", Loc.S("stop"));
    }

    // Each tag's folder chain, base first; a folder that is absent is skipped.
    [Theory]
    [InlineData("it", "base")]
    [InlineData("en-US", "en")]
    [InlineData("en-GB", "gb")]
    [InlineData("pt-PT", "pt")]
    [InlineData("zh-HK", "hk")]
    [InlineData("zh-TW", "tw")]
    [InlineData("fr", "fr")]
    [InlineData("es", "base")]
    public void Load_LaterFolderInTheChainWins(string tag, string expected)
    {
        // Regions use the r prefix (values-en-rGB). pt-PT ends at values-pt because no
        // values-pt-rPT exists, and es has no folder, so it keeps the base.
        var dir = Assets(("values", "strings.xml", Str("who", "base")),
                         ("values-en", "strings.xml", Str("who", "en")),
                         ("values-en-rGB", "strings.xml", Str("who", "gb")),
                         ("values-pt", "strings.xml", Str("who", "pt")),
                         ("values-zh-rHK", "strings.xml", Str("who", "hk")),
                         ("values-zh-rTW", "strings.xml", Str("who", "tw")),
                         ("values-fr", "strings.xml", Str("who", "fr")));

        Loc.Load(dir, tag);

        Assert.Equal(expected, Loc.S("who"));
    }

    [Fact]
    public void Load_SetupBeatsPcBeatsStrings_AndForgetsThePreviousLanguage()
    {
        // Within a folder, setup.xml overrides pc.xml, which overrides strings.xml. The unreadable
        // setup.xml in values-de must not stop the rest of that folder from loading.
        var dir = Assets(("values", "strings.xml", Str("a", "strings") + Str("b", "strings") + Str("c", "strings")),
                         ("values", "pc.xml", Str("b", "pc") + Str("c", "pc")),
                         ("values", "setup.xml", Str("c", "setup")),
                         ("values-de", "strings.xml", Str("de_only", "nur")),
                         ("values-de", "setup.xml", "<broken"));

        Loc.Load(dir, "de");
        Assert.Equal("nur", Loc.S("de_only"));
        Assert.Equal(["strings", "pc", "setup"], new[] { Loc.S("a"), Loc.S("b"), Loc.S("c") });

        // Loading Italian drops every German key, and a missing key shows as its name in brackets.
        Loc.Load(dir, "it");
        Assert.False(Loc.Has("de_only"));
        Assert.Equal("[de_only]", Loc.S("de_only"));
    }

    /// <summary>
    /// Android specifiers become positional ones: %3$s with two arguments stays as an unfilled {2}.
    /// Escapes are unescaped, runs of whitespace collapse to one space, %% becomes %, HTML tags are
    /// stripped, and literal braces survive.
    /// </summary>
    [Theory]
    [InlineData("%2$s di %1$s", new object[] { "a", "b" }, "b di a")]
    [InlineData("%s di %d", new object[] { "x", 3 }, "x di 3")]
    [InlineData("L\\'app  dice\n   \\\"ciao\\\"\\n\\@\\?", new object[0], "L'app dice \"ciao\"\n@?")]
    [InlineData("{x} %s", new object[] { "y" }, "{x} y")]
    [InlineData("{x}", new object[0], "{x}")]
    [InlineData("100%% %d", new object[] { 5 }, "100% 5")]
    [InlineData("<b>nuovo</b> brano", new object[0], "nuovo brano")]
    [InlineData("%3$s", new object[] { "a", "b" }, "{2}")]
    public void S_ConvertsAndroidFormats(string android, object[] args, string expected)
    {
        Loc.Load(Assets(("values", "strings.xml", Str("k", android))), "it");

        Assert.Equal(expected, Loc.S("k", args));
    }

    [Theory]
    [InlineData("pl", "n", 1, "1 one")]
    [InlineData("pl", "n", 24, "24 few")]
    [InlineData("pl", "n", 12, "12 many")]
    [InlineData("pl", "n", 25, "25 many")]
    [InlineData("fr", "n", 0, "0 one")]
    [InlineData("fr", "n", 2, "2 other")]
    [InlineData("it", "n", 0, "0 other")]
    [InlineData("it", "n", 1, "1 one")]
    [InlineData("ja", "n", 1, "1 other")]
    [InlineData("pl", "partial", 5, "5 sempre")]
    [InlineData("it", "odd", 2, "2 qualche")]
    [InlineData("it", "plain", 4, "4 piatto")]
    public void P_PicksTheQuantityOfTheLanguage(string tag, string key, int n, string expected)
    {
        // Each quantity prints its own name after the number, so the result shows which form was
        // picked.
        var items = string.Concat(new[] { "one", "few", "many", "other" }.Select(q => $"<item quantity=\"{q}\">%d {q}</item>"));
        Loc.Load(Assets(("values", "strings.xml",
            $"<plurals name=\"n\">{items}</plurals>" +
            "<plurals name=\"partial\"><item quantity=\"one\">%d uno</item><item quantity=\"other\">%d sempre</item></plurals>" +
            "<plurals name=\"odd\"><item quantity=\"few\">%d qualche</item></plurals>" +
            Str("plain", "%d piatto"))), tag);

        // Polish gives few to 24 but many to 12 and 25, French treats 0 as one, and Japanese
        // always uses other. If the chosen form is missing, P uses one that exists ("partial",
        // "odd"), and a plain string serves for every count.
        Assert.Equal(expected, Loc.P(key, n));
    }
}
