using System.IO;
using System.Text;
using RaldaRex.Core;
using RaldaRex.Playback;
using RaldaRex.Stubs;
using Xunit;
using Failure = RaldaRex.Core.StreamProbe.Failure;

namespace RaldaRex.Tests;

/// <summary>StreamProbe, the Recorder and the Player on the streams' stand-ins.</summary>
public sealed class StreamTests : IDisposable
{
    private readonly StubServers _stubs = StubServers.Start();

    public void Dispose() => _stubs.Dispose();

    private string At(string url) => url.Replace("{streams}", _stubs.Streams).Replace("{icy}", _stubs.Icy);

    private static bool Within(int seconds, Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    /// <summary>A stream; an "ICY 200 OK" server; a playlist (around spaces, or typed audio/mpegurl), followed to its stream, whose address may hold "=" or be such a server.</summary>
    [Theory]
    [InlineData("{streams}/stream/deejay", "{streams}/stream/deejay", "Radio Deejay")]
    [InlineData(" {streams}/playlist/capital.pls ", "{streams}/stream/capital", "Radio Capital")]
    [InlineData("{streams}/playlist/query.m3u", "{streams}/stream/deejay?id=5", "Radio Deejay")]
    [InlineData("{icy}/live", "{icy}/live", "Radio Vecchia Onda")]
    [InlineData("{streams}/playlist/live.m3u", "{icy}/live", "Radio Vecchia Onda")]
    [InlineData("{streams}/playlist/mpegurl.m3u", "{streams}/stream/rai1", "Rai Radio 1")]
    public async Task Probe_FindsTheStreamAndTheNameItGives(string url, string stream, string name)
    {
        var r = await StreamProbe.ProbeAsync(At(url));

        Assert.Equal((true, At(stream), name, (Failure?)null), (r.Ok, r.StreamUrl, r.StationName, r.Fail));
    }

    /// <summary>One row a branch; the failure goes by name, as xunit drops rows holding an enum of the app's assembly.</summary>
    [Theory]
    [InlineData("ftp://127.0.0.1/live", nameof(Failure.Scheme))]
    [InlineData("{streams}/drop", nameof(Failure.Connection))]
    [InlineData("{streams}/chain/2.m3u", nameof(Failure.TooManyRedirects))]
    [InlineData("{streams}/stream/gone", nameof(Failure.Http))]
    [InlineData("{icy}/gone", nameof(Failure.Http))]
    [InlineData("{streams}/playlist/empty.m3u", nameof(Failure.EmptyPlaylist))]
    [InlineData("{streams}/playlist/self.pls", nameof(Failure.SelfPlaylist))]
    [InlineData("{streams}/about/deejay.html", nameof(Failure.Html))]
    [InlineData("{streams}/status-json.xsl", nameof(Failure.NotAudio))]
    public async Task Probe_NamesWhatIsWrong(string url, string fail)
    {
        var r = await StreamProbe.ProbeAsync(At(url));

        Assert.Equal((false, (Failure?)Enum.Parse<Failure>(fail)), (r.Ok, r.Fail));
    }

    [Fact]
    public void Recorder_WritesTheStreamToAFileUntilStopped()
    {
        var folder = Directory.CreateTempSubdirectory("rec").FullName;
        Settings.Current.RecordFolder = folder;
        var rec = new Recorder();

        rec.Start(new Station { Id = "t/rec", Name = "Radio Deejay", StreamUrl = At("{streams}/stream/deejay") });
        Assert.True(Within(5, () => rec.BytesWritten > 64 * 1024));
        rec.Stop();

        var file = rec.CurrentFile!;
        Assert.Equal(folder, Path.GetDirectoryName(file));
        Assert.True(Within(5, () => File.Exists(file) && new FileInfo(file).Length == rec.BytesWritten));
        var bytes = File.ReadAllBytes(file);
        Assert.Equal("RIFF", Encoding.ASCII.GetString(bytes, 0, 4));
        // The recorder asks for the audio alone, without the stream's title blocks.
        Assert.DoesNotContain("StreamTitle=", Encoding.Latin1.GetString(bytes));
    }

    [Fact]
    public void Player_PlaysAStream_ReportsItsSong_AndRecordsThePlay()
    {
        Settings.Current.AutoSkipUnreachable = false;
        Settings.Current.Recent = new();
        using var player = new Player(new StationRepository());
        string? song = null;
        player.SongChanged += () => song ??= player.Song;
        var s = new Station { Id = "rb/italia", Name = "Radio Italia", StreamUrl = At("{streams}/stream/italia") };

        player.PlayStation(s, [s]);

        Assert.True(Within(5, () => player.IsPlaying && song != null));
        Assert.Contains(song, _stubs.Data.Titles);
        Assert.Equal(("rb/italia", "rb/italia"), (Settings.Current.Recent[0], Settings.Current.LastPlayedId));
    }
}
