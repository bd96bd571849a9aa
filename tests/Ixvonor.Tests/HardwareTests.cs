/*
 * Checks how GameProcess.Failure words an exit code, and how HardwareInfo picks a profile and a
 * memory size from GPU name, installed GB and threads.
 */
namespace Ixvonor.Launcher.Tests;

public class HardwareTests
{
    [Fact]
    public void FailureNamesAKnownCodeAndShowsAnyOther()
    {
        // The literal exceeds int.MaxValue, hence unchecked. An unknown code shows in decimal and
        // 32-bit hex.
        Assert.Contains("нативной библиотеки", GameProcess.Failure(unchecked((int)0xC0000005)));
        Assert.Contains("кодом -1 (0xFFFFFFFF)", GameProcess.Failure(-1));
    }

    [Theory]
    [InlineData("NVIDIA GeForce RTX 4070", 4, 16, "potato")]
    [InlineData("Intel(R) UHD Graphics 630", 16, 8, "weak")]
    [InlineData("NVIDIA GeForce RTX 4070", 16, 8, "strong")]
    [InlineData("NVIDIA GeForce GTX 1660", 16, 8, "medium")]
    public void RecommendPicksTheProfile(string gpu, int memoryGb, int threads, string profile) =>
        Assert.Equal(profile, new HardwareInfo("CPU", gpu, memoryGb, 0, threads).Recommend());

    [Fact]
    public void RecommendedMemoryFollowsInstalledMemory()
    {
        // Each case is a quarter of installed memory in MB: 16 GB is 16384 MB, and a quarter is
        // 4096.
        Assert.Equal(4096, new HardwareInfo("CPU", "GPU", 16, 0, 8).RecommendedMemory());
        Assert.Equal(3072, new HardwareInfo("CPU", "GPU", 12, 0, 8).RecommendedMemory());
        Assert.Equal(2048, new HardwareInfo("CPU", "GPU", 8, 0, 8).RecommendedMemory());
    }
}
