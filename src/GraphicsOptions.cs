namespace Ixvonor.Launcher;

/// <summary>
/// Particles and Clouds are 0 to 2; Scale is the render scale in percent.
/// </summary>
public record GraphicsOptions(int Distance, int Particles, int Clouds, bool Fancy, int Fps, bool Vsync, bool Shadows, int Scale);
