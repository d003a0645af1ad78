/*
 * Maps each remote Photon Speaker to one IncomingVoiceProcessor, created on first request from the
 * speaker's remote voice sampling rate and channel count. A static dictionary guarded by a single
 * lock holds the processors, and speakers are compared by reference. Remove and DisposeAll take
 * processors out under the lock and dispose them after releasing it.
 */
using HarmonyLib;
using Photon.Voice.Unity;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

/// <summary>
/// Keeps one incoming voice processor per remote speaker.
/// </summary>
internal static class VoiceProcessorRegistry
{
    /// <summary>
    /// Uses object identity and the runtime hash, so keys never depend on any Equals or GetHashCode
    /// override on the key type.
    /// </summary>
    private sealed class ReferenceComparer<T> : IEqualityComparer<T> where T : class
    {
        internal static readonly ReferenceComparer<T> Instance = new();
        public bool Equals(T x, T y) => ReferenceEquals(x, y);
        public int GetHashCode(T obj) =>
            RuntimeHelpers.GetHashCode(obj);
    }

    private static readonly object Sync = new();
    private static readonly Dictionary<Speaker, IncomingVoiceProcessor> Processors =
        new(ReferenceComparer<Speaker>.Instance);

    /// <summary>
    /// Returns the cached processor, or null when the speaker has no remote voice yet; nothing is
    /// cached in that case, so a later call can still create one.
    /// </summary>
    internal static IncomingVoiceProcessor GetOrCreate(Speaker speaker)
    {
        lock (Sync)
        {
            if (Processors.TryGetValue(speaker, out IncomingVoiceProcessor processor))
            {
                return processor;
            }

            RemoteVoiceLink remote = speaker.RemoteVoice;

            if (remote == null)
            {
                return null;
            }

            processor = new IncomingVoiceProcessor(remote.VoiceInfo.SamplingRate,
                                                   remote.VoiceInfo.Channels);
            Processors.Add(speaker, processor);
            Plugin.Log.LogInfo(
                $"Attached incoming voice processor to player #{remote.PlayerId} " +
                $"({remote.VoiceInfo.SamplingRate} Hz, {remote.VoiceInfo.Channels} channel(s)).");
            return processor;
        }
    }

    internal static void Remove(Speaker speaker)
    {
        IncomingVoiceProcessor processor = null;

        lock (Sync)
        {
            if (Processors.TryGetValue(speaker, out processor))
            {
                Processors.Remove(speaker);
            }
        }

        processor?.Dispose();
    }

    internal static void DisposeAll()
    {
        IncomingVoiceProcessor[] snapshot;

        lock (Sync)
        {
            // Copies the values and clears the map under the lock, then disposes outside it so
            // Dispose never runs while the lock is held.
            snapshot = new IncomingVoiceProcessor[Processors.Count];
            Processors.Values.CopyTo(snapshot, 0);
            Processors.Clear();
        }

        foreach (IncomingVoiceProcessor processor in snapshot)
        {
            processor.Dispose();
        }
    }
}
