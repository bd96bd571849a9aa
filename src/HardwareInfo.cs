/*
 * Describes the machine's CPU, GPU, RAM and thread count and turns them into a performance tier
 * and a memory size. Memory builds a baseline from an environment variable, the processor count
 * and GlobalMemoryStatusEx. Detect tries to fill in CPU, GPU name and video memory through a
 * PowerShell CIM query, returning the baseline on any failure or after 12 seconds. Recommend and
 * RecommendedMemory use only the record's fields.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Ixvonor.Launcher;

public record HardwareInfo(string Cpu, string Gpu, int MemoryGb, long VideoMb, int Threads)
{
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool GlobalMemoryStatusEx(ref MemoryStatus status);

    public static HardwareInfo Memory()
    {
        // The API requires Length to hold the struct size. Total bytes are divided by 2^30 and
        // rounded, so 15.9 GiB gives 16. A failed call gives 0, which Recommend's potato rule
        // skips. The GPU placeholder matches Recommend's weak-GPU pattern.
        var status = new MemoryStatus { Length = (uint)Marshal.SizeOf<MemoryStatus>() };
        return new(Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? "Процессор",
            "Видеокарта не определена", GlobalMemoryStatusEx(ref status)
                ? (int)Math.Round(status.Total / 1073741824.0) : 0, 0, Environment.ProcessorCount);
    }
    public static async Task<HardwareInfo> Detect()
    {
        var fallback = Memory();
        try
        {
            // Sorts adapters so that NVIDIA, Radeon RX or Intel Arc names come first, then by
            // AdapterRAM descending, and prints compact JSON with cpu, gpu and ram.
            var script = "[Console]::OutputEncoding=[System.Text.Encoding]::UTF8;$cpu=Get-CimInstance Win32_Processor|Select-Object -First 1;$gpu=Get-CimInstance Win32_VideoController|Sort-Object @{Expression={if($_.Name -match 'NVIDIA|Radeon RX|Intel.*Arc'){1}else{0}}},AdapterRAM -Descending|Select-Object -First 1;@{cpu=$cpu.Name;gpu=$gpu.Name;ram=$gpu.AdapterRAM}|ConvertTo-Json -Compress";
            var start = new ProcessStartInfo("powershell.exe")
            {
                UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
                StandardOutputEncoding = System.Text.Encoding.UTF8
            };
            start.ArgumentList.Add("-NoProfile"); start.ArgumentList.Add("-NonInteractive");
            start.ArgumentList.Add("-Command"); start.ArgumentList.Add(script);
            using var process = Process.Start(start)!;
            // The token bounds both reads and the wait; cancelling throws into the inner catch,
            // which kills the process.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            var output = process.StandardOutput.ReadToEndAsync(cts.Token);
            // Both streams are read at once so that a full stderr pipe cannot stall the process.
            var error = process.StandardError.ReadToEndAsync(cts.Token);
            try
            {
                await process.WaitForExitAsync(cts.Token);
                await error;
                using var doc = JsonDocument.Parse(await output);
                return fallback with
                {
                    Cpu = doc.RootElement.GetProperty("cpu").GetString() ?? fallback.Cpu,
                    Gpu = doc.RootElement.GetProperty("gpu").GetString() ?? fallback.Gpu,
                    VideoMb = doc.RootElement.GetProperty("ram").ValueKind == JsonValueKind.Number ? doc.RootElement.GetProperty("ram").GetInt64() / 1048576 : 0
                };
            }
            catch
            {
                if (!process.HasExited) process.Kill();
                return fallback;
            }
        }
        catch { return fallback; }
    }
    public string Recommend()
    {
        var weakGpu = Regex.IsMatch(Gpu, @"Intel.*(HD|UHD|Iris)|Vega [0-9]|Radeon.*Graphics|Microsoft|не определена", RegexOptions.IgnoreCase);
        // Only a known RAM of at most 4 GB forces potato here.
        if (MemoryGb > 0 && MemoryGb <= 4) return "potato";
        if (weakGpu) return MemoryGb < 12 || Threads < 8 ? "potato" : "weak";
        if (MemoryGb < 12 || Threads < 6) return "weak";
        // Strong needs a listed RTX or RX model, at least 16 GB and 8 threads. An RTX 3060 with 8
        // GB is medium; an RTX 4070 with 32 GB and 16 threads is strong.
        return !Regex.IsMatch(Gpu, @"RTX\s*(30[6789]|40[6789]|50[6789])|RX\s*(6[789]|7[789]|9[0789])", RegexOptions.IgnoreCase) || MemoryGb < 16 || Threads < 8 ? "medium" : "strong";
    }
    /// <summary>
    /// Above 12 GB gives 4096 MB and 9–12 GB gives 3072; anything lower, including an unknown 0,
    /// gives 2048.
    /// </summary>
    public int RecommendedMemory() => MemoryGb > 8 ? (MemoryGb > 12 ? 4096 : 3072) : 2048;
    /// <summary>
    /// Field order must match the Windows MEMORYSTATUSEX layout; Total is installed physical memory
    /// in bytes.
    /// </summary>
    private struct MemoryStatus
    { public uint Length; public uint Load; public ulong Total; public ulong Available; public ulong PageTotal; public ulong PageAvailable; public ulong VirtualTotal; public ulong VirtualAvailable; public ulong Extended; }
}
