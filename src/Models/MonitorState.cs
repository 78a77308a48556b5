/*
 * Mutable holder of a monitor's status label, fail and success tallies, and resolved address.
 */
namespace RalleZa.Models
{
    public class MonitorState
    {
        public string State { get; set; } = "UNKNOWN";
        public int FailCount { get; set; } = 0;
        public int SuccessCount { get; set; } = 0;
        public string ResolvedIP { get; set; } = "-";
    }
}
