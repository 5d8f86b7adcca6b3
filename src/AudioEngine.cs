/*
 * Plays an audio file, or live loopback capture from one device, through the native pitch
 * processor into a chosen output device using WASAPI shared mode. AudioEngine runs one session at
 * a time: every start calls Stop, builds a source, wraps it in a PitchProvider that reads the
 * shared AudioControls, and initializes a WasapiOut. The UI thread writes controls while the audio
 * thread reads them through volatile fields. A generation counter bumped by Stop lets callbacks
 * from a torn-down session be ignored, and completed with endReason reports why the current
 * session ended.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace PitchChanger;

/// <summary>
/// ToString yields the friendly name, so list controls bound to devices display it.
/// </summary>
public sealed record AudioDevice(string Id, string Name)
{
    public override string ToString() => Name;
}

public sealed class AudioControls
{
    /// <summary>
    /// Fields are read and written with Volatile so the audio thread sees UI changes without a
    /// lock; pitch starts at -3 and is clamped to -12..12, volume to 0..1, so setting 1.5 stores 1.
    /// </summary>
    double pitch = -3;
    float volume = 0.70f;
    int bypass;
    public double Pitch { get => Volatile.Read(ref pitch); set => Volatile.Write(ref pitch, Math.Clamp(value, -12, 12)); }
    public float Volume { get => Volatile.Read(ref volume); set => Volatile.Write(ref volume, Math.Clamp(value, 0, 1)); }
    public bool Bypass { get => Volatile.Read(ref bypass) != 0; set => Volatile.Write(ref bypass, value ? 1 : 0); }
}

public sealed class PitchProvider : ISampleProvider, IDisposable
{
    readonly ISampleProvider source;
    readonly AudioControls controls;
    readonly NativeDsp dsp;
    /// <summary>
    /// Scratch buffers of 2048 interleaved frames; Read processes the caller's request in chunks of
    /// at most this size.
    /// </summary>
    readonly float[] input;
    readonly float[] output;
    /// <summary>
    /// True for file sources: when the source runs short, up to the processor's latency worth of
    /// zeros is pushed through so its delayed tail is heard before Read returns 0.
    /// </summary>
    readonly bool finite;
    readonly object gate = new();
    bool disposed;
    bool ended;
    int tailRemaining;
    float peak;

    public WaveFormat WaveFormat => source.WaveFormat;
    public int LatencyFrames => dsp.Latency;
    public float Peak => Volatile.Read(ref peak);
    public long FramesProduced { get; private set; }

    public PitchProvider(ISampleProvider source, AudioControls controls, bool finite)
    {
        if (source.WaveFormat.Channels is < 1 or > 2)
            throw new NotSupportedException("Use a mono or stereo source for this first version.");
        this.source = source;
        this.controls = controls;
        this.finite = finite;
        dsp = new(source.WaveFormat.SampleRate, source.WaveFormat.Channels);
        input = new float[2048 * WaveFormat.Channels];
        output = new float[input.Length];
        // Tail counted in samples, for example a 512-frame latency in stereo gives 1024 samples.
        tailRemaining = dsp.Latency * WaveFormat.Channels;
    }

    public int Read(float[] buffer, int offset, int count)
    {
        // The lock stops Dispose from freeing the native processor during Process.
        lock (gate)
        {
            if (disposed) return 0;
            var done = 0;
            var peak = 0f;
            while (done < count)
            {
                var requested = Math.Min(input.Length, count - done);
                // Rounds down to whole frames: 5 samples in stereo becomes 4, and a request under
                // one frame ends the loop.
                requested -= requested % WaveFormat.Channels;
                if (requested == 0) break;
                // Cleared so any part the source does not fill is silence; those zeros form the
                // flushed tail.
                Array.Clear(input, 0, requested);
                int read = ended ? 0 : source.Read(input, 0, requested);
                int available = requested;
                // A live source never takes this branch, so a short read still yields the full
                // requested length padded with zeros.
                if (finite && read < requested)
                {
                    ended = true;
                    // With requested 4096, read 1000 and tailRemaining 1024, flush is 1024 and
                    // available 2024; the next call reads 0 with nothing left to flush, so
                    // available is 0 and Read returns 0, ending playback.
                    var flush = Math.Min(requested - read, tailRemaining);
                    tailRemaining -= flush;
                    available = read + flush;
                }
                if (available == 0) break;
                dsp.Process(input, output, available / WaveFormat.Channels, controls.Pitch, controls.Bypass, controls.Volume);
                for (var i = 0; i < available; i++)
                {
                    buffer[offset + done + i] = output[i];
                    peak = Math.Max(peak, MathF.Abs(output[i]));
                }
                done += available;
            }
            // Peak reflects only the samples from this call.
            Volatile.Write(ref this.peak, peak);
            FramesProduced += done / WaveFormat.Channels;
            return done;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            // Repeated Dispose calls do nothing.
            if (disposed) return;
            disposed = true;
            dsp.Dispose();
        }
    }
}

public sealed class AudioEngine : IDisposable
{
    public AudioControls Controls { get; } = new();
    WasapiOut? player;
    LiveLoopbackCapture? capture;
    AudioFileReader? reader;
    MMDevice? inputDevice;
    MMDevice? outputDevice;
    LiveAudioSource? liveSource;
    PitchProvider? provider;
    string? endReason;
    /// <summary>
    /// Int flag so it can be read and written with Volatile; set when the current session has
    /// stopped.
    /// </summary>
    int completed;
    int generation;
    double lastDelayMs;
    string? filePath;
    string? fileOutput;
    bool filePaused;

    public bool IsActive => player != null;
    public bool IsFilePaused => reader != null && filePaused;
    public bool HasEnded => Volatile.Read(ref completed) != 0;
    public string? EndReason => Volatile.Read(ref endReason);
    public float Peak => provider?.Peak ?? 0;
    public TimeSpan Position => reader?.CurrentTime ?? TimeSpan.Zero;
    public TimeSpan Duration => reader?.TotalTime ?? TimeSpan.Zero;
    public int DroppedBuffers => liveSource?.Resets ?? 0;
    public int Underruns => liveSource?.Underruns ?? 0;
    public long CapturedFrames => liveSource?.CapturedFrames ?? 0;
    public float InputPeak => liveSource?.Peak ?? 0;
    public long FramesProduced => provider?.FramesProduced ?? 0;
    public double DspDelayMs => lastDelayMs;

    /// <summary>
    /// Lists only active render endpoints, disposing each after copying its ID and name, sorted by
    /// name.
    /// </summary>
    public static List<AudioDevice> Devices()
    {
        using var enumerator = new MMDeviceEnumerator();
        var result = new List<AudioDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active))
            using (device)
                result.Add(new(device.ID, device.FriendlyName));
        return result.OrderBy(x => x.Name).ToList();
    }

    /// <summary>
    /// Null when no default output exists or enumeration throws.
    /// </summary>
    public static string? DefaultOutput()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            using var device = enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Multimedia);
            return device.ID;
        }
        catch { return null; }
    }

    /// <summary>
    /// The caller owns and must dispose the returned device.
    /// </summary>
    MMDevice Device(string id)
    {
        using var enumerator = new MMDeviceEnumerator();
        return enumerator.GetDevice(id);
    }

    public void StartFile(string path, string outputId, TimeSpan? position = null, bool paused = false)
    {
        Stop();
        try
        {
            reader = new(path);
            // The start position is clamped: -5 s becomes 0 and anything past the end becomes the
            // end.
            reader.CurrentTime = TimeSpan.FromSeconds(Math.Clamp(position?.TotalSeconds ?? 0, 0, reader.TotalTime.TotalSeconds));
            filePath = path;
            fileOutput = outputId;
            StartOutput(reader, outputId, finite: true);
            // A paused start leaves the player initialized but not playing.
            filePaused = paused;
            if (!paused) player!.Play();
        }
        catch { Stop(); throw; }
    }

    public void ToggleFilePause()
    {
        if (reader == null || player == null) return;
        if (IsFilePaused) player.Play();
        else player.Pause();
        filePaused = !filePaused;
    }

    public void SeekFile(TimeSpan position)
    {
        if (reader == null || filePath == null || fileOutput == null) return;
        // Seeking rebuilds the whole pipeline at the new position; IsFilePaused is read before
        // StartFile's Stop clears it, so pause state survives.
        StartFile(filePath, fileOutput, position, IsFilePaused);
    }

    public void StartWindows(string inputId, string outputId)
    {
        // Capturing what the listening device plays and sending it back to that device would feed
        // back on itself.
        if (inputId == outputId)
            throw new InvalidOperationException("Choose different incoming and listening devices to prevent an audio feedback loop.");
        Stop();
        try
        {
            inputDevice = Device(inputId);
            capture = new(inputDevice);
            liveSource = new(capture.WaveFormat);
            var source = liveSource;
            // Captures the current generation so events from this capture are ignored once Stop
            // moves it on.
            var session = Volatile.Read(ref generation);
            capture.DataAvailable += (_, e) =>
            {
                if (session == Volatile.Read(ref generation))
                    source.Add(e.Buffer, e.BytesRecorded);
            };
            capture.RecordingStopped += (_, e) =>
            {
                // Only a capture stop carrying an exception ends the session; a clean stop does
                // not.
                if (session == Volatile.Read(ref generation) && e.Exception != null)
                {
                    Volatile.Write(ref endReason, e.Exception.Message);
                    Volatile.Write(ref completed, 1);
                }
            };
            // Output starts before capture; until enough input is queued the live source outputs
            // silence.
            StartOutput(source, outputId, finite: false);
            player!.Play();
            capture.StartRecording();
        }
        catch { Stop(); throw; }
    }

    void StartOutput(ISampleProvider source, string outputId, bool finite)
    {
        // Clears the end flags from any earlier session before the new player can raise events.
        Volatile.Write(ref completed, 0);
        Volatile.Write(ref endReason, null);
        provider = new(source, Controls, finite);
        // For example a 2048-frame latency at 48000 Hz is about 42.7 ms.
        lastDelayMs = 1000.0 * provider.LatencyFrames / provider.WaveFormat.SampleRate;
        outputDevice = Device(outputId);
        player = new(outputDevice, AudioClientShareMode.Shared, true, 80);
        var session = Volatile.Read(ref generation);
        player.PlaybackStopped += (_, e) =>
        {
            // Any stop of the current player marks the session complete; endReason stays null on a
            // normal end such as a file finishing.
            if (session == Volatile.Read(ref generation))
            {
                Volatile.Write(ref endReason, e.Exception?.Message);
                Volatile.Write(ref completed, 1);
            }
        };
        player.Init(provider.ToWaveProvider());
    }

    public void Stop()
    {
        // Incremented first so events raised by the stops below are already seen as stale.
        Interlocked.Increment(ref generation);
        var oldPlayer = player;
        player = null;
        var oldCapture = capture;
        capture = null;
        // Nested finally blocks ensure capture is stopped and every resource disposed even if
        // stopping the player throws.
        try { oldPlayer?.Stop(); }
        finally
        {
            try { oldCapture?.StopRecording(); }
            finally
            {
                oldPlayer?.Dispose();
                oldCapture?.Dispose();
                // Disposing the provider takes its lock, so it waits for any Read still running.
                provider?.Dispose();
                provider = null;
                reader?.Dispose();
                reader = null;
                filePath = null;
                fileOutput = null;
                filePaused = false;
                inputDevice?.Dispose();
                inputDevice = null;
                outputDevice?.Dispose();
                outputDevice = null;
                liveSource = null;
            }
        }
    }

    public void Dispose() => Stop();
}
