// Stand-in for Java and the game at once: reads the launcher's @argument file (src/JavaArguments.cs),
// checks the class path and main class, and prints what it was given.
using System.Text;

if (args.Length != 1 || !args[0].StartsWith('@')) return Fail("ожидался один аргумент @файл");
Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
// Java reads an @file in the system code page (the ANSI one on Windows, UTF-8 elsewhere).
var encoding = OperatingSystem.IsWindows() ? Encoding.GetEncoding(0) : Encoding.UTF8;
var list = new List<string>();
foreach (var line in File.ReadAllLines(args[0][1..], encoding))
{
    // Each line must be one whole argument in double quotes here, while Java also takes unquoted
    // arguments and several whitespace-separated arguments on one line.
    if (line.Length < 2 || line[0] != '"' || line[^1] != '"') return Fail("строка без кавычек: " + line);
    var text = new StringBuilder();
    for (int i = 1; i < line.Length - 1; i++) text.Append(line[i] == '\\' && i < line.Length - 2 ? line[++i] : line[i]);
    list.Add(text.ToString());
}
string? Option(string name) => list.IndexOf(name) is var i and >= 0 && i + 1 < list.Count ? list[i + 1] : null;

var cp = Option("-cp") ?? Option("-classpath") ?? "";
if (cp.Length == 0) return Fail("Error: no class path (-cp)");
foreach (var jar in cp.Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
    if (!File.Exists(jar)) return Fail("Error: could not find class path entry " + jar);
const string main = "net.fabricmc.loader.impl.launch.knot.KnotClient";
if (!list.Contains(main)) return Fail($"Error: main class {main} not found in the arguments");

var game = Option("--gameDir") ?? ".";
var options = Path.Combine(game, "options.txt");
var distance = File.Exists(options)
    ? File.ReadLines(options).FirstOrDefault(l => l.StartsWith("renderDistance:"))?["renderDistance:".Length..] : null;
Console.WriteLine($"Memory: {list.FirstOrDefault(a => a.StartsWith("-Xmx"))}");
Console.WriteLine($"Minecraft {Option("--version")} (stand-in)");
Console.WriteLine($"Player: {Option("--username")}");
Console.WriteLine($"Game folder: {game}");
Console.WriteLine($"Server: {Option("--quickPlayMultiplayer")}");
Console.WriteLine($"Render distance: {distance ?? "default"}");
Console.WriteLine($"Ticket: {Environment.GetEnvironmentVariable("IXVONOR_LAUNCH_TICKET")}");
Console.WriteLine($"Session: {Environment.GetEnvironmentVariable("IXVONOR_LAUNCH_SESSION")}");
return 0;

static int Fail(string message)
{
    Console.Error.WriteLine(message);
    return 1;
}
