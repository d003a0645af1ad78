/*
 * Checks the Banishment Cross item end to end against the simulated host. A level spawns the cross
 * on the beach, and casting it opens a name window drawn through the immediate-mode GUI stub. A
 * submitted name binds a dead teammate's ghost, which mutes that player until they are revived.
 * Submit drives the window by queuing typed text for the next frame and then pressing Enter in the
 * frame after. The other tests cover rejected names, the item's loot weights and pool validation,
 * and how the open window keeps keys away from the character and the pause menu.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using PeakHost;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class BanishmentTests : PluginTest
{
    /// <summary>
    /// Item id of the cross, used to find the spawned item, to look it up in the item database and
    /// to check loot weights.
    /// </summary>
    private const ushort CrossId = 64871;

    /// <summary>
    /// Single fails the test when the level holds no active cross or more than one. The
    /// isActiveAndEnabled filter matters because FindObjectsOfTypeAll also returns inactive
    /// objects.
    /// </summary>
    private static Item BeachCross() =>
        Resources.FindObjectsOfTypeAll<Item>().Single(i => i.isActiveAndEnabled && i.itemID == CrossId);

    /// <summary>
    /// Adds a character two units ahead of the origin, owned by a new remote player in the current
    /// room, so a room must exist first. Players start dead unless told otherwise, because only
    /// dead players can be bound.
    /// </summary>
    private static Character Remote(string nick, bool dead = true)
    {
        Character character = Host.AddPlayer(nick, new Vector3(0f, 0f, 2f), PhotonNetwork.CurrentRoom.AddRemotePlayer(nick));
        if (dead) character.data.dead = true;
        return character;
    }

    /// <summary>
    /// Queued GUI actions are dropped at the end of each frame, so the text must be taken by a
    /// field drawn in the very next frame, one whose preceding label contains "name". Enter is
    /// pressed in a separate frame after the field holds the text.
    /// </summary>
    private static void Submit(string name)
    {
        GUI.Type("name", name);
        EngineLoop.Frame();
        Keyboard.Press(Key.Enter);
        EngineLoop.Frame();
    }

    /// <summary>
    /// Texts of the cross's TMP text components. An empty array means no text component is found
    /// under the cross.
    /// </summary>
    private static string[] SignTexts(Item cross) =>
        cross.GetComponentsInChildren<TMP_Text>().Select(t => t.text).ToArray();

    [Fact]
    public void TheBeachCrossBindsADeadTeammateByNameUntilRevived()
    {
        PhotonNetwork.CreateRoom("Summit");
        Host.Level();
        Item cross = BeachCross();
        Assert.Equal(GameObject.Find("Beach").transform.position, cross.transform.position);
        Assert.Equal("Banishment Cross", cross.GetItemName());
        Assert.True(ItemDatabase.TryGetItem(CrossId, out _));
        Character alice = Remote("Alice");
        Remote("Bob", dead: false);
        int actor = alice.photonView.OwnerActorNr;
        var voice = alice.GetComponent<CharacterVoiceHandler>();

        cross.FinishCastPrimary();
        EngineLoop.Frame();
        Assert.True(GUI.Shows("BANISHMENT CROSS"));
        // The padded, @-prefixed, mixed-case input still finds Alice, and the sign shows her name
        // in capitals.
        Submit("  @aLiCe ");

        Assert.False(BanishmentController.IsSelectionWindowOpen);
        var sign = cross.GetComponent<BanishmentItemBehaviour>();
        Assert.Equal(actor, sign.BoundActorNumber);
        Assert.True(Plugin.Banishment.IsActorBanished(actor));
        Assert.False(voice.transmitting);
        Assert.True(alice.GetComponent<AudioSource>().mute);
        Assert.Equal(new[] { "ALICE" }, SignTexts(cross));
        // The sign's canvas hangs under the Ghost seal part of the cross visual.
        Assert.Same(cross.transform.Find("Banishment Cross Visual/Ghost seal"), cross.GetComponentInChildren<Canvas>().transform.parent);
        Assert.True(Logged("binds the ghost of Alice"));

        // Another client's copy of the cross receives the data its owner sent.
        var sent = PhotonNetwork.SentRpcs.Last(r => r.Method == nameof(Item.SetItemInstanceDataRPC));
        // The data goes only to the other clients, and from the original cross's view.
        Assert.Equal((cross.photonView.ViewID, RpcTarget.Others), (sent.ViewId, sent.Target));
        Item copy = PhotonNetwork.Instantiate("0_Items/Banishment Cross", Vector3.zero, Quaternion.identity).GetComponent<Item>();
        copy.SetItemInstanceDataRPC((ItemInstanceData)sent.Args[0]);
        Assert.Equal(actor, copy.GetComponent<BanishmentItemBehaviour>().BoundActorNumber);
        Assert.Equal(new[] { "ALICE" }, SignTexts(copy));

        // Reviving ends the banishment within one frame: voice and audio return and the sign is
        // cleared.
        alice.Revive();
        EngineLoop.Frame();
        Assert.False(Plugin.Banishment.IsActorBanished(actor));
        Assert.True(voice.transmitting);
        Assert.False(alice.GetComponent<AudioSource>().mute);
        Assert.Empty(SignTexts(cross));
    }

    [Fact]
    public void NamesThatAreNotExactlyOneDeadPlayerBindNothingAndSayWhy()
    {
        PhotonNetwork.CreateRoom("Summit");
        Host.Level();
        Remote("Bob", dead: false);
        Remote("Sam");
        Remote("sam ");
        Character zombie = Remote("Zed");
        zombie.isZombie = true;
        Character bot = Remote("Botty");
        bot.isBot = true;
        var sign = BeachCross().GetComponent<BanishmentItemBehaviour>();
        BeachCross().FinishCastPrimary();

        // Each entry pairs a submitted name with the message shown. " @ " is empty once it is
        // trimmed and stripped of @. SAM matches both Sam and "sam " after trimming and case
        // folding. The zombie and the bot are not candidates at all, so they read as unknown even
        // though they are dead.
        var cases = new Dictionary<string, string>
        {
            [" @ "] = "Enter the name of a dead player.",
            ["Nobody"] = "No player named 'Nobody' was found.",
            ["SAM"] = "The name 'SAM' matches more than one player.",
            ["bob"] = "Bob is alive; only a dead player's ghost can be bound.",
            ["Zed"] = "No player named 'Zed' was found.",
            ["botty"] = "No player named 'botty' was found.",
        };
        // The window stays open after every rejection and nothing is bound, so all cases run in
        // the same window.
        foreach (var (name, message) in cases)
        {
            Submit(name);
            Assert.True(GUI.Shows(message), name);
            Assert.True(BanishmentController.IsSelectionWindowOpen);
            Assert.Equal(-1, sign.BoundActorNumber);
        }

        // Escape then closes the window without binding anyone, and no instance data has been sent
        // at any point.
        Keyboard.Press(Key.Escape);
        EngineLoop.Frame();
        Assert.False(BanishmentController.IsSelectionWindowOpen);
        Assert.Equal(-1, sign.BoundActorNumber);
        Assert.DoesNotContain(PhotonNetwork.SentRpcs, r => r.Method == nameof(Item.SetItemInstanceDataRPC));
    }

    [Fact]
    public void TheCrossWeighsRareInLuggagePoolsOnly()
    {
        Host.Level();
        // The cross carries the Rare weight in both luggage pools and does not appear in the beach
        // pool.
        int rare = LootData.RarityWeights[Rarity.Rare];
        var pools = LootData.AllSpawnWeightData;
        Assert.Equal(rare, pools[SpawnPool.Luggage][CrossId]);
        Assert.Equal(rare, pools[SpawnPool.LuggageAncient][CrossId]);
        Assert.DoesNotContain(CrossId, pools[SpawnPool.Beach].Keys);

        // The game's validation drops unknown ids; the cross, now a known item, comes back only in luggage.
        pools[SpawnPool.Luggage].Remove(CrossId);
        pools[SpawnPool.Luggage][999] = 5;
        LootData.ValidateSpawnPoolDictionary(pools[SpawnPool.Luggage]);
        Assert.DoesNotContain((ushort)999, pools[SpawnPool.Luggage].Keys);
        Assert.Equal(rare, pools[SpawnPool.Luggage][CrossId]);
        // Validating the beach pool must not add the cross there.
        LootData.ValidateSpawnPoolDictionary(pools[SpawnPool.Beach]);
        Assert.DoesNotContain(CrossId, pools[SpawnPool.Beach].Keys);

        // Repopulating keeps the weights, and the registration message is logged once in total,
        // not once per population.
        LootData.PopulateLootData();
        Assert.Equal(rare, LootData.AllSpawnWeightData[SpawnPool.Luggage][CrossId]);
        Assert.DoesNotContain(CrossId, LootData.AllSpawnWeightData[SpawnPool.Beach].Keys);
        lock (ManualLogSource.Lines) Assert.Single(ManualLogSource.Lines, l => l.Contains("Registered the Banishment Cross"));
    }

    [Fact]
    public void WhileTheWindowIsOpenTheCharacterAndThePauseMenuIgnoreKeys()
    {
        Character local = Host.Level();
        Host.PauseMenu();
        var pause = Object.FindAnyObjectByType<PauseMenuHandler>();
        CharacterInput input = local.refs.input;
        BeachCross().FinishCastPrimary();
        // What the last sample before the window left, then keys pressed while it is open.
        input.movementInput = Vector2.one;
        input.jumpWasPressed = input.pauseWasPressed = true;
        Keyboard.Press(Key.U, true);
        Keyboard.Press(Key.Space);
        // While the window is open, the stale movement, jump and pause samples are cleared and the
        // cursor stays locked.
        EngineLoop.Frame();
        Assert.Equal(Vector2.zero, input.movementInput);
        Assert.False(input.jumpWasPressed || input.pauseWasPressed);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);

        // The Escape that closes the window opens nothing in that frame.
        Keyboard.Press(Key.Escape);
        EngineLoop.Frame();
        Assert.False(BanishmentController.IsSelectionWindowOpen);
        Assert.False(input.pauseWasPressed);
        Assert.False(GUIManager.instance.pauseMenuOpen);
        Assert.False(pause.isPaused);

        // One frame after the window closes, input is open again and movement reads Vector2.one
        // once more.
        EngineLoop.Frame();
        Assert.False(BanishmentController.IsInputOpen);
        Assert.Equal(Vector2.one, input.movementInput);
        // Only now does Escape reach the pause menu.
        Keyboard.Press(Key.Escape);
        EngineLoop.Frame();
        Assert.True(input.pauseWasPressed);
        Assert.True(GUIManager.instance.pauseMenuOpen);
    }
}
