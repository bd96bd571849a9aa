/*
 * Runs the installer against the site fixture. Prepare fills a build's folder, applies the saved
 * choice and graphics, writes an argument file, and holds a lease on the folder until the plan is
 * disposed. LaunchPrepared then starts the game. Choose has to run first, since Prepare reads the
 * preferences saved under the build id.
 */
namespace Ixvonor.Launcher.Tests;

/// <summary>Prepare and Play through Minecraft against the stand-in site's catalog and files.</summary>
[Collection("site")]
public class PlayTests(SiteFixture site)
{
    /// <summary>
    /// The progress sink ignores reports, and the second argument is left at default.
    /// </summary>
    static Minecraft Installer() => new(new Progress<string>(), default);

    static void Choose(BuildSpec build, GamePreferences prefs) => prefs.ExplicitChoice().Save(build.Id);

    [Fact]
    public async Task PrepareFillsTheGameFolderAndHoldsItsLease()
    {
        var build = (await site.Catalog()).Builds.Single(b => b.Id == "ixvonor");
        Choose(build, new GamePreferences { Configured = true, WizardDone = true, Mods = new() { ["worldmap"] = true } });
        // The arguments are root folder, memory in MB, build id and a flag. The game folder is the
        // root plus the build id.
        var settings = new Settings(TestEnvironment.Temp(), 3072, build.Id, false);
        var game = Path.Combine(settings.Folder, build.Id);
        Directory.CreateDirectory(Path.Combine(game, "mods"));
        // This jar is not in the current selection, so Prepare has to remove it.
        File.WriteAllText(Path.Combine(game, "mods/minimap.jar"), "left from an earlier choice");

        using (var plan = await Installer().Prepare(build, settings, "Builder_1"))
        {
            Assert.All(build.Files, f => Assert.True(File.Exists(Path.Combine(game, f.Path)), f.Path));
            Assert.True(File.Exists(Path.Combine(game, "mods/worldmap.jar")));
            // zoom is not chosen here, so it comes from the catalog build's defaults.
            Assert.True(File.Exists(Path.Combine(game, "mods/zoom.jar")));
            Assert.False(File.Exists(Path.Combine(game, "mods/minimap.jar")));
            Assert.Contains("renderDistance:10", File.ReadAllLines(Path.Combine(game, "options.txt")));
            Assert.True(File.Exists(Path.Combine(game, "servers.dat")));
            // The single argument is a one-character prefix followed by the argument file path,
            // and [1..] strips the prefix.
            var arguments = File.ReadAllText(Assert.Single(plan.Start.ArgumentList)[1..]);
            Assert.Contains("\"-Xmx3072M\"", arguments);
            Assert.Contains("\"net.fabricmc.loader.impl.launch.knot.KnotClient\"", arguments);
            // While the plan is held, a second Prepare of the same folder fails. After disposal,
            // it succeeds again.
            await Assert.ThrowsAsync<IOException>(() => Installer().Prepare(build, settings, "Builder_1"));
        }
        (await Installer().Prepare(build, settings, "Builder_1")).Dispose();
    }

    [Fact]
    public async Task PlayHidesTheTicketAndSafeLaunchRestoresTheGoodSettings()
    {
        var build = (await site.Catalog()).Builds.Single(b => b.Id == "classic");
        Choose(build, new GamePreferences { Configured = true, WizardDone = true }.SelectProfile("weak"));
        var settings = new Settings(TestEnvironment.Temp(), 2048, build.Id, false);
        var token = await site.SignIn();
        var installer = Installer();
        var plan = await installer.Prepare(build, settings, "Builder_1");
        var game = await installer.LaunchPrepared(plan, build.Server, token);
        Assert.Equal(0, await game.Completion);
        var log = File.ReadAllText(Path.Combine(plan.Game, ".ixvonor/launcher-game.log"));
        Assert.Contains("Builder_1", log);
        Assert.Contains("[PRIVATE-CREDENTIAL]", log);
        // The ticket and session passed through the environment must not reach the log. It shows
        // the marker instead.
        Assert.DoesNotContain(plan.Start.Environment["IXVONOR_LAUNCH_TICKET"]!, log);
        Assert.DoesNotContain(plan.Start.Environment["IXVONOR_LAUNCH_SESSION"]!, log);

        // What Play does after exit code 0, then safe launch's restore.
        var prefs = GraphicsFiles.Capture(build, GamePreferences.Load(build.Id), plan.Game);
        GraphicsFiles.MarkGood(plan.Game, prefs);
        var options = Path.Combine(plan.Game, "options.txt");
        var good = File.ReadAllText(options);
        // This changes one key, using ':' as options.txt does, so Restore has something to undo.
        GraphicsFiles.MergeLines(options, new() { ["renderDistance"] = "32" }, ':');
        GraphicsFiles.Restore(plan.Game);
        Assert.Equal(good, File.ReadAllText(options));
        Assert.Equal(prefs.Graphics, GraphicsFiles.Good(plan.Game)!.Graphics);
    }
}
