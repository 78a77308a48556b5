/*
 * Appends timestamped lines to a log file in a PingMonitor folder under the user profile, creating
 * the folder on construction; write and clear failures are silently ignored.
 */
namespace RalleZa.Services;

public class LogService
{
    private readonly string _logFile;

    public LogService()
    {
        var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PingMonitor");
        Directory.CreateDirectory(dir);
        _logFile = Path.Combine(dir, "ping-monitor.log");
    }

    public void Write(string message)
    {
        try
        {
            var line = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} - {message}";
            File.AppendAllText(_logFile, line + Environment.NewLine);
        }
        catch { }
    }

    public void Clear()
    {
        try { File.WriteAllText(_logFile, string.Empty); } catch { }
    }

    public string LogFilePath => _logFile;
}
