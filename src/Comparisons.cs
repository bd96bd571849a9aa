/*
 * Shows before/after screenshots of a shader for one scene and runs the launcher's self-update.
 * ShaderComparison stacks the two images and clips the top one with a slider. It loads pairs the
 * user picks, or downloads published ones, into a folder per build, shader and scene. Updater
 * hands off to a newer hash-checked release named in active.json, or downloads, stages and
 * verifies one. It starts the new release and rewrites active.json only after that process
 * confirms its version through a ready file, which MarkReady writes. It also keeps a desktop
 * shortcut pointed at a bootstrap copy of the executable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Color = System.Windows.Media.Color;

namespace Ixvonor.Launcher;

/// <summary>
/// The after image sits above the before image, so clipping it to the right of the slider reveals
/// before on the left.
/// </summary>
public sealed class ShaderComparison : StackPanel
{
    private readonly string rootFolder;
    /// <summary>
    /// Only folder follows the chosen scene; rootFolder stays fixed for the panel's lifetime.
    /// </summary>
    private string folder;
    private string currentScene = "village";
    private readonly ShaderSpec shader;
    private readonly Image before = new() { Stretch = Stretch.UniformToFill };
    private readonly Image after = new() { Stretch = Stretch.UniformToFill };
    private readonly Grid scene = new() { Height = 280, ClipToBounds = true, Background = new SolidColorBrush(Color.FromRgb(16, 21, 18)) };
    private readonly TextBlock empty = new() { Text = "Добавь снимки, чтобы примерить шейдер", Foreground = Brushes.Gray, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly Slider split = new() { Minimum = 0, Maximum = 100, Value = 50, Margin = new Thickness(0, 16, 0, 10) };

    public ShaderComparison(string build, ShaderSpec shader)
    {
        this.shader = shader;
        rootFolder = Paths.Safe(Paths.Home, $"comparisons/{build}/{shader.Id}");
        folder = Paths.Safe(rootFolder, currentScene);
        Children.Add(new TextBlock { Text = $"{shader.Name} · до / после", FontSize = 22, Margin = new Thickness(0,0,0,14) });
        Children.Add(new TextBlock { Text =  "Настоящие снимки одного места и ракурса. Превью показывает внешность, не FPS.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,0,0,16) });
        ComboBox scenes = new() { ItemsSource = new Dictionary<string,string>{{"village","Деревня днём"},{"night","Дом ночью"},{"cave","Пещера"},{"water","Вода на закате"}}.ToArray(), DisplayMemberPath = "Value", SelectedValuePath = "Key", SelectedValue = "village", Margin = new Thickness(0,0,0,14) };
        // Scene and folder are updated before Display and Published run, because both read these
        // fields.
        scenes.SelectionChanged += (_, _) => { currentScene = (string)scenes.SelectedValue; folder = Paths.Safe(rootFolder, currentScene); Display(); _ = Published(); };
        Children.Add(scenes);
        scene.Children.Add(before);
        scene.Children.Add(after);
        Children.Add(scene);
        Children.Add(split);
        // The clip is also recomputed on resize, since ActualWidth is 0 until layout and the clip
        // uses absolute pixels.
        split.ValueChanged += (_, _) => UpdateClip();
        scene.SizeChanged += (_, _) => UpdateClip();
        Children.Add(new TextBlock { Text = "Слева — обычная игра. Справа — выбранный шейдер.", Margin = new Thickness(0,0,0,16) });
        Button add = new() { Content = "Добавить пару снимков…", HorizontalAlignment = HorizontalAlignment.Left };
        add.Click += (_, _) =>
        {
            try
            {
                // One dialog is reused for both picks; cancelling either pick returns before
                // anything is written.
                OpenFileDialog first = new() { Title = "Первый снимок: без шейдеров", Filter = "Изображения|*.png;*.jpg;*.jpeg" };
                if (first.ShowDialog() != true) return;
                BitmapSource a = Load(first.FileName);
                first.Title = "Второй снимок: тот же ракурс с шейдером";
                if (first.ShowDialog() != true) return;
                BitmapSource b = Load(first.FileName);
                // Matching sizes keep the clip boundary on the same spot in both shots.
                if (a.PixelWidth != b.PixelWidth || a.PixelHeight != b.PixelHeight) throw new InvalidDataException("Размеры двух снимков должны совпадать.");
                Directory.CreateDirectory(folder);
                // Both files are re-encoded as PNG whatever the source format, replacing any
                // existing pair for this scene.
                Save(a, Paths.Safe(folder, "before.png")); Save(b, Paths.Safe(folder, "after.png"));
                Display();
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "Копайка"); }
        };
        Children.Add(add);
        Children.Add(new TextBlock { Text="Снимки вашего мира пока не добавлены. Пара хранится на этом компьютере отдельно для каждого шейдера.", TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,16,0,0), Foreground=Brushes.Gray });
        Display();
        _ = Published();
    }

    private void Display()
    {
        // Cleared first, so a scene with only one of the two files shows the placeholder rather
        // than a stale image.
        before.Source = after.Source = null;
        string a = Paths.Safe(folder, "before.png"), b = Paths.Safe(folder, "after.png");
        if (File.Exists(a) && File.Exists(b))
        {
            scene.Children.Remove(empty);
            before.Source = Load(a); after.Source = Load(b); split.IsEnabled = true;
        }
        else { split.IsEnabled = false; if (!scene.Children.Contains(empty)) scene.Children.Add(empty); }
        UpdateClip();
    }

    private async Task Published()
    {
        // Snapshots are taken because the user can switch scenes during the awaits; later checks
        // compare currentScene with the snapshot so a finished download for an old scene does not
        // redraw the new one.
        string requested = currentScene, requestedFolder = folder;
        // A null preview list is treated as empty, so the method returns without downloading.
        PreviewPair? pair = (shader.Previews ?? []).FirstOrDefault(p => p.Scene == requested);
        // A pair already in place, the user's own or one fetched earlier, is kept.
        if (pair == null || (File.Exists(Paths.Safe(requestedFolder, "before.png")) && File.Exists(Paths.Safe(requestedFolder, "after.png")))) return;
        try
        {
            Directory.CreateDirectory(requestedFolder);
            // If the second download fails, before.png may remain alone; Display needs both files,
            // and a later call sees an incomplete pair and downloads again.
            await Download.FileAsync(pair.Before.Url, Paths.Safe(requestedFolder, "before.png"), pair.Before.Sha256, pair.Before.Size, null, CancellationToken.None);
            await Download.FileAsync(pair.After.Url, Paths.Safe(requestedFolder, "after.png"), pair.After.Sha256, pair.After.Size, null, CancellationToken.None);
            if (currentScene == requested) Display();
        }
        catch { if (currentScene == requested) empty.Text = "Не удалось загрузить снимки. Можно добавить свою пару."; }
    }
    /// <summary>
    /// Example: width 600 and slider 30 give a clip from x=180 with width 420, so 30% shows before
    /// and 70% shows after.
    /// </summary>
    private void UpdateClip() => after.Clip = new RectangleGeometry(new Rect(scene.ActualWidth * split.Value / 100, 0, scene.ActualWidth * (100 - split.Value) / 100, scene.ActualHeight));

    private static BitmapSource Load(string file)
    {
        // The 16 MiB size limit is checked before decoding; the pixel limit can only be checked
        // after.
        if (new FileInfo(file).Length > 16_777_216) throw new InvalidDataException("Снимок: до 16 МБ.");
        using FileStream stream = File.OpenRead(file);
        // OnLoad decodes the whole stream now, so the using can close the file, and Freeze makes
        // the frame immutable.
        BitmapFrame frame = BitmapFrame.Create(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad);
        if (frame.PixelWidth > 4096 || frame.PixelHeight > 4096) throw new InvalidDataException("Снимок: до 4096×4096.");
        frame.Freeze(); return frame;
    }
    private static void Save(BitmapSource image, string file)
    {
        PngBitmapEncoder encoder = new(); encoder.Frames.Add(BitmapFrame.Create(image));
        using FileStream stream = File.Create(file); encoder.Save(stream);
    }
}

public static class Updater
{
    public static string Version => BuildInfo.Version;
    private static string Root => Path.Combine(Paths.Home, "launcher");

    /// <summary>
    /// Returns true only when a newer release passed the hash check and was started. The --managed
    /// flag marks a process that was already started that way and stops a second hand-off. Any
    /// failure, such as a missing or unreadable active.json, returns false.
    /// </summary>
    public static bool Dispatch(string[] args)
    {
        if (args.Contains("--managed")) return false;
        try
        {
            Catalog c = SignedCatalog.Read(File.ReadAllText(Path.Combine(Root, "active.json")));
            string exe = Paths.Safe(Root, $"releases/{c.Launcher.Version}/Ixvonor.exe");
            // Example: active 1.4.0 against running 1.3.2 hands off; 1.3.2 against 1.3.2 does not.
            // The executable hash is rechecked on every start.
            if (System.Version.Parse(c.Launcher.Version) <= System.Version.Parse(Version) || !File.Exists(exe) || Download.Hash(exe, "SHA256") != c.Launcher.ExeSha256) return false;
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(exe, "--managed") { UseShellExecute=false });
            return true;
        }
        catch { return false; }
    }
    /// <summary>
    /// The running executable is copied only if no bootstrap exists; an existing copy is never
    /// replaced.
    /// </summary>
    public static void InstallBootstrap()
    {
        string target = Path.Combine(Root, "Ixvonor.exe");
        Directory.CreateDirectory(Root);
        if (!File.Exists(target)) File.Copy(Environment.ProcessPath!, target);
    }
    public static async Task<bool> Apply(Catalog c, string envelope, System.IProgress<string> progress, CancellationToken ct)
    {
        // Returns false without touching disk unless the catalog offers a strictly newer version.
        if (System.Version.Parse(c.Launcher.Version) <= System.Version.Parse(Version)) return false;
        InstallBootstrap(); progress.Report("Обновляем лаунчер…");
        string zip = Paths.Safe(Root, $"downloads/{c.Launcher.Version}.zip");
        await Download.FileAsync(c.Launcher.Url, zip, c.Launcher.Sha256, c.Launcher.Size, progress, ct);
        string stage = Paths.Safe(Root, $"releases/{c.Launcher.Version}.staging"), dest = Paths.Safe(Root, $"releases/{c.Launcher.Version}");
        // A staging folder left by an earlier failed attempt is removed so extraction starts
        // empty.
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        Directory.CreateDirectory(stage);
        await Task.Run(() => Paths.Extract(zip, stage, 500_000_000), ct);
        string exe = Paths.Safe(stage, "Ixvonor.exe");
        // The executable is hashed before it replaces the release folder, so a bad archive never
        // reaches dest.
        if (!File.Exists(exe) || Download.Hash(exe, "SHA256") != c.Launcher.ExeSha256) throw new InvalidDataException("Обновление лаунчера повреждено.");
        if (Directory.Exists(dest)) Directory.Delete(dest, true);
        Directory.Move(stage, dest);
        // A random name per attempt keeps an old ready file from being taken as confirmation.
        string ready = Paths.Safe(Root, $"ready-{Guid.NewGuid():N}.txt");
        var start = new System.Diagnostics.ProcessStartInfo(Path.Combine(dest, "Ixvonor.exe")) { UseShellExecute = false };
        start.ArgumentList.Add("--managed"); start.ArgumentList.Add("--ready"); start.ArgumentList.Add(ready);
        // The lock is released so the new process can take it, and taken back if the process
        // cannot start.
        InstanceLock.Release();
        System.Diagnostics.Process process;
        try { process = System.Diagnostics.Process.Start(start) ?? throw new IOException(); }
        catch { InstanceLock.Acquire(); throw; }
        try
        {
            bool committed = false;
            try
            {
                // Polls 80 times at 250 ms, about 20 seconds, and stops early if the new process
                // exits.
                for (int i = 0; i < 80; i++)
                {
                    if (File.Exists(ready))
                    {
                        if (File.ReadAllText(ready) != c.Launcher.Version) throw new InvalidDataException("Версия обновления не совпала. Сохранили рабочий лаунчер.");
                        File.Delete(ready);
                        // active.json is rewritten only after the new version confirms itself, so
                        // any failure leaves the previous catalog for Dispatch.
                        Paths.Atomic(Path.Combine(Root, "active.json"), envelope);
                        committed = true;
                        return true;
                    }
                    if (process.HasExited) break;
                    await Task.Delay(250, ct);
                }
                throw new IOException("Новая версия не запустилась. Оставили рабочий лаунчер.");
            }
            finally
            {
                // On every failure, including cancellation during Task.Delay, the new process is
                // killed and the lock retaken.
                if (!committed)
                {
                    if (!process.HasExited) { process.Kill(); process.WaitForExit(); }
                    InstanceLock.Acquire();
                }
            }
        }
        finally
        {
            process.Dispose();
        }
    }
    /// <summary>
    /// Accepts only a ready- file directly inside Root: the full-path comparison rejects any path
    /// that resolves elsewhere. It writes this build's Version, which Apply compares with the
    /// catalog.
    /// </summary>
    public static void MarkReady(string[] args)
    {
        int i = Array.IndexOf(args, "--ready");
        if (i < 0 || i + 1 >= args.Length) return;
        string file = Paths.Safe(Root, Path.GetFileName(args[i + 1]));
        if (Path.GetFullPath(file) != Path.GetFullPath(args[i + 1]) || !Path.GetFileName(file).StartsWith("ready-"))
            throw new InvalidDataException();
        Paths.Atomic(file, Version);
    }
    /// <summary>
    /// Rewrites the shortcut only when the user already has one on the desktop.
    /// </summary>
    public static void RefreshIcon()
    {
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Копайка.lnk");
        if (File.Exists(desktop)) Shortcut();
    }
    public static void Shortcut()
    {
        InstallBootstrap();
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell") ?? throw new IOException())!;
        dynamic link = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "Копайка.lnk"));
        // The target is the bootstrap in Root rather than a versioned release folder, so the link
        // stays valid across updates.
        link.TargetPath = Path.Combine(Root, "Ixvonor.exe"); link.WorkingDirectory = Root; link.Description = "Лаунчер Копайки";
        // Each version writes its own icon file once; later calls reuse it.
        string icon = Paths.Safe(Root, $"icons/{Version}.ico");
        Directory.CreateDirectory(Path.GetDirectoryName(icon)!);
        if (!File.Exists(icon))
        {
            using Stream asset = typeof(Updater).Assembly.GetManifestResourceStream("Ixvonor.Assets.Ixvonor.ico") ?? throw new IOException("Нет иконки лаунчера.");
            using FileStream output = File.Create(icon);
            asset.CopyTo(output);
        }
        // The ",0" suffix selects the first icon in the file.
        link.IconLocation = icon + ",0"; link.Save();
    }
}
