using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using RaldaRex.Core;
using RaldaRex.Playback;

namespace RaldaRex.UI;

/// <summary>
/// Finds a radio online or adds one by the address of its stream or playlist.
/// </summary>
public partial class AddStationWindow : Window
{
    private StationRepository Repo => App.Instance.Repo;
    private Player Player => App.Instance.Player;

    // Each search and each check takes a new number; only the newest may show its answer.
    private int _searchGeneration;
    private int _probeGeneration;

    // The last good or failed check of the address, still matching the address box.
    private StreamProbe.Result? _probed;

    public AddStationWindow(string query)
    {
        InitializeComponent();

        Sections.Items = new[] { Loc.S("add_station_tab_search"), Loc.S("add_station_tab_url") };
        var descriptor = DependencyPropertyDescriptor.FromProperty(PillBar.SelectedIndexProperty, typeof(PillBar));
        EventHandler onSection = (_, _) => ShowSection();
        descriptor.AddValueChanged(Sections, onSection);
        // The descriptor holds its listeners strongly; removing this one lets the closed dialog go.
        Closed += (_, _) => descriptor.RemoveValueChanged(Sections, onSection);

        Query.Placeholder = Loc.S("add_station_search_hint");
        Query.Text = query;
        Query.Submitted += Search;
        Loaded += (_, _) => Query.FocusInput();

        // The window opens on the query the page was showing, so its results come at once.
        Search();
    }

    private void ShowSection()
    {
        var online = Sections.SelectedIndex == 0;
        SearchSection.Visibility = online ? Visibility.Visible : Visibility.Collapsed;
        UrlSection.Visibility = online ? Visibility.Collapsed : Visibility.Visible;
        if (online) Query.FocusInput();
        else UrlBox.Focus();
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    // ------------------------------------------------------------------
    // Online search.
    // ------------------------------------------------------------------

    private void Search_Click(object sender, RoutedEventArgs e) => Search();

    private async void Search()
    {
        var query = Query.Text.Trim();
        // An empty query searches nothing and leaves any search on its way valid.
        if (query.Length == 0) return;
        var gen = ++_searchGeneration;
        Results.ItemsSource = null;
        SearchStatus.Text = Loc.S("loading");
        SearchProgress.Visibility = Visibility.Visible;

        var found = await Repo.SearchOnlineAsync(query);
        // A slower answer to an older query is dropped.
        if (gen != _searchGeneration) return;
        SearchProgress.Visibility = Visibility.Collapsed;
        SearchStatus.Text = found.Count == 0
            ? Loc.S("add_station_no_results", query)
            : Loc.P("results_count", found.Count);
        // The results are the queue, so Next and Previous move through them.
        Results.ItemsSource = found.Select(s => new FoundStationVm(s,
                () => Player.PlayStation(s, found),
                () => Repo.AddFoundStationAsync(s),
                IsSaved(s.StreamUrl)))
            .ToList();
    }

    /// <summary>The user's radios hold this stream already (the repository matches them so too).</summary>
    private bool IsSaved(string streamUrl) =>
        Repo.Custom.Any(c => c.StreamUrl.Equals(streamUrl, StringComparison.OrdinalIgnoreCase));

    // ------------------------------------------------------------------
    // By address.
    // ------------------------------------------------------------------

    private void Url_Changed(object sender, TextChangedEventArgs e)
    {
        // An edited address voids the last check and any answer still on its way.
        _probeGeneration++;
        _probed = null;
        ProbePanel.Visibility = Visibility.Collapsed;
        CheckProgress.Visibility = Visibility.Collapsed;
    }

    private void Url_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        Check();
    }

    private void Check_Click(object sender, RoutedEventArgs e) => Check();

    private async void Check()
    {
        var gen = ++_probeGeneration;
        _probed = null;
        ProbePanel.Visibility = Visibility.Collapsed;
        CheckProgress.Visibility = Visibility.Visible;

        var result = await StreamProbe.ProbeAsync(UrlBox.Text);
        if (gen != _probeGeneration) return;
        CheckProgress.Visibility = Visibility.Collapsed;
        _probed = result;
        ShowProbe(result);
    }

    private void ShowProbe(StreamProbe.Result result)
    {
        ProbePanel.Visibility = Visibility.Visible;
        if (!result.Ok)
        {
            ProbeTitle.Text = Loc.S("add_station_probe_failed");
            ProbeText.Text = FailureText(result);
            ProbeText.Visibility = Visibility.Visible;
            ProbeDetails.Visibility = Visibility.Collapsed;
            ProbeActions.Visibility = Visibility.Collapsed;
            return;
        }

        ProbeTitle.Text = Loc.S("add_station_probe_ok");
        ProbeText.Visibility = Visibility.Collapsed;
        ProbeDetails.Visibility = Visibility.Visible;
        ProbeActions.Visibility = Visibility.Visible;
        ProbeStream.Text = result.StreamUrl;
        ProbeName.Text = result.StationName ?? Loc.S("add_station_probe_unknown");
        ProbeFormat.Text = result.Tech ?? Loc.S("add_station_probe_unknown");
        // The name the server gives fills the box only when the user has not written one.
        if (NameBox.Text.Trim().Length == 0 && result.StationName != null) NameBox.Text = result.StationName;

        // Saving by address makes a new radio each time, so a stream already saved is not offered.
        var saved = IsSaved(result.StreamUrl);
        SaveButton.IsEnabled = !saved;
        SaveStatus.Text = saved ? Loc.S("add_station_already_saved") : "";
    }

    private static string FailureText(StreamProbe.Result result) => result.Fail switch
    {
        StreamProbe.Failure.Scheme => Loc.S("add_station_fail_scheme"),
        StreamProbe.Failure.TooManyRedirects => Loc.S("add_station_fail_redirects"),
        StreamProbe.Failure.Http => Loc.S("add_station_fail_http", result.Detail ?? "?"),
        StreamProbe.Failure.EmptyPlaylist => Loc.S("add_station_fail_empty_playlist"),
        StreamProbe.Failure.SelfPlaylist => Loc.S("add_station_fail_self_playlist"),
        StreamProbe.Failure.Html => Loc.S("add_station_fail_html"),
        StreamProbe.Failure.NotAudio => Loc.S("add_station_fail_not_audio", result.Detail ?? "?"),
        _ => Loc.S("add_station_fail_connection"),
    };

    private void Listen_Click(object sender, RoutedEventArgs e)
    {
        if (_probed is not { Ok: true } probe) return;
        var preview = Repo.PreviewStation(NameBox.Text, probe.StreamUrl, probe.Tech);
        Player.PlayStation(preview, new[] { preview });
    }

    private async void SaveUrl_Click(object sender, RoutedEventArgs e)
    {
        if (_probed is not { Ok: true } probe) return;
        // Off while saving, so a double click cannot store the radio twice.
        SaveButton.IsEnabled = false;
        var saved = await Repo.AddStationByUrlAsync(NameBox.Text, probe.StreamUrl, probe.Tech);
        // The address may have changed meanwhile; the message belongs only to the check it was for.
        if (!ReferenceEquals(probe, _probed)) return;
        if (saved == null)
        {
            SaveStatus.Text = Loc.S("add_station_save_refused");
            SaveButton.IsEnabled = true;
            return;
        }
        SaveStatus.Text = Loc.S("add_station_saved_as", saved.Name);
    }
}

/// <summary>One result of the online search.</summary>
public sealed class FoundStationVm : ObservableObject
{
    private bool _saved, _saving;

    public FoundStationVm(Station s, Action play, Func<Task> save, bool saved)
    {
        Name = s.Name;
        LogoUrl = s.LogoUrl;
        _saved = saved;
        // Country, genre and format, whichever are known.
        var parts = new List<string>();
        if (s.Country != null) parts.Add(Countries.ByCode(s.Country)?.LocalizedName ?? s.Country);
        parts.Add(Brand.GenreLabel(s.Genre));
        parts.Add(s.TechLabel);
        Detail = string.Join(" · ", parts.Where(p => p.Length > 0));
        Play = new RelayCommand(play);
        Save = new RelayCommand(async () =>
        {
            // Disabled while saving, so a double click cannot start a second save.
            _saving = true;
            Raise(nameof(CanSave));
            await save();
            _saving = false;
            IsSaved = true;
        });
    }

    public string Name { get; }
    public string? LogoUrl { get; }
    public string Detail { get; }
    public ICommand Play { get; }
    public ICommand Save { get; }

    public bool IsSaved
    {
        get => _saved;
        set { if (Set(ref _saved, value)) Raise(nameof(CanSave)); }
    }

    public bool CanSave => !_saved && !_saving;
}
