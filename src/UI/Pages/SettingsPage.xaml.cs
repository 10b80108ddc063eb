/*
 * Keeps the settings page's controls in step with the shared Settings.Current object. User changes
 * are written straight back to it, saved with Settings.Save, and passed on to the player, app or
 * window where one applies. A single _binding flag is raised while code fills controls, so
 * handlers that check it ignore the change events this filling causes. Windows-behaviour rows and
 * Bluetooth device rows are built in code, and each row's toggle saves its own setting. Device,
 * sync and diagnostics views redraw when the page is shown and when their sources raise change
 * events, always through RunOnUi.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI.Pages;

/// <summary>Settings page: a scrollable column with grouped sections. Opening it from
/// elsewhere in the app lands on the right section — <see cref="Scroll"/> takes a section key.</summary>
public partial class SettingsPage : PageBase
{
    // ----- Bind from Settings (disarms handlers while syncing the controls) -----

    private bool _binding;

    public SettingsPage()
    {
        InitializeComponent();
        // Rows are built after InitializeComponent because they need the WindowsRows panel and the
        // named styles that FindResource looks up; Bind runs last so every control exists before
        // it is filled.
        BuildWindowsRows();
        Bind();

        // Picking up the radio mid-visit should repopulate the device + remembered lists.
        App.Devices.Changed += () => RunOnUi(RenderDevices);
        // Both a sync-state change and a station-list change redraw the same status line, since it
        // shows both the running state and the station count.
        Repo.SyncingChanged += () => RunOnUi(RenderSync);
        Repo.StationsChanged += () => RunOnUi(RenderSync);
        // The log is reread only while the page is visible; OnShown catches up on entries appended
        // while it was hidden.
        Diagnostics.Appended += _ => RunOnUi(() => { if (IsVisible) RefreshDiag_Click(this, new RoutedEventArgs()); });
    }

    public override void OnShown()
    {
        // Devices, sync state and the EQ summary can all change while the page is away (the
        // equalizer window edits settings), so every render runs again on each visit.
        RenderDevices();
        RenderSync();
        RenderEqSummary();
        RefreshDiag_Click(this, new RoutedEventArgs());
    }

    /// <summary>Scroll to a section. Keys: "appearance" (default), "audio", "bluetooth",
    /// "privacy", "diagnostics".</summary>
    public void Scroll(string section)
    {
        // Matching is exact and case-sensitive, so "Audio", an unknown key or null all land on the
        // appearance section.
        FrameworkElement target = section switch
        {
            "audio" => SecAudio,
            "bluetooth" => SecBluetooth,
            "privacy" => SecPrivacy,
            "diagnostics" => SecDiagnostics,
            _ => SecAppearance,
        };
        target.BringIntoView();
    }

    private void Bind()
    {
        // Checking a radio, filling LanguageBox and setting the slider raise Theme_Checked,
        // Language_Changed and AutoSkipSeconds_Changed; the flag stops those from saving the
        // values being loaded.
        _binding = true;
        var s = Settings.Current;

        (s.Theme switch { "light" => ThemeLight, "dark" => ThemeDark, "cosmo" => ThemeCosmo, _ => ThemeSystem }).IsChecked = true;
        ThemeNote.Text = Loc.S("theme_desc");
        LanguageBox.Items.Clear();
        foreach (var (code, name) in Loc.Languages)
            LanguageBox.Items.Add(new ComboBoxItem { Content = code == "system" ? Loc.S("pc_language_system") : name, Tag = code });
        // Items were added in Loc.Languages order, so a list index is also a box index; an unknown
        // saved language gives -1, which Math.Max turns into the first entry.
        LanguageBox.SelectedIndex = Math.Max(0, Loc.Languages.ToList().FindIndex(l => l.Tag == s.Language));

        EqToggle.IsChecked = s.EqEnabled;
        AutoSkipToggle.IsChecked = s.AutoSkipUnreachable;
        AutoSkipSlider.Value = s.AutoSkipSeconds;
        AutoSkipLabel.Text = Loc.S("seconds_short", s.AutoSkipSeconds);
        AutoSkipRow.Visibility = s.AutoSkipUnreachable ? Visibility.Visible : Visibility.Collapsed;
        RecordFolderLabel.Text = Recorder.Folder;

        BtAutoStart.IsChecked = s.BtAutoStart;
        BtPause.IsChecked = s.BtPauseOnDisconnect;

        AutoSyncToggle.IsChecked = s.AutoSync;
        VersionLabel.Text = Loc.S("pc_version", typeof(App).Assembly.GetName().Version?.ToString(3) ?? "1.0");
        _binding = false;

        RenderDevices();
        RenderSync();
        RenderEqSummary();
    }

    // ----- Appearance -----

    private void Theme_Checked(object sender, RoutedEventArgs e)
    {
        if (_binding) return;
        // Whichever radio is now checked wins, tested in the order light, dark, cosmo, with system
        // as the fallback.
        var theme = ThemeLight.IsChecked == true ? "light" : ThemeDark.IsChecked == true ? "dark" : ThemeCosmo.IsChecked == true ? "cosmo" : "system";
        Settings.Current.Theme = theme;
        Settings.Save();
        App.ApplyTheme(theme);
    }

    private void Language_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding || LanguageBox.SelectedItem is not ComboBoxItem item || item.Tag is not string code) return;
        // Reselecting the saved language leaves settings untouched and reveals no restart prompt.
        if (code == Settings.Current.Language) return;
        Settings.Current.Language = code;
        Settings.Save();
        // Only the saved code changes here; the page's text is not reloaded, which is why the
        // restart prompt appears.
        LanguageNote.Visibility = Visibility.Visible;
        RestartButton.Visibility = Visibility.Visible;
    }

    private void Restart_Click(object sender, RoutedEventArgs e) => App.Restart();

    // ----- Audio output device -----

    private void RenderDevices()
    {
        // Clearing and refilling DeviceBox and setting SelectedIndex raise Device_Changed; the
        // flag keeps that from calling Player.SetDevice.
        _binding = true;
        var s = Settings.Current;
        var devices = Player.Devices();

        DeviceBox.Items.Clear();
        // The default entry has an empty tag and sits at index 0, so choosing it passes "" to
        // Player.SetDevice.
        var def = new ComboBoxItem { Content = Loc.S("pc_audio_default_device"), Tag = "" };
        DeviceBox.Items.Add(def);
        // Nameless devices are dropped before indexes are taken, so a list index plus one is the
        // box index: a saved device at list index 2 selects box item 3, and a missing one selects
        // the default at 0.
        devices = devices.Where(d => d.Name.Length > 0).ToList();
        foreach (var (name, desc) in devices)
            DeviceBox.Items.Add(new ComboBoxItem { Content = desc, Tag = name });
        var sel = devices.FindIndex(d => d.Name == s.AudioDevice);
        DeviceBox.SelectedIndex = sel < 0 ? 0 : sel + 1;

        // ---- Bluetooth, the simple-mode way: list what Windows knows, remember it ----
        var connected = App.Devices.Connected;
        NoDevices.Visibility = connected.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        DeviceList.Children.Clear();
        foreach (var name in connected) DeviceList.Children.Add(DeviceRow(name, true));

        // Trusted names that are connected already appear in the connected list, so only the rest
        // are listed as remembered.
        var remembered = s.BtTrusted.Where(n => !connected.Contains(n)).ToList();
        RememberedTitle.Visibility = remembered.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        RememberedList.Children.Clear();
        foreach (var name in remembered) RememberedList.Children.Add(DeviceRow(name, false));
        _binding = false;
    }

    private UIElement DeviceRow(string name, bool connected)
    {
        var grid = new Grid { Margin = new Thickness(4, 6, 4, 6) };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var glyph = new TextBlock
        {
            Text = "\uE702",  // Bluetooth
            FontFamily = (System.Windows.Media.FontFamily)FindResource("Icons"),
            FontSize = 16, VerticalAlignment = VerticalAlignment.Center,
            Opacity = connected ? 1 : 0.5,
        };
        // A resource reference rather than a fixed brush lets the glyph recolour when the theme
        // changes.
        glyph.SetResourceReference(TextBlock.ForegroundProperty, connected ? "PrimaryBrush" : "OnSurfaceVariantBrush");
        grid.Children.Add(glyph);

        var text = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = name, Style = (Style)FindResource("RowTitle") });
        text.Children.Add(new TextBlock { Text = connected ? Loc.S("bt_connected_detail", Loc.S("bt_type_audio")) : Loc.S("bt_not_connected"), Style = (Style)FindResource("Muted") });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);

        var check = new CheckBox { IsChecked = Settings.Current.BtTrusted.Contains(name), VerticalAlignment = VerticalAlignment.Center, Style = (Style)FindResource("Toggle") };
        check.Click += (_, _) =>
        {
            var trusted = Settings.Current.BtTrusted;
            // The Contains check keeps the trust list free of duplicate names.
            if (check.IsChecked == true) { if (!trusted.Contains(name)) trusted.Add(name); }
            else trusted.Remove(name);
            Settings.Save();
            // Re-rendering rebuilds every row, so unchecking a device that is not connected
            // removes it from the remembered list at once.
            RenderDevices();
        };
        Grid.SetColumn(check, 2);
        grid.Children.Add(check);
        return grid;
    }

    private void Device_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (_binding || DeviceBox.SelectedItem is not ComboBoxItem item || item.Tag is not string name) return;
        Player.SetDevice(name);
    }

    // ----- Equalizer / skip / recording -----

    private void RenderEqSummary()
    {
        var s = Settings.Current;
        // An enabled EQ with a preset index in range shows that preset's name; any other index,
        // such as -1, shows the custom label.
        EqSummary.Text = !s.EqEnabled ? Loc.S("pc_eq_off")
            : s.EqPreset >= 0 && s.EqPreset < Player.PresetCount ? Player.PresetName(s.EqPreset)
            : Loc.S("pc_eq_custom");
    }

    private void EqToggle_Click(object sender, RoutedEventArgs e)
    {
        // Click is raised by user action and not by setting IsChecked in code, so this handler
        // needs no _binding check.
        Settings.Current.EqEnabled = EqToggle.IsChecked == true;
        Settings.Save();
        Player.ApplyEqualizer();
        RenderEqSummary();
    }

    private void OpenEq_Click(object sender, RoutedEventArgs e)
    {
        var w = new EqualizerWindow { Owner = Window.GetWindow(this) };
        // The equalizer window is modeless; on close the toggle and summary are reread, because
        // the window may have changed both.
        w.Closed += (_, _) => { EqToggle.IsChecked = Settings.Current.EqEnabled; RenderEqSummary(); };
        w.Show();
    }

    private void AutoSkip_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.AutoSkipUnreachable = AutoSkipToggle.IsChecked == true;
        Settings.Save();
        AutoSkipRow.Visibility = Settings.Current.AutoSkipUnreachable ? Visibility.Visible : Visibility.Collapsed;
    }

    private void AutoSkipSeconds_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // ValueChanged can fire while InitializeComponent is still setting the slider's value,
        // before the label field has been assigned.
        if (_binding || AutoSkipLabel == null) return;
        // The cast truncates, so a slider value of 7.8 saves 7 seconds.
        Settings.Current.AutoSkipSeconds = (int)AutoSkipSlider.Value;
        AutoSkipLabel.Text = Loc.S("seconds_short", Settings.Current.AutoSkipSeconds);
        Settings.Save();
    }

    private void RecordFolder_Click(object sender, RoutedEventArgs e)
    {
        using var dialog = new System.Windows.Forms.FolderBrowserDialog
        {
            Description = Loc.S("pc_record_folder"),
            UseDescriptionForTitle = true,
            SelectedPath = Recorder.Folder,
        };
        // Cancelling the dialog leaves the saved folder unchanged.
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        Settings.Current.RecordFolder = dialog.SelectedPath;
        Settings.Save();
        // The label reads Recorder.Folder back instead of the chosen path, so it shows the folder
        // as Recorder resolves it.
        RecordFolderLabel.Text = Recorder.Folder;
    }

    private void OpenRecordFolder_Click(object sender, RoutedEventArgs e)
        => App.OpenFolder(Recorder.Folder);

    // ----- Windows behavior -----

    private void BtAutoStart_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.BtAutoStart = BtAutoStart.IsChecked == true;
        Settings.Save();
    }

    private void BtPause_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.BtPauseOnDisconnect = BtPause.IsChecked == true;
        Settings.Save();
    }

    private void BuildWindowsRows()
    {
        var s = Settings.Current;
        // Besides saving, the media-keys setting is applied to the main window; if the page is not
        // hosted in a MainWindow the cast gives null and the value is only saved.
        Row("pc_media_keys", "pc_media_keys_desc", s.MediaKeys, v => {
                s.MediaKeys = v;
                (Window.GetWindow(this) as MainWindow)?.SetMediaKeys(v);
            }, false);
        Row("pc_start_with_windows", "pc_start_with_windows_desc", s.StartWithWindows, v => { s.StartWithWindows = v; App.SetStartWithWindows(v); }, false);
        Row("pc_close_to_tray", "pc_close_to_tray_desc", s.CloseToTray, v => s.CloseToTray = v, false);
        Row("pc_resume_on_start", "pc_resume_on_start_desc", s.ResumeOnStart, v => s.ResumeOnStart = v, false);
        Row("pc_mini_on_top", null, s.MiniPlayerOnTop, v => s.MiniPlayerOnTop = v, false);
        // The last row passes true so no divider is drawn under the list.
        Row("pc_notify_song", null, s.NotifySongChange, v => s.NotifySongChange = v, true);
    }

    /// <summary>One Simple toggle row (title + description + switch) for the Windows
    /// behavior list. <paramref name="last"/> drops the divider under it.</summary>
    private void Row(string titleKey, string? descKey, bool value, Action<bool> set, bool last = false)
    {
        var row = new Grid { Style = (Style)FindResource("RowGrid") };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Text = Loc.S(titleKey), Style = (Style)FindResource("RowTitle") });
        if (descKey != null) text.Children.Add(new TextBlock { Text = Loc.S(descKey), Style = (Style)FindResource("Muted") });
        row.Children.Add(text);

        var toggle = new CheckBox { Style = (Style)FindResource("Toggle"), IsChecked = value, VerticalAlignment = VerticalAlignment.Center };
        // The setter runs before Save, so any side effect it has (such as registering start-up)
        // happens even if saving then fails.
        toggle.Click += (_, _) => { set(toggle.IsChecked == true); Settings.Save(); };
        Grid.SetColumn(toggle, 1);
        row.Children.Add(toggle);
        WindowsRows.Children.Add(row);

        if (!last)
            WindowsRows.Children.Add(new System.Windows.Shapes.Rectangle { Style = (Style)FindResource("Divider") });
    }

    // ----- Sync -----

    private void RenderSync()
    {
        var s = Settings.Current;
        // The button stays disabled for the whole sync; the SyncingChanged event re-enables it
        // through RenderSync.
        SyncButton.IsEnabled = !Repo.Syncing;
        // A LastSyncMs of zero or less means no sync yet; otherwise the Unix milliseconds become
        // local time in the short "g" format, followed by the plural-aware station count.
        SyncStatus.Text = Repo.Syncing ? Loc.S("settings_sync_running")
            : s.LastSyncMs <= 0 ? Loc.S("settings_sync_never")
            : Loc.S("settings_sync_last", DateTimeOffset.FromUnixTimeMilliseconds(s.LastSyncMs).ToLocalTime().ToString("g"))
              + " · " + Loc.P("stations_count", Repo.Stations.Count);
    }

    private void AutoSync_Click(object sender, RoutedEventArgs e)
    {
        Settings.Current.AutoSync = AutoSyncToggle.IsChecked == true;
        Settings.Save();
    }

    private async void Sync_Click(object sender, RoutedEventArgs e)
    {
        // This guard and the disabled button both stop a second sync from starting while one runs.
        if (Repo.Syncing) return;
        var n = await Repo.SyncAsync();
        // A negative count is reported as failure; this text stays until the next RenderSync
        // overwrites it.
        SyncStatus.Text = n >= 0 ? Loc.S("sync_done", n) : Loc.S("sync_failed");
    }

    // ----- About / diagnostics -----

    private void DataFolder_Click(object sender, RoutedEventArgs e) => App.OpenFolder(Paths.Data);

    private void RefreshDiag_Click(object sender, RoutedEventArgs e)
    {
        var all = Diagnostics.ReadAll();
        var lines = all.Split('\n');
        DiagBox.Text = lines.Length > 160 ? string.Join("\n", lines.TakeLast(160)) : all;
        if (DiagBox.Text.Length == 0) DiagBox.Text = Loc.S("diag_empty");
        DiagBox.ScrollToEnd();
    }

    private void CopyDiag_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard failures are swallowed, and the whole log is copied, not only the 160 lines on
        // screen.
        try { Clipboard.SetText(Diagnostics.ReadAll()); }
        catch (Exception) { }
    }

    private void ClearDiag_Click(object sender, RoutedEventArgs e)
    {
        Diagnostics.Clear();
        // The box shows a cleared notice instead of being reread, so the view does not wait for
        // the next append or visit.
        DiagBox.Text = Loc.S("diag_cleared");
    }
}
