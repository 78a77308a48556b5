using System.ComponentModel;

namespace RalleZa.ViewModels;

/// <summary>
/// One row of the TCP monitor's target list; Status raises PropertyChanged after each check.
/// </summary>
public class TcpTargetRow : INotifyPropertyChanged
{
    private string _status = "UNKNOWN";

    public string Name { get; set; } = string.Empty;
    public string Host { get; set; } = string.Empty;
    public int Port { get; set; }

    public string Status
    {
        get => _status;
        set { _status = value; PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Status))); }
    }

    public event PropertyChangedEventHandler PropertyChanged;
}
