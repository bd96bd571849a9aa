/*
 * Keeps the game's graphics files (options.txt, the Iris properties, the resolution scaler JSON
 * and per-pack profile text files) in step with a GamePreferences value. Pending decides whether
 * the preferences still need writing. Capture reads the files back into preferences only when
 * nothing is pending, and Apply merges the preferences into the files and then writes two marker
 * files so that Pending turns false. Snapshot saves file contents as JSON under .ixvonor. MarkGood
 * pairs a snapshot with the preferences, and Restore writes that pair back and rewrites the
 * markers from the saved preferences.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Ixvonor.Launcher;

public static class GraphicsFiles
{
    private static readonly string[] SnapshotFiles = ["options.txt", "config/iris.properties", "config/resolutionscaler.json"];
    private static string State(string game) => Paths.Safe(game, ".ixvonor/graphics-state.json");
    private static string ChoiceState(string game) => Paths.Safe(game, ".ixvonor/graphics-choice.txt");
    /// <summary>
    /// With a settings revision set, work stays pending until graphics-choice.txt holds exactly
    /// that revision. With an empty revision, it is pending only when neither the state file nor
    /// options.txt exists, so existing options are left alone. Unconfigured preferences are never
    /// pending.
    /// </summary>
    public static bool Pending(GamePreferences prefs, string game)
    {
        if (!prefs.Configured) return false;
        return prefs.SettingsRevision.Length > 0 ? !File.Exists(ChoiceState(game)) || File.ReadAllText(ChoiceState(game)) != prefs.SettingsRevision : !File.Exists(State(game)) && !File.Exists(Paths.Safe(game, "options.txt"));
    }

    /// <summary>
    /// Each line is split at its first separator; lines with no separator or an empty key are
    /// skipped, and later duplicates overwrite earlier ones. Values lose surrounding spaces and
    /// double quotes, so renderClouds:"fast" yields fast. A missing file gives an empty dictionary.
    /// </summary>
    private static Dictionary<string, string> ReadLines(string path, char separator)
    {
        var values = new Dictionary<string, string>();
        if (!File.Exists(path)) return values;
        foreach (var line in File.ReadLines(path))
        {
            var at = line.IndexOf(separator);
            if (at > 0) values[line[..at].Trim()] = line[(at + 1)..].Trim().Trim('"');
        }
        return values;
    }
    public static GamePreferences Capture(BuildSpec b, GamePreferences prefs, string game)
    {
        // While pending, the files do not yet reflect prefs, so reading them would overwrite the
        // user's unapplied choice.
        if (Pending(prefs, game)) return prefs;
        var lines = ReadLines(Paths.Safe(game, "options.txt"), ':');
        // Unparsable or out-of-range values keep the current preference; renderDistance:48 keeps
        // the old distance because the maximum is 32.
        int ReadInt(string key, int original, int min, int max) => lines.TryGetValue(key, out var value) && int.TryParse(value, out var number) && number >= min && number <= max ? number : original;
        bool ReadBool(string key, bool original) => lines.TryGetValue(key, out var value) && bool.TryParse(value, out var flag) ? flag : original;
        var graphics = prefs.Graphics;
        // Uses the same 0/1/2 cloud mapping that Apply writes; a missing or unknown value keeps
        // the current one.
        var clouds = lines.GetValueOrDefault("renderClouds") switch { "false" => 0, "fast" => 1, "true" => 2, _ => graphics.Clouds };
        graphics = graphics with
        {
            Distance = ReadInt("renderDistance", graphics.Distance, 2, 32),
            Particles = ReadInt("particles", graphics.Particles, 0, 2),
            Clouds = clouds,
            Fps = ReadInt("maxFps", graphics.Fps, 30, 260),
            Fancy = ReadBool("cutoutLeaves", graphics.Fancy),
            Vsync = ReadBool("enableVsync", graphics.Vsync),
            Shadows = ReadBool("entityShadows", graphics.Shadows)
        };
        var shader = prefs.Shader;
        var iris = ReadLines(Paths.Safe(game, "config/iris.properties"), '=');
        // A disabled Iris means no shader. When it is enabled, the shader changes only if a pack's
        // file name equals shaderPack; otherwise prefs.Shader stays.
        if (iris.GetValueOrDefault("enableShaders") == "false") shader = "none";
        else if (iris.GetValueOrDefault("enableShaders") == "true")
        {
            var pack = (b.Shaders ?? []).FirstOrDefault(s => Path.GetFileName(s.File.Path) == iris.GetValueOrDefault("shaderPack"));
            if (pack != null) shader = pack.Id;
        }
        var acceleration = prefs.Acceleration;
        var scalerPath = Paths.Safe(game, "config/resolutionscaler.json");
        if (File.Exists(scalerPath))
        {
            try
            {
                using var document = JsonDocument.Parse(File.ReadAllText(scalerPath));
                var root = document.RootElement;
                // Only real JSON booleans count; a string "true" is ignored.
                if (root.TryGetProperty("upscalingEnabled", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False) acceleration = on.GetBoolean();
                // A scale from 0.5 to 1 becomes a percentage, so 0.75 gives 75. Unparsable JSON
                // leaves acceleration and scale unchanged.
                if (root.TryGetProperty("customRenderScale", out var scale) && scale.TryGetDouble(out var value) && value >= .5 && value <= 1) graphics = graphics with { Scale = (int)Math.Round(value * 100) };
            }
            catch (JsonException) { }
        }
        // Returns the same instance when nothing differs, so callers can tell that nothing was
        // read.
        if (graphics == prefs.Graphics && shader == prefs.Shader && acceleration == prefs.Acceleration) return prefs;
        return (prefs with { Graphics = graphics, Shader = shader, Acceleration = acceleration, Configured = true }).AsCustom();
    }
    /// <summary>
    /// Keys are the untrimmed text before the first separator. Every matching line, duplicates
    /// included, is rewritten; all other lines stay as they are, and unmatched changes are appended
    /// at the end. A missing file therefore gets every key appended. The output uses \n line
    /// endings with a trailing newline.
    /// </summary>
    public static void MergeLines(string file, Dictionary<string, string> changes, char separator)
    {
        var lines = File.Exists(file) ? File.ReadAllLines(file).ToList() : [];
        var rest = new Dictionary<string, string>(changes);
        for (var i = 0; i < lines.Count; i++)
        {
            var at = lines[i].IndexOf(separator);
            if (at <= 0) continue;
            var key = lines[i][..at];
            if (changes.TryGetValue(key, out var value)) { lines[i] = $"{key}{separator}{value}"; rest.Remove(key); }
        }
        lines.AddRange(rest.Select(p => $"{p.Key}{separator}{p.Value}"));
        Paths.Atomic(file, string.Join('\n', lines) + "\n");
    }
    public static void Apply(BuildSpec b, GamePreferences prefs, string game)
    {
        // Validation runs before the snapshot and any write, so invalid preferences throw with the
        // files untouched.
        if (!Pending(prefs, game)) return;
        prefs.Validate();
        // Serialized now and stored as the state marker only after every file is written.
        var expected = JsonSerializer.Serialize(new { prefs.Graphics, prefs.Shader, prefs.BaseProfile, prefs.Priority, prefs.Acceleration }, Api.Json);
        Snapshot(game, "before-settings");
        var g = prefs.Graphics;
        var options = Paths.Safe(game, "options.txt");
        // Cloud mode and preset are written quoted and the rest bare; Capture strips the quotes
        // when reading back.
        var changes = new Dictionary<string, string>
        {
            ["renderDistance"] = g.Distance.ToString(), ["particles"] = g.Particles.ToString(),
            ["renderClouds"] = g.Clouds == 0 ? "\"false\"" : g.Clouds == 1 ? "\"fast\"" : "\"true\"",
            ["graphicsPreset"] = "\"custom\"", ["cutoutLeaves"] = g.Fancy ? "true" : "false",
            ["preferredGraphicsBackend"] = "\"opengl\"", ["maxFps"] = g.Fps.ToString(), ["enableVsync"] = g.Vsync ? "true" : "false", ["entityShadows"] = g.Shadows ? "true" : "false"
        };
        MergeLines(options, changes, ':');
        // A shader id that matches no pack disables Iris and clears shaderPack.
        var shader = (b.Shaders ?? []).FirstOrDefault(s => s.Id == prefs.Shader);
        MergeLines(Paths.Safe(game, "config/iris.properties"), new Dictionary<string, string>
        {
            ["enableShaders"] = shader == null ? "false" : "true",
            ["shaderPack"] = shader == null ? "" : Path.GetFileName(shader.File.Path)
        }, '=');
        if (shader != null)
        {
            // smooth gives low, and beauty with a strong profile gives high. Otherwise potato or
            // weak gives low and anything else medium. For example, beauty with medium gives
            // medium. If the pack has no profile under that key, no profile file is written.
            var choice = prefs.Priority == "smooth" ? "low" : prefs.Priority == "beauty" && prefs.BaseProfile == "strong" ? "high" : prefs.BaseProfile is "potato" or "weak" ? "low" : "medium";
            if (shader.Profiles.TryGetValue(choice, out var profile)) MergeLines(Paths.Safe(game, shader.File.Path + ".txt"), profile, '=');
        }
        var path = Paths.Safe(game, "config/resolutionscaler.json");
        // An existing scaler file keeps its other keys and only these are overwritten. Upscaling
        // is on only when acceleration is requested and a shader is chosen. A scale of 75 becomes
        // 0.75.
        var parsed = File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path))?.AsObject() : null;
        var node = parsed ?? new JsonObject();
        node["configVersion"] = 1; node["upscalingEnabled"] = prefs.Acceleration && shader != null; node["preset"] = "CUSTOM";
        node["customRenderScale"] = g.Scale / 100.0; node["upscaleMode"] = "TEMPORAL"; node["frameGenMode"] = "OFF";
        Paths.Atomic(path, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        Paths.Atomic(State(game), expected);
        // The choice marker is written last, so when a revision is set, a failure earlier leaves
        // Pending true and a later Apply retries.
        Paths.Atomic(ChoiceState(game), prefs.SettingsRevision);
    }
    public static void Snapshot(string game, string name)
    {
        // Missing files map to null so that Restore can delete them. Every *.zip.txt in
        // shaderpacks is added under the key shaderpacks/<name>.
        var files = SnapshotFiles.ToDictionary(p => p, p => { var f = Paths.Safe(game, p); return File.Exists(f) ? File.ReadAllText(f) : (string?)null; });
        var packRoot = Paths.Safe(game, "shaderpacks");
        if (Directory.Exists(packRoot))
            foreach (var metadata in Directory.GetFiles(packRoot, "*.zip.txt"))
                files["shaderpacks/" + Path.GetFileName(metadata)] = File.ReadAllText(metadata);
        Paths.Atomic(Paths.Safe(game, ".ixvonor/" + name + ".json"), JsonSerializer.Serialize(files, Api.Json));
    }
    /// <summary>
    /// Saves the files and the preferences as the last-good pair that Restore and Good read.
    /// </summary>
    public static void MarkGood(string game, GamePreferences prefs)
    {
        Snapshot(game, "last-good-files");
        Paths.Atomic(Paths.Safe(game, ".ixvonor/last-good-profile.json"), JsonSerializer.Serialize(prefs, Api.Json));
    }
    public static GamePreferences? Good(string game)
    {
        // Any failure, such as a missing file or bad JSON, yields null.
        try { return JsonSerializer.Deserialize<GamePreferences>(File.ReadAllText(Paths.Safe(game, ".ixvonor/last-good-profile.json")), Api.Json); }
        catch { return null; }
    }
    public static void Restore(string game)
    {
        var saved = JsonSerializer.Deserialize<Dictionary<string, string?>>(File.ReadAllText(Paths.Safe(game, ".ixvonor/last-good-files.json")), Api.Json)!;
        foreach (var entry in saved)
        {
            // Only keys that Snapshot could produce are accepted. Any other key throws, and
            // entries handled before it stay written.
            if (!SnapshotFiles.Contains(entry.Key) && !(entry.Key.StartsWith("shaderpacks/") && entry.Key.EndsWith(".zip.txt"))) throw new InvalidDataException();
            var target = Paths.Safe(game, entry.Key);
            // A null value means the file was absent when the snapshot was taken, so it is
            // removed.
            if (entry.Value != null) Paths.Atomic(target, entry.Value);
            else if (File.Exists(target)) File.Delete(target);
        }
        var prefs = Good(game)!;
        // Rewrites both markers from the last-good profile so that Pending treats the restored
        // files as already applied.
        Paths.Atomic(State(game), JsonSerializer.Serialize(new { prefs.Graphics, prefs.Shader, prefs.BaseProfile, prefs.Priority, prefs.Acceleration }, Api.Json));
        Paths.Atomic(ChoiceState(game), prefs.SettingsRevision);
    }
}
