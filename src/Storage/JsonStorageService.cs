/*
 * Persists the ping, TCP and traceroute target lists as indented JSON files in the PingMonitor
 * folder under the user profile, the folder the log file also uses. Loads fall back to built-in
 * defaults when a file is missing or cannot be read or parsed, and saves ignore failures, so file
 * and JSON errors never escape these methods.
 */
using RalleZa.Models;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RalleZa.Storage;

public class JsonStorageService
{
    private readonly string _dataDir;
    private readonly string _pingFile;
    private readonly string _tcpFile;
    /// <summary>
    /// Shared by every load and save; null properties are left out of the written files.
    /// </summary>
    private static readonly JsonSerializerOptions _json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    public JsonStorageService()
    {
        _dataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "PingMonitor");
        Directory.CreateDirectory(_dataDir);
        _pingFile = Path.Combine(_dataDir, "targets.json");
        _tcpFile = Path.Combine(_dataDir, "tcp-targets.json");
    }

    private static readonly List<PingTarget> DefaultPingTargets =
    [
        new() { Name = "Google DNS",    IP = "8.8.8.8",        MaxLatency = 120 },
        new() { Name = "Cloudflare DNS",IP = "1.1.1.1",        MaxLatency = 120 },
        new() { Name = "OOB Portal",    IP = "203.0.113.10",   MaxLatency = 200 },
    ];

    private static readonly List<TcpTarget> DefaultTcpTargets =
    [
        new() { Name = "HTTP  Google", Host = "google.com", Port = 80  },
        new() { Name = "HTTPS Google", Host = "google.com", Port = 443 },
    ];

    public List<PingTarget> LoadPingTargets()
    {
        if (File.Exists(_pingFile))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<List<PingTarget>>(File.ReadAllText(_pingFile), _json);
                // An empty stored list also yields the defaults, so removing every ping target and
                // restarting brings the defaults back.
                if (loaded is { Count: > 0 }) return loaded;
            }
            catch { /* fall through to defaults */ }
        }
        // A new list over the defaults, so Add and RemoveAll on the returned list leave the static
        // list unchanged.
        return new List<PingTarget>(DefaultPingTargets);
    }

    public void SavePingTargets(IEnumerable<PingTarget> targets)
    {
        try
        {
            var json = JsonSerializer.Serialize(targets, _json);
            File.WriteAllText(_pingFile, json);
        }
        catch { }
    }

    public List<TcpTarget> LoadTcpTargets()
    {
        if (File.Exists(_tcpFile))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<List<TcpTarget>>(File.ReadAllText(_tcpFile), _json);
                if (loaded is { Count: > 0 }) return loaded;
            }
            catch { /* fall through to defaults */ }
        }
        return new List<TcpTarget>(DefaultTcpTargets);
    }

    public void SaveTcpTargets(IEnumerable<TcpTarget> targets)
    {
        try
        {
            var json = JsonSerializer.Serialize(targets, _json);
            File.WriteAllText(_tcpFile, json);
        }
        catch { }
    }

    public List<string> LoadTracerouteTargets()
    {
        var path = Path.Combine(_dataDir, "traceroute-targets.json");
        if (File.Exists(path))
        {
            try
            {
                var loaded = JsonSerializer.Deserialize<List<string>>(File.ReadAllText(path), _json);
                // Unlike the ping and TCP loads, an empty stored list is returned as is, so an
                // emptied traceroute list stays empty.
                if (loaded != null) return loaded;
            }
            catch { /* fall through to defaults */ }
        }
        // Used when the file is missing, holds JSON null or fails to parse.
        return ["8.8.8.8"];
    }

    public void SaveTracerouteTargets(IEnumerable<string> targets)
    {
        try
        {
            var path = Path.Combine(_dataDir, "traceroute-targets.json");
            var json = JsonSerializer.Serialize(targets, _json);
            File.WriteAllText(path, json);
        }
        catch { }
    }
}
