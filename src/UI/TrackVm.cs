/*
 * View model wrapping one track for display, with a play command and a playing flag.
 */
using System.Windows.Input;
using RaldaRex.Core;

namespace RaldaRex.UI;

public sealed class TrackVm : ObservableObject
{
    public Track Track { get; }
    public string Title => Track.Title;
    public string Detail { get; }
    public ICommand Play { get; }

    private bool _playing;
    public bool IsPlaying { get => _playing; set => Set(ref _playing, value); }

    public TrackVm(Track t, Action play)
    {
        Track = t;
        Play = new RelayCommand(play);
        // Empty parts are skipped, so no separator appears beside a missing subtitle or duration.
        Detail = string.Join(" · ", new[] { t.Subtitle, t.DurationLabel }.Where(s => s.Length > 0));
    }
}
