/*
 * Holds one build's player choices (graphics profile, priority, optional mods, shader and saved
 * presets) as an immutable record stored as JSON per build. Load reads the file, moves old custom
 * profiles into presets and validates it, falling back to defaults on any failure, while Save
 * validates before its atomic write. Every editing method returns a changed copy via with and goes
 * through Snapshot, RememberCustom and ApplyPreset, so custom settings are captured before they
 * are overwritten. Selected and Effective resolve the choices against a build catalog that
 * ValidateCatalog checks, expanding required mods and rejecting conflicts.
 */
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace Ixvonor.Launcher;

// Выбор игрока: профиль, приоритет, моды и шейдеры.
// Файл хранится отдельно для каждой сборки.
public record GamePreferences
{
    /// <summary>
    /// Keys are the profile ids accepted by Validate and SelectProfile; values are the labels that
    /// Summary prints.
    /// </summary>
    public static readonly Dictionary<string, string> Profiles = new()
    {
        ["potato"] = "Картошка", ["weak"] = "Слабый ПК", ["medium"] = "Средний ПК", ["strong"] = "Мощный ПК", ["custom"] = "Пользовательский"
    };

    public static readonly Dictionary<string, string> Priorities = new()
    {
        ["smooth"] = "Плавность", ["balance"] = "Баланс", ["beauty"] = "Красота"
    };

    /// <summary>
    /// Profile is what the player picked; for a built-in choice SelectProfile sets it equal to
    /// BaseProfile, while custom keeps its own Graphics.
    /// </summary>
    public string Profile { get; init; } = "medium";
    // Базовый встроенный профиль, из которого выведены значения `custom`.
    public string BaseProfile { get; init; } = "medium";
    public string Priority { get; init; } = "balance";
    /// <summary>
    /// These values match Recommended("medium", "balance"), which fits the default Profile and
    /// Priority.
    /// </summary>
    public GraphicsOptions Graphics { get; init; } = new(10, 1, 1, true, 120, false, true, 100);
    public Dictionary<string, bool> Mods { get; init; } = [];
    public string Shader { get; init; } = "none";
    public bool Configured { get; init; }
    public bool WizardDone { get; init; }
    public bool Acceleration { get; init; }
    public Dictionary<string, GraphicsOptions> CustomProfiles { get; init; } = [];
    public TuningPreset? CustomSettings { get; init; }
    public Dictionary<string, TuningPreset> SavedPresets { get; init; } = [];  // до 3 пресетов
    public bool PresetsMigrated { get; init; }
    /// <summary>
    /// Empty until the first explicit choice; ExplicitChoice replaces it with a fresh GUID written
    /// as 32 hex digits without dashes.
    /// </summary>
    public string SettingsRevision { get; init; } = "";

    /// <summary>
    /// ExplicitChoice always issues a new revision. SaveChoice keeps previous.SettingsRevision only
    /// when all five compared settings match and the record has not just gone from unconfigured to
    /// configured, so changing only Mods keeps the old revision.
    /// </summary>
    public GamePreferences ExplicitChoice() => RememberCustom() with { SettingsRevision = Guid.NewGuid().ToString("N") };
    // Новая ревизия выдаётся только при изменении параметров или при первой настройке.
    public GamePreferences SaveChoice(GamePreferences previous) =>
        Graphics == previous.Graphics && Shader == previous.Shader && Acceleration == previous.Acceleration &&
        BaseProfile == previous.BaseProfile && Priority == previous.Priority &&
        (!Configured || previous.Configured) ? RememberCustom() with { SettingsRevision = previous.SettingsRevision } : ExplicitChoice();

    /// <summary>
    /// Each build gets its own file under preferences, and the build name becomes part of the
    /// relative path passed to Paths.Safe.
    /// </summary>
    static string FilePath(string build) => Paths.Safe(Paths.Home, $"preferences/{build}.json");

    public static GamePreferences Load(string build)
    {
        try
        {
            // Migration runs before Validate, so presets made from old custom profiles are checked
            // too; if the file holds null, the call on the result throws and ends up in the catch.
            var p = JsonSerializer.Deserialize<GamePreferences>(File.ReadAllText(FilePath(build)), Api.Json)!.MigratePresets();
            p.Validate();
            return p;
        }
        catch
        {
            // Any exception lands here, including a Validate failure, so invalid files yield
            // defaults rather than an error.
            return new(); // первый запуск или повреждённый файл
        }
    }

    public void Save(string build)
    {
        // Validating first means an invalid state throws before the write is reached, leaving the
        // existing file as it was.
        Validate();
        Paths.Atomic(FilePath(build), JsonSerializer.Serialize(this, Api.Json));
    }

    public void Validate()
    {
        // The shader pattern also accepts the reserved value none; the caps limit Mods to 100
        // entries and CustomProfiles to 30.
        if (!Profiles.ContainsKey(Profile) || !Profiles.ContainsKey(BaseProfile) || !Priorities.ContainsKey(Priority) ||
            !Regex.IsMatch(Shader, "^[a-z0-9-]{1,40}$") || Mods.Count > 100 || CustomProfiles.Count > 30)
            throw new InvalidDataException("Некорректный профиль игры.");
        CheckGraphics(Graphics);
        foreach (var p in CustomProfiles)
        {
            if (string.IsNullOrWhiteSpace(p.Key) || p.Key.Length > 40)
                throw new InvalidDataException("Название профиля: до 40 символов.");
            CheckGraphics(p.Value);
        }
        if (SavedPresets.Count > 3) throw new InvalidDataException("Можно сохранить до трёх пресетов.");
        if (CustomSettings is not null) CheckPreset(CustomSettings);
        foreach (var p in SavedPresets) { CheckName(p.Key); CheckPreset(p.Value); }
    }

    static void CheckName(string name)
    {
        // Rejecting surrounding spaces keeps keys in the trimmed form that SavePreset and
        // RenamePreset store.
        if (string.IsNullOrWhiteSpace(name) || name.Length > 40 || name != name.Trim())
            throw new InvalidDataException("Название пресета: от 1 до 40 символов.");
    }

    static void CheckPreset(TuningPreset p)
    {
        CheckGraphics(p.Graphics);
        // A preset must point at a built-in base and never at custom, which is why Snapshot maps a
        // custom base to medium.
        if (p.BaseProfile == "custom" || !Profiles.ContainsKey(p.BaseProfile) || !Priorities.ContainsKey(p.Priority) ||
            p.Mods.Count > 100 || !Regex.IsMatch(p.Shader, "^[a-z0-9-]{1,40}$")) throw new InvalidDataException("Некорректный пресет.");
    }

    // Текущие параметры как именованный объект.
    public TuningPreset Snapshot() => new(Graphics, BaseProfile == "custom" ? "medium" : BaseProfile, Priority,
        new Dictionary<string, bool>(Mods), Shader, Acceleration);

    /// <summary>
    /// Only a custom profile is snapshotted, so switching away from custom keeps its settings in
    /// CustomSettings for SelectProfile("custom") to restore.
    /// </summary>
    public GamePreferences RememberCustom() => Profile == "custom" ? this with { CustomSettings = Snapshot() } : this;
    public GamePreferences AsCustom() => this with { Profile = "custom", CustomSettings = Snapshot() };

    /// <summary>
    /// Mods is copied into both the preferences and CustomSettings, so neither shares a dictionary
    /// with the stored preset.
    /// </summary>
    GamePreferences ApplyPreset(TuningPreset p) => this with
    {
        Profile = "custom", Graphics = p.Graphics, BaseProfile = p.BaseProfile, Priority = p.Priority, Mods = new Dictionary<string, bool>(p.Mods),
        Shader = p.Shader, Acceleration = p.Acceleration, CustomSettings = p with { Mods = new(p.Mods) }
    };

    public GamePreferences SelectProfile(string profile)
    {
        if (!Profiles.ContainsKey(profile)) throw new InvalidDataException("Неизвестный профиль.");
        var remembered = RememberCustom();
        // Choosing custom restores the remembered snapshot, or the current state if none exists; a
        // built-in profile resets Graphics to its recommendation but keeps Priority, mods and
        // shader.
        return profile == "custom" ? remembered.ApplyPreset(remembered.CustomSettings ?? remembered.Snapshot())
            : remembered with { Profile = profile, BaseProfile = profile, Graphics = Recommended(profile, Priority) };
    }

    public GamePreferences WithPriority(string priority)
    {
        if (!Priorities.ContainsKey(priority)) throw new InvalidDataException("Неизвестный приоритет.");
        var updated = this with { Priority = priority };
        // Under custom, the current Graphics stay and the new priority is recorded in the
        // snapshot; for built-in profiles Graphics are recomputed from BaseProfile.
        return Profile == "custom" ? updated.AsCustom() : updated with { Graphics = Recommended(BaseProfile, priority) };
    }

    public GamePreferences SavePreset(string name)
    {
        name = name.Trim();
        CheckName(name);
        var presets = new Dictionary<string, TuningPreset>(SavedPresets);
        // Names match case-insensitively and an existing key keeps its spelling: saving Night when
        // night exists overwrites night without taking a new slot.
        var same = presets.Keys.FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
        // The three-slot limit applies only when the name is new.
        if (same is null && presets.Count >= 3) throw new InvalidDataException("Уже сохранены три пресета. Обнови один из них или удали лишний.");
        presets[same ?? name] = Snapshot();
        return RememberCustom() with { SavedPresets = presets };
    }

    public GamePreferences SelectPreset(string name)
    {
        if (!SavedPresets.TryGetValue(name, out var p)) throw new InvalidDataException("Пресет не найден.");
        return ApplyPreset(p);
    }

    public GamePreferences RenamePreset(string oldName, string name)
    {
        name = name.Trim();
        CheckName(name);
        var presets = new Dictionary<string, TuningPreset>(SavedPresets);
        // Excluding oldName lets a rename change only letter case, for example night to Night.
        if (presets.Keys.Any(k => k != oldName && string.Equals(k, name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Такое название уже есть.");
        if (!presets.Remove(oldName, out var p)) throw new InvalidDataException("Пресет не найден.");
        presets[name] = p;
        return this with { SavedPresets = presets };
    }

    public GamePreferences DeletePreset(string name) => this with
    {
        SavedPresets = SavedPresets.Where(p => p.Key != name).ToDictionary(p => p.Key, p => p.Value)
    };

    // Старые пользовательские профили один раз переносятся в пресеты (не больше трёх).
    public GamePreferences MigratePresets()
    {
        var p = this;
        if (!PresetsMigrated && SavedPresets.Count == 0 && CustomProfiles.Count > 0)
            p = p with { SavedPresets = CustomProfiles.Take(3).ToDictionary(e => e.Key, e => Snapshot() with { Graphics = e.Value }) };
        return (p with { PresetsMigrated = true }).RememberCustom();
    }

    static void CheckGraphics(GraphicsOptions g)
    {
        if (g.Distance is < 2 or > 32 || g.Particles is < 0 or > 2 || g.Clouds is < 0 or > 2 ||
            g.Fps is < 30 or > 260 || g.Scale is < 50 or > 100)
            throw new InvalidDataException("Недопустимые настройки графики.");
    }

    public static GraphicsOptions Recommended(string profile, string priority)
    {
        var g = profile switch
        {
            "potato" => new GraphicsOptions(5, 2, 0, false, 60, false, false, 100),
            "weak" => new GraphicsOptions(8, 1, 0, false, 90, false, false, 100),
            "strong" => new GraphicsOptions(18, 0, 2, true, 180, false, true, 100),
            _ => new GraphicsOptions(10, 1, 1, true, 120, false, true, 100)
        };
        // Priority adjusts the base values. Smooth lowers Distance by 2 but not below 4, and
        // beauty raises it by 2 up to 24, so a Distance of 18 becomes 20 under beauty. Potato
        // keeps Clouds at 0 and Fancy off even under beauty.
        return priority switch
        {
            "smooth" => g with { Distance = Math.Max(4, g.Distance - 2), Particles = 2, Clouds = 0, Shadows = false },
            "beauty" => g with { Distance = Math.Min(24, g.Distance + 2), Clouds = profile == "potato" ? 0 : 2, Fancy = profile != "potato" },
            _ => g
        };
    }

    public static void ValidateCatalog(BuildSpec b)
    {
        var choices = b.OptionalMods ?? [];
        var shaders = b.Shaders ?? [];
        if (choices.Length > 100 || shaders.Length > 30) throw new InvalidDataException();
        var ids = new HashSet<string>();
        // Seeding this set with the base files stops an optional mod or shader from reusing a base
        // file's path or another entry's path, compared case-insensitively.
        var paths = new HashSet<string>(b.Files.Select(f => f.Path), StringComparer.OrdinalIgnoreCase);
        foreach (var m in choices)
        {
            if (!Regex.IsMatch(m.Id, "^[a-z0-9-]{1,40}$") || !ids.Add(m.Id) || m.Name.Length > 80 || m.Description.Length > 400 ||
                !m.File.Path.StartsWith("mods/") || !m.File.Path.EndsWith(".jar") || !paths.Add(m.File.Path))
                throw new InvalidDataException("Некорректный каталог дополнительных модов.");
            Paths.Safe(Paths.Home, m.File.Path);
            Download.Validate(m.File.Url, m.File.Sha256, m.File.Size);
        }
        // This second pass runs after every mod id has been collected, so Requires and Conflicts
        // may name mods listed later.
        foreach (var m in choices)
            if (m.Requires.Any(x => !ids.Contains(x)) || m.Conflicts.Any(x => !ids.Contains(x)))
                throw new InvalidDataException("Неизвестная зависимость мода.");
        // Shader ids are checked in their own set, so a shader may share an id with a mod.
        ids.Clear();
        foreach (var s in shaders)
        {
            if (!Regex.IsMatch(s.Id, "^[a-z0-9-]{1,40}$") || !ids.Add(s.Id) || !s.File.Path.StartsWith("shaderpacks/") ||
                !s.File.Path.EndsWith(".zip") || !paths.Add(s.File.Path))
                throw new InvalidDataException("Некорректный каталог шейдеров.");
            Paths.Safe(Paths.Home, s.File.Path);
            Download.Validate(s.File.Url, s.File.Sha256, s.File.Size);
            foreach (var p in s.Previews ?? [])
            {
                if (!new[] { "village", "night", "cave", "water" }.Contains(p.Scene)) throw new InvalidDataException();
                foreach (var f in new[] { p.Before, p.After })
                {
                    if (!f.Path.StartsWith("previews/") || !f.Path.EndsWith(".png") || f.Size > 16L * 1024 * 1024) throw new InvalidDataException();
                    Paths.Safe(Paths.Home, f.Path);
                    Download.Validate(f.Url, f.Sha256, f.Size);
                }
            }
        }
    }

    public string[] Selected(BuildSpec b)
    {
        var choices = (b.OptionalMods ?? []).ToDictionary(m => m.Id);
        var selected = new HashSet<string>();
        foreach (var m in choices.Values)
            if (Mods.GetValueOrDefault(m.Id, m.DefaultEnabled)) selected.Add(m.Id);
        if (Shader != "none")
        {
            if (!(b.Shaders ?? []).Any(s => s.Id == Shader)) throw new InvalidDataException("Выбранный шейдер больше недоступен. Выбери другой.");
            // Ids added here, like ggtu below, must also exist among OptionalMods, or Expand
            // throws for an unavailable dependency.
            selected.Add("iris");
        }
        // Ускорение подключается только вместе с шейдером.
        if (Acceleration && Shader != "none") selected.Add("ggtu");
        // Раскрываем всю цепочку `Requires`, чтобы набор jar-файлов всегда был полным.
        void Expand(string id, HashSet<string> trail)
        {
            if (!choices.TryGetValue(id, out var m)) throw new InvalidDataException("Недоступна зависимость: " + id);
            if (!trail.Add(id)) throw new InvalidDataException("Циклическая зависимость модов.");
            // Each branch gets its own copy of trail, so a dependency reached by two paths is
            // allowed and only a path that returns to an id counts as a cycle: if A requires B and
            // C and both require D, the check passes.
            foreach (var dependency in m.Requires) { selected.Add(dependency); Expand(dependency, new HashSet<string>(trail)); }
        }
        // Expand works on a copy of the ids because it adds to selected while running.
        foreach (var id in selected.ToArray()) Expand(id, []);
        // choices[id] always finds its entry here, since Expand has already checked every selected
        // id against the catalog.
        foreach (var id in selected)
            if (choices[id].Conflicts.Any(selected.Contains)) throw new InvalidDataException("Несовместимые моды: " + choices[id].Name);
        // Sorting gives the same order for the same selection.
        return selected.Order().ToArray();
    }

    public BuildSpec Effective(BuildSpec b)
    {
        var ids = Selected(b).ToHashSet();
        // Selected mod files are added after the base files and OptionalMods is cleared, leaving a
        // build made only of fixed files.
        return b with
        {
            Files = b.Files.Concat((b.OptionalMods ?? []).Where(m => ids.Contains(m.Id)).Select(m => m.File)).ToArray(),
            OptionalMods = null
        };
    }

    public string Summary(BuildSpec b)
    {
        // Summary, through ModCount, calls Selected, so it throws the same errors when the chosen
        // shader or a dependency is unavailable.
        var shader = (b.Shaders ?? []).FirstOrDefault(s => s.Id == Shader)?.Name ?? "Без шейдеров";
        return $"{Profiles[Profile]} · {Priorities[Priority]} · {shader} · {ModCount(b)} модов";
    }

    // The base files under mods/ plus the selected optional mods.
    public int ModCount(BuildSpec b) => b.Files.Count(f => f.Path.StartsWith("mods/")) + Selected(b).Length;
}
