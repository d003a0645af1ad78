using UnityEngine;

namespace PeakTwitchIntegration;

// SKELETON: to be replaced by the real implementation.
internal sealed class PoltergeistController : MonoBehaviour
{
    internal bool EffectiveEnabled => Plugin.PoltergeistEnabled;
    internal int EffectiveIntervalMinutes => Plugin.PoltergeistIntervalMinutes;
    internal bool CanEditSettings => true;
    internal string SettingsStatus => "Local default";
    internal void SetSharedEnabled(bool value) => Plugin.SetLocalPoltergeistEnabled(value);
    internal void SetSharedIntervalMinutes(int value) => Plugin.SetLocalPoltergeistIntervalMinutes(value);
    internal bool HasZombieChanceOverride => false;
    internal float AutomaticZombieAmbushChancePercent => 0f;
    internal float EffectiveZombieAmbushChancePercent => 0f;
}
