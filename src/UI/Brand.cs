using System.Windows.Media;
using RaldaRex.Core;

namespace RaldaRex.UI;

/// Colori dell'app, monogrammi a gradiente e icone dei generi.
public static class Brand
{
    public static readonly Color Light = Color.FromRgb(0x6F, 0xD3, 0xFF);
    public static readonly Color Mid = Color.FromRgb(0x2F, 0x7C, 0xFF);
    public static readonly Color Deep = Color.FromRgb(0x0D, 0x2E, 0x9C);

    public enum Palette { Blue, Cosmo }
    /// <summary>
    /// Static state: a palette change only affects brushes created afterwards, because existing
    /// ones are frozen.
    /// </summary>
    private static Palette _palette = Palette.Blue;

    // Gamma di tinte da cui pescano i monogrammi; cambia con la palette.
    private static double _hueFrom = 185, _hueSpan = 66;

    public static void SetPalette(Palette p)
    {
        _palette = p;
        (_hueFrom, _hueSpan) = p == Palette.Cosmo ? (238, 42) : (185, 66);
    }

    public static uint StableHash(string s)
    {
        // Same string, same hash on every run, unlike string.GetHashCode, so each name keeps its
        // colour across sessions.
        uint h = 2166136261u;                                // FNV-1a, stabile su tutte le piattaforme
        foreach (char ch in s) { h ^= ch; h *= 16777619u; }
        return h;
    }

    /// Tinta e ampiezza del gradiente per un nome.
    private static (double Hue, double Span) Tone(string seed)
    {
        uint h = StableHash(seed);
        // In Cosmo 1 su 5 va sui toni caldi; il resto dentro la gamma.
        if (_palette == Palette.Cosmo && h % 5 == 0)
            return (12 + h / 5 % 16, 14);
        // The hue lands in [from, from + span), for example 185 to 250 for Blue.
        return (_hueFrom + h % (uint)_hueSpan, 22);
    }

    // HSV → RGB.
    public static Color Hsv(double h, double s, double v)
    {
        // Wraps any hue, including negatives, into [0, 360), so h + span above 360 stays valid.
        h = (h % 360 + 360) % 360;
        double c = v * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = v - c;
        var (r, g, b) = h switch
        {
            < 60 => (c, x, 0.0), < 120 => (x, c, 0.0), < 180 => (0.0, c, x),
            < 240 => (0.0, x, c), < 300 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        // The cast truncates; with s and v in [0, 1], every channel stays within 0 to 255.
        return Color.FromRgb((byte)((r + m) * 255), (byte)((g + m) * 255), (byte)((b + m) * 255));
    }

    /// Gradiente a due toni per i monogrammi.
    public static LinearGradientBrush Monogram(string seed)
    {
        var (h, span) = Tone(seed);
        var b = new LinearGradientBrush(Hsv(h, 0.58, 0.88), Hsv(h + span, 0.78, 0.58), 45);
        // Frozen so the brush can be shared and used from any thread.
        b.Freeze();
        return b;
    }

    /// Sfondo scuro a gradiente verticale dietro le bandiere.
    public static LinearGradientBrush FlagGround(string seed)
    {
        // The hue is the palette base plus 0 to 35, independent of the monogram range.
        double h = (_palette == Palette.Cosmo ? 248 : 204) + StableHash(seed) % 36;
        var b = new LinearGradientBrush(Hsv(h, 0.55, 0.40), Hsv(h + 12, 0.72, 0.20), 90);
        b.Freeze();
        return b;
    }

    public static string Initials(string name)
    {
        // Takes the first letter or digit of up to two words, so "radio-uno due" gives "RU"; a
        // word that starts with a symbol is skipped.
        string w = string.Concat(name.Split(new[] { ' ', '-', '.', '/' }, StringSplitOptions.RemoveEmptyEntries)
            .Where(p => char.IsLetterOrDigit(p[0])).Take(2).Select(p => char.ToUpperInvariant(p[0])));
        return w.Length > 0 ? w : "?";
    }

    // Parole → emoji. L'ordine è significativo: vince la prima regola che combacia.
    private static readonly (string[] Keys, string Emoji)[] Rules =
    {
        (new[] { "news", "talk", "notizie", "informazione" }, "🗞️"),
        (new[] { "sport" }, "⚽"),
        (new[] { "rock", "metal" }, "🎸"),
        (new[] { "house", "dance", "elettron", "electro", "techno" }, "💃"),
        (new[] { "jazz", "blues", "soul" }, "🎷"),
        (new[] { "classic", "opera", "sinfon" }, "🎻"),
        (new[] { "italian", "italia" }, "🇮🇹"),
        (new[] { "hit", "top", "chart" }, "🔥"),
        (new[] { "pop" }, "🎤"),
        (new[] { "chill", "lounge", "relax", "ambient" }, "🍸"),
        (new[] { "cultura", "cultur", "libri" }, "📚"),
        (new[] { "viabil", "traffic" }, "🚗"),
        (new[] { "relig", "vangelo", "cristian", "cattol", "chiesa" }, "⛪"),
        (new[] { "anni", "80", "90", "70", "oldies", "revival" }, "📼"),
        (new[] { "rap", "hip", "urban", "trap" }, "🎧"),
        (new[] { "latin", "reggae" }, "🌴"),
        (new[] { "folk", "liscio", "popolare" }, "🪗"),
        (new[] { "bambini", "kids" }, "🧸"),
        (new[] { "univers", "student" }, "🎓"),
        (new[] { "local", "regional" }, "📍"),
    };

    public static string GenreEmoji(string genre)
    {
        string s = genre.ToLowerInvariant();
        // Substring matching, so a short key such as "hit" or "80" can match inside longer words;
        // earlier rules win.
        foreach (var (keys, em) in Rules)
            if (keys.Any(s.Contains)) return em;
        // Used when no rule matches, including for an empty genre.
        return "📻";
    }

    /// Traduce le etichette di genere interne dell'app; le altre restano come sono.
    public static string GenreLabel(string genre) => genre switch
    {
        "Varie" => Loc.S("genre_various"),
        "Le mie radio" => Loc.S("my_radios"),
        "Anteprima" => Loc.S("preview"),
        _ => genre,
    };
}
