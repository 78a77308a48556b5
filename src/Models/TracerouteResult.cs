/*
 * Holds raw traceroute text and a timestamp, default unless assigned.
 */
using System;

namespace RalleZa.Models;

public class TracerouteResult
{
    public string RawText { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; }
}
