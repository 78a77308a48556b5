namespace RalleZa.Models
{
    /// <summary>
    /// One TCP port target as stored in tcp-targets.json.
    /// </summary>
    public class TcpTarget
    {
        public string Name { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
    }
}
