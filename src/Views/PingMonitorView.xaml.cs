/*
 * Runs a page that pings a list of targets on a timer and shows each target's status, counters and
 * an event log. The constructor builds a PingMonitorService with storage, logging, DNS and the
 * same AlarmService the page uses, and sets up two DispatcherTimers. Start resets the service
 * state and the row counters, then starts both timers. Every 2 seconds PingTimer_Tick awaits one
 * round from the service, updates the matching rows, logs, shows toasts and marks targets down or
 * clear in the alarm. Every second AlarmTimer_Tick beeps while the alarm is active and not muted.
 * Adding or removing a target changes the service's list and rebuilds every row object from it.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Navigation;
using RalleZa.Models;
using RalleZa.Services;
using RalleZa.Storage;
using RalleZa.ViewModels;

namespace RalleZa.Views
{
    /// <summary>
    /// Ping monitor page. Owns the two timers (targets + persistent alarm)
    /// and all UI interaction. Decisions about pings, anti-flapping and
    /// alarm state live in the services.
    /// </summary>
    public sealed partial class PingMonitorView : Page
    {
        /// <summary>
        /// Bound rows, one per service target. Ping results are matched to these rows by Target
        /// text, ignoring case, and the rows hold the sent and failed counters.
        /// </summary>
        public ObservableCollection<PingTargetRow> Rows { get; } = new();

        /// <summary>
        /// Built in the constructor rather than at the field because it takes the same AlarmService
        /// instance that this page also beeps and deactivates.
        /// </summary>
        private readonly PingMonitorService _svc;
        private readonly NotificationService _notify = new();
        private readonly DispatcherTimer _pingTimer = new();
        private readonly DispatcherTimer _alarmTimer = new();
        private readonly AlarmService _alarm = new();
        /// <summary>
        /// Muting only silences beeps and changes the label. SetDown, ClearDown and deactivation
        /// still run, so unmuting resumes beeping if the alarm is still active.
        /// </summary>
        private bool _alarmMuted;
        private bool _pingRoundRunning;

        public PingMonitorView()
        {
            InitializeComponent();
            // A cached page keeps its rows, log and running timers when the user navigates away
            // and back, instead of building a fresh page.
            NavigationCacheMode = NavigationCacheMode.Enabled;

            _svc = new PingMonitorService(
                new JsonStorageService(), new LogService(), new DnsResolverService(), _alarm);
            RebuildRows();

            // Both timers are only configured here. BtnStart_Click starts them.
            _pingTimer.Interval = TimeSpan.FromSeconds(2);
            _pingTimer.Tick += PingTimer_Tick;

            _alarmTimer.Interval = TimeSpan.FromSeconds(1);
            _alarmTimer.Tick += AlarmTimer_Tick;
        }

        // ------------------------------------------------------------
        // PC INFO (IPs shown in the export header, detected on demand)
        // ------------------------------------------------------------
        #region PC INFO

        private string GetLocalIPAddress()
        {
            try
            {
                // Returns the first IPv4 address in this host's DNS entry and skips IPv6 entries.
                // Any exception yields an error text so the export still completes.
                var host = System.Net.Dns.GetHostEntry(System.Net.Dns.GetHostName());
                foreach (var address in host.AddressList)
                    if (address.AddressFamily ==
                        System.Net.Sockets.AddressFamily.InterNetwork)
                        return address.ToString();
                return "No detected";
            }
            catch { return "Error retrieving local IP"; }
        }

        private async Task<string> GetPublicIPAddressAsync()
        {
            try
            {
                // A new client is made for each export, with a 5 second limit. An unreachable
                // service therefore delays the export by about that long before the error text is
                // used.
                using var client = new System.Net.Http.HttpClient();
                client.Timeout = TimeSpan.FromSeconds(5);
                var response = await client.GetStringAsync("https://icanhazip.com");
                // Trimmed so a trailing newline in the reply does not break the report line.
                return response.Trim();
            }
            catch { return "Error retrieving public IP"; }
        }
        #endregion

        // ------------------------------------------------------------
        // TARGET TABLE + COUNTERS
        // ------------------------------------------------------------
        #region TARGET [Add - Remove - Reset]
        private void RebuildRows()
        {
            // Rebuilt from _svc.Targets after every add or remove, so row order follows the
            // service's list. Counts and last results held by the old rows are dropped.
            Rows.Clear();
            foreach (var target in _svc.Targets)
                Rows.Add(new PingTargetRow
                {
                    Name = target.Name,
                    Target = target.IP,
                    MaxLatency = target.MaxLatency
                });
        }

        /// <summary>
        /// Clears only the counters. Status, latency and colours keep the previous run's values
        /// until the next round overwrites them.
        /// </summary>
        private void ResetCounters()
        {
            foreach (var row in Rows)
            {
                row.SentCount = 0;
                row.FailedCount = 0;
            }
        }
        #endregion

        // ------------------------------------------------------------
        // EVENT LOG
        // ------------------------------------------------------------
        #region Event Log (Execution Log)
        private void AppendLog(string msg)
        {
            if (string.IsNullOrWhiteSpace(msg)) return;

            // Each non-empty line of a multi-line message gets its own timestamp. For example,
            // "a\n\nb" appends two stamped lines.
            var lines = msg.Split('\n', StringSplitOptions.RemoveEmptyEntries);
            foreach (var line in lines)
                TxtLog.Text += $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {line}\n";

            // Layout is updated first so that ScrollableHeight includes the new text before the
            // view scrolls to the bottom.
            LogScroller.UpdateLayout();
            LogScroller.ChangeView(null, LogScroller.ScrollableHeight, null);
        }

        private void BtnClearLog_Click(object sender, RoutedEventArgs e)
        {
            TxtLog.Text = string.Empty;
            AppendLog("Execution log cleared.");
        }

        private async void BtnExportLog_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var savePicker = new Windows.Storage.Pickers.FileSavePicker();
                savePicker.SuggestedFileName =
                    $"Ping_Monitor_Report_{DateTime.Now:yyyyMMdd-HHmmss}.txt";
                savePicker.FileTypeChoices.Add("Text files", new[] { ".txt" });
                savePicker.FileTypeChoices.Add("Log files", new[] { ".log" });

                // A FileSavePicker in a desktop WinUI app needs its owner window handle set
                // through InitializeWithWindow before it is shown.
                var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(
                    (Application.Current as App)?.MainWindow!);
                WinRT.Interop.InitializeWithWindow.Initialize(savePicker, hwnd);

                var file = await savePicker.PickSaveFileAsync();
                // If the picker is cancelled it returns null, and nothing is written or logged.
                if (file == null) return;

                // The IP lookups run only after a file has been chosen, so cancelling costs no
                // network call.
                var localIp = GetLocalIPAddress();
                var publicIp = await GetPublicIPAddressAsync();

                var sb = new System.Text.StringBuilder();
                sb.AppendLine("==========================================");
                sb.AppendLine("      MR. LAMB NETWORK MONITOR REPORT     ");
                sb.AppendLine($"      Generated: {DateTime.Now}");
                sb.AppendLine("==========================================");
                sb.AppendLine($"Source Local IP:  {localIp}");
                sb.AppendLine($"Source Public IP: {publicIp}");
                sb.AppendLine("==========================================\n");

                sb.AppendLine("--- CURRENT TARGETS STATUS ---");
                foreach (var row in Rows)
                {
                    // Writes one line per row, for example "[DOWN] Router (router) - Latency: 0ms
                    // - Sent: 12 / Failed: 3".
                    sb.AppendLine($"[{row.Status}] {row.Name} ({row.Target}) - Latency: {row.Latency}ms - Sent: {row.SentCount} / Failed: {row.FailedCount}");
                }

                sb.AppendLine("\n--- EVENT LOG ---");
                sb.AppendLine(TxtLog.Text);

                await Windows.Storage.FileIO.WriteTextAsync(file, sb.ToString());
                AppendLog("Report succesfully exported to: " + file.Path);
            }
            catch (Exception ex)
            {
                // A failure in picking, IP lookup or writing ends here as a dialog, and the event
                // log gets no entry.
                await ShowDialogAsync("Export Error", "Unable to export the event log: " + ex.Message);
            }
        }
        #endregion

        // ------------------------------------------------------------
        // ALARM UI
        // ------------------------------------------------------------
        #region Alarm
        private void UpdateAlarmUI()
        {
            // Mute takes precedence over active. A muted alarm that is still active shows an
            // orange "⚠ Alarm muted", not red.
            var active = _alarm.IsActive;
            if (_alarmMuted)
            {
                TxtAlarmState.Text = active ? "⚠ Alarm muted" : "Alarm muted / no alarm";
                TxtAlarmState.Foreground = new SolidColorBrush(Colors.Orange);
            }
            else if (active)
            {
                TxtAlarmState.Text = "⚠ Alarm ACTIVE";
                TxtAlarmState.Foreground = new SolidColorBrush(Colors.Red);
            }
            else
            {
                TxtAlarmState.Text = "Alarm idle";
                TxtAlarmState.Foreground = new SolidColorBrush(Colors.Green);
            }
        }
        #endregion

        // ------------------------------------------------------------
        // ROW STATUS COLOURS (display strings come from the model)
        // ------------------------------------------------------------
        #region Colours
        private static SolidColorBrush StatusColor(string status) => status switch
        {
            "UP" => new SolidColorBrush(Colors.LightGreen),
            "DOWN" => new SolidColorBrush(Colors.Red),
            "HIGH LATENCY" => new SolidColorBrush(Colors.Orange),
            "CHECKING" => new SolidColorBrush(Colors.DarkOrange),
            _ => new SolidColorBrush(Colors.Gray)
        };

        /// <summary>
        /// Returns colour text for RowBackground. CHECKING and any unknown status get Transparent
        /// here, while StatusColor gives CHECKING its own dark orange.
        /// </summary>
        private static string StatusBackground(string status) => status switch
        {
            "UP" => "#FF1A3A1A",
            "DOWN" => "#FF3A1A1A",
            "HIGH LATENCY" => "#FF3A3010",
            _ => "Transparent"
        };
        #endregion

        // ------------------------------------------------------------
        // DIALOG HELPER
        // ------------------------------------------------------------
        #region Dialog [Remove - Show dialog]
        private async Task ShowDialogAsync(string title, string content)
        {
            // A ContentDialog in WinUI needs XamlRoot set to this page's root before it can be
            // shown.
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
        // PING MONITOR EVENT HANDLERS
        // ------------------------------------------------------------
        #region EVENTO [Start - Stop - Add - Remove - Alarm]
        // Start / Stop ---------------------------------------------
        #region Start - Stop
        private void BtnStart_Click(object sender, RoutedEventArgs e)
        {
            // Resets the service's per-target state before the timers start, so the previous run's
            // state does not carry over into the new anti-flapping counts.
            _svc.ResetStates();
            ResetCounters();
            // Neither timer fires immediately. The first ping round begins about 2 seconds after
            // Start.
            _pingTimer.Start();
            _alarmTimer.Start();
            BtnStart.IsEnabled = false;
            BtnStop.IsEnabled = true;
            TxtStatus.Text = "Service Running";
            AppendLog($"Ping Monitor Service Started. Anti-flapping: DOWN after {_svc.DownThreshold} fails, " +
                      $"UP after {_svc.UpThreshold} successes.");
        }

        private void BtnStop_Click(object sender, RoutedEventArgs e)
        {
            // Stopping the timer does not cancel a round that is already awaiting pings.
            // PingTimer_Tick checks IsEnabled after its await to catch that case.
            _pingTimer.Stop();
            _alarmTimer.Stop();
            BtnStart.IsEnabled = true;
            BtnStop.IsEnabled = false;
            TxtStatus.Text = "Service Stopped";

            // The alarm is cleared on stop whatever the mute state. The mute toggle itself is kept
            // for the next run.
            _alarm.Deactivate();
            UpdateAlarmUI();
            AppendLog("Ping Monitor Service Stopped.");
        }
        #endregion
        // Alarm ----------------------------------------------------
        #region Mute
        private void BtnMuteAlarm_Click(object sender, RoutedEventArgs e)
        {
            // Only flips the flag. The alarm stays active, and AlarmTimer_Tick simply stops
            // beeping while the flag is set.
            _alarmMuted = !_alarmMuted;
            BtnMuteAlarm.Content = _alarmMuted ? "🔕  Unmute Alarm" : "🔔  Mute Alarm";
            AppendLog(_alarmMuted ? "Alarm muted by user." : "Alarm unmuted by user.");
            UpdateAlarmUI();
        }
        #endregion
        // Add - Remove ---------------------------------------------
        #region Add target
        private async void BtnAddTarget_Click(object sender, RoutedEventArgs e)
        {
            var name = TxtName.Text.Trim();
            var ip = TxtIP.Text.Trim();
            var latencyText = TxtLatency.Text.Trim();

            if (string.IsNullOrWhiteSpace(name))
            {
                await ShowDialogAsync("Validation", "Please enter a name.");
                return;
            }
            if (!_svc.IsValidTarget(ip))
            {
                await ShowDialogAsync("Validation", "Please enter a valid IP address or FQDN.");
                return;
            }
            // Rejects non-numbers, zero and negatives. For example, "0" and "abc" fail, while
            // "150" passes.
            if (!int.TryParse(latencyText, out int latency) || latency <= 0)
            {
                await ShowDialogAsync("Validation", "Please enter a valid latency threshold (positive integer).");
                return;
            }
            // Duplicates are compared ignoring case, the same way results are matched to rows.
            // "Host" and "host" count as one target.
            if (_svc.Targets.Any(t => string.Equals(t.IP, ip, StringComparison.OrdinalIgnoreCase)))
            {
                await ShowDialogAsync("Duplicate", "That target already exists in the list.");
                return;
            }

            _svc.AddTarget(new PingTarget { Name = name, IP = ip, MaxLatency = latency });
            RebuildRows();
            AppendLog($"Target added: {name} ({ip}), threshold {latency} ms");

            TxtName.Text = string.Empty;
            TxtIP.Text = string.Empty;
            // Resets the latency box to its default of 120 ms for the next entry.
            TxtLatency.Text = "120";
        }

        #endregion
        // Remove ---------------------------------------------------
        #region Remove target
        private async void BtnRemoveTarget_Click(object sender, RoutedEventArgs e)
        {
            // This type pattern also fails when nothing is selected, because SelectedItem is then
            // null.
            if (TargetsListView.SelectedItem is not PingTargetRow selected)
            {
                await ShowDialogAsync("Selection Required", "Please select a target from the list to remove.");
                return;
            }

            var confirm = new ContentDialog
            {
                Title = "Confirm Remove",
                Content = $"Remove {selected.Name} ({selected.Target})?",
                PrimaryButtonText = "Yes",
                CloseButtonText = "No",
                XamlRoot = this.XamlRoot
            };

            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;

            // Removes by target text, which is unique because adding rejects duplicates.
            _svc.RemoveTarget(selected.Target);
            RebuildRows();
            AppendLog($"Target removed: {selected.Name} ({selected.Target})");
        }
        #endregion
        #endregion
        // ------------------------------------------------------------
        // MAIN PING LOOP
        // ------------------------------------------------------------
        #region Ping Main Loop
        private async void PingTimer_Tick(object sender, object e)
        {
            // A tick that comes while the previous round still waits on its pings is skipped, so
            // rounds never overlap.
            if (_pingRoundRunning) return;

            // The service is asked only when the box is ticked. It decides whether a clear is due
            // and, if so, runs the callback.
            if (ChkAutoClearLog.IsChecked == true)
                _svc.AutoClearLogIfDue(() =>
                {
                    TxtLog.Text = string.Empty;
                    AppendLog("Event log auto-cleared after 1 hour.");
                });

            // The handler returns to the dispatcher at this await; the flag keeps later ticks out
            // until the round has finished.
            _pingRoundRunning = true;
            List<PingResult> results;
            try { results = await _svc.PingAllAsync(); }
            finally { _pingRoundRunning = false; }

            // A round that Stop overtook is dropped, and the alarm it raised is cleared again.
            if (!_pingTimer.IsEnabled)
            {
                _alarm.Deactivate();
                return;
            }

            bool shouldBeep = false;
            bool anyDown = false;

            foreach (var result in results)
            {
                // A result whose row was removed during the round still logs, shows a toast and
                // can request a beep. It changes no counters and never reaches the alarm.
                var row = Rows.FirstOrDefault(x =>
                    string.Equals(x.Target, result.Target, StringComparison.OrdinalIgnoreCase));
                if (row != null)
                {
                    // Every matched result counts as sent, and only DOWN adds a failure. For
                    // example, 10 rounds with 3 DOWN show Sent 10 / Failed 3.
                    row.SentCount++;
                    if (result.Status == "DOWN")
                    {
                        row.FailedCount++;
                        anyDown = true;
                        // Marks this target down in the shared alarm. Any other status, including
                        // HIGH LATENCY, clears the mark in the else branch.
                        _alarm.SetDown(result.Target);
                    }
                    else
                    {
                        _alarm.ClearDown(result.Target);
                    }

                    row.ResolvedIP = result.ResolvedIP;
                    row.Status = result.Status;
                    row.Latency = result.Latency;
                    row.StatusColor = StatusColor(result.Status);
                    row.RowBackground = StatusBackground(result.Status);
                }

                if (!string.IsNullOrWhiteSpace(result.LogMessage))
                    AppendLog(result.LogMessage);

                // The positional pattern fails on null, so a notification shows only when the
                // service supplied a title and body.
                if (result.Toast is (var title, var body))
                    _notify.Show(title, body);

                if (result.PlayBeep) shouldBeep = true;
            }

            // Beeps at most once per round however many targets requested it, and not at all while
            // muted.
            if (shouldBeep && !_alarmMuted)
                _alarm.BeepHighLatency();

            // Deactivates only when no matched result was DOWN in this round. A round with no
            // matched results also counts as all up.
            if (!anyDown && _alarm.IsActive)
            {
                _alarm.Deactivate();
                AppendLog("All targets are UP. Persistent alarm deactivated automatically.");
            }

            // Called every round so the label reflects any alarm changes made above.
            UpdateAlarmUI();
        }

        private void AlarmTimer_Tick(object sender, object e)
        {
            // Gives the persistent alarm's repeating beep, at most once per one-second tick.
            if (_alarm.IsActive && !_alarmMuted)
                _alarm.Beep();
        }
        #endregion
    }
}
