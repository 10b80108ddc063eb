/*
 * Loads the UI strings for one language and formats them on request. Load resolves a tag, reads
 * the resource files of each folder in that tag's chain into two shared dictionaries, and lets
 * later folders overwrite earlier entries. It then sets the UI culture and raises Changed. Each
 * string is converted on reading from Android placeholders to .NET composite format, so S and P
 * only look up a key and call string.Format. Until Load runs, S returns bracketed keys, and each
 * later Load replaces the whole set.
 */
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace RaldaRex.Core;

/// <summary>
/// Language handling: the chosen language is stored, or "system" follows the
/// Windows display language. The strings come from Android-style resource files.
/// </summary>
public static class Loc
{
    /// The resolved language tag; never "system".
    public static string ResolvedTag { get; private set; } = "it";

    /// <summary>
    /// Key to the converted .NET format string; a key missing from every loaded file is shown by S
    /// as [key].
    /// </summary>
    private static readonly Dictionary<string, string> Strings = new();
    /// <summary>
    /// Key to a table of quantity (one, few, many, other) to format string. A plurals entry in a
    /// later folder replaces the whole table, not single quantities.
    /// </summary>
    private static readonly Dictionary<string, Dictionary<string, string>> Plurals = new();

    /// The selectable languages, as tag to native name.
    public static readonly IReadOnlyList<(string Tag, string Name)> Languages = new List<(string, string)>
    {
        ("system", ""),
        ("it", "Italiano"),
        ("en-US", "English (US)"),
        ("en-GB", "English (UK)"),
        ("de", "Deutsch"), ("es", "Español"), ("fr", "Français"), ("ja", "日本語"),
        ("ko", "한국어"), ("nb", "Norsk"), ("nl", "Nederlands"), ("pl", "Polski"),
        ("pt-PT", "Português"), ("sv", "Svenska"), ("tr", "Türkçe"),
        ("zh-TW", "繁體中文（台灣）"), ("zh-HK", "繁體中文（香港）"),
    };

    public static event Action? Changed;

    /// <summary>Resolve and load one language for the session.</summary>
    public static void Load(string assetsDir, string? overrideTag)
    {
        // Blank, null and "system" all mean following Windows, so ResolvedTag always holds a
        // concrete tag.
        var tag = string.IsNullOrWhiteSpace(overrideTag) || overrideTag == "system"
            ? SystemTag()
            : overrideTag;
        ResolvedTag = tag;

        // Cleared first, so strings of the previous language do not linger when the new language
        // lacks them.
        Strings.Clear();
        Plurals.Clear();
        foreach (var dir in Chain(tag))
        {
            var lang = Path.Combine(assetsDir, "lang", dir);
            if (!Directory.Exists(lang))
            {
                continue;
            }
            // Files load in this order inside each folder, so for a key defined twice the later
            // file wins.
            foreach (var name in new[] { "strings.xml", "pc.xml", "setup.xml" })
            {
                var path = Path.Combine(lang, name);
                if (File.Exists(path))
                {
                    Parse(path);
                }
            }
        }

        try
        {
            // Norwegian is requested as nb-NO. If creating the culture throws, the strings stay
            // loaded and only the culture is left as it was.
            var ci = CultureInfo.GetCultureInfo(tag == "nb" ? "nb-NO" : tag);
            CultureInfo.CurrentUICulture = ci;
            CultureInfo.DefaultThreadCurrentUICulture = ci;
        }
        catch { }
        Changed?.Invoke();
    }

    private static string SystemTag()
    {
        var c = CultureInfo.InstalledUICulture;
        var two = c.TwoLetterISOLanguageName;
        var full = c.Name; // e.g. pt-BR, en-GB, zh-Hans-CN
        // Examples: en-AU becomes en-GB, en-CA becomes en-US, zh-Hans-CN becomes zh-TW and pt-BR
        // becomes pt-PT; an unlisted language falls back to Italian.
        return two switch
        {
            "it" => "it",
            "en" => full == "en-GB" || full == "en-IE" || full == "en-AU" || full == "en-NZ" || full == "en-ZA" || full == "en-IN" ? "en-GB" : "en-US",
            "de" => "de", "es" => "es", "fr" => "fr", "ja" => "ja", "ko" => "ko",
            "nb" or "no" or "nn" => "nb", "nl" => "nl", "pl" => "pl",
            "pt" => "pt-PT", "sv" => "sv", "tr" => "tr",
            "zh" => full.Contains("HK") || full.Contains("MO") ? "zh-HK" : "zh-TW",
            _ => "it",
        };
    }

    /// The resource folders to load, base first, so a variant overrides only
    /// what it translates and the rest comes from the folders before it.
    private static string[] Chain(string tag) => tag switch
    {
        "it" => new[] { "values" },
        "en-US" => new[] { "values", "values-en" },
        "en-GB" => new[] { "values", "values-en", "values-en-rGB" },
        "pt-PT" => new[] { "values", "values-pt" },
        "zh-TW" => new[] { "values", "values-zh-rTW" },
        "zh-HK" => new[] { "values", "values-zh-rHK" },
        _ => new[] { "values", "values-" + tag },
    };

    /// Android quantity values (one/few/many/other); only what the language
    /// needs is used, the rest fall back to `other`.
    private static string Quantity(int n)
    {
        // Only the base language counts, so pt-PT chooses by pt and zh-HK by zh.
        var lang = ResolvedTag.Split('-')[0];
        switch (lang)
        {
            case "ja" or "ko" or "zh": return "other";
            // French and Portuguese use one for both 0 and 1; for other counts this case does not
            // match and the final line gives other.
            case "fr" or "pt" when n is 0 or 1: return "one";
            case "pl":
                if (n == 1) return "one";
                var m10 = n % 10; var m100 = n % 100;
                // Worked: 1 gives one, 3 and 22 give few, 5 and 12 to 14 give many. Polish never
                // yields other here, so P uses other only when the table lacks the chosen
                // quantity.
                return m10 >= 2 && m10 <= 4 && (m100 < 12 || m100 > 14) ? "few" : "many";
        }
        return n == 1 ? "one" : "other";
    }

    private static void Parse(string path)
    {
        XDocument doc;
        // An unreadable file is logged and skipped, leaving whatever earlier files loaded.
        try { doc = XDocument.Load(path); }
        catch (Exception ex) { Diagnostics.Log("LANG", "cannot read " + path + ": " + ex.Message); return; }
        var root = doc.Root;
        if (root is null) { return; }

        foreach (var s in root.Elements("string"))
        {
            var name = (string?)s.Attribute("name");
            if (name is not null)
            {
                Strings[name] = Convert(InnerText(s));
            }
        }
        foreach (var p in root.Elements("plurals"))
        {
            var name = (string?)p.Attribute("name");
            if (name is null)
            {
                continue;
            }
            var table = new Dictionary<string, string>();
            foreach (var item in p.Elements("item"))
            {
                var q = (string?)item.Attribute("quantity");
                if (q is not null)
                {
                    table[q] = Convert(InnerText(item));
                }
            }
            Plurals[name] = table;
        }
    }

    private static string InnerText(XElement e)
    {
        // The text of inline markup such as <b> and <u> is kept, the tags are dropped.
        var b = new System.Text.StringBuilder();
        // Only text and element nodes are taken, so XML comments inside a string contribute
        // nothing.
        foreach (var n in e.Nodes())
        {
            if (n is XText t)
            {
                b.Append(t.Value);
            }
            else if (n is XElement xe)
            {
                b.Append(xe.Value);
            }
        }
        return b.ToString();
    }

    /// <summary>Convert Android format strings to .NET composite format strings.</summary>
    private static string Convert(string android)
    {
        // Whitespace runs become one space before the escapes are undone, so a real line break in
        // the XML collapses while an escaped \n survives as a newline.
        var s = Spaces.Replace(android, " ").Trim();
        s = s.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"").Replace("\\@", "@").Replace("\\?", "?");
        // Literal braces are doubled before placeholders are inserted, so only the generated {n}
        // act as format items.
        s = s.Replace("{", "{{").Replace("}", "}}");
        // Android positions start at 1: %2$d becomes {1}.
        s = Positional.Replace(s, m => "{" + (int.Parse(m.Groups[1].Value) - 1) + "}");
        int next = 0;
        // Unnumbered %s and %d are numbered from 0 in order of appearance: "%s of %s" becomes "{0}
        // of {1}".
        s = Sequential.Replace(s, _ => "{" + (next++) + "}");
        return s.Replace("%%", "%");
    }

    public static string S(string key, params object[] args)
    {
        if (!Strings.TryGetValue(key, out var v))
        {
            return "[" + key + "]";
        }
        // Formatted even without arguments, so the braces doubled on loading come back single.
        return SafeFormat(v, args);
    }

    public static string P(string key, int n, params object[] args)
    {
        if (!Plurals.TryGetValue(key, out var table))
        {
            // Without a plurals entry the plain string is used, with the count as its only
            // argument when none are given.
            return S(key, args.Length == 0 ? new object[] { n } : args);
        }
        var q = Quantity(n);
        // Lookup order: the computed quantity, then other, then any entry, then an empty string.
        var v = table.TryGetValue(q, out var hit) ? hit : table.TryGetValue("other", out var other) ? other : table.Values.FirstOrDefault() ?? "";
        return SafeFormat(v, args.Length == 0 ? new object[] { n } : args);
    }

    public static bool Has(string key) => Strings.ContainsKey(key);

    private static string SafeFormat(string format, object[] args)
    {
        try
        {
            // With fewer arguments than placeholders string.Format throws, and the stored format
            // is returned unformatted.
            return string.Format(CultureInfo.CurrentUICulture, format, args);
        }
        catch (FormatException)
        {
            return format;
        }
    }

    /// <summary>
    /// Only s and d conversions are recognised; other Android specifiers stay in the text as
    /// written.
    /// </summary>
    private static readonly Regex Positional = new(@"%(\d+)\$[sd]", RegexOptions.Compiled);
    private static readonly Regex Sequential = new(@"%[sd]", RegexOptions.Compiled);
    private static readonly Regex Spaces = new(@"[ \t\r\n]+", RegexOptions.Compiled);
}
