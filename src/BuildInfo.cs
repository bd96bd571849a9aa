/*
 * Reports the assembly version as its first three parts, such as 1.4.2.
 */
using System.Reflection;

namespace Ixvonor.Launcher;

public static class BuildInfo
{
    public static string Version =>
        typeof(BuildInfo).Assembly.GetName().Version!.ToString(3);
}
