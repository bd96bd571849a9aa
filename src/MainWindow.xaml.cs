/*
 * Drives the launcher's main window, which moves through a fixed order: fetch and verify the build
 * catalog, apply any launcher update, check the saved sign-in, then prepare ("warm") the selected
 * build in the background so a later Play click can launch at once. The fields hold shared state:
 * the busy and game fields gate every action through Buttons, operation cancels the current
 * download, and prepared holds one disposable launch plan. preparedKey records the inputs that
 * plan was built from. Pages (home, settings, tuning, atlas) are swapped by toggling visibility,
 * and the skin preview talks to the account API separately from the launch flow.
 */
using System.Buffers.Binary;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

using System.Linq;

namespace Ixvonor.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// Holds the current atlas page, if any. It is disposed before another page replaces it so only
    /// one live view exists at a time.
    /// </summary>
    AtlasView? atlasView;
    readonly SkinView skinView = new();
    /// <summary>
    /// Guards the skin upload separately from busy, so a skin upload does not lock the launch
    /// buttons.
    /// </summary>
    bool skinBusy;
    /// <summary>
    /// The prepared launch plan is owned by this window until Play takes it. Every path that
    /// replaces it disposes the old one first.
    /// </summary>
    LaunchPlan? prepared;
    /// <summary>
    /// Serialized inputs from PlanKey at the moment prepared was built. Play compares against it to
    /// decide whether the plan is still valid.
    /// </summary>
    string? preparedKey;
    string? lastLog;
    Catalog? catalog;
    Settings settings = Storage.Settings();
    string? token;
    string? nick;
    bool busy;
    /// <summary>
    /// Set when the catalog or account check failed because of connectivity. Play then reruns
    /// Initialize instead of launching.
    /// </summary>
    bool retryConnection;
    Process? game;
    /// <summary>
    /// Replaced with a fresh source before each long operation, so a cancel from the close prompt
    /// only stops the current download.
    /// </summary>
    CancellationTokenSource operation = new();

    public MainWindow(bool preview = false)
    {
        InitializeComponent();
        SkinHost.Children.Add(skinView);
        VersionLabel.Text = BuildInfo.Version;
        // Caps the XAML size to the screen's work area so the window fits on small displays.
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        // Preview windows skip all network, update and sign-in work.
        if (!preview) Loaded += async (_, _) => await Initialize();
        Closing += (_, e) =>
        {
            if (busy)
            {
                if (MessageBox.Show("Прервать загрузку? Установленные файлы сохранятся.", "Копайка", MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                { e.Cancel = true; return; }
                // Cancels the running download. Files already written stay on disk, as the prompt
                // tells the user.
                operation.Cancel();
            }
            // Releases the prepared plan when the window really closes. A launched game's plan was
            // already taken out of this field.
            prepared?.Dispose();
        };
    }

    void SetStatus(string message, bool working = false)
    {
        Status.Text = message;
        Progress.Visibility = working ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Central enable rule: nothing that changes files runs while busy or while a game process is
    /// alive. Play is also allowed in retry mode without a catalog or account, because then it
    /// reruns Initialize.
    /// </summary>
    void Buttons()
    {
        if (SaveSettingsButton is not null) SaveSettingsButton.IsEnabled = !busy && game is null;
        TuningButton.IsEnabled = !busy && game is null && catalog is not null;
        PlayButton.IsEnabled = !busy && game is null && (retryConnection || (nick is not null && catalog is not null));
        BuildBox.IsEnabled = !busy && game is null;
        LoginButton.IsEnabled = !busy;
        PlayButton.Content = game is not null ? "Игра запущена" : busy ? "Подготовка…" : retryConnection ? "Повторить" : "Играть  →";
    }

    /// <summary>
    /// Switches between the sign-in panel and the account and build panels; a null name means
    /// signed out.
    /// </summary>
    void Account(string? name)
    {
        nick = name;
        LoginPanel.Visibility = name is null ? Visibility.Visible : Visibility.Collapsed;
        AccountPanel.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        AccountName.Text = name ?? "";
        BuildPanel.Visibility = name is null ? Visibility.Collapsed : Visibility.Visible;
        Buttons();
    }

    /// <summary>
    /// Runs in two phases: catalog and launcher update first, then the stored token. A failure in
    /// the first phase still lets the sign-in check run, so the user sees the account state next to
    /// the retry prompt.
    /// </summary>
    async Task Initialize()
    {
        retryConnection = false;
        // Any earlier plan was built from an older catalog, so it is dropped before refetching.
        prepared?.Dispose();
        prepared = null;
        try
        {
            busy = true; Buttons();
            var text = await Api.CatalogEnvelope(operation.Token);
            catalog = SignedCatalog.Read(text);
            // When the updater reports that it has taken over, busy is cleared first so the
            // Closing handler does not ask about cancelling, and the window closes.
            if (await Updater.Apply(catalog, text, new Progress<string>(s => SetStatus(s, true)), operation.Token))
            {
                busy = false;
                Close();
                return;
            }
            BuildBox.ItemsSource = catalog.Builds;
            // Restores the last chosen build, falling back to the first one. busy is still true
            // here, so the Build_Changed this triggers saves the choice but does not open the
            // wizard or start warming.
            BuildBox.SelectedItem = catalog.Builds.FirstOrDefault(b => b.Id == settings.Build) ?? catalog.Builds[0];
            SetStatus("Лаунчер и список сборок обновлены.");
        }
        catch
        {
            retryConnection = true;
            SetStatus("Не удалось получить обновления. Проверь интернет и нажми «Повторить».");
            PlayButton.Content = "Повторить";
        }
        finally { busy = false; Buttons(); }

        // Second phase: check the stored token with the server.
        busy = true; Buttons();
        token = Storage.Token();
        if (token is not null)
            try
            {
                // Passes default instead of operation.Token, so closing the window does not cancel
                // this check.
                var me = await Api.Call("/api/launcher/me", null, token, default);
                Account(me.GetProperty("nick").GetString());
                SetStatus(retryConnection ? "Вход проверен. Нажми «Повторить», чтобы получить обновления." : "Добро пожаловать. Можно играть.");
            }
            catch (ApiException e) when (e.Status == 401) { token = null; Storage.Forget(); Account(null); SetStatus("Войди в аккаунт Копайки."); }
            catch { retryConnection = true; SetStatus("Нет связи с сайтом. Вход сохранён — нажми «Повторить»."); }
        busy = false;
        // Without a catalog, Play stays usable as a retry button even if the account check
        // succeeded.
        if (catalog is null) { PlayButton.Content = "Повторить"; PlayButton.IsEnabled = true; }
        else if (nick is not null && !retryConnection)
        {
            // First use of a build goes through the tuning wizard. Otherwise the build is prepared
            // straight away.
            if (!GamePreferences.Load(settings.Build).WizardDone) OpenTuning(wizard: true);
            else await Warm();
        }
        Buttons();
    }

    /// <summary>
    /// Signs in with the nick and password, stores the returned token, then continues like
    /// Initialize does. A JsonException means the server answer lacked the expected fields and gets
    /// its own message.
    /// </summary>
    async void Login_Click(object? sender, RoutedEventArgs e)
    {
        if (busy) return;
        busy = true; Buttons(); SetStatus("Входим в аккаунт…", true);
        try
        {
            var result = await Api.Call("/api/launcher/login", new { login = NickBox.Text.Trim(), password = PasswordBox.Password });
            token = result.GetProperty("token").GetString();
            Storage.SaveToken(token!);
            Account(result.GetProperty("nick").GetString());
            PasswordBox.Clear();
            SetStatus("Вход сохранён. Можно играть.");
        }
        catch (Exception ex) { SetStatus(ex is JsonException ? "Вход через лаунчер ещё не подключён на сервере." : ex.Message); }
        finally
        {
            // busy must be cleared here before the Warm call below, because Warm returns at once
            // while busy is set.
            busy = false; Buttons();
            if (catalog is null) { PlayButton.Content = "Повторить"; PlayButton.IsEnabled = true; }
        }
        if (nick is not null && catalog is not null)
        {
            if (!GamePreferences.Load(settings.Build).WizardDone) OpenTuning(wizard: true);
            else await Warm();
        }
    }

    /// <summary>
    /// Enter in the password box submits the same way as the button.
    /// </summary>
    void Password_KeyDown(object? sender, KeyEventArgs e) { if (e.Key == Key.Enter) Login_Click(sender, e); }

    /// <summary>
    /// Signs out on the server if possible. Errors there are ignored, and the local token, stored
    /// login and plan are cleared either way.
    /// </summary>
    async void Logout_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || game is not null) return;
        try { if (token is not null) await Api.Call("/api/launcher/logout", new { }, token!); }
        catch { }
        finally
        {
            prepared?.Dispose(); prepared = null; token = null; Storage.Forget(); Account(null);
            SetStatus("Ты вышел из аккаунта.");
        }
    }

    /// <summary>
    /// Saves the chosen build id to settings immediately, so Folder_Click and the next start use
    /// it. It refreshes the details and, when signed in and idle, opens the wizard or prepares the
    /// build.
    /// </summary>
    async void Build_Changed(object? sender, SelectionChangedEventArgs e)
    {
        if (BuildBox.SelectedItem is BuildSpec build)
        {
            settings = settings with { Build = build.Id }; Storage.Save(settings);
            Description.Text = build.Description;
            ServerAddress.Text = build.Server;
            // Counts every file under mods/. UpdateTuningSummary on the next line overwrites this
            // text with the count from the user's own mod choices when the preferences load.
            BuildDetails.Text = $"Minecraft {build.Minecraft} · Fabric {build.Fabric}\n{build.Files.Count(f => f.Path.StartsWith("mods/"))} модов · обновления автоматически";
            UpdateTuningSummary(build);
            if (!busy && nick is not null && game is null)
            {
                if (!GamePreferences.Load(build.Id).WizardDone) OpenTuning(wizard: true);
                else await Warm();
            }
        }
    }

    /// <summary>
    /// Fingerprint of everything a plan depends on: the build spec, launcher settings, nick and
    /// that build's preferences. A change to any of them, such as a new catalog entry or more
    /// memory, gives a different string, so Play rebuilds the plan.
    /// </summary>
    string PlanKey(BuildSpec build)
    {
        return JsonSerializer.Serialize(new { build, settings, nick, prefs = GamePreferences.Load(build.Id) }, Api.Json);
    }

    /// <summary>
    /// Prepares the selected build in the background so Play can launch without downloading. It
    /// does nothing while busy, during a game, when signed out or with no real build selected.
    /// </summary>
    async Task Warm()
    {
        if (busy || game is not null || nick is null || BuildBox.SelectedItem is not BuildSpec build) return;
        busy = true; Buttons();
        // A fresh cancellation source per operation; the old one is disposed because nothing waits
        // on it any more.
        operation.Dispose();
        operation = new CancellationTokenSource();
        prepared?.Dispose();
        prepared = null;
        try
        {
            prepared = await new Minecraft(new Progress<string>(s => SetStatus(s, true)), operation.Token).Prepare(build, settings, nick);
            // The key is stored only after Prepare succeeds. After a failure prepared stays null,
            // so Play prepares again whatever preparedKey says.
            preparedKey = PlanKey(build);
            SetStatus("Сборка обновлена. Всё готово к игре.");
        }
        catch (OperationCanceledException) { SetStatus("Загрузка отменена. Можно продолжить позже."); }
        catch (Exception e) { SetStatus(e.Message); }
        finally { busy = false; Buttons(); }
    }

    /// <summary>
    /// Launches the selected build after re-checking the account and the catalog, so a plan warmed
    /// long ago is not used with stale data.
    /// </summary>
    async void Play_Click(object sender, RoutedEventArgs e)
    {
        // In retry mode the button reruns the whole start-up sequence instead of launching.
        if (catalog is null || retryConnection) { await Initialize(); return; }
        if (busy || game is not null || token is null || BuildBox.SelectedItem is not BuildSpec build) return;
        // A build that never finished the wizard cannot be launched; the wizard opens instead.
        if (!GamePreferences.Load(build.Id).WizardDone) { OpenTuning(wizard: true); return; }
        busy = true;
        operation.Dispose();
        operation = new CancellationTokenSource();
        Buttons();
        try
        {
            var me = await Api.Call("/api/launcher/me", null, token, operation.Token);
            var currentNick = me.GetProperty("nick");
            // The nick can change on the server; refreshing it here also changes PlanKey, which
            // forces a new plan.
            Account(currentNick.GetString());
            var catalogText = await Api.CatalogEnvelope(operation.Token);
            catalog = SignedCatalog.Read(catalogText);
            // A newer launcher in the catalog makes the existing plan unusable, because the update
            // below may close this window.
            if (Version.Parse(catalog.Launcher.Version) > Version.Parse(Updater.Version))
            { prepared?.Dispose(); prepared = null; }
            if (await Updater.Apply(catalog, catalogText, new Progress<string>(s => SetStatus(s, true)), operation.Token)) { busy = false; Close(); return; }
            // Takes the build from the fresh catalog by id, so changed files or server data are
            // used. A build removed from the catalog stops the launch.
            build = catalog.Builds.FirstOrDefault(x => x.Id == build.Id) ?? throw new InvalidOperationException("Сборка больше недоступна. Перезапусти лаунчер.");
            var installer = new Minecraft(new Progress<string>(s => SetStatus(s, true)), operation.Token);
            // Reuses the warmed plan only when its inputs match exactly. For example, changing
            // memory in Settings changes the settings part of the key, so the plan is rebuilt
            // here.
            if (prepared is null || preparedKey != PlanKey(build))
            {
                prepared?.Dispose();
                prepared = null;
                prepared = await installer.Prepare(build, settings, nick);
            }
            // Preferences as they were at launch, used after a clean exit to capture the graphics
            // files against this baseline.
            var launchPrefs = GamePreferences.Load(build.Id);
            var plan = prepared;
            // Takes ownership of the plan: clearing the field keeps Logout, Warm or window closing
            // from disposing a plan the running game uses. The next Play therefore prepares again.
            prepared = null;
            lastLog = Paths.Safe(plan.Game, ".ixvonor/launcher-game.log");
            OpenLogButton.Visibility = Visibility.Collapsed;
            SafeLaunchButton.Visibility = Visibility.Collapsed;
            var started = await installer.LaunchPrepared(plan, build.Server, token);
            game = started.Process;
            // Watches the game off the UI thread. A faulted Completion is treated as exit code -1,
            // and the results go back to the UI through the Dispatcher.
            _ = Task.Run(async () =>
            {
                int code;
                try { code = await started.Completion; }
                catch { code = -1; }
                Dispatcher.Invoke(() =>
                {
                    game = null;
                    // Brings the window back if CloseOnPlay hid it at launch.
                    Show();
                    try
                    {
                        // Only a clean exit (code 0) records the current graphics settings as the
                        // last known good set, which Safe Launch can later restore.
                        if (code == 0)
                        {
                            var graphics = GraphicsFiles.Capture(build, launchPrefs, plan.Game);
                            graphics.Save(build.Id);
                            GraphicsFiles.MarkGood(plan.Game, graphics);
                            UpdateTuningSummary(build);
                        }
                    }
                    catch { }
                    // A non-zero code offers Safe Launch and the game log. The process object is
                    // disposed once the exit has been handled.
                    SafeLaunchButton.Visibility = code == 0 ? Visibility.Collapsed : Visibility.Visible;
                    OpenLogButton.Visibility = code == 0 ? Visibility.Collapsed : Visibility.Visible;
                    SetStatus(code == 0 ? "Игра закрыта. До следующей встречи." : GameProcess.Failure(code)); Buttons(); started.Process.Dispose();
                });
            });
            SetStatus("Minecraft запущен. Хорошей игры!");
            if (settings.CloseOnPlay) Hide();
        }
        catch (OperationCanceledException) { SetStatus("Загрузка отменена. Можно продолжить позже."); }
        catch (ApiException ex) when (ex.Status == 401) { token = null; Storage.Forget(); Account(null); SetStatus(ex.Message); }
        catch (Exception ex) { SetStatus(ex.Message); }
        finally { busy = false; Buttons(); }
    }

    /// <summary>
    /// Opens the game log from the last launch in Notepad. lastLog is set at launch time, so it
    /// points into that build's game folder.
    /// </summary>
    void OpenLog_Click(object? sender, RoutedEventArgs e)
    {
        try { if (lastLog is not null && File.Exists(lastLog)) Process.Start(new ProcessStartInfo("notepad.exe") { UseShellExecute = true, ArgumentList = { lastLog } }); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Opens the project website in the default browser through the shell.
    /// </summary>
    void Site_Click(object? sender, RoutedEventArgs e) => Process.Start(new ProcessStartInfo("https://ixvonor.example") { UseShellExecute = true });

    /// <summary>
    /// Opens the folder of the currently saved build, creating it first so Explorer never gets a
    /// missing path.
    /// </summary>
    void Folder_Click(object? sender, RoutedEventArgs e)
    {
        try
        {
            var folder = Paths.Safe(settings.Folder, settings.Build);
            Directory.CreateDirectory(folder);
            Process.Start(new ProcessStartInfo("explorer.exe") { UseShellExecute = true, ArgumentList = { folder } });
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Needs a token because the atlas view is built with it. Any previous atlas view is disposed
    /// and removed before the new one is added.
    /// </summary>
    void Atlas_Click(object? sender, RoutedEventArgs e)
    {
        if (token is null) { SetStatus("Войди в аккаунт, чтобы открыть Атлас."); return; }
        atlasView?.Dispose();
        AtlasPage.Children.Clear();
        TuningBar.Visibility = GameplayFooter.Visibility = SettingsPage.Visibility = TuningPage.Visibility = HomePage.Visibility = Visibility.Collapsed;
        AtlasPage.Visibility = Visibility.Visible;
        // The atlas's own back action returns to the home page the same way as the back button.
        atlasView = new AtlasView(token, () => Back_Click(this, new RoutedEventArgs()), false);
        AtlasPage.Children.Add(atlasView);
    }

    /// <summary>
    /// Shows the settings page filled from the saved settings rather than from any unsaved edits.
    /// The skin preview then loads from the account.
    /// </summary>
    async void Settings_Click(object? sender, RoutedEventArgs e)
    {
        atlasView?.Dispose();
        AtlasPage.Visibility = Visibility.Collapsed;
        TuningPage.Visibility = Visibility.Collapsed;
        TuningBar.Visibility = Visibility.Collapsed;
        HomePage.Visibility = Visibility.Collapsed;
        GameplayFooter.Visibility = Visibility.Collapsed;
        SettingsPage.Visibility = Visibility.Visible;
        MemorySlider.Value = settings.MemoryMb;
        FolderSetting.Text = settings.Folder;
        HideSetting.IsChecked = settings.CloseOnPlay;
        // Set directly here as well as in Buttons, because the button may only now be reachable.
        SaveSettingsButton.IsEnabled = !busy && game is null;
        UploadSkinButton.IsEnabled = nick is not null && !skinBusy;
        await LoadSkin();
    }

    /// <summary>
    /// Returns to the home page from any other page, disposing the atlas view so it does not keep
    /// running hidden.
    /// </summary>
    void Back_Click(object? sender, RoutedEventArgs e)
    {
        atlasView?.Dispose();
        AtlasPage.Children.Clear();
        AtlasPage.Visibility = Visibility.Collapsed;
        TuningPage.Visibility = Visibility.Collapsed;
        TuningBar.Visibility = Visibility.Visible;
        SettingsPage.Visibility = Visibility.Collapsed; GameplayFooter.Visibility = Visibility.Visible; HomePage.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Shows the slider value in GB and what stays for Windows. For example, 6144 MB on a 16 GB
    /// machine shows 6 GB and about 10 GB left. A total of 0 means unknown and hides the second
    /// part.
    /// </summary>
    void Memory_Changed(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label can still be null while the XAML is loading and sets the slider's first value.
        if (MemoryLabel is not null)
        {
            var total = HardwareInfo.Memory().MemoryGb;
            MemoryLabel.Text = $"{e.NewValue / 1024:0.#} ГБ" + (total > 0 ? $" · Windows остаётся ≈ {Math.Max(0, total - e.NewValue / 1024):0.#} ГБ" : "");
        }
    }

    void ChooseFolder_Click(object? sender, RoutedEventArgs e)
    {
        // Starts in the typed folder if it exists, otherwise in the home folder.
        var dialog = new OpenFolderDialog { Title = "Папка сборок Копайки", InitialDirectory = Directory.Exists(FolderSetting.Text) ? FolderSetting.Text : Paths.Home };
        if (dialog.ShowDialog(this) == true) FolderSetting.Text = dialog.FolderName;
    }

    /// <summary>
    /// Validates and saves memory, folder and close-on-play. Because they are PlanKey inputs, the
    /// plan is dropped and prepared again.
    /// </summary>
    async void SaveSettings_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || game is not null) { SetStatus("Дождись завершения загрузки или игры."); return; }
        try
        {
            var memory = HardwareInfo.Memory().MemoryGb;
            // Keeps at least 2 GB for the system. With 16 GB the slider may go up to 14 GB (14336
            // MB); 14337 MB fails. A reported total of 0 skips the check.
            if (memory > 0 && MemorySlider.Value / 1024 > memory - 2) throw new InvalidDataException("Оставь хотя бы 2 ГБ памяти для Windows.");
            // The path from Paths.Safe is discarded; the call is made for its check, so an invalid
            // folder fails before anything is saved.
            var folder = Path.GetFullPath(FolderSetting.Text); Paths.Safe(folder, "probe"); Directory.CreateDirectory(folder);
            prepared?.Dispose(); prepared = null;
            settings = settings with { MemoryMb = (int)MemorySlider.Value, Folder = folder, CloseOnPlay = HideSetting.IsChecked == true };
            Storage.Save(settings);
            SetStatus("Настройки сохранены. Уже установленные сборки остаются в прежней папке.");
            if (nick is not null) await Warm();
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Creates a desktop shortcut; a failure is shown as the status.
    /// </summary>
    void Shortcut_Click(object? sender, RoutedEventArgs e)
    {
        try { Updater.Shortcut(); SetStatus("Ярлык Копайки добавлен на рабочий стол."); }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Combo index 1 means the slim arm model; any other index counts as wide.
    /// </summary>
    string SkinModel => SkinModelBox.SelectedIndex == 1 ? "slim" : "wide";

    void SkinModel_Changed(object? sender, SelectionChangedEventArgs e) => skinView?.Model(SkinModelBox.SelectedIndex == 1);

    /// <summary>
    /// Loads the account's skin and model into the preview, or shows the bundled example skin when
    /// the account has none.
    /// </summary>
    async Task LoadSkin()
    {
        if (nick is null) { SkinFeedback.Text = "Войди в аккаунт, чтобы менять скин. Сейчас показан пример."; return; }
        // Captures the token so a reply that arrives after signing out or switching accounts is
        // dropped, not drawn over the newer state.
        var current = token;
        try
        {
            var me = await Api.Call("/api/launcher/me", null, current!);
            if (current != token) return;
            SkinModelBox.SelectedIndex = me.TryGetProperty("skin_model", out var model) && model.GetString() == "slim" ? 1 : 0;
            if (me.TryGetProperty("skin", out var skin) && skin.ValueKind == JsonValueKind.String)
            {
                var bytes = await Api.Skin(skin.GetString()!);
                if (current != token) return;
                skinView.Set(ReadSkin(bytes), SkinModel == "slim");
                SkinFeedback.Text = "Твой текущий скин. PNG 64×64 или 64×32, до 1 МБ.";
            }
            else
            {
                skinView.Set(new BitmapImage(new Uri("pack://application:,,,/Assets/default-skin.png")), SkinModel == "slim");
                SkinFeedback.Text = "Скин ещё не загружен. Сейчас показан пример.";
            }
        }
        catch (Exception ex) { SkinFeedback.Text = "Не удалось получить скин: " + ex.Message; }
    }

    /// <summary>
    /// Checks a skin before decoding it: at most 1 MiB, the PNG signature, and a width of 64 with a
    /// height of 32 or 64. These are read big-endian from the PNG header at byte offsets 16 and 20.
    /// </summary>
    static BitmapSource ReadSkin(byte[] data)
    {
        if (data.Length > 1024 * 1024 || data.Length < 8 || !data.Take(8).SequenceEqual(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }))
            throw new InvalidDataException("Нужен PNG до 1 МБ.");
        if (data.Length < 24 || BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(16, 4)) != 64 ||
            new[] { 32, 64 }.Contains(BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(20, 4))) is false)
            throw new InvalidDataException("Размер скина: 64×64 или 64×32.");
        // OnLoad decodes the whole image while the stream is open, so the frame still works after
        // the stream is disposed at the end of this method.
        using var stream = new MemoryStream(data);
        var frame = new PngBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        // Checks the decoded frame again, since the header values above come from raw bytes.
        if (frame.PixelWidth != 64 || (frame.PixelHeight != 64 && frame.PixelHeight != 32)) throw new InvalidDataException("Размер скина: 64×64 или 64×32.");
        // Freezing makes the bitmap read-only and usable from any thread.
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Uploads a local PNG as the account skin with the chosen arm model.
    /// </summary>
    async void UploadSkin_Click(object? sender, RoutedEventArgs e)
    {
        if (token is null || skinBusy) return;
        var dialog = new OpenFileDialog { Title = "Скин Minecraft", Filter = "PNG (*.png)|*.png", CheckFileExists = true };
        if (dialog.ShowDialog(this) != true) return;
        skinBusy = true; UploadSkinButton.IsEnabled = false;
        var current = token;
        try
        {
            // Rejects large files by their size on disk before reading them into memory.
            if (new FileInfo(dialog.FileName).Length > 1024 * 1024) throw new InvalidDataException("Нужен PNG до 1 МБ.");
            var bytes = await File.ReadAllBytesAsync(dialog.FileName);
            // Validates and decodes before the upload, so the server never receives a file the
            // preview cannot show.
            var picture = ReadSkin(bytes);
            var model = SkinModel;
            SkinFeedback.Text = "Сохраняем скин…";
            await Api.Call("/api/launcher/skin", new { skin = Convert.ToBase64String(bytes), model }, current!);
            // The preview is updated only if the same account is still signed in.
            if (current == token) { skinView.Set(picture, model == "slim"); SkinFeedback.Text = "Скин сохранён на сайте и в игре. Обновление в игре — примерно за 30 секунд."; }
        }
        catch (Exception ex) { SkinFeedback.Text = ex.Message; }
        finally { skinBusy = false; UploadSkinButton.IsEnabled = nick is not null; }
    }

    /// <summary>
    /// Shows the tuning summary and the mod count from the user's choices. If the preferences
    /// cannot be read, a hint is shown instead.
    /// </summary>
    void UpdateTuningSummary(BuildSpec build)
    {
        try
        {
            var prefs = GamePreferences.Load(build.Id);
            TuningSummary.Text = prefs.Summary(build);
            BuildDetails.Text = $"Minecraft {build.Minecraft} · Fabric {build.Fabric}\n{prefs.ModCount(build)} модов · обновления автоматически";
        }
        catch { TuningSummary.Text = "Проверь выбор модов и шейдеров."; }
    }

    void Tuning_Click(object? sender, RoutedEventArgs e) { OpenTuning(); }

    /// <summary>
    /// Opens the tuning page for the selected build. It first captures the graphics files on disk
    /// into the preferences, so edits start from what the game last wrote.
    /// </summary>
    void OpenTuning(bool wizard = false)
    {
        atlasView?.Dispose();
        AtlasPage.Visibility = Visibility.Collapsed;
        if (busy || game is not null || BuildBox.SelectedItem is not BuildSpec build) return;
        var current = GamePreferences.Load(build.Id);
        current = GraphicsFiles.Capture(build, current, Paths.Safe(settings.Folder, build.Id));
        current.Save(build.Id);
        HomePage.Visibility = Visibility.Collapsed; SettingsPage.Visibility = Visibility.Collapsed;
        GameplayFooter.Visibility = Visibility.Collapsed; TuningBar.Visibility = Visibility.Collapsed;
        TuningPage.Visibility = Visibility.Visible;
        TuningPage.Children.Clear();
        // The save callback merges the new choice into those captured preferences and drops the
        // plan. It optionally stores the memory picked in the view, returns home and prepares
        // again when signed in.
        TuningPage.Children.Add(new TuningView(build, async (p, memory) =>
        {
            try
            {
                prepared?.Dispose(); prepared = null;
                p.SaveChoice(current).Save(build.Id);
                if (memory is { } ram) { settings = settings with { MemoryMb = ram }; Storage.Save(settings); }
                UpdateTuningSummary(build);
                Back_Click(this, new RoutedEventArgs());
                SetStatus("Выбор сохранён. Подготавливаем сборку…");
                if (nick is not null) await Warm();
            }
            catch (Exception ex) { SetStatus(ex.Message); }
        }, () => Back_Click(this, new RoutedEventArgs()), wizard));
    }

    /// <summary>
    /// Recovers from a failed launch. The current preferences are kept in failed-profile.json in
    /// the game folder, then either the last known good graphics or a minimal preset are applied.
    /// </summary>
    async void SafeLaunch_Click(object? sender, RoutedEventArgs e)
    {
        if (busy || game is not null || BuildBox.SelectedItem is not BuildSpec build) return;
        try
        {
            var folder = Paths.Safe(settings.Folder, build.Id);
            var current = GamePreferences.Load(build.Id);
            Paths.Atomic(Paths.Safe(folder, ".ixvonor/failed-profile.json"), JsonSerializer.Serialize(current, Api.Json));
            prepared?.Dispose(); prepared = null;
            // A good set exists only after some earlier clean exit, as recorded in Play_Click.
            var good = GraphicsFiles.Good(folder);
            if (good is not null)
            {
                // Restores the good graphics files, but keeps the user's custom profiles, settings
                // and saved presets from the current preferences.
                GraphicsFiles.Restore(folder);
                (good with
                {
                    CustomProfiles = current.CustomProfiles,
                    CustomSettings = current.CustomSettings,
                    SavedPresets = current.SavedPresets,
                    PresetsMigrated = current.PresetsMigrated,
                }).Save(build.Id);
            }
            else
            {
                // Without a good set, falls back to the lowest profile with no shaders or
                // acceleration, and resets optional mods to their catalog defaults while other mod
                // entries stay as they were.
                var mods = new Dictionary<string, bool>(current.Mods);
                foreach (var optional in build.OptionalMods ?? []) mods[optional.Id] = optional.DefaultEnabled;
                (current with
                {
                    Profile = "potato", BaseProfile = "potato", Priority = "smooth", Graphics = GamePreferences.Recommended("potato", "smooth"),
                    Shader = "none", Acceleration = false, Mods = mods, Configured = true, WizardDone = true
                }).ExplicitChoice().Save(build.Id);
            }
            SafeLaunchButton.Visibility = Visibility.Collapsed;
            UpdateTuningSummary(build);
            // Prepares again with the safe preferences, so the next Play can use the new plan.
            await Warm();
            SetStatus("Безопасные настройки готовы. Предыдущий выбор сохранён в папке игры. Нажми «Играть».");
        }
        catch (Exception ex) { SetStatus(ex.Message); }
    }

    /// <summary>
    /// Assumes the tuning page's first child is a TuningView, as PreviewTuning adds it.
    /// </summary>
    public void TestTuning() { ((TuningView)TuningPage.Children[0]).SmokeTest(); }

    /// <summary>
    /// Shows the atlas without signing in; its back action does nothing.
    /// </summary>
    public void PreviewAtlas(bool test = false)
    {
        TuningBar.Visibility = GameplayFooter.Visibility = HomePage.Visibility = SettingsPage.Visibility = TuningPage.Visibility = Visibility.Collapsed;
        AtlasPage.Visibility = Visibility.Visible;
        atlasView = new AtlasView("preview-unused", () => { }, true);
        AtlasPage.Children.Add(atlasView);
        if (test) atlasView.SmokeTest();
    }

    /// <summary>
    /// Builds a local build spec whose optional mods and shaders come from an embedded JSON
    /// resource, then shows the tuning view with callbacks that do nothing.
    /// </summary>
    public void PreviewTuning(int tab, bool wizard = false)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream("Ixvonor.Assets.options-preview.json")!;
        using var document = JsonDocument.Parse(stream);
        var build = new BuildSpec("preview", "Копайка · Основная", "Твой мир. Твои люди.", "preview", "26.2", "0.19.3", "guys.ixvonor.example",
            new RuntimeSpec(25, "https://example.com/j.zip", new string('a', 64), 1),
            Array.Empty<FileSpec>(),
            JsonSerializer.Deserialize<ChoiceSpec[]>(document.RootElement.GetProperty("optionalMods"), Api.Json),
            JsonSerializer.Deserialize<ShaderSpec[]>(document.RootElement.GetProperty("shaders"), Api.Json));
        HomePage.Visibility = SettingsPage.Visibility = GameplayFooter.Visibility = TuningBar.Visibility = Visibility.Collapsed;
        TuningPage.Visibility = Visibility.Visible;
        var view = new TuningView(build, (_, _) => { }, () => { }, wizard);
        if (!wizard) view.PreviewTab(tab);
        TuningPage.Children.Add(view);
    }

    /// <summary>Shows a disposable preview without logging in, migrating settings, or downloading anything.</summary>
    public void Preview(bool account = false, bool showSettings = false)
    {
        BuildDetails.Text = "Minecraft 26.2 · Fabric 0.19.3\n6 модов · обновления автоматически";
        // The item is not a BuildSpec, so Build_Changed's type test fails and the preview saves no
        // settings.
        BuildBox.ItemsSource = new[] { new { Name = "Копайка · Основная" } };
        BuildBox.SelectedIndex = 0;
        SetStatus("Войди в аккаунт — остальное установится само.");
        // Play is enabled directly because Buttons needs a catalog, which a preview never has.
        if (account) { Account("Builder_1"); PlayButton.IsEnabled = true; SetStatus("Сборка обновлена. Всё готово к игре."); }
        if (showSettings)
        {
            HomePage.Visibility = Visibility.Collapsed;
            GameplayFooter.Visibility = Visibility.Collapsed;
            SettingsPage.Visibility = Visibility.Visible; MemorySlider.Value = 4096; FolderSetting.Text = @"C:\Games\Ixvonor";
            SkinFeedback.Text = "Скин сохранён. Потяни мышью, чтобы повернуть.";
        }
    }
}
