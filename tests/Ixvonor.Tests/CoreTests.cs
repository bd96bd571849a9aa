/*
 * These tests check the launcher's path guarding and zip extraction, its hash-checked downloads,
 * reading of the signed catalog, the updater's hand-over and activation, and settings storage.
 * DownloadTests.Site is a small HttpListener server. SignedCatalogTests.Sign and Catalog build
 * envelopes signed with the site stub's PEM key. UpdaterTests reuses all three to serve and sign
 * releases. UpdaterTests write active.json and releases under Paths.Home/launcher, so the order of
 * steps inside each of those tests matters. The hand-over and apply checks run only off Windows,
 * because their releases are shell scripts.
 */
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Ixvonor.Launcher.Tests;

public class PathsTests
{
    [Fact]
    public void SafeRefusesAnEscapeAndAcceptsNested()
    {
        var root = TestEnvironment.Temp();
        Assert.Throws<InvalidDataException>(() => Paths.Safe(root, "../x"));
        Assert.Throws<InvalidDataException>(() => Paths.Safe(root, Path.Combine(TestEnvironment.Temp(), "x")));
        Assert.Equal(Path.Combine(root, "a", "b", "c"), Paths.Safe(root, "a/b/c"));
    }

    /// <summary>
    /// Writes a zip of zero-filled entries with the given uncompressed sizes into a fresh temp
    /// folder and returns its path. The archive stays small while the declared sizes add up.
    /// </summary>
    static string Zip(params (string Name, int Size)[] entries)
    {
        var zip = Path.Combine(TestEnvironment.Temp(), "test.zip");
        using var archive = ZipFile.Open(zip, ZipArchiveMode.Create);
        foreach (var (name, size) in entries)
        {
            using var stream = archive.CreateEntry(name).Open();
            stream.Write(new byte[size]);
        }
        return zip;
    }

    /// <summary>
    /// Each 600-byte entry fits under the 1000-byte cap, but together they make 1200, so the test
    /// expects the cap to apply to the total rather than to each entry.
    /// </summary>
    [Fact]
    public void ExtractRefusesMoreThanTheCap() =>
        Assert.Throws<InvalidDataException>(() => Paths.Extract(Zip(("a", 600), ("b", 600)), TestEnvironment.Temp(), 1000));

    [Fact]
    public void ExtractRefusesAnEntryLeavingTheFolder()
    {
        var folder = Path.Combine(TestEnvironment.Temp(), "inside");
        Assert.Throws<InvalidDataException>(() => Paths.Extract(Zip(("../evil", 10)), folder, 1000));
        // Checking the disk after the throw shows the refusal must come before any bytes land
        // outside the folder.
        Assert.False(File.Exists(Path.Combine(folder, "../evil")));
    }
}

public class DownloadTests
{
    /// <summary>Answers every request with the same body, on 127.0.0.1.</summary>
    internal sealed class Site : IDisposable
    {
        readonly HttpListener listener = new();
        /// <summary>
        /// Incremented with Interlocked on the listener task and read with Volatile, because the
        /// tests read it from their own thread.
        /// </summary>
        int requests;
        public int Requests => Volatile.Read(ref requests);
        public string Url { get; } = $"http://127.0.0.1:{TestEnvironment.FreePort()}/";

        public Site(byte[] body)
        {
            listener.Prefixes.Add(Url);
            listener.Start();
            _ = Task.Run(async () =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContextAsync throws once Dispose closes the listener, which ends the
                    // serving loop.
                    try { context = await listener.GetContextAsync(); } catch { return; }
                    Interlocked.Increment(ref requests);
                    // The declared length is the whole body, so the response always carries all 26
                    // bytes, whatever size the client was told to expect.
                    context.Response.ContentLength64 = body.Length;
                    await context.Response.OutputStream.WriteAsync(body);
                    context.Response.Close();
                }
            });
        }

        public void Dispose() => listener.Close();
    }

    static readonly byte[] Body = Encoding.UTF8.GetBytes("the file the catalog lists");
    internal static string Sha(byte[] bytes) => Convert.ToHexStringLower(SHA256.HashData(bytes));

    /// <summary>
    /// The second call, with the same hash and size, must find the file already in place, so the
    /// site sees exactly one request. The nested a/ folder has to be created by the first call.
    /// </summary>
    [Fact]
    public async Task GoodFileIsDownloadedThenKept()
    {
        using var site = new Site(Body);
        var path = Path.Combine(TestEnvironment.Temp(), "a/file.jar");
        await Download.FileAsync(site.Url + "file.jar", path, Sha(Body), Body.Length, null, default);
        await Download.FileAsync(site.Url + "file.jar", path, Sha(Body), Body.Length, null, default);
        Assert.Equal(Body, File.ReadAllBytes(path));
        Assert.Equal(1, site.Requests);
    }

    [Fact]
    public async Task WrongHashLeavesNothing()
    {
        using var site = new Site(Body);
        var path = Path.Combine(TestEnvironment.Temp(), "file.jar");
        // Sha([1]) never matches the body, so the download must fail and leave no file of any name
        // in the folder.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download.FileAsync(site.Url, path, Sha([1]), Body.Length, null, default));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public async Task OverlongBodyIsRefused()
    {
        using var site = new Site(Body);
        var path = Path.Combine(TestEnvironment.Temp(), "file.jar");
        // The hash and the size of 10 describe only the first 10 of the 26 bytes the site sends,
        // so a body longer than declared must be refused even though its prefix hashes correctly.
        await Assert.ThrowsAsync<InvalidDataException>(() => Download.FileAsync(site.Url, path, Sha(Body[..10]), 10, null, default));
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(path)!));
    }

    [Fact]
    public void ValidateRefusesABadEntry()
    {
        // Each call has exactly one bad field: a relative url, an upper-case hash, and a size of
        // zero. Validate must reject each of them on its own.
        var sha = new string('a', 64);
        Assert.Throws<InvalidDataException>(() => Download.Validate("files/a.jar", sha, 1));
        Assert.Throws<InvalidDataException>(() => Download.Validate("https://example.invalid/a.jar", sha.ToUpperInvariant(), 1));
        Assert.Throws<InvalidDataException>(() => Download.Validate("https://example.invalid/a.jar", sha, 0));
    }
}

public class SignedCatalogTests
{
    static readonly Lazy<string> Pem = new(() =>
    {
        // Walks up from the test output folder until it finds the site stub's key, so tests sign
        // with the key the stub site loads. Lazy reads the file once.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var pem = Path.Combine(dir.FullName, "stubs/site/data/catalog-key.pem");
            if (File.Exists(pem)) return File.ReadAllText(pem);
        }
        throw new FileNotFoundException("stubs/site/data/catalog-key.pem");
    });

    internal static string Sign(string catalog)
    {
        using var key = ECDsa.Create();
        key.ImportFromPem(Pem.Value);
        // This matches the stub Publisher's envelope: the catalog text is signed as UTF-8 with
        // ECDSA over SHA-256. It is stored as a string beside a base64 signature.
        var signature = key.SignData(Encoding.UTF8.GetBytes(catalog), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new { catalog, signature = Convert.ToBase64String(signature) });
    }

    /// <summary>
    /// The hashes are a repeated lowercase letter, 64 characters long. ReadAcceptsASignedCatalog
    /// shows that a catalog built this way passes Read.
    /// </summary>
    static BuildSpec Build(string id) => new(id, "Main", "", "1", "1.21", "0.16", "main",
        new RuntimeSpec(21, "https://example.invalid/java.zip", new string('b', 64), 100),
        [new FileSpec("mods/a.jar", "https://example.invalid/a.jar", new string('c', 64), 10)]);

    /// <summary>
    /// An empty exeSha256 falls back to 64 'e's, and no ids gives one build named main. Because ids
    /// is params, tests pass it by name: ids: ["main", "main"] yields two builds with the same id.
    /// </summary>
    internal static string Catalog(string version = "1.0.0", string exeSha256 = "", int schema = 1, params string[] ids) =>
        JsonSerializer.Serialize(new Catalog(schema, "2025-01-01T00:00:00Z",
            new ReleaseSpec(version, "https://example.invalid/launcher.zip", new string('d', 64), 100, exeSha256.Length > 0 ? exeSha256 : new string('e', 64)),
            (ids.Length > 0 ? ids : ["main"]).Select(Build).ToArray()), Api.Json);

    [Fact]
    public void ReadAcceptsASignedCatalog() => Assert.Equal("main", SignedCatalog.Read(Sign(Catalog())).Builds.Single().Id);

    [Fact]
    public void ReadRefusesAChangedByte()
    {
        // One character of the signed text changes after signing, so verification must fail, and
        // the message must mention the signature.
        var envelope = Sign(Catalog()).Replace("2025-01-01", "2025-01-02");
        Assert.Contains("Подпись", Assert.Throws<InvalidDataException>(() => SignedCatalog.Read(envelope)).Message);
    }

    [Fact]
    public void ReadRefusesAnUnknownSchemaAndARepeatedBuild()
    {
        // Both catalogs carry valid signatures, so these refusals must come from checking the
        // content: schema 2, and a build id listed twice.
        Assert.Throws<InvalidDataException>(() => SignedCatalog.Read(Sign(Catalog(schema: 2))));
        Assert.Throws<InvalidDataException>(() => SignedCatalog.Read(Sign(Catalog(ids: ["main", "main"]))));
    }
}

public class UpdaterTests
{
    static readonly string Root = Path.Combine(Paths.Home, "launcher");
    /// <summary>Writes a signed active.json for version, naming signed's hash, and exe at its release path.</summary>
    static void Install(string version, byte[] exe, byte[] signed)
    {
        // The catalog's exeSha256 is the hash of signed, not of exe, so passing different bytes
        // makes the installed file disagree with its signed hash.
        var envelope = SignedCatalogTests.Sign(SignedCatalogTests.Catalog(version, DownloadTests.Sha(signed)));
        var release = Path.Combine(Root, "releases", version);
        Directory.CreateDirectory(release);
        var file = Path.Combine(release, "Ixvonor.exe");
        File.WriteAllBytes(file, exe);
        // 0b111_101_101 is mode 0755, which lets the script run on Unix.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(file, (UnixFileMode)0b111_101_101);
        Paths.Atomic(Path.Combine(Root, "active.json"), envelope);
    }

    // The release is a script that records its start, so a wrong hand-over shows.
    [Fact]
    public void DispatchHandsOverOnlyToANewerSignedRelease()
    {
        var marker = Path.Combine(TestEnvironment.Temp(), "started");
        var exe = Encoding.UTF8.GetBytes($"#!/bin/sh\necho \"$1\" > '{marker}'\n");
        Install(Updater.Version, exe, exe);
        // Dispatch must not hand over to the same version, to a newer version whose file fails its
        // signed hash, or when the arguments already contain --managed. The marker check confirms
        // that none of these started the script.
        Assert.False(Updater.Dispatch([]));
        Install("999.0.0", exe, Encoding.UTF8.GetBytes("another build"));
        Assert.False(Updater.Dispatch([]));
        Assert.False(Updater.Dispatch(["--managed"]));
        Assert.False(File.Exists(marker));
        // From here the release has to actually run as a shell script, which needs Unix.
        if (OperatingSystem.IsWindows()) return;
        Install("999.0.0", exe, exe);
        Assert.True(Updater.Dispatch([]));
        // Polls up to 100 × 50 ms, about 5 s, for the started script to write the marker. The
        // marker must then hold --managed as the release's first argument.
        for (var i = 0; i < 100 && !File.Exists(marker); i++) Thread.Sleep(50);
        Assert.Equal("--managed", File.ReadAllText(marker).Trim());
    }

    /// <summary>Applies a signed catalog naming version, whose release zip is served here and answers --ready with answer.</summary>
    static async Task<bool> Apply(string version, string answer)
    {
        // A real release keeps running after it marks itself ready; the script waits a moment likewise.
        var exe = Encoding.UTF8.GetBytes($"#!/bin/sh\nprintf %s '{answer}' > \"$3.tmp\" && mv \"$3.tmp\" \"$3\"\nsleep 1\n");
        var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, true))
        {
            var entry = archive.CreateEntry("Ixvonor.exe");
            // Unix mode bits go in the upper 16 bits of the external attributes, as the stub
            // Publisher's Entry does, so the extracted release stays executable.
            entry.ExternalAttributes = 0b111_101_101 << 16;
            using var stream = entry.Open();
            stream.Write(exe);
        }
        var release = zip.ToArray();
        using var site = new DownloadTests.Site(release);
        var catalog = JsonSerializer.Deserialize<Catalog>(SignedCatalogTests.Catalog(version, DownloadTests.Sha(exe)), Api.Json)!;
        // The signed launcher entry is pointed at the local site, with the real hash and size of
        // the zip. Only the exe hash comes from the Catalog helper.
        catalog = catalog with { Launcher = catalog.Launcher with { Url = site.Url + "launcher.zip", Sha256 = DownloadTests.Sha(release), Size = release.Length } };
        var envelope = SignedCatalogTests.Sign(JsonSerializer.Serialize(catalog, Api.Json));
        return await Updater.Apply(SignedCatalog.Read(envelope), envelope, new Progress<string>(), default);
    }

    static string Active() => SignedCatalog.Read(File.ReadAllText(Path.Combine(Root, "active.json"))).Launcher.Version;

    // The failing case comes last: it takes InstanceLock again, and a later Release on another thread would throw.
    [Fact]
    public async Task ApplyActivatesOnlyAReleaseAnsweringItsVersion()
    {
        // The release is a shell script, so this test runs only off Windows.
        if (OperatingSystem.IsWindows()) return;
        Assert.True(await Apply("500.0.0", "500.0.0"));
        Assert.Equal("500.0.0", Active());
        // The release answers 1.0.0 for a catalog naming 600.0.0. Apply must throw, and
        // active.json must still name 500.0.0.
        await Assert.ThrowsAsync<InvalidDataException>(() => Apply("600.0.0", "1.0.0"));
        Assert.Equal("500.0.0", Active());
    }

    [Fact]
    public void MarkReadyWritesOnlyInsideTheLauncherFolder()
    {
        Directory.CreateDirectory(Root);
        // A ready path outside the launcher folder must throw.
        Assert.Throws<InvalidDataException>(() => Updater.MarkReady(["--ready", Path.Combine(TestEnvironment.Temp(), "ready-x.txt")]));
        var ready = Path.Combine(Root, "ready-x.txt");
        // Inside the folder the file receives the running version, and --ready is found even when
        // --managed comes first.
        Updater.MarkReady(["--managed", "--ready", ready]);
        Assert.Equal(Updater.Version, File.ReadAllText(ready));
    }
}

public class StorageTests
{
    [Fact]
    public void SettingsReadBackAndAnUnreadableFileGivesTheDefaults()
    {
        // A folder, 6144, creative and true all differ from the defaults checked below, so the
        // read-back cannot pass by falling back to them.
        var saved = new Settings(TestEnvironment.Temp(), 6144, "creative", true);
        Storage.Save(saved);
        Assert.Equal(saved, Storage.Settings());
        File.WriteAllText(Path.Combine(Paths.Home, "settings.json"), "{not json");
        // Settings that are not valid JSON must give the defaults rather than throw: instances
        // under Paths.Home, 4096, main and false.
        Assert.Equal(new Settings(Path.Combine(Paths.Home, "instances"), 4096, "main", false), Storage.Settings());
    }
}
