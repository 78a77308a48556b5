/*
 * Tracks which targets are down in a case-insensitive set, so the alarm stays active while any
 * target remains in it, and plays console beeps whose failures are ignored.
 */
namespace RalleZa.Services;

public class AlarmService
{
    private readonly HashSet<string> _downTargets = new(StringComparer.OrdinalIgnoreCase);

    public bool IsActive => _downTargets.Count > 0;
    public int DownCount => _downTargets.Count;

    public void SetDown(string target)
    {
        _downTargets.Add(target);
    }

    public void ClearDown(string target)
    {
        _downTargets.Remove(target);
    }

    public void Deactivate()
    {
        _downTargets.Clear();
    }

    public void Beep()
    {
        try { Console.Beep(2000, 350); } catch { }
    }

    public void BeepHighLatency()
    {
        try { Console.Beep(1200, 300); } catch { }
    }
}
