/*
 * Runs PingMonitorService, JsonStorageService and DnsResolverService against the real network
 * stack, with HOME set to a new temporary folder for each test. Targets use loopback or the
 * reserved .invalid domain, which never resolves, so results don't depend on outside hosts.
 * NewService clears whatever targets were loaded, adds the given ones and then resets states, the
 * order each round-based test relies on.
 */
using RalleZa.Models;
using RalleZa.Services;
using RalleZa.Storage;
using Xunit;

// The tests point HOME at their own folder, which is process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalleZa.Tests;

public class PingMonitorTests
{
    /// <summary>
    /// xUnit builds a new class instance for each test, so each test gets its own folder and HOME.
    /// </summary>
    private readonly string _home = TestHome.Create();

    [Fact]
    public async Task PingRoundMarksLoopbackTargetUpAndLogsIt()
    {
        var log = new LogService();
        var svc = new PingMonitorService(new JsonStorageService(), log, new DnsResolverService(), new AlarmService());
        svc.Targets.Clear();
        svc.Targets.Add(new PingTarget { Name = "Loopback", IP = "localhost", MaxLatency = 1000 });
        svc.ResetStates();

        var result = Assert.Single(await svc.PingAllAsync());

        Assert.Equal("UP", result.Status);
        // Latency is checked only as a number in text form, because the measured time varies.
        Assert.True(int.TryParse(result.Latency, out _));
        Assert.Equal("127.0.0.1", result.ResolvedIP);
        // The log file sits under HOME/PingMonitor, so it lands in this test's folder.
        Assert.Equal(Path.Combine(_home, "PingMonitor", "ping-monitor.log"), log.LogFilePath);
        Assert.Contains("PING Loopback (localhost) replied in", File.ReadAllText(log.LogFilePath));
    }

    private static PingMonitorService NewService(AlarmService alarm, params PingTarget[] targets)
    {
        var svc = new PingMonitorService(new JsonStorageService(), new LogService(), new DnsResolverService(), alarm);
        svc.Targets.Clear();
        svc.Targets.AddRange(targets);
        svc.ResetStates();
        return svc;
    }

    [Fact]
    public async Task FailingTargetGoesDownOnThirdRoundWithOneNoticeAndRemoveClearsIt()
    {
        var alarm = new AlarmService();
        var target = new PingTarget { Name = "Nowhere", IP = "nowhere.invalid", MaxLatency = 100 };
        var svc = NewService(alarm, target);

        var rounds = new List<PingResult>();
        // Four rounds trace the failure rule: the first two failures report CHECKING, the third
        // turns DOWN with one "Host Down" toast, and the fourth stays DOWN without another toast.
        for (int i = 0; i < 4; i++)
            rounds.Add(Assert.Single(await svc.PingAllAsync()));

        Assert.Equal(["CHECKING", "CHECKING", "DOWN", "DOWN"], rounds.Select(r => r.Status));
        Assert.Equal([null, null, "Host Down", null], rounds.Select(r => r.Toast?.title));
        Assert.True(alarm.IsActive);

        // The name is given in different case, which shows that removal matches ignoring case and
        // also clears the active alarm.
        svc.RemoveTarget("NOWHERE.invalid");
        Assert.False(alarm.IsActive);
        Assert.Empty(svc.Targets);

        // Its counters went with it: added again, the first failure is only CHECKING.
        svc.Targets.Add(target);
        Assert.Equal("CHECKING", Assert.Single(await svc.PingAllAsync()).Status);
    }

    [Fact]
    public async Task HighLatencyNoticeAndBeepComeOnlyOnEntry()
    {
        // A MaxLatency of -1 makes any reply, even 0 ms, count as too slow, so the first round is
        // already HIGH LATENCY.
        var svc = NewService(new AlarmService(), new PingTarget { Name = "Slow", IP = "127.0.0.1", MaxLatency = -1 });

        var first = Assert.Single(await svc.PingAllAsync());
        var second = Assert.Single(await svc.PingAllAsync());

        // The toast and the beep come only on entering the state. A second round in the same state
        // brings neither.
        Assert.Equal(("HIGH LATENCY", "High Latency", true), (first.Status, first.Toast?.title, first.PlayBeep));
        Assert.Equal(("HIGH LATENCY", null, false), (second.Status, second.Toast?.title, second.PlayBeep));
    }

    [Fact]
    public void IsValidTargetTakesAddressesAndHostnamesOnly()
    {
        var svc = NewService(new AlarmService());

        Assert.True(svc.IsValidTarget("192.168.1.20"));
        Assert.True(svc.IsValidTarget("host-1.example.com"));
        Assert.False(svc.IsValidTarget(""));
        // A name that starts with a hyphen is refused.
        Assert.False(svc.IsValidTarget("-host.example.com"));
        // Joins 26 valid nine-letter labels into a 259-character name (26 × 9 letters plus 25
        // dots), so it is refused for its length alone.
        Assert.False(svc.IsValidTarget(string.Join(".", Enumerable.Repeat("abcdefghi", 26))));
    }

    [Fact]
    public void StoredTargetsFallBackToDefaultsAndKeepAddsAndRemoves()
    {
        string[] defaults = ["8.8.8.8", "1.1.1.1", "203.0.113.10"];
        var file = Path.Combine(_home, "PingMonitor", "targets.json");
        // With no file in the new HOME, the defaults are returned. An empty array and malformed
        // JSON fall back to the same defaults.
        Assert.Equal(defaults, new JsonStorageService().LoadPingTargets().Select(t => t.IP));
        foreach (var content in new[] { "[]", "{ not json" })
        {
            File.WriteAllText(file, content);
            Assert.Equal(defaults, new JsonStorageService().LoadPingTargets().Select(t => t.IP));
        }

        // The adds and removes here are saved to storage, so a new service reads back only
        // "Added".
        var svc = NewService(new AlarmService(), new PingTarget { Name = "Kept", IP = "127.0.0.1", MaxLatency = 50 });
        svc.AddTarget(new PingTarget { Name = "Added", IP = "localhost", MaxLatency = 80 });
        svc.RemoveTarget("127.0.0.1");

        var reread = new PingMonitorService(new JsonStorageService(), new LogService(), new DnsResolverService(), new AlarmService());
        var kept = Assert.Single(reread.Targets);
        Assert.Equal(("Added", "localhost", 80), (kept.Name, kept.IP, kept.MaxLatency));
    }

    [Fact]
    public async Task DnsResolvesLoopbackAndGivesDashForUnknownNames()
    {
        var dns = new DnsResolverService();

        Assert.Equal("127.0.0.1", await dns.ResolveAsync("localhost"));
        // An unresolvable name gives "-", the same placeholder a ping row shows before resolution.
        Assert.Equal("-", await dns.ResolveAsync("nowhere.invalid"));
    }
}
