/*
 * Runs diagnostic checks of media control and writes their results to the report file at the given
 * path. ProbeSessionIdentity dumps how Windows session objects compare across repeated queries.
 * ProbeSpotifyTransport drives a live Spotify session using only play/pause and seek, then
 * restores its position and playing state. RunTransport builds a silent fixture session and checks
 * that every WindowsMedia action reaches it, and RunFileTransport steps AudioEngine file playback
 * through pause, resume and seek at zero volume. In each method a local Check throws on the first
 * false condition, so the report holds the passes up to the failure.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Globalization;
using Windows.Media.Control;
using Windows.Media.Playback;
using Windows.Media;

namespace PitchChanger;

internal static class MediaChecks {
	/// <summary>
	/// For each session this records its id, the current session's id, Equals against
	/// ReferenceEquals with the current session, and whether a fresh GetSessions call still holds
	/// an equal object. The result shows whether repeated queries yield comparable objects.
	/// </summary>
	internal static async Task ProbeSessionIdentity(string path) {
		GlobalSystemMediaTransportControlsSessionManager manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
		GlobalSystemMediaTransportControlsSession? current = manager.GetCurrentSession();
		List<object> sessions = [];
		foreach (GlobalSystemMediaTransportControlsSession session in manager.GetSessions()) {
			sessions.Add(new {
				Id = session.SourceAppUserModelId,
				CurrentId = current?.SourceAppUserModelId,
				RefEquals = session.Equals(current),
				ObjectEquals = ReferenceEquals(session, current),
				CurrentAgain = current?.Equals(manager.GetCurrentSession()),
				ContainsAfter = manager.GetSessions().Any(other => other.Equals(session)),
				Status = session.GetPlaybackInfo().PlaybackStatus.ToString()
			});
		}
		File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(sessions, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
	}


	/// <summary>
	/// Only PlayPause and Seek are sent, and the finally block tries to put Spotify back where it
	/// started.
	/// </summary>
	internal static async Task ProbeSpotifyTransport(string path) {
		List<string> report = [];
		// A failed check throws with its label, so only passing labels are added to the report.
		void Check(bool okay, string label) { if (!okay) throw new InvalidOperationException(label); report.Add("PASS: " + label); }
		WindowsMedia controller = new();
		MediaSnapshot original = await Task.Run(() => controller.ReadAsync(null));
		// If this fails, touched is still false, so nothing has been sent and the restore step is
		// skipped.
		Check(original.AppName == "Spotify" && original.CanPlayPause && original.CanSeek, "Automatic selection identifies a controllable, seekable Spotify session.");
		MediaSnapshot latest = original;
		// restorePosition stays null until a seek is about to be attempted, so an earlier failure
		// restores only the play state. touched marks that commands may have been sent, and failed
		// tells the restore handler that an exception is already propagating.
		double? restorePosition = null;
		bool touched = false;
		bool accepted;
		bool failed = false;
		async Task<MediaSnapshot> ReadSameTrackAsync() {
			MediaSnapshot now = await controller.ReadAsync(original.AppId);
			Check(now.TrackKey == original.TrackKey, "Spotify is still on the same song.");
			return now;
		}
		// Polls up to 25 times at 120 ms, about three seconds, and stores each read in the shared
		// latest, so the caller sees the snapshot that satisfied the predicate. A track change
		// aborts the poll at once.
		async Task WaitForAsync(Func<MediaSnapshot, bool> predicate, string label) {
			for (int i = 0; i < 25; i++) {
				latest = await controller.ReadAsync(original.AppId);
				if (latest.TrackKey != original.TrackKey) throw new InvalidOperationException("Song changed during the Spotify check; no further commands sent.");
				if (predicate(latest)) { report.Add("PASS: " + label); return; }
				await Task.Delay(120);
			}
			throw new InvalidOperationException(label);
		}
		try {
			// This is set before the first send, so a send that throws is still followed by
			// restoration.
			touched = true;
			accepted = await Task.Run(() => controller.SendAsync(original, MediaAction.PlayPause));
			Check(accepted, "Spotify accepts the command from the automatic-source snapshot.");
			await WaitForAsync(s => s.Playing != original.Playing, original.Playing ? "Spotify confirms pause." : "Spotify confirms play.");
			// If Spotify started paused, the toggle made it play, so it is paused again; both
			// paths reach the seek with playback paused.
			if (latest.Playing) {
				accepted = await controller.SendAsync(latest, MediaAction.PlayPause);
				Check(accepted, "Spotify accepts pause.");
				await WaitForAsync(s => !s.Playing, "Spotify confirms pause before the seek check.");
			}
			// A playing track has moved on since the first read, so the position after pausing is
			// used. For example, playing at 30 and paused at 31.4 gives a restore point of 31.4.
			restorePosition = original.Playing ? latest.Position : original.Position;
			// This tries two seconds forward and falls back to two seconds back if clamping leaves
			// it under a second away. For example, at 99.5 with a 100 limit, +2 clamps to 100,
			// only 0.5 away, so 97.5 is used.
			double requested = latest.ClampSeek(latest.Position + 2);
			if (Math.Abs(requested - latest.Position) < 1) requested = latest.ClampSeek(latest.Position - 2);
			accepted = await controller.SendAsync(latest, MediaAction.Seek, requested);
			Check(accepted, "Spotify accepts seeking.");
			// The 0.75 s tolerance allows for reporting granularity, and !s.Playing confirms the
			// seek did not resume playback.
			await WaitForAsync(s => !s.Playing && Math.Abs(s.Position - requested) < 0.75, "Spotify confirms the requested seek position.");
		} catch {
			failed = true;
			throw;
		} finally {
			try {
				if (touched) {
					latest = await ReadSameTrackAsync();
					if (restorePosition is double restore) {
						// The restore uses the freshest snapshot, re-read to confirm the same
						// song, rather than the one from before the failure.
						accepted = await controller.SendAsync(latest, MediaAction.Seek, restore);
						Check(accepted, "Spotify accepts restoration of the original position.");
						await WaitForAsync(s => Math.Abs(s.Position - restore) < 0.75, "Spotify confirms its restored position.");
					}
					latest = await ReadSameTrackAsync();
					// A toggle is sent only when the state differs; the wait below confirms the
					// final state in both cases.
					if (latest.Playing != original.Playing) {
						accepted = await controller.SendAsync(latest, MediaAction.PlayPause);
						Check(accepted, "Spotify accepts restoration of its original playing/paused state.");
					}
					await WaitForAsync(s => s.Playing == original.Playing, "Spotify finishes in its original playing/paused state.");
				}
			} catch (Exception restoreError) when (failed) {
				// The first failure is the one rethrown; a restore failure after it goes into the report.
				report.Add("FAIL: " + restoreError.Message);
			} finally {
				// The report is written whether or not a check failed, and any primary exception
				// then keeps propagating.
				File.WriteAllLines(path, report);
			}
		}
		// This is reached only when no exception escaped, so the note marks a full run.
		File.AppendAllText(path, "No previous/next commands were sent to Spotify; its queue was not changed.\n");
	}
	internal static async Task RunTransport(string path) {
		List<string> report = [];
		void Check(bool condition, string label) { if (!condition) throw new InvalidOperationException(label); report.Add("PASS: " + label); }
		DateTimeOffset now = DateTimeOffset.UtcNow;
		// This record and the fixture timeline below share values: range 0–100, seekable 10–80,
		// position 20.
		MediaSnapshot progress = new() { Playing = true, Start = 0, End = 100, SeekMin = 10, SeekMax = 80, Position = 20, Updated = now };
		// Seven seconds after Updated at position 20, playing gives 27.
		Check(progress.PositionAt(now.AddSeconds(7)) == 27, "Playing progress advances using the source timestamp.");
		Check((progress with { Playing = false }).PositionAt(now.AddHours(1)) == 20, "Paused progress stays still.");
		// An hour later the position is capped at End, 100. A time two seconds before Updated
		// yields 20, not 18.
		Check(progress.PositionAt(now.AddHours(1)) == 100 && progress.PositionAt(now.AddSeconds(-2)) == 20, "Progress remains within the song and ignores future clock offsets.");
		Check(progress.ClampSeek(-20) == 10 && progress.ClampSeek(200) == 80, "Seek targets respect the app's allowed range.");
		using var mediaPlayer = new MediaPlayer();
		// With the command manager off and volume 0, the transport controls are driven only by the
		// handlers below.
		mediaPlayer.CommandManager.IsEnabled = false;
		mediaPlayer.Volume = 0;
		var controls = mediaPlayer.SystemMediaTransportControls;
		var events = new ConcurrentQueue<string>();
		// The GUID makes the title unique, so the fixture can be picked out from the user's other
		// sessions.
		string title = "Rottweiler Sound transport test " + Guid.NewGuid().ToString("N");
		var updater = controls.DisplayUpdater;
		updater.Type = Windows.Media.MediaPlaybackType.Music;
		updater.MusicProperties.Title = title;
		updater.MusicProperties.Artist = "Local test fixture";
		controls.IsPreviousEnabled = controls.IsNextEnabled = controls.IsPauseEnabled = controls.IsPlayEnabled = true;
		controls.PlaybackRate = 1;
		// Play and Pause presses are mirrored into PlaybackStatus so Windows publishes the new
		// state. Every press is queued by button name for Send to compare.
		controls.ButtonPressed += (_, args) => {
			if (args.Button == SystemMediaTransportControlsButton.Pause) controls.PlaybackStatus = MediaPlaybackStatus.Paused;
			if (args.Button == SystemMediaTransportControlsButton.Play) controls.PlaybackStatus = MediaPlaybackStatus.Playing;
			events.Enqueue(args.Button.ToString());
		};
		// The seconds use three decimals and the invariant culture to match expected strings such
		// as "Seek:35.000" on any locale.
		controls.PlaybackPositionChangeRequested += (_, args) => events.Enqueue("Seek:" + args.RequestedPlaybackPosition.TotalSeconds.ToString("0.000", CultureInfo.InvariantCulture));
		controls.UpdateTimelineProperties(new SystemMediaTransportControlsTimelineProperties {
			StartTime = TimeSpan.Zero,
			EndTime = TimeSpan.FromSeconds(100),
			MinSeekTime = TimeSpan.FromSeconds(10),
			MaxSeekTime = TimeSpan.FromSeconds(80),
			Position = TimeSpan.FromSeconds(20)
		});
		try {
			controls.IsEnabled = true;
			controls.PlaybackStatus = MediaPlaybackStatus.Playing;
			updater.Update();
			GlobalSystemMediaTransportControlsSessionManager manager = await GlobalSystemMediaTransportControlsSessionManager.RequestAsync();
			string? id = null;
			// Up to 25 rounds at 200 ms, about five seconds, for the fixture title to appear.
			for (int i = 0; i < 25 && id is null; i++) {
				foreach (GlobalSystemMediaTransportControlsSession session in manager.GetSessions()) {
					GlobalSystemMediaTransportControlsSessionMediaProperties properties = await session.TryGetMediaPropertiesAsync();
					if (properties.Title == title) { id = session.SourceAppUserModelId; break; }
				}
				if (id is null) await Task.Delay(200);
			}
			Check(id is not null, "Temporary silent Windows media session is discoverable.");
			WindowsMedia media = new();
			MediaSnapshot snapshot = await media.ReadAsync(id);
			Check(snapshot.Title == title && snapshot.Artist == "Local test fixture", "Actual Windows song metadata reaches the controller.");

			// Each call reads a snapshot by automatic or explicit selection, sends the action,
			// then takes the next queued event within about two seconds. A stray earlier event
			// would cause a mismatch. PlayPause also polls until the published Playing flag
			// matches.
			async Task Send(MediaAction action, string expected, double seconds = 0, bool automatic = false) {
				snapshot = await Task.Run(() => media.ReadAsync(automatic ? null : id));
				Check(snapshot.Title == title, $"Command targets the fixture via {(automatic ? "automatic" : "explicit")} selection.");
				bool accepted = await media.SendAsync(snapshot, action, seconds);
				Check(accepted, "Windows accepts " + expected + ".");
				string? received = null;
				for (int i = 0; i < 20 && received is null; i++) if (!events.TryDequeue(out received)) await Task.Delay(100);
				Check(received == expected, "The selected session receives " + expected + ".");
				if (action == MediaAction.PlayPause) {
					bool expectedPlaying = expected == "Play";
					for (int i = 0; i < 20; i++) {
						snapshot = await media.ReadAsync(id);
						if (snapshot.Playing == expectedPlaying) break;
						await Task.Delay(100);
					}
					Check(snapshot.Playing == expectedPlaying, "Windows publishes the " + expected + " state.");
				}
			}
			// The fixture starts Playing, so the first toggle is expected to arrive as Pause.
			await Send(MediaAction.PlayPause, "Pause", 0, true);
			await Send(MediaAction.PlayPause, "Play", 0, true);
			await Send(MediaAction.Previous, "Previous", 0, true);
			await Send(MediaAction.Next, "Next", 0, true);
			await Send(MediaAction.Seek, "Seek:35.000", 35, true);
			await Send(MediaAction.PlayPause, "Pause");
			snapshot = await media.ReadAsync(id);
			Check(!snapshot.Playing, "Pause is reported back by Windows.");
			await Send(MediaAction.PlayPause, "Play");
			await Send(MediaAction.Previous, "Previous");
			await Send(MediaAction.Next, "Next");
			await Send(MediaAction.Seek, "Seek:42.500", 42.5);
			// Asking for 900 s is expected to arrive as 80 s, the fixture's MaxSeekTime.
			await Send(MediaAction.Seek, "Seek:80.000", 900);

			// Renaming the track makes the snapshot captured before it stale. The poll waits about
			// two seconds for Windows to publish the new title.
			updater.MusicProperties.Title = title + " changed";
			updater.Update();
			for (int i = 0; i < 20; i++) {
				if ((await media.ReadAsync(id)).Title != snapshot.Title) break;
				await Task.Delay(100);
			}
			bool rejected = await media.SendAsync(snapshot, MediaAction.Seek, 50);
			Check(!rejected, "A seek captured on an old song is rejected after the song changes.");
			// An unknown app id must produce an empty snapshot rather than selecting whichever
			// session is current.
			MediaSnapshot missing = await media.ReadAsync("Rottweiler.Sound.Nonexistent.Test.App");
			Check(!missing.HasTrack && !missing.CanPlayPause && !missing.CanSeek, "A missing selected app never falls back to another music session.");
			report.Add("All media checks passed. The temporary session had no audio source; no commands were sent to Spotify or other user apps.");
			File.WriteAllLines(path, report);
		} catch (Exception error) {
			// On failure the passes are kept and the full exception text is appended before
			// rethrowing.
			File.WriteAllLines(path, report);
			File.AppendAllText(path, "FAIL: " + error);
			throw;
		} finally {
			// Disabling the controls and clearing the display removes the fixture session whether
			// or not the checks passed.
			controls.IsEnabled = false;
			updater.ClearAll();
		}
	}

	internal static void RunFileTransport(string path, string sample) {
		var checks = new List<string>();
		void Check(bool condition, string message) { if (!condition) throw new InvalidOperationException(message); checks.Add("PASS: " + message); }
		using var engine = new AudioEngine();
		engine.Controls.Volume = 0;
		// Without a default output device the check stops before any file is opened.
		string output = AudioEngine.DefaultOutput() ?? throw new InvalidOperationException("No output for the muted file check.");
		// The file starts paused two seconds in, so no frames should be produced until it is
		// resumed.
		engine.StartFile(sample, output, TimeSpan.FromSeconds(2), paused: true);
		Thread.Sleep(200);
		Check(engine.IsActive && engine.IsFilePaused && Math.Abs(engine.Position.TotalSeconds - 2) < 0.05 && engine.FramesProduced == 0,
			"A file can start paused at an offset without producing audio frames.");
		engine.ToggleFilePause();
		Thread.Sleep(500);
		Check(!engine.IsFilePaused && engine.FramesProduced > 0 && !engine.HasEnded,
			"Resume consumes file audio through the real output at zero volume.");
		engine.ToggleFilePause();
		Thread.Sleep(150);
		// The position is sampled after a 150 ms settle and then must match exactly 250 ms later.
		TimeSpan pausedPosition = engine.Position;
		Thread.Sleep(250);
		Check(engine.IsFilePaused && engine.Position == pausedPosition, "Paused file playback stays still.");
		// A seek while paused is expected to reset FramesProduced to zero and land within 50 ms of
		// the target.
		engine.SeekFile(TimeSpan.FromSeconds(5));
		Check(engine.IsFilePaused && Math.Abs(engine.Position.TotalSeconds - 5) < 0.05 && engine.FramesProduced == 0,
			"Seeking while paused resets old audio and remains paused.");
		engine.ToggleFilePause();
		Thread.Sleep(300);
		Check(!engine.IsFilePaused && engine.Position.TotalSeconds > 5 && !engine.HasEnded,
			"Playback resumes from the new position.");
		engine.SeekFile(TimeSpan.FromSeconds(1));
		Thread.Sleep(250);
		// After 250 ms of playback from 1 s, the position must be at least 1 and under 2 seconds.
		Check(!engine.IsFilePaused && engine.Position.TotalSeconds is >= 1 and < 2 && !engine.HasEnded,
			"Seeking during playback resumes at the chosen point.");
		engine.Stop();
		Check(!engine.IsActive && !engine.IsFilePaused, "Stop releases the file session after seeking.");
		// The report is written only when every check passes; a failed check throws first, so no
		// file is written.
		File.WriteAllLines(path, checks);
	}

}
