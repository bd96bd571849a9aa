namespace Ixvonor.Launcher;

/// <summary>
/// Folder holds one game folder per build; Build is the chosen build's Id.
/// </summary>
public record Settings(string Folder, int MemoryMb, string Build, bool CloseOnPlay);
