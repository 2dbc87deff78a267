/*
 * A self-test run in a scratch directory returns 0, deletes its working subfolder and logs a pass
 * line.
 */
namespace SpotStart.Tests;

public class SelfTestsTests
{
    [Fact]
    public async Task RunAsync_PassesAndLeavesNoScratchFolder()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;

        Assert.Equal(0, await SelfTests.RunAsync(directory));
        Assert.Empty(Directory.GetDirectories(directory));
        Assert.Contains("Self-test passed", File.ReadAllText(Path.Combine(directory, "spotstart.log")));
        Directory.Delete(directory, true);
    }
}
