using System.Net.Http;
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace RaldaRex.Core;

public static class ImageCache
{
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = true })
    { Timeout = TimeSpan.FromSeconds(15) };

    // A station logo is a small image: anything this large is an error page
    // or a redirect loop, and it must not be written to the logo cache.
    private const long MaxBytes = 4L * 1024 * 1024;

    /// <summary>
    /// One task per key, so concurrent requests for the same logo share one download and decode.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Task<BitmapSource?>> Tasks = new();

    // At most six downloads at a time.
    private static readonly SemaphoreSlim Slots = new(6, 6);

    static ImageCache()
    {
        Http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 RaldaRex-PC/1.0");
    }

    /// <summary>
    /// A logo, decoded and frozen for WPF. Retried on the next call after a
    /// failure (the dictionary drops the failed task), so a logo that is
    /// late to arrive still renders; the disk cache makes the retry free.
    /// </summary>
    public static Task<BitmapSource?> GetAsync(string? url, int decodeWidth = 320)
    {
        // Only http and https URLs are fetched; anything else yields null at once, without
        // caching.
        if (string.IsNullOrWhiteSpace(url) || !url.StartsWith("http", StringComparison.OrdinalIgnoreCase))
        {
            return Task.FromResult<BitmapSource?>(null);
        }
        // The decode width is part of the identity: the same URL serves a
        // small tile and a full-resolution cover, and whichever asks first
        // must not decide for the other.
        var key = url + "#" + decodeWidth;
        return Tasks.GetOrAdd(key, _ => LoadAsync(key, url, decodeWidth));
    }

    private static async Task<BitmapSource?> LoadAsync(string key, string url, int decodeWidth)
    {
        var image = await LoadOnceAsync(url, decodeWidth);
        if (image is null)
        {
            // A failed load is dropped from the dictionary so the next call tries again; successes
            // stay for the whole session.
            Tasks.TryRemove(key, out _);
        }
        return image;
    }

    private static async Task<BitmapSource?> LoadOnceAsync(string url, int decodeWidth)
    {
        // The file is named by a SHA-1 of the URL alone, so all decode widths share one downloaded
        // file.
        var file = Path.Combine(Paths.Logos, Hash(url));
        try
        {
            byte[]? bytes = null;
            if (File.Exists(file))
            {
                bytes = await File.ReadAllBytesAsync(file);
            }
            // An empty file on disk is treated as absent and downloaded again.
            if (bytes is null || bytes.Length == 0)
            {
                // The slot is taken only for network work; cache hits are never throttled.
                await Slots.WaitAsync();
                try
                {
                    using var resp = await Http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                    if (!resp.IsSuccessStatusCode)
                    {
                        return null;
                    }
                    // The header is checked first to avoid reading a huge body; the second check
                    // covers servers that send no length.
                    if (resp.Content.Headers.ContentLength > MaxBytes)
                    {
                        // Oversized: not an image this app should hold.
                        return null;
                    }
                    bytes = await resp.Content.ReadAsByteArrayAsync();
                    if (bytes.Length == 0 || bytes.Length > MaxBytes)
                    {
                        return null;
                    }
                    Directory.CreateDirectory(Paths.Logos);
                    await File.WriteAllBytesAsync(file, bytes);
                }
                finally
                {
                    Slots.Release();
                }
            }
            // Decoding happens outside the slot, so a slow decode does not hold up downloads. A file
            // that does not decode (a page that is not an image, a cut write) is deleted, so the
            // retry downloads it again.
            var image = Decode(bytes, decodeWidth);
            if (image is null) File.Delete(file);
            return image;
        }
        catch
        {
            return null;
        }
    }

    public static BitmapSource? Decode(byte[] bytes, int decodeWidth)
    {
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            // OnLoad reads the stream fully during EndInit, so the stream can go and Freeze allows
            // use from any thread.
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.CreateOptions = BitmapCreateOptions.IgnoreColorProfile;
            img.DecodePixelWidth = decodeWidth;
            img.StreamSource = new MemoryStream(bytes);
            img.EndInit();
            img.Freeze();
            return img;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// An image file already on disk, decoded once and shared, so repeated
    /// requests never re-read the file.
    /// </summary>
    public static BitmapSource? FromFile(string path, int decodeWidth = 160)
    {
        try
        {
            // Files share the dictionary under a "file:" prefix, which no URL key can take. The
            // width is not in the key, so the first caller's width holds for the path, and a
            // failed decode is cached as null.
            return Tasks.GetOrAdd("file:" + path, _ => Task.FromResult(Decode(File.ReadAllBytes(path), decodeWidth))).Result;
        }
        catch
        {
            return null;
        }
    }

    private static string Hash(string s) =>
        Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(s))).ToLowerInvariant();
}
