/*
 * Turns a catalog build into a ready-to-start Java process through two calls that must run in this
 * order. Prepare locks the build's game folder and makes sure the Java runtime is present. It then
 * downloads or checks every selected file, removes optional mod jars that are switched off, writes
 * the graphics, server-list and Java argument files, and returns a LaunchPlan that holds the lock.
 * LaunchPrepared asks the site for a launch ticket, puts it into the process environment and
 * starts the game, passing the lock on. If either call throws, the lock is released before the
 * exception moves on.
 */
using System.Diagnostics;
using System.IO;

namespace Ixvonor.Launcher;

/// <summary>Prepares a build's game folder and starts the game from it.</summary>
public sealed class Minecraft(IProgress<string> progress, CancellationToken ct)
{
    const string MainClass = "net.fabricmc.loader.impl.launch.knot.KnotClient";

    public async Task<LaunchPlan> Prepare(BuildSpec build, Settings settings, string nick)
    {
        var game = Paths.Safe(settings.Folder, build.Id);
        Directory.CreateDirectory(Paths.Safe(game, ".ixvonor"));
        FileStream lease;
        // The exclusive lease keeps a second launcher or a running game off the same folder.
        try { lease = new FileStream(Paths.Safe(game, ".ixvonor/game.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
        catch (IOException) { throw new IOException("Папка этой сборки уже занята: игра запущена или готовится в другом окне."); }
        try
        {
            progress.Report("Проверяем Java…");
            var java = Paths.Safe(await Runtime(build.Java), "bin/javaw.exe");
            var prefs = GamePreferences.Load(build.Id);
            var effective = prefs.Effective(build);
            var files = effective.Files.ToList();
            // The chosen shader's file is downloaded along with the rest but is added only to
            // files, not to effective.Files, so it never reaches the class path built below.
            if ((build.Shaders ?? []).FirstOrDefault(s => s.Id == prefs.Shader) is { } shader) files.Add(shader.File);
            for (var i = 0; i < files.Count; i++)
            {
                ct.ThrowIfCancellationRequested();
                progress.Report($"Проверяем файлы сборки: {i + 1} из {files.Count}…");
                await Download.FileAsync(files[i].Url, Paths.Safe(game, files[i].Path), files[i].Sha256, files[i].Size, progress, ct);
            }
            // When the current preferences leave out an optional mod, its jar is deleted if
            // present, so a mod switched off earlier does not stay in the folder.
            foreach (var mod in build.OptionalMods ?? [])
            {
                var jar = Paths.Safe(game, mod.File.Path);
                if (!effective.Files.Contains(mod.File) && File.Exists(jar)) File.Delete(jar);
            }
            progress.Report("Применяем настройки графики…");
            GraphicsFiles.Apply(build, prefs, game);
            if (ServerList.Ensure(game, build) is { } message) progress.Report(message);
            // Only jars outside mods/ go on the class path, in catalog order; jars under mods/ are
            // left out of it.
            var classPath = effective.Files.Where(f => f.Path.EndsWith(".jar") && !f.Path.StartsWith("mods/")).Select(f => Paths.Safe(game, f.Path));
            var arguments = Paths.Safe(game, ".ixvonor/java-arguments.txt");
            await JavaArguments.Write(arguments, [
                $"-Xmx{settings.MemoryMb}M", "-cp", string.Join(Path.PathSeparator, classPath), MainClass,
                "--username", nick, "--version", build.Minecraft, "--gameDir", game,
                "--assetsDir", Paths.Safe(game, "assets"), "--quickPlayMultiplayer", build.Server
            ], ct);
            var start = new ProcessStartInfo(java)
            {
                WorkingDirectory = game, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The leading @ makes the java launcher read its arguments from the file written
            // above, instead of taking them all on the command line.
            start.ArgumentList.Add("@" + arguments);
            // From here on the LaunchPlan owns the lease; the catch below disposes it only when
            // preparation has failed.
            return new LaunchPlan(start, game, lease);
        }
        catch
        {
            lease.Dispose();
            throw;
        }
    }

    /// <summary>Java is unpacked once per archive hash; a half-unpacked runtime is never used.</summary>
    async Task<string> Runtime(RuntimeSpec java)
    {
        // The folder is named after the archive's SHA-256, which Validate limits to 64 hex digits.
        // A new runtime archive therefore gets a new folder, and an unchanged one is reused.
        var folder = Paths.Safe(Paths.Home, $"runtimes/{java.Sha256}");
        if (File.Exists(Paths.Safe(folder, "bin/javaw.exe"))) return folder;
        var zip = Paths.Safe(Paths.Home, $"runtimes/{java.Sha256}.zip");
        await Download.FileAsync(java.Url, zip, java.Sha256, java.Size, progress, ct);
        progress.Report("Распаковываем Java…");
        // The archive is unpacked into a staging folder first. The runtime folder appears only
        // through the final move, after javaw.exe has been found, so a crash during extraction
        // leaves nothing that passes the check above.
        var stage = folder + ".staging";
        if (Directory.Exists(stage)) Directory.Delete(stage, true);
        // Extraction runs on a worker thread, with a cap of 2,000,000,000 bytes on the total
        // unpacked size.
        await Task.Run(() => Paths.Extract(zip, stage, 2_000_000_000), ct);
        if (!File.Exists(Paths.Safe(stage, "bin/javaw.exe"))) throw new InvalidDataException("В архиве Java нет bin/javaw.exe.");
        // A leftover folder without javaw.exe is removed first, because Directory.Move fails when
        // the target already exists.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.Move(stage, folder);
        File.Delete(zip);
        return folder;
    }

    public async Task<GameProcess> LaunchPrepared(LaunchPlan plan, string server, string token)
    {
        try
        {
            progress.Report("Получаем пропуск на сервер…");
            var ticket = await Api.Call("/api/launcher/ticket", new { server }, token, ct);
            // Changes to the environment of the start info reach only the child process, not the
            // launcher's own environment.
            plan.Start.Environment["IXVONOR_LAUNCH_TICKET"] = ticket.GetProperty("ticket").GetString();
            plan.Start.Environment["IXVONOR_LAUNCH_SESSION"] = ticket.GetProperty("session").GetString();
            progress.Report("Запускаем Minecraft…");
            return GameProcess.Start(plan.Start, Paths.Safe(plan.Game, ".ixvonor/launcher-game.log"), plan.Lease);
        }
        catch
        {
            // On success the lease goes on to GameProcess.Start; the plan is disposed here only on
            // failure.
            plan.Dispose();
            throw;
        }
    }
}
