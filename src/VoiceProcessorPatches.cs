/*
 * Hooks the voice Speaker so each incoming audio buffer is passed to a per-speaker processor from
 * VoiceProcessorRegistry before the original frame handling. It also drops that speaker's registry
 * entry when the speaker unlinks.
 */
using System;
using System.Reflection;
using System.Threading;
using HarmonyLib;
using Photon.Voice;
using Photon.Voice.Unity;

namespace PeakTwitchIntegration
{
    [HarmonyPatch]
    internal static class SpeakerOnAudioFramePatch
    {
        /// <summary>
        /// Stays 0 until the first failure. Interlocked.Exchange sets it to 1 and returns the old
        /// value, so only one error is ever logged, even across threads.
        /// </summary>
        private static int _processingFailureLogged;

        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(
                typeof(Speaker),
                "OnAudioFrame",
                new Type[] { typeof(FrameOut<float>) });
        }

        private static void Prefix(Speaker __instance, FrameOut<float> frame)
        {
            // Null or empty buffers, or a disabled plugin, pass through untouched.
            if (frame == null || frame.Buf == null || frame.Buf.Length == 0 || !Plugin.Runtime.Enabled)
            {
                return;
            }

            try
            {
                // A null processor is skipped through ?.; each frame gets a fresh settings
                // snapshot.
                VoiceProcessorRegistry.GetOrCreate(__instance)?.Process(frame.Buf, Plugin.Runtime.Snapshot());
            }
            catch (Exception ex)
            {
                // Errors are swallowed so the original OnAudioFrame still runs with the buffer.
                if (Interlocked.Exchange(ref _processingFailureLogged, 1) == 0)
                {
                    Plugin.Log.LogError(
                        "Incoming voice processing was bypassed after an error: " + ex.ToString());
                }
            }
        }
    }

    [HarmonyPatch]
    internal static class SpeakerUnlinkPatch
    {
        private static MethodBase TargetMethod()
        {
            return AccessTools.Method(typeof(Speaker), "Unlink");
        }

        private static void Prefix(Speaker __instance)
        {
            // Runs before Unlink, so the registry drops its processor for this speaker.
            VoiceProcessorRegistry.Remove(__instance);
        }
    }
}
