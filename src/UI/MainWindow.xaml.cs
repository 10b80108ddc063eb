using System.ComponentModel;
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

/// <summary>
/// The main window: the radio, podcast and settings pages behind a navigation strip, and the
/// player bar with recording and the way into the mini player.
/// </summary>
public partial class MainWindow : Window
{
    readonly Player _player = App.Instance.Player;
    readonly PageBase[] _pages;
    readonly Recorder _recorder = new();
    /// <summary>The station the running recording belongs to.</summary>
    Station? _recorded;
    MediaKeys? _keys;
    MiniPlayerWindow? _mini;
    int _tab = -1;
    /// <summary>Set when the seek bar is moved from code, so only the user's moves seek.</summary>
    bool _moving;
    bool _dragging;
    /// <summary>Set when this window has asked App.Quit to run, so the close its Shutdown sends goes through.</summary>
    bool _quitting;
    bool _closed;

    public MainWindow()
    {
        InitializeComponent();
        _pages = [RadioTab, PodcastTab, SettingsTab];
        PlayerBar.DataContext = _player;
        LoadBounds();

        _player.PropertyChanged += Player_PropertyChanged;
        _player.ItemChanged += Player_ItemChanged;
        // Recorder reports from its download thread.
        _recorder.Changed += () => Dispatcher.InvokeAsync(ShowRecording);
        Application.Current.Exit += (_, _) => StopRecording();
        App.Instance.Devices.Changed += ShowCarReveal;
        IsVisibleChanged += (_, _) => { if (!IsVisible) { SaveBounds(); Settings.Save(); } };

        SmoothScroll.Attach(this);
        RenderFallback.Watch(this, BarEdge, m => Diagnostics.Log("RENDER", m));

        ShowPosition();
        ShowRecording();
        ShowCarReveal();
        Select(Math.Clamp(Settings.Current.LastTab, 0, _pages.Length - 1));
    }

    PageBase Shown => _pages[_tab];

    // ----- Pages -----

    void Select(int tab)
    {
        if (tab == _tab) return;
        // Leaving settings may have trusted a car kit, which retires the reveal.
        if (_tab >= 0 && Shown == SettingsTab) ShowCarReveal();
        _tab = tab;
        for (int i = 0; i < _pages.Length; i++)
            _pages[i].Visibility = i == tab ? Visibility.Visible : Visibility.Collapsed;
        // Checking the strip's button comes back through Nav_Checked, which then finds nothing to do.
        (tab switch { 0 => NavRadio, 1 => NavPodcast, _ => NavSettings }).IsChecked = true;
        if (Settings.Current.LastTab != tab)
        {
            Settings.Current.LastTab = tab;
            Settings.Save();
        }
        Shown.OnShown();
    }

    void Nav_Checked(object sender, RoutedEventArgs e) => Select(sender == NavRadio ? 0 : sender == NavPodcast ? 1 : 2);

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        base.OnPreviewKeyDown(e);
        if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control && Shown.Search is { } search)
        {
            search.FocusInput();
            e.Handled = true;
        }
    }

    // ----- Bluetooth reveal -----

    void ShowCarReveal()
    {
        bool show = App.Instance.Devices.Connected.Count > 0 && !Settings.Current.CarModeConfigured;
        CarReveal.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
    }

    void CarReveal_Click(object sender, RoutedEventArgs e)
    {
        Select(2);
        // The page was collapsed until now; its sections have no place to scroll to before a layout pass.
        UpdateLayout();
        SettingsTab.Scroll("bluetooth");
    }

    // ----- Player bar -----

    void Previous_Click(object sender, RoutedEventArgs e) => _player.Previous();
    void PlayPause_Click(object sender, RoutedEventArgs e) => _player.TogglePlayPause();
    void Next_Click(object sender, RoutedEventArgs e) => _player.Next();
    void Mute_Click(object sender, RoutedEventArgs e) => _player.Muted = !_player.Muted;

    void Player_PropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // The seek bar follows playback, except while the user holds its thumb.
        if (!_dragging && e.PropertyName is nameof(Player.PositionMs) or nameof(Player.LengthMs))
            ShowPosition();
    }

    void ShowPosition()
    {
        // Maximum is set here rather than bound: a shorter length clamps Value, and that clamp
        // must not read as a seek.
        _moving = true;
        SeekBar.Maximum = Math.Max(0, _player.LengthMs);
        SeekBar.Value = _player.PositionMs;
        _moving = false;
    }

    void SeekBar_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // Clicks and keys seek at once; a drag seeks once, when the thumb is let go.
        if (_moving || _dragging) return;
        _player.Seek((long)SeekBar.Value);
    }

    void SeekBar_DragStarted(object sender, DragStartedEventArgs e) => _dragging = true;

    void SeekBar_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _dragging = false;
        _player.Seek((long)SeekBar.Value);
    }

    void MiniPlayer_Click(object sender, RoutedEventArgs e)
    {
        if (_mini == null)
        {
            _mini = new MiniPlayerWindow();
            _mini.Closed += (_, _) => _mini = null;
            _mini.Show();
        }
        _mini.Activate();
        // The mini player stands in for the main window until its back button brings it back.
        Hide();
    }

    // ----- Recording -----

    /// <summary>The playing station, when it can be recorded.</summary>
    Station? RecordableStation =>
        _player.Current is { Kind: ItemKind.Station, Station: { } s } && Recorder.CanRecord(s) ? s : null;

    void Record_Click(object sender, RoutedEventArgs e)
    {
        if (_recorder.IsRecording)
        {
            _recorder.Stop();
            return;
        }
        if (RecordableStation is not { } station) return;
        _recorded = station;
        _recorder.Start(station);
    }

    void StopRecording()
    {
        if (_recorder.IsRecording) _recorder.Stop();
    }

    void Player_ItemChanged()
    {
        // A recording belongs to the station that was playing when it started.
        if (_player.Current?.Station?.Id != _recorded?.Id) StopRecording();
        ShowRecording();
    }

    void ShowRecording()
    {
        bool on = _recorder.IsRecording;
        RecordButton.Visibility = on || RecordableStation != null ? Visibility.Visible : Visibility.Collapsed;
        RecordGlyph.Text = on ? "\uE71A" : "\uE7C8";
        RecordButton.ToolTip = Loc.S(on ? "pc_record_stop" : "pc_record_start");
        RecordingLabel.Visibility = on ? Visibility.Visible : Visibility.Collapsed;
        // The size grows with Recorder's progress reports, which shows the download is alive.
        RecordingLabel.Text = Loc.S("pc_recording_size", (_recorder.BytesWritten / 1048576.0).ToString("0.0"));
    }

    // ----- Media keys -----

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The window lives as long as the program; its hotkeys go with its handle.
        _keys = new MediaKeys(this, OnMediaKey);
        _keys.Enable(Settings.Current.MediaKeys);
    }

    /// <summary>Turns the system-wide media keys on or off (the settings page's toggle).</summary>
    public void SetMediaKeys(bool on) => _keys?.Enable(on);

    void OnMediaKey(int key)
    {
        switch (key)
        {
            case MediaKeys.PlayPause: _player.TogglePlayPause(); break;
            case MediaKeys.Next: _player.Next(); break;
            case MediaKeys.Previous: _player.Previous(); break;
            case MediaKeys.Stop: _player.Stop(); break;
        }
    }

    // ----- Size, position, closing -----

    void LoadBounds()
    {
        var s = Settings.Current;
        Width = s.WindowWidth;
        Height = s.WindowHeight;
        // A position on a screen that is no longer attached would open the window out of reach.
        bool onScreen = !double.IsNaN(s.WindowLeft) && !double.IsNaN(s.WindowTop)
            && s.WindowLeft >= SystemParameters.VirtualScreenLeft - 8
            && s.WindowTop >= SystemParameters.VirtualScreenTop - 8
            && s.WindowLeft < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80
            && s.WindowTop < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80;
        if (onScreen)
        {
            Left = s.WindowLeft;
            Top = s.WindowTop;
        }
        else
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        if (s.WindowMaximized) WindowState = WindowState.Maximized;
    }

    void SaveBounds()
    {
        var s = Settings.Current;
        // Maximised or minimised, the normal size is what un-maximising returns to.
        var r = WindowState == WindowState.Normal ? new Rect(Left, Top, ActualWidth, ActualHeight) : RestoreBounds;
        if (!r.IsEmpty && r.Width > 0 && r.Height > 0)
        {
            s.WindowLeft = r.Left;
            s.WindowTop = r.Top;
            s.WindowWidth = r.Width;
            s.WindowHeight = r.Height;
        }
        s.WindowMaximized = WindowState == WindowState.Maximized;
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        SaveBounds();
        // Written at once: when the program is ending, a throttled save would not get its turn.
        Settings.SaveNow();
        if (_quitting) return;
        e.Cancel = true;
        if (Settings.Current.CloseToTray)
        {
            Hide();
            return;
        }
        // Shutdown closes windows ignoring Cancel, so a window still open on the next turn was
        // closed by the user; one closed by a Shutdown already under way must not quit again.
        Dispatcher.InvokeAsync(() =>
        {
            if (_closed || _quitting) return;
            _quitting = true;
            App.Instance.Quit();
        });
    }

    protected override void OnClosed(EventArgs e)
    {
        _closed = true;
        base.OnClosed(e);
    }
}
