using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Ixvonor.Launcher.Tests;

/// <summary>
/// Runs before any test: the launcher's folder goes to a temporary folder and the site to the
/// stand-in on 127.0.0.1, before Paths and Api read them.
/// </summary>
static class TestEnvironment
{
    public static string Data { get; } = Directory.CreateTempSubdirectory("ixvonor-tests-").FullName;
    public static int SitePort { get; private set; }

    [ModuleInitializer]
    internal static void Initialize()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Data);
        SitePort = FreePort();
        Environment.SetEnvironmentVariable("IXVONOR_SITE", $"http://127.0.0.1:{SitePort}");
    }

    public static int FreePort()
    {
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    public static string Temp() => Directory.CreateTempSubdirectory("ixvonor-test-").FullName;
}
