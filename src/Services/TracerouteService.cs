/*
 * Builds a text traceroute report by sending ICMP echoes with TTL 1, 2 and so on up to 20,
 * recording which address answers at each hop and stopping at the first hop that reaches the host.
 * Each hop becomes one tab-separated line of hop number, time and address or failure text, below a
 * three-line header.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Diagnostics;

namespace RalleZa.Services;

public class TracerouteService
{
    private DateTime? _lastAutoClear;

    /// <summary>
    /// Same hourly scheme as the monitors, but no log line is written.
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
        }
    }

    public async Task<string> ExecuteTracerouteAsync(string host)
    {
        if (string.IsNullOrWhiteSpace(host)) return "Invalid Target";

        var sb = new StringBuilder();
        sb.AppendLine($"Traceroute to {host}");
        sb.AppendLine($"Executed: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine("-----------------------------------------");

        using var pingSender = new Ping();

        // Don't-fragment is set; the initial TTL of 1 is overwritten on every hop.
        var options = new PingOptions(1, true);
        int maxHops = 20;
        var sw = new Stopwatch();

        for (int i = 1; i <= maxHops; i++)
        {
            options.Ttl = i;
            try
            {
                sw.Restart();
                var reply = await pingSender.SendPingAsync(host, 3000, new byte[32], options);
                sw.Stop();

                // Timeouts count as 0 ms; otherwise the reply's own time is used, or the stopwatch
                // time when the reply reports 0.
                long rtt = reply.Status == IPStatus.TimedOut ? 0 : 
                           (reply.RoundtripTime > 0 ? reply.RoundtripTime : sw.ElapsedMilliseconds);
                // Shows "<1ms" when a reply that did not time out still ends up at 0 ms.
                string rttStr = reply.Status != IPStatus.TimedOut && rtt == 0 && sw.ElapsedTicks > 0 ? "<1ms" : rtt + "ms";

                if (reply.Status == IPStatus.Success)
                {
                    sb.AppendLine($"{i}\t{rttStr}\t{reply.Address}");
                    break;
                }
                else if (reply.Status == IPStatus.TtlExpired)
                {
                    sb.AppendLine($"{i}\t{rttStr}\t{reply.Address}");
                }
                else if (reply.Status == IPStatus.TimedOut)
                {
                    sb.AppendLine($"{i}\t*\t* * * (Timed Out)");
                }
                else
                {
                    sb.AppendLine($"{i}\t-\tDest. Unreachable");
                }
            }
            catch
            {
                // An exception marks only this hop; the loop goes on to the next TTL.
                sb.AppendLine($"{i}\t*\tRequest Error");
            }
        }
        return sb.ToString();
    }
}
