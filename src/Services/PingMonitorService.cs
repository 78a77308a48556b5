/*
 * Keeps the persisted ping target list and checks every target concurrently, turning single ping
 * outcomes into a per-target state with debounced DOWN and UP transitions. Counters and last state
 * sit in a dictionary keyed case-insensitively by the target's IP field, which may hold a
 * hostname. Each check resolves DNS, pings once, logs, tells AlarmService whether the target is
 * down, and returns a PingResult whose toast and beep requests the caller acts on.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using RalleZa.Models;
using RalleZa.Storage;

namespace RalleZa.Services;

public class PingMonitorService
{
    private readonly JsonStorageService _storage;
    private readonly LogService _log;
    private readonly DnsResolverService _dns;
    private readonly AlarmService _alarm;
    /// <summary>
    /// Entries are created on demand by EnsureState; removing a target drops its entry, so
    /// re-adding it starts fresh counters.
    /// </summary>
    private readonly Dictionary<string, MonitorState> _state = new(StringComparer.OrdinalIgnoreCase);

    public List<PingTarget> Targets { get; private set; }

    public int DownThreshold { get; set; } = 3;
    public int UpThreshold { get; set; } = 2;

    /// <summary>
    /// Null until the first auto-clear check or a reset starts the hourly window.
    /// </summary>
    private DateTime? _lastAutoClear;

    public PingMonitorService(JsonStorageService storage, LogService log, DnsResolverService dns, AlarmService alarm)
    {
        _storage = storage;
        _log = log;
        _dns = dns;
        _alarm = alarm;
        Targets = _storage.LoadPingTargets();
    }

    public void AddTarget(PingTarget t)
    {
        Targets.Add(t);
        EnsureState(t.IP);
        _storage.SavePingTargets(Targets);
    }

    public void RemoveTarget(string ipOrFqdn)
    {
        Targets.RemoveAll(t => string.Equals(t.IP, ipOrFqdn, StringComparison.OrdinalIgnoreCase));
        _state.Remove(ipOrFqdn);
        _alarm.ClearDown(ipOrFqdn);
        _storage.SavePingTargets(Targets);
    }

    public void Save() => _storage.SavePingTargets(Targets);

    public void ResetStates()
    {
        _state.Clear();
        _alarm.Deactivate();
        // A reset also restarts the hourly log auto-clear window.
        _lastAutoClear = DateTime.Now;
        foreach (var t in Targets)
        {
            EnsureState(t.IP);
        }
    }

    private MonitorState EnsureState(string key)
    {
        if (!_state.TryGetValue(key, out var s))
        {
            s = new MonitorState();
            _state[key] = s;
        }
        return s;
    }

    /// <summary>
    /// Accepts an IPv4 literal, or a name of at most 253 characters whose dot-separated labels are
    /// 1 to 63 letters, digits or hyphens without a leading or trailing hyphen; IPv6 literals are
    /// rejected.
    /// </summary>
    public bool IsValidTarget(string target)
    {
        if (string.IsNullOrWhiteSpace(target)) return false;
        if (IPAddress.TryParse(target, out var ip) && ip.AddressFamily == AddressFamily.InterNetwork)
            return true;
        if (target.Length > 253) return false;
        const string hostnameRegex =
            @"^(?=.{1,253}$)(?!-)(?:[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?)" +
            @"(?:\.(?!-)(?:[A-Za-z0-9](?:[A-Za-z0-9\-]{0,61}[A-Za-z0-9])?))*$";
        return Regex.IsMatch(target, hostnameRegex);
    }

    public async Task<List<PingResult>> PingAllAsync()
    {
        // Targets are pinged concurrently; WhenAll keeps the results in Targets order.
        var tasks = Targets.Select(t => PingOneAsync(t)).ToList();
        var results = await Task.WhenAll(tasks);
        return results.ToList();
    }

    private async Task<PingResult> PingOneAsync(PingTarget target)
    {
        var state = EnsureState(target.IP);
        var result = new PingResult { Target = target.IP };

        var resolvedIp = await _dns.ResolveAsync(target.IP);
        result.ResolvedIP = resolvedIp;

        // A change is logged only when a real address was stored and differs; a stored "-" is
        // replaced silently.
        var previous = state.ResolvedIP;
        if (previous != "-" && previous != resolvedIp)
        {
            var changeMsg = $"DNS resolution changed for {target.IP}: {previous} -> {resolvedIp}";
            result.LogMessage += changeMsg + "\n";
            _log.Write(changeMsg);
        }
        if (previous == "-" || previous != resolvedIp)
        {
            state.ResolvedIP = resolvedIp;
        }

        try
        {
            // Pings the configured name, not resolvedIp; any non-success reply or exception goes
            // to the catch below.
            var latency = await GetPingLatencyAsync(target.IP);
            result.Latency = latency.ToString();
            state.SuccessCount++;
            state.FailCount = 0;
            _alarm.ClearDown(target.IP);

            var okMsg = $"PING {target.Name} ({target.IP}) replied in {latency} ms";
            _log.Write(okMsg);
            result.LogMessage += okMsg;

            // A slow reply still counts as reachable and leaves DOWN at once; the toast and beep
            // fire only on entering HIGH LATENCY, so with MaxLatency 120, replies of 150 then 160
            // ms give one toast.
            if (latency > target.MaxLatency)
            {
                result.Status = "HIGH LATENCY";
                if (state.State != "HIGH LATENCY")
                {
                    var high = $"{target.Name} ({target.IP}) high latency: {latency} ms";
                    _log.Write(high);
                    result.LogMessage += "\n" + high;
                    result.Toast = ("High Latency", $"{target.Name} ({target.IP}) responding with high latency: {latency} ms");
                    result.PlayBeep = true;
                }
                state.State = "HIGH LATENCY";
            }
            else
            {
                result.Status = "UP";
                // With UpThreshold 2, a DOWN target's first success logs recovery 1/2 and the
                // second returns it to UP; Status reads UP both times.
                if (state.State == "DOWN" && state.SuccessCount >= UpThreshold)
                {
                    var up = $"{target.Name} ({target.IP}) is UP again after {state.SuccessCount} consecutive successes. Latency: {latency} ms";
                    _log.Write(up);
                    result.LogMessage += "\n" + up;
                    state.State = "UP";
                }
                else if (state.State == "DOWN" && state.SuccessCount < UpThreshold)
                {
                    var recovering = $"{target.Name} ({target.IP}) recovery in progress: {state.SuccessCount}/{UpThreshold} successful pings";
                    _log.Write(recovering);
                    result.LogMessage += "\n" + recovering;
                }
                else if (state.State != "UP")
                {
                    var up = $"{target.Name} ({target.IP}) is UP. Latency: {latency} ms";
                    _log.Write(up);
                    result.LogMessage += "\n" + up;
                    state.State = "UP";
                }
                else
                {
                    state.State = "UP";
                }
            }
        }
        catch
        {
            // Uses the count before incrementing: with DownThreshold 3, failures one and two read
            // CHECKING and the third reads DOWN.
            result.Status = (state.FailCount + 1 >= DownThreshold) ? "DOWN" : "CHECKING";
            result.Latency = "-";

            var failMsg = $"PING {target.Name} ({target.IP}) failed";
            _log.Write(failMsg);
            result.LogMessage += failMsg;

            state.FailCount++;
            state.SuccessCount = 0;

            // The alarm is set on every failure at or past the threshold, but the log line and
            // toast appear only on entering DOWN.
            if (state.FailCount >= DownThreshold)
            {
                result.Status = "DOWN";
                _alarm.SetDown(target.IP);
                if (state.State != "DOWN")
                {
                    var downMsg = $"{target.Name} ({target.IP}) is DOWN after {state.FailCount} consecutive failed pings";
                    _log.Write(downMsg);
                    result.LogMessage += "\n" + downMsg;
                    result.Toast = ("Host Down", target.Name + " (" + target.IP + ") is not responding to ping.");
                }
                state.State = "DOWN";
            }
            else
            {
                // Below the threshold the stored state is kept, so single failures between
                // successes leave an UP target UP.
                var progressMsg = $"{target.Name} ({target.IP}) failed ping count: {state.FailCount}/{DownThreshold}";
                _log.Write(progressMsg);
                result.LogMessage += "\n" + progressMsg;
            }
        }

        return result;
    }

    private static async Task<int> GetPingLatencyAsync(string target)
    {
        using var ping = new Ping();
        var reply = await ping.SendPingAsync(target, timeout: 1000);
        if (reply.Status != IPStatus.Success)
            throw new Exception($"Ping failed: {reply.Status}");
        return (int)reply.RoundtripTime;
    }

    /// <summary>
    /// The first call only starts the window; afterwards clearAction runs once 60 minutes have
    /// passed since the last clear or reset.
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
}
