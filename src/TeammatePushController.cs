/*
 * Lets the local player shove a teammate with a key press. It raycasts from the main camera, finds
 * a valid character within reach, makes it fall and applies a flattened forward force plus lift.
 * It sends Photon RPCs when networked, or calls the methods directly otherwise. The forward force
 * comes from a room custom property that the master client publishes and that every client
 * re-reads at most every 0.25 seconds. Outside a room, the locally saved value is used instead. A
 * brief per-character gesture timer is set locally, broadcast to other clients as a Photon event,
 * and exposed through IsVisualPushGestureActive.
 */
using System;
using System.Collections.Generic;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration;

/// <summary>
/// Lets the local player push the teammate they are looking at.
/// The teammate is made to fall, then PEAK applies an ordinary physics force.
/// The push force is a shared room setting controlled by the host.
/// </summary>
internal sealed class TeammatePushController : MonoBehaviour
{
    /// <summary>
    /// Every read and write of the shared force is clamped to this range, including values read
    /// back from the room.
    /// </summary>
    internal const float MinimumPushForce = 200f;
    internal const float MaximumPushForce = 800f;
    private const float InputCooldownSeconds = 0.75f;
    private const float PushGestureSeconds = 0.45f;
    private const float RoomForceSyncIntervalSeconds = 0.25f;
    /// <summary>
    /// Custom Photon event code that OnPhotonEvent matches to recognise remote push gestures.
    /// </summary>
    private const byte PushGestureEventCode = 185;
    private const string RoomPushForceKey = "PTI_PUSH_FORCE";

    private float _nextPushAt;
    private Room? _trackedRoom;
    private float _roomPushForce;
    private bool _roomPushForceKnown;
    /// <summary>
    /// End times per character; expired entries are removed lazily when queried, and all entries
    /// are cleared in OnDestroy.
    /// </summary>
    private readonly Dictionary<Character, float> _pushGestureEnds = new();
    private float _nextRoomForceSyncAt;

    internal float EffectivePushForce
    {
        get
        {
            SynchronizeRoomForce();
            // Falls back to the locally saved force when offline or until the room property has
            // been read or published.
            return PhotonNetwork.InRoom && _roomPushForceKnown
                ? _roomPushForce
                : Plugin.TeammatePushForce;
        }
    }

    internal bool CanEditPushForce => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    internal string ForceControlStatus
    {
        get
        {
            if (!PhotonNetwork.InRoom) return "Saved host default; it will be shared when you host a lobby";
            return PhotonNetwork.IsMasterClient
                ? "Shared room setting (you are the host)"
                : "Shared room setting controlled by the host";
        }
    }

    internal static bool IsVisualPushGestureActive(Character? character)
    {
        return character != null && Plugin.TeammatePush != null && Plugin.TeammatePush.IsGestureActive(character);
    }

    private void Awake() => PhotonNetwork.NetworkingClient.EventReceived += OnPhotonEvent;

    internal void SetSharedPushForce(float value)
    {
        // Non-host clients in a room are ignored without feedback; only the master client or an
        // offline player may change the value.
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        var clamped = Mathf.Clamp(value, MinimumPushForce, MaximumPushForce);
        Plugin.SetLocalTeammatePushForce(clamped);
        if (PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom is { } room)
            PublishRoomForce(room, clamped);
    }

    private void Update()
    {
        SynchronizeRoomForce();
        if (BanishmentController.IsInputOpen
            || !Plugin.TeammatePushEnabled
            || Time.unscaledTime < _nextPushAt)
        {
            return;
        }

        // The cooldown starts only after a real key press, so idle frames do not delay the next
        // push.
        if (Keyboard.current is not { } keyboard || !keyboard[Plugin.TeammatePushKey].wasPressedThisFrame) return;
        _nextPushAt = Time.unscaledTime + InputCooldownSeconds;
        TryPushLookedAtTeammate(EffectivePushForce);
    }

    private void TryPushLookedAtTeammate(float forwardForce)
    {
        var local = Character.localCharacter;
        var camera = MainCamera.instance;
        if (local == null || local.data == null || local.data.dead || local.data.fullyPassedOut || camera == null) return;

        var origin = camera.transform.position;
        var direction = camera.transform.forward;
        if (!TryFindTarget(local, origin, direction, Plugin.TeammatePushRange, out var target)
            || target == null
            || target.data == null
            || target.refs is null
            || target.data.dead
            || target.data.fullyPassedOut)
        {
            return;
        }

        // The look direction is flattened onto the ground plane. When looking nearly straight up
        // or down, it falls back to the body's facing and then to world forward, so Normalize
        // never works on a zero vector.
        var pushDirection = Vector3.ProjectOnPlane(direction, Vector3.up);
        if (pushDirection.sqrMagnitude < 0.0001f)
            pushDirection = Vector3.ProjectOnPlane(local.transform.forward, Vector3.up);
        if (pushDirection.sqrMagnitude < 0.0001f) pushDirection = Vector3.forward;
        pushDirection.Normalize();

        // Example: a forward force of 500 with lift L gives 500 along the flattened direction plus
        // L straight up.
        var force = pushDirection * forwardForce + Vector3.up * Plugin.TeammatePushLift;
        // Developer test bots get no fall protection and always take the local, non-RPC path
        // below.
        var targetIsDeveloperTestBot = target.GetComponent<DeveloperTestBotMarker>() != null;
        if (!targetIsDeveloperTestBot)
            CannonLaunchController.ProtectFromTeammatePush(target, Plugin.TeammatePushFallProtectionSeconds);

        // The target collapses under normal duration rules, then its body receives
        // the existing PEAK force RPC.
        if (!targetIsDeveloperTestBot && PhotonNetwork.InRoom && target.refs.view != null && target.refs.view.ViewID != 0)
        {
            target.refs.view.RPC(nameof(Character.RPCA_Fall), RpcTarget.All, 1.1f, 0f);
            target.refs.view.RPC(nameof(Character.RPCA_AddForceToBodyPart), RpcTarget.All, BodypartType.Torso, Vector3.zero, force);
        }
        else
        {
            // Offline, for test bots or for a target with no assigned view ID, the methods are
            // called directly, so only this client applies the fall and force.
            target.RPCA_Fall(1.1f, 0f);
            target.RPCA_AddForceToBodyPart(BodypartType.Torso, Vector3.zero, force);
        }

        // The pusher's gesture plays locally; other clients receive one brief event.
        PlayPushGesture(local);

        Plugin.Log.LogInfo($"Pushed teammate {GetBestName(target)} with {Plugin.TeammatePushKey} at force {forwardForce:0}.");
    }

    private void PlayPushGesture(Character character)
    {
        // The local timer is set first, so the pusher sees its own gesture even when offline or
        // when no event is sent.
        _pushGestureEnds[character] = Time.unscaledTime + PushGestureSeconds;
        var view = character.photonView;
        if (!PhotonNetwork.InRoom || view == null || view.Owner is null) return;
        PhotonNetwork.RaiseEvent(
            PushGestureEventCode,
            new object[] { PushGestureSeconds },
            new RaiseEventOptions { Receivers = ReceiverGroup.Others },
            SendOptions.SendReliable);
    }

    private bool IsGestureActive(Character character)
    {
        if (character == null || !_pushGestureEnds.TryGetValue(character, out var endsAt)) return false;
        if (Time.unscaledTime < endsAt) return true;
        _pushGestureEnds.Remove(character);
        return false;
    }

    private void OnPhotonEvent(EventData eventData)
    {
        // Sender 0 or below is rejected, as is any payload that is not an object array or whose
        // sender has no known character.
        if (eventData.Code != PushGestureEventCode || eventData.Sender <= 0
            || eventData.CustomData is not object[] data
            || data.Length < 1
            || !PlayerHandler.TryGetCharacter(eventData.Sender, out var character) || character == null)
        {
            return;
        }

        try
        {
            // The duration is clamped to 0.1–1 s so a malformed event cannot hold the gesture
            // long; a value that fails conversion is logged and ignored.
            var duration = Mathf.Clamp(Convert.ToSingle(data[0]), 0.1f, 1f);
            _pushGestureEnds[character] = Time.unscaledTime + duration;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogWarning($"Ignored invalid Teammate Push gesture event: {ex.Message}");
        }
    }

    private void SynchronizeRoomForce()
    {
        // Leaving a room clears the cached value and the timer, so the next room is read
        // immediately.
        if (!PhotonNetwork.InRoom || PhotonNetwork.CurrentRoom is null)
        {
            _trackedRoom = null;
            _roomPushForceKnown = false;
            _nextRoomForceSyncAt = 0f;
            return;
        }

        var room = PhotonNetwork.CurrentRoom;
        // Joining a different room invalidates the cached force and forces an immediate read.
        if (_trackedRoom != room)
        {
            _trackedRoom = room;
            _roomPushForceKnown = false;
            _nextRoomForceSyncAt = 0f;
        }

        if (Time.unscaledTime < _nextRoomForceSyncAt) return;
        _nextRoomForceSyncAt = Time.unscaledTime + RoomForceSyncIntervalSeconds;
        if (TryReadRoomForce(room, out var value))
        {
            _roomPushForce = value;
            _roomPushForceKnown = true;
            return;
        }

        // If the property is missing or has an unsupported type, the host publishes its saved
        // default, while other clients use their local value until the property appears.
        _roomPushForceKnown = false;
        if (PhotonNetwork.IsMasterClient)
            PublishRoomForce(room, Plugin.TeammatePushForce);
    }

    private void PublishRoomForce(Room room, float value)
    {
        var clamped = Mathf.Clamp(value, MinimumPushForce, MaximumPushForce);
        var properties = new Hashtable { [RoomPushForceKey] = clamped };
        // On failure, the cached force is left as it was, so EffectivePushForce keeps its previous
        // source.
        if (!room.SetCustomProperties(properties))
        {
            Plugin.Log.LogWarning("Could not publish the shared Teammate Push force.");
            return;
        }
        _roomPushForce = clamped;
        _roomPushForceKnown = true;
    }

    private static bool TryReadRoomForce(Room room, out float force)
    {
        force = 0f;
        if (!room.CustomProperties.ContainsKey(RoomPushForceKey)) return false;
        var raw = room.CustomProperties[RoomPushForceKey];
        // Accepts several numeric types, because the serialised property may arrive as something
        // other than float; each is clamped again on read.
        switch (raw)
        {
            case float value: force = Mathf.Clamp(value, MinimumPushForce, MaximumPushForce); return true;
            case double value: force = Mathf.Clamp((float)value, MinimumPushForce, MaximumPushForce); return true;
            case int value: force = Mathf.Clamp(value, MinimumPushForce, MaximumPushForce); return true;
            case short value: force = Mathf.Clamp(value, MinimumPushForce, MaximumPushForce); return true;
            default: return false;
        }
    }

    private static bool TryFindTarget(Character local, Vector3 origin, Vector3 direction,
        float range, out Character? target)
    {
        target = null;
        // Reach is clamped to 1–1.5 units whatever the configured range.
        var hits = Physics.RaycastAll(origin, direction, Mathf.Clamp(range, 1f, 1.5f), Physics.DefaultRaycastLayers,
            QueryTriggerInteraction.Ignore);
        // RaycastAll returns hits in no particular order, so they are sorted nearest first before
        // the blocking rules apply.
        Array.Sort(hits, (left, right) => left.distance.CompareTo(right.distance));

        foreach (var hit in hits)
        {
            var candidate = hit.collider.GetComponentInParent<Character>();
            if (candidate == local) continue;
            // Non-character colliders right at the camera are skipped; anything further blocks the push.
            if (candidate == null)
            {
                if (hit.distance >= 0.35f) return false;
                continue;
            }
            var candidateIsDeveloperTestBot = candidate.GetComponent<DeveloperTestBotMarker>() != null;
            // Ordinary bots, zombies and the scoutmaster stop the search outright instead of being
            // skipped, so nothing behind them can be pushed.
            if ((candidate.isBot && !candidateIsDeveloperTestBot) || candidate.isZombie || candidate.isScoutmaster) return false;
            target = candidate;
            return true;
        }
        return false;
    }

    private static string GetBestName(Character character)
    {
        // Prefers the Photon nickname; a blank one falls back to the character name, then to a
        // fixed placeholder.
        var photonName = character.photonView?.Owner?.NickName ?? string.Empty;
        return string.IsNullOrWhiteSpace(photonName) ? character.characterName ?? "Unknown player" : photonName;
    }

    private void OnDestroy()
    {
        PhotonNetwork.NetworkingClient.EventReceived -= OnPhotonEvent;
        _pushGestureEnds.Clear();
    }
}
