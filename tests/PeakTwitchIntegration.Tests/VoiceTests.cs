/*
 * Checks incoming voice processing: per-speaker noise suppression and loudness leveling on remote
 * voices, the leveler's gain limits and timing, the denoiser's edge cases, and leveling when the
 * native RNNoise library cannot be loaded. Audio is synthetic, mostly 20 ms blocks of 960 samples
 * at 48000 Hz, and results are judged by RMS ratios in decibels. The last test loads a second copy
 * of the plugin assembly so its native binding fails without touching the copy the other tests
 * use.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using BepInEx.Logging;
using PeakHost;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class VoiceTests : PluginTest
{
    /// <summary>
    /// Arguments in constructor order; the leveler test builds the same values with the volume
    /// changed, and the 18 and -12 match the gain limits asserted there.
    /// </summary>
    private static readonly ProcessorSettings Defaults = new(true, true, 0.9f, true, -18f, 100f, -12f, 18f, -55f);

    private static double Rms(float[] samples, int from = 0) => Math.Sqrt(samples.Skip(from).Average(s => (double)s * s));

    /// <summary>Gain in dB from what was sent to what is played, over the last third (0.5 s of 1.5 s).</summary>
    private static double GainDb((float[] Sent, float[] Played) talk) =>
        20 * Math.Log10(Rms(talk.Played, talk.Sent.Length * 2 / 3) / Rms(talk.Sent, talk.Sent.Length * 2 / 3));

    private static int LinesWith(string part)
    {
        // The log list is shared with logging threads, so it is locked while counting.
        lock (ManualLogSource.Lines) return ManualLogSource.Lines.Count(line => line.Contains(part));
    }

    [Fact]
    public void RemoteVoicesAreDenoisedAndLevelledPerSpeaker()
    {
        Speaker quiet = Host.Voice(2, 48000, 1), loud = Host.Voice(3, 44100, 2), hiss = Host.Voice(4, 48000, 1);
        var quietTalk = Host.Talk(quiet, 0.02f, 1.5f);
        var loudTalk = Host.Talk(loud, 0.9f, 1.5f);
        Assert.InRange(GainDb(quietTalk), 6, 18);
        Assert.InRange(GainDb(loudTalk), -12.5, -6);
        Assert.True(GainDb(Host.Talk(hiss, 0f, 1.5f)) <= 0);
        // Each attach message appears exactly once, so a speaker gets one processor however many
        // frames it plays.
        Assert.Equal(1, LinesWith("Attached incoming voice processor to player #2 (48000 Hz, 1 channel(s))."));
        Assert.Equal(1, LinesWith("Attached incoming voice processor to player #3 (44100 Hz, 2 channel(s))."));

        Plugin.SetEqualizedVolumePercent(200f);
        // At 200% volume a 0.9 signal is still limited to a peak of 0.96.
        Assert.True(Host.Talk(loud, 0.9f, 1.5f).Played.Max(Math.Abs) <= 0.96f);
        Plugin.SetEqualizedVolumePercent(50f);
        // A new speaker starts from fresh state like quietTalk did, so at 50% every sample must be
        // half of quietTalk's output within 1e-5.
        float[] half = Host.Talk(Host.Voice(5, 48000, 1), 0.02f, 1.5f).Played;
        Assert.All(half.Select((s, i) => s - quietTalk.Played[i] / 2), d => Assert.InRange(d, -1e-5f, 1e-5f));

        Plugin.Runtime.AutoLevel = false;
        Plugin.Runtime.SuppressionStrength = 0.5f;
        var hissed = Host.Talk(hiss, 0f, 1.5f);
        // With leveling off and strength 0.5, hiss is measured from sample 48000 and must keep
        // 52–58% of its RMS.
        Assert.InRange(Rms(hissed.Played, 48000) / Rms(hissed.Sent, 48000), 0.52, 0.58);
        Host.Talk(quiet, 0.02f, 0.02f);
        Plugin.Runtime.AutoLevel = true;
        var restarted = Host.Talk(quiet, 0.02f, 0.2f);
        // After leveling is turned back on, output stays under twice the sent RMS, about +6 dB,
        // below the 6–18 dB gain asserted earlier.
        Assert.True(Rms(restarted.Played) < 2 * Rms(restarted.Sent));
        Plugin.SetProcessingEnabled(false);
        var untouched = Host.Talk(quiet, 0.02f, 0.2f);
        Assert.Equal(untouched.Sent, untouched.Played);
        Plugin.SetProcessingEnabled(true);

        IncomingVoiceProcessor processor = VoiceProcessorRegistry.GetOrCreate(quiet);
        // Once unlinked, frames pass through unchanged, and relinking makes the registry return a
        // new processor instead of the old one.
        quiet.Unlink();
        float[] frame = untouched.Sent[..960], copy = (float[])frame.Clone();
        processor.Process(copy, Defaults);
        Assert.Equal(frame, quiet.Receive(copy));
        quiet.Link(new RemoteVoiceLink(new VoiceInfo { SamplingRate = 48000, Channels = 1 }, 2));
        Assert.NotSame(processor, VoiceProcessorRegistry.GetOrCreate(quiet));

        var broken = new GameObject("Broken").AddComponent<Speaker>();
        // A link without voice info makes processing fail; both frames still come back unchanged
        // and the bypass is logged once, not for every frame.
        broken.Link(new RemoteVoiceLink(null, 9));
        Assert.Equal(frame, broken.Receive((float[])frame.Clone()));
        Assert.Equal(frame, broken.Receive((float[])frame.Clone()));
        Assert.Equal(1, LinesWith("Incoming voice processing was bypassed after an error"));
    }

    [Fact]
    public void LevelerGatesAttacksFastReleasesSlowlyAndLimits()
    {
        var leveler = new LoudnessLeveler(48000, 1);
        // Feeds 50 blocks per second of 960 alternating ±level samples, whose RMS equals level,
        // and returns the highest absolute output sample.
        float Run(float level, float seconds, float probability = -1f, float volume = 100f)
        {
            var settings = new ProcessorSettings(true, true, 0.9f, true, -18f, volume, -12f, 18f, -55f);
            float peak = 0f;
            for (int block = 0; block < seconds * 50; block++)
            {
                float[] samples = Enumerable.Range(0, 960).Select(i => i % 2 == 0 ? level : -level).ToArray();
                leveler.Process(samples, settings, probability);
                peak = Math.Max(peak, samples.Max(Math.Abs));
            }
            return peak;
        }
        // 0.0001 is -80 dBFS; with no speech probability given the gain stays at 0 dB, and with
        // 0.5 it reaches 2–3.5 dB after 0.1 s and settles just under the 18 dB cap.
        Run(0.0001f, 1f);
        Assert.Equal(0f, leveler.CurrentGainDb);
        Run(0.0001f, 0.1f, 0.5f);
        Assert.InRange(leveler.CurrentGainDb, 2f, 3.5f);
        Run(0.0001f, 5f, 0.5f);
        Assert.InRange(leveler.CurrentGainDb, 17.9f, 18f);
        leveler.Reset();
        // 0.5 is about -6 dBFS, 12 dB above the -18 target, so the gain drops quickly to near -12
        // dB, also the lower limit.
        Run(0.5f, 0.1f);
        Assert.InRange(leveler.CurrentGainDb, -12f, -10f);
        Run(0.5f, 5f);
        Assert.InRange(leveler.CurrentGainDb, -12f, -11.9f);
        leveler.Reset();
        // A full-scale block at 200% volume is held to a peak of 0.95–0.96 by the limiter.
        Assert.InRange(Run(1f, 0.02f, volume: 200f), 0.95f, 0.96f);
    }

    [Fact]
    public void DenoiserKeepsStrengthZeroAndShortBuffersAndLevellingWorksWithoutRnNoise()
    {
        float[] noise = Enumerable.Range(0, 960).Select(i => 0.001f * MathF.Sin(i * 1.3f)).ToArray(), copy = (float[])noise.Clone();
        using (var denoiser = new RnNoiseDenoiser(48000, 1))
        {
            // Strength 0 returns a value in 0–1 and leaves samples unchanged; a 200-sample buffer
            // returns -1 and is left as it was.
            Assert.InRange(denoiser.Process(copy, 0f), 0f, 1f);
            Assert.Equal(noise, copy);
            float[] part = copy[..200];
            Assert.Equal(-1f, denoiser.Process(part, 1f));
            Assert.Equal(noise[..200], part);
            denoiser.Process(copy, 1f);
            Assert.NotEqual(noise, copy);
        }

        // A second copy of the plug-in binds its native calls afresh, here to a library that cannot be found.
        Assembly plugin = new AssemblyLoadContext("without RNNoise").LoadFromAssemblyPath(typeof(Plugin).Assembly.Location);
        // Every native library lookup from the copy fails, so its RNNoise calls cannot bind.
        NativeLibrary.SetDllImportResolver(plugin, (name, _, _) => throw new DllNotFoundException(name));
        // The copy has its own static Log, so it is given a logger here; otherwise its failure
        // message would have no logger to go to.
        plugin.GetType(typeof(Plugin).FullName).GetProperty("Log", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, new ManualLogSource("copy"));
        // Types in the copy differ from the test's own, so they are created by full name through
        // their non-public constructors.
        object Create(Type type, params object[] args) =>
            Activator.CreateInstance(plugin.GetType(type.FullName), BindingFlags.Instance | BindingFlags.NonPublic, null, args, null);
        object processor = Create(typeof(IncomingVoiceProcessor), 48000, 1);
        object settings = Create(typeof(ProcessorSettings), true, true, 0.9f, true, -18f, 100f, -12f, 18f, -55f);
        float[] talk = null;
        // 50 blocks are one second of ±0.01 talk, about -40 dBFS.
        for (int block = 0; block < 50; block++)
        {
            talk = Enumerable.Range(0, 960).Select(i => i % 2 == 0 ? 0.01f : -0.01f).ToArray();
            processor.GetType().GetMethod("Process", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(processor, new[] { talk, settings });
        }
        Assert.True(Logged("RNNoise could not be initialized. Loudness leveling will still work."));
        // An RMS above 0.03 means over 9.5 dB of gain was applied without the denoiser.
        Assert.True(Rms(talk) > 0.03);
    }
}
