/*
 * Checks how Alarm picks its next trigger time and how AlarmStore orders, reports and saves
 * alarms. The store test deletes alarms.json first so the store starts empty. It ends by building
 * a second store, which can learn the alarms only from that file.
 */
using System.IO;
using RaldaRex.Core;
using Xunit;

namespace RaldaRex.Tests;

public class AlarmTests
{
    private static readonly string FilePath = Path.Combine(Paths.Data, "alarms.json");

    // Now is Wednesday 15 January 2025, 08:00 and the given seconds.
    [Theory]
    [InlineData(9, 0, "", 30, "2025-01-15 09:00")]
    [InlineData(8, 0, "", 0, "2025-01-16 08:00")]
    [InlineData(9, 0, "3", 30, "2025-01-15 09:00")]
    [InlineData(8, 0, "3", 0, "2025-01-22 08:00")]
    [InlineData(7, 0, "1,5", 30, "2025-01-17 07:00")]
    public void NextTriggerAt_IsTheNextSlotOnAListedDay(int hour, int minute, string days, int second, string expected)
    {
        var alarm = new Alarm { Hour = hour, Minute = minute, Days = days.Split(',', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToList() };

        // Day 3 is Wednesday. At 08:00:00 an 08:00 slot that same day already counts as past, so
        // it moves a week on to the 22nd. With "1,5" at 07:00 the next listed day is Friday the
        // 17th.
        Assert.Equal(DateTime.Parse(expected), alarm.NextTriggerAt(new DateTime(2025, 1, 15, 8, 0, second)));
    }

    [Fact]
    public void AlarmStore_KeepsUpsertsInTimeOrder_AndReloadsFromItsFile()
    {
        Directory.CreateDirectory(Paths.Data);
        File.Delete(FilePath);
        var store = new AlarmStore();
        var changes = 0;
        store.Changed += () => changes++;
        var late = new Alarm { Hour = 9, StationName = "Late" };
        var early = new Alarm { Hour = 7, Minute = 30, StationName = "Early" };

        store.Save(late);
        store.Save(early);
        Assert.Equal(["Early", "Late"], store.Alarms.Select(a => a.StationName));

        var moved = late.Clone();
        moved.Hour = 6;
        store.Save(moved);
        // The clone keeps late's Id, so saving it replaces late instead of adding a third alarm,
        // and at 06:00 it sorts first.
        Assert.Equal(["Late", "Early"], store.Alarms.Select(a => a.StationName));

        store.SetEnabled(early.Id, false);
        store.SetEnabled(early.Id, false);
        store.Remove(late.Id);
        store.Remove("unknown");
        // Seven calls give five changes: the repeated SetEnabled and the Remove of an unknown id
        // raise nothing.
        Assert.Equal(5, changes);
        // The caller's object is untouched; only the store's own entry is disabled.
        Assert.True(early.Enabled);

        var reloaded = new AlarmStore().Alarms.Single();
        Assert.Equal((early.Id, 7, 30, false), (reloaded.Id, reloaded.Hour, reloaded.Minute, reloaded.Enabled));
    }
}
