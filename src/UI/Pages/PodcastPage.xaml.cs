/**
 * PodcastPage.xaml.cs — the Podcast section.
 *
 * Three modes (Podcast sections): followed (the user’s shows and
 * the latest episodes — the everyday view), Italian top charts, and
 * world top charts by continent.
 *
 * An open show is a detail view with its episodes, which a click plays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Threading;
using RaldaRex.Core;

namespace RaldaRex.UI.Pages
{
    public partial class PodcastPage : PageBase
    {
        private PodcastLibrary Lib => Repo.Podcasts;

        /**
         * Builds the page.
         */
        public PodcastPage()
        {
            InitializeComponent();

            /**
             * The search box filters as the user types — the box debounces
             * before querying — and acts at once on OK.
             */
            _debounce = new DispatcherTimer(DispatcherPriority.Normal, Dispatcher)
            {
                Interval = TimeSpan.FromMilliseconds(450),
            };
            _debounce.Tick += async (_, _) => { _debounce.Stop(); await RunSearchAsync(); };

            SearchField.Changed += () =>
            {
                // Clearing the results on every keystroke makes Render show the loader (or only
                // country matches) instead of tiles from the previous query until the debounced
                // search answers.
                _searchResults = null;
                // Stop then Start restarts the 450 ms wait, so typing "news" quickly fires one
                // search about 450 ms after the last key rather than four.
                _debounce.Stop();
                _debounce.Start();
                Render();
            };
            SearchField.Submitted += () =>
            {
                // Submitting cancels the pending debounce so the same query is not run a second
                // time when the timer would have fired.
                _debounce.Stop();
                _ = RunSearchAsync();
            };

            /**
             * One change handler per pill bar, through the descriptor of
             * SelectedIndex.
             */
            var descriptor = System.ComponentModel.DependencyPropertyDescriptor.FromProperty(
                PillBar.SelectedIndexProperty, typeof(PillBar));
            descriptor.AddValueChanged(Pills, (_, _) =>
            {
                _mode = Pills.SelectedIndex;
                // Changing mode drops any opened country, so returning to world mode starts from
                // the continent list.
                _countryCode = null; /* a pill click lands on the continent list */
                Render();
            });
            descriptor.AddValueChanged(ContinentPills, (_, _) =>
            {
                // The index is clamped to 0–5 so an out-of-range or unset selection (such as -1)
                // still maps to a continent value.
                _continent = (Continent)Math.Clamp(ContinentPills.SelectedIndex, 0, 5);
                Render();
            });

            /** The pill labels. */
            Pills.Items = new[] { Loc.S("podcast_mode_followed"), Loc.S("podcast_mode_italy"), Loc.S("podcast_mode_world") };
            ContinentPills.Items = Enum.GetValues<Continent>().Select(Countries.ContinentName).ToList();

            /**
             * A change of follows re-renders the page; the latest-episode
             * cache is invalidated so the new shows are reflected.
             */
            Lib.FollowedChanged += () => RunOnUi(() => { _latest = null; Render(); });

            /**
             * A country chart loading or arriving updates its tile's
             * loading flag.
             */
            Lib.LoadingChanged += (key, on) => RunOnUi(() =>
            {
                // Only chart keys of the form "top/<code>" concern this page; the code after the
                // prefix finds the tile, and tiles not shown are ignored.
                if (key.StartsWith("top/") && _countryVms.TryGetValue(key[4..], out var vm))
                    vm.IsLoading = on;
            });

            /** The playing marker follows the player. */
            Player.ItemChanged += () => RunOnUi(RefreshPlaying);

            Render();
        }

        /**
         * The call to action is the search box.
         */
        public override SearchBox? Search => SearchField;

        /**
         * Search box.
         */
        private readonly DispatcherTimer _debounce;
        private int _searchGeneration;

        /**
         * The mode: 0 followed, 1 IT, 2 world (pill order).
         */
        private int _mode;

        /**
         * The continent (world mode).
         */
        private Continent _continent = Continent.Europe;

        /**
         * World mode: the opened country.
         */
        private string? _countryCode;

        /**
         * The opened show and its (possibly still loading) episode list.
         */
        private Podcast? _open;
        private List<Episode>? _episodes;

        /**
         * The CURRENT rows, as view models — re-checked when the player
         * changes item (the playing marker follows the player).
         */
        private readonly List<EpisodeVm> _episodeVms = new();

        /**
         * The latest episodes of the followed shows for the Followed page's
         * «New episodes» section.
         */
        private List<Episode>? _latest;
        private bool _latestLoading;

        /**
         * The country charts in memory (loaded charts are kept).
         */
        private readonly Dictionary<string, List<Podcast>> _charts = new();

        /**
         * The country tiles, by code, so a loading flag can reach them back.
         */
        private readonly Dictionary<string, CountryVm> _countryVms = new();

        /**
         * The latest search results.
         */
        private List<Podcast>? _searchResults;

        /**
         * The podcast view models currently on the page (tiles, Followed).
         */
        private readonly List<PodcastVm> _podcastVms = new();

        /**
         * The playing marker, progress and finished state of every row.
         */
        private void RefreshPlaying()
        {
            var playingId = Player.Current?.Episode?.Id;
            foreach (var vm in _episodeVms)
            {
                vm.IsPlaying = vm.Episode.Id == playingId;
                vm.Progress = Lib.Progress(vm.Episode);
                vm.Finished = Lib.IsFinished(vm.Episode);
            }
        }

        /**
         * Back: closes the show, or else the country.
         */
        private void CrumbBack_Click(object sender, RoutedEventArgs e)
        {
            // Back first closes an open show; only with no show open does it leave the country for
            // the continent list.
            if (_open != null) _open = null;
            else _countryCode = null;
            Render();
        }

        /**
         * Reloads the open show's episodes.
         */
        private async void Refresh_Click(object sender, RoutedEventArgs e)
        {
            if (_open == null) return;
            var show = _open;
            _episodes = null;
            Render();
            var list = await Lib.EpisodesAsync(show, true);
            // The refresh may finish after the user has closed this show or opened another;
            // comparing by reference drops a stale list so it never replaces the episodes of
            // whatever is open now.
            if (!ReferenceEquals(_open, show)) return;
            _episodes = list;
            Render();
        }

        /**
         * Follows or leaves the open show.
         */
        private async void Follow_Click(object sender, RoutedEventArgs e)
        {
            if (_open == null) return;
            await Lib.ToggleFollowAsync(_open);
            Render();
        }

        private void BrowseItaly_Click(object sender, RoutedEventArgs e)
        {
            Pills.SelectedIndex = 1;
        }

        /**
         * Opens a show and loads its episodes.
         */
        private void OpenShow(Podcast p)
        {
            _open = p;
            _episodes = null;
            Render();
            _ = LoadEpisodesAsync(p);
        }

        private async System.Threading.Tasks.Task LoadEpisodesAsync(Podcast p)
        {
            var list = await Lib.EpisodesAsync(p, false);
            // A slower load for a show the user has already left must not overwrite the episodes
            // of the show now open; here the match is by Id, so reopening the same show still
            // accepts the list.
            if (_open?.Id != p.Id) return;
            _episodes = list;
            Render();
        }

        /**
         * Queries the index; a later query supersedes an earlier one.
         */
        private async System.Threading.Tasks.Task RunSearchAsync()
        {
            var query = SearchField.Text.Trim();
            if (query.Length == 0) return;
            // Each run takes a new generation number; only the newest query may publish results,
            // so a slow earlier reply arriving after a later one is discarded. An empty query
            // returns before bumping, leaving any pending run valid.
            var gen = ++_searchGeneration;
            var results = await Lib.SearchAsync(query, null);
            if (gen != _searchGeneration) return;
            _searchResults = results;
            Render();
        }

        /**
         * Follow or leave, then refresh the heart on every local tile.
         */
        private async System.Threading.Tasks.Task ToggleAsync(Podcast p)
        {
            await Lib.ToggleFollowAsync(p);
            foreach (var vm in _podcastVms)
                vm.IsFollowed = Lib.IsFollowed(vm.Podcast.Id);
        }

        /*
         * ───── Rendering ───────────────────────────────────────
         */

        /**
         * Core refresh.
         * Show order:
         *   1) Open show. If opened, we skip everything else.
         *   2) Search OVERRIDES the charts view: findings (countries for
         *      the world mode, then the index) SHOW while the user types
         *      — no pressing OK. The charts return with the emptied query.
         *   3) Charts: continent list, or the country’s chart.
         */
        private void Render()
        {
            // Both lists are rebuilt by whichever branch renders, so RefreshPlaying and
            // ToggleAsync only touch the rows currently shown.
            _episodeVms.Clear();
            _podcastVms.Clear();

            // Every region starts hidden and each branch reveals only its own, since all four
            // hosts share grid row 4 and would otherwise overlap.
            Detail.Visibility = Visibility.Collapsed;
            GridHost.Visibility = Visibility.Collapsed;
            FollowedHost.Visibility = Visibility.Collapsed;
            Empty.Visibility = Visibility.Collapsed;
            Crumb.Visibility = Visibility.Collapsed;
            CrumbRefresh.Visibility = Visibility.Collapsed;
            Pills.Visibility = Visibility.Visible;
            ContinentPills.Visibility = Visibility.Collapsed;
            GridIntro.Visibility = Visibility.Collapsed;
            GridTitle.Visibility = Visibility.Collapsed;
            CountryResults.Visibility = Visibility.Collapsed;

            var world = _mode == 2;
            SearchField.Placeholder = Loc.S(world ? "search_podcast_or_country_hint" : "search_podcast_hint");
            SearchField.Visibility = _open == null ? Visibility.Visible : Visibility.Collapsed;

            // An open show wins over search and charts; the search box is hidden above while a
            // show is open.
            if (_open != null) { RenderDetail(_open); return; }

            var query = SearchField.Text.Trim();
            // Any non-blank query takes over the page and hides the mode pills; the charts come
            // back once the box is empty.
            if (query.Length > 0) { Pills.Visibility = Visibility.Collapsed; RenderSearch(query, world); return; }

            switch (_mode)
            {
                case 0: RenderFollowed(); break;
                case 1: RenderChart("IT", Loc.S("top_in_italy")); break;
                default: RenderWorld(); break;
            }
        }

        /**
         * A show's detail: its traits and episodes.
         */
        private void RenderDetail(Podcast p)
        {
            Pills.Visibility = Visibility.Collapsed;
            Detail.Visibility = Visibility.Visible;
            Crumb.Visibility = Visibility.Visible;
            CrumbRefresh.Visibility = Visibility.Visible;

            CrumbTitle.Text = p.Name;
            CrumbSubtitle.Text = p.Author;
            DetailArt.ImageUrl = p.ArtworkUrl;
            DetailArt.NameText = p.Name;
            DetailGenre.Text = p.Genre;
            FollowButton.Content = Loc.S(Lib.IsFollowed(p.Id) ? "followed_btn" : "follow");

            if (_episodes == null)
            {
                DetailCount.Text = Loc.S("loading");
                EpisodeRows.ItemsSource = null;
                return;
            }

            DetailCount.Text = Loc.P("episodes_count_line", _episodes.Count);
            if (_episodes.Count == 0)
            {
                /** The traits and the message share the column without overlap. */
                Detail.Visibility = Visibility.Collapsed;
                ShowEmpty("🎙️", Loc.S("no_episodes_title"), Loc.S("no_episodes_text"));
                return;
            }
            /** The playback list is this show's episode list. */
            var list = _episodes; /* one stable list across the snapshot */
            var rows = list.Select(e => new EpisodeVm(e, Lib, false, () =>
                Player.PlayEpisode(e, list))).ToList();
            _episodeVms.AddRange(rows);
            EpisodeRows.ItemsSource = rows;
            RefreshPlaying();
        }

        /**
         * The matching podcasts and the countries for a query.
         */
        private void RenderSearch(string query, bool worldMode)
        {
            GridHost.Visibility = Visibility.Visible;

            var countries = worldMode
                ? Countries.Search(query, true).Take(12).ToList()
                : new List<Country>();
            CountryResults.Visibility = countries.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            CountryResultsTitle.Text = Loc.P("countries_count", countries.Count) + " · " + Loc.S("podcast_top_of_country");
            CountryList.ItemsSource = countries.Select(c => new CountryVm(c, () =>
            {
                // Choosing a country from search switches to world mode, opens that country and
                // clears the query so its chart shows instead of the search results.
                _countryCode = c.Code;
                _mode = 2;
                Pills.SelectedIndex = 2;
                SearchField.Text = "";
                Render();
            })).ToList();

            if (_searchResults == null)
            {
                /* Results still on their way: the loader shows, unless countries fill the page. */
                Tiles.ItemsSource = null;
                // While results are pending, matching countries alone fill the page; the loader
                // appears only when there are none.
                if (countries.Count == 0)
                {
                    GridHost.Visibility = Visibility.Collapsed;
                    ShowEmpty("🎙️", Loc.S("loading"), "");
                    EmptyProgress.Visibility = Visibility.Visible;
                }
                return;
            }
            /** Nothing anywhere: the empty state takes the whole page. */
            if (_searchResults.Count == 0)
            {
                Tiles.ItemsSource = null;
                if (countries.Count == 0)
                {
                    GridHost.Visibility = Visibility.Collapsed;
                    ShowEmpty("🎙️", Loc.S("no_podcast_found_title"), Loc.S("no_podcast_found_text"));
                }
                return;
            }
            GridTitle.Text = Loc.S("podcasts") + " · " + Loc.P("results_count", _searchResults.Count);
            GridTitle.Visibility = Visibility.Visible;
            ShowPodcastTiles(_searchResults);
        }

        /**
         * The Followed page: every followed podcast, plus the latest
         * episodes.
         */
        private void RenderFollowed()
        {
            FollowedHost.Visibility = Visibility.Visible;

            var shows = Lib.Followed.ToList();
            NoFollowed.Visibility = shows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
            NewEpisodesSection.Visibility = shows.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
            if (shows.Count == 0) { FollowedList.ItemsSource = null; FollowedSubtitle.Text = ""; return; }

            FollowedSubtitle.Text = Loc.P("followed_subtitle", shows.Count);
            var rows = shows.Select(p => new PodcastVm(p, () => OpenShow(p),
                    () => _ = Lib.ToggleFollowAsync(p)) { IsFollowed = true })
                .ToList();
            _podcastVms.AddRange(rows);
            FollowedList.ItemsSource = rows;

            /** The latest episodes — fetched once, cached until
             *  the follows change. */
            if (_latest == null)
            {
                NewEpisodes.ItemsSource = null;
                NewEpisodesProgress.Visibility = Visibility.Visible;
                // The flag prevents a second fetch when Render runs again before the first has
                // finished, for example on a pill change.
                if (!_latestLoading) _ = LoadLatestAsync();
            }
            else
            {
                NewEpisodesProgress.Visibility = Visibility.Collapsed;
                // At most eight of the latest episodes are listed; each plays within its show's
                // episodes already in memory.
                var vms = _latest.Take(8).Select(e => new EpisodeVm(e, Lib, true,
                        () => Player.PlayEpisode(e, Lib.EpisodesInMemory(e.PodcastId))))
                    .ToList();
                _episodeVms.AddRange(vms);
                NewEpisodes.ItemsSource = vms;
                RefreshPlaying();
            }
        }

        /**
         * The latest episodes of the followed shows — then the Followed
         * page renders.
         */
        private async System.Threading.Tasks.Task LoadLatestAsync()
        {
            _latestLoading = true;
            // The flag is reset in finally so a failed fetch does not block later attempts; the
            // exception still propagates and skips the render below.
            // Episodes fetched for a follow set that changed meanwhile are dropped, so the redraw
            // fetches again.
            var follows = Lib.Followed.Select(p => p.Id).ToList();
            try { var latest = await Lib.LatestOfFollowedAsync(2); if (follows.SequenceEqual(Lib.Followed.Select(p => p.Id))) _latest = latest; }
            finally { _latestLoading = false; }
            // The fetch re-renders only when the user is still on the Followed page without an
            // open show, so it never pulls them away from another view.
            if (_mode == 0 && _open == null) Render();
        }

        /**
         * A country or Italy chart, loading it if needed.
         */
        private void RenderChart(string code, string title)
        {
            GridHost.Visibility = Visibility.Visible;
            GridTitle.Text = title;
            GridTitle.Visibility = Visibility.Visible;
            _ = LoadChartAsync(code);
        }

        private async System.Threading.Tasks.Task LoadChartAsync(string code)
        {
            if (!_charts.TryGetValue(code, out var list))
            {
                Tiles.ItemsSource = null; /** The loader must SHOW while it loads. */
                GridHost.Visibility = Visibility.Collapsed;
                ShowEmpty("🎙️", Loc.S("loading"), "");
                EmptyProgress.Visibility = Visibility.Visible;
                list = await Lib.TopAsync(code, false);
                _charts[code] = list;
                /* Ignore it if the user has gone elsewhere meanwhile. */
                if (_open != null || SearchField.Text.Trim().Length > 0) return;
                // Italy is mode 1 with code "IT"; a world chart must match the opened country, so
                // a late answer for one country never fills another's page.
                if (!((_mode == 1 && code == "IT") || (_mode == 2 && _countryCode == code))) return;
                Empty.Visibility = Visibility.Collapsed;
                GridHost.Visibility = Visibility.Visible;
            }
            if (list.Count == 0)
            {
                GridHost.Visibility = Visibility.Collapsed;
                ShowEmpty("🎙️", Loc.S("chart_unavailable_title"), Loc.S("chart_unavailable_text"));
                return;
            }
            ShowPodcastTiles(list);
        }

        /**
         * Podcast tiles with art and the heart mark.
         */
        private void ShowPodcastTiles(List<Podcast> list)
        {
            Tiles.ItemTemplate = (DataTemplate)FindResource("PodcastTile");
            var vms = list.Select(p => new PodcastVm(p, () => OpenShow(p),
                     () => _ = ToggleAsync(p))
                     { IsFollowed = Lib.IsFollowed(p.Id) })
                .ToList();
            _podcastVms.AddRange(vms);
            Tiles.ItemsSource = vms;
        }

        /**
         * World mode: the continents, then a country's charts.
         */
        private void RenderWorld()
        {
            ContinentPills.Visibility = Visibility.Visible;
            // The continent pills are synced to the stored continent only when they differ, since
            // setting SelectedIndex triggers the change handler and another Render.
            if (ContinentPills.SelectedIndex != (int)_continent)
                ContinentPills.SelectedIndex = (int)_continent;

            if (_countryCode != null)
            {
                var c = Countries.ByCode(_countryCode);
                // An unknown country code is dropped and the page redraws as the continent list.
                if (c == null) { _countryCode = null; Render(); return; }
                Pills.Visibility = Visibility.Collapsed;
                ContinentPills.Visibility = Visibility.Collapsed;
                Crumb.Visibility = Visibility.Visible;
                CrumbTitle.Text = c.LocalizedName;
                CrumbSubtitle.Text = Loc.S("podcast_top_of_country");
                RenderChart(c.Code, Loc.S("podcast_top_of_country"));
                return;
            }

            GridHost.Visibility = Visibility.Visible;
            GridIntro.Text = Loc.S("podcast_world_intro");
            GridIntro.Visibility = Visibility.Visible;
            // The tile map is rebuilt per continent so loading flags reach only the tiles now
            // displayed.
            _countryVms.Clear();
            var tiles = Countries.Of(_continent).Select(c =>
            {
                var vm = new CountryVm(c, () => { _countryCode = c.Code; Render(); })
                { IsLoading = Lib.IsLoading("top/" + c.Code) };
                _countryVms[c.Code] = vm;
                return vm;
            }).ToList();
            Tiles.ItemTemplate = (DataTemplate)FindResource("CountryTile");
            Tiles.ItemsSource = tiles;
        }

        /**
         * The empty state; its spinner starts hidden and the loading
         * callers show it.
         */
        private void ShowEmpty(string emoji, string title, string text)
        {
            Empty.Visibility = Visibility.Visible;
            EmptyEmoji.Text = emoji;
            EmptyTitle.Text = title;
            EmptyText.Text = text;
            // The spinner is hidden by default; callers that are loading turn it back on after
            // this call.
            EmptyProgress.Visibility = Visibility.Collapsed;
        }
    }
}
