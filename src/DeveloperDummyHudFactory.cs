using UnityEngine;

namespace PeakTwitchIntegration;

// SKELETON: to be replaced by the real implementation.
internal static class DeveloperDummyHudFactory
{
    internal static GameObject TryCreate(Character target, string name) => null;
}
