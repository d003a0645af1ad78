/*
 * Covers Poltergeist, which gives a dead local player, spectating a living teammate as a ghost, a
 * timed choice of two cards. N takes a helpful item card and M takes a harm; Ctrl keeps one card
 * in a single slot, and 1 uses it. The tests trace offer timing from the moment of death, expiry,
 * loss on revive and blocking by a bound Banishment Cross. They then check the automatic or
 * overridden Zombie Ambush chance, and how the host publishes enabled and interval as room
 * properties that clients read but cannot change.
 */
using System.Linq;
using ExitGames.Client.Photon;
using PeakHost;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class PoltergeistTests : PluginTest
{
    /// <summary>
    /// Alice is added by the host's 'player Alice' command; Single throws unless exactly one Alice
    /// exists.
    /// </summary>
    private static Character Alice => Character.AllCharacters.Single(c => c.characterName == "Alice");
    private static int Zombies => Character.AllCharacters.Count(c => c.isZombie);
    /// <summary>
    /// Counts items whose names end in '(Clone)', meaning spawned instances, so an item card raises
    /// the count by one.
    /// </summary>
    private static int SpawnedItems => Resources.FindObjectsOfTypeAll<Item>().Count(i => i.name.EndsWith("(Clone)"));

    private static void Press(Key key, bool ctrl = false)
    {
        // Ctrl is held only while the key is pressed and one frame runs, then released so later
        // presses are plain.
        if (ctrl) Keyboard.Press(Key.LeftCtrl, true);
        Keyboard.Press(key);
        EngineLoop.Frame();
        Keyboard.Release(Key.LeftCtrl);
    }

    /// <summary>A level with Alice, spectated by the local player, at a one-minute interval.</summary>
    private static void LevelWithAlice()
    {
        Host.Level();
        Assert.True(Host.Command("player Alice"));
        Assert.True(Host.Command("spectate Alice"));
        // With a one-minute interval, each offer is due 60 s after the previous one.
        Plugin.SetPoltergeistIntervalMinutes(1);
    }

    [Fact]
    public void GhostGetsTimedCardsForTheSpectatedPlayerAndKeepsOneInTheSlot()
    {
        LevelWithAlice();
        // While Scout, the local player, is alive, no offer comes even after 61 s.
        EngineLoop.RunSeconds(61);
        Assert.False(GUI.Shows("POLTERGEIST"));

        Host.Command("die Scout");
        int items = SpawnedItems;
        // The clock starts at death: there is nothing at 59 s and an offer by 60.5 s.
        EngineLoop.RunSeconds(59);
        Assert.False(GUI.Shows("POLTERGEIST"));
        EngineLoop.RunSeconds(1.5f);
        Assert.True(GUI.Shows("Give Alice "));
        Assert.True(GUI.Shows("[N] ") && GUI.Shows("[M] "));
        // Each of the two cards draws an icon.
        Assert.Equal(2, GUI.Drawn.Count(text => text.EndsWith(" icon]")));
        // N uses the item card: one item spawns, the gift is logged and the offer closes.
        Press(Key.N);
        Assert.Equal(items + 1, SpawnedItems);
        Assert.True(Logged("Poltergeist gave Alice "));
        Assert.False(GUI.Shows("POLTERGEIST"));

        // A 100% override makes the harm card a Zombie Ambush, which M sends as one zombie.
        Plugin.SetZombieChanceOverridePercent(100f);
        EngineLoop.RunSeconds(60);
        Assert.True(GUI.Shows("Send a ZOMBIE AMBUSH at Alice?"));
        Assert.True(GUI.Shows("[Zombie Ambush icon]"));
        Press(Key.M);
        Assert.Equal(1, Zombies);
        Assert.True(Logged("Poltergeist sent a Zombie Ambush at Alice."));

        // Ctrl keeps the result instead of using it; saving again replaces the kept one; 1 uses it.
        EngineLoop.RunSeconds(60);
        Press(Key.N, ctrl: true);
        Assert.True(GUI.Shows("Ghost slot: "));
        EngineLoop.RunSeconds(60);
        Press(Key.M, ctrl: true);
        Assert.True(GUI.Shows("Ghost slot: Zombie Ambush."));
        // Saving the ambush replaced the saved item, so neither save spawned anything; using the
        // slot with 1 then adds a second zombie.
        Assert.Equal((items + 1, 1), (SpawnedItems, Zombies));
        Press(Key.Digit1);
        Assert.Equal((items + 1, 2), (SpawnedItems, Zombies));
        Assert.False(GUI.Shows("Ghost slot"));

        // An unanswered offer ends after 45 seconds; a revived player loses the open one.
        EngineLoop.RunSeconds(60);
        Assert.True(GUI.Shows("POLTERGEIST"));
        // The offer shown at 60 s closes unanswered at 45 s, and the next one comes 15 s later, a
        // full minute after the last.
        EngineLoop.RunSeconds(45);
        Assert.False(GUI.Shows("POLTERGEIST"));
        EngineLoop.RunSeconds(15);
        Assert.True(GUI.Shows("POLTERGEIST"));
        Host.Command("revive Scout");
        EngineLoop.Frame();
        Assert.False(GUI.Shows("POLTERGEIST"));
        // After the revive, N does nothing: the item and zombie counts are unchanged.
        Press(Key.N);
        Assert.Equal((items + 1, 2), (SpawnedItems, Zombies));

        // A ghost bound by a Banishment Cross gets no offers.
        Host.Command("die Scout");
        // Binding the active cross to actor 1, the local player, stops offers even past the 60 s
        // mark.
        Resources.FindObjectsOfTypeAll<BanishmentItemBehaviour>().First(cross => cross.isActiveAndEnabled).SetBoundActor(1);
        EngineLoop.RunSeconds(61);
        Assert.False(GUI.Shows("POLTERGEIST"));
    }

    [Fact]
    public void ZombieAmbushChanceIsAutomaticUnlessOverriddenAndFixedPerCard()
    {
        PoltergeistController poltergeist = Plugin.Poltergeist;
        Assert.False(poltergeist.HasZombieChanceOverride);
        // Without an override the chance is the interval in minutes over 120, as a percent: the
        // default of 3 gives 2.5, 60 gives 50 and 1 gives 0.833.
        Assert.Equal(2.5f, poltergeist.EffectiveZombieAmbushChancePercent, 3);
        Plugin.SetPoltergeistIntervalMinutes(60);
        Assert.Equal(50f, poltergeist.AutomaticZombieAmbushChancePercent, 3);
        // An override of 0 still counts as an override, and the automatic figure is still computed
        // behind it.
        Plugin.SetZombieChanceOverridePercent(0f);
        Assert.True(poltergeist.HasZombieChanceOverride);
        Assert.Equal(0f, poltergeist.EffectiveZombieAmbushChancePercent);
        Assert.Equal(50f, poltergeist.AutomaticZombieAmbushChancePercent, 3);

        // At 0% the red card is another harm; a later override leaves the shown card as it is.
        LevelWithAlice();
        Host.Command("die Scout");
        EngineLoop.RunSeconds(60.5f);
        Assert.True(GUI.Shows("Knock Alice down?") || GUI.Shows("Shove Alice?"));
        // A card's kind is fixed when it is dealt: raising the override to 100 keeps the harm
        // already shown, and M knocks Alice out without a zombie.
        Plugin.SetZombieChanceOverridePercent(100f);
        EngineLoop.Frame();
        Assert.False(GUI.Shows("ZOMBIE AMBUSH"));
        Press(Key.M);
        Assert.True(Alice.data.passedOut);
        Assert.Equal(0, Zombies);

        // After the reset the automatic chance returns, using the one-minute interval that
        // LevelWithAlice set.
        Plugin.ResetZombieChanceOverride();
        Assert.False(poltergeist.HasZombieChanceOverride);
        Assert.Equal(100f / 120f, poltergeist.EffectiveZombieAmbushChancePercent, 3);
    }

    [Fact]
    public void HostSharesTheSettingsAndClientsOnlyReadThem()
    {
        PoltergeistController poltergeist = Plugin.Poltergeist;
        // Outside a room the settings are only saved defaults; creating a room publishes enabled
        // as true and the default interval of 3 as room properties.
        Assert.Equal("Saved host default; it will be shared when you host a lobby", poltergeist.SettingsStatus);
        PhotonNetwork.CreateRoom("ours");
        EngineLoop.Frame();
        Hashtable room = PhotonNetwork.CurrentRoom.CustomProperties;
        Assert.Equal((true, 3), ((bool)room["PTI_POLTERGEIST_ENABLED"], (int)room["PTI_POLTERGEIST_INTERVAL"]));
        Assert.True(poltergeist.CanEditSettings);
        Assert.Equal("Shared room setting (you are the host)", poltergeist.SettingsStatus);
        // As host, each change goes both to the room properties and to the saved values.
        Plugin.SetPoltergeistIntervalMinutes(5);
        Plugin.SetPoltergeistEnabled(false);
        Assert.Equal((false, 5), ((bool)room["PTI_POLTERGEIST_ENABLED"], (int)room["PTI_POLTERGEIST_INTERVAL"]));
        Assert.Equal((false, 5), (Plugin.PoltergeistEnabled, Plugin.PoltergeistIntervalMinutes));
        Plugin.SetPoltergeistEnabled(true);
        PhotonNetwork.LeaveRoom();

        // A client reads the host's values and cannot change them or its saved ones.
        PhotonNetwork.JoinRoom("theirs");
        LevelWithAlice();
        // As a guest, the effective values come from the room's properties and follow them as soon
        // as they change.
        Assert.Equal((true, 5), (poltergeist.EffectiveEnabled, poltergeist.EffectiveIntervalMinutes));
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["PTI_POLTERGEIST_ENABLED"] = false, ["PTI_POLTERGEIST_INTERVAL"] = 1 });
        Assert.Equal((false, 1), (poltergeist.EffectiveEnabled, poltergeist.EffectiveIntervalMinutes));
        Assert.False(poltergeist.CanEditSettings);
        Assert.Equal("Shared room setting controlled by the host", poltergeist.SettingsStatus);
        // A guest's edits are ignored: its saved true and 5 stay, and the room interval stays at
        // 1.
        Plugin.SetPoltergeistIntervalMinutes(9);
        Plugin.SetPoltergeistEnabled(false);
        Assert.Equal((true, 5), (Plugin.PoltergeistEnabled, Plugin.PoltergeistIntervalMinutes));
        Assert.Equal(1, PhotonNetwork.CurrentRoom.CustomProperties["PTI_POLTERGEIST_INTERVAL"]);

        // Ghost time counts only while the host has Poltergeist enabled.
        Plugin.SetZombieChanceOverridePercent(0f);
        // While the host has Poltergeist off, 70 s of death earn no offer; once it is on, the full
        // minute is counted from that point.
        Host.Command("die Scout");
        EngineLoop.RunSeconds(70);
        Assert.False(GUI.Shows("POLTERGEIST"));
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable { ["PTI_POLTERGEIST_ENABLED"] = true });
        EngineLoop.RunSeconds(59);
        Assert.False(GUI.Shows("POLTERGEIST"));
        EngineLoop.RunSeconds(1.5f);
        Assert.True(GUI.Shows("Give Alice "));

        // In a room the harm reaches Alice's client as her character's RPCs.
        Press(Key.M);
        // In a room the harm goes out as Alice's RPCA_Fall RPC on her view.
        Assert.Contains(PhotonNetwork.SentRpcs, rpc => rpc.ViewId == Alice.refs.view.ViewID && rpc.Method == nameof(Character.RPCA_Fall));
    }
}
