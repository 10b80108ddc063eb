using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using RaldaRex.Core;

namespace RaldaRex.Playback;

/// <summary>
/// Watches the output-device roster and reacts only to devices the user marked as
/// trusted: a known BT speaker/headset connecting starts playback, and one leaving
/// pauses it — but only if playback is actually going on.
/// Bluetooth A/V carries no controls, so a connection is the only signal there is.
/// Polled rather than event-driven: VLC exposes no device notification and the audio
/// API's callback thread makes COM events awkward.
/// </summary>
public sealed class DeviceWatcher : System.IDisposable
{
    private readonly Player _player;
    private readonly DispatcherTimer _timer;
    private bool _primed;
    private HashSet<string> _known = new();

    public IReadOnlyList<string> Connected { get; private set; } = new List<string>();

    /// <summary>Fired when the connected list changes — the UI shows/hides the reveal.</summary>
    public event System.Action? Changed;

    public DeviceWatcher(Player player, Dispatcher ui)
    {
        _player = player;
        _timer = new DispatcherTimer(DispatcherPriority.Background, ui)
        {
            Interval = System.TimeSpan.FromSeconds(5),
        };
        _timer.Tick += (_, _) => Poll();
        _timer.Start();
        // Polls once right away so the first roster is learned as baseline before any tick; the
        // timer runs on the UI dispatcher at background priority.
        Poll();
    }

    public void Poll()
    {
        var now = _player.Devices()
            .Select(d => d.Name)
            .Where(n => !string.IsNullOrWhiteSpace(n))
            .ToHashSet();
        // Set differences by device name: two outputs sharing a name count as one, and a rename
        // reads as one leaving and another arriving.
        var arrived = now.Except(_known).ToList();
        var left = _known.Except(now).ToList();
        _known = now;
        Connected = now.OrderBy(n => n).ToList();
        // Nothing changed, so neither Changed nor any playback action fires; a steady roster is
        // silent, and an empty first roster is still the baseline.
        if (arrived.Count == 0 && left.Count == 0)
        {
            _primed = true;
            return;
        }
        Changed?.Invoke();
        // The first poll only learns what is already plugged in; acting on it would
        // resume playback the user never asked for when the app starts.
        if (!_primed)
        {
            _primed = true;
            return;
        }
        var s = Settings.Current;
        foreach (var name in arrived)
        {
            if (!s.BtTrusted.Contains(name))
                continue;
            Diagnostics.Log("DEVICE", "trusted output connected: " + name);
            // Several trusted arrivals in one poll resume only once, since IsPlaying is checked
            // before each.
            if (s.BtAutoStart && !_player.IsPlaying)
                _player.ResumeLast();
        }
        foreach (var name in left)
        {
            if (!s.BtTrusted.Contains(name))
                continue;
            Diagnostics.Log("DEVICE", "trusted output gone: " + name);
            // Pausing needs playback running, so a disconnect while already paused or stopped does
            // nothing.
            if (s.BtPauseOnDisconnect && _player.IsPlaying)
                _player.Pause();
        }
    }

    public void Dispose() => _timer.Stop();
}
