using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PeakTwitchIntegration;

/// <summary>
/// Fall-damage protection per actor after a Cannon Launch or a Teammate Push. It ends at the
/// character's first real landing or when its time runs out, whichever comes first.
/// </summary>
internal static class FallDamageSafety
{
    /// <summary>A landing after less air time than this is a bounce, which leaves the protection on.</summary>
    private const float RealLandingAirSeconds = 0.25f;
    private static readonly Dictionary<int, (float Until, string Reason)> Protections = new();

    /// <summary>A later call for the same actor extends the protection, never shortens it.</summary>
    internal static void Begin(int actorNumber, float seconds, string reason)
    {
        float until = Time.time + seconds;
        if (Protections.TryGetValue(actorNumber, out var current) && current.Until > until) until = current.Until;
        Protections[actorNumber] = (until, reason);
    }

    internal static void Clear() => Protections.Clear();

    /// <summary>True when this landing's damage is skipped; a real landing ends the protection.</summary>
    internal static bool SkipsLanding(Character character)
    {
        // Bots share their owner's actor number, so only players are protected.
        if (character == null || character.isBot || character.photonView == null) return false;
        int actor = character.photonView.OwnerActorNr;
        if (!Protections.TryGetValue(actor, out var protection)) return false;
        if (Time.time >= protection.Until)
        {
            Protections.Remove(actor);
            return false;
        }

        if (character.data.sinceGrounded >= RealLandingAirSeconds) Protections.Remove(actor);
        Plugin.Log.LogInfo($"Skipped fall damage for {character.characterName} ({protection.Reason}).");
        return true;
    }
}

[HarmonyPatch(typeof(CharacterMovement), "CheckFallDamage")]
internal static class FallDamageSafetyPatch
{
    [HarmonyPrefix]
    private static bool Prefix(CharacterMovement __instance) =>
        !FallDamageSafety.SkipsLanding(__instance.GetComponent<Character>());
}
