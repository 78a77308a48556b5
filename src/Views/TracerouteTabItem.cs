/*
 * Holds one traceroute target's bindable state: the target, a status line and a newest-first
 * history of at most ten results. Start, run on a thread with a dispatcher queue, creates a
 * ten-minute DispatcherTimer whose ticks each run a trace, and also starts one trace at once on a
 * background task. RunTrace awaits the service, stamps the output's first "Executed:" line with
 * local time, then posts the result to the dispatcher captured at construction, where History and
 * Status change. Stop discards the timer, so a later Start builds a fresh one.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Threading.Tasks;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using RalleZa.Models;
using RalleZa.Services;

namespace RalleZa.Views
{
    /// <summary>
    /// ViewModel for a single traceroute tab.
    /// Manages its own 10-min timer & circular history of 10 results.
    /// </summary>
    public class TracerouteTabItem : INotifyPropertyChanged
    {
        private string _target;
        private string _status = "Idle";

        private TracerouteService _service = new();
        /// <summary>
        /// Captured once when the item is built; UpdateStatus sets Status directly when this is
        /// null.
        /// </summary>
        private DispatcherQueue? _dispatcher = DispatcherQueue.GetForCurrentThread();
        private DispatcherTimer? _timer;

        // Expose the history for the List binding
        public ObservableCollection<TracerouteResult> History { get; set; }
            = new ObservableCollection<TracerouteResult>();

        public string Target
        {
            get => _target;
            set { _target = value; OnPropChanged(nameof(Target)); }
        }

        public string Status
        {
            get => _status;
            set { _status = value; OnPropChanged(nameof(Status)); }
        }

        // Start the trace loop
        public void Start()
        {
            var dispatcher = DispatcherQueue.GetForCurrentThread();
            if (dispatcher == null) return;

            dispatcher.TryEnqueue(() =>
            {
                // Repeated Start calls do nothing while a timer exists; Stop clears it so Start
                // can schedule again.
                if (_timer != null) return;

                _timer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMinutes(10)
                };
                // Ticks do not wait for an earlier trace to finish, so traces can overlap if one
                // runs past ten minutes.
                _timer.Tick += async (s, e) => await RunTrace();
                Status = "Scheduled (10m)";
                _timer.Start();

                // kick off immediately
                Task.Run(async () => await RunTrace());
            });
        }

        public void Stop()
        {
            _timer?.Stop();
            _timer = null;
            Status = "Stopped";
        }

        private async Task RunTrace()
        {
            UpdateStatus("Tracing...");
            var raw = await _service.ExecuteTracerouteAsync(Target);
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Only the first line starting with "Executed:" is replaced, so the stored text shows
            // when this tab ran it, in yyyy-MM-dd HH:mm:ss form.
            if (raw.Contains("Executed:"))
            {
                // Splitting and joining on '\n' leaves any '\r' in place, so every other line is
                // unchanged.
                var lines = raw.Split('\n');
                for (int i = 0; i < lines.Length; i++)
                {
                    if (lines[i].StartsWith("Executed:"))
                    {
                        lines[i] = $"Executed: {timestamp}";
                        break;
                    }
                }
                raw = string.Join('\n', lines);
            }

            _dispatcher.TryEnqueue(() =>
            {
                var item = new TracerouteResult
                {
                    Timestamp = DateTime.Now,
                    RawText = raw
                };

                // With ten entries already present, inserting an eleventh at index 0 removes the
                // oldest at index 10, keeping the count at ten.
                History.Insert(0, item);
                if (History.Count > 10) History.RemoveAt(History.Count - 1);

                // A trace that finishes after Stop keeps its result but not a schedule.
                if (_timer != null) Status = "Scheduled (10m)";
                OnPropChanged(nameof(History));
                // "Item[]" is the indexer property name that bindings watch for content changes.
                OnPropChanged("Item[]");
            });
        }

        /// <summary>
        /// Lets status updates come from the background task Start launches by posting them to the
        /// captured dispatcher.
        /// </summary>
        private void UpdateStatus(string newStatus)
        {
            if (_dispatcher != null)
            {
                _dispatcher.TryEnqueue(() => { Status = newStatus; });
            }
            else
            {
                Status = newStatus;
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        private void OnPropChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
