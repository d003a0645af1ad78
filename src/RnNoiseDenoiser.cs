/*
 * Denoises interleaved float audio in place. Each channel is resampled to 48 kHz, run through
 * native RNNoise one fixed-size frame at a time, resampled back and blended with the original.
 * Each channel keeps its own native state and scratch buffers, which carry over between calls to
 * Process. The constructor creates one native state per channel and frees any already created if a
 * later one fails. Dispose releases them, after which Process returns -1 and leaves the samples
 * untouched. Otherwise Process returns the mean clamped voice probability over every frame it
 * processed.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace PeakTwitchIntegration;

internal sealed class RnNoiseDenoiser : IDisposable
{
    internal const int TargetSampleRate = 48_000;
    private const string NativeLibrary = "librnnoise-0.dll";

    private readonly ChannelState[] _channelStates;
    private readonly int _inputSampleRate;
    private readonly int _channels;
    private readonly int _frameSize;
    private bool _disposed;

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern int rnnoise_get_frame_size();

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern IntPtr rnnoise_create(IntPtr model);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern void rnnoise_destroy(IntPtr state);

    [DllImport(NativeLibrary, CallingConvention = CallingConvention.Cdecl)]
    private static extern unsafe float rnnoise_process_frame(IntPtr state, float* output, float* input);

    internal RnNoiseDenoiser(int inputSampleRate, int channels)
    {
        // Both values are clamped to at least 1 so the rate ratio and the division into frames in
        // Process cannot divide by zero.
        _inputSampleRate = Math.Max(inputSampleRate, 1);
        _channels = Math.Max(channels, 1);

        // Every rnnoise_process_frame call consumes exactly this many samples, so the per-channel
        // Input and Output buffers are sized from it.
        _frameSize = rnnoise_get_frame_size();
        if (_frameSize <= 0)
        {
            throw new InvalidOperationException("RNNoise returned an invalid frame size.");
        }

        _channelStates = new ChannelState[_channels];
        try
        {
            for (var channel = 0; channel < _channelStates.Length; channel++)
            {
                _channelStates[channel] = new ChannelState(_frameSize);
            }
        }
        catch
        {
            // Channels not yet created are still null here, which is why Dispose uses a
            // null-conditional call on each state.
            Dispose();
            throw;
        }
    }

    internal unsafe float Process(float[] interleavedSamples, float strength)
    {
        if (_disposed || interleavedSamples.Length == 0)
        {
            return -1f;
        }

        strength = Clamp(strength, minimum: 0f, maximum: 1f);
        // Samples per channel; a trailing partial group of interleaved samples is dropped by
        // integer division and never rewritten.
        var frameCount = interleavedSamples.Length / _channels;
        // Example: 480 frames at 44100 Hz gives 480 * 48000 / 44100 = 522.4, rounded to 522 native
        // samples; with a 480-sample frame size that is one complete frame plus 42 leftover
        // samples.
        var nativeSampleCount = (int)Math.Round(frameCount * (double)TargetSampleRate / _inputSampleRate);
        var completeFrames = nativeSampleCount / _frameSize;
        // Buffers too short for one native frame are returned unchanged with -1.
        if (completeFrames == 0)
        {
            return -1f;
        }

        var probabilitySum = 0f;
        var probabilityCount = 0;
        for (var channel = 0; channel < _channels; channel++)
        {
            var state = _channelStates[channel];
            state.EnsureResampleCapacity(nativeSampleCount);

            for (var index = 0; index < nativeSampleCount; index++)
            {
                var sourcePosition = index * (float)_inputSampleRate / TargetSampleRate;
                state.ResampledInput[index] = SampleInterleavedLinear(
                    interleavedSamples,
                    frameCount,
                    sourcePosition,
                    channel,
                    _channels);
                // Pre-filling the output with the input lets leftover samples beyond the last
                // complete frame pass through undenoised instead of reading stale data.
                state.ResampledOutput[index] = state.ResampledInput[index];
            }

            for (var frameIndex = 0; frameIndex < completeFrames; frameIndex++)
            {
                var offset = frameIndex * _frameSize;
                for (var index = 0; index < _frameSize; index++)
                {
                    // Samples are scaled by 32768 going in and divided by 32768 coming out, so the
                    // float range -1..1 is restored after processing.
                    state.Input[index] = state.ResampledInput[offset + index] * 32768f;
                }

                float frameProbability;
                fixed (float* inputPointer = state.Input)
                fixed (float* outputPointer = state.Output)
                {
                    frameProbability = rnnoise_process_frame(state.NativeState, outputPointer, inputPointer);
                }

                // The probability is averaged over all frames of all channels, not per channel.
                probabilitySum += Clamp(frameProbability, minimum: 0f, maximum: 1f);
                probabilityCount++;

                for (var index = 0; index < _frameSize; index++)
                {
                    state.ResampledOutput[offset + index] = state.Output[index] / 32768f;
                }
            }

            for (var frame = 0; frame < frameCount; frame++)
            {
                var target = frame * _channels + channel;
                // Each original frame is mapped back to its fractional position on the 48 kHz
                // timeline and read by linear interpolation.
                var nativePosition = frame * (float)TargetSampleRate / _inputSampleRate;
                var original = interleavedSamples[target];
                var denoised = SampleLinear(
                    state.ResampledOutput,
                    nativeSampleCount,
                    nativePosition);
                // Blends linearly: strength 0 keeps the original, 1 takes the denoised sample, and
                // 0.5 lands halfway between them.
                interleavedSamples[target] = original + (denoised - original) * strength;
            }
        }

        return probabilityCount > 0 ? probabilitySum / probabilityCount : -1f;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        foreach (var state in _channelStates)
        {
            state?.Dispose();
        }
    }

    private static float SampleInterleavedLinear(
        float[] source,
        int samplesPerChannel,
        float position,
        int channel,
        int channels)
    {
        // Indices are clamped to the last sample, so a position at or past the end returns that
        // last value instead of reading out of bounds.
        var first = Math.Min((int)position, samplesPerChannel - 1);
        var second = Math.Min(first + 1, samplesPerChannel - 1);
        var fraction = position - first;
        var firstValue = source[first * channels + channel];
        var secondValue = source[second * channels + channel];
        return firstValue + (secondValue - firstValue) * fraction;
    }

    private static float SampleLinear(float[] source, int length, float position)
    {
        var first = Math.Min((int)position, length - 1);
        var second = Math.Min(first + 1, length - 1);
        var fraction = position - first;
        return source[first] + (source[second] - source[first]) * fraction;
    }

    private static float Clamp(float value, float minimum, float maximum)
    {
        if (value < minimum)
        {
            return minimum;
        }

        return value > maximum ? maximum : value;
    }

    private sealed class ChannelState : IDisposable
    {
        /// <summary>
        /// A field rather than a property, so Dispose can pass it by ref to Interlocked.Exchange.
        /// </summary>
        internal IntPtr NativeState;

        internal ChannelState(int frameSize)
        {
            Input = new float[frameSize];
            Output = new float[frameSize];
            ResampledInput = Array.Empty<float>();
            ResampledOutput = Array.Empty<float>();
            NativeState = rnnoise_create(IntPtr.Zero);
            if (NativeState == IntPtr.Zero)
            {
                throw new InvalidOperationException("RNNoise could not allocate a denoising state.");
            }
        }

        internal float[] Input { get; }

        internal float[] Output { get; }

        internal float[] ResampledInput { get; private set; }

        internal float[] ResampledOutput { get; private set; }

        /// <summary>
        /// Buffers only grow; when replaced, both are reallocated together and their old contents
        /// are discarded.
        /// </summary>
        internal void EnsureResampleCapacity(int requiredLength)
        {
            if (ResampledInput.Length >= requiredLength)
            {
                return;
            }

            ResampledInput = new float[requiredLength];
            ResampledOutput = new float[requiredLength];
        }

        public void Dispose()
        {
            // Swapping in zero first ensures the native state is destroyed at most once, even if
            // Dispose runs twice.
            var state = Interlocked.Exchange(ref NativeState, IntPtr.Zero);
            if (state != IntPtr.Zero)
            {
                rnnoise_destroy(state);
            }
        }
    }
}
