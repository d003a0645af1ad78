/*
 * Checks how the plug-in's window and controls sit in the game's menus. This covers the main-menu
 * logo button, the TELVEREN pause-menu button with its position and explicit navigation, and
 * Escape handling between the window and the pause menu. It also covers the integration tab's
 * settings and their validation, switching to the developer tab, and the Voice Balance row added
 * to the pause menu's audio levels. Helpers find buttons by object name and compare a Selectable's
 * whole explicit navigation at once, and frames run between UI actions so updates and destroys
 * take effect.
 */
using System;
using System.Linq;
using System.Reflection;
using PeakHost;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace PeakTwitchIntegration.Tests;

public sealed class MenuTests : PluginTest
{
    /// <summary>
    /// GameObject.Find only sees active objects, and this throws if none has the name.
    /// </summary>
    private static Button Find(string name) => GameObject.Find(name).GetComponent<Button>();

    private static void Expect(Selectable selectable, Selectable up, Selectable down, Selectable left, Selectable right)
    {
        Navigation n = selectable.navigation;
        // The tuple compares the mode and all four neighbours at once; null means no neighbour in
        // that direction.
        Assert.Equal((Navigation.Mode.Explicit, up, down, left, right), (n.mode, n.selectOnUp, n.selectOnDown, n.selectOnLeft, n.selectOnRight));
    }

    [Fact]
    public void LogoAndPauseButtonsOpenTheWindowThatBlocksThePauseMenu()
    {
        Host.MainMenu();
        // A second MainMenu must not add a second logo button; FindObjectsOfTypeAll counts
        // inactive buttons too.
        new GameObject("MainMenu", typeof(MainMenu));
        EngineLoop.Frame();
        Assert.Single(Resources.FindObjectsOfTypeAll<Button>(), b => b.name == "OpenTwitchIntegration");
        Host.Click("OpenTwitchIntegration");
        EngineLoop.Frame();
        Assert.True(GUI.Shows("TWITCH CONNECTION"));
        GUI.Click("X");
        EngineLoop.Run(2);
        // After X and two frames, nothing of the window is drawn.
        Assert.False(GUI.Shows("TELVEREN"));

        Host.Level();
        PauseMenuMainPage page = Host.PauseMenu();
        // A PauseMenuHandler created after the page is checked as well, so the Escape handling
        // must reach every handler, not only the page's own.
        var later = new GameObject("LaterPauseHandler").AddComponent<PauseMenuHandler>();
        Button settings = Find("Settings"), ours = Find("PeakTwitchIntegration_PauseMenuButton");
        // The button is labelled TELVEREN, has exactly one click listener, sits at sibling index 2
        // and lies below Settings in the navigation.
        Assert.Equal(("TELVEREN", 1, 2), (ours.GetComponentInChildren<TMP_Text>().text, ours.onClick.ListenerCount, ours.transform.GetSiblingIndex()));
        Assert.Same(ours, settings.navigation.selectOnDown);
        Assert.Same(settings, ours.navigation.selectOnUp);
        Host.Click("TELVEREN");
        EngineLoop.Frame();
        Assert.True(GUI.Shows("TWITCH CONNECTION"));
        PauseMenuHandler[] handlers = { page.GetComponent<PauseMenuHandler>(), later };
        // The first Escape only closes the window and leaves every handler unpaused; the second
        // Escape pauses them.
        Keyboard.Press(Key.Escape);
        EngineLoop.Frame();
        Assert.False(GUI.Shows("TWITCH CONNECTION"));
        Assert.All(handlers, h => Assert.False(h.isPaused));
        Keyboard.Press(Key.Escape);
        EngineLoop.Frame();
        Assert.All(handlers, h => Assert.True(h.isPaused));
    }

    [Fact]
    public void PauseButtonFallsBackToResumeAndRelinksTheButtonBelow()
    {
        Host.Level();
        PauseMenuMainPage page = Host.PauseMenu();
        // The controller and its button are destroyed and the private settings button is cleared
        // before Start runs again, so the button is rebuilt without a Settings anchor.
        Object.Destroy(page.GetComponent<TwitchIntegrationMenuController>());
        Object.Destroy(GameObject.Find("PeakTwitchIntegration_PauseMenuButton"));
        const BindingFlags members = BindingFlags.Instance | BindingFlags.NonPublic;
        typeof(PauseMenuMainPage).GetField("m_settingsButton", members).SetValue(page, null);
        typeof(PauseMenuMainPage).GetMethod("Start", members).Invoke(page, null);
        Button resume = page.resumeButton, settings = Find("Settings"), ours = Find("PeakTwitchIntegration_PauseMenuButton");
        // It falls back to index 1, just under Resume, with Resume above, Settings below and no
        // side neighbours.
        Assert.Equal(1, ours.transform.GetSiblingIndex());
        Expect(ours, resume, settings, null, null);
        Assert.Same(ours, resume.navigation.selectOnDown);
        Assert.Same(ours, settings.navigation.selectOnUp);
    }

    [Fact]
    public void IntegrationTabEditsEverySettingAndTheDeveloperTabSwitches()
    {
        Host.MainMenu();
        Host.Click("OpenTwitchIntegration");
        EngineLoop.Frame();
        GUI.SetToggle("per-player", false);
        GUI.Slide("Shared output", 150f);
        GUI.SetToggle("Channel Points", false);
        GUI.Type("Reward cost", "1500");
        // The cooldown slider counts minutes; 2 is stored as 120 seconds once APPLY is clicked.
        GUI.Slide("Global cooldown", 2f);
        GUI.Click("APPLY TWITCH SETTINGS");
        // Sliders snap to steps: 2337 becomes a launch power of 2350, and 612 becomes a push force
        // of 600.
        GUI.Slide("Launch power", 2337f);
        GUI.SetToggle("teammate", false);
        GUI.Slide("Shared push force", 612f);
        GUI.SetToggle("ghosts", false);
        GUI.Slide("Ghost offer interval", 7f);
        EngineLoop.Frame();
        Assert.Equal((false, 150f, false, 1500, 120, 2350f), (Plugin.ProcessingEnabled, Plugin.EqualizedVolumePercent,
            Plugin.CannonLaunchEnabled, Plugin.CannonLaunchCost, Plugin.CannonLaunchCooldownSeconds, Plugin.CannonLaunchForce));
        Assert.Equal((false, 600f, false, 7), (Plugin.TeammatePushEnabled, Plugin.TeammatePushForce,
            Plugin.EffectivePoltergeistEnabled, Plugin.EffectivePoltergeistIntervalMinutes));

        // A non-numeric cost rejects the whole apply, so the cooldown of 9 is dropped as well and
        // both fields show the stored 1500 and 2 minutes again.
        GUI.Type("Reward cost", "12x");
        GUI.Slide("Global cooldown", 9f);
        GUI.Click("APPLY TWITCH SETTINGS");
        EngineLoop.Run(2);
        Assert.Equal((1500, 120), (Plugin.CannonLaunchCost, Plugin.CannonLaunchCooldownSeconds));
        Assert.True(GUI.Shows("<text::1500>") && GUI.Shows("Global cooldown: 2 minutes"));

        GUI.Click("DEVELOPER TOOLS");
        EngineLoop.Run(2);
        // The developer tab replaces the connection panel rather than being drawn beside it.
        Assert.True(GUI.Shows("PUSH TEST BOT") && GUI.Shows("POLTERGEIST ZOMBIE TEST") && !GUI.Shows("TWITCH CONNECTION"));
        GUI.Click("INTEGRATION");
        EngineLoop.Run(2);
        Assert.True(GUI.Shows("TWITCH CONNECTION"));
    }

    [Fact]
    public void NonZeroPlayerSlidersPlayAtTheGameDefaultWhileLevelling()
    {
        Character local = Host.Level();
        Character bob = Host.AddPlayer("Bob", Vector3.forward, new Player(2, "Bob", false));
        // Sets Bob's per-player slider, runs a frame and returns the level his voice handler then
        // plays at.
        float Plays(float slider)
        {
            AudioLevels.SetPlayerLevel(bob.photonView.Owner.UserId, slider);
            EngineLoop.Frame();
            return bob.GetComponent<CharacterVoiceHandler>().audioLevel;
        }
        // While levelling is on, a slider of 0.8 plays at the 0.5 default, a slider of 0 still
        // mutes, and the local player stays at 1.
        Assert.Equal((0.5f, 0f), (Plays(0.8f), Plays(0f)));
        Assert.Equal(1f, local.GetComponent<CharacterVoiceHandler>().audioLevel);
        Plugin.Runtime.RespectMute = false;
        // With RespectMute off, even a slider of 0 plays at 0.5.
        Assert.Equal(0.5f, Plays(0f));
        // Turning off any one of processing, auto-levelling or ignoring non-zero sliders lets 0.8
        // through unchanged; all three are switched back on before the next case.
        foreach (Action off in new Action[] { () => Plugin.SetProcessingEnabled(false), () => Plugin.Runtime.AutoLevel = false,
                     () => Plugin.Runtime.IgnoreNonZeroSliders = false })
        {
            off();
            Assert.Equal(0.8f, Plays(0.8f));
            Plugin.SetProcessingEnabled(true);
            Plugin.Runtime.AutoLevel = Plugin.Runtime.IgnoreNonZeroSliders = true;
        }
    }

    [Fact]
    public void VoiceBalanceRowSetsTheSharedLevelAndJoinsTheNavigation()
    {
        Host.Level();
        PauseMenuMainPage page = Host.PauseMenu(new Player(2, "Bob", false), new Player(3, "Cat", false));
        GameObject menu = page.GetComponentInChildren<AudioLevels>(true).gameObject;
        menu.SetActive(true);
        EngineLoop.Frame();
        AudioLevelSlider[] rows = menu.GetComponentsInChildren<AudioLevelSlider>();
        // The rows are the local player, Bob and Cat, so the fourth row is the added Voice Balance
        // control.
        AudioLevelSlider row = rows[3];
        TMP_Text label = row.GetComponentsInChildren<TMP_Text>().Last();
        // A slider value of 0.5 reads 100% because the percent is the value times 200; 0.75 gives
        // 150%, and 50% gives a value of 0.25.
        Assert.Equal(("VoiceBalance_GlobalControl", "VOICE BALANCE", "100%", "ON", 0.5f),
            (row.name, row.playerName.text, row.percent.text, label.text, row.slider.value));

        Selectable cat = rows[2].ParentContainer.MySelectable, mine = row.ParentContainer.MySelectable;
        Button toggle = label.GetComponentInParent<Button>(), resume = page.resumeButton;
        Assert.Same(mine, cat.navigation.selectOnDown);
        // Left from the row goes to Resume and right to the ON/OFF toggle; the slider and toggle
        // lead to each other, and all three go up to Cat and down to Resume.
        Expect(mine, cat, resume, resume, toggle);
        Expect(row.slider, cat, resume, null, toggle);
        Expect(toggle, cat, resume, row.slider, null);
        Assert.Equal((mine, mine), (resume.navigation.selectOnUp, resume.navigation.selectOnRight));

        // Moving the Voice Balance slider must leave the local player's own level unchanged.
        float localLevel = AudioLevels.GetPlayerLevel(rows[0].player.UserId);
        row.slider.value = 0.75f;
        Assert.Equal((150f, "150%", localLevel), (Plugin.EqualizedVolumePercent, row.percent.text, AudioLevels.GetPlayerLevel(rows[0].player.UserId)));
        Plugin.SetEqualizedVolumePercent(50f);
        Assert.Equal((0.25f, "50%"), (row.slider.value, row.percent.text));
        // Clicking ON turns processing off, relabels the toggle OFF and shows the muted sprite.
        Host.Click("ON");
        Assert.Equal((false, "OFF", row.mutedAudioSprite), (Plugin.ProcessingEnabled, label.text, row.icon.sprite));

        // Reopening the audio menu must not add a second Voice Balance row.
        menu.SetActive(false);
        menu.SetActive(true);
        EngineLoop.Frame();
        Assert.Single(menu.GetComponentsInChildren<AudioLevelSlider>(), r => r.playerName.text == "VOICE BALANCE");
    }
}
