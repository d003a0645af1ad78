/*
 * Carries a Cannon Launch redemption from the typed player name to the launch. The name must match
 * exactly one human character; otherwise the redemption is refused. A three-second countdown is
 * then shown locally and sent to the other clients. After that real-time wait, the character is
 * found again by actor number and checked once more. It then gets fall-damage protection on every
 * client, and fall and torso-force RPCs throw it upward. Every failure goes through Reject, which
 * reports the reason and completes the redemption as unsuccessful; a launch completes it as
 * successful. Initialize must run first to attach the coroutine host and the event listener, and
 * Shutdown undoes both.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace PeakTwitchIntegration
{
    /// <summary>
    /// Moment of truth for a cast Cannon Launch redemption: resolve the named
    /// player, show a countdown, then fire one launch. An unresolved name or
    /// refused launch refunds automatically.
    /// </summary>
    internal static class CannonLaunchController
    {
        /// <summary>
        /// Each event's payload also starts with its own marker string, and OnPhotonEvent acts only
        /// when code, marker, length and element types all match.
        /// </summary>
        private const byte FallProtectionEventCode = 173;
        private const byte CountdownEventCode = 174;
        private const byte TeammatePushFallProtectionEventCode = 175;
        private const string NetworkMarker = "com.local.peaktwitchintegration:cannon-launch:v1";
        private const string CountdownNetworkMarker =
            "com.local.peaktwitchintegration:cannon-countdown:v1";
        private const string TeammatePushProtectionNetworkMarker =
            "com.local.peaktwitchintegration:teammate-push-protection:v1";
        /// <summary>
        /// Protection granted after a launch, in seconds; Teammate Push protection is instead
        /// clamped to 1–30 s when broadcast.
        /// </summary>
        private const float FallProtectionSeconds = 300f;
        private const int CountdownSeconds = 3;
        /// <summary>
        /// The horizontal push relative to the unit upward component of the launch direction.
        /// </summary>
        private const float ForwardForceRatio = 0.15f;
        /// <summary>
        /// Guards Initialize and Shutdown so the event handler is attached at most once and
        /// detached only if attached.
        /// </summary>
        private static bool _initialized;
        /// <summary>
        /// Host for the launch coroutines and countdown display; null before Initialize and after
        /// Shutdown.
        /// </summary>
        private static CannonLaunchRuntime _runtime;

        /// <summary>
        /// Reuses a runtime already on the host instead of adding a second one; later calls return
        /// early.
        /// </summary>
        internal static void Initialize(MonoBehaviour host)
        {
            if (_initialized)
            {
                return;
            }

            _runtime = host.GetComponent<CannonLaunchRuntime>() ??
                host.gameObject.AddComponent<CannonLaunchRuntime>();
            PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;
            _initialized = true;
        }

        /// <summary>
        /// Also clears every active fall protection and countdown.
        /// </summary>
        internal static void Shutdown()
        {
            if (!_initialized)
            {
                return;
            }

            PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
            FallDamageSafety.Clear();
            _runtime?.ClearCountdowns();
            _runtime = null;
            _initialized = false;
        }

        /// <summary>
        /// Each early exit and the catch complete the redemption through Reject. On the success
        /// path nothing is completed here; CompleteLaunch does that after the countdown.
        /// </summary>
        internal static void HandleRedemption(
            CannonLaunchRedemption redemption)
        {
            if (!Plugin.CannonLaunchEnabled)
            {
                Reject(
                    redemption,
                    "Cannon Launch is disabled; Channel Points were refunded.");
                return;
            }

            try
            {
                bool resolved = TryFindPlayer(
                    redemption.PlayerName,
                    out Character target,
                    out string problem);
                if (!resolved)
                {
                    Reject(
                        redemption,
                        problem + " Channel Points were refunded.");
                    return;
                }
                // Dead or fully passed-out targets are refused before the countdown and checked
                // again after it.
                if (target == null ||
                    target.data == null ||
                    target.data.dead ||
                    target.data.fullyPassedOut)
                {
                    Reject(
                        redemption,
                        "'" + redemption.PlayerName +
                        "' cannot be launched right now; Channel Points were refunded.");
                    return;
                }

                // Only the owner's actor number is carried through the countdown, and the launch
                // looks the player up again by it rather than by name.
                int actorNumber =
                    target.photonView.OwnerActorNr;
                string resolvedName = GetBestName(target);
                // Throwing here lands in the catch below, which refunds.
                if (_runtime == null)
                {
                    throw new InvalidOperationException(
                        "Cannon Launch runtime is unavailable.");
                }

                // The local client shows the countdown directly; BroadcastCountdown targets only
                // the other clients, so each client shows it once.
                ShowLocalCountdown(
                    actorNumber,
                    CountdownSeconds,
                    "[PEAK] Cannon Launch");
                BroadcastCountdown(
                    actorNumber,
                    CountdownSeconds,
                    "[PEAK] Cannon Launch");
                string message = string.Format(
                    "{0} selected {1}; Cannon Launch in {2} seconds.",
                    redemption.Viewer,
                    resolvedName,
                    CountdownSeconds);
                Plugin.Log.LogInfo(message);
                Plugin.Twitch.ReportCannonLaunchResult(message);
                // The coroutine runs on the runtime host. The redemption stays open until
                // CompleteLaunch completes it one way or the other.
                _runtime.StartCoroutine(LaunchAfterCountdown(
                    redemption,
                    actorNumber,
                    resolvedName));
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(
                    "Cannon Launch failed: " + error);
                Reject(
                    redemption,
                    "Cannon Launch failed; Channel Points were refunded.");
            }
        }

        /// <summary>
        /// Protects locally with the given length first, then, when in a room, broadcasts to every
        /// client, the sender included. The broadcast length is clamped, so a 45 s request is sent
        /// as 30 and a 0.2 s request as 1, and the sender's own handler runs Begin again with that
        /// value.
        /// </summary>
        internal static void ProtectFromTeammatePush(
            Character target,
            float seconds)
        {
            if (target == null || target.photonView == null)
            {
                return;
            }

            int actorNumber = target.photonView.OwnerActorNr;
            FallDamageSafety.Begin(
                actorNumber,
                seconds,
                "Teammate Push");
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            object[] payload = new object[]
            {
                TeammatePushProtectionNetworkMarker,
                actorNumber,
                Mathf.Clamp(seconds, 1f, 30f)
            };
            RaiseEventOptions options =
                new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.All
                };
            PhotonNetwork.RaiseEvent(
                TeammatePushFallProtectionEventCode,
                payload,
                options,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// WaitForSecondsRealtime ignores Time.timeScale, so a paused or slowed game does not
        /// stretch the countdown.
        /// </summary>
        private static IEnumerator LaunchAfterCountdown(
            CannonLaunchRedemption redemption,
            int actorNumber,
            string resolvedName)
        {
            yield return new WaitForSecondsRealtime(
                CountdownSeconds);
            CompleteLaunch(redemption, actorNumber, resolvedName);
        }

        /// <summary>
        /// Re-checks the enabled flag, presence and state, because any of them may have changed
        /// during the countdown. previousName is used only in refusal messages, since the target
        /// may be gone.
        /// </summary>
        private static void CompleteLaunch(
            CannonLaunchRedemption redemption,
            int actorNumber,
            string previousName)
        {
            if (!Plugin.CannonLaunchEnabled)
            {
                Reject(
                    redemption,
                    "Cannon Launch was disabled during the countdown; Channel Points were refunded.");
                return;
            }

            try
            {
                bool stillPresent = TryFindPlayer(
                    actorNumber,
                    out Character target);
                if (!stillPresent || target == null)
                {
                    Reject(
                        redemption,
                        "'" + previousName +
                        "' left before Cannon Launch; Channel Points were refunded.");
                    return;
                }
                if (target.data == null ||
                    target.data.dead ||
                    target.data.fullyPassedOut)
                {
                    Reject(
                        redemption,
                        "'" + previousName +
                        "' cannot be launched now; Channel Points were refunded.");
                    return;
                }

                // Protection is granted locally and broadcast before any force is applied.
                BeginLocalProtection(actorNumber);
                BroadcastFallProtection(actorNumber);
                Vector3 launchForce = BuildLaunchForce(target);
                // In a room, both RPCs go to all clients so each applies the fall and the torso
                // force. Offline, the same methods are called directly.
                if (PhotonNetwork.InRoom && target.refs.view != null)
                {
                    target.refs.view.RPC(
                        "RPCA_Fall",
                        RpcTarget.All,
                        1.25f,
                        0f);
                    target.refs.view.RPC(
                        "RPCA_AddForceToBodyPart",
                        RpcTarget.All,
                        BodypartType.Torso,
                        Vector3.zero,
                        launchForce);
                }
                else
                {
                    target.RPCA_Fall(1.25f, 0f);
                    target.RPCA_AddForceToBodyPart(
                        BodypartType.Torso,
                        Vector3.zero,
                        launchForce);
                }

                string playerName = GetBestName(target);
                string message = redemption.Viewer + " launched " +
                    playerName + " with Cannon Launch.";
                Plugin.Log.LogInfo(message);
                Plugin.Twitch.ReportCannonLaunchResult(message);
                Plugin.Twitch.CompleteCannonLaunch(
                    redemption,
                    true);
            }
            catch (Exception error)
            {
                Plugin.Log.LogError(
                    "Cannon Launch failed after countdown: " + error);
                Reject(
                    redemption,
                    "Cannon Launch failed; Channel Points were refunded.");
            }
        }

        /// <summary>
        /// Flattens the view's forward onto the ground plane, normalizes it and adds it, scaled, to
        /// straight up. For example, forward (0, 0.6, 0.8) flattens to (0, 0, 0.8) and normalizes
        /// to (0, 0, 1). The direction is then (0, 1, 0.15), which Plugin.CannonLaunchForce scales.
        /// A view looking straight up flattens to nearly zero, so world forward is used instead.
        /// </summary>
        private static Vector3 BuildLaunchForce(
            Character target)
        {
            Vector3 horizontalDirection = target.transform.forward;
            if (target.refs != null && target.refs.view != null)
            {
                horizontalDirection = target.refs.view.transform.forward;
            }

            horizontalDirection = Vector3.ProjectOnPlane(
                horizontalDirection,
                Vector3.up);
            if (horizontalDirection.sqrMagnitude < 0.0001f)
            {
                horizontalDirection = Vector3.forward;
            }
            horizontalDirection.Normalize();

            return (Vector3.up +
                horizontalDirection * ForwardForceRatio) *
                Plugin.CannonLaunchForce;
        }

        /// <summary>
        /// Logs a warning, reports the message and completes the redemption as unsuccessful.
        /// </summary>
        private static void Reject(
            CannonLaunchRedemption redemption,
            string message)
        {
            Plugin.Log.LogWarning(message);
            Plugin.Twitch.ReportCannonLaunchResult(message);
            Plugin.Twitch.CompleteCannonLaunch(
                redemption,
                false);
        }

        /// <summary>
        /// Matches on the normalized character name or the owner's nickname, skipping bots, zombies
        /// and the scoutmaster. An empty name, no match or more than one match each fail with a
        /// message for the viewer.
        /// </summary>
        private static bool TryFindPlayer(
            string requestedName,
            out Character target,
            out string problem)
        {
            target = null;
            string wanted = NormalizeName(requestedName);
            if (wanted.Length == 0)
            {
                problem = "No PEAK player name was entered.";
                return false;
            }

            List<Character> found = new List<Character>();
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null ||
                    character.isBot ||
                    character.isZombie ||
                    character.isScoutmaster)
                {
                    continue;
                }

                string characterName = NormalizeName(
                    character.characterName);
                string nickName = NormalizeName(
                    character.photonView?.Owner?.NickName ??
                    string.Empty);
                // A character that matches on both names is added only once, so it still counts as
                // a single match.
                if (characterName == wanted ||
                    nickName == wanted)
                {
                    found.Add(character);
                }
            }

            if (found.Count == 1)
            {
                target = found[0];
                problem = string.Empty;
                return true;
            }
            if (found.Count > 1)
            {
                problem = "The name '" + requestedName +
                    "' is ambiguous in this lobby.";
                return false;
            }

            problem = "No active PEAK player named '" +
                requestedName + "' was found.";
            return false;
        }

        /// <summary>
        /// Returns the first human character whose owner has this actor number; characters without
        /// a PhotonView are skipped.
        /// </summary>
        private static bool TryFindPlayer(
            int actorNumber,
            out Character target)
        {
            target = null;
            foreach (Character character in Character.AllCharacters)
            {
                if (character == null ||
                    character.isBot ||
                    character.isZombie ||
                    character.isScoutmaster ||
                    character.photonView == null)
                {
                    continue;
                }

                if (character.photonView.OwnerActorNr == actorNumber)
                {
                    target = character;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Trims the name, strips any leading @ signs with the spaces after them, and upper-cases
        /// it. For example, "  @@ bob " becomes "@@ bob", then "@ bob", then "bob", and finally
        /// "BOB". Null becomes an empty string.
        /// </summary>
        internal static string NormalizeName(string name)
        {
            string value = (name ?? string.Empty).Trim();
            while (value.StartsWith("@", StringComparison.Ordinal))
            {
                value = value.Substring(1).TrimStart();
            }
            return value.ToUpperInvariant();
        }

        /// <summary>
        /// Prefers the owner's nickname; when it is blank, falls back to the character name and
        /// then to "Unknown player".
        /// </summary>
        private static string GetBestName(
            Character character)
        {
            string name =
                character.photonView?.Owner?.NickName;
            return string.IsNullOrWhiteSpace(name)
                ? character.characterName ?? "Unknown player"
                : name;
        }

        /// <summary>
        /// Sent to all clients, the sender included, so the launching client's OnPhotonEvent runs
        /// Begin again after BeginLocalProtection.
        /// </summary>
        private static void BroadcastFallProtection(
            int actorNumber)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            object[] payload = new object[]
            {
                NetworkMarker,
                actorNumber,
                FallProtectionSeconds
            };
            RaiseEventOptions options =
                new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.All
                };
            PhotonNetwork.RaiseEvent(
                FallProtectionEventCode,
                payload,
                options,
                SendOptions.SendReliable);
        }

        private static void ShowLocalCountdown(
            int actorNumber,
            int seconds,
            string rewardTitle)
        {
            _runtime?.ShowCountdown(
                actorNumber,
                seconds,
                rewardTitle);
        }

        /// <summary>
        /// Offline nothing is sent; the local countdown has already been shown directly.
        /// </summary>
        private static void BroadcastCountdown(
            int actorNumber,
            int seconds,
            string rewardTitle)
        {
            if (!PhotonNetwork.InRoom)
            {
                return;
            }

            object[] payload = new object[]
            {
                CountdownNetworkMarker,
                actorNumber,
                seconds,
                rewardTitle
            };
            RaiseEventOptions options =
                new RaiseEventOptions
                {
                    Receivers = ReceiverGroup.Others
                };
            PhotonNetwork.RaiseEvent(
                CountdownEventCode,
                payload,
                options,
                SendOptions.SendReliable);
        }

        /// <summary>
        /// Ignores payloads that are not object arrays or whose length, marker or element types
        /// differ. The seconds must be a float for protection events and an int for countdowns.
        /// Matching work is queued through Plugin.QueueMainThreadAction instead of running inside
        /// the callback.
        /// </summary>
        private static void OnPhotonEvent(
            EventData eventData)
        {
            object[] payload =
                eventData.CustomData as object[];
            if (payload == null)
            {
                return;
            }

            if (payload.Length == 3 &&
                eventData.Code == FallProtectionEventCode &&
                payload[0] is string fallMarker &&
                fallMarker == NetworkMarker &&
                payload[1] is int protectedActorNumber &&
                payload[2] is float protectionSeconds)
            {
                Plugin.QueueMainThreadAction(delegate
                {
                    FallDamageSafety.Begin(
                        protectedActorNumber,
                        protectionSeconds,
                        "Twitch Cannon Launch");
                });
            }
            else if (payload.Length == 3 &&
                eventData.Code == TeammatePushFallProtectionEventCode &&
                payload[0] is string pushMarker &&
                pushMarker == TeammatePushProtectionNetworkMarker &&
                payload[1] is int pushedActorNumber &&
                payload[2] is float pushProtectionSeconds)
            {
                Plugin.QueueMainThreadAction(delegate
                {
                    FallDamageSafety.Begin(
                        pushedActorNumber,
                        pushProtectionSeconds,
                        "Teammate Push");
                });
            }
            else if (payload.Length == 4 &&
                eventData.Code == CountdownEventCode &&
                payload[0] is string countdownMarker &&
                countdownMarker ==
                    CountdownNetworkMarker &&
                payload[1] is int countdownActorNumber &&
                payload[2] is int countdownSeconds &&
                payload[3] is string rewardTitle)
            {
                Plugin.QueueMainThreadAction(delegate
                {
                    ShowLocalCountdown(
                        countdownActorNumber,
                        countdownSeconds,
                        rewardTitle);
                });
            }
        }

        /// <summary>
        /// Grants this client the standard 300-second protection for the launched actor.
        /// </summary>
        private static void BeginLocalProtection(
            int actorNumber)
        {
            FallDamageSafety.Begin(
                actorNumber, FallProtectionSeconds,
                "Twitch Cannon Launch");
        }
    }
}
