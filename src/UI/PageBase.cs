/*
 * Base for WPF pages that gives them access to the app's shared repository and player, and builds
 * station view models wired to both. RefreshStates resyncs the favourite and playing flags on
 * existing models.
 */
using System.Windows.Controls;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

public abstract class PageBase : UserControl
{
    protected App App => App.Instance;
    protected StationRepository Repo => App.Repo;
    protected Player Player => App.Player;
    protected System.Windows.Threading.Dispatcher Ui => Dispatcher;

    /// <summary>Overridden by pages that own the global search box.</summary>
    public virtual SearchBox Search => null;

    /// <summary>Called when this page becomes the visible one.</summary>
    public virtual void OnShown() { }

    /// <summary>
    /// Play uses the siblings list as the queue when one is given, otherwise the player's own queue
    /// for the station.
    /// </summary>
    protected StationVm Vm(Station s, Func<IReadOnlyList<Station>> siblings = null, Action remove = null) =>
        new(s, () => Player.PlayStation(s, siblings?.Invoke() ?? Player.QueueFor(s)),
            () => Repo.ToggleFavorite(s.Id), remove)
        {
            IsFavorite = Repo.IsFavorite(s.Id),
            IsPlaying = Player.Current?.Station?.Id == s.Id,
        };

    protected void RefreshStates(IEnumerable<StationVm> vms)
    {
        var now = Player.Current?.Station?.Id;
        foreach (var v in vms)
        {
            v.IsFavorite = Repo.IsFavorite(v.Station.Id);
            v.IsPlaying = v.Station.Id == now;
        }
    }

    protected void RunOnUi(Action a)
    {
        // Off the UI thread, the action is queued without waiting for it to run.
        if (Ui.CheckAccess()) a();
        else Ui.BeginInvoke(a);
    }
}
