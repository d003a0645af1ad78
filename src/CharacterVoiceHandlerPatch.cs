/*
 * Two patches on the per-character voice handler. One silences banished players after each Update;
 * the other replaces the volume leveling of remote players when the runtime settings ask for it.
 */
using System.Collections.Concurrent;
using HarmonyLib;
using Photon.Voice.Unity;
using UnityEngine;

namespace PeakTwitchIntegration
{
    [HarmonyPatch(typeof(CharacterVoiceHandler), "Update")]
    internal static class BanishmentCharacterVoicePatch
    {
        private static void Postfix(
            Character ___m_character,
            Recorder ___m_Recorder,
            AudioSource ___m_source,
            ref bool ___m_currentlyTransmitting,
            CharacterVoiceHandler __instance)
        {
            // Runs after Update, so the values it writes below override whatever Update set this
            // frame.
            if (___m_character == null)
            {
                return;
            }

            Photon.Pun.PhotonView photonView = ___m_character.photonView;
            // A missing view or owner yields -1, which fails the positive-actor check below and
            // leaves the handler untouched.
            int actorNumber =
                photonView != null && photonView.Owner != null
                    ? photonView.Owner.ActorNumber
                    : -1;
            if (actorNumber <= 0 ||
                Plugin.Banishment == null ||
                !Plugin.Banishment.IsActorBanished(actorNumber))
            {
                return;
            }

            if (___m_Recorder != null)
            {
                // Stops the recorder from sending, mutes local playback, and clears both the
                // private and the public transmitting flags.
                ___m_Recorder.TransmitEnabled = false;
            }

            if (___m_source != null)
            {
                ___m_source.mute = true;
            }

            ___m_currentlyTransmitting = false;

            __instance.transmitting = false;
        }
    }

    [HarmonyPatch(typeof(CharacterVoiceHandler), "UpdateAudioLevel")]
    internal static class CharacterVoiceHandlerUpdateAudioLevelPatch
    {
        /// <summary>
        /// Volume given to every remote player whose slider is not treated as muted.
        /// </summary>
        private const float GameDefaultPlayerLevel = 0.5f;

        private static bool Prefix(Character ___m_character, ref float ___audioLevel)
        {
            RuntimeSettings settings = Plugin.Runtime;
            // Takes over only when Enabled, AutoLevel and IgnoreNonZeroSliders are all on and the
            // character is remote; otherwise the game's leveling runs.
            if (!settings.Enabled ||
                !settings.AutoLevel ||
                !settings.IgnoreNonZeroSliders ||
                ___m_character == null ||
                ___m_character.IsLocal)
            {
                return true;
            }

            float playerLevel = AudioLevels.GetPlayerLevel(
                ___m_character.photonView.Owner.UserId);
            // With RespectMute, a slider at or below 0.0001 counts as muted. For example, 0 gives
            // 0, while 0.3 is replaced by 0.5. Returning false skips the game's slider-based
            // level.
            if (settings.RespectMute && playerLevel <= 0.0001f)
            {
                ___audioLevel = 0f;
            }
            else
            {
                ___audioLevel = GameDefaultPlayerLevel;
            }

            return false;
        }
    }
}
