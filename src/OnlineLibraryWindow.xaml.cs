/*
 * A song picker dialog that shows the library, favorites or recent songs in a grid, narrows them
 * by search text and returns the chosen song. The constructor dedupes the incoming list and
 * restores the last tab. SwitchTab then loads that tab's list from SongStorage, after which
 * ApplySearchFilter sets the grid source, ApplyDefaultSort orders it by name and UpdateStatus
 * reports counts. The caller reads SelectedSong once DialogResult is true, set by OK, a
 * double-click or the random pick.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace MBMPlayer
{
    public partial class OnlineLibraryWindow : Window
    {
        private static readonly Brush ActiveTabForeground = new SolidColorBrush(Color.FromRgb(0x7E, 0xB8, 0xCC));
        private static readonly Brush ActiveTabBorder     = new SolidColorBrush(Color.FromRgb(0x7E, 0xB8, 0xCC));
        private static readonly Brush InactiveTabForeground = new SolidColorBrush(Color.FromRgb(0x60, 0x78, 0x88));

        /// <summary>
        /// Deduped library kept for the window's lifetime; the random pick always draws from it,
        /// whatever tab or filter is showing.
        /// </summary>
        private readonly List<SongEntry> _librarySongs;
        /// <summary>
        /// Unfiltered list for the current tab; its count is the total shown in the status text.
        /// </summary>
        private List<SongEntry> _tabSongs;
        private string _currentTab;

        public SongEntry? SelectedSong { get; private set; }

        public OnlineLibraryWindow(List<SongEntry> songs)
        {
            InitializeComponent();

            // Library tab: dedupe by displayed song name, keeping the first occurrence.
            _librarySongs = songs
                .GroupBy(song => song.Name, StringComparer.OrdinalIgnoreCase)
                .Select(group => group.First())
                .ToList();

            // Restore the last-used tab
            _currentTab = SongStorage.GetLastTab();
            // SwitchTab overwrites this right away with the list for the restored tab.
            _tabSongs = _librarySongs;

            SwitchTab(_currentTab);

            // Focus waits until the window has loaded so typing goes straight into the search box.
            Loaded += (s, e) => SearchBox.Focus();
        }

        private void SwitchTab(string tab)
        {
            _currentTab = tab;
            SongStorage.SetLastTab(tab);

            // Update tab button styles
            SetTabStyle(TabAll, tab == "all");
            SetTabStyle(TabFavorites, tab == "favorites");
            SetTabStyle(TabRecent, tab == "recent");

            // A tab string other than these three, such as an unexpected stored value, falls back
            // to the library, though no tab button is styled active then.
            _tabSongs = tab switch
            {
                "favorites" => SongStorage.GetFavorites(),
                "recent" => SongStorage.GetRecent(),
                _ => _librarySongs,
            };

            ApplySearchFilter();

            // Disable column sorting on Recent tab (it has its own order)
            if (tab == "recent")
            {
                SongsGrid.CanUserSortColumns = false;
            }
            else
            {
                SongsGrid.CanUserSortColumns = true;
                // Sorting runs after filtering because the filter replaces ItemsSource, and the
                // sort applies to that source's default view.
                ApplyDefaultSort();
            }

            UpdateFavoritesTabLabel();
            UpdateStatus();
        }

        private void SetTabStyle(Button tabButton, bool active)
        {
            tabButton.Foreground = active ? ActiveTabForeground : InactiveTabForeground;
            tabButton.BorderBrush = active ? ActiveTabBorder : Brushes.Transparent;
        }

        private void UpdateFavoritesTabLabel()
        {
            int favCount = SongStorage.GetFavorites().Count;
            TabFavorites.Content = $"Favorites ({favCount})";
        }

        private void TabAll_Click(object sender, RoutedEventArgs e) => SwitchTab("all");
        private void TabFavorites_Click(object sender, RoutedEventArgs e) => SwitchTab("favorites");
        private void TabRecent_Click(object sender, RoutedEventArgs e) => SwitchTab("recent");

        private void SearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox.Text)
                ? Visibility.Visible : Visibility.Collapsed;

            ApplySearchFilter();
            // Re-apply default sort after filter (Recent keeps its own order)
            if (_currentTab != "recent")
            {
                ApplyDefaultSort();
            }
            UpdateStatus();
        }

        private void ApplySearchFilter()
        {
            // Trimming makes a whitespace-only query show the whole tab.
            var query = SearchBox.Text.Trim();
            if (string.IsNullOrEmpty(query))
            {
                SongsGrid.ItemsSource = _tabSongs;
            }
            else
            {
                // A song matches if any of the three fields contains the query, ignoring case, so
                // "mar" matches a name "Mario". ToList yields a new list, leaving the tab list
                // untouched.
                SongsGrid.ItemsSource = _tabSongs.Where(song =>
                    song.Name.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    song.DskName.Contains(query, StringComparison.OrdinalIgnoreCase) ||
                    song.ArchiveName.Contains(query, StringComparison.OrdinalIgnoreCase))
                    .ToList();
            }
        }

        private void UpdateStatus()
        {
            // ItemsSource is always a List<SongEntry> here, either the tab list or the filtered
            // copy, so the cast finds it.
            var displayed = (SongsGrid.ItemsSource as IList<SongEntry>)?.Count ?? 0;
            var total = _tabSongs.Count;

            // An empty tab gets a tab-specific message; otherwise a filter that keeps 3 of 10
            // songs shows "3 / 10 songs".
            if (total == 0)
            {
                StatusText.Text = _currentTab switch
                {
                    "favorites" => "No favorites yet — star songs to add them here",
                    "recent" => "No recent songs yet",
                    _ => "0 songs",
                };
            }
            else if (displayed == 0)
            {
                StatusText.Text = "No matches found";
            }
            else if (displayed == total)
            {
                StatusText.Text = $"{displayed} songs";
            }
            else
            {
                StatusText.Text = $"{displayed} / {total} songs";
            }
        }

        private void SongsGrid_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            OkButton.IsEnabled = SongsGrid.SelectedItem != null;
        }

        private void SongsGrid_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // A double-click with nothing selected does nothing.
            if (SongsGrid.SelectedItem is SongEntry song)
            {
                SelectedSong = song;
                // Setting DialogResult closes the dialog.
                DialogResult = true;
            }
        }

        private void OkButton_Click(object sender, RoutedEventArgs e)
        {
            if (SongsGrid.SelectedItem is SongEntry song)
            {
                SelectedSong = song;
                DialogResult = true;
            }
        }

        private void ApplyDefaultSort()
        {
            // Sorting changes the view's display order only, not the underlying list.
            var view = System.Windows.Data.CollectionViewSource.GetDefaultView(SongsGrid.ItemsSource);
            if (view != null)
            {
                // Clearing first stops repeated calls from stacking duplicate sort descriptions.
                view.SortDescriptions.Clear();
                view.SortDescriptions.Add(new System.ComponentModel.SortDescription("Name", System.ComponentModel.ListSortDirection.Ascending));
            }
        }

        private void LuckyButton_Click(object sender, RoutedEventArgs e)
        {
            // With an empty library the dialog simply stays open.
            if (_librarySongs.Count == 0) return;
            var randomIndex = Random.Shared.Next(_librarySongs.Count);
            SelectedSong = _librarySongs[randomIndex];
            DialogResult = true;
        }

        /// <summary>
        /// SelectedSong is only set just before a true result, so it is still null here.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    }
}
