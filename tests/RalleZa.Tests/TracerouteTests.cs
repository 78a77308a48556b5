using RalleZa.Services;
using RalleZa.Storage;
using Xunit;

namespace RalleZa.Tests;

public class TracerouteTests
{
    public TracerouteTests() => TestHome.Create();

    [Fact]
    public async Task TraceToLoopbackStopsAtFirstHopAndBlankTargetIsRefused()
    {
        var svc = new TracerouteService();

        // TrimEnd removes the final newline, so Split leaves no trailing empty line.
        var lines = (await svc.ExecuteTracerouteAsync("127.0.0.1")).TrimEnd().Split(Environment.NewLine);

        Assert.Equal("Traceroute to 127.0.0.1", lines[0]);
        Assert.StartsWith("Executed: ", lines[1]);
        Assert.Equal("-----------------------------------------", lines[2]);
        var hop = Assert.Single(lines.Skip(3));
        // A hop line is the hop number, a time ending in "ms" and the address, separated by tabs.
        // Loopback answers at hop 1, so there is exactly one hop.
        Assert.Matches(@"^1\t.+ms\t127\.0\.0\.1$", hop);

        Assert.Equal("Invalid Target", await svc.ExecuteTracerouteAsync("  "));
    }

    [Fact]
    public void TracerouteTargetsRoundTripAndAnEmptyListStaysEmpty()
    {
        new JsonStorageService().SaveTracerouteTargets(["127.0.0.1", "localhost"]);
        Assert.Equal(["127.0.0.1", "localhost"], new JsonStorageService().LoadTracerouteTargets());

        new JsonStorageService().SaveTracerouteTargets([]);
        // An empty traceroute list reloads as empty, unlike ping targets, which fall back to
        // defaults when the file holds "[]".
        Assert.Empty(new JsonStorageService().LoadTracerouteTargets());
    }
}
