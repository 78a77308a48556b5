/*
 * Carries one ping outcome as display strings, plus optional toast and beep signals.
 */
namespace RalleZa.Models
{
    public class PingResult
    {
        public string Target { get; set; } = string.Empty;
        public string ResolvedIP { get; set; } = "-";
        public string Status { get; set; } = "UNKNOWN";
        public string Latency { get; set; } = "-";
        public string LogMessage { get; set; } = string.Empty;
        /// <summary>
        /// Null when no toast is set; otherwise a title and message pair.
        /// </summary>
        public (string title, string message)? Toast { get; set; }
        public bool PlayBeep { get; set; } = false;
    }
}
