namespace RalleZa.Models
{
    /// <summary>
    /// Outcome of one TCP port check; Status is "OPEN" or "CLOSED".
    /// </summary>
    public class TcpResult
    {
        public string Name { get; set; } = string.Empty;
        public string Host { get; set; } = string.Empty;
        public int Port { get; set; }
        public string Status { get; set; } = "UNKNOWN";
        public string LogMessage { get; set; } = string.Empty;
        /// <summary>
        /// Null when this check raises no alert; otherwise a title and message pair.
        /// </summary>
        public (string title, string message)? Toast { get; set; }
    }
}
