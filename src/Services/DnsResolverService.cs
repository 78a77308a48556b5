/*
 * Turns a target into one address string, preferring IPv4, and skips DNS for a literal IPv4
 * address.
 */
using System.Net;
using System.Net.Sockets;

namespace RalleZa.Services;

public class DnsResolverService
{
    public async Task<string> ResolveAsync(string target)
    {
        try
        {
            if (IPAddress.TryParse(target, out var directIp) &&
                directIp.AddressFamily == AddressFamily.InterNetwork)
            {
                return directIp.ToString();
            }

            var addresses = await Dns.GetHostAddressesAsync(target);
            var ipv4 = addresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
            if (ipv4 != null)
                return ipv4.ToString();

            // Falls back to the first address of any family; no addresses or any exception yields
            // "-", the marker the ping monitor treats as unresolved.
            return addresses.FirstOrDefault()?.ToString() ?? "-";
        }
        catch
        {
            return "-";
        }
    }
}
