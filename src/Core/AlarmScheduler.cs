namespace RaldaRex.Core;

/// <summary>
/// Fires alarms by polling this machine's own clock every ten seconds: the
/// hour and minute of an alarm mean the user's local time.
///
/// Missed-alarm policy: an alarm that fell due since the last check rings if it
/// is at most 5 minutes late. A later one (the PC was asleep) is skipped and
/// recorded in the diagnostics, and a once-only alarm is then disabled rather
/// than ringing for a time that has passed.
/// </summary>
public sealed class AlarmScheduler : IDisposable
{
    private static readonly TimeSpan MaxLate = TimeSpan.FromMinutes(5);

    private readonly AlarmStore _store;
    private readonly System.Threading.Timer _timer;
    private DateTime _lastCheck = DateTime.Now;

    public AlarmScheduler(AlarmStore store)
    {
        _store = store;
        _timer = new System.Threading.Timer(_ => Tick(), null, TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(10));
    }

    public event Action<Alarm>? Fired;

    private void Tick()
    {
        var now = DateTime.Now;
        // The window runs from the last check, not from now minus ten seconds, so a long sleep
        // still finds the alarm that fell due inside it.
        var since = _lastCheck; _lastCheck = now;
        // ToList copies the list, because Save and SetEnabled replace the store's list during the
        // loop.
        foreach (var a in _store.Alarms.Where(a => a.Enabled).ToList())
        {
            // An alarm fires when its first time after the last check is already past: with a
            // check at 07:29:55 and now 07:30:05, a 07:30 alarm is due.
            var at = a.NextTriggerAt(since);
            if (at > now)
            {
                continue;
            }
            // Beyond five minutes late, for example 07:30 seen at 07:40, it is skipped.
            if (now - at > MaxLate)
            {
                Diagnostics.Log("ALARM", $"{a.TimeLabel} missed while the PC was asleep, skipped");
                if (!a.Repeats)
                {
                    _store.SetEnabled(a.Id, false);
                }
                continue;
            }
            var next = a.Clone();
            // LastFiredAt is saved before the event fires, so a handler that reads the store sees
            // the alarm as fired.
            next.LastFiredAt = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            if (!next.Repeats)
            {
                next.Enabled = false;
            }
            _store.Save(next);
            Diagnostics.Log("ALARM", $"{a.TimeLabel} ringing ({a.Source}, {a.StationName})");
            Fired?.Invoke(a);
        }
    }

    public void Dispose() => _timer.Dispose();
}
