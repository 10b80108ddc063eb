/*
 * Saves a station's live stream to a timestamped file in the recording folder. Start creates the
 * cancellation source that marks a recording as active and runs RunAsync on the thread pool; Stop
 * clears that source and cancels it. RunAsync picks the file extension from the response content
 * type and copies the body in 32 KB chunks until the stream ends or is cancelled. It raises
 * Changed when the file opens, about every 256 KB and at the end, possibly on a thread-pool
 * thread.
 */
using System.IO;
using System.Net.Http;

namespace RaldaRex.Core;

/// <summary>Records the station stream to disk.</summary>
public sealed class Recorder
{
    /// <summary>
    /// The timeout is infinite because a live stream may never end; only cancellation stops the
    /// request.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    { Timeout = System.Threading.Timeout.InfiniteTimeSpan };

    private CancellationTokenSource? _cts;
    public bool IsRecording => _cts != null;
    public event Action? Changed;
    public string? CurrentFile { get; private set; }
    public long BytesWritten { get; private set; }

    /// <summary>Only plain streams. HLS entries aren't a single recordable file.</summary>
    public static bool CanRecord(Station s) => !s.IsHls && !string.IsNullOrEmpty(s.StreamUrl);
    public static string Folder
    {
        // An empty or whitespace-only setting falls back to the default folder under the user's
        // music folder.
        get { var f = Settings.Current.RecordFolder; return string.IsNullOrWhiteSpace(f) ? Paths.DefaultRecordings : f; }
    }

    public void Start(Station station)
    {
        // A second Start while recording, or a Start for a station that can't be recorded, is
        // ignored.
        if (IsRecording || !CanRecord(station)) return;
        _cts = new CancellationTokenSource();
        BytesWritten = 0;
        var token = _cts.Token;
        _ = Task.Run(() => RunAsync(station, token), token);
        Changed?.Invoke();
    }

    public void Stop()
    {
        // The source is cleared before cancelling, so IsRecording is false at once and a new Start
        // is accepted before the old task finishes.
        var cts = _cts; _cts = null;
        cts?.Cancel();
        Changed?.Invoke();
    }

    private async Task RunAsync(Station station, CancellationToken token)
    {
        string? path = null;
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, station.StreamUrl);
            req.Headers.UserAgent.ParseAdd("RaldaRex-PC/1.0 (Windows)");
            // Ask for clean audio (no interleaved ICY metadata) so the bytes we save are playable.
            req.Headers.TryAddWithoutValidation("Icy-MetaData", "0");
            // ResponseHeadersRead returns as soon as the headers arrive, so the endless body is
            // streamed instead of buffered.
            using var resp = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, token);
            resp.EnsureSuccessStatusCode();

            // Container follows what the server actually sends.
            var mime = (resp.Content.Headers.ContentType?.MediaType ?? "").ToLowerInvariant();
            // For example, audio/aacp maps to .aac and audio/mp4 to .m4a. Anything else, including
            // audio/mpeg or a missing header, gets .mp3.
            var ext = mime.Contains("aac") ? ".aac"
                : mime.Contains("ogg") ? ".ogg"
                : mime.Contains("mp4") || mime.Contains("m4a") ? ".m4a"
                : ".mp3";

            Directory.CreateDirectory(Folder);
            // Invalid filename characters become underscores. The seconds in the timestamp keep
            // successive recordings of one station apart.
            var safe = new string(station.Name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim();
            path = Path.Combine(Folder, $"{safe} {DateTime.Now:yyyy-MM-dd HH-mm-ss}{ext}");
            CurrentFile = path;
            Changed?.Invoke();
            Diagnostics.Log("RECORD", "start: " + path);

            await using var input = await resp.Content.ReadAsStreamAsync(token);
            await using var output = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
            var buffer = new byte[32 * 1024];
            long lastReport = 0;
            while (!token.IsCancellationRequested)
            {
                var read = await input.ReadAsync(buffer, token);
                if (read <= 0) break;
                await output.WriteAsync(buffer.AsMemory(0, read), token);
                BytesWritten += read;
                // Fires only after more than 256 KB since the last report, which limits how often
                // listeners are notified.
                if (BytesWritten - lastReport > 256 * 1024) { lastReport = BytesWritten; Changed?.Invoke(); }
            }
        }
        catch (OperationCanceledException) { /* user stopped */ }
        catch (Exception ex) { Diagnostics.Log("RECORD", "failed: " + ex.Message); }
        finally
        {
            Diagnostics.Log("RECORD", $"stop: {BytesWritten / 1024} KB");
            // Clears the source only if it still belongs to this run, so a recording started after
            // Stop keeps its own source.
            if (_cts?.Token == token) _cts = null;
            Changed?.Invoke();
        }
    }
}
