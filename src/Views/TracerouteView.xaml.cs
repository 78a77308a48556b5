/*
 * Opens a tab for each stored traceroute target when the page is constructed. Adding a target
 * validates it, opens and starts a tab, then saves. Closing a tab stops it, removes it and saves.
 * The saved list is always rebuilt from Tabs in their order, so storage mirrors the open tabs.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalleZa.Storage;

namespace RalleZa.Views
{
    /// <summary>
    /// Traceroute page: one tab per stored target. Each TracerouteTabItem runs its own trace timer;
    /// the page only adds, closes and saves the tabs.
    /// </summary>
    public sealed partial class TracerouteView : Page
    {
        public ObservableCollection<TracerouteTabItem> Tabs { get; } = new();

        private readonly JsonStorageService _storage = new();

        public TracerouteView()
        {
            InitializeComponent();
            // Kept alive across navigation, so the tabs keep tracing while another page shows.
            NavigationCacheMode = NavigationCacheMode.Enabled;

            foreach (var target in _storage.LoadTracerouteTargets())
                AddTab(target);
        }

        // ------------------------------------------------------------
        // TABS [Add - Close - Save]
        // ------------------------------------------------------------
        #region Tabs
        private void AddTab(string target)
        {
            // Each tab is started as soon as it is added, so a new target begins tracing at once.
            var tab = new TracerouteTabItem { Target = target };
            Tabs.Add(tab);
            tab.Start();
        }

        /// <summary>
        /// Rewrites the whole list from the current tabs. With no tabs left this saves an empty
        /// list, which the tests show reloads as empty.
        /// </summary>
        private void SaveTargets() => _storage.SaveTracerouteTargets(Tabs.Select(t => t.Target));

        private async void BtnAddTarget_Click(object sender, RoutedEventArgs e)
        {
            var target = TxtTarget.Text.Trim();

            if (string.IsNullOrWhiteSpace(target))
            {
                await ShowDialogAsync("Validation", "Please enter an IP address or FQDN.");
                return;
            }
            // Targets match ignoring case, so "Host.Local" is refused when "host.local" already
            // has a tab.
            if (Tabs.Any(t => string.Equals(t.Target, target, StringComparison.OrdinalIgnoreCase)))
            {
                await ShowDialogAsync("Duplicate", "That target already has a tab.");
                return;
            }

            // The tab is added before saving, so the saved list includes it.
            AddTab(target);
            SaveTargets();
            TxtTarget.Text = string.Empty;
        }

        private void TabView_TabCloseRequested(TabView sender, TabViewTabCloseRequestedEventArgs args)
        {
            var tab = (TracerouteTabItem)args.Item;
            // The tab is stopped before it leaves the collection, because nothing else here holds
            // it to stop later.
            tab.Stop();
            Tabs.Remove(tab);
            SaveTargets();
        }
        #endregion

        // ------------------------------------------------------------
        // DIALOG HELPER
        // ------------------------------------------------------------
        #region Dialog
        private async Task ShowDialogAsync(string title, string content)
        {
            var dialog = new ContentDialog
            {
                Title = title,
                Content = content,
                CloseButtonText = "OK",
                XamlRoot = this.XamlRoot
            };
            await dialog.ShowAsync();
        }
        #endregion
    }
}
