/*
 * Persists user settings as indented JSON in a data folder beside the executable and keeps a
 * rolling diagnostics log there. Load repairs out-of-range values read from disk and falls back to
 * defaults on any error, keeping a copy of the unreadable file. Save and Log share one lock so
 * their file writes do not overlap.
 */
using System.IO;
using System.Linq;
using System.Text.Json;

namespace PitchChanger;

public sealed record Mood(string Name, double Pitch);

public sealed class Settings
{
    public double Pitch { get; set; } = -3;
    public float Volume { get; set; } = .7f;
    public string? OutputId { get; set; }
    public bool UseWindowsAudio { get; set; } = true;
    public string? InputId { get; set; }
    public bool RouteAllAudio { get; set; }
    public bool RoutingConfirmed { get; set; }
    public string? PreferredMediaAppId { get; set; }
    /// <summary>
    /// Default presets run from -4 to +2 semitones; an explicit null in the file becomes an empty
    /// list in Load rather than these defaults.
    /// </summary>
    public List<Mood> Moods { get; set; } = new()
    { new("Lower", -4), new("Low", -2), new("Original", 0), new("Lift", 2) };
}

public static class Storage
{
    public static string Folder { get; } = Path.Combine(
        AppContext.BaseDirectory, "data");
    public static string SettingsPath => Path.Combine(Folder, "settings.json");
    /// <summary>
    /// Set only by the error path in Load.
    /// </summary>
    public static string? LoadWarning { get; private set; }

    // Saving and logging may occur on different threads.
    // The lock applies to the settings and log files for the whole process.
    private static readonly object gate = new();

    public static Settings Load()
    {
        try
        {
            if (!File.Exists(SettingsPath)) return new Settings();
            var loaded = JsonSerializer.Deserialize<Settings>(
                File.ReadAllText(SettingsPath)) ?? new Settings();
            // Accept only bounded values from the file and repair them.
            loaded.Pitch = double.IsFinite(loaded.Pitch)
                ? Math.Clamp(loaded.Pitch, -12, 12) : -3;
            loaded.Volume = float.IsFinite(loaded.Volume)
                ? Math.Clamp(loaded.Volume, 0, 1) : .7f;
            // Keeps only moods with a non-blank name and a finite pitch, at most the first 8 valid
            // ones. Names are trimmed and cut to 24 characters, and pitch is clamped to the same
            // range as Pitch.
            loaded.Moods = (loaded.Moods ?? new List<Mood>())
                .Where(mood => mood != null && !string.IsNullOrWhiteSpace(mood.Name) &&
                    double.IsFinite(mood.Pitch))
                .Take(8)
                .Select(mood => new Mood(
                    mood.Name.Trim()[0..Math.Min(mood.Name.Trim().Length, 24)],
                    Math.Clamp(mood.Pitch, -12, 12)))
                .ToList();
            return loaded;
        }
        catch (Exception error)
        {
            LoadWarning = "Your saved settings could not be read. Defaults are shown; the original file was kept.";
            Log("Settings load", error);
            // Copies the bad file under a timestamped name without overwriting; any copy failure
            // is ignored so Load still returns defaults.
            try { File.Copy(SettingsPath, SettingsPath +
                ".unreadable-" + DateTime.Now.ToString("yyyyMMdd-HHmmss"), false); }
            catch { }
            return new Settings();
        }
    }

    /// <summary>
    /// Writes to a .tmp file first and then moves it over settings.json, so a failed write leaves
    /// the previous file intact. Exceptions are not caught and reach the caller.
    /// </summary>
    public static void Save(Settings settings)
    {
        lock (gate)
        {
            Directory.CreateDirectory(Folder);
            var temporary = SettingsPath + ".tmp";
            File.WriteAllText(temporary, JsonSerializer.Serialize(settings,
                new JsonSerializerOptions { WriteIndented = true }));
            File.Move(temporary, SettingsPath, true);
        }
    }

    /// <summary>
    /// Appends an ISO 8601 timestamp, the context and the exception text, which is empty when null.
    /// Once the log exceeds 500000 bytes it is renamed to .previous, replacing any older copy, and
    /// a fresh file starts. Every error inside is swallowed, so logging failures never reach the
    /// caller.
    /// </summary>
    public static void Log(string context, Exception? exception = null)
    {
        lock (gate)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var path = Path.Combine(Folder, "diagnostics.log");
                if (File.Exists(path) && new FileInfo(path).Length > 500000)
                    File.Move(path, path + ".previous", true);
                File.AppendAllText(path,
                    $"{DateTimeOffset.Now:O} {context}{Environment.NewLine}{exception}" +
                    $"{Environment.NewLine}");
            }
            catch { }
        }
    }
}
