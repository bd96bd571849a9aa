using System.Diagnostics;
using System.IO;

namespace Ixvonor.Launcher;

/// <summary>What to start for a game directory; disposing the plan releases its lease.</summary>
public sealed record LaunchPlan(ProcessStartInfo Start, string Game, FileStream Lease) : IDisposable
{
    /// <summary>
    /// The plan holds no other disposable, so disposing only closes the lease stream.
    /// </summary>
    public void Dispose() => Lease.Dispose();
}
