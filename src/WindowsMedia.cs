/*
 * Reads the state of Windows system media sessions and sends playback commands back to them.
 * ReadAsync creates the session manager on first use, lists the distinct apps and picks a session.
 * It packs title, artist, artwork, control flags and a bounded timeline into a MediaSnapshot.
 * SendAsync later acts on that snapshot's stored session, checking live control flags first.
 * Failures are recorded in LastError rather than thrown, and awaited session calls are capped at
 * four seconds.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Media.Control;
using Windows.Storage.Streams;

namespace PitchChanger;

internal enum MediaAction { PlayPause, Previous, Next, Seek }

internal sealed class WindowsMedia
{
    /// <summary>
    /// Created on the first ReadAsync and reset to null after any read failure, so the next read
    /// requests a fresh manager.
    /// </summary>
    private GlobalSystemMediaTransportControlsSessionManager? manager;
    /// <summary>
    /// Identifies the track whose artwork is in cachedArtwork, and retryArtworkAfter throttles
    /// reload attempts for that same track.
    /// </summary>
    private string? artworkKey;
    private byte[]? cachedArtwork;
    private DateTime retryArtworkAfter;
    private static readonly TimeSpan timeout = TimeSpan.FromSeconds(4);

    public string? LastError { get; private set; }
    public string? LastCommandMessage { get; private set; }

    /// <summary>
    /// A new key clears the cache and the retry time. For the same key, the cached bytes are
    /// returned without reopening the stream.
    /// </summary>
    private async Task<byte[]?> ReadArtwork(string key, IRandomAccessStreamReference? reference)
    {
        if (key != artworkKey)
        {
            artworkKey = key;
            cachedArtwork = null;
            retryArtworkAfter = DateTime.MinValue;
        }
        // A null thumbnail returns whatever is cached, which is null right after a key change.
        if (cachedArtwork is not null || reference is null || DateTime.UtcNow < retryArtworkAfter) return cachedArtwork;
        // Stamped before the attempt, so a failed, empty or oversized read is not retried for 15
        // seconds.
        retryArtworkAfter = DateTime.UtcNow.AddSeconds(15);
        // Any failure, including the two-second cancellation, is swallowed, and cachedArtwork
        // stays null until the retry window passes.
        try
        {
            using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            using var source = await reference.OpenReadAsync().AsTask(cancel.Token);
            if (source.Size == 0 || source.Size > 8 * 1024 * 1024) return null;
            using var read = source.AsStreamForRead();
            // The 8 MiB limit above keeps this checked cast from overflowing.
            var data = new byte[checked((int)source.Size)];
            await read.ReadExactlyAsync(data, cancel.Token);
            cachedArtwork = data;
        }
        catch { }
        return cachedArtwork;
    }

    public async Task<MediaSnapshot> ReadAsync(string? preferredApp = null)
    {
        try
        {
            manager ??= await GlobalSystemMediaTransportControlsSessionManager.RequestAsync().AsTask().WaitAsync(timeout);
            var sessions = manager.GetSessions();
            // Deduplicated by app id, since one app may expose several sessions.
            var apps = sessions.Select(s => s.SourceAppUserModelId).Distinct().Select(id => new MediaApp(id, FriendlyName(id))).ToArray();
            // With a preferred app, only that app's session is used, with no fallback, so a closed
            // app yields the waiting message. Otherwise the system's current session is used, then
            // the first one.
            var session = !string.IsNullOrEmpty(preferredApp) ? sessions.FirstOrDefault(s => s.SourceAppUserModelId == preferredApp)
                : manager.GetCurrentSession() ?? sessions.FirstOrDefault();
            if (session is null)
                return new MediaSnapshot { Apps = apps, Message = string.IsNullOrEmpty(preferredApp) ? "Play something in Spotify or another music app." : $"Waiting for {FriendlyName(preferredApp)}." };
            var media = await session.TryGetMediaPropertiesAsync().AsTask().WaitAsync(timeout);
            // Artwork is reloaded only when the app, title, artist or album changes.
            var artwork = await ReadArtwork($"{session.SourceAppUserModelId}\n{media.Title}\n{media.Artist}\n{media.AlbumTitle}",
                media.Thumbnail);
            var playback = session.GetPlaybackInfo();
            var controls = playback.Controls;
            var timeline = session.GetTimelineProperties();
            // Start is at least 0, end at least start, and the seek window is cut to [start, end].
            // For example, start 0, end 180, MinSeekTime 0 and MaxSeekTime 200 give a seek range
            // of 0–180.
            var start = Math.Max(0, timeline.StartTime.TotalSeconds);
            var end = Math.Max(start, timeline.EndTime.TotalSeconds);
            var seekMin = Math.Max(start, timeline.MinSeekTime.TotalSeconds);
            var seekMax = Math.Min(end, timeline.MaxSeekTime.TotalSeconds);
            // CanSeek needs both a positive-length timeline and a positive seek window. SeekMax is
            // raised to seekMin so the range is never inverted, and Rate falls back to 1 when it
            // is null, non-finite or negative.
            return new MediaSnapshot
            {
                Session = session,
                AppId = session.SourceAppUserModelId,
                AppName = FriendlyName(session.SourceAppUserModelId),
                Apps = apps,
                Title = media.Title ?? "",
                Artist = media.Artist ?? "",
                Message = "",
                Artwork = artwork,
                Playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing,
                CanPlay = controls.IsPlayEnabled,
                CanPause = controls.IsPauseEnabled,
                CanToggle = controls.IsPlayPauseToggleEnabled,
                CanPrevious = controls.IsPreviousEnabled,
                CanNext = controls.IsNextEnabled,
                CanSeek = controls.IsPlaybackPositionEnabled && end > start && seekMax > seekMin,
                Start = start,
                End = end,
                SeekMin = seekMin,
                SeekMax = Math.Max(seekMin, seekMax),
                Position = Math.Clamp(timeline.Position.TotalSeconds, start, end),
                Updated = timeline.LastUpdatedTime,
                Rate = playback.PlaybackRate is { } r && double.IsFinite(r) && r >= 0 ? r : 1,
            };
        }
        catch (Exception ex)
        {
            LastError = "Reading music controls: " + ex.Message;
            // Dropping the manager forces the next call to request it again.
            manager = null;
            return new MediaSnapshot { Message = "Song controls are unavailable. Your audio can keep playing." };
        }
    }

    /// <summary>
    /// Returns true only when the app accepts the command. Every failure path goes through Fail,
    /// which sets a short user message, a detailed LastError and a log entry.
    /// </summary>
    public async Task<bool> SendAsync(MediaSnapshot target, MediaAction action, double position = 0)
    {
        LastCommandMessage = null;
        var session = target.Session;
        bool Fail(string message, string? detail = null)
        {
            LastCommandMessage = message;
            LastError = $"{action} for {target.AppId}: {detail ?? message}";
            Storage.Log("Music control: " + LastError);
            return false;
        }
        // A false reply from the app's Try call becomes "App declined control".
        bool Result(bool accepted) => accepted || Fail("App declined control");
        if (session is null) return Fail("Choose a music app");
        // Timeouts from WaitAsync are reported as timed out, and any other exception as a
        // disconnect with its HResult in hex.
        try
        {
            var playback = session.GetPlaybackInfo();
            var controls = playback.Controls;
            switch (action)
            {
                case MediaAction.PlayPause:
                {
                    // An explicit pause or play is chosen from the live status, and toggle is used
                    // only when that command is disabled.
                    var playing = playback.PlaybackStatus == GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing;
                    if (playing && controls.IsPauseEnabled) return Result(await session.TryPauseAsync().AsTask().WaitAsync(timeout));
                    if (!playing && controls.IsPlayEnabled) return Result(await session.TryPlayAsync().AsTask().WaitAsync(timeout));
                    return controls.IsPlayPauseToggleEnabled
                        ? Result(await session.TryTogglePlayPauseAsync().AsTask().WaitAsync(timeout))
                        : Fail("Playback control unavailable");
                }
                case MediaAction.Previous:
                    return controls.IsPreviousEnabled
                        ? Result(await session.TrySkipPreviousAsync().AsTask().WaitAsync(timeout))
                        : Fail("Previous track unavailable");
                case MediaAction.Next:
                    return controls.IsNextEnabled
                        ? Result(await session.TrySkipNextAsync().AsTask().WaitAsync(timeout))
                        : Fail("Next track unavailable");
                case MediaAction.Seek:
                    // The snapshot's CanSeek and the live flag must both allow seeking, and NaN or
                    // infinite positions are rejected.
                    if (!target.CanSeek || !controls.IsPlaybackPositionEnabled || !double.IsFinite(position))
                        return Fail("Seeking unavailable");
                    var media = await session.TryGetMediaPropertiesAsync().AsTask().WaitAsync(timeout);
                    // Metadata is re-read so a position picked for the snapshot's track is not
                    // applied to a different song.
                    if (media.Title != target.Title || media.Artist != target.Artist) return Fail("Song changed; try again");
                    var timeline = session.GetTimelineProperties();
                    // Unlike ReadAsync, the start is not floored at zero here.
                    var start = Math.Max(timeline.StartTime.TotalSeconds, timeline.MinSeekTime.TotalSeconds);
                    var end = Math.Min(timeline.EndTime.TotalSeconds, timeline.MaxSeekTime.TotalSeconds);
                    if (end <= start) return Fail("Seeking unavailable");
                    // A position of 250 in a 0–180 window clamps to 180 seconds, which is
                    // 1,800,000,000 ticks.
                    var ticks = TimeSpan.FromSeconds(Math.Clamp(position, start, end)).Ticks;
                    return Result(await session.TryChangePlaybackPositionAsync(ticks).AsTask().WaitAsync(timeout));
                default:
                    return Fail("Control unavailable");
            }
        }
        catch (TimeoutException ex) { return Fail("Control timed out", ex.Message); }
        catch (Exception ex) { return Fail("Music app disconnected", $"0x{ex.HResult:X8}: {ex.Message}"); }
    }

    /// <summary>
    /// Known browsers and players are matched case-insensitively by substring. Any other id is cut
    /// at the first '!' and then at the first '_', and a trailing ".exe" is dropped, so
    /// "player.exe" becomes "player".
    /// </summary>
    internal static string FriendlyName(string id)
    {
        if (id.Contains("Spotify", StringComparison.OrdinalIgnoreCase)) return "Spotify";
        if (id.Contains("Chrome", StringComparison.OrdinalIgnoreCase)) return "Chrome";
        if (id.Contains("msedge", StringComparison.OrdinalIgnoreCase) || id.Contains("MicrosoftEdge", StringComparison.OrdinalIgnoreCase)) return "Edge";
        if (id.Contains("Firefox", StringComparison.OrdinalIgnoreCase)) return "Firefox";
        if (id.Contains("VLC", StringComparison.OrdinalIgnoreCase)) return "VLC";
        var name = id.Split('!')[0].Split('_')[0];
        return name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? name[..^4] : name;
    }
}
