using System.Diagnostics;
using System.Reflection;
using System.Text;

namespace Ixvonor.Launcher.Tests;

/// <summary>
/// Starts the stand-in site (stubs/site, built with this project) on TestEnvironment.SitePort, where
/// Api calls go, for every test class in [Collection("site")]; stops it at the end.
/// </summary>
public sealed class SiteFixture : IAsyncLifetime
{
    /// <summary>Accounts from stubs/site/data/accounts.json.</summary>
    public static readonly (string Nick, string Password) Builder = ("Builder_1", "stone-42"), Wanderer = ("Wanderer_2", "river-17"), Miner = ("Miner_3", "deep-08");
    public string Url { get; } = $"http://127.0.0.1:{TestEnvironment.SitePort}";
    readonly StringBuilder log = new();
    Process? site;

    public async Task InitializeAsync()
    {
        var dll = typeof(SiteFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "SiteDll").Value!;
        var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var a in new[] { dll, "--urls", Url }) start.ArgumentList.Add(a);
        site = Process.Start(start)!;
        site.OutputDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        site.ErrorDataReceived += (_, e) => { lock (log) log.AppendLine(e.Data); };
        site.BeginOutputReadLine();
        site.BeginErrorReadLine();
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        for (var until = DateTime.UtcNow.AddSeconds(60); ; await Task.Delay(200))
        {
            if (site.HasExited) throw new InvalidOperationException("The stand-in site stopped:\n" + Log);
            try { if ((await http.GetAsync(Url + "/api/launcher/catalog")).IsSuccessStatusCode) return; }
            catch (Exception e) when (e is HttpRequestException or TaskCanceledException) { }
            if (DateTime.UtcNow > until) throw new TimeoutException("The stand-in site did not answer:\n" + Log);
        }
    }

    public Task DisposeAsync()
    {
        if (site is { HasExited: false }) { site.Kill(true); site.WaitForExit(); }
        site?.Dispose();
        return Task.CompletedTask;
    }

    /// <summary>What the site printed so far.</summary>
    public string Log { get { lock (log) return log.ToString(); } }

    /// <summary>Signs in through Api as the launcher does (Builder_1 by default); returns the token.</summary>
    public async Task<string> SignIn((string Nick, string Password)? account = null)
    {
        var (login, password) = account ?? Builder;
        return (await Api.Call("/api/launcher/login", new { login, password })).GetProperty("token").GetString()!;
    }

    /// <summary>The catalog as the launcher reads it: envelope, signature, every field checked.</summary>
    public async Task<Catalog> Catalog() => SignedCatalog.Read(await Api.CatalogEnvelope(default));
}

[CollectionDefinition("site")]
public sealed class SiteCollection : ICollectionFixture<SiteFixture>;
