/*
 * Checks GamePreferences, whose methods return changed copies: how profile and priority switches
 * treat custom graphics, how saved presets are capped and named, and how Selected expands a
 * build's mod choices into the list to install. File, Mod and Build assemble the specs those
 * checks need.
 */
namespace Ixvonor.Launcher.Tests;

public class GamePreferencesTests
{
    static readonly GraphicsOptions Mine = new(24, 0, 2, true, 144, true, false, 80);

    static FileSpec File(string path) => new(path, "https://ixvonor.example/files/" + path, new string('a', 64), 1);

    /// <summary>
    /// Requires and conflicts default to empty arrays, so only the links a case names exist. The
    /// flag on makes the mod enabled by default.
    /// </summary>
    static ChoiceSpec Mod(string id, bool on = false, string[]? requires = null, string[]? conflicts = null) =>
        new(id, id, "", "Тест", on, false, File($"mods/{id}.jar"), requires ?? [], conflicts ?? []);

    static BuildSpec Build(params ChoiceSpec[] mods) =>
        new("test", "Тест", "", "1", "1.21", "0.16", "127.0.0.1", new RuntimeSpec(21, "https://ixvonor.example/j.zip", new string('b', 64), 1),
            [], mods, [new ShaderSpec("soft", "Мягкий свет", "", "лёгкий", File("shaderpacks/soft.zip"), [])]);

    [Fact]
    public void CustomValuesSurviveProfileAndPriorityChanges()
    {
        // A moved slider: the screen's way into custom.
        var custom = (new GamePreferences() with { Graphics = Mine }).AsCustom();
        // A named profile replaces the graphics with its recommendation for the current priority,
        // here the default "balance".
        var potato = custom.SelectProfile("potato");
        Assert.Equal(GamePreferences.Recommended("potato", "balance"), potato.Graphics);
        // Going back to custom gives the slider values again, so they are kept apart from preset
        // graphics.
        var back = potato.SelectProfile("custom");
        Assert.Equal(("custom", Mine), (back.Profile, back.Graphics));

        var smooth = custom.WithPriority("smooth");
        Assert.Equal(("custom", "smooth", Mine), (smooth.Profile, smooth.Priority, smooth.Graphics));
        Assert.Equal(Mine, smooth.SelectProfile("strong").SelectProfile("custom").Graphics);
        // On a named profile, here the default "medium", a priority change recomputes the graphics
        // instead of keeping them.
        Assert.Equal(GamePreferences.Recommended("medium", "smooth"), new GamePreferences().WithPriority("smooth").Graphics);
    }

    [Fact]
    public void PresetsAreLimitedToThreeWithDistinctNames()
    {
        var prefs = new GamePreferences().SavePreset("Один").SavePreset("Два").SavePreset("Три");
        Assert.Contains("три пресета", Assert.Throws<InvalidDataException>(() => prefs.SavePreset("Четыре")).Message);
        // Names compare case-insensitively: "один" overwrites "Один" rather than adding a fourth,
        // so no limit error.
        Assert.Equal(3, prefs.SavePreset("один").SavedPresets.Count);
        // The new name is trimmed and compared case-insensitively, so " два " clashes with "Два".
        Assert.Equal("Такое название уже есть.", Assert.Throws<InvalidDataException>(() => prefs.RenamePreset("Один", " два ")).Message);
        var renamed = prefs.RenamePreset("Один", "Первый");
        Assert.True(renamed.SavedPresets.ContainsKey("Первый") && !renamed.SavedPresets.ContainsKey("Один"));
    }

    [Fact]
    public void SelectedFollowsRequiresAndRefusesConflictsAndMissingMods()
    {
        // Chains: a is on and requires b, which requires c. d conflicts with c, and ggtu requires
        // iris.
        var build = Build(Mod("a", on: true, requires: ["b"]), Mod("b", requires: ["c"]), Mod("c"), Mod("d", conflicts: ["c"]),
            Mod("iris"), Mod("ggtu", requires: ["iris"]));
        var prefs = new GamePreferences();
        // The result is the closure over requires, sorted by id.
        Assert.Equal(["a", "b", "c"], prefs.Selected(build));
        // Shader plus acceleration adds ggtu, which pulls in iris. Acceleration alone, as the next
        // check shows, adds nothing.
        Assert.Equal(["a", "b", "c", "ggtu", "iris"], (prefs with { Shader = "soft", Acceleration = true }).Selected(build));
        Assert.Equal(["a", "b", "c"], (prefs with { Acceleration = true }).Selected(build));

        // d clashes with c, which only comes in through a's chain; the summary refuses as well.
        var clash = prefs with { Mods = new() { ["d"] = true } };
        Assert.StartsWith("Несовместимые моды", Assert.Throws<InvalidDataException>(() => clash.Selected(build)).Message);
        Assert.Throws<InvalidDataException>(() => clash.Summary(build));

        var missing = Build(Mod("a", on: true, requires: ["ghost"]));
        Assert.Equal("Недоступна зависимость: ghost", Assert.Throws<InvalidDataException>(() => prefs.Selected(missing)).Message);
        // A shader choice needs iris even without acceleration, so a build lacking that mod is
        // refused.
        Assert.Equal("Недоступна зависимость: iris", Assert.Throws<InvalidDataException>(() => (prefs with { Shader = "soft" }).Selected(Build())).Message);
    }
}
