namespace Ixvonor.Launcher.Tests;

public partial class PathsTests
{
    [Fact]
    public void HomeLiesUnderTheTestFolder() => Assert.StartsWith(TestEnvironment.Data, Paths.Home);
}
