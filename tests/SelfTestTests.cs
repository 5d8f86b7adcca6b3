/*
 * Runs the whole self test in a new temporary folder, checks its report and three demo files, and
 * deletes the folder even when an assert fails.
 */
using System.IO;
using PitchChanger;
using Xunit;

public class SelfTestTests
{
    [Fact]
    public void SelfTestPassesAndWritesItsReportAndDemos()
    {
        var folder = Path.Combine(Path.GetTempPath(), "pitch-self-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            SelfTest.Run(folder);
            var report = File.ReadAllText(Path.Combine(folder, "audio-checks.txt"));
            Assert.DoesNotContain("FAIL", report);
            // The backreference makes the passed count equal the total: "14/14" matches, "13/14"
            // does not.
            Assert.Matches(@"(\d+)/\1 audio checks passed", report);
            foreach (var name in new[] { "demo-original.wav", "demo-lower.wav", "demo-higher.wav" })
                Assert.True(new FileInfo(Path.Combine(folder, name)).Length > 1000000, name);
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
