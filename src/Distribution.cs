/*
 * Immutable records describe downloadable files, runtimes and optional choices, each carrying a
 * URL, a SHA-256 hash and a size.
 */
namespace Ixvonor.Launcher;

public record FileSpec(string Path, string Url, string Sha256, long Size);
public record RuntimeSpec(int Major, string Url, string Sha256, long Size);
public record ChoiceSpec(string Id, string Name, string Description, string Category,
    bool DefaultEnabled, bool Hidden, FileSpec File, string[] Requires, string[] Conflicts);
