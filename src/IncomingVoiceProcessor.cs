/*
 * Runs one interleaved float voice stream in place, first through an optional denoiser and then
 * through a loudness leveler, under a lock shared with Dispose. The denoiser's voice probability
 * steers the leveler's speech detection; the value is -1 when suppression is off or the denoiser
 * failed to start. ProcessorSettings clamps every tuning value into a fixed range, and turning
 * auto-level off resets the leveler.
 */
using System;

namespace PeakTwitchIntegration;

/// <summary>
/// Optional noise suppression followed by loudness leveling for one incoming voice stream.
/// </summary>
internal sealed class IncomingVoiceProcessor : IDisposable
{
	private readonly int _sampleRate;
	private readonly int _channels;
	private readonly LoudnessLeveler _leveler;
	private readonly object _sync = new();
	private RnNoiseDenoiser _denoiser;
	private bool _disposed;

	internal IncomingVoiceProcessor(int sampleRate, int channels)
	{
		_sampleRate = Math.Max(sampleRate, 1);
		_channels = Math.Max(channels, 1);
		_leveler = new LoudnessLeveler(_sampleRate, _channels);

		try
		{
			// If this fails, _denoiser stays null; Process then skips suppression and the leveler
			// relies on its dB gate alone.
			_denoiser = new RnNoiseDenoiser(_sampleRate, _channels);
		}
		catch (Exception exception)
		{
			Plugin.Log.LogError(
				"RNNoise could not be initialized. Loudness leveling will still work. " +
				exception.Message
			);
		}
	}

	internal void Process(float[] samples, ProcessorSettings settings)
	{
		lock (_sync)
		{
			// When processing is disabled or the processor is disposed, samples pass through
			// unchanged and the leveler keeps its state.
			if (_disposed || !settings.Enabled) return;

			float voiceProbability = -1f;
			if (settings.NoiseSuppression && _denoiser != null)
				voiceProbability = _denoiser.Process(samples, settings.SuppressionStrength);

			if (settings.AutoLevel)
			{
				_leveler.Process(samples, settings, voiceProbability);
				return;
			}

			// Resetting means that re-enabling auto-level starts from 0 dB gain with no speech
			// estimate, not from stale values.
			_leveler.Reset();
		}
	}

	public void Dispose()
	{
		lock (_sync)
		{
			if (_disposed) return;

			_disposed = true;
			_denoiser?.Dispose();
			_denoiser = null;
		}
	}
}

internal readonly struct ProcessorSettings
{
	internal ProcessorSettings(
		bool enabled, bool noiseSuppression, float suppressionStrength, bool autoLevel,
		float targetRmsDb, float equalizedVolumePercent, float minimumGainDb,
		float maximumGainDb, float speechGateDb)
	{
		Enabled = enabled;
		NoiseSuppression = noiseSuppression;
		SuppressionStrength = Clamp(suppressionStrength, 0f, 1f);
		AutoLevel = autoLevel;
		TargetRmsDb = Clamp(targetRmsDb, -30f, -10f);
		// Percent scale: 100 passes the leveled signal unchanged, 200 doubles it, 0 silences it.
		EqualizedVolumePercent = Clamp(equalizedVolumePercent, 0f, 200f);
		MinimumGainDb = Clamp(minimumGainDb, -30f, 0f);
		MaximumGainDb = Clamp(maximumGainDb, 0f, 30f);
		SpeechGateDb = Clamp(speechGateDb, -80f, -30f);
	}

	internal bool Enabled { get; }
	internal bool NoiseSuppression { get; }
	internal float SuppressionStrength { get; }
	internal bool AutoLevel { get; }
	internal float TargetRmsDb { get; }
	internal float EqualizedVolumePercent { get; }
	internal float MinimumGainDb { get; }
	internal float MaximumGainDb { get; }
	internal float SpeechGateDb { get; }

	private static float Clamp(float value, float minimum, float maximum)
	{
		if (value < minimum) return minimum;
		if (value > maximum) return maximum;
		return value;
	}
}

/// <summary>
/// Tracks the speech level of a stream, moves its gain toward the target level and limits
/// peaks below full scale.
/// </summary>
internal sealed class LoudnessLeveler
{
	private const float Epsilon = 1e-07f;
	private const float LimiterCeiling = 0.96f;
	private const float VoiceProbabilityThreshold = 0.45f;

	private readonly int _sampleRate;
	private readonly int _channels;
	private float _estimatedSpeechDb;
	private float _gainDb;
	private bool _hasSpeechEstimate;
	private float _limiterGain = 1f;

	internal LoudnessLeveler(int sampleRate, int channels)
	{
		_sampleRate = Math.Max(sampleRate, 1);
		_channels = Math.Max(channels, 1);
	}

	/// <summary>
	/// Total gain in dB, including the limiter's current reduction.
	/// </summary>
	internal float CurrentGainDb => _gainDb + LinearToDb(_limiterGain);

	internal void Process(float[] samples, ProcessorSettings settings, float voiceProbability)
	{
		if (samples.Length == 0) return;

		double sumOfSquares = 0d;
		for (int i = 0; i < samples.Length; i++)
		{
			float sample = samples[i];
			sumOfSquares += sample * sample;
		}

		// RMS over all channels together; silence is floored at -140 dB by Epsilon. Block length
		// divides by rate times channels, so 960 samples at 48 kHz stereo make 0.01 s.
		float blockDb = LinearToDb((float)Math.Sqrt(sumOfSquares / samples.Length));
		float blockSeconds = (float)samples.Length / (_sampleRate * _channels);

		// A block counts as speech if the denoiser is confident or the block is loud enough.
		// Otherwise the estimate and the gain stay frozen.
		if (voiceProbability >= VoiceProbabilityThreshold || blockDb >= settings.SpeechGateDb)
		{
			if (!_hasSpeechEstimate)
			{
				_estimatedSpeechDb = blockDb;
				_hasSpeechEstimate = true;
			}
			else
			{
				// The estimate rises fast and falls slowly, so pauses barely pull it down. With
				// 0.01 s blocks, rising covers 1-e^(-0.125), about 12% of the gap per block.
				float estimateTimeConstant = blockDb > _estimatedSpeechDb ? 0.08f : 0.9f;
				_estimatedSpeechDb += (blockDb - _estimatedSpeechDb) *
					TimeBlend(blockSeconds, estimateTimeConstant);
			}

			// Example: a -18 dB target and speech at -30 dB give +12 dB. Gain falls with a 0.05 s
			// time constant and rises with a 0.6 s one, so loud bursts are caught quickly.
			float targetGainDb = Clamp(
				settings.TargetRmsDb - _estimatedSpeechDb,
				settings.MinimumGainDb,
				settings.MaximumGainDb
			);
			float gainTimeConstant = targetGainDb < _gainDb ? 0.05f : 0.6f;
			_gainDb += (targetGainDb - _gainDb) * TimeBlend(blockSeconds, gainTimeConstant);
		}

		float levelGain = DbToLinear(_gainDb);
		float volume = settings.EqualizedVolumePercent / 100f;
		float gain = levelGain * volume;

		float peak = 0f;
		for (int i = 0; i < samples.Length; i++)
			peak = Math.Max(peak, Math.Abs(samples[i]) * gain);

		// If the gained peak exceeds 0.96, for example at 1.2, the limiter cuts to 0.8 at once. It
		// then recovers toward 1 with a 0.25 s time constant; the final clamp is a backstop.
		float limiterTarget = peak > LimiterCeiling ? LimiterCeiling / peak : 1f;
		if (limiterTarget < _limiterGain)
			_limiterGain = limiterTarget;
		else
			_limiterGain += (limiterTarget - _limiterGain) * TimeBlend(blockSeconds, 0.25f);

		float finalGain = gain * _limiterGain;
		for (int i = 0; i < samples.Length; i++)
			samples[i] = Clamp(samples[i] * finalGain, -1f, 1f);
	}

	internal void Reset()
	{
		_estimatedSpeechDb = 0f;
		_gainDb = 0f;
		_limiterGain = 1f;
		_hasSpeechEstimate = false;
	}

	/// <summary>
	/// Returns the fraction of the remaining gap a one-pole smoother closes in durationSeconds. The
	/// time constant is floored at 1 ms so the division stays finite.
	/// </summary>
	private static float TimeBlend(float durationSeconds, float timeConstantSeconds)
	{
		return 1f - (float)Math.Exp(-durationSeconds / Math.Max(timeConstantSeconds, 0.001f));
	}

	private static float DbToLinear(float decibels)
	{
		return (float)Math.Pow(10d, decibels / 20d);
	}

	private static float LinearToDb(float linear)
	{
		return 20f * (float)Math.Log10(Math.Max(linear, Epsilon));
	}

	private static float Clamp(float value, float minimum, float maximum)
	{
		if (value < minimum) return minimum;
		if (value > maximum) return maximum;
		return value;
	}
}
