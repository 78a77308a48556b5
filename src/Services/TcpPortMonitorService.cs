/*
 * Keeps a persisted list of host and port targets and checks each concurrently by trying a TCP
 * connection with a two-second limit. The last status of each target is held in memory under a
 * case-insensitive "host:port" key, so only transitions produce extra log lines or a toast. Each
 * check returns a TcpResult with OPEN or CLOSED, its log line and an optional toast for the caller
 * to show.
 */
using System.Net.Sockets;
using RalleZa.Models;
using RalleZa.Storage;

namespace RalleZa.Services;

public class TcpPortMonitorService
{
    private readonly JsonStorageService _storage;
    private readonly LogService _log;
    private readonly Dictionary<string, string> _lastState = new(StringComparer.OrdinalIgnoreCase);

    public List<TcpTarget> Targets { get; private set; }
    private DateTime? _lastAutoClear;

    /// <summary>
    /// Same hourly scheme as the ping monitor, but ResetStates here leaves the window running.
    /// </summary>
    public void AutoClearLogIfDue(Action clearAction)
    {
        if (_lastAutoClear is null)
        {
            _lastAutoClear = DateTime.Now;
            return;
        }
        if ((DateTime.Now - _lastAutoClear.Value).TotalMinutes >= 60)
        {
            clearAction();
            _lastAutoClear = DateTime.Now;
            _log.Write("Event log auto-cleared after 1 hour.");
        }
    }

    /// <summary>
    /// Including the port lets one host keep a separate state for each port.
    /// </summary>
    private static string Key(string host, int port) => $"{host}:{port}";

    public TcpPortMonitorService(JsonStorageService storage, LogService log)
    {
        _storage = storage;
        _log = log;
        Targets = _storage.LoadTcpTargets();
    }

    public void AddTarget(TcpTarget t)
    {
        Targets.Add(t);
        _storage.SaveTcpTargets(Targets);
    }

    public void RemoveTarget(string host, int port)
    {
        Targets.RemoveAll(t => string.Equals(t.Host, host, StringComparison.OrdinalIgnoreCase) && t.Port == port);
        _lastState.Remove(Key(host, port));
        _storage.SaveTcpTargets(Targets);
    }

    public void Save() => _storage.SaveTcpTargets(Targets);

    public void ResetStates()
    {
        _lastState.Clear();
    }

    public async Task<List<TcpResult>> CheckAllAsync()
    {
        var tasks = Targets.Select(t => CheckOneAsync(t)).ToList();
        var results = await Task.WhenAll(tasks);
        return results.ToList();
    }

    private async Task<TcpResult> CheckOneAsync(TcpTarget target)
    {
        var result = new TcpResult
        {
            Name = target.Name,
            Host = target.Host,
            Port = target.Port
        };

        var isOpen = await IsTcpOpenAsync(target.Host, target.Port);
        result.Status = isOpen ? "OPEN" : "CLOSED";

        var key = Key(target.Host, target.Port);
        // A target not seen yet reads UNKNOWN, so its first check always counts as a change.
        var last = _lastState.GetValueOrDefault(key, "UNKNOWN");

        var baseMsg = $"TCP {target.Name} ({target.Host}:{target.Port}) -> {result.Status}";
        _log.Write(baseMsg);
        result.LogMessage = baseMsg;

        // Any change to CLOSED, first checks included, raises a toast; a change to OPEN logs an
        // extra line only when the previous status was CLOSED.
        if (last != result.Status)
        {
            if (!isOpen)
            {
                result.Toast = ("Port Unreachable", $"{target.Name} – {target.Host}:{target.Port} is not reachable.");
                _log.Write($"{target.Name} ({target.Host}:{target.Port}) CLOSED – was OPEN");
            }
            else if (last == "CLOSED")
            {
                _log.Write($"{target.Name} ({target.Host}:{target.Port}) OPEN again");
            }
        }

        _lastState[key] = result.Status;
        return result;
    }

    private static async Task<bool> IsTcpOpenAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(2000);
            // If the delay finishes first, the connect is not awaited further; the client is still
            // disposed when the using scope ends.
            if (await Task.WhenAny(connectTask, timeoutTask) == timeoutTask)
                return false;
            // Rethrows a refused or failed connection, which the catch turns into false.
            await connectTask;
            return client.Connected;
        }
        catch
        {
            return false;
        }
    }
}
