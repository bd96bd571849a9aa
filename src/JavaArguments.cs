/*
 * Writes Java arguments to a file, one quoted value per line, in the Windows ANSI code page.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixvonor.Launcher;

public static class JavaArguments
{
    [DllImport("kernel32.dll")]
    static extern uint GetACP();

    public static Encoding NativeEncoding()
    {
        // Legacy code pages need this provider. The exception fallbacks make characters that can't
        // be represented throw instead of becoming substitutes.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        int code = (int)GetACP();
        return code == 65001 ? new UTF8Encoding(false, true) : Encoding.GetEncoding(code, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback);
    }

    public static async Task Write(string file, IEnumerable<string> arguments, CancellationToken ct)
    {
        // Backslashes are escaped before quotes, so the backslashes added for quotes aren't
        // doubled: C:\a"b becomes "C:\\a\"b".
        var lines = arguments.Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"");
        try
        {
            await File.WriteAllLinesAsync(file, lines, NativeEncoding(), ct);
        }
        catch (EncoderFallbackException)
        {
            throw new InvalidDataException("В пути к игре есть символы, которые Java не может прочитать в системной кодировке Windows.");
        }
    }
}
