using System.Runtime.CompilerServices;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GalriVo.Tests;

/// <summary>
/// The program reads its folders from the environment (LORBERO_BOARD_ROOT, the home folder), so
/// every test runs against a fresh temporary folder and never against the user's own data. The
/// variables are process-wide, hence no parallel tests.
/// </summary>
public class TestRoot : IDisposable
{
    private static readonly string Home = Directory.CreateTempSubdirectory("galrivo-home-").FullName;

    [ModuleInitializer]
    internal static void UseTemporaryHome()
    {
        Environment.SetEnvironmentVariable("HOME", Home);
        Environment.SetEnvironmentVariable("USERPROFILE", Home);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Home, "data"));
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Home, "config"));
        // On Linux GetFolderPath answers "" for a folder that does not exist, and a path built on
        // "" would land in the test's working folder.
        foreach (var folder in new[] { "data", "config", "Documents", "Desktop" })
            Directory.CreateDirectory(Path.Combine(Home, folder));
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Home, true); } catch (IOException) { }
        };
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("galrivo-").FullName;
    public string BoardRoot => Path.Combine(Root, "board");

    public TestRoot()
    {
        Environment.SetEnvironmentVariable("LORBERO_BOARD_ROOT", BoardRoot);
    }

    /// <summary>A loopback port that is free right now, for the servers the tests start.</summary>
    protected static int FreePort()
    {
        var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        probe.Start();
        var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    public virtual void Dispose()
    {
        Environment.SetEnvironmentVariable("LORBERO_BOARD_ROOT", null);
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}
