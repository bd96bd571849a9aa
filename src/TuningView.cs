/*
 * Builds a WPF editor for one build's game preferences, with a header, a tab area for graphics,
 * mods and shaders, and a footer holding save, cancel and status text. The prefs field holds an
 * immutable GamePreferences value. Every control event goes through Do, which swaps in the changed
 * value and then calls Sync to write every field back into the controls. Sync sets the syncing
 * flag while it works, so those programmatic changes do not loop back into Do. In wizard mode a
 * hardware recommendation panel takes the place of the tabs until the player accepts it or chooses
 * manual setup. The save callback receives the preferences and, only from the wizard, a memory
 * amount.
 */
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;

namespace Ixvonor.Launcher;

public sealed class TuningView : Grid {
    private readonly BuildSpec build;
    /// <summary>
    /// This value is replaced as a whole on each change; a refused change leaves the previous value
    /// in place.
    /// </summary>
    private GamePreferences prefs;
    /// <summary>
    /// Stays null until detection finishes, and the accept button stays disabled until then.
    /// </summary>
    private HardwareInfo? hardware;
    /// <summary>
    /// True while Sync writes to the controls; while it is set, Do returns at once.
    /// </summary>
    private bool syncing;
    /// <summary>
    /// Holds the shader id whose comparison is on screen; because it starts empty, the first Sync
    /// with any shader id builds the comparison panel.
    /// </summary>
    private string compared = "";
    private readonly TabControl tabs = new() { Background = Brushes.Transparent };
    private readonly ComboBox profile = Choice(GamePreferences.Profiles), priority = Choice(GamePreferences.Priorities);
    private readonly ComboBox presets = new();
    private readonly TextBox presetName = new() { MaxLength = 40 };
    private readonly Button savePreset, choosePreset, saveButton, accept;
    /// <summary>
    /// The sliders run as follows: view distance 2 to 32 in steps of 1, frame cap 30 to 260 in
    /// steps of 10, render scale 50 to 100 in steps of 5. Snapping keeps every value on those
    /// steps.
    /// </summary>
    private readonly Slider distance = Range(2, 32, 1), fps = Range(30, 260, 10), scale = Range(50, 100, 5);
    /// <summary>
    /// The item order is the stored value: SelectedIndex 0 to 2 goes straight into
    /// GraphicsOptions.Particles and Clouds.
    /// </summary>
    private readonly ComboBox particles = new() { ItemsSource = new[] { "Все", "Меньше", "Минимум" } };
    private readonly ComboBox clouds = new() { ItemsSource = new[] { "Выключены", "Быстрые", "Красивые" } };
    private readonly CheckBox fancy = new() { Content = "Красивая графика" }, vsync = new() { Content = "Вертикальная синхронизация" }, shadows = new() { Content = "Тени существ" };
    /// <summary>
    /// Holds one pair per visible optional mod, which is how Sync and SmokeTest reach each mod's
    /// check box.
    /// </summary>
    private readonly List<(ChoiceSpec Mod, CheckBox Box)> mods = [];
    /// <summary>
    /// Maps shader ids, including "none", to their radio buttons; Sync checks the one that matches
    /// prefs.Shader.
    /// </summary>
    private readonly Dictionary<string, RadioButton> shaders = [];
    private readonly CheckBox acceleration = new() { Content = "Ускорение шейдеров", Margin = new(0, 12, 0, 0) };
    private readonly ContentControl comparison = new();
    private readonly TextBlock summary = new() { FontSize = 14, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock feedback = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.DarkSeaGreen };
    private readonly TextBlock hardwareText = Text("Определяем процессор, видеокарту и память…", 14);
    private readonly Border wizardPanel = new();
    private readonly StackPanel status = new();
    private static Brush Color(string hex) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
    private static Button Btn(string text, RoutedEventHandler action) {
        Button b = new() { Content = text, Margin = new(0, 5, 8, 5), Padding = new(12, 4, 12, 4) };
        b.Click += action;
        return b;
    }
    private static TextBlock Text(string text, int size = 12) => new() { Text = text, FontSize = size, TextWrapping = TextWrapping.Wrap, Foreground = Color("#A8B5A6"), Margin = new(0, 6, 0, 8) };
    private static TextBlock Header(string text) => new() { Text = text, FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new(0, 14, 0, 4) };
    private static void Field(Panel p, string label, FrameworkElement el) { p.Children.Add(Text(label)); p.Children.Add(el); }
    private static StackPanel Row(params UIElement[] items) {
        StackPanel row = new() { Orientation = Orientation.Horizontal };
        foreach (UIElement item in items) row.Children.Add(item);
        return row;
    }
    /// <summary>
    /// Each item is a key and value pair from the dictionary: the list shows Value, and
    /// SelectedValue gives the Key.
    /// </summary>
    private static ComboBox Choice(Dictionary<string, string> items) => new() { ItemsSource = items.ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key" };
    private static Slider Range(int min, int max, int step) => new() { Minimum = min, Maximum = max, TickFrequency = step, SmallChange = step, LargeChange = step, IsSnapToTickEnabled = true };
    /// <summary>
    /// The label is filled once now and again on every value change; the cast to int drops any
    /// fraction.
    /// </summary>
    private static void Labeled(Panel p, string label, Slider s, Func<int, string> value) {
        TextBlock t = Text("");
        s.ValueChanged += (_, _) => t.Text = $"{label}: {value((int)s.Value)}";
        t.Text = $"{label}: {value((int)s.Value)}";
        p.Children.Add(t); p.Children.Add(s);
    }
    private static ScrollViewer Scroll(UIElement content) => new() { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Padding = new(12) };
    /// <summary>
    /// The left column has a fixed width in device-independent units, and the right column takes
    /// the rest.
    /// </summary>
    private static Grid Columns(double left, UIElement a, UIElement b) {
        Grid g = new();
        g.ColumnDefinitions.Add(new() { Width = new(left) });
        g.ColumnDefinitions.Add(new());
        SetColumn(b, 1);
        g.Children.Add(a); g.Children.Add(b);
        return g;
    }

    public TuningView(BuildSpec build, Action<GamePreferences, int?> save, Action cancel, bool wizard) {
        this.build = build;
        prefs = GamePreferences.Load(build.Id);
        // Row 0 fits the header, row 1 takes the remaining height, and row 2 fits the footer. The
        // tabs and the wizard panel share row 1, and only one of them is visible at a time.
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new());
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        StackPanel header = new() { Orientation = Orientation.Horizontal, Margin = new(0, 0, 0, 14) };
        header.Children.Add(new TextBlock { Text = "Моды и графика.", FontSize = 30, FontWeight = FontWeights.Bold, Margin = new(0, 0, 18, 0) });
        header.Children.Add(Text(build.Name, 14));
        Children.Add(header);

        StackPanel choice = new() { Margin = new(0, 0, 24, 0) };
        Field(choice, "Профиль", profile);
        Field(choice, "Приоритет", priority);
        choice.Children.Add(Header("Пресеты"));
        choice.Children.Add(Text("До трёх наборов: графика, моды и шейдер."));
        Field(choice, "Сохранённые", presets);
        Field(choice, "Название", presetName);
        // Saving and renaming go through Preset, which also selects the resulting name in the
        // list; applying and deleting call Do directly. With nothing selected, an empty name is
        // passed.
        savePreset = Btn("Сохранить пресет", (_, _) => Preset(() => prefs.SavePreset(presetName.Text)));
        choosePreset = Btn("Применить", (_, _) => Do(() => prefs.SelectPreset(presets.SelectedItem as string ?? "")));
        choice.Children.Add(Row(savePreset, choosePreset));
        choice.Children.Add(Row(Btn("Переименовать", (_, _) => Preset(() => prefs.RenamePreset(presets.SelectedItem as string ?? "", presetName.Text))),
            Btn("Удалить", (_, _) => Do(() => prefs.DeletePreset(presets.SelectedItem as string ?? "")))));
        StackPanel graphics = new();
        Labeled(graphics, "Дальность прорисовки", distance, v => $"{v} чанков");
        Field(graphics, "Частицы", particles);
        Field(graphics, "Облака", clouds);
        Labeled(graphics, "Ограничение кадров", fps, v => v == 260 ? "без ограничения" : $"{v} в секунду");
        Labeled(graphics, "Масштаб отрисовки", scale, v => $"{v} %");
        foreach (CheckBox c in new[] { fancy, vsync, shadows }) { c.Margin = new(0, 8, 0, 0); graphics.Children.Add(c); }
        tabs.Items.Add(new TabItem { Header = "Графика", Content = Scroll(Columns(300, choice, graphics)) });

        StackPanel modList = new();
        ChoiceSpec[] all = build.OptionalMods ?? [];
        // Hidden mods get no check box; the others are grouped by Category in the order each
        // category first appears.
        foreach (IGrouping<string, ChoiceSpec> group in all.Where(m => !m.Hidden).GroupBy(m => m.Category)) {
            modList.Children.Add(Header(group.Key));
            foreach (ChoiceSpec m in group) {
                StackPanel about = new();
                about.Children.Add(new TextBlock { Text = m.Name, FontWeight = FontWeights.SemiBold });
                about.Children.Add(Text(m.Description + Relations(m, all)));
                CheckBox box = new() { Content = about, Margin = new(0, 4, 0, 4) };
                // Builds a new Mods dictionary holding this mod's value rather than changing the
                // old one, so the earlier prefs value stays as it was. One handler serves both
                // Checked and Unchecked.
                RoutedEventHandler toggle = (_, _) => Do(() => prefs with { Mods = new Dictionary<string, bool>(prefs.Mods) { [m.Id] = box.IsChecked == true } });
                box.Checked += toggle; box.Unchecked += toggle;
                mods.Add((m, box));
                modList.Children.Add(box);
            }
        }
        if (mods.Count == 0) modList.Children.Add(Text("В этой сборке нет дополнительных модов."));
        tabs.Items.Add(new TabItem { Header = "Моды", Content = Scroll(modList) });

        StackPanel shaderList = new() { Margin = new(0, 0, 24, 0) };
        shaderList.Children.Add(Shader("none", "Без шейдеров", "Обычная картинка и больше кадров."));
        foreach (ShaderSpec s in build.Shaders ?? []) shaderList.Children.Add(Shader(s.Id, s.Name, $"{s.Description}\nНагрузка: {s.Tier}"));
        RoutedEventHandler accelerate = (_, _) => Do(() => prefs with { Acceleration = acceleration.IsChecked == true });
        acceleration.Checked += accelerate; acceleration.Unchecked += accelerate;
        shaderList.Children.Add(acceleration);
        shaderList.Children.Add(Text("Только вместе с шейдером: кадр считается в меньшем разрешении и увеличивается. Больше FPS, картинка чуть мягче."));
        tabs.Items.Add(new TabItem { Header = "Шейдеры", Content = Scroll(Columns(300, shaderList, comparison)) });
        SetRow(tabs, 1);
        Children.Add(tabs);

        // Events are attached only once all controls exist. The Sync call at the end sets the
        // controls while syncing is on, so building the view records no change.
        profile.SelectionChanged += (_, _) => Do(() => prefs.SelectProfile((string)profile.SelectedValue));
        priority.SelectionChanged += (_, _) => Do(() => prefs.WithPriority((string)priority.SelectedValue));
        // Picking a saved preset copies its name into the name box for renaming or saving, except
        // while Sync is rebuilding the list.
        presets.SelectionChanged += (_, _) => { if (!syncing && presets.SelectedItem is string name) presetName.Text = name; };
        // A change to any graphics control rebuilds the whole GraphicsOptions and marks the
        // preferences custom through AsCustom.
        foreach (Slider s in new[] { distance, fps, scale }) s.ValueChanged += (_, _) => Custom();
        foreach (ComboBox c in new[] { particles, clouds }) c.SelectionChanged += (_, _) => Custom();
        foreach (CheckBox c in new[] { fancy, vsync, shadows }) { c.Checked += (_, _) => Custom(); c.Unchecked += (_, _) => Custom(); }

        StackPanel wizardBody = new();
        wizardBody.Children.Add(new TextBlock { Text = "Подберём настройки под твой компьютер", FontSize = 22, FontWeight = FontWeights.Bold, Foreground = Color("#E4ECE2"), TextWrapping = TextWrapping.Wrap });
        wizardBody.Children.Add(hardwareText);
        accept = Btn("Взять рекомендацию", (_, _) => {
            // Applies the recommended profile, marks the preferences as configured and the wizard
            // as done, and hands over the recommended memory. A click before detection finishes
            // does nothing.
            if (hardware is { } hw) save(prefs.SelectProfile(hw.Recommend()) with { Configured = true, WizardDone = true }, hw.RecommendedMemory());
        });
        accept.IsEnabled = false;
        wizardBody.Children.Add(Row(accept, Btn("Настроить вручную", (_, _) => Manual())));
        wizardPanel.Child = wizardBody;
        wizardPanel.Background = Color("#1A241C"); wizardPanel.BorderBrush = Color("#4D6240"); wizardPanel.BorderThickness = new(1);
        wizardPanel.CornerRadius = new(12); wizardPanel.Padding = new(24); wizardPanel.MaxWidth = 560;
        wizardPanel.HorizontalAlignment = HorizontalAlignment.Center; wizardPanel.VerticalAlignment = VerticalAlignment.Center;
        SetRow(wizardPanel, 1);
        Children.Add(wizardPanel);

        DockPanel footer = new() { Margin = new(0, 12, 0, 0) };
        // A manual save passes null for memory, so only the wizard supplies a memory amount.
        saveButton = Btn("Сохранить", (_, _) => save(prefs with { Configured = true, WizardDone = true }, null));
        StackPanel buttons = Row(saveButton, Btn("Отмена", (_, _) => cancel()));
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        status.Children.Add(summary); status.Children.Add(feedback);
        footer.Children.Add(status);
        SetRow(footer, 2);
        Children.Add(footer);

        Sync();
        // Detection runs without being awaited. Its continuation resumes on the UI thread, where
        // Show fills in the panel and enables accept.
        if (wizard) { tabs.Visibility = saveButton.Visibility = status.Visibility = Visibility.Collapsed; _ = Detect(); }
        else wizardPanel.Visibility = Visibility.Collapsed;
    }

    private void Manual() { wizardPanel.Visibility = Visibility.Collapsed; tabs.Visibility = saveButton.Visibility = status.Visibility = Visibility.Visible; }

    public void PreviewTab(int tab) => tabs.SelectedIndex = tab;

    /// <summary>
    /// Unknown ids are shown as they are. For example, Requires ["x", "y"] where only x is in the
    /// list, named "Fast Chunks", adds a line listing "Fast Chunks, y".
    /// </summary>
    private static string Relations(ChoiceSpec m, ChoiceSpec[] all) {
        string Names(string[] ids) => string.Join(", ", ids.Select(id => all.FirstOrDefault(c => c.Id == id)?.Name ?? id));
        return (m.Requires.Length > 0 ? "\nПодключит: " + Names(m.Requires) : "") + (m.Conflicts.Length > 0 ? "\nНе работает вместе с: " + Names(m.Conflicts) : "");
    }

    private RadioButton Shader(string id, string name, string about) {
        StackPanel content = new();
        content.Children.Add(new TextBlock { Text = name, FontWeight = FontWeights.SemiBold });
        content.Children.Add(Text(about));
        // All shader buttons share one group, so checking one unchecks the others, and only the
        // newly checked one raises Checked.
        RadioButton r = new() { GroupName = "shader", Content = content, Margin = new(0, 4, 0, 4) };
        // Acceleration goes off with the shader, so "none" never keeps it.
        r.Checked += (_, _) => Do(() => prefs with { Shader = id, Acceleration = id != "none" && prefs.Acceleration });
        shaders[id] = r;
        return r;
    }

    /// <summary>
    /// The arguments follow the order of the GraphicsOptions record: Distance, Particles, Clouds,
    /// Fancy, Fps, Vsync, Shadows, Scale.
    /// </summary>
    private void Custom() => Do(() => (prefs with {
        Graphics = new((int)distance.Value, particles.SelectedIndex, clouds.SelectedIndex, fancy.IsChecked == true, (int)fps.Value, vsync.IsChecked == true, shadows.IsChecked == true, (int)scale.Value)
    }).AsCustom());

    // Controls are set from prefs inside Sync; their events then do nothing.
    private void Do(Func<GamePreferences> change) {
        if (syncing) return;
        // A refused change keeps the old prefs and shows its message. Sync runs either way, so the
        // control the player touched snaps back to the stored value.
        try { prefs = change(); feedback.Text = ""; }
        catch (InvalidDataException e) { feedback.Text = e.Message; }
        Sync();
    }

    private void Preset(Func<GamePreferences> change) {
        Do(change);
        // Finds the saved key that equals the trimmed typed name, ignoring case, and selects it
        // outside Sync. The selection handler then refills the name box with the stored spelling.
        string? name = prefs.SavedPresets.Keys.FirstOrDefault(k => string.Equals(k, presetName.Text.Trim(), StringComparison.OrdinalIgnoreCase));
        if (name is not null) presets.SelectedItem = name;
    }

    private void Sync() {
        syncing = true;
        profile.SelectedValue = prefs.Profile;
        priority.SelectedValue = prefs.Priority;
        GraphicsOptions g = prefs.Graphics;
        distance.Value = g.Distance; particles.SelectedIndex = g.Particles; clouds.SelectedIndex = g.Clouds; fancy.IsChecked = g.Fancy;
        fps.Value = g.Fps; vsync.IsChecked = g.Vsync; shadows.IsChecked = g.Shadows; scale.Value = g.Scale;
        // Replacing ItemsSource clears the selection, so the previous item is set back afterwards.
        object chosen = presets.SelectedItem;
        presets.ItemsSource = prefs.SavedPresets.Keys.ToArray();
        presets.SelectedItem = chosen;
        // A mod with no stored choice shows its catalog default.
        foreach ((ChoiceSpec m, CheckBox box) in mods) box.IsChecked = prefs.Mods.GetValueOrDefault(m.Id, m.DefaultEnabled);
        foreach ((string id, RadioButton r) in shaders) r.IsChecked = prefs.Shader == id;
        acceleration.IsChecked = prefs.Acceleration;
        // Acceleration can be toggled only while a shader other than "none" is chosen.
        acceleration.IsEnabled = prefs.Shader != "none";
        syncing = false;
        // The comparison view is rebuilt only when the shader changes, not on every Sync. An id
        // with no ShaderSpec, such as "none", shows a hint instead.
        if (compared != prefs.Shader) {
            compared = prefs.Shader;
            ShaderSpec? shader = (build.Shaders ?? []).FirstOrDefault(s => s.Id == compared);
            comparison.Content = shader is null ? Text("Выбери шейдер, чтобы сравнить картинку до и после.", 14) : new ShaderComparison(build.Id, shader);
        }
        // Selected refuses conflicts and missing dependencies; such a choice cannot be saved.
        try { summary.Text = prefs.Summary(build); saveButton.IsEnabled = true; }
        catch (Exception e) { summary.Text = e.Message; saveButton.IsEnabled = false; }
    }

    private async Task Detect() => Show(await HardwareInfo.Detect());

    private void Show(HardwareInfo hw) {
        hardware = hw;
        hardwareText.Text = WizardText(hw);
        accept.IsEnabled = true;
    }

    /// <summary>
    /// Video memory is shown only when it is above zero, and system memory reads as undetermined at
    /// zero. The profile name is looked up in Profiles by the recommended key.
    /// </summary>
    internal static string WizardText(HardwareInfo hw) =>
        $"Процессор: {hw.Cpu}, потоков: {hw.Threads}\nВидеокарта: {hw.Gpu}{(hw.VideoMb > 0 ? $", {hw.VideoMb} МБ" : "")}\n" +
        $"Память: {(hw.MemoryGb > 0 ? $"{hw.MemoryGb} ГБ" : "не определена")}\n\n" +
        $"Рекомендуем профиль «{GamePreferences.Profiles[hw.Recommend()]}» и {hw.RecommendedMemory()} МБ памяти для игры.";

    /// <summary>
    /// Relies on the preview data: a visible conflicting pair among the optional mods, and at least
    /// one shader. Starts from default preferences, never calls save.
    /// </summary>
    public void SmokeTest() {
        // Starts from default preferences, so the checks below do not depend on anything the
        // player has saved.
        prefs = new(); Sync();
        distance.Value = 20;
        // A slider change must switch the profile to custom, both in prefs and in the combo box;
        // this relies on AsCustom and the following Sync.
        if (prefs.Profile != "custom" || (string)profile.SelectedValue != "custom" || prefs.Graphics.Distance != 20) throw new("Custom slider failed");
        presetName.Text = "Дальний";
        // Saving selects the new preset, which the Apply click below then uses.
        Click(savePreset);
        // Choosing a profile through the combo box must replace the custom distance of 20.
        profile.SelectedValue = "potato";
        if (prefs.Profile != "potato" || distance.Value == 20) throw new("Profile choice failed");
        Click(choosePreset);
        if (prefs.Profile != "custom" || distance.Value != 20 || (string)profile.SelectedValue != "custom") throw new("Preset choice failed");
        // Three more saves on top of the first: the list must stop at three presets, and the
        // feedback must carry the refusal message.
        foreach (string name in new[] { "Второй", "Третий", "Четвёртый" }) { presetName.Text = name; Click(savePreset); }
        if (prefs.SavedPresets.Count != 3 || !feedback.Text.Contains("три пресета")) throw new("Preset limit failed");

        if (mods.Count == 0) throw new("No optional mods");
        (ChoiceSpec mod, CheckBox box) = mods[0];
        // Flipping the first mod's box must store the same value in prefs.Mods.
        box.IsChecked = box.IsChecked != true;
        if (prefs.Mods.GetValueOrDefault(mod.Id) != box.IsChecked) throw new("Mod toggle failed");
        // Checking every mod that has a conflict list must disable save and show the
        // incompatibility summary; unchecking them must enable save again.
        CheckBox[] clash = mods.Where(x => x.Mod.Conflicts.Length > 0).Select(x => x.Box).ToArray();
        foreach (CheckBox c in clash) c.IsChecked = true;
        if (saveButton.IsEnabled || !summary.Text.StartsWith("Несовместимые")) throw new("Conflicting mods accepted");
        foreach (CheckBox c in clash) c.IsChecked = false;
        if (!saveButton.IsEnabled) throw new("Mods still refused");

        ShaderSpec shader = (build.Shaders ?? []).FirstOrDefault() ?? throw new("No shaders");
        // Checking the first shader must enable acceleration, build a ShaderComparison and put the
        // shader's name in the summary.
        shaders[shader.Id].IsChecked = true;
        if (prefs.Shader != shader.Id || !acceleration.IsEnabled || comparison.Content is not ShaderComparison || !summary.Text.Contains(shader.Name)) throw new("Shader choice failed");
        acceleration.IsChecked = true;
        if (!prefs.Acceleration || !prefs.Selected(build).Contains("ggtu")) throw new("Acceleration failed");
        // Going back to "none" must clear acceleration through the shader handler and disable its
        // box.
        shaders["none"].IsChecked = true;
        if (prefs.Shader != "none" || prefs.Acceleration || acceleration.IsEnabled) throw new("Shader reset failed");

        // Passes fixed hardware values to Show, then checks the wizard text and that accept has
        // become enabled.
        Show(new HardwareInfo("Test CPU", "NVIDIA GeForce RTX 4070", 32, 12288, 16));
        string text = hardwareText.Text;
        if (!text.Contains("Test CPU") || !text.Contains("RTX 4070, 12288 МБ") || !text.Contains("32 ГБ") || !text.Contains("«Мощный ПК»") || !text.Contains("4096 МБ") || !accept.IsEnabled)
            throw new("Wizard summary failed");
    }

    /// <summary>
    /// Raises the Click routed event directly, so the button's handlers run without a real mouse
    /// click.
    /// </summary>
    private static void Click(Button b) => b.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
}
