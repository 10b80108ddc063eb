using System.Text.Json;

namespace RaldaRex.Stubs;

// Stands in for radio-browser's station search, GET /json/stations/search, as RadioBrowser.cs
// calls it: countrycode (whole code), name and tag (case-insensitive parts), hidebroken,
// order (clickcount, else name), reverse and limit, over data/stations.txt.
public static class RadioBrowserStub
{
    public static Task HandleAsync(Exchange ex, StubData data)
    {
        if (ex.Path.TrimEnd('/') != "/json/stations/search") return ex.NotFoundAsync();
        var q = ex.Query;
        string? cc = q["countrycode"], name = q["name"], tag = q["tag"];
        bool hideBroken = q["hidebroken"] == "true", reverse = q["reverse"] == "true";

        var hits = data.Stations.Where(s =>
            (string.IsNullOrEmpty(cc) || s.CountryCode.Equals(cc, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(name) || s.Name.Contains(name, StringComparison.OrdinalIgnoreCase))
            && (string.IsNullOrEmpty(tag) || s.Tags.Split(',').Any(t => t.Trim().Contains(tag, StringComparison.OrdinalIgnoreCase)))
            && !(hideBroken && s.LastCheckOk == 0));

        // Ascending unless reverse=true, as the real API orders.
        Func<RbStation, IComparable> key = q["order"] == "clickcount" ? s => s.ClickCount : s => s.Name.ToLowerInvariant();
        hits = (reverse ? hits.OrderByDescending(key) : hits.OrderBy(key)).Take(int.TryParse(q["limit"], out var n) ? n : 100_000);
        return ex.SendAsync(200, "application/json", JsonSerializer.Serialize(hits.ToList(), StubData.Json));
    }
}
