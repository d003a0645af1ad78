using UnityEngine;

namespace PeakTwitchIntegration;

// SKELETON: to be replaced by the real implementation.
internal sealed class CannonLaunchRuntime : MonoBehaviour
{
    internal void ShowCountdown(int actorNumber, int seconds, string rewardTitle) { }
    internal void ClearCountdowns() { }
}

internal static class FallDamageSafety
{
    internal static void Begin(int actorNumber, float seconds, string reason) { }
    internal static void Clear() { }
}
