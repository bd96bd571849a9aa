/*
 * Starts the Java game process, copies its standard output and error line by line into a UTF-8 log
 * file, and returns the process with a task that ends with its exit code. Both readers and the
 * final exit line share one lock and one open writer. The writer and the caller's lease stay open
 * until the process exits and both streams are drained, and then they are disposed together.
 * Failure turns an exit code into a message for the player.
 */
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Ixvonor.Launcher;

public sealed record GameProcess(Process Process, Task<int> Completion, string LogPath)
{
    public static GameProcess Start(ProcessStartInfo start, string logPath, IDisposable lease)
    {
        var log = new StreamWriter(logPath, false, new UTF8Encoding(false))
        {
            AutoFlush = true
        };
        // Guards the writer and the size counter, because the out and err readers call Line at the
        // same time.
        var gate = new object();
        long written = 0;
        bool truncated = false;
        // Launch secrets are taken from the child's environment. Missing or empty ones are
        // dropped, so Replace never gets an empty pattern.
        var credentials = new[] { "IXVONOR_LAUNCH_TICKET", "IXVONOR_LAUNCH_SESSION" }
            .Select(key => start.Environment.TryGetValue(key, out var value) ? value : null)
            .Where(value => !string.IsNullOrEmpty(value))
            .ToArray();
        void Line(string line)
        {
            lock (gate)
            {
                // The limit is checked before writing, so the line that crosses it is still
                // logged. Only later lines are skipped, and the notice is written once.
                if (written > 16_000_000)
                {
                    if (!truncated)
                    {
                        log.WriteLine("[launcher] Вывод слишком большой; дальнейшие строки пропущены.");
                        truncated = true;
                    }
                    return;
                }
                foreach (var credential in credentials)
                    line = line.Replace(credential!, "[PRIVATE-CREDENTIAL]", StringComparison.Ordinal);
                log.WriteLine(line);
                // Estimates two bytes per character, so a 100-character line adds 200.
                written += line.Length * 2;
            }
        }
        async Task Pipe(StreamReader stream, string label)
        {
            while (true)
            {
                var line = await stream.ReadLineAsync();
                if (line == null) break;
                Line($"[{label}] {line}");
            }
        }
        Line($"[launcher] Копайка {BuildInfo.Version} · {DateTimeOffset.Now:O}");
        Line($"[launcher] {Environment.OSVersion} · {(Environment.Is64BitOperatingSystem ? "x64" : "x86")} · Java: {Path.GetFileName(start.FileName)}");
        try
        {
            // A single @argument names an argument file, which is read only to log the -Xmx heap
            // size. Any error here is ignored so the launch goes on.
            if (start.ArgumentList.Count == 1 && start.ArgumentList[0].StartsWith("@"))
            {
                var text = File.ReadAllText(start.ArgumentList[0][1..]);
                var heap = System.Text.RegularExpressions.Regex.Match(text, @"-Xmx[0-9]+M");
                if (heap.Success) Line("[launcher] Память игры: " + heap.Value);
            }
        }
        catch { }
        var process = new Process { StartInfo = start };
        try
        {
            if (!process.Start()) throw new IOException("Java не запустилась.");
            var stdout = Pipe(process.StandardOutput, "out");
            var stderr = Pipe(process.StandardError, "err");
            async Task<int> Wait()
            {
                try
                {
                    await process.WaitForExitAsync();
                    // Waiting for both readers keeps the last output from being lost when the log
                    // is disposed below.
                    await Task.WhenAll(stdout, stderr);
                    int code = process.ExitCode;
                    // Written directly, past the size cap, so the exit code is always recorded.
                    lock (gate) log.WriteLine($"[launcher] Код завершения: {code} (0x{code:X8}).");
                    return code;
                }
                finally { log.Dispose(); lease.Dispose(); }
            }
            return new GameProcess(process, Wait(), logPath);
        }
        catch (Exception ex)
        {
            Line($"[launcher] Не удалось запустить Java: {ex.Message}");
            log.Dispose();
            lease.Dispose();
            process.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Codes without a specific message show signed decimal and unsigned hex, so -1 appears as
    /// 0xFFFFFFFF.
    /// </summary>
    public static string Failure(int code) => code switch
    {
        unchecked((int)0xC0000005) or unchecked((int)0xC0000409) => "Игра завершилась с ошибкой нативной библиотеки. Нужен журнал или файл hs_err_pid.",
        unchecked((int)0xC0000135) => "Java не нашла нужную системную библиотеку Windows.",
        unchecked((int)0xC000007B) => "Windows не смогла загрузить библиотеку Java: проверь журнал и компоненты Windows.",
        _ => $"Minecraft завершился с кодом {code} (0x{(uint)code:X8}). Открой журнал — там причина."
    };
}
