/*
 * Checks that loading repairs out-of-range settings, sets aside an unreadable file and falls back
 * to defaults, and that a save loads back unchanged.
 */
using System.IO;
using System.Text.Json;
using PitchChanger;
using Xunit;

/// <summary>
/// Storage and the music-control log both write to data/ beside the tests, so they run one after
/// the other.
/// </summary>
[Collection("data folder")]
public class StorageTests : IDisposable
{
    /// <summary>
    /// Clearing in both the constructor and Dispose makes each test start and end with no data
    /// folder.
    /// </summary>
    public StorageTests() => Clear();

    public void Dispose() => Clear();

    static void Clear()
    {
        if (Directory.Exists(Storage.Folder)) Directory.Delete(Storage.Folder, true);
    }

    [Fact]
    public void LoadRepairsASavedFile()
    {
        var moods = new List<object?>
        {
            new { Name = "   A name far longer than twenty-four characters  ", Pitch = 30 },
            new { Name = "  ", Pitch = 1 },
            null
        };
        // With the long-named mood these make ten usable moods.
        for (var i = 0; i < 9; i++) moods.Add(new { Name = $"Mood {i}", Pitch = -20 });
        Directory.CreateDirectory(Storage.Folder);
        File.WriteAllText(Storage.SettingsPath, JsonSerializer.Serialize(new { Pitch = 40, Volume = -2, Moods = moods }));

        var loaded = Storage.Load();

        // Pitch 40 is clamped to 12 and volume -2 to 0.
        Assert.Equal(12, loaded.Pitch);
        Assert.Equal(0, loaded.Volume);
        // The blank-named and null moods are dropped, and the remaining ten are cut to the first
        // eight.
        Assert.Equal(8, loaded.Moods.Count);
        // The name is trimmed, then cut to 24 characters, and pitch 30 is clamped to 12.
        Assert.Equal(new Mood("A name far longer than t", 12), loaded.Moods[0]);
        Assert.Equal(new Mood("Mood 0", -12), loaded.Moods[1]);
    }

    [Fact]
    public void AnUnreadableFileGivesDefaultsAndIsKept()
    {
        Directory.CreateDirectory(Storage.Folder);
        File.WriteAllText(Storage.SettingsPath, "{ not settings");

        var loaded = Storage.Load();

        // Compared through JSON so every property must match the defaults.
        Assert.Equal(JsonSerializer.Serialize(new Settings()), JsonSerializer.Serialize(loaded));
        Assert.NotNull(Storage.LoadWarning);
        // Exactly one copy holds the unreadable text unchanged.
        var copy = Assert.Single(Directory.GetFiles(Storage.Folder, "settings.json.unreadable-*"));
        Assert.Equal("{ not settings", File.ReadAllText(copy));
        Assert.Contains("Settings load", File.ReadAllText(Path.Combine(Storage.Folder, "diagnostics.log")));
    }

    [Fact]
    public void SaveThenLoadRoundTrips()
    {
        var settings = new Settings
        {
            Pitch = 2.5,
            Volume = .25f,
            OutputId = "headphones",
            UseWindowsAudio = false,
            InputId = "cable",
            RouteAllAudio = true,
            RoutingConfirmed = true,
            PreferredMediaAppId = "Spotify.exe",
            Moods = [new("Deep", -7)]
        };

        Storage.Save(settings);

        // Comparing the JSON forms checks every saved property at once.
        Assert.Equal(JsonSerializer.Serialize(settings), JsonSerializer.Serialize(Storage.Load()));
    }
}
