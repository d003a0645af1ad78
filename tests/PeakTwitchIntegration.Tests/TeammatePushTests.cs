/*
 * Tests the U key, which shoves the teammate the local player is looking at. It checks the
 * passed-out fall and force the push applies, the RPCs and gesture event it sends, and its short
 * cooldown and reach animation. It also covers the cases that block or skip a push, and how the
 * host's force is shared through the PTI_PUSH_FORCE room property and overrides a client's own.
 * Teammates stand straight ahead on the z axis.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using PeakHost;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakTwitchIntegration.Tests;

public sealed class TeammatePushTests : PluginTest
{
    private static object RoomForce => PhotonNetwork.CurrentRoom.CustomProperties["PTI_PUSH_FORCE"];

    /// <summary>
    /// In a room the teammate is a remote room player; otherwise it is a Player whose actor number
    /// is one past the current character count.
    /// </summary>
    private static Character Teammate(string name, float z) => Host.AddPlayer(name, new Vector3(0f, 0f, z),
        PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.AddRemotePlayer(name) : new Player(Character.AllCharacters.Count + 1, name, false));

    private static void PressU()
    {
        Keyboard.Press(Key.U);
        EngineLoop.Frame();
    }

    [Fact]
    public void KeyShovesTheLookedAtTeammateAndTheHostSharesItsForce()
    {
        PhotonNetwork.CreateRoom("Room");
        Character local = Host.Level();
        Character bob = Teammate("Bob", 1.2f);
        PressU();
        // Bob, 1.2 ahead, is knocked out for 1.1 s and pushed 30 up and 400 forward, 400 being the
        // default force.
        Assert.Equal((true, 1.1f), (bob.data.passedOut, bob.data.fallSeconds));
        Assert.Equal(new Vector3(0f, 30f, 400f), bob.receivedForces.Single());
        // The fall is sent before the force, in that order, to Bob's view, and event 185 tells the
        // other clients.
        Assert.Equal(new[] { "RPCA_Fall", "RPCA_AddForceToBodyPart" },
            PhotonNetwork.SentRpcs.Where(r => r.ViewId == bob.refs.view.ViewID).Select(r => r.Method));
        Assert.Contains(PhotonNetwork.SentEvents, e => e.Code == 185 && e.Receivers == ReceiverGroup.Others);
        Assert.Equal(400f, RoomForce);
        // The pusher shows the reach animation without entering the game's reaching state.
        Assert.Equal((true, false), (local.GetComponent<CharacterAnimations>().shownReaching, local.data.isReaching));

        // A press right after a push does nothing; after 0.75 s the reach has ended and the next
        // press uses the new force of 600.
        PressU();
        Assert.Single(bob.receivedForces);
        // The host's change reaches the room property at once.
        Plugin.SetTeammatePushForce(600f);
        Assert.Equal(600f, RoomForce);
        EngineLoop.RunSeconds(0.75f);
        Assert.False(local.GetComponent<CharacterAnimations>().shownReaching);
        PressU();
        Assert.Equal(new Vector3(0f, 30f, 600f), bob.receivedForces[1]);
        Assert.True(Logged("Pushed teammate Bob with U at force 600."));
    }

    [Fact]
    public void BlockersOutOfRangeAndDownedTeammatesAreNotPushed()
    {
        Host.Level();
        Character bob = Teammate("Bob", 1.2f);
        Action InFront(Action<Character> kind)
        {
            // Other stands at 0.7, between the pusher and Bob, and must not receive any force
            // either.
            Character other = Teammate("Other", 0.7f);
            kind(other);
            return () => { Assert.Empty(other.receivedForces); Object.Destroy(other.gameObject); };
        }
        Func<Action>[] cases =
        {
            () =>
            {
                // A thin wall stands between the pusher and Bob.
                var wall = new GameObject("Wall", typeof(Collider));
                wall.transform.position = new Vector3(0f, 1f, 0.75f);
                wall.GetComponent<Collider>().size = new Vector3(1f, 3f, 0.1f);
                return () => Object.Destroy(wall);
            },
            () => InFront(c => c.isBot = true),
            () => InFront(c => c.isZombie = true),
            () => InFront(c => c.isScoutmaster = true),
            () => { bob.data.dead = true; return () => bob.data.dead = false; },
            () => { bob.data.fullyPassedOut = true; return () => bob.data.fullyPassedOut = false; },
            () => { bob.transform.position = new Vector3(0f, 0f, 2f); return () => bob.transform.position = new Vector3(0f, 0f, 1.2f); },
        };
        foreach (Func<Action> setUp in cases)
        {
            Action undo = setUp();
            PressU();
            undo();
            // Each case is undone and 0.8 s passes, so the cooldown cannot hide the next case's
            // result.
            EngineLoop.RunSeconds(0.8f);
        }
        // No case pushed Bob, yet once everything is undone the same press reaches him; the z = 2
        // case shows that the range ends before 2.
        Assert.Empty(bob.receivedForces);
        PressU();
        Assert.Single(bob.receivedForces);
    }

    [Fact]
    public void ClientsUseTheHostForceAndClampRemoteGestures()
    {
        PhotonNetwork.JoinRoom("Room");
        // The room holds 650 before this client, which joined the room rather than creating it,
        // loads the level.
        PhotonNetwork.CurrentRoom.CustomProperties["PTI_PUSH_FORCE"] = 650f;
        Host.Level();
        Character host = Host.AddPlayer("Host", new Vector3(0f, 0f, 1.2f), PhotonNetwork.CurrentRoom.GetPlayer(1));
        EngineLoop.Frame();
        Plugin.SetTeammatePushForce(300f);
        // The client's edit to 300 is dropped, its saved force stays 400 and editing is off.
        Assert.Equal((650f, 400f, false), (Plugin.EffectiveTeammatePushForce, Plugin.TeammatePushForce, Plugin.CanEditTeammatePushForce));
        Assert.Equal(650f, RoomForce);
        PressU();
        Assert.Equal(new Vector3(0f, 30f, 650f), host.receivedForces.Single());

        // A 99 s gesture from the host is clamped: the reach still shows at 0.9 s and has ended by
        // 1.1 s.
        PhotonNetwork.NetworkingClient.Receive(new EventData { Code = 185, Sender = 1, CustomData = new object[] { 99f } });
        EngineLoop.RunSeconds(0.9f);
        Assert.True(host.GetComponent<CharacterAnimations>().shownReaching);
        EngineLoop.RunSeconds(0.2f);
        Assert.False(host.GetComponent<CharacterAnimations>().shownReaching);
    }
}
