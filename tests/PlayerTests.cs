using System.IO;
using System.Net;
using System.Net.Sockets;
using RaldaRex.Core;
using RaldaRex.Playback;
using Xunit;

namespace RaldaRex.Tests;

/// <summary>The Player really plays here, through the system's libvlc, with no sound card.</summary>
public sealed class PlayerTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("player").FullName;
    private readonly StationRepository _repo = new();
    private readonly Player _player;

    public PlayerTests()
    {
        // These are global settings. With auto-skip on, an unreachable station gives way to the
        // next one after AutoSkipSeconds.
        Settings.Current.AutoSkipUnreachable = true;
        Settings.Current.AutoSkipSeconds = 8;
        _player = new Player(_repo);
    }

    public void Dispose() => _player.Dispose();

    /// <summary>A tone of the given length, made as the stand-in makes its episodes, written where the test can play it.</summary>
    private string Wav(string name, int seconds)
    {
        // The header gives the data length. The byte buffer holds the header plus one second of
        // BytesPerSecond for each second, filled with a 440 Hz tone.
        var header = Stubs.Audio.WavHeader((uint)(seconds * Stubs.Audio.BytesPerSecond));
        var bytes = new byte[header.Length + seconds * Stubs.Audio.BytesPerSecond];
        Stubs.Audio.Fill(header, 440, 0, bytes);
        File.WriteAllBytes(Path.Combine(_dir, name), bytes);
        return Path.Combine(_dir, name);
    }

    private static Station StationOf(string id, string url) => new() { Id = id, Name = "Station " + id, StreamUrl = url };

    private static bool Within(int seconds, Func<bool> done)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!done()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    [Fact]
    public void PlayStation_PlaysTheStationAndReportsIt()
    {
        var s = StationOf("t/tone", Wav("tone.wav", 5));
        int changes = 0;
        _player.ItemChanged += () => changes++;

        _player.PlayStation(s, new[] { s });

        // Playback starts asynchronously, so the test polls for up to ten seconds.
        Assert.True(Within(10, () => _player.IsPlaying));
        Assert.Equal(s.Name, _player.Title);
        Assert.Equal(1, changes);
        // The station played is put first in Recent.
        Assert.Equal("t/tone", Settings.Current.Recent[0]);
    }

    [Fact]
    public void NextAndPrevious_MoveThroughTheQueueAndWrap()
    {
        var tone = Wav("queue.wav", 5);
        var queue = new[] { StationOf("q/a", tone), StationOf("q/b", tone), StationOf("q/c", tone) };
        _player.PlayStation(queue[0], queue);

        _player.Next();
        Assert.Equal("q/b", _player.Current!.Station!.Id);
        _player.Previous();
        // From q/a, Previous wraps round to the last station, q/c.
        _player.Previous();
        Assert.Equal("q/c", _player.Current!.Station!.Id);
        // QueueFor hands back the caller's own Station instances, not copies.
        Assert.Same(queue[2], _player.QueueFor(queue[2]).Single(s => s.Id == "q/c"));
    }

    /// <summary>A refused connection fails at once; a server that never answers runs out the seconds.</summary>
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void AnUnreachableStation_GivesWayToTheNext(bool silent)
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 takes a free port. When silent, the listener stays open and accepts but never
        // answers; otherwise it is stopped, so the connection is refused.
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        if (!silent) listener.Stop();
        // One second keeps the silent case short.
        Settings.Current.AutoSkipSeconds = 1;
        var bad = StationOf("u/bad", $"http://127.0.0.1:{port}/stream");
        var good = StationOf("u/good", Wav("good.wav", 5));

        _player.PlayStation(bad, new[] { bad, good });

        Assert.True(Within(10, () => _player.Current?.Station?.Id == "u/good" && _player.IsPlaying));
    }

    [Fact]
    public void AnEpisode_ResumesAtItsSavedPositionAndIsCompletedAtItsEnd()
    {
        var e = new Episode { Id = "show/1", PodcastId = "show", Title = "One", AudioUrl = Wav("episode.wav", 9), DurationMs = 60_000 };
        // The saved position is 7 of 60 s. The file lasts only 9 s, so its real end, not
        // DurationMs, has to mark the episode finished.
        _repo.Podcasts.SavePosition(e.Id, 7_000, 60_000);
        var started = DateTime.UtcNow;

        _player.PlayEpisode(e, null);

        Assert.True(Within(10, () => _player.IsPlaying));
        Assert.True(Within(10, () => _repo.Podcasts.IsFinished(e)));
        // From 7 s the nine-second file ends in about two; from the start it would take nine.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(6));
        Assert.Equal("show/1", Settings.Current.LastEpisodeId);
    }

    [Fact]
    public void CurrentBands_FollowAChosenPreset()
    {
        Settings.Current.EqBands = new float[10];
        Settings.Current.EqPreamp = 12f;
        // Preset -1 means the custom bands and preamp come straight from settings.
        Settings.Current.EqPreset = -1;
        Assert.All(_player.CurrentBands(), b => Assert.Equal(0f, b));
        Assert.Equal(12f, _player.CurrentPreamp());

        var curves = Enumerable.Range(0, Player.PresetCount).Select(p =>
        {
            Settings.Current.EqPreset = p;
            return string.Join(",", _player.CurrentBands());
        }).ToList();
        // Settings are shared, so the custom preset is restored.
        Settings.Current.EqPreset = -1;

        Assert.Equal(Player.BandCount, Settings.Current.EqBands.Length);
        // More than half the presets must give different curves, so presets are not all flat.
        Assert.True(curves.Distinct().Count() > Player.PresetCount / 2);
    }
}
