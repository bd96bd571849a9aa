/*
 * Checks GraphicsFiles: Apply writes a preference's graphics into the game folder's config files
 * and Capture reads them back. Pending tells whether a write is still due, and MarkGood keeps a
 * snapshot that Restore brings back. The shader "soft" maps its two levels to different settings,
 * so the written value shows which level was used.
 */
using System.IO;

namespace Ixvonor.Launcher.Tests;

public class GraphicsFilesTests
{
    static readonly FileSpec Pack = new("shaderpacks/soft.zip", "https://example.invalid/soft.zip", new string('a', 64), 1);

    static readonly BuildSpec Build = new("main", "Main", "", "1", "1.21", "0.16", "main", new RuntimeSpec(21, "https://example.invalid/java.zip", new string('b', 64), 1), [],
        Shaders: [new ShaderSpec("soft", "Soft", "", "low", Pack, new() { ["low"] = new() { ["quality"] = "1" }, ["high"] = new() { ["quality"] = "3" } })]);

    [Fact]
    public void ApplyThenCaptureGivesBackTheChoice()
    {
        var game = TestEnvironment.Temp();
        var chosen = new GamePreferences
        {
            Configured = true, SettingsRevision = "r1", BaseProfile = "strong", Priority = "beauty",
            Graphics = new GraphicsOptions(14, 2, 0, false, 90, true, false, 75), Shader = "soft", Acceleration = true
        };
        // Nothing for revision "r1" is on disk yet, so a write is due.
        Assert.True(GraphicsFiles.Pending(chosen, game));
        GraphicsFiles.Apply(Build, chosen, game);
        Assert.False(GraphicsFiles.Pending(chosen, game));
        Assert.Contains("shaderPack=soft.zip", File.ReadAllText(Path.Combine(game, "config/iris.properties")));
        // quality=3 comes from the "high" entry, so this preference selects that level.
        Assert.Contains("quality=3", File.ReadAllText(Path.Combine(game, "shaderpacks/soft.zip.txt")));

        // Captured onto defaults, so every value has to come from the files Apply wrote.
        var read = GraphicsFiles.Capture(Build, new GamePreferences { Configured = true, SettingsRevision = "r1" }, game);
        Assert.Equal(chosen.Graphics, read.Graphics);
        Assert.Equal("soft", read.Shader);
        Assert.True(read.Acceleration);
    }

    [Fact]
    public void PendingWithoutRevisionOnlyForAnUntouchedGame()
    {
        var game = TestEnvironment.Temp();
        Assert.False(GraphicsFiles.Pending(new GamePreferences(), game));
        var configured = new GamePreferences { Configured = true };
        // With no revision, a configured preference is pending only while options.txt is absent.
        // Once the game has its own file, it is left alone.
        Assert.True(GraphicsFiles.Pending(configured, game));
        File.WriteAllText(Path.Combine(game, "options.txt"), "renderDistance:12\n");
        Assert.False(GraphicsFiles.Pending(configured, game));
    }

    [Fact]
    public void RestoreBringsBackTheLastGoodFiles()
    {
        var game = TestEnvironment.Temp();
        var options = Path.Combine(game, "options.txt");
        var iris = Path.Combine(game, "config/iris.properties");
        File.WriteAllText(options, "renderDistance:8\n");
        GraphicsFiles.MarkGood(game, new GamePreferences { Configured = true, SettingsRevision = "good" });

        File.WriteAllText(options, "renderDistance:32\n");
        Directory.CreateDirectory(Path.GetDirectoryName(iris)!);
        File.WriteAllText(iris, "enableShaders=true\n");
        // Restore writes each snapshot file back and deletes a managed file that did not exist
        // when the snapshot was taken.
        GraphicsFiles.Restore(game);

        Assert.Equal("renderDistance:8\n", File.ReadAllText(options));
        Assert.False(File.Exists(iris));
    }

    [Fact]
    public void RestoreRefusesAForeignSnapshotKey()
    {
        var game = TestEnvironment.Temp();
        GraphicsFiles.MarkGood(game, new GamePreferences());
        File.WriteAllText(Path.Combine(game, ".ixvonor/last-good-files.json"), """{"mods/evil.jar": "x"}""");
        // The snapshot maps relative paths to contents. A key outside the files Restore manages
        // makes it throw, and that file is not created.
        Assert.Throws<InvalidDataException>(() => GraphicsFiles.Restore(game));
        Assert.False(File.Exists(Path.Combine(game, "mods/evil.jar")));
    }
}
