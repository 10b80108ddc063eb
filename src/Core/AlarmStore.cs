using System.IO;
using System.Text.Json.Serialization;

namespace RaldaRex.Core;

/// <summary>
/// The alarms the user has set, kept in their own JSON file.
/// </summary>
public sealed class AlarmStore
{
    private static readonly string FilePath = Path.Combine(Paths.Data, "alarms.json");
    // The scheduler's timer thread and the UI thread both change the list: each change reads and
    // replaces it under this lock, so neither overwrites the other.
    private readonly object _gate = new();
    public event Action? Changed;

    /// <summary>
    /// Read once when the store is built; a missing or unreadable file starts with an empty list.
    /// Every change replaces the whole list, never mutates it.
    /// </summary>
    public IReadOnlyList<Alarm> Alarms { get; private set; } = Json.Read<List<Alarm>>(FilePath) ?? new();

    public Alarm? ById(string? id) =>
        id is null ? null : Alarms.FirstOrDefault(a => a.Id == id);

    /// <summary>The next alarm that would ring, for the "next alarm" summary.</summary>
    public (Alarm alarm, DateTime at)? Next()
    {
        var now = DateTime.Now;
        // Null when no alarm is enabled; the cast lets FirstOrDefault return null rather than a
        // default tuple.
        return Alarms
            .Where(a => a.Enabled)
            .Select(a => (a, at: a.NextTriggerAt(now)))
            .OrderBy(t => t.at)
            .Cast<(Alarm, DateTime)?>()
            .FirstOrDefault();
    }

    public void Save(Alarm alarm)
    {
        // Replacing by Id makes Save an upsert, and the list stays sorted by time of day, so two
        // alarms at 07:30 keep no set order between them.
        lock (_gate)
        {
            var list = Alarms.Where(a => a.Id != alarm.Id).Append(alarm)
                .OrderBy(a => a.Hour).ThenBy(a => a.Minute).ToList();
            Put(list);
        }
    }

    public void Remove(string id)
    {
        lock (_gate)
        {
            var list = Alarms.Where(a => a.Id != id).ToList();
            // Only a real removal writes the file and raises Changed; an unknown id does nothing.
            if (list.Count != Alarms.Count)
            {
                Put(list);
            }
        }
    }

    public void SetEnabled(string id, bool enabled)
    {
        var a = ById(id);
        if (a is null || a.Enabled == enabled)
        {
            return;
        }
        // The stored alarm is never mutated; the clone goes through Save so the file and Changed
        // follow.
        var copy = a.Clone();
        copy.Enabled = enabled;
        Save(copy);
    }

    /// <summary>
    /// Memory first, then disk, then listeners, so a handler reading Alarms sees the new list.
    /// </summary>
    private void Put(List<Alarm> list)
    {
        Alarms = list;
        Json.Write(FilePath, list);
        Changed?.Invoke();
    }
}
