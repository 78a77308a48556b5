using RalleZa.Models;
using RalleZa.Services;
using RalleZa.Storage;
using Xunit;

// The tests point HOME at their own folder, which is process-wide, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace RalleZa.Tests;

public class PingMonitorTests
{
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
        Assert.True(int.TryParse(result.Latency, out _));
        Assert.Equal("127.0.0.1", result.ResolvedIP);
        Assert.Equal(Path.Combine(_home, "PingMonitor", "ping-monitor.log"), log.LogFilePath);
        Assert.Contains("PING Loopback (localhost) replied in", File.ReadAllText(log.LogFilePath));
    }
}
