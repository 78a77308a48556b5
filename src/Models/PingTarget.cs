namespace RalleZa.Models
{
    /// <summary>
    /// One ping target as stored in targets.json; IP holds an IPv4 address or an FQDN.
    /// </summary>
    public class PingTarget
    {
        public string Name { get; set; } = string.Empty;
        public string IP { get; set; } = string.Empty;
        public int MaxLatency { get; set; }
    }
}
