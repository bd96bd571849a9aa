namespace Ixvonor.Launcher;

// The published description of the builds: a schema version, a publish stamp, the launcher's
// own release (with its download size and hashes), and the builds on offer.

public record BuildSpec(
    string Id,
    string Name,
    string Description,
    string Revision,
    string Minecraft,
    string Fabric,
    string Server,
    RuntimeSpec Java,
    FileSpec[] Files,
    ChoiceSpec[]? OptionalMods = null,
    ShaderSpec[]? Shaders = null);

/// <summary>
/// Sha256 and ExeSha256 are separate hashes; Size is a byte count stored as long.
/// </summary>
public record ReleaseSpec(string Version, string Url, string Sha256, long Size, string ExeSha256);

/// <summary>
/// Builds is a plain array; optional mods and shaders within each build may be null.
/// </summary>
public record Catalog(
    int Schema,
    string Published,
    ReleaseSpec Launcher,
    BuildSpec[] Builds);
