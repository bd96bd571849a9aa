namespace Ixvonor.Launcher.Tests;

public class PathsTests
{
    [Fact]
    public void HomeLiesUnderTheTestFolder() => Assert.StartsWith(TestEnvironment.Data, Paths.Home);
}
