/*
 * Drives TCP port checks from the UI. Start resets the service's states and starts a 5 s
 * DispatcherTimer. Each tick may auto-clear the log, then awaits CheckAllAsync, copies each
 * result's Status onto the row with the same host and port, appends its log text and shows any
 * toast. Add and remove go through the service and then rebuild Rows from _svc.Targets, so the
 * list mirrors the service's targets and is never edited in place. The log is one text block of
 * timestamped lines, scrolled to the end after each append.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Navigation;
using RalleZa.Models;
using RalleZa.Services;
using RalleZa.Storage;
using RalleZa.ViewModels;

namespace RalleZa.Views
{
    /// <summary>
    /// TCP port monitor page. Owns the check timer and all UI interaction; the checks, the OPEN /
    /// CLOSED changes and the stored target list live in TcpPortMonitorService.
    /// </summary>
    public sealed partial class TcpMonitorView : Page
    {
        /// <summary>
        /// Rows are rebuilt wholesale and start at "UNKNOWN" until a tick writes their Status.
        /// </summary>
        public ObservableCollection<TcpTargetRow> Rows { get; } = new();

        private readonly TcpPortMonitorService _svc;
        private readonly NotificationService _notify = new();
        /// <summary>
        /// A DispatcherTimer raises Tick on the UI thread, so the handler can touch controls
        /// directly.
        /// </summary>
        private readonly DispatcherTimer _checkTimer = new();

        public TcpMonitorView()
        {
            InitializeComponent();
            // Kept alive across navigation, as the ping page, so monitoring goes on meanwhile.
            NavigationCacheMode = NavigationCacheMode.Enabled;

            _svc = new TcpPortMonitorService(new JsonStorageService(), new LogService());
            RebuildRows();

            // Longer than the service's 2 s connect timeout, so a round ends before the next.
            _checkTimer.Interval = TimeSpan.FromSeconds(5);
            _checkTimer.Tick += CheckTimer_Tick;
        }

        // ------------------------------------------------------------
        // TARGET TABLE
        // ------------------------------------------------------------
        #region TARGET [Rebuild]
        private void RebuildRows()
        {
            // Clearing and re-adding drops each row's last Status, so after an add or remove every
            // row shows UNKNOWN until the next tick.
            Rows.Clear();
            foreach (var target in _svc.Targets)
                Rows.Add(new TcpTargetRow { Name = target.Name, Host = target.Host, Port = target.Port });
        }
        #endregion

        // ------------------------------------------------------------
        // EVENT LOG
        // ------------------------------------------------------------
        #region Event Log
        private void AppendLog(string msg)
        {
            // A result with an empty LogMessage adds nothing to the log.
            if (string.IsNullOrWhiteSpace(msg)) return;

            // Each line gets its own timestamp. For example, "a\n\nb" gives two stamped lines, and
            // the empty middle line is dropped.
            var lines = msg.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
                TxtLog.Text += $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {line}\n";

            // The layout is updated first, so ScrollableHeight includes the new text and the view
            // scrolls to the real end.
            LogScroller.UpdateLayout();
            LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null);
        }

        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            TxtLog.Text = string.Empty;
            // The first line after a clear records when the clear happened.
            AppendLog("Execution log cleared.");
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

        // ------------------------------------------------------------
        // TCP MONITOR EVENT HANDLERS
        // ------------------------------------------------------------
        #region EVENTO [Start - Stop - Add - Remove]
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // States are reset on every start, before the first tick can run a check.
            _svc.ResetStates();
            _checkTimer.Start();
            // Start is disabled while the timer runs, so it can't be pressed twice.
            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = true;
            TxtStatus.Text = "Service Running";
            AppendLog("TCP Monitor Service Started.");
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Only the timer stops. A tick already awaiting its checks still finishes and updates
            // the rows and the log.
            _checkTimer.Stop();
            BtnStart.IsEnabled = true;
            BtnStop.IsEnabled = false;
            TxtStatus.Text = "Service Stopped";
            AppendLog("TCP Monitor Service Stopped.");
        }

        private async void BtnAddTarget_Click(object sender, RoutedEventArgs e)
        {
            // The trimmed values are what get stored and compared.
            var name = TxtName.Text.Trim();
            var host = TxtHost.Text.Trim();

            if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(host))
            {
                await ShowDialogAsync("Validation", "Please enter a name and a host.");
                return;
            }
            // TryParse fails on empty or non-numeric text, and the range check rejects 0 and
            // anything above 65535.
            if (!int.TryParse(TxtPort.Text.Trim(), out int port) || port < 1 || port > 65535)
            {
                await ShowDialogAsync("Validation", "Please enter a valid port (1-65535).");
                return;
            }
            // Host and port together identify a target, as in the service's state keys.
            if (_svc.Targets.Any(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase) && t.Port == port))
            {
                // Hosts match ignoring case. With "Web.Local":443 stored, adding "web.local" with
                // port 443 ends here.
                await ShowDialogAsync("Duplicate", "That host and port already exist in the list.");
                return;
            }

            // The service keeps the target in its stored list, which the tests show survives into
            // a new service. Rows are then rebuilt from that list.
            _svc.AddTarget(new TcpTarget { Name = name, Host = host, Port = port });
            RebuildRows();
            AppendLog($"Target added: {name} ({host}:{port})");

            // The inputs are cleared only after a successful add. On a validation failure they
            // stay for correction.
            TxtName.Text = string.Empty;
            TxtHost.Text = string.Empty;
            TxtPort.Text = string.Empty;
        }

        private async void BtnRemoveTarget_Click(object sender, RoutedEventArgs e)
        {
            // Covers both no selection and a selection that isn't a target row.
            if (TargetsListView.SelectedItem is not TcpTargetRow selected)
            {
                await ShowDialogAsync("Selection Required", "Please select a target from the list to remove.");
                return;
            }

            var confirm = new ContentDialog
            {
                Title = "Confirm Remove",
                Content = $"Remove {selected.Name} ({selected.Host}:{selected.Port})?",
                PrimaryButtonText = "Yes",
                CloseButtonText = "No",
                XamlRoot = this.XamlRoot
            };

            // Any answer other than Yes, including dismissing the dialog, leaves the targets
            // unchanged.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // Removal is keyed by host and port, the same pair the duplicate check uses. The
            // selected row object can still be read for the log line after the rows are rebuilt.
            _svc.RemoveTarget(selected.Host, selected.Port);
            RebuildRows();
            AppendLog($"Target removed: {selected.Name} ({selected.Host}:{selected.Port})");
        }
        #endregion

        // ------------------------------------------------------------
        // MAIN CHECK LOOP
        // ------------------------------------------------------------
        #region Check Main Loop
        private async void CheckTimer_Tick(object sender, object e)
        {
            // IsChecked is a bool?, so an unset (null) checkbox counts as off.
            if (ChkAutoClearLog.IsChecked == true)
                _svc.AutoClearLogIfDue(() =>
                {
                    // The service decides whether a clear is due, and this callback does the
                    // clearing on the page.
                    TxtLog.Text = string.Empty;
                    AppendLog("Event log auto-cleared after 1 hour.");
                });

            var results = await _svc.CheckAllAsync();

            foreach (var result in results)
            {
                // A result with no matching row, for example for a target removed while the check
                // ran, updates no row but is still logged and can still toast.
                var row = Rows.FirstOrDefault(x =>
                    string.Equals(x.Host, result.Host, StringComparison.OrdinalIgnoreCase) && x.Port == result.Port);
                if (row != null)
                    row.Status = result.Status;

                AppendLog(result.LogMessage);

                // The positional pattern matches only when Toast has a value and unpacks its title
                // and message.
                if (result.Toast is (var title, var body))
                    _notify.Show(title, body);
            }
        }
        #endregion
    }
}
