/*
 * Plain data holder for one reward redemption: a viewer, a player name and two identifiers, each
 * defaulting to an empty string.
 */
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
namespace PeakTwitchIntegration;
internal sealed class CannonLaunchRedemption
{
    internal string Viewer { get; set; } = string.Empty;
    internal string PlayerName { get; set; } = string.Empty;
    internal string RewardId { get; set; } = string.Empty;
    internal string RedemptionId { get; set; } = string.Empty;
}
