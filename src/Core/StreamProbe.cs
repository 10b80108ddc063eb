using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace RaldaRex.Core;

// Checks whether an "add station" URL is a real station: one stream,
// or a playlist (m3u/pls) that resolves to one. Returns the playable
// stream URL plus whatever the server reported about itself — the name
// and the format/bitrate.
public static class StreamProbe
{
    const string UserAgent = "RaldaRex-PC/1.0 (Windows)";

    /// <summary>
    /// One shared client for all probes; the 10 second timeout covers each request, including the
    /// wait for the response headers.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    {
        Timeout = TimeSpan.FromSeconds(10),
    };

    /// <summary>
    /// These are matched as prefixes, so "audio/" accepts every audio subtype.
    /// </summary>
    static readonly string[] AudioTypes =
    {
        "audio/", "application/ogg", "application/octet-stream", "video/mp2t",
        "application/vnd.apple.mpegurl", "application/x-mpegurl", "audio/mpegurl",
    };

    /// <summary>
    /// Also matched as prefixes; "audio/mpegurl" appears in both lists, and playlist handling runs
    /// first, so such a response is read as a playlist.
    /// </summary>
    static readonly string[] PlaylistTypes =
    {
        "audio/x-scpls", "audio/x-mpegurl", "application/pls", "audio/mpegurl",
    };

    public enum Failure
    {
        Scheme,
        Connection,
        TooManyRedirects,
        Http,
        EmptyPlaylist,
        SelfPlaylist,
        Html,
        NotAudio,
    }

    /// <summary>
    /// StreamUrl is the URL that finally answered, which after playlists can differ from the
    /// address entered; Fail is set only when Ok is false.
    /// </summary>
    public sealed record Result(
        bool Ok,
        string StreamUrl,
        string? StationName = null,
        string? Tech = null,
        Failure? Fail = null,
        string? Detail = null);

    public static async Task<Result> ProbeAsync(string rawUrl)
    {
        // Only surrounding whitespace is removed; the address is otherwise probed exactly as
        // entered.
        var url = rawUrl.Trim();
        if (!IsHttp(url))
            return new Result(false, url, Fail: Failure.Scheme);

        try
        {
            return await ProbeOnceAsync(url, 0);
        }
        catch (HttpRequestException e) when (LooksLikeShoutcast(e))
        {
            // A null from the raw ICY probe falls back to the original HttpClient error as a
            // Connection failure.
            return await ProbeIcyAsync(url)
                   ?? new Result(false, url, Fail: Failure.Connection, Detail: e.Message);
        }
        catch (Exception e)
        {
            return new Result(false, url, Fail: Failure.Connection, Detail: e.Message);
        }
    }

    // Old SHOUTcast servers answer "ICY 200 OK" instead of an HTTP status
    // line, which HttpClient refuses to parse.
    static bool LooksLikeShoutcast(HttpRequestException e) =>
        e.HttpRequestError == HttpRequestError.InvalidResponse
        || e.Message.Contains("ICY", StringComparison.OrdinalIgnoreCase)
        || e.Message.Contains("status line", StringComparison.OrdinalIgnoreCase);

    // Talks to such a server over a raw socket and reads only its headers.
    // Returns null when the answer can't be understood at all.
    static async Task<Result?> ProbeIcyAsync(string url)
    {
        Uri uri;
        try { uri = new Uri(url); }
        catch { return null; }
        // The raw socket probe speaks plain text, so https addresses never take this path.
        if (!uri.Scheme.Equals("http", StringComparison.OrdinalIgnoreCase)) return null;

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(8));
            using var client = new TcpClient();
            await client.ConnectAsync(uri.Host, uri.Port, cts.Token);
            using var stream = client.GetStream();

            // An empty PathAndQuery would produce an invalid request line, so it becomes "/".
            var path = uri.PathAndQuery.Length == 0 ? "/" : uri.PathAndQuery;
            var request = $"GET {path} HTTP/1.0\r\nHost: {uri.Host}\r\nUser-Agent: {UserAgent}\r\n" +
                          "Icy-MetaData: 1\r\nConnection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(request), cts.Token);

            var buffer = new byte[8192];
            int total = 0;
            // Reading stops at the end of the headers so the audio body that follows is not pulled
            // in; at most 8 KiB are read.
            while (total < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(total, buffer.Length - total), cts.Token);
                if (n <= 0) break;
                total += n;
                // Latin1 maps every byte to one char, so indices in the decoded string match byte
                // offsets.
                var soFar = Encoding.Latin1.GetString(buffer, 0, total);
                // Ends when a blank line appears, with either CRLF or bare LF line endings, as
                // some servers send bare LF.
                if (soFar.Contains("\n\r\n") || soFar.Contains("\n\n")) break;
            }

            var head = Encoding.Latin1.GetString(buffer, 0, total);
            int end = head.IndexOf("\r\n\r\n", StringComparison.Ordinal);
            if (end < 0) end = head.IndexOf("\n\n", StringComparison.Ordinal);
            if (end >= 0) head = head.Substring(0, end);

            var lines = head.Split('\n')
                            .Select(l => l.Trim())
                            .Where(l => l.Length > 0)
                            .ToList();
            if (lines.Count == 0) return null;

            string? Header(string name) =>
                lines.Skip(1)
                     .FirstOrDefault(l => l.StartsWith(name + ":", StringComparison.OrdinalIgnoreCase))
                     ?.Substring(name.Length + 1).Trim();

            var statusLine = lines[0];
            if (!statusLine.StartsWith("ICY ", StringComparison.OrdinalIgnoreCase)
                && !statusLine.StartsWith("HTTP/", StringComparison.OrdinalIgnoreCase))
                return null;

            // Takes the first three-digit word in the status line, e.g. "ICY 200 OK" gives 200;
            // with none found the code is 0 and reported as an HTTP failure.
            var m = Regex.Match(statusLine, @"\s(\d{3})(\s|$)");
            int code = m.Success ? int.Parse(m.Groups[1].Value) : 0;
            if (code is < 200 or > 299)
                return new Result(false, url, Fail: Failure.Http, Detail: code.ToString());

            var type = (Header("content-type") ?? "").ToLowerInvariant();
            var icyName = Header("icy-name");
            if (string.IsNullOrWhiteSpace(icyName)) icyName = null;
            // A missing or non-numeric bitrate leaves icyBr at 0, which keeps it out of the format
            // label.
            int.TryParse(Header("icy-br") ?? "", out var icyBr);

            // An ICY server that names itself or reports a bitrate is a stream
            // even without a content type.
            if (!(icyName != null || Header("icy-br") != null || type.Length == 0
                  || AudioTypes.Any(type.StartsWith)))
            {
                return type.StartsWith("text/html")
                    ? new Result(false, url, Fail: Failure.Html)
                    : new Result(false, url, Fail: Failure.NotAudio, Detail: type);
            }

            var tech = type.Contains("aac") ? "AAC"
                     : type.Contains("ogg") ? "OGG"
                     : type.Contains("mpeg") || type.Length == 0 ? "MP3"
                     : null;
            // E.g. "audio/aacp" with icy-br 64 gives "AAC 64k".
            if (tech != null && icyBr > 0) tech = $"{tech} {icyBr}k";

            return new Result(true, url, icyName, tech);
        }
        catch
        {
            // Any socket, timeout or parsing error returns null so the caller reports the original
            // connection error.
            return null;
        }
    }

    // One HTTP round: a stream answers with audio headers, a playlist is read
    // and its first entry probed in turn (at most two levels deep).
    static async Task<Result> ProbeOnceAsync(string url, int depth)
    {
        // Depth 0 is the entered URL, so at most two nested playlists are followed before giving
        // up.
        if (depth > 2)
            return new Result(false, url, Fail: Failure.TooManyRedirects);

        using var req = new HttpRequestMessage(HttpMethod.Get, url);
        req.Headers.UserAgent.ParseAdd(UserAgent);
        req.Headers.TryAddWithoutValidation("Icy-MetaData", "1");

        // Reading only the headers keeps an endless audio stream from being downloaded before it
        // can be judged.
        using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead);

        var code = (int)resp.StatusCode;
        if (code is < 200 or > 299)
            return new Result(false, url, Fail: Failure.Http, Detail: code.ToString());

        string? Header(string name) =>
            resp.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault()?.Trim() : null;

        var type = (resp.Content.Headers.ContentType?.ToString() ?? "").ToLowerInvariant();
        var icyName = Header("icy-name");
        if (string.IsNullOrWhiteSpace(icyName)) icyName = null;
        int.TryParse(Header("icy-br") ?? "", out var icyBr);

        // The query string is dropped so extension checks work on URLs like "x.pls?id=1".
        var lower = url.ToLowerInvariant().Split('?')[0];
        var isHls = lower.EndsWith(".m3u8") || type.Contains("apple.mpegurl");

        // HLS manifests are playable as is and are not opened as m3u playlists; a playlist-looking
        // URL that answers with mpeg or aac audio (not audio/mpegurl) is treated as a stream.
        if (!isHls
            && (lower.EndsWith(".pls") || lower.EndsWith(".m3u") || PlaylistTypes.Any(type.StartsWith))
            && (!type.StartsWith("audio/mpeg") || type.StartsWith("audio/mpegurl"))
            && !type.StartsWith("audio/aac"))
        {
            // The client's timeout ends with the headers, so the body gets one of its own.
            using var cts = new CancellationTokenSource(Http.Timeout);
            await using var stream = await resp.Content.ReadAsStreamAsync();
            var buffer = new byte[64 * 1024];
            int read = 0;
            // At most 64 KiB of the playlist are read; a longer body is cut off and only its first
            // entry matters.
            while (read < buffer.Length)
            {
                int n = await stream.ReadAsync(buffer.AsMemory(read, buffer.Length - read), cts.Token);
                if (n <= 0) break;
                read += n;
            }

            var first = FirstEntryOf(Encoding.UTF8.GetString(buffer, 0, read));
            if (first == null)
                return new Result(false, url, Fail: Failure.EmptyPlaylist);
            // A playlist whose first entry points back at itself would otherwise be fetched again
            // until the depth limit.
            if (first.Equals(url, StringComparison.OrdinalIgnoreCase))
                return new Result(false, url, Fail: Failure.SelfPlaylist);
            try { return await ProbeOnceAsync(first, depth + 1); }
            // An old ICY server behind the playlist is probed raw at its own address, not the playlist's.
            catch (HttpRequestException e) when (LooksLikeShoutcast(e))
            {
                return await ProbeIcyAsync(first) ?? new Result(false, first, Fail: Failure.Connection, Detail: e.Message);
            }
        }

        // With no audio content type or ICY headers, the file extension alone can still mark a
        // stream.
        if (!(icyName != null || Header("icy-br") != null || AudioTypes.Any(type.StartsWith)
              || lower.EndsWith(".m3u8") || lower.EndsWith(".mp3") || lower.EndsWith(".aac")))
        {
            return type.StartsWith("text/html")
                ? new Result(false, url, Fail: Failure.Html)
                : new Result(false, url, Fail: Failure.NotAudio, Detail: type.Length == 0 ? "?" : type);
        }

        // Checked in order, so an HLS type wins over aac or mpeg hints, and "audio/mpegurl" counts
        // as HLS, not MP3.
        var tech = lower.EndsWith(".m3u8") || type.Contains("mpegurl") ? "HLS"
                 : type.Contains("aac") || lower.EndsWith(".aac") ? "AAC"
                 : type.Contains("mpeg") || lower.EndsWith(".mp3") ? "MP3"
                 : type.Contains("ogg") ? "OGG"
                 : null;
        if (tech != null && icyBr > 0) tech = $"{tech} {icyBr}k";

        return new Result(true, url, icyName, tech);
    }

    // First http(s) entry of an m3u or pls body ("File1=…" lines included; an address keeps its "=").
    static string? FirstEntryOf(string body) =>
        body.Split('\n')
            .Select(l => l.Trim())
            .Where(l => l.Length > 0 && !l.StartsWith("#"))
            .Select(l => l.Contains('=') && !IsHttp(l) ? l.Substring(l.IndexOf('=') + 1).Trim() : l)
            .FirstOrDefault(IsHttp);

    static bool IsHttp(string l) => l.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                                 || l.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
}
