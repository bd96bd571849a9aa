/*
 * Starts the launcher: preview or test arguments render the main window offscreen and exit,
 * updater arguments are handed to Updater, and otherwise one instance is allowed per session. A
 * second start signals a named session-local event and quits; the running instance waits on that
 * event on the thread pool and brings its window forward. OnExit releases the wait, the event and
 * the instance lock that OnStartup acquired.
 */
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

namespace Ixvonor.Launcher;

public partial class App : Application
{
    const string ActivateEvent = "Local\\Ixvonor-Activate";

    EventWaitHandle? wake;
    RegisteredWaitHandle? watcher;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Only exactly two arguments, a known mode followed by an output path, select preview
        // mode, which skips the instance lock.
        if (e.Args.Length == 2 && e.Args[0] is "--preview" or "--preview-account" or "--preview-settings" or "--preview-tuning"
            or "--preview-mods" or "--preview-shaders" or "--preview-wizard" or "--test-tuning" or "--preview-atlas" or "--test-atlas")
        {
            RunPreview(e.Args[0], e.Args[1]);
            Shutdown();
            return;
        }
        // When Updater handles the arguments, the process exits without a window.
        if (Updater.Dispatch(e.Args))
        {
            Shutdown();
            return;
        }
        if (!InstanceLock.Acquire())
        {
            try
            {
                // Throws if the first instance has not yet created the event; the signal is then
                // silently dropped.
                using var existing = EventWaitHandle.OpenExisting(ActivateEvent);
                existing.Set();
            }
            catch { }
            Shutdown();
            return;
        }
        var main = new MainWindow(false);
        MainWindow = main;
        main.Show();
        try { Updater.RefreshIcon(); }
        catch { }
        // Auto-reset, so each Set wakes the watcher once; it is created after the window is shown,
        // so the callback always has a window to restore.
        wake = new EventWaitHandle(false, EventResetMode.AutoReset, ActivateEvent);
        // Timeout -1 waits forever, and executeOnlyOnce false re-arms after every signal; the
        // callback runs on a pool thread, so window calls are marshalled to the dispatcher.
        watcher = ThreadPool.RegisterWaitForSingleObject(wake, (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            main.Show();
            main.WindowState = WindowState.Normal;
            main.Activate();
        })), null, -1, false);
        Updater.MarkReady(e.Args);
    }

    void RunPreview(string mode, string output)
    {
        // Placed far offscreen and not activated, so rendering for a screenshot never appears to
        // the user.
        var window = new MainWindow(true)
        {
            WindowStartupLocation = WindowStartupLocation.Manual,
            Left = -20000d,
            Top = -20000d,
            ShowInTaskbar = false,
            ShowActivated = false
        };
        window.Preview(mode != "--preview", mode == "--preview-settings");
        if (mode == "--preview-atlas") window.PreviewAtlas(false);
        if (mode == "--test-atlas")
        {
            window.PreviewAtlas(true);
            // Test modes write a marker text file instead of a PNG.
            File.WriteAllText(output, "ATLAS_NATIVE_UI_OK search and recipient selection");
            return;
        }
        if (mode == "--preview-tuning") window.PreviewTuning(0, false);
        if (mode == "--preview-mods") window.PreviewTuning(1, false);
        if (mode == "--preview-shaders") window.PreviewTuning(2, false);
        if (mode == "--preview-wizard") window.PreviewTuning(0, true);
        if (mode == "--test-tuning")
        {
            window.PreviewTuning(0, false);
            window.TestTuning();
            File.WriteAllText(output, "TUNING_UI_TESTS_OK preset, custom slider, mods, shader, wizard summary");
            return;
        }
        window.Show();
        // Invoking an empty action at ApplicationIdle returns only after pending layout and render
        // work has run.
        Dispatcher.Invoke(() => { }, DispatcherPriority.ApplicationIdle);
        var root = (FrameworkElement)window.Content;
        root.Width = 1056d;
        root.Height = 678d;
        root.Measure(new Size(1120d, 730d));
        root.Arrange(new Rect(0d, 0d, 1120d, 730d));
        root.UpdateLayout();
        // Fills the 1120 by 730 canvas with a solid background first, then draws the root scaled
        // by Stretch.Fill to cover the same area.
        var bitmap = new RenderTargetBitmap(1120, 730, 96d, 96d, PixelFormats.Pbgra32);
        var background = new DrawingVisual();
        using (var draw = background.RenderOpen())
            draw.DrawRectangle(new SolidColorBrush(Color.FromRgb(16, 19, 21)), null, new Rect(0d, 0d, 1120d, 730d));
        bitmap.Render(background);
        var content = new DrawingVisual();
        using (var draw = content.RenderOpen())
            draw.DrawRectangle(new VisualBrush(root) { Stretch = Stretch.Fill }, null, new Rect(0d, 0d, 1120d, 730d));
        bitmap.Render(content);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using var file = File.Create(output);
        encoder.Save(file);
    }

    protected override void OnExit(ExitEventArgs e)
    {
        watcher?.Unregister(null);
        wake?.Dispose();
        InstanceLock.Release();
        base.OnExit(e);
    }
}
