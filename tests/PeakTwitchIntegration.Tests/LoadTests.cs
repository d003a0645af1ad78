/*
 * Checks a fresh load of the plug-in: the version log line, the sections and migrated values
 * written to the new config file, and the text registered for the Banishment Cross item. It also
 * checks the compact Twitch button added to the main menu, which opens the connection window.
 */
using System.IO;
using PeakHost;
using UnityEngine;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class LoadTests : PluginTest
{
    [Fact]
    public void PluginLoadsWithMigratedConfigAndPatchesTheGame()
    {
        Assert.True(Logged("TelveRen 0.10.12 loaded."));
        // Each test gets its own config folder, so the values read back are the defaults after
        // migration to the current config versions.
        string config = File.ReadAllText(ConfigPath(ConfigDirectory));
        foreach (string section in new[] { "[Twitch]", "[Cannon Launch]", "[Internal]", "[Teammate Push]", "[Developer Tools]",
                     "[Poltergeist]", "[General]", "[Noise suppression]", "[Loudness leveling]", "[Player volume sliders]" })
            Assert.Contains(section, config);
        Assert.Contains("CannonLaunchConfigVersion = 3", config);
        Assert.Contains("TeammatePushConfigVersion = 4", config);
        Assert.Contains("PoltergeistConfigVersion = 1", config);
        Assert.Contains("RewardCost = 3000", config);
        Assert.Contains("GlobalCooldownSeconds = 300", config);
        Assert.Contains("ForwardForce = 400", config);
        Assert.Equal("Banishment Cross", LocalizedText.GetText("NAME_BANISHMENT CROSS"));

        Host.MainMenu();
        Assert.True(Logged("Added the compact Twitch logo button to the main menu."));
        Host.Click("OpenTwitchIntegration");
        EngineLoop.Frame();
        Assert.True(GUI.Shows("TWITCH CONNECTION"));
    }
}
