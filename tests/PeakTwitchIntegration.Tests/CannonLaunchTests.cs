/*
 * Drives Cannon Launch redemptions through the simulated game host and checks the fall-damage
 * protection they share with Teammate Push. Each test handles a redemption or push, advances
 * frames with EngineLoop, and then checks HUD text, applied forces, injury status and log lines.
 * The cases are the countdown and launch, protection that one real landing uses up or that runs
 * out, refunds for redemptions that cannot be carried out, and the Photon events that other
 * clients send for countdowns, launches and push protection.
 */
using System.Linq;
using ExitGames.Client.Photon;
using PeakHost;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class CannonLaunchTests : PluginTest
{
    /// <summary>
    /// Viewer and ids are fixed, so only the player name varies and each test chooses the target
    /// and how it is spelled.
    /// </summary>
    private static void Redeem(string playerName) => CannonLaunchController.HandleRedemption(
        new CannonLaunchRedemption { Viewer = "viewer", PlayerName = playerName, RewardId = "reward", RedemptionId = "r1" });

    /// <summary>
    /// Injury is read as the afflictions' current Injury status, which is the amount the landings
    /// below raise.
    /// </summary>
    private static float Injury(Character character) => character.refs.afflictions.GetCurrentStatus(STATUSTYPE.Injury);

    [Fact]
    public void RedemptionCountsDownLaunchesAndSparesTheNextLanding()
    {
        Character scout = Host.Level();
        Plugin.SetCannonLaunchForce(1000f);
        // The leading '@' and the lower case still resolve to Scout, and the HUD shows the name as
        // Scout.
        Redeem("@scout");
        EngineLoop.Frame();
        Assert.True(GUI.Shows("[PEAK] Cannon Launch: Scout in 3"));
        // After 2.1 s of the three-second countdown the label reads 1 and no force has been
        // applied; one more second passes the end.
        EngineLoop.RunSeconds(2.1f);
        Assert.True(GUI.Shows("[PEAK] Cannon Launch: Scout in 1"));
        Assert.Empty(scout.receivedForces);
        EngineLoop.RunSeconds(1f);
        Assert.False(GUI.Shows("Cannon Launch:"));
        // With force 1000 the single launch force is 1000 upward plus 150 forward on z.
        Assert.Equal(new Vector3(0f, 1000f, 150f), scout.receivedForces.Single());
        Assert.Equal("viewer launched Scout with Cannon Launch.", Plugin.Twitch.Snapshot.LastRedemption);

        // The first landing after the launch is forgiven and logged; an identical second landing
        // from 3 adds 0.2 injury, so the protection covers one landing only.
        scout.refs.movement.Land(3f);
        Assert.Equal(0f, Injury(scout));
        Assert.True(Logged("Skipped fall damage for Scout (Twitch Cannon Launch)."));
        scout.refs.movement.Land(3f);
        Assert.Equal(0.2f, Injury(scout), 3);
    }

    [Fact]
    public void PushProtectionEndsAtFirstRealLandingOrWhenItsTimeRunsOut()
    {
        Host.Level();
        Character bea = Host.AddPlayer("Bea", new Vector3(0f, 0f, 1f), new Photon.Realtime.Player(2, "Bea", false));
        void Push()
        {
            Keyboard.Press(Key.U);
            EngineLoop.Frame();
        }

        Push();
        Assert.Single(bea.receivedForces);
        bea.refs.movement.Land(0.1f); // a bounce at the start leaves it on
        // A landing from 2 counts as the first real landing: it is forgiven, and the next one adds
        // 0.1.
        bea.refs.movement.Land(2f);
        Assert.Equal(0f, Injury(bea));
        Assert.True(Logged("Skipped fall damage for Bea (Teammate Push)."));
        bea.refs.movement.Land(2f);
        Assert.Equal(0.1f, Injury(bea), 3);

        // A second push extends a running protection (8 s each).
        Push();
        // A second push comes six seconds in; five seconds later, 11 s after the first push and
        // past its 8 s window, the landing adds nothing and injury stays at 0.1.
        EngineLoop.RunSeconds(6f);
        Push();
        EngineLoop.RunSeconds(5f);
        bea.refs.movement.Land(2f);
        Assert.Equal(0.1f, Injury(bea), 3);

        Push();
        // Once 8.1 s have passed after a single push the protection is gone, and the landing
        // raises injury from 0.1 to 0.2.
        EngineLoop.RunSeconds(8.1f);
        bea.refs.movement.Land(2f);
        Assert.Equal(0.2f, Injury(bea), 3);
    }

    [Fact]
    public void UnlaunchableRedemptionsAreRefunded()
    {
        Character scout = Host.Level();
        // Ana is in the lobby but dead, which gives the 'cannot be launched' refund rather than
        // 'not found'.
        Host.AddPlayer("Ana", new Vector3(2f, 0f, 0f), new Photon.Realtime.Player(2, "Ana", false)).data.dead = true;
        // Each refund must set the snapshot's last redemption and log the same message within one
        // frame.
        void Refunded(string name, string message)
        {
            Redeem(name);
            EngineLoop.Frame();
            Assert.Equal(message, Plugin.Twitch.Snapshot.LastRedemption);
            Assert.True(Logged(message));
        }

        Refunded("Nobody", "No active PEAK player named 'Nobody' was found. Channel Points were refunded.");
        Refunded("ana", "'ana' cannot be launched right now; Channel Points were refunded.");
        Character other = Host.AddPlayer("SCOUT", new Vector3(-2f, 0f, 0f), new Photon.Realtime.Player(3, "SCOUT", false));
        // Names match without regard to case, so adding 'SCOUT' makes 'Scout' ambiguous.
        Refunded("Scout", "The name 'Scout' is ambiguous in this lobby. Channel Points were refunded.");
        Object.Destroy(other.gameObject);
        // None of the refunded redemptions started a countdown.
        Assert.False(GUI.Shows("Cannon Launch:"));

        Plugin.SetCannonLaunchEnabled(false);
        Refunded("Scout", "Cannon Launch is disabled; Channel Points were refunded.");
        Plugin.SetCannonLaunchEnabled(true);
        Redeem("Scout");
        // The redemption was accepted before the disable, so its countdown runs and is refunded at
        // its end instead of launching.
        Plugin.SetCannonLaunchEnabled(false);
        EngineLoop.RunSeconds(3.1f);
        Assert.Equal("Cannon Launch was disabled during the countdown; Channel Points were refunded.",
            Plugin.Twitch.Snapshot.LastRedemption);
        Assert.Empty(scout.receivedForces);
    }

    [Fact]
    public void ProtectionAndCountdownEventsFromAnotherClientAreApplied()
    {
        // In a created room the local player is the host, and Ana is remote actor 2, who sends the
        // events below.
        PhotonNetwork.CreateRoom("Room");
        Character scout = Host.Level();
        Character ana = Host.AddPlayer("Ana", new Vector3(2f, 0f, 0f), PhotonNetwork.CurrentRoom.AddRemotePlayer("Ana"));
        void Receive(byte code, params object[] payload) =>
            PhotonNetwork.NetworkingClient.Receive(new EventData { Code = code, Sender = 2, CustomData = payload });

        // Two countdowns at once: one from another client, one shown here and sent to the others.
        Receive(174, "com.local.peaktwitchintegration:cannon-countdown:v1", 2, 3, "[PEAK] Cannon Launch");
        // Ana's event carries a namespaced key, actor 2, 3 seconds and a title; Scout's local
        // redemption shows its own countdown beside it and is sent to the other clients with the
        // same code, 174.
        Redeem("Scout");
        EngineLoop.Frame();
        Assert.True(GUI.Shows("[PEAK] Cannon Launch: Ana in 3"));
        Assert.True(GUI.Shows("[PEAK] Cannon Launch: Scout in 3"));
        Assert.Contains(PhotonNetwork.SentEvents, sent => sent.Code == 174 && sent.Receivers == Photon.Realtime.ReceiverGroup.Others);

        // A payload of the wrong shape is ignored.
        Receive(173, "com.local.peaktwitchintegration:cannon-launch:v1", 2, 300);
        EngineLoop.Frame();
        // The int payload had no effect, so Ana's landing from 2 still adds 0.1 injury.
        ana.refs.movement.Land(2f);
        Assert.Equal(0.1f, Injury(ana), 3);

        // With a float the launch event protects Ana, and event 175 gives actor 1, the local
        // Scout, 5 s of push protection.
        Receive(173, "com.local.peaktwitchintegration:cannon-launch:v1", 2, 300f);
        Receive(175, "com.local.peaktwitchintegration:teammate-push-protection:v1", 1, 5f);
        EngineLoop.Frame();
        ana.refs.movement.Land(2f);
        scout.refs.movement.Land(2f);
        // Ana's injury stays at 0.1 and Scout's at 0, and each skipped landing is logged with its
        // own cause.
        Assert.Equal(0.1f, Injury(ana), 3);
        Assert.Equal(0f, Injury(scout));
        Assert.True(Logged("Skipped fall damage for Ana (Twitch Cannon Launch)."));
        Assert.True(Logged("Skipped fall damage for Scout (Teammate Push)."));
    }
}
