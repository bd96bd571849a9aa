/*
 * Holds the launcher's path rules. Home is a per-user folder under local application data. Safe
 * resolves a relative path and refuses anything outside its root. Atomic replaces a text file
 * through a temporary file, and Extract unpacks a zip through Safe with a cap on the total size.
 */
using System.IO;
using System.IO.Compression;

namespace Ixvonor.Launcher;

public static class Paths
{
    public static string Home { get; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Ixvonor");

    /// <summary>
    /// The full path of relative under root; a rooted path or one that leaves root is refused.
    /// </summary>
    public static string Safe(string root, string relative)
    {
        if (string.IsNullOrEmpty(relative) || Path.IsPathRooted(relative))
            throw new InvalidDataException("Недопустимый путь: " + relative);
        var full = Path.GetFullPath(root);
        var path = Path.GetFullPath(Path.Combine(full, relative));
        // The separator at the end of the prefix stops a sibling such as root "games2" from
        // passing for root "games". It also means that "." is refused, because it resolves to the
        // root itself.
        var prefix = Path.EndsInDirectorySeparator(full) ? full : full + Path.DirectorySeparatorChar;
        // On Windows paths compare without regard to case; on other systems case counts.
        if (!path.StartsWith(prefix, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            throw new InvalidDataException("Недопустимый путь: " + relative);
        return path;
    }

    public static void Atomic(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        // A new GUID on each call keeps two writers of the same file from using the same temp
        // name.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temp, text);
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }

    public static void Extract(string zip, string folder, long maxBytes)
    {
        using var archive = ZipFile.OpenRead(zip);
        long total = 0;
        foreach (var entry in archive.Entries)
        {
            // Declared lengths are summed before the entry is written, so an archive whose entries
            // together exceed maxBytes fails at the first entry that crosses the limit.
            total += entry.Length;
            if (total > maxBytes) throw new InvalidDataException("Архив слишком большой.");
            var target = Safe(folder, entry.FullName);
            if (entry.FullName.EndsWith('/')) { Directory.CreateDirectory(target); continue; }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            using var input = entry.Open();
            using var output = File.Create(target);
            // The declared length is not trusted: copying stops past it.
            var buffer = new byte[81920];
            long written = 0;
            for (int read; (read = input.Read(buffer)) > 0;)
            {
                written += read;
                if (written > entry.Length) throw new InvalidDataException("Архив повреждён.");
                output.Write(buffer, 0, read);
            }
            // Zips made on Unix keep the file mode, so an extracted runtime stays executable there.
            if (!OperatingSystem.IsWindows() && (entry.ExternalAttributes >> 16 & 0x1FF) is var mode and not 0)
                File.SetUnixFileMode(target, (UnixFileMode)mode);
        }
    }
}
