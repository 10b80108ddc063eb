using System.Diagnostics;
using System.Text;

namespace RaldaRex.Stubs;

// Stands in for the stations' and shows' audio: WAV files (PCM 16-bit mono, 16 kHz) of a sine tone,
// made as they are sent; ICY metadata blocks; and plain BMP pictures for logos and artwork.
public static class Audio
{
    public const int Rate = 16_000;
    public const int BytesPerSecond = Rate * 2;
    public const int MetaInt = 16_000;
    /// <summary>Data size an endless stream claims: about 18 hours.</summary>
    public const uint Endless = 0x7FFF_0000;
    /// <summary>Seconds sent at once when a stream starts; then it goes at real time.</summary>
    private const double Burst = 2;
    public const int TitleSeconds = 5;

    public static byte[] WavHeader(uint dataBytes)
    {
        var h = new byte[44];
        using var w = new BinaryWriter(new MemoryStream(h));
        w.Write("RIFF"u8); w.Write(dataBytes + 36); w.Write("WAVE"u8);
        w.Write("fmt "u8); w.Write(16); w.Write((short)1); w.Write((short)1);
        w.Write(Rate); w.Write(BytesPerSecond); w.Write((short)2); w.Write((short)16);
        w.Write("data"u8); w.Write(dataBytes);
        return h;
    }

    /// <summary>The bytes of a WAV "file" from any offset: the header, then the tone.</summary>
    public static void Fill(byte[] header, double pitch, long pos, Span<byte> dest)
    {
        for (int i = 0; i < dest.Length; i++, pos++)
        {
            if (pos < header.Length) { dest[i] = header[pos]; continue; }
            long n = pos - header.Length;
            var v = (short)(6000 * Math.Sin(2 * Math.PI * pitch * (n / 2) / Rate));
            dest[i] = (byte)(n % 2 == 0 ? v : v >> 8);
        }
    }

    /// <summary>Length byte (in 16-byte units), then StreamTitle='...'; padded with zeros.</summary>
    public static byte[] IcyBlock(string title)
    {
        var text = Encoding.UTF8.GetBytes($"StreamTitle='{title}';");
        var block = new byte[1 + (text.Length + 15) / 16 * 16];
        block[0] = (byte)((block.Length - 1) / 16);
        text.CopyTo(block, 1);
        return block;
    }

    /// <summary>
    /// An endless WAV stream at real time after a burst; with metadata, a StreamTitle block follows
    /// every MetaInt bytes of audio (the WAV header counts), the title changing every TitleSeconds.
    /// </summary>
    public static async Task PumpAsync(Stream output, double pitch, List<string> titles, bool metadata, CancellationToken ct)
    {
        var header = WavHeader(Endless);
        var chunk = new byte[BytesPerSecond / 4];
        var clock = Stopwatch.StartNew();
        long pos = 0;
        int untilMeta = MetaInt;
        while (!ct.IsCancellationRequested)
        {
            Fill(header, pitch, pos, chunk);
            for (int off = 0; off < chunk.Length;)
            {
                int n = metadata ? Math.Min(untilMeta, chunk.Length - off) : chunk.Length - off;
                await output.WriteAsync(chunk.AsMemory(off, n), ct);
                off += n;
                untilMeta -= n;
                if (metadata && untilMeta == 0)
                {
                    await output.WriteAsync(IcyBlock(titles[(int)((pos + off) / BytesPerSecond / TitleSeconds % titles.Count)]), ct);
                    untilMeta = MetaInt;
                }
            }
            pos += chunk.Length;
            var ahead = TimeSpan.FromSeconds((double)pos / BytesPerSecond - Burst) - clock.Elapsed;
            if (ahead > TimeSpan.Zero) await Task.Delay(ahead, ct);
        }
    }

    /// <summary>A square 24-bit BMP in one colour taken from the key, so each picture differs.</summary>
    public static byte[] Bmp(string key, int size)
    {
        size = Math.Clamp(size, 1, 600);
        int row = (size * 3 + 3) / 4 * 4;
        var bmp = new byte[54 + row * size];
        using var w = new BinaryWriter(new MemoryStream(bmp));
        w.Write("BM"u8); w.Write(bmp.Length); w.Write(0); w.Write(54); w.Write(40);
        w.Write(size); w.Write(size); w.Write((short)1); w.Write((short)24); // the rest stays 0
        var colour = BitConverter.GetBytes(Hash(key)).AsSpan(0, 3);
        for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++) colour.CopyTo(bmp.AsSpan(54 + y * row + x * 3));
        return bmp;
    }

    /// <summary>FNV-1a: stable across runs, unlike string.GetHashCode.</summary>
    public static uint Hash(string s) => s.Aggregate(2166136261u, (a, c) => (a ^ c) * 16777619u);

    /// <summary>A pitch between 220 and 660 Hz picked from the key.</summary>
    public static double Pitch(string key) => 220 + Hash(key) % 12 * 40;
}
