/*
 * Shows radio stations in two scopes: Italy (all stations, genre tiles or region tiles) and the
 * world (continent tabs, a grid of country tiles, then one country's stations), with live search
 * on top. The private fields hold the whole view state; every event handler changes them and calls
 * Render. Render hides every panel, then hands off to the search, world or Italy drawing, which
 * reveal what they need through the small Show helpers. A country's stations are downloaded
 * asynchronously and cached for the open country, and _countryLoading keeps at most one download
 * or refresh running at a time.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using RaldaRex.Core;

namespace RaldaRex.UI.Pages;

/// <summary>
/// La pagina "Cerca": l'Italia (stazioni, generi, regioni) oppure il mondo
/// (continente -> paese -> le sue radio), con la ricerca dal vivo.
/// </summary>
public partial class RadioPage : PageBase
{
    /// <summary>
    /// Cleared at each Render and refilled by ShowRows and RenderSearch, so favorite and player
    /// changes refresh only the rows on screen.
    /// </summary>
    private readonly List<StationVm> _live = new();                 // righe attualmente in pagina
    /// <summary>
    /// Rebuilt by RenderWorld for the continent grid, so WorldSyncingChanged can switch the spinner
    /// of a visible tile; codes not in the map are ignored.
    /// </summary>
    private readonly Dictionary<string, CountryVm> _countryVms = new();

    /// <summary>
    /// Copied from ScopeWorld in Scope_Checked; it decides between RenderWorld and RenderItaly.
    /// </summary>
    private bool _world;

    // Italia
    private int _mode;                                             // 0 tutte, 1 generi, 2 regioni
    /// <summary>
    /// Open genre sub-page; it is checked before _region, so if both were set the genre would win.
    /// </summary>
    private string? _genre;
    /// <summary>
    /// Set by a region tile's action and cleared by a pill change or the back button.
    /// </summary>
    private string? _region;

    // Mondo
    private Continent _continent;
    /// <summary>
    /// Null means the continent grid is shown; non-null opens the country sub-page.
    /// </summary>
    private string? _countryCode;
    /// <summary>
    /// Null means not loaded yet; it is cleared on back and when a different country is opened.
    /// </summary>
    private List<Station>? _countryStations;                       // cache della pagina corrente
    /// <summary>
    /// Set while a download or refresh runs, so RenderCountry and CrumbRefresh_Click do not start a
    /// second one.
    /// </summary>
    private bool _countryLoading;

    public RadioPage()
    {
        InitializeComponent();

        SearchField.Changed += () => Render();
        SearchField.Submitted += () =>
        {
            // Enter opens the add-station dialog only outside a sub-page and with non-blank text;
            // inside a list, the text only filters.
            if (!Drilled && SearchField.Text.Trim().Length > 0) OpenOnlineSearch();
        };

        // Listens through the property descriptor, so it also fires when SetPills assigns the
        // index from code.
        DependencyPropertyDescriptor.FromProperty(PillBar.SelectedIndexProperty, typeof(PillBar))
            .AddValueChanged(Pills, (_, _) => Pill_Changed());

        // Each repository and player handler goes through RunOnUi before touching controls.
        Repo.StationsChanged += () => RunOnUi(Render);
        Repo.FavoritesChanged += () => RunOnUi(() => RefreshStates(_live));
        Repo.WorldSyncingChanged += (code, on) => RunOnUi(() =>
        {
            // Only tiles of the grid now drawn are in the map.
            if (_countryVms.TryGetValue(code, out var vm)) vm.IsLoading = on;
        });
        Player.ItemChanged += () => RunOnUi(() => RefreshStates(_live));

        Render();
    }

    public override SearchBox Search => SearchField;

    /// <summary>Sotto-pagina aperta: i generi/le regioni dell'Italia o la lista di un paese.</summary>
    private bool Drilled => _world ? _countryCode != null : (_genre != null || _region != null);

    /// <summary>Porta la pagina sulla vista Mondo.</summary>
    public void ShowWorld()
    {
        ScopeWorld.IsChecked = true;
    }

    /// <summary>Apre la pagina di un paese.</summary>
    public void OpenCountry(string code)
    {
        // The cache is kept when the same code is reopened, ignoring case, so reopening "fr" after
        // "FR" reuses it, while "DE" clears it.
        if (!string.Equals(_countryCode, code, StringComparison.OrdinalIgnoreCase)) _countryStations = null;
        _countryCode = code;
        // The old query would otherwise filter the new country's list.
        SearchField.Text = "";
        ScopeWorld.IsChecked = true;
        Render();
    }

    // ------------------------------------------------------------------
    // Selettore Italia / Mondo.
    // ------------------------------------------------------------------

    private void Scope_Checked(object sender, RoutedEventArgs e)
    {
        // The handler can run while InitializeComponent is still creating the page, when these
        // fields are still null.
        if (ScopeWorld == null || Pills == null) return;
        // The state is read from ScopeWorld, not from sender, so it does not matter which button
        // raised the event.
        _world = ScopeWorld.IsChecked == true;
        Render();
    }

    private void Pill_Changed()
    {
        if (_world)
            _continent = (Continent)Math.Clamp(Pills.SelectedIndex, 0, 5);
        else
        {
            // Any index other than 1 or 2 falls to the "all" branch of RenderItaly; changing mode
            // closes an open genre or region.
            _mode = Pills.SelectedIndex;
            _genre = null;
            _region = null;
        }
        Render();
    }

    // ------------------------------------------------------------------
    // Barra comune (indietro, aggiorna, cerca in rete).
    // ------------------------------------------------------------------

    private void CrumbBack_Click(object sender, RoutedEventArgs e)
    {
        // Cleared first, because leftover text outside a sub-page would turn the parent view into
        // a global search.
        SearchField.Text = "";
        if (_world) { _countryCode = null; _countryStations = null; }
        else { _genre = null; _region = null; }
        Render();
    }

    private async void CrumbRefresh_Click(object sender, RoutedEventArgs e)
    {
        // Needs an open country, and waits for any running download to finish.
        if (_countryCode == null || _countryLoading) return;
        _countryLoading = true;
        // The code is captured before the await. The result is kept only if the same country is
        // still open when the refresh returns; a country opened meanwhile waited behind the refresh,
        // so the redraw starts its own download.
        var code = _countryCode;
        var loaded = await Repo.RefreshWorldAsync(code);
        _countryLoading = false;
        if (_countryCode == code) _countryStations = loaded;
        // Redraws only if the user is still in the world view with some country open.
        if (_world && _countryCode != null) Render();
    }

    private void SearchOnline_Click(object sender, MouseButtonEventArgs e) => OpenOnlineSearch();

    private void OpenOnlineSearch()
    {
        // The current search text seeds the dialog, and the owner ties it to the main window.
        var window = new AddStationWindow(SearchField.Text) { Owner = Window.GetWindow(this) };
        window.ShowDialog();
    }

    // ------------------------------------------------------------------
    // Render.
    // ------------------------------------------------------------------

    private void Render()
    {
        // Guards calls that arrive before the named controls exist.
        if (Pills == null) return;
        _live.Clear();
        var query = SearchField.Text.Trim();
        var drilled = Drilled;

        SearchField.Placeholder = Loc.S(drilled ? "search_in_list_hint" : _world ? "search_radio_or_country_hint" : "search_italy_hint");
        SearchField.Visibility = Visibility.Visible;
        // Every panel is hidden first, and each branch below shows only its own, so nothing from
        // the previous view lingers.
        Rows.Visibility = Visibility.Collapsed;
        TilesHost.Visibility = Visibility.Collapsed;
        SearchHost.Visibility = Visibility.Collapsed;
        Empty.Visibility = Visibility.Collapsed;
        Crumb.Visibility = Visibility.Collapsed;
        CrumbRefresh.Visibility = Visibility.Collapsed;
        Pills.Visibility = Visibility.Visible;
        TilesIntro.Visibility = Visibility.Collapsed;

        // 1) Con del testo scritto, fuori da una sotto-pagina, si cerca.
        if (query.Length > 0 && !drilled)
        {
            Pills.Visibility = Visibility.Collapsed;
            RenderSearch(query);
            return;
        }

        // 2) Mondo oppure Italia.
        if (_world)
        {
            RenderWorld();
            return;
        }

        RenderItaly();
    }

    /// <summary>Ricerca dal vivo tra le radio (e, nel Mondo, anche tra i paesi).</summary>
    private void RenderSearch(string query)
    {
        SearchHost.Visibility = Visibility.Visible;
        OnlineTitle.Text = Loc.S("search_world_card_title", query);

        // The world view searches all stations, and the Italy view uses Repo.Search; both are
        // capped at 80 results.
        var stations = _world ? Repo.SearchAll(query, 80) : Repo.Search(query, 80);
        OnlineHint.Text = Loc.S(stations.Count == 0 ? "search_world_card_none" : "search_world_card_more");

        // Mondo: anche i paesi che si chiamano così.
        var countries = _world ? Countries.Search(query, true).Take(12).ToList() : new List<Country>();
        CountryResults.Visibility = countries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        CountryResultsTitle.Text = Loc.P("countries_count", countries.Count);
        CountryList.ItemsSource = countries.Select(c => new CountryVm(c, () => OpenCountry(c.Code))).ToList();

        // All is true on an empty list, so zero results still get the Italian label; a station
        // with a null country or "IT" counts as Italian.
        bool italianOnly = stations.All(s => s.Country == null || s.Country == "IT");
        StationResultsTitle.Text = Loc.S(italianOnly ? "italian_radios" : "radio_generic") + " · " + Loc.P("results_count", stations.Count);
        StationResultsTitle.Visibility = stations.Count > 0 ? Visibility.Visible : Visibility.Collapsed;

        // Each row gets the whole result list, so playback context covers all the matches.
        var vms = stations.Select(s => Vm(s, () => stations, null)).ToList();
        _live.AddRange(vms);
        StationResults.ItemsSource = vms;
    }

    private void RenderItaly()
    {
        string[] modes = [Loc.S("mode_all"), Loc.S("mode_genres"), Loc.S("mode_regions")];
        SetPills(modes, _mode);

        if (_genre != null)
        {
            // A genre missing from the counts shows 0 through GetValueOrDefault.
            ShowCrumb(Brand.GenreLabel(_genre), Loc.P("stations_count", Repo.GenreCounts().GetValueOrDefault(_genre)));
            ShowRows(Repo.ByGenre(_genre));
            return;
        }
        if (_region != null)
        {
            ShowCrumb(_region, Loc.P("stations_count", Repo.RegionCounts().GetValueOrDefault(_region)));
            ShowRows(Repo.ByRegion(_region));
            return;
        }

        switch (_mode)
        {
            case 1: // Generi
                var gcounts = Repo.GenreCounts();
                // Sorted by the displayed label with the current culture, ignoring case, not by
                // the raw key; a click opens the sub-page and redraws.
                var genres = gcounts.Keys.OrderBy(g => Brand.GenreLabel(g), StringComparer.CurrentCultureIgnoreCase)
                    .Select(g => new GenreVm(g, gcounts[g], () => { _genre = g; Render(); })).ToList();
                ShowTiles(genres, (DataTemplate)FindResource("GenreTile"), 224);
                // No genres at all is taken as the station list not being downloaded yet.
                if (genres.Count == 0) ShowEmpty("☁️", Loc.S("list_not_downloaded_title"), Loc.S("list_not_downloaded_text"));
                break;
            case 2: // Regioni
                var rcounts = Repo.RegionCounts();
                // Regions reuse GenreVm and the GenreTile template and are sorted by name.
                var regions = rcounts.Keys.OrderBy(r => r, StringComparer.CurrentCultureIgnoreCase)
                    .Select(r => new GenreVm(r, rcounts[r], () => { _region = r; Render(); })).ToList();
                ShowTiles(regions, (DataTemplate)FindResource("GenreTile"), 224);
                if (regions.Count == 0) ShowEmpty("🗺️", Loc.S("no_regions_title"), Loc.S("no_regions_text"));
                break;
            default: // Tutte
                var all = Repo.All();
                if (all.Count == 0) ShowEmpty("☁️", Loc.S("list_not_downloaded_title"), Loc.S("list_not_downloaded_text"));
                else ShowRows(all);
                break;
        }
    }

    private void RenderWorld()
    {
        // One pill per Continent value in enum order, so a pill index equals (int)Continent, which
        // lets Pill_Changed cast it back.
        List<string> continents = Enum.GetValues<Continent>().Select(Countries.ContinentName).ToList();
        SetPills(continents, (int)_continent);

        if (_countryCode != null)
        {
            RenderCountry(_countryCode);
            return;
        }

        var countries = Countries.Of(_continent).ToList();
        _countryVms.Clear();
        var vms = countries.Select(c =>
        {
            // Seeded from the current sync state; WorldSyncingChanged updates it afterwards.
            var vm = new CountryVm(c, () => OpenCountry(c.Code)) { IsLoading = Repo.IsWorldSyncing(c.Code) };
            _countryVms[c.Code] = vm;
            return vm;
        }).ToList();

        ShowTiles(vms, (DataTemplate)FindResource("CountryTile"), 146);
        TilesIntro.Text = Loc.S("world_intro", countries.Count);
        TilesIntro.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Async void: drawing up to the first await happens at once, and the rest runs on the UI
    /// thread after the download.
    /// </summary>
    private async void RenderCountry(string code)
    {
        var country = Countries.ByCode(code);
        // An unknown code closes the country and redraws the continent grid.
        if (country == null) { _countryCode = null; Render(); return; }

        Pills.Visibility = Visibility.Collapsed;
        ShowCrumb(country.LocalizedName, "");
        CrumbRefresh.Visibility = Visibility.Visible;

        // If another download is already running, this call shows only the loading panel and
        // returns; the call that owns the download redraws when it ends.
        if (_countryStations == null || _countryLoading)
        {
            ShowEmpty(country.Code, Loc.S("loading"), "");
            // ShowEmpty hid the progress and set the code as the icon, so both are overridden
            // here.
            EmptyEmoji.Text = "🌍";
            EmptyProgress.Visibility = Visibility.Visible;
            if (!_countryLoading)
            {
                _countryLoading = true;
                var loaded = await Repo.WorldStationsAsync(code);
                _countryLoading = false;
                // The user may have opened another country or gone back while the download ran: the
                // result is then dropped so it cannot fill the wrong page, and a country opened
                // meanwhile, which waited behind this download, is drawn anew and starts its own. In
                // the Italy view the result is kept but not drawn.
                if (_countryCode != code) { if (_world && _countryCode != null) Render(); return; }
                _countryStations = loaded;
                // In the Italy view the list is cached, but nothing is drawn.
                if (!_world) return;
            }
            else return;
        }

        var stations = _countryStations;
        CrumbSubtitle.Text = Loc.P("top_stations_count", stations.Count);
        if (stations.Count == 0)
        {
            ShowEmpty("🌍", Loc.S("no_stations_for", country.LocalizedName), Loc.S("check_connection_retry"));
            return;
        }
        // Needed after a fresh download, because the loading panel from above is still visible.
        Empty.Visibility = Visibility.Collapsed;
        ShowRows(stations);
    }

    // ------------------------------------------------------------------
    // Pezzi.
    // ------------------------------------------------------------------

    private void SetPills(IList<string> items, int selected)
    {
        var current = Pills.Items?.ToList();
        // Items are replaced only when the labels differ, and the index only when it changes, so a
        // redraw does not reset the bar or fire Pill_Changed again.
        if (current == null || !current.SequenceEqual(items)) Pills.Items = items;
        if (Pills.SelectedIndex != selected) Pills.SelectedIndex = selected;
    }

    private void ShowCrumb(string title, string subtitle)
    {
        Crumb.Visibility = Visibility.Visible;
        CrumbTitle.Text = title;
        CrumbSubtitle.Text = subtitle;
        Pills.Visibility = Visibility.Collapsed;
    }

    private void ShowRows(List<Station> stations)
    {
        var query = SearchField.Text.Trim();
        // Inside a sub-page the text filters the loaded list locally instead of searching.
        var shown = query.Length == 0 ? stations : Filter(stations, query);
        // With a query, a crumb subtitle such as "12 stations" becomes the result count, for
        // example "3 results".
        if (query.Length > 0 && Crumb.Visibility == Visibility.Visible) CrumbSubtitle.Text = Loc.P("results_count", shown.Count);

        // Each row's context is the filtered list, not the full one.
        var vms = shown.Select(s => Vm(s, () => shown, null)).ToList();
        _live.AddRange(vms);
        Rows.Tiles = vms;
        Rows.Visibility = Visibility.Visible;

        if (shown.Count > 0) return;
        if (query.Length > 0) ShowEmpty("🔎", Loc.S("no_match_here_title", query), Loc.S("no_match_here_text"));
        else ShowEmpty("📻", Loc.S("no_radios_here_title"), Loc.S("no_radios_here_text"));
    }

    /// <summary>Filtro semplice: prima il nome, poi il genere, poi la regione.</summary>
    private static List<Station> Filter(List<Station> stations, string query)
    {
        var q = Countries.NormalizeKey(query);
        // A query that normalizes to nothing leaves the list unfiltered.
        if (q.Length == 0) return stations;

        return stations
            .Select(s =>
            {
                var name = Countries.NormalizeKey(s.Name);
                // For the query "rock", "Rock FM" ranks 0, "Classic Rock" 1, and a station whose
                // genre is rock ranks 2; OrderBy is stable, so ties keep their input order.
                if (name.StartsWith(q, StringComparison.Ordinal)) return (s, rank: (int?)0);
                if (name.Contains(q, StringComparison.Ordinal)) return (s, rank: (int?)1);
                if (Countries.NormalizeKey(s.Genre).Contains(q, StringComparison.Ordinal)) return (s, rank: (int?)2);
                if (Countries.NormalizeKey(s.Region).Contains(q, StringComparison.Ordinal)) return (s, rank: (int?)3);
                return (s, rank: (int?)null);
            })
            .Where(t => t.rank != null)
            .OrderBy(t => t.rank)
            .Select(t => t.Item1)
            .ToList();
    }

    private void ShowTiles(IList items, DataTemplate template, double tileWidth)
    {
        // The template is reassigned only when a different instance is passed, such as switching
        // from GenreTile to CountryTile.
        if (ReferenceEquals(Tiles.TileTemplate, template) == false) Tiles.TileTemplate = template;
        Tiles.TileWidth = tileWidth;
        Tiles.Tiles = items;
        TilesHost.Visibility = Visibility.Visible;
    }

    private void ShowEmpty(string emoji, string title, string text)
    {
        Empty.Visibility = Visibility.Visible;
        EmptyEmoji.Text = emoji;
        EmptyTitle.Text = title;
        EmptyText.Text = text;
        // The progress bar is hidden by default; RenderCountry turns it back on while loading.
        EmptyProgress.Visibility = Visibility.Collapsed;
    }

    /// <summary>Tornando sulla pagina, un paese aperto ancora senza lista si ricarica.</summary>
    public override void OnShown()
    {
        // A country with no cached list, for example one whose download result was dropped, is
        // redrawn here, and that redraw starts a new download.
        if (_countryCode != null && _countryStations == null) Render();
    }
}
