using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace RaldaRex.Stubs;

// Stands in for the stations' streaming servers (Icecast-like) and the hosts around them:
// endless WAV streams with ICY metadata, .pls/.m3u playlists, the broken cases StreamProbe meets,
// station logos and pages, and finite episode audio with Range. HandleIcyAsync stands in for an
// old SHOUTcast v1 server, whose status line is "ICY 200 OK".
public sealed class StreamStub(StubData data)
{
    public Task HandleAsync(Exchange ex) => ex.Path.Split('/', StringSplitOptions.RemoveEmptyEntries) switch
    {
        ["stream", _] => StreamAsync(ex, icyStatus: false),
        ["playlist", "empty.m3u"] => ex.SendAsync(200, "audio/x-mpegurl", "#EXTM3U\n# nothing on air\n"),
        ["playlist", "self.pls"] => ex.SendAsync(200, "audio/x-scpls", Pls(ex.Base + ex.Path, "Myself")),
        ["playlist", "query.m3u"] => ex.SendAsync(200, "audio/x-mpegurl", M3u($"{ex.Base}/stream/deejay?id=5", "Query Radio")),
        ["playlist", "mpegurl.m3u"] => ex.SendAsync(200, "audio/mpegurl", M3u($"{ex.Base}/stream/rai1", "Rai Radio 1")),
        // A playlist whose entry is the old SHOUTcast server.
        ["playlist", "live.m3u"] => ex.SendAsync(200, "audio/x-mpegurl", M3u(data.Stations.First(s => s.Slug == "live").UrlResolved, "Live")),
        ["playlist", var file] => PlaylistAsync(ex, file),
        // Chain n points at chain n-1, chain 0 at a stream: StreamProbe follows 2 levels, so
        // chain/1.m3u plays and chain/2.m3u is one too many.
        ["chain", var file] when int.TryParse(file.Replace(".m3u", ""), out var n) && n >= 0 =>
            ex.SendAsync(200, "audio/x-mpegurl", M3u(n == 0 ? FirstStream(ex) : $"{ex.Base}/chain/{n - 1}.m3u", $"Chain {n}")),
        ["episode", var seconds, _] when int.TryParse(seconds, out var s) && s > 0 => EpisodeAsync(ex, s),
        ["about", var page] => AboutAsync(ex, page.Replace(".html", "")),
        ["logo", var file] => ex.SendAsync(200, "image/bmp", Audio.Bmp(file, 64)),
        // The server's status page, as Icecast has one: JSON, not audio.
        ["status-json.xsl"] => ex.SendAsync(200, "application/json", JsonSerializer.Serialize(new { icestats = new { source =
            data.Stations.Where(s => s.LastCheckOk == 1 && s.UrlResolved.StartsWith(ex.Base)).Select(s => new { listenurl = s.UrlResolved, server_name = s.Name }) } })),
        // Hangs up without a word, as a dead server behind a live port does.
        ["drop"] => Task.CompletedTask,
        _ => ex.NotFoundAsync(),
    };

    /// <summary>Any path of a station on the ICY address (e.g. /live); unknown ones get "ICY 404".</summary>
    public Task HandleIcyAsync(Exchange ex) => StreamAsync(ex, icyStatus: true);

    private async Task StreamAsync(Exchange ex, bool icyStatus)
    {
        // A station whose last check failed is down: its mount is not found.
        var station = data.StationAt(ex.Base + ex.Path);
        if (station == null || station.LastCheckOk == 0)
        {
            await (icyStatus ? ex.WriteAsync("ICY 404 Resource Not Available\r\n\r\n") : ex.NotFoundAsync());
            return;
        }
        bool metadata = ex.Header("Icy-MetaData") == "1";
        string[] headers = [$"icy-name: {station.Name}", $"icy-genre: {station.Tags}", $"icy-br: {station.Bitrate}",
            $"icy-url: {station.Homepage}", "Cache-Control: no-cache", .. metadata ? [$"icy-metaint: {Audio.MetaInt}"] : Array.Empty<string>()];
        if (icyStatus) await ex.WriteAsync(string.Join("\r\n", ["ICY 200 OK", "content-type: audio/wav", .. headers]) + "\r\n\r\n");
        else await ex.StartAsync(200, "audio/wav", null, headers);
        await Audio.PumpAsync(ex.Body, Audio.Pitch(station.Slug), data.TitlesOf(station.Slug), metadata, ex.Aborted);
    }

    /// <summary>/playlist/{slug}.pls or .m3u, pointing at /stream/{slug}; 404 for unknown stations.</summary>
    private Task PlaylistAsync(Exchange ex, string file)
    {
        var stream = $"{ex.Base}/stream/{Path.GetFileNameWithoutExtension(file)}";
        var name = data.StationAt(stream)?.Name;
        return (name, Path.GetExtension(file)) switch
        {
            (null, _) => ex.NotFoundAsync(),
            (_, ".pls") => ex.SendAsync(200, "audio/x-scpls", Pls(stream, name)),
            (_, ".m3u") => ex.SendAsync(200, "audio/x-mpegurl", M3u(stream, name)),
            _ => ex.NotFoundAsync(),
        };
    }

    private string FirstStream(Exchange ex) =>
        data.Stations.First(s => s.LastCheckOk == 1 && s.UrlResolved.StartsWith(ex.Base + "/stream/")).UrlResolved;

    private static string Pls(string url, string title) =>
        $"[playlist]\nNumberOfEntries=1\nFile1={url}\nTitle1={title}\nLength1=-1\nVersion=2\n";

    private static string M3u(string url, string title) => $"#EXTM3U\n#EXTINF:-1,{title}\n{url}\n";

    /// <summary>
    /// A WAV of the given length, made on the fly; "Range: bytes=a-b", "a-" or "-n" gets 206 and
    /// Content-Range, or 416 when it starts past the end.
    /// </summary>
    private static async Task EpisodeAsync(Exchange ex, int seconds)
    {
        var header = Audio.WavHeader((uint)seconds * Audio.BytesPerSecond);
        long total = header.Length + (long)seconds * Audio.BytesPerSecond, from = 0, to = total - 1;
        string[] extra = ["Accept-Ranges: bytes"];
        var range = Regex.Match(ex.Header("Range") ?? "", @"^bytes=(\d*)-(\d*)$");
        if (range.Success && range.Length > "bytes=-".Length)
        {
            string a = range.Groups[1].Value, b = range.Groups[2].Value;
            if (a.Length == 0) from = Math.Max(0, total - long.Parse(b));
            else (from, to) = (long.Parse(a), b.Length > 0 ? Math.Min(to, long.Parse(b)) : to);
            if (from > to)
            {
                await ex.SendAsync(416, "text/plain", "", $"Content-Range: bytes */{total}");
                return;
            }
            extra = [.. extra, $"Content-Range: bytes {from}-{to}/{total}"];
        }
        await ex.StartAsync(extra.Length > 1 ? 206 : 200, "audio/wav", to - from + 1, extra);
        var chunk = new byte[64 * 1024];
        for (long pos = from; pos <= to; pos += chunk.Length)
        {
            int n = (int)Math.Min(chunk.Length, to - pos + 1);
            Audio.Fill(header, Audio.Pitch(ex.Path), pos, chunk.AsSpan(0, n));
            await ex.Body.WriteAsync(chunk.AsMemory(0, n), ex.Aborted);
        }
    }

    /// <summary>A station's home page (text/html): what a homepage gives when probed as a stream.</summary>
    private Task AboutAsync(Exchange ex, string slug)
    {
        var name = WebUtility.HtmlEncode(data.StationAt($"{ex.Base}/stream/{slug}")?.Name);
        return name == null ? ex.NotFoundAsync() : ex.SendAsync(200, "text/html",
            $"<!DOCTYPE html>\n<html><head><title>{name}</title></head><body><h1>{name}</h1><a href=\"/stream/{slug}\">Listen</a></body></html>\n");
    }
}
