namespace Ixvonor.Launcher;

// PLACEHOLDER: replaced by the real installer.
public sealed class Minecraft(IProgress<string> progress, CancellationToken ct)
{
    public Task<LaunchPlan> Prepare(BuildSpec build, Settings settings, string? nick) => throw new NotImplementedException();
    public Task<GameProcess> LaunchPrepared(LaunchPlan plan, string server, string token) => throw new NotImplementedException();
}
