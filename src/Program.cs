/*
 * Runs offline and device-level self-checks of the pitch pipeline and writes a text verdict to a
 * file. Run builds synthetic signals with Tone, Demo and a rhythm of bursts. Process feeds them
 * through PitchProvider by way of ArraySource, Frequency measures pitch, and an energy search
 * measures timing, with every result added to a report. Require aborts on the first hard failure,
 * while frequency misses are collected and thrown together at the end. ProbePlayback and
 * ProbeOutput instead open the real default output, the first playing a demo-original.wav from the
 * Samples folder beside the executable at zero volume, the second only initializing for it.
 */
using System.IO;
using System.Threading;
using System.Windows;

namespace PitchChanger;

public static class SelfTest
{
    /// <summary>
    /// Plays the bundled sample through AudioEngine on the default output for 1.5 seconds. It then
    /// requires that the engine is still running and has produced more than 24000 frames. Either
    /// failure throws before the PASS file is written, so the report exists only on success.
    /// </summary>
    public static void ProbePlayback(string path)
    {
        using var engine = new AudioEngine();
        // Volume is zeroed before StartFile, so the full processing path runs without audible
        // sound.
        engine.Controls.Volume = 0;
        // Throws when Windows reports no default output, before any playback is attempted.
        var device = AudioEngine.DefaultOutput() ?? throw new InvalidOperationException("No default output.");
        engine.StartFile(Path.Combine(AppContext.BaseDirectory, "Samples", "demo-original.wav"),
            device, null, false);
        Thread.Sleep(1500);
        Require(!engine.HasEnded, "Playback stopped early: " + engine.EndReason);
        Require(engine.FramesProduced > 24000,
            "Windows did not consume audio frames.");
        File.WriteAllText(path, $"PASS: Windows playback ran for 1.5 seconds at zero volume without error and consumed {engine.FramesProduced} frames through the real pitch and WASAPI path. Nothing audible was played; no recording or routing changes. Physical sound quality still needs listening feedback.");
    }

    /// <summary>
    /// Builds the same chain that playback uses: the default multimedia render endpoint, a file
    /// reader, PitchProvider, and WasapiOut in shared mode with event callbacks and an 80 ms
    /// latency. It calls Init but never Play, so only format negotiation with the device is
    /// checked.
    /// </summary>
    public static void ProbeOutput(string path)
    {
        using var enumerator = new NAudio.CoreAudioApi.MMDeviceEnumerator();
        using var device = enumerator.GetDefaultAudioEndpoint(
            NAudio.CoreAudioApi.DataFlow.Render,
            NAudio.CoreAudioApi.Role.Multimedia);
        using var reader = new NAudio.Wave.AudioFileReader(Path.Combine(
            AppContext.BaseDirectory, "Samples", "demo-original.wav"));
        using var provider = new PitchProvider(reader, new AudioControls(), true);
        using var output = new NAudio.Wave.WasapiOut(device,
            NAudio.CoreAudioApi.AudioClientShareMode.Shared, true, 80);
        output.Init(new NAudio.Wave.SampleProviders.SampleToWaveProvider(provider));
        // Converts the provider delay from frames to milliseconds; for example, 2400 frames at
        // 48000 Hz gives 1000 * 2400 / 48000 = 50.0 ms.
        File.WriteAllText(path, $"PASS: sample file decoded and audio output initialized for {device.FriendlyName}. Source {reader.WaveFormat.SampleRate} Hz / {reader.WaveFormat.Channels} channels. DSP delay {(1000.0*provider.LatencyFrames/reader.WaveFormat.SampleRate):0.0} ms. Playback was not started; nothing was recorded or played.\nThis verifies device initialization, not audible output or Windows-wide routing.");
    }

    /// <summary>
    /// A false condition ends the whole check run with an InvalidOperationException carrying the
    /// message.
    /// </summary>
    private static void Require(bool condition, string message)
    {
        if (!condition) throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Builds interleaved float samples of a steady tone at amplitude 0.18. Channel 0 carries 440
    /// Hz and every other channel 660 Hz, so stereo tests can check each channel separately. For
    /// rate 48000, 2 channels and 1 second, the array holds 96000 samples.
    /// </summary>
    private static float[] Tone(int rate, int channels, int seconds)
    {
        var output = new float[rate * seconds * channels];
        for (var frame = 0; frame < rate * seconds; frame++)
            for (var channel = 0; channel < channels; channel++)
                output[frame * channels + channel] =
                    (float)(0.18 * Math.Sin(2 * Math.PI *
                        (channel == 0 ? 440 : 660) * frame / rate));
        return output;
    }

    /// <summary>
    /// Runs a whole signal through PitchProvider with the given pitch and bypass at unity volume,
    /// draining it in reads of 510 frames until Read returns 0. The output must be exactly the
    /// input plus the latency in samples (latency frames times channels). That check is how the
    /// tests prove pitch changes leave duration alone, and any NaN or infinity also fails.
    /// </summary>
    private static float[] Process(float[] input, int rate, int channels,
        double pitch, bool bypass, out int latency)
    {
        var source = new ArraySource(input, rate, channels);
        var controls = new AudioControls
        {
            Pitch = pitch,
            Bypass = bypass,
            Volume = 1
        };
        using var provider = new PitchProvider(source, controls, true);
        latency = provider.LatencyFrames;
        var output = new List<float>(
            input.Length + latency * channels);
        var buffer = new float[510 * channels];
        // Caps the loop at 100000 reads so that a provider which never returns 0 cannot hang the
        // run.
        for (var reads = 0; reads < 100000; reads++)
        {
            var count = provider.Read(buffer, 0, buffer.Length);
            if (count == 0) break;
            output.AddRange(buffer.Take(count));
        }
        Require(output.Count == input.Length + latency * channels,
            $"Duration changed at pitch {pitch}: {output.Count} samples.");
        Require(output.All(float.IsFinite), "Audio contains non-finite samples.");
        return output.ToArray();
    }

    /// <summary>
    /// Estimates the dominant frequency of one channel over frames samples starting at frame start.
    /// The samples are Hann-windowed, zero-padded to the next power of two and transformed with the
    /// NAudio FFT. The strongest bin in the lower half is then refined by fitting a parabola
    /// through the log power of that bin and its two neighbours.
    /// </summary>
    private static double Frequency(float[] samples, int rate, int channels,
        int channel, int start, int frames)
    {
        // For frames = 96000, Log2 is about 16.55, so power is 17 and size is 131072. At 48000 Hz
        // each bin then spans 48000 / 131072 ≈ 0.366 Hz, and 440 Hz lands near bin 1201.6.
        var power = (int)Math.Ceiling(Math.Log2(frames));
        var size = 1 << power;
        var spectrum = new NAudio.Dsp.Complex[size];
        for (var frame = 0; frame < frames; frame++)
            spectrum[frame].X = samples[(start + frame) * channels + channel] *
                (float)(0.5 - 0.5 * Math.Cos(2 * Math.PI * frame / (frames - 1)));
        NAudio.Dsp.FastFourierTransform.FFT(true, power, spectrum);
        double Power(int bin) => spectrum[bin].X * spectrum[bin].X +
            spectrum[bin].Y * spectrum[bin].Y;
        var peak = 1;
        // Scans from bin 2 upward, keeping bin 1 only if nothing exceeds it, and stops early
        // enough that peak - 1 and peak + 1 always stay inside the array.
        for (var bin = 2; bin < size / 2 - 1; bin++)
            if (Power(bin) > Power(peak)) peak = bin;
        Require(Power(peak) > 1e-8, "No usable pitched signal detected.");
        // The 1e-30 floor keeps Log finite when a neighbouring bin has exactly zero power.
        var left = Math.Log(Math.Max(1e-30, Power(peak - 1)));
        var middle = Math.Log(Power(peak));
        var right = Math.Log(Math.Max(1e-30, Power(peak + 1)));
        // The vertex of the parabola gives an offset in bins, between -0.5 and 0.5 when the middle
        // bin is the local maximum. Multiplying by rate / size then turns the fractional bin into
        // Hertz.
        var offset = 0.5 * (left - right) / (left - 2 * middle + right);
        return rate * (peak + offset) / size;
    }

    /// <summary>
    /// Writes the samples unchanged as a 32-bit IEEE float WAV; disposing the writer at the end of
    /// the method completes the file header.
    /// </summary>
    private static void WriteWave(string path, float[] samples, int rate, int channels)
    {
        using var writer = new NAudio.Wave.WaveFileWriter(path,
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(rate, channels));
        writer.WriteSamples(samples, 0, samples.Length);
    }

    /// <summary>
    /// Synthesizes a 12-second stereo loop. A root taken from the four-entry table changes every 3
    /// seconds, and a pulse plus upper harmonic retrigger every 0.5 seconds. A pad of three
    /// partials is gated per 3-second bar with a 30 ms rise and 80 ms fall. A 40 ms fade-in and 250
    /// ms fade-out wrap the whole signal, and the right channel subtracts half the harmonic instead
    /// of adding it.
    /// </summary>
    private static float[] Demo(int rate)
    {
        var samples = new float[rate * 12 * 2];
        var chords = new[] { 110.0, 98.0, 130.8128, 87.3071 };
        for (var frame = 0; frame < rate * 12; frame++)
        {
            var time = frame / (double)rate;
            var beat = time % 0.5;
            var bar = time % 3.0;
            // At time 7.5 s, (int)(7.5 / 3) is 2, which selects the third root in the table.
            var root = chords[(int)(time / 3) % chords.Length];
            var enter = Math.Min(1, time / 0.04);
            var leave = Math.Min(1, (12 - time) / 0.25);
            // The envelope is 0 at each beat start and rises within a few milliseconds because of
            // the factor 130. It then decays at rate 7 per second until the next half-second beat
            // resets it.
            var envelope = (1 - Math.Exp(-beat * 130)) * Math.Exp(-beat * 7);
            var gate = Math.Min(1, bar / 0.03) * Math.Min(1, (3.0 - bar) / 0.08);
            var pad = (Math.Sin(2 * Math.PI * root * 2 * time) +
                0.55 * Math.Sin(2 * Math.PI * root * 2.37841423 * time) +
                0.4 * Math.Sin(2 * Math.PI * root * 3 * time)) * 0.065 * gate;
            var pulse = Math.Sin(2 * Math.PI * root * time) * 0.16 * envelope;
            var harmonic = Math.Sin(2 * Math.PI * root * 4 * time) * 0.04 * envelope;
            samples[frame * 2] = (float)((pad + pulse + harmonic) * enter * leave);
            samples[frame * 2 + 1] =
                (float)((pad + pulse - harmonic * 0.5) * enter * leave);
        }
        return samples;
    }

    /// <summary>
    /// Executes every offline check in a fixed order, counting each one in checks and appending a
    /// line to report. Most checks call Require and abort immediately, but frequency misses are
    /// only appended to failures. If any misses exist, the report plus the misses goes to
    /// measurement-details.txt and the method throws; otherwise the report goes to
    /// audio-checks.txt. The demo WAV files are written before either outcome.
    /// </summary>
    public static void Run(string folder)
    {
        Directory.CreateDirectory(folder);
        var report = new System.Text.StringBuilder("Pitch changer audio checks\n");
        var checks = 0;
        var failures = new List<string>();
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();

        // Real live-input transport, including packet gaps and recovery.
        var live = new LiveAudioSource(
            NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(48000, 2));
        // One packet is 960 stereo frames (20 ms at 48 kHz) taken from the start of a tone.
        var packet = Tone(48000, 2, 1);
        // 960 frames times 2 channels times 4 bytes per float gives 7680 bytes, which is the first
        // 1920 floats of the tone.
        var packetBytes = new byte[960 * 2 * 4];
        Buffer.BlockCopy(packet, 0, packetBytes, 0, packetBytes.Length);
        // 960 floats make 480 stereo frames per read, half a packet.
        var liveOut = new float[960];
        // Give the startup reserve a small extra packet so the same steady
        // render sizes continue to be covered after backlog protection.
        for (var initialPacket = 0; initialPacket < 3; initialPacket++)
            live.Add(packetBytes, packetBytes.Length);
        live.Read(liveOut, 0, liveOut.Length);
        // After three packets, the first read must still return silence with priming set, showing
        // the source holds audio back until its reserve is built.
        Require(liveOut.All(value => value == 0) && live.IsPriming,
            "The live route did not build its startup reserve.");
        checks++;
        live.Add(packetBytes, packetBytes.Length);
        // Each 960-sample read takes 480 stereo frames, half a packet, and a packet arrives every
        // other cycle, so supply meets demand and the reserve must carry each gap without an underrun.
        for (var cycle = 0; cycle < 300; cycle++)
        {
            if (cycle % 2 == 0) live.Add(packetBytes, packetBytes.Length);
            live.Read(liveOut, 0, liveOut.Length);
            Require(liveOut.Any(value => value != 0),
                "The live route inserted a gap during steady input.");
        }
        Require(live.Underruns == 0 && live.Resets == 0,
            "The steady live route lost buffer stability.");
        checks++;
        // Thirty reads with no input ask for 14400 frames. They must drain the reserve and
        // register exactly one underrun, returning the source to priming rather than counting an
        // underrun for every empty read.
        for (var missing = 0; missing < 30; missing++) live.Read(liveOut, 0, liveOut.Length);
        Require(live.IsPriming && live.Underruns == 1,
            "The live route did not recover safely from an interruption.");
        checks++;
        // Twenty packets in a row, 19200 frames with no reads in between, must trigger at least
        // one backlog reset.
        for (var burst = 0; burst < 20; burst++) live.Add(packetBytes, packetBytes.Length);
        Require(live.Resets > 0, "The live route let a backlog grow without bound.");
        checks++;
        // The first read after the reset must still contain only finite values.
        live.Read(liveOut, 0, liveOut.Length);
        Require(liveOut.All(float.IsFinite),
            "The live route produced invalid samples after reset.");
        checks++;
        report.AppendLine("PASS live routing: startup reserve, continuous packets, interruption recovery, bounded backlog, and finite samples after reset");

        // Actual playback adapter and Windows bitstream conversion.
        using (var pitch = new PitchProvider(
            new ArraySource(Tone(48000, 2, 1), 48000, 2), new AudioControls(), true))
        {
            // SampleToWaveProvider turns the float samples into bytes as a playback device would
            // consume them; the loop reads until it returns 0.
            var converted = new NAudio.Wave.SampleProviders.SampleToWaveProvider(pitch);
            var bytes = new byte[4096];
            long total = 0;
            int read;
            while ((read = converted.Read(bytes, 0, bytes.Length)) > 0) total += read;
            // With a latency of L frames, the expected size is (48000 + L) frames times 2 channels
            // times 4 bytes; for L = 0 that is 384000 bytes.
            Require(total == (48000L + pitch.LatencyFrames) * 2 * 4,
                "The Windows output adapter changed the audio length.");
            report.AppendLine("PASS actual Windows output adapter: pitched samples converted into playback bytes, including end-of-stream");
            checks++;
        }

        // Covers 44.1 kHz and 48 kHz in both mono and stereo, each with a 4-second tone.
        foreach (var rate in new[] { 44100, 48000 })
            foreach (var channels in new[] { 1, 2 })
            {
                var input = Tone(rate, channels, 4);
                foreach (var pitch in new[] { -12, -3, -2, 0, 2, 12 })
                {
                    var output = Process(input, rate, channels, pitch, false, out var latency);
                    for (var channel = 0; channel < channels; channel++)
                    {
                        // Measures 2 seconds starting one second after the latency, so the
                        // start-up region and the end of the stream are excluded.
                        var measured = Frequency(output, rate, channels, channel,
                            latency + rate, rate * 2);
                        // This is the equal-tempered target: pitch -3 gives 440 * 2^(-3/12) ≈
                        // 370.0 Hz, and pitch 12 doubles 440 Hz to 880 Hz.
                        var expected = (channel == 0 ? 440 : 660) *
                            Math.Pow(2, pitch / 12.0);
                        // A miss of 1 Hz or more is only recorded here, so the remaining
                        // combinations still run and appear in the report.
                        if (Math.Abs(measured - expected) >= 1)
                            failures.Add($"{rate} Hz / {channels} ch / pitch {pitch} / channel {channel + 1}: measured {measured:F3}, expected {expected:F3}, cents error {1200*Math.Log2(measured/expected):F2}");
                        report.AppendLine($"{(Math.Abs(measured-expected) < 1 ? "PASS" : "FAIL")} {rate} Hz / {channels} ch / pitch {pitch:+0.0;-0.0;0} / channel {channel + 1}: {measured:F2} Hz (target {expected:F2}); duration unchanged");
                        checks++;
                    }
                }
                // Bypass with a non-zero pitch must reproduce the input apart from the reported
                // latency. The comparison skips the first second of input, which is rate *
                // channels samples.
                var bypassed = Process(input, rate, channels, -3, true, out var bypassLatency);
                var maxDifference = 0.0;
                for (var index = rate * channels; index < input.Length; index++)
                    maxDifference = Math.Max(maxDifference,
                        Math.Abs(input[index] - bypassed[index + bypassLatency * channels]));
                Require(maxDifference < 1e-6, "Original comparison changed the signal.");
                report.AppendLine($"PASS original comparison: sample-identical after latency ({rate} Hz / {channels} ch)");
                checks++;
            }

        // Beat repeats at the same tempo for each adjustment.
        var rhythm = new float[48000 * 6];
        // Builds a 6-second mono signal of 440 Hz bursts, each 0.12 s long with a half-sine
        // envelope. A burst starts every 0.5 s from 1 s up to 5 s, giving eight beats.
        for (var frame = 0; frame < rhythm.Length; frame++)
        {
            var time = frame / 48000.0;
            // For times below 1 s the remainder is negative, but the time >= 1 test excludes those
            // frames anyway.
            var local = (time - 1.0) % (60.0 / 120);
            if (time >= 1 && time < 5 && local >= 0 && local < 0.12)
                rhythm[frame] = (float)(0.2 * Math.Sin(Math.PI * local / 0.12) *
                    Math.Sin(2 * Math.PI * 440 * time));
        }
        foreach (var pitch in new[] { -2, 2 })
        {
            var output = Process(rhythm, 48000, 1, pitch, false, out var latency);
            var starts = new List<int>();
            for (var beat = 0; beat < 8; beat++)
            {
                // Beat n is expected at latency + 48000 + n * 24000 frames; for n = 3 and a
                // latency of 0 that is frame 120000, at 2.5 s.
                var expected = latency + 48000 + beat * 48000 / 2;
                var strongest = -1.0;
                var position = expected;
                // Slides a 480-frame (10 ms) energy window in 240-frame steps across 16000 frames
                // after the expected start and keeps the position with the most energy.
                for (var search = expected; search < expected + 16000; search += 240)
                {
                    var energy = 0.0;
                    for (var frame = search; frame < search + 480; frame++)
                        energy += output[frame] * output[frame];
                    if (energy > strongest) (strongest, position) = (energy, search);
                }
                // Near a burst peak, a window holds roughly 0.2² × 0.5 × 480 ≈ 9.6, so 0.1 only
                // fails when the beat is effectively missing.
                Require(strongest > 0.1, "A rhythm beat disappeared.");
                starts.Add(position);
            }
            // This averages the seven gaps between the first and last beat in seconds. It must
            // stay within 5 ms of 0.5 s, which a tempo change would break even if every beat were
            // still found.
            var interval = (starts[^1] - starts[0]) / 7.0 / 48000;
            Require(Math.Abs(interval - 0.5) < 0.005,
                "Pitch adjustment changed the beat spacing.");
            report.AppendLine($"PASS rhythm at {pitch:+0;-0}: eight beats, average spacing {interval:F4} s (target 0.5000 s)");
            checks++;
        }

        // Smooth block boundaries and 50% Pitch On/Original comparison.
        using (var native = new NativeDsp(48000, 2))
        {
            var input = Tone(48000, 2, 4);
            var block = new float[480 * 2];
            var output = new float[480 * 2];
            var last = 0f;
            var maximum = 0f;
            // Feeds the 4-second tone in blocks of 480 frames at pitch -3. The flag argument turns
            // true from the halfway point, and the gain argument drops to 0.5 for the final
            // quarter, so both transitions happen mid-stream.
            for (var start = 0; start < input.Length; start += block.Length)
            {
                Array.Copy(input, start, block, 0, block.Length);
                native.Process(block, output, 480, -3,
                    start >= input.Length / 2, start >= input.Length * 3 / 4 ? 0.5f : 1);
                // Only the left channel (even indices) is tracked, and last carries across blocks,
                // so jumps at block boundaries are measured as well.
                for (var index = 0; index < output.Length; index += 2)
                {
                    maximum = Math.Max(maximum, Math.Abs(output[index] - last));
                    last = output[index];
                }
            }
            // The 0.18 tone at 440 Hz changes by at most about 0.18 × 2π × 440 / 48000 ≈ 0.0104
            // per sample. A limit of 0.08 leaves room for the shifted signal but catches clicks at
            // the switches.
            Require(maximum < 0.08f,
                $"Large discontinuity during comparison: {maximum}.");
            report.AppendLine($"PASS comparison and volume transition: largest adjacent-sample jump {maximum:F4}");
            checks++;
        }

        var fullDemo = Demo(48000);
        WriteWave(Path.Combine(folder, "demo-original.wav"), fullDemo, 48000, 2);
        foreach (var pitch in new[] { -2.0, 2 })
        {
            var shifted = Process(fullDemo, 48000, 2, pitch, false, out var demoLatency);
            // The shifted output drops its first demoLatency frames and is trimmed to the original
            // length, so all three files line up sample for sample.
            WriteWave(Path.Combine(folder, pitch < 0 ? "demo-lower.wav" : "demo-higher.wav"),
                shifted.Skip(demoLatency * 2).Take(fullDemo.Length).ToArray(), 48000, 2);
        }
        // checks - failures.Count gives the pass count because every collected failure was also
        // counted as a check.
        report.AppendLine($"\n{checks - failures.Count}/{checks} audio checks passed in {stopwatch.Elapsed.TotalSeconds:F2} seconds. No audio devices opened, no recording, and no audio played by this test.");
        report.AppendLine("Generated demo is a synthetic chord/pulse loop, not a music-quality listening verdict.");
        if (failures.Count > 0)
        {
            File.WriteAllText(Path.Combine(folder, "measurement-details.txt"),
                report + "\nOUTSIDE TOLERANCE:\n" + string.Join("\n", failures));
            throw new InvalidOperationException(string.Join("\n", failures));
        }
        File.WriteAllText(Path.Combine(folder, "audio-checks.txt"), report.ToString());
    }

    /// <summary>
    /// Serves a fixed float array as an ISampleProvider. It advances position on each Read and
    /// returns 0 once the array is used up, which ends the drain loop in Process.
    /// </summary>
    private sealed class ArraySource : NAudio.Wave.ISampleProvider
    {
        private readonly float[] samples;
        private int position;

        public NAudio.Wave.WaveFormat WaveFormat { get; }

        public ArraySource(float[] samples, int rate, int channels)
        {
            this.samples = samples;
            WaveFormat = NAudio.Wave.WaveFormat.CreateIeeeFloatWaveFormat(
                rate, channels);
        }

        public int Read(float[] buffer, int offset, int count)
        {
            // Never copies past the array end; once position reaches samples.Length, read is 0.
            var read = Math.Min(count, samples.Length - position);
            Array.Copy(samples, position, buffer, offset, read);
            position += read;
            return read;
        }
    }
}
