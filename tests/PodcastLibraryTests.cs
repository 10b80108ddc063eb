using System.IO;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class PodcastLibraryTests
{
    private static readonly string FollowedFile = Path.Combine(Paths.Data, "followed_podcasts.json");

    public PodcastLibraryTests()
    {
        Directory.CreateDirectory(Paths.Data);
        File.Delete(FollowedFile);
        Settings.Current.EpisodePositions = new();
        Settings.Current.EpisodeDurations = new();
    }

    private static async Task<PodcastLibrary> Fresh()
    {
        var lib = new PodcastLibrary();
        await lib.EnsureLoadedAsync();
        return lib;
    }

    [Fact]
    public async Task Follow_PutsTheShowFirstOnce_KeepsItsFeed_AndSavesTheList()
    {
        var lib = await Fresh();

        await lib.FollowAsync(new Podcast { Id = "a", Name = "A", FeedUrl = "http://a.example/feed" });
        await lib.FollowAsync(new Podcast { Id = "b", Name = "B" });
        await lib.FollowAsync(new Podcast { Id = "a", Name = "A2" });

        var followed = (await Fresh()).Followed;
        Assert.Equal(["a", "b"], followed.Select(p => p.Id));
        Assert.Equal(("A2", "http://a.example/feed"), (followed[0].Name, followed[0].FeedUrl));
    }

    [Fact]
    public async Task Unfollow_AndToggle_RewriteTheFile()
    {
        var lib = await Fresh();
        await lib.FollowAsync(new Podcast { Id = "a" });
        await lib.FollowAsync(new Podcast { Id = "b" });
        var changes = 0;
        lib.FollowedChanged += () => changes++;

        await lib.UnfollowAsync("unknown");
        await lib.UnfollowAsync("b");
        Assert.False(await lib.ToggleFollowAsync(new Podcast { Id = "a" }));
        Assert.Empty((await Fresh()).Followed);
        Assert.True(await lib.ToggleFollowAsync(new Podcast { Id = "c" }));

        Assert.Equal(3, changes);
    }

    [Fact]
    public async Task Toggle_OnAFreshLibrary_UnfollowsAShowFromTheFile()
    {
        await (await Fresh()).FollowAsync(new Podcast { Id = "a" });

        Assert.False(await new PodcastLibrary().ToggleFollowAsync(new Podcast { Id = "a" }));
    }

    [Theory]
    [InlineData(3_580_000L, 3_600_000L, 0L, 3_600_000L, 3_600_000L)]
    [InlineData(3_579_999L, 3_600_000L, 0L, 3_579_999L, 3_600_000L)]
    [InlineData(3_590_000L, 0L, 3_600_000L, 3_600_000L, 3_600_000L)]
    [InlineData(-5L, 0L, 0L, 0L, 0L)]
    public void SavePosition_StoresTheEndWithinTheLast20Seconds(long pos, long dur, long known, long storedPos, long storedDur)
    {
        if (known > 0) Settings.Current.EpisodeDurations["e"] = known;

        new PodcastLibrary().SavePosition("e", pos, dur);

        Assert.Equal((storedPos, storedDur), (Settings.Current.EpisodePositions["e"], Settings.Current.EpisodeDurations["e"]));
    }

    [Theory]
    [InlineData(300_000L, 0L, 300_000L)]
    [InlineData(0L, 120_000L, 120_000L)]
    [InlineData(0L, 0L, long.MaxValue / 4)]
    public async Task MarkCompleted_MakesTheEpisodeFinished(long known, long indexed, long storedPos)
    {
        var lib = new PodcastLibrary();
        if (known > 0) Settings.Current.EpisodeDurations["p1/e1"] = known;
        if (indexed > 0)
        {
            Directory.CreateDirectory(Paths.Podcasts);
            File.WriteAllText(Path.Combine(Paths.Podcasts, "eps_p1.json"),
                $$"""{"savedAt":1,"items":[{"id":"p1/e1","podcastId":"p1","durationMs":{{indexed}}}]}""");
            await lib.ResolveEpisodeAsync("p1/e1");
        }
        var episode = new Episode { Id = "p1/e1" };

        lib.MarkCompleted("p1/e1");

        Assert.Equal(storedPos, lib.Position("p1/e1"));
        Assert.True(lib.IsFinished(episode));
        Assert.Equal(0, lib.ResumePositionMs(episode));
    }

    // Feed duration 100 s unless a duration learned from playback is stored.
    [Theory]
    [InlineData(0L, 0L, 100_000L, false, 0.0, 0L)]
    [InlineData(4_000L, 0L, 100_000L, false, 0.04, 0L)]
    [InlineData(50_000L, 0L, 100_000L, false, 0.5, 50_000L)]
    [InlineData(85_000L, 0L, 100_000L, true, 0.85, 0L)]
    [InlineData(90_000L, 200_000L, 100_000L, false, 0.45, 90_000L)]
    [InlineData(150_000L, 0L, 0L, false, 0.0, 150_000L)]
    [InlineData(150_000L, 0L, 100_000L, true, 1.0, 0L)]
    public void FinishedProgressAndResume_FollowPositionAndDuration(long pos, long known, long feed, bool finished, double progress, long resume)
    {
        if (pos > 0) Settings.Current.EpisodePositions["e"] = pos;
        if (known > 0) Settings.Current.EpisodeDurations["e"] = known;
        var lib = new PodcastLibrary();
        var e = new Episode { Id = "e", DurationMs = feed };

        Assert.Equal(finished, lib.IsFinished(e));
        Assert.Equal(progress, lib.Progress(e), 6);
        Assert.Equal(resume, lib.ResumePositionMs(e));
    }
}
