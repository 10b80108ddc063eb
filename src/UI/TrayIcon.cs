/*
 * Puts an icon in the notification area whose context menu forwards play/pause, previous and next
 * to the app's player, and open and exit to the app. It keeps the menu's now-playing line, the
 * play/pause label and the tooltip in step with the player. Refresh runs once at construction,
 * again on each Title, IsPlaying or Subtitle change, and on each song change. A song change can
 * also show a balloon when the user's setting allows it.
 */
using System.Drawing;
using System.Windows.Forms;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

/// <summary>The notification area icon: playback controls, what is playing, and song change balloons.</summary>
public sealed class TrayIcon : IDisposable
{
    readonly App _app;
    readonly NotifyIcon _icon;
    readonly ToolStripMenuItem _playPause;
    readonly ToolStripMenuItem _nowPlaying;

    public TrayIcon(App app)
    {
        _app = app;

        var menu = new ContextMenuStrip();
        // Disabled, so this item only shows text and cannot be clicked.
        _nowPlaying = new ToolStripMenuItem(Loc.S("pc_now_playing_empty")) { Enabled = false };
        _playPause = new ToolStripMenuItem(Loc.S("play_pause"), null, (_, _) => _app.Player.TogglePlayPause());
        menu.Items.Add(_nowPlaying);
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(_playPause);
        menu.Items.Add(new ToolStripMenuItem(Loc.S("previous"), null, (_, _) => _app.Player.Previous()));
        menu.Items.Add(new ToolStripMenuItem(Loc.S("next"), null, (_, _) => _app.Player.Next()));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add(new ToolStripMenuItem(Loc.S("pc_tray_open"), null, (_, _) => _app.ShowMain()));
        menu.Items.Add(new ToolStripMenuItem(Loc.S("pc_tray_exit"), null, (_, _) => _app.Quit()));

        Icon icon;
        // If the icon file cannot be loaded, the stock application icon is used instead.
        try { icon = new Icon(System.IO.Path.Combine(Paths.Assets, "raldarex.ico")); }
        catch { icon = SystemIcons.Application; }

        _icon = new NotifyIcon { Icon = icon, Visible = true, Text = "RaldaRex", ContextMenuStrip = menu };
        _icon.DoubleClick += (_, _) => _app.ShowMain();

        _app.Player.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName is nameof(Player.Title) or nameof(Player.IsPlaying) or nameof(Player.Subtitle)) { Refresh(); }
        };
        _app.Player.SongChanged += () =>
        {
            Refresh();
            // A balloon needs both a song string and a current item; it is asked to show for 4000
            // ms, with the item's title as its heading.
            if (Settings.Current.NotifySongChange && _app.Player.Song is { } song && _app.Player.Current is { } current)
                _icon.ShowBalloonTip(4000, current.Title, song, ToolTipIcon.None);
        };
        Refresh();
    }

    void Refresh()
    {
        Player p = _app.Player;
        // Title "Radio" with subtitle "News" gives "Radio · News"; an empty subtitle gives just
        // the title.
        string now = p.HasItem ? (p.Subtitle.Length > 0 ? p.Title + " · " + p.Subtitle : p.Title) : Loc.S("pc_now_playing_empty");
        // Text longer than 60 characters keeps its first 60 and gets an ellipsis.
        _nowPlaying.Text = now.Length > 60 ? now[..60] + "…" : now;
        _playPause.Text = p.IsPlaying ? Loc.S("pc_pause") : Loc.S("pc_play");
        // The tooltip names the title only while the player has an item.
        string tip = "RaldaRex" + (p.HasItem ? " · " + p.Title : "");
        _icon.Text = tip.Length > 63 ? tip[..63] : tip;                                 // the tooltip text is kept short
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Dispose();
    }
}
