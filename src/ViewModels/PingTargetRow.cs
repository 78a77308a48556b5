/*
 * Holds the display values of one ping target for a list row and tells bindings when they change.
 * Set compares old and new values with Equals and raises PropertyChanged only on a real change,
 * under the caller's property name through CallerMemberName. SentCount and FailedCount also raise
 * SentDownDisplay, because that string is computed from them and has no field of its own. Until
 * the first update, a row shows "-", "UNKNOWN", a gray status brush and a transparent background.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.UI;
using Microsoft.UI.Xaml.Media;

namespace RalleZa.ViewModels;

/// <summary>
/// One row of the ping monitor's target list. The values a ping round changes raise
/// PropertyChanged, so the page's OneWay bindings follow them.
/// </summary>
public class PingTargetRow : INotifyPropertyChanged
{
    private int _sentCount;
    private int _failedCount;
    private string _resolvedIP = "-";
    private string _status = "UNKNOWN";
    private string _latency = "-";
    private SolidColorBrush _statusColor = new(Colors.Gray);
    private string _rowBackground = "Transparent";

    /// <summary>
    /// These plain properties are set when the row is built and raise no PropertyChanged, so a
    /// bound view won't follow later changes to them.
    /// </summary>
    public string Name { get; set; } = string.Empty;
    public string Target { get; set; } = string.Empty;
    public int MaxLatency { get; set; }

    public int SentCount
    {
        get => _sentCount;
        // For example, with FailedCount at 1, setting SentCount from 4 to 5 raises SentCount and
        // then SentDownDisplay, which now reads "5 / 1". Setting 5 again raises nothing.
        set { if (Set(ref _sentCount, value)) OnPropertyChanged(nameof(SentDownDisplay)); }
    }

    public int FailedCount
    {
        get => _failedCount;
        set { if (Set(ref _failedCount, value)) OnPropertyChanged(nameof(SentDownDisplay)); }
    }

    public string ResolvedIP { get => _resolvedIP; set => Set(ref _resolvedIP, value); }
    public string Status { get => _status; set => Set(ref _status, value); }
    public string Latency { get => _latency; set => Set(ref _latency, value); }
    public SolidColorBrush StatusColor { get => _statusColor; set => Set(ref _statusColor, value); }
    public string RowBackground { get => _rowBackground; set => Set(ref _rowBackground, value); }

    /// <summary>
    /// Pings sent and failed, as "sent / failed".
    /// </summary>
    public string SentDownDisplay => $"{SentCount} / {FailedCount}";

    public event PropertyChangedEventHandler PropertyChanged;

    private void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Returns true only when the value actually changed, so the counter setters chain their extra
    /// notification only then.
    /// </summary>
    private bool Set<T>(ref T field, T value, [CallerMemberName] string name = "")
    {
        if (Equals(field, value)) return false;
        field = value;
        OnPropertyChanged(name);
        return true;
    }
}
