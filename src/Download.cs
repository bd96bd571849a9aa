/*
 * Fetches catalog files to disk and checks each step. Validate rejects an entry whose URL is not
 * absolute http or https, whose SHA-256 is not 64 lowercase hex digits, or whose size is not
 * positive. FileAsync skips the download when the target already has the right size and hash.
 * Otherwise it streams into a sibling .download file, holds the transfer to the exact catalog
 * size, verifies the hash, and only then replaces the target. Callers also use Hash to check files
 * that are already on disk.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.RegularExpressions;

namespace Ixvonor.Launcher;

public static class Download
{
    /// <summary>
    /// The timeout is infinite, so a long transfer ends only through its cancellation token, never
    /// after a fixed time.
    /// </summary>
    static readonly HttpClient client = new() { Timeout = Timeout.InfiniteTimeSpan };

    public static void Validate(string url, string sha256, long size)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https") ||
            !Regex.IsMatch(sha256 ?? "", "^[a-f0-9]{64}$") || size <= 0)
            throw new InvalidDataException("Некорректный файл в каталоге: " + url);
    }

    public static string Hash(string file, string algorithm)
    {
        using var stream = File.OpenRead(file);
        // The hash comes out as lowercase hex, so it compares directly with the lowercase hashes
        // that Validate demands.
        return Convert.ToHexStringLower(CryptographicOperations.HashData(new HashAlgorithmName(algorithm), stream));
    }

    /// <summary>
    /// Keeps a file already in place with the right size and hash; otherwise downloads beside it,
    /// checks size and SHA-256, then moves it into place.
    /// </summary>
    public static async Task FileAsync(string url, string path, string sha256, long size, IProgress<string>? progress, CancellationToken ct)
    {
        Validate(url, sha256, size);
        var name = Path.GetFileName(path);
        // A file that is already in place costs one size check and one hash pass; a size mismatch
        // skips the hashing.
        if (File.Exists(path) && new FileInfo(path).Length == size && Hash(path, "SHA256") == sha256) return;
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        var temp = path + ".download";
        try
        {
            // ResponseHeadersRead returns as soon as the headers arrive, so the body streams
            // through the buffer and is not held whole in memory.
            using (var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                if (!response.IsSuccessStatusCode) throw new IOException($"Не удалось скачать {name}: ошибка {(int)response.StatusCode}.");
                using var input = await response.Content.ReadAsStreamAsync(ct);
                using var output = File.Create(temp);
                var buffer = new byte[81920];
                long total = 0, reported = -1;
                for (int read; (read = await input.ReadAsync(buffer, ct)) > 0;)
                {
                    total += read;
                    if (total > size) throw new InvalidDataException($"Файл {name} больше, чем указано в каталоге.");
                    await output.WriteAsync(buffer.AsMemory(0, read), ct);
                    // A progress message is sent only when the percentage enters a new band of
                    // ten. For a size of 1000, totals of 250 and 290 both fall in band 2, so only
                    // the first of them reports (25%).
                    var percent = total * 100 / size;
                    if (progress is not null && percent / 10 != reported / 10) { reported = percent; progress.Report($"Загружаем {name}: {percent}%"); }
                }
                if (total != size) throw new InvalidDataException($"Файл {name} скачался не полностью.");
            }
            if (Hash(temp, "SHA256") != sha256) throw new InvalidDataException($"Файл {name} повреждён: контрольная сумма не совпала.");
            // Move overwrites the target. After it the temp file no longer exists, so the finally
            // block deletes a temp file only when the transfer or a check failed.
            File.Move(temp, path, true);
        }
        finally { if (File.Exists(temp)) File.Delete(temp); }
    }
}
