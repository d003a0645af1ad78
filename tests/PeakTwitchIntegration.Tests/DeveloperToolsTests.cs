/*
 * Exercises the developer tools' push-test dummy: spawning it by key or menu button, its HUD bar
 * of stamina, injury and damage taken, and replacing and removing it. The tests also check how the
 * dummy keeps a run alive and the lock that limits it to the lobby host. Each test reaches the
 * tools either through the pause menu or directly through Plugin.DeveloperTools, then checks
 * Status and the TMP texts under the HUD root.
 */
using System.Linq;
using PeakHost;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class DeveloperToolsTests : PluginTest
{
    private const string DummyName = "[DEV] PUSH TEST DUMMY";

    /// <summary>
    /// Finds the dummy by character name; returns null when there is none, and throws if there are
    /// two.
    /// </summary>
    private static Character Dummy() => Character.AllCharacters.SingleOrDefault(c => c.characterName == DummyName);

    /// <summary>
    /// Collects the text of every TMP element under the HUD root, which in these tests holds only
    /// the dummy's bar.
    /// </summary>
    private static string[] Bars() =>
        GUIManager.instance.hudRoot.GetComponentsInChildren<TMP_Text>().Select(text => text.text).ToArray();

    private static void OpenDeveloperTools()
    {
        Host.PauseMenu();
        Host.Click("TELVEREN");
        GUI.Click("DEVELOPER TOOLS");
        EngineLoop.Run(2);
    }

    [Fact]
    public void SpawnedDummyHasItsBarShowingPushInjuryAndIsReplacedAndRemoved()
    {
        Host.Level();
        OpenDeveloperTools();
        // The toggle is found by its current label, so it is switched on through 'DISABLED' and
        // later switched off through 'ENABLED'.
        GUI.SetToggle("DISABLED", true);
        EngineLoop.Frame();

        // The bar waits for the game's HUD.
        Transform hud = GUIManager.instance.hudRoot;
        // Without a HUD root the dummy still spawns on F8 and the status says the bar is pending;
        // restoring the root makes the bar appear on the next frame.
        GUIManager.instance.hudRoot = null;
        Keyboard.Press(Key.F8);
        EngineLoop.Frame();
        Character dummy = Dummy();
        Assert.Equal("PEAK Developer Push Test Dummy", dummy.gameObject.name);
        // The dummy spawns 1 forward and 0.2 up from the origin, with its Bot component turned
        // off.
        Assert.Equal(new Vector3(0f, 0.2f, 1f), dummy.transform.position);
        Assert.False(dummy.GetComponent<Bot>().enabled);
        Assert.Contains("bar will appear when PEAK's HUD is ready", Plugin.DeveloperTools.Status);
        GUIManager.instance.hudRoot = hud;
        EngineLoop.Frame();
        Assert.Equal($"{DummyName}\nSTAMINA 100%   DAMAGE TAKEN 0%", Bars().Single());

        Keyboard.Press(Key.U);
        EngineLoop.Frame();
        Assert.Single(dummy.receivedForces);
        // A landing from 2.2 shows as 12% injury and 12% damage taken and logs no skipped fall
        // damage, so a pushed dummy gets no protection.
        dummy.refs.movement.Land(2.2f);
        EngineLoop.Frame();
        Assert.Equal($"{DummyName}\nSTAMINA 100%   INJURY 12%   DAMAGE TAKEN 12%", Bars().Single());
        Assert.False(Logged("Skipped fall damage"));

        GUI.Click("SPAWN / REPLACE TEST BOT");
        EngineLoop.Run(2);
        // After the replacement, Unity's == reports the old, destroyed dummy as null, and the new
        // bar starts again at 0% damage.
        Assert.True(dummy == null);
        Assert.NotNull(Dummy());
        Assert.Equal($"{DummyName}\nSTAMINA 100%   DAMAGE TAKEN 0%", Bars().Single());

        GUI.SetToggle("ENABLED", false);
        EngineLoop.Frame();
        Assert.Null(Dummy());
        Assert.Empty(Bars());
    }

    [Fact]
    public void RunGoesOnOnlyWhileTheDummyLives()
    {
        Character scout = Host.Level();
        Plugin.SetDeveloperToolsEnabled(true);
        Plugin.DeveloperTools.SpawnOrReplaceTestBot();
        // While Scout is dead the living dummy keeps the run going, and spawning is refused until
        // Scout is alive again.
        scout.Die();
        Assert.False(Character.RunEnded);
        Plugin.DeveloperTools.SpawnOrReplaceTestBot();
        Assert.Equal("Enter a playable PEAK level before spawning a test bot.", Plugin.DeveloperTools.Status);
        // Once the dummy dies too, the run ends.
        Dummy().Die();
        Assert.True(Character.RunEnded);

        scout.Revive();
        // If the spawner has no bot prefab, the spawn is refused with its own message.
        Object.FindAnyObjectByType<BotSpawner>().botPrefab = null;
        Plugin.DeveloperTools.SpawnOrReplaceTestBot();
        Assert.Equal("This level has no loaded PEAK bot prefab.", Plugin.DeveloperTools.Status);
    }

    [Fact]
    public void ClientThatIsNotTheHostIsLockedOutAndLosesItsBots()
    {
        Host.Level();
        Plugin.SetDeveloperToolsEnabled(true);
        Plugin.DeveloperTools.SpawnOrReplaceTestBot();
        EngineLoop.Frame();
        Assert.Single(Bars());

        // Joining a room rather than creating one makes this client not the host, which removes
        // its dummy and bar and blocks both the button and F8.
        PhotonNetwork.JoinRoom("Room");
        OpenDeveloperTools();
        Assert.Null(Dummy());
        Assert.Empty(Bars());
        Assert.True(GUI.Shows("HOST ONLY: The lobby host controls the test-bot spawner."));
        GUI.Click("SPAWN / REPLACE TEST BOT");
        Keyboard.Press(Key.F8);
        EngineLoop.Frame();
        Assert.Null(Dummy());
        Assert.Equal("Test-bot spawning is locked to the lobby host.", Plugin.DeveloperTools.Status);
    }
}
