// Stand-in for the site's build publishing: serves files/ plus two archives it makes at start (the Java
// runtime, which is the game stand-in, and the launcher release), and signs the catalog built from
// data/catalog.json with every url, sha256 and size taken from the served bytes.
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Ixvonor.Site;

public sealed class Publisher
{
    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
    /// <summary>Served bytes by path under /files/.</summary>
    public Dictionary<string, byte[]> Files { get; } = [];
    readonly Dictionary<string, string> hashes = [];
    readonly JsonObject template;
    readonly ECDsa key = ECDsa.Create();

    public Publisher(string root, string game)
    {
        var files = Path.Combine(root, "files");
        foreach (var file in Directory.EnumerateFiles(files, "*", SearchOption.AllDirectories))
            Add(Path.GetRelativePath(files, file).Replace('\\', '/'), File.ReadAllBytes(file));
        key.ImportFromPem(File.ReadAllText(Path.Combine(root, "data", "catalog-key.pem")));
        template = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data", "catalog.json")))!.AsObject();
        template.Remove("_about");

        // The launcher's own version (src/Ixvonor.csproj) unless the data names another, so no update runs by default.
        var launcher = template["launcher"]!.AsObject();
        var version = (string?)launcher["version"] ?? Regex.Match(File.ReadAllText(Path.Combine(root, "..", "..", "src", "Ixvonor.csproj")), "<Version>([^<]+)</Version>").Groups[1].Value;
        var exe = Encoding.UTF8.GetBytes($"Ixvonor {version}: stand-in for the launcher's release build.\n");
        launcher["version"] = version;
        launcher["exeSha256"] = Convert.ToHexStringLower(SHA256.HashData(exe));
        launcher["download"] = $"launcher/Ixvonor-{version}.zip";
        Add($"launcher/Ixvonor-{version}.zip", Zip(z => Entry(z, "Ixvonor.exe", exe, 0)));

        // The Java runtime is the game stand-in's build output, its apphost renamed bin/javaw.exe.
        var runtime = Zip(z =>
        {
            Entry(z, "bin/javaw.exe", Path.Combine(game, OperatingSystem.IsWindows() ? "Game.exe" : "Game"));
            foreach (var name in new[] { "Game.dll", "Game.runtimeconfig.json", "Game.deps.json" }) Entry(z, "bin/" + name, Path.Combine(game, name));
        });
        foreach (var build in template["builds"]!.AsArray())
        {
            var java = build!["java"]!.AsObject();
            var path = $"runtime/java-{(int)java["major"]!}.zip";
            java["download"] = path;
            if (!Files.ContainsKey(path)) Add(path, runtime);
        }
    }

    void Add(string path, byte[] bytes) { Files[path] = bytes; hashes[path] = Convert.ToHexStringLower(SHA256.HashData(bytes)); }

    static byte[] Zip(Action<ZipArchive> fill)
    {
        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create, true)) fill(zip);
        return stream.ToArray();
    }

    static void Entry(ZipArchive zip, string name, string file) =>
        // On Unix the file mode goes into the entry (mode << 16), so the launcher's Paths.Extract keeps javaw.exe executable.
        Entry(zip, name, File.ReadAllBytes(file), OperatingSystem.IsWindows() ? 0 : (int)File.GetUnixFileMode(file));

    static void Entry(ZipArchive zip, string name, byte[] bytes, int mode)
    {
        var entry = zip.CreateEntry(name);
        if (mode != 0) entry.ExternalAttributes = mode << 16;
        using var stream = entry.Open();
        stream.Write(bytes);
    }

    /// <summary>The envelope {catalog, signature} with absolute urls under baseUrl (http://127.0.0.1:PORT).</summary>
    public string Envelope(string baseUrl)
    {
        var catalog = template.DeepClone();
        Fill(catalog, baseUrl);
        var text = catalog.ToJsonString(Json);
        var signature = key.SignData(Encoding.UTF8.GetBytes(text), HashAlgorithmName.SHA256);
        return JsonSerializer.Serialize(new { catalog = text, signature = Convert.ToBase64String(signature) }, Json);
    }

    /// <summary>
    /// A path string under "file", "before", "after" or in "files" becomes {path, url, sha256, size};
    /// "download" is replaced by url, sha256 and size in its own object.
    /// </summary>
    void Fill(JsonNode? node, string baseUrl)
    {
        if (node is JsonArray array) foreach (var item in array) Fill(item, baseUrl);
        if (node is not JsonObject o) return;
        foreach (var (name, value) in o.ToArray())
        {
            if (name is "file" or "before" or "after" && value is JsonValue) o[name] = Spec((string)value!, baseUrl, true);
            else if (name == "files") o[name] = new JsonArray(value!.AsArray().Select(p => (JsonNode)Spec((string)p!, baseUrl, true)).ToArray());
            else if (name == "download")
            {
                o.Remove(name);
                foreach (var (k, v) in Spec((string)value!, baseUrl, false)) o[k] = v!.DeepClone();
            }
            else Fill(value, baseUrl);
        }
    }

    JsonObject Spec(string path, string baseUrl, bool withPath)
    {
        if (!Files.TryGetValue(path, out var bytes)) throw new FileNotFoundException("The catalog names a file the site does not serve: " + path);
        var spec = new JsonObject { ["url"] = $"{baseUrl}/files/{path}", ["sha256"] = hashes[path], ["size"] = bytes.Length };
        if (withPath) spec.Insert(0, "path", path);
        return spec;
    }
}
