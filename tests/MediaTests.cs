/*
 * Checks media and engine rules that need no window: how a snapshot carries its position forward
 * and clamps a seek, which short names app ids get, what a command does without a session, and
 * that the engine refuses a looped route and plays a pitched file out in full.
 */
using System.IO;
using PitchChanger;
using Xunit;

public class MediaSnapshotTests
{
    [Fact]
    public void PositionAdvancesOnlyWhilePlayingScaledByRateWithinTheSong()
    {
        var now = DateTimeOffset.UtcNow;
        var song = new MediaSnapshot { Playing = true, Position = 30, Rate = 1.5, Start = 0, End = 200, Updated = now };

        // 30 s plus 4 s at rate 1.5 gives 36.
        Assert.Equal(36, song.PositionAt(now.AddSeconds(4)));
        Assert.Equal(30, (song with { Playing = false }).PositionAt(now.AddSeconds(4)));
        // A time before the read doesn't move the position back.
        Assert.Equal(30, song.PositionAt(now.AddSeconds(-10)));
        // An hour later the position stops at End, 200.
        Assert.Equal(200, song.PositionAt(now.AddHours(1)));
    }

    [Fact]
    public void ClampSeekKeepsToTheAllowedRange()
    {
        var song = new MediaSnapshot { Start = 0, End = 100, SeekMin = 10, SeekMax = 80 };

        Assert.Equal(10, song.ClampSeek(-5));
        Assert.Equal(80, song.ClampSeek(95));
        Assert.Equal(42, song.ClampSeek(42));
        // With SeekMin above SeekMax the lower bound, 60, wins instead of an error.
        Assert.Equal(60, (song with { SeekMin = 60, SeekMax = 20 }).ClampSeek(70));
    }
}

/// <summary>
/// Shares the collection with the storage tests so these never run beside them.
/// </summary>
[Collection("data folder")]
public class WindowsMediaTests
{
    /// <summary>
    /// The cases cover an id with a ! suffix, a plain name, two ids with one short name, a package
    /// name kept whole before the underscore, and an .EXE ending that is dropped.
    /// </summary>
    [Theory]
    [InlineData("SpotifyAB.SpotifyMusic_zpdnekdrzrea0!Spotify", "Spotify")]
    [InlineData("MSEdge", "Edge")]
    [InlineData("Microsoft.MicrosoftEdge.Stable_8wekyb3d8bbwe!App", "Edge")]
    [InlineData("AppleInc.AppleMusicWin_nzyj5cx40ttqa!App", "AppleInc.AppleMusicWin")]
    [InlineData("foobar2000.EXE", "foobar2000")]
    public void FriendlyNameFollowsItsRules(string id, string name) =>
        Assert.Equal(name, WindowsMedia.FriendlyName(id));

    [Fact]
    public async Task ACommandWithNoSessionAsksForAnApp()
    {
        var media = new WindowsMedia();

        // An empty snapshot has no session, so the command is refused with a message.
        Assert.False(await media.SendAsync(new MediaSnapshot(), MediaAction.PlayPause));
        Assert.Equal("Choose a music app", media.LastCommandMessage);
    }
}

public class AudioEngineTests
{
    [Fact]
    public void StartWindowsRefusesTheSameIncomingAndListeningDevice()
    {
        using var engine = new AudioEngine();

        var error = Assert.Throws<InvalidOperationException>(() => engine.StartWindows("cable", "cable"));
        Assert.Contains("feedback loop", error.Message);
        // The refused start leaves the engine inactive.
        Assert.False(engine.IsActive);
    }

    [Fact]
    public void AFileIsDecodedAndPitchedToItsEndWithTheDelayPlayedOut()
    {
        using var reader = new NAudio.Wave.AudioFileReader(Path.Combine(AppContext.BaseDirectory, "Samples", "demo-original.wav"));
        var channels = reader.WaveFormat.Channels;
        // Frames are the reader's byte length divided by the size of one frame across all
        // channels.
        var fileFrames = reader.Length / reader.WaveFormat.BlockAlign;
        using var provider = new PitchProvider(reader, new AudioControls { Pitch = 5 }, finite: true);

        var buffer = new float[4800 * channels];
        // Reads until the first short read, which marks the end of the stream.
        while (provider.Read(buffer, 0, buffer.Length) == buffer.Length) { }

        // The finite provider plays its delay out after the file ends, so it gives exactly
        // LatencyFrames more frames than the file holds.
        Assert.Equal(fileFrames + provider.LatencyFrames, provider.FramesProduced);
    }
}
