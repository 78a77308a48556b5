namespace RalleZa.Tests;

/// <summary>
/// Points HOME (the user profile the services read) at a new temporary folder, so no test touches
/// the real ~/PingMonitor.
/// </summary>
public static class TestHome
{
    public static string Create()
    {
        var home = Path.Combine(Path.GetTempPath(), "rallezatests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(home);
        Environment.SetEnvironmentVariable("HOME", home);
        return home;
    }
}
