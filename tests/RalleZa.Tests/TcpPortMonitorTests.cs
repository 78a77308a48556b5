/*
 * Runs a real TcpListener on loopback through OPEN, then CLOSED once it stops. The test checks
 * that a toast appears only on the change to CLOSED and that a target added through AddTarget is
 * read back by a new service. The constructor points HOME at a new folder for each test.
 */
using System.Net;
using System.Net.Sockets;
using RalleZa.Models;
using RalleZa.Services;
using RalleZa.Storage;
using Xunit;

namespace RalleZa.Tests;

public class TcpPortMonitorTests
{
    public TcpPortMonitorTests() => TestHome.Create();

    [Fact]
    public async Task PortGoesFromOpenToClosedWithOneNoticeAndTargetsAreKept()
    {
        // Port 0 lets the system choose a free port, which is then read back from LocalEndpoint.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;

        var svc = new TcpPortMonitorService(new JsonStorageService(), new LogService());
        // Clearing first drops whatever the service loaded, so only this target is stored.
        svc.Targets.Clear();
        svc.AddTarget(new TcpTarget { Name = "Local", Host = "127.0.0.1", Port = port });
        svc.ResetStates();

        var open = Assert.Single(await svc.CheckAllAsync());
        Assert.Equal("OPEN", open.Status);
        // The first OPEN result brings no toast.
        Assert.Null(open.Toast);

        listener.Stop();
        var closed = Assert.Single(await svc.CheckAllAsync());
        Assert.Equal("CLOSED", closed.Status);
        Assert.Equal("Port Unreachable", closed.Toast?.title);

        // A third check that is still closed gives no repeat toast.
        var stillClosed = Assert.Single(await svc.CheckAllAsync());
        Assert.Equal("CLOSED", stillClosed.Status);
        Assert.Null(stillClosed.Toast);

        var reread = new TcpPortMonitorService(new JsonStorageService(), new LogService());
        var kept = Assert.Single(reread.Targets);
        Assert.Equal(("Local", "127.0.0.1", port), (kept.Name, kept.Host, kept.Port));
    }
}
