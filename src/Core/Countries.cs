using System.IO;

namespace RaldaRex.Core;

public static class Countries
{
    private static List<Country> _all = new();
    public static IReadOnlyList<Country> All => _all;

    // Keyed by country code; the names are in the active UI language, so the
    // cache is cleared when it changes.
    private static readonly Dictionary<string, string> NameCache = new();

    public static void Load()
    {
        // Reloading clears names, since they were computed against the old country list.
        _all = Json.Read<List<Country>>(Path.Combine(Paths.Assets, "countries.json")) ?? new();
        NameCache.Clear();
    }

    // Called when the UI language changes.
    public static void ResetNames() => NameCache.Clear();

    public static IEnumerable<Country> Of(Continent c) => _all.Where(x => x.Continent == c);

    public static Country? ByCode(string code) =>
        _all.FirstOrDefault(c => string.Equals(c.Code, code, StringComparison.OrdinalIgnoreCase));

    public static string ContinentKey(Continent c) => c switch
    {
        Continent.Europe => "continent_europe",
        Continent.NorthAmerica => "continent_north_america",
        Continent.SouthAmerica => "continent_south_america",
        Continent.Asia => "continent_asia",
        Continent.Africa => "continent_africa",
        _ => "continent_oceania",
    };

    /// The continent name in the UI language.
    public static string ContinentName(Continent c) => Loc.S(ContinentKey(c));

    /// <summary>
    /// The country's own flag, as shipped with the app. Flag emoji do not
    /// render as flags on Windows, so they are not shown at all.
    /// </summary>
    public static string? FlagPath(string code)
    {
        var path = Path.Combine(Paths.Assets, "flags", code.ToLowerInvariant() + ".png");
        return File.Exists(path) ? path : null;
    }

    /// <summary>
    /// The country's name in the UI language, from ICU; otherwise the English
    /// name of the .NET region, and the given fallback when neither gives a
    /// usable name.
    /// </summary>
    public static string LocalizedName(string code, string fallback)
    {
        // Every outcome is cached, including the fallback, so a failed lookup is not retried until
        // the cache is cleared.
        if (NameCache.TryGetValue(code, out var cached))
        {
            return cached;
        }
        string name;
        try
        {
            // "und_XX": the display name of region XX in the undetermined
            // language, i.e. just the country. The second locale is the one the
            // name is written in.
            name = Icu.DisplayCountry("und_" + code, Loc.ResolvedTag.Replace('-', '_'))
                ?? new System.Globalization.RegionInfo(code).EnglishName;
            // A name equal to the code, in any case, counts as no name.
            if (string.IsNullOrWhiteSpace(name) || name.Equals(code, StringComparison.OrdinalIgnoreCase))
            {
                // Some hosts return the code itself for a name they do not know.
                name = fallback;
            }
        }
        catch
        {
            name = fallback;
        }
        NameCache[code] = name;
        return name;
    }

    /// Country search: names in the UI language and in English, accents ignored.
    public static List<Country> Search(string query, bool wordStart)
    {
        var q = Normalize(query);
        // A query that normalizes to empty, such as only spaces or accents, matches nothing rather
        // than every country.
        if (q.Length == 0)
        {
            return new List<Country>();
        }
        bool Hit(string s)
        {
            var n = Normalize(s);
            // With wordStart, "nuova" matches "papua nuova guinea" at a word, and a hyphen also
            // starts a word; otherwise any substring matches.
            return wordStart
                ? n.Split(new[] { ' ', '-' }).Any(w => w.StartsWith(q, StringComparison.Ordinal))
                : n.Contains(q, StringComparison.Ordinal);
        }
        // The code is compared whole, so "it" finds Italy whatever the case.
        return _all.Where(c => Hit(c.LocalizedName) || Hit(c.Name) ||
                               c.Code.Equals(q, StringComparison.OrdinalIgnoreCase) ||
                               // Free search also reaches the continent name.
                               !wordStart && Normalize(ContinentName(c.Continent)).Contains(q, StringComparison.Ordinal))
                  .ToList();
    }

    /// <summary>Lower-cased, stripped of combining accents, single-spaced.</summary>
    public static string Normalize(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return "";
        }
        // FormD splits "é" into "e" plus a combining mark, which the loop drops; "États-Unis"
        // becomes "etats-unis".
        var d = s.Trim().ToLowerInvariant().Normalize(System.Text.NormalizationForm.FormD);
        var b = new System.Text.StringBuilder(d.Length);
        foreach (var ch in d)
        {
            if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
            {
                b.Append(ch);
            }
        }
        return System.Text.RegularExpressions.Regex.Replace(b.ToString(), @"\s+", " ");
    }

    /// For comparisons: only letters, digits and single spaces remain, so
    /// punctuation such as different apostrophes does not decide a match.
    public static string NormalizeKey(string s)
    {
        var n = Normalize(s);
        if (n.Length == 0)
        {
            return "";
        }
        var b = new System.Text.StringBuilder(n.Length);
        foreach (var ch in n)
        {
            if (char.IsLetterOrDigit(ch) || ch == ' ')
            {
                b.Append(ch);
            }
        }
        // Removing punctuation can leave double spaces, for example "côte d' ivoire", so spaces
        // are collapsed again.
        return System.Text.RegularExpressions.Regex.Replace(b.ToString(), @"\s+", " ").Trim();
    }
}
