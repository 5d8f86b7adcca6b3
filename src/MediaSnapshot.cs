/*
 * Immutable snapshot of one media session: track text, allowed transport actions, timeline bounds,
 * and the position and rate recorded at Updated. The computed members derive live values from it
 * without changing it. The live session and artwork bytes are left out of JSON output.
 */
using System;
using System.Text.Json.Serialization;

namespace PitchChanger;

internal sealed record MediaSnapshot
{
    public string AppId { get; init; } = "";
    public string AppName { get; init; } = "";
    public string Title { get; init; } = "";
    public string Artist { get; init; } = "";
    public string Message { get; init; } = "Play something in Spotify or another music app.";
    public bool Playing { get; init; }
    public bool CanPlay { get; init; }
    public bool CanPause { get; init; }
    public bool CanToggle { get; init; }
    public bool CanPrevious { get; init; }
    public bool CanNext { get; init; }
    public bool CanSeek { get; init; }
    public double Start { get; init; }
    public double End { get; init; }
    public double SeekMin { get; init; }
    public double SeekMax { get; init; }
    public double Position { get; init; }
    public double Rate { get; init; } = 1;
    public DateTimeOffset Updated { get; init; } = DateTimeOffset.UtcNow;
    public MediaApp[] Apps { get; init; } = [];
    [JsonIgnore]
    public Windows.Media.Control.GlobalSystemMediaTransportControlsSession? Session { get; init; }
    [JsonIgnore]
    public byte[]? Artwork { get; init; }
    public bool HasArtwork => Artwork is { Length: > 0 };
    public bool HasTrack => AppId.Length > 0;
    /// <summary>
    /// Toggle support alone is enough; otherwise the action that fits the current state must be
    /// allowed.
    /// </summary>
    public bool CanPlayPause => CanToggle || (Playing ? CanPause : CanPlay);
    public string TrackKey => $"{AppId}\n{Title}\n{Artist}";
    /// <summary>
    /// While playing, adds the non-negative seconds elapsed since Updated, times Rate, then clamps
    /// to Start and End. For example, Position 10, Rate 1 and 5 s elapsed give 15.
    /// </summary>
    public double PositionAt(DateTimeOffset now) =>
        Math.Clamp(Position + (Playing ? Math.Max(0, (now - Updated).TotalSeconds) * Rate : 0), Start, Math.Max(Start, End));
    /// <summary>
    /// Lower bound is the larger of Start and SeekMin. The upper bound is never below it, so
    /// Math.Clamp cannot throw. For example, SeekMin 5 and SeekMax 90 turn 120 into 90.
    /// </summary>
    public double ClampSeek(double seconds) =>
        Math.Clamp(seconds, Math.Max(Start, SeekMin), Math.Max(Math.Max(Start, SeekMin), Math.Min(End, SeekMax)));
}
