using System;
using System.IO;
using System.Linq;
using PeakHost;
using TwitchServer;
using UnityEngine;
using Xunit;

namespace PeakTwitchIntegration.Tests;

public sealed class TwitchTests : PluginTest
{
    private readonly TwitchStandIn _twitch = TwitchStandIn.Start();

    public TwitchTests()
    {
        Environment.SetEnvironmentVariable("PTI_TWITCH_URL", _twitch.BaseUrl);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(ConfigDirectory, "home"));
    }

    private static TwitchConnectionSnapshot Snapshot => Plugin.Twitch.Snapshot;

    private void ConnectAs(string login)
    {
        Plugin.SetTwitchClientId("client-1");
        Plugin.Twitch.Connect(false);
        Assert.True(RunUntil(() => Snapshot.UserCode != null));
        Assert.True(_twitch.Activate(Snapshot.UserCode, login));
        Assert.True(RunUntil(() => Snapshot.IsConnected && _twitch.Rewards.Count == 1));
    }

    [Fact]
    public void ConnectByDeviceCodeInTheWindowThenARedemptionLaunchesTheNamedPlayer()
    {
        Host.Level();
        Character alice = Host.AddPlayer("Alice", new Vector3(3f, 0f, 0f), new Photon.Realtime.Player(2, "Alice", false));
        Host.PauseMenu();
        Host.Click("TELVEREN");
        GUI.Type("Public Twitch Client ID", "client-1");
        GUI.Click("CONNECT");
        Assert.True(RunUntil(() => GUI.Shows("Activation code: " + _twitch.LatestUserCode)));
        _twitch.Activate(_twitch.LatestUserCode, "streamer");
        Assert.True(RunUntil(() => GUI.Shows("Account: streamer") && GUI.Shows("Cannon Launch reward created")));
        TwitchStandIn.Reward reward = _twitch.Rewards.Single();
        Assert.Equal(("[PEAK] Cannon Launch", 3000, true, 300, true), (reward.Title, reward.Cost, reward.InputRequired, reward.CooldownSeconds, reward.Enabled));

        // The input " @alice " has padding, a leading @ and different case, yet still targets
        // Alice.
        TwitchStandIn.Redemption redemption = _twitch.Redeem(reward.Title, "viewer1", " @alice ");
        Assert.True(RunUntil(() => _twitch.Redemptions.Single().Status == "FULFILLED"));
        Assert.Single(alice.receivedForces);
        // The launch is checked by its upward force, 2000 to one decimal place.
        Assert.Equal(2000f, alice.receivedForces[0].y, 1);
        Assert.True(Logged("viewer1 launched Alice with Cannon Launch."));
    }

    [Fact]
    public void SavedEncryptedAccountReconnectsAtTheNextStartRefreshingAnExpiredToken()
    {
        ConnectAs("streamer");
        string userCode = _twitch.LatestUserCode;
        // Waits until the credentials line has a value, then checks the login name never appears
        // in the config file as plain text.
        Assert.True(RunUntil(() => !File.ReadAllText(ConfigPath(ConfigDirectory)).Contains("EncryptedCredentials = " + Environment.NewLine)));
        Assert.DoesNotContain("streamer", File.ReadAllText(ConfigPath(ConfigDirectory)));

        Host.Stop();
        // Tokens are expired while the host is down, so the reconnect at start must refresh them;
        // the unchanged user code shows no new device flow was started.
        _twitch.ExpireAccessTokens();
        Host.Start(ConfigDirectory);
        Assert.True(RunUntil(() => Snapshot.IsConnected));
        Assert.Equal("streamer", Snapshot.AccountName);
        Assert.Equal(userCode, _twitch.LatestUserCode);

        // Disconnect(true) empties the saved credentials line again.
        Plugin.Twitch.Disconnect(true);
        Assert.True(RunUntil(() => File.ReadAllText(ConfigPath(ConfigDirectory)).Contains("EncryptedCredentials = " + Environment.NewLine)));
    }

    [Fact]
    public void RewardFollowsTheSettingsAndRefusedRedemptionsAreCanceled()
    {
        ConnectAs("streamer");
        // A cooldown of 0 turns the reward's cooldown off instead of setting it to zero seconds.
        Plugin.SetCannonLaunchRewardSettings(500, 0);
        Assert.True(RunUntil(() => _twitch.Rewards[0].Cost == 500 && !_twitch.Rewards[0].CooldownEnabled));
        Plugin.SetCannonLaunchEnabled(false);
        Assert.True(RunUntil(() => !_twitch.Rewards[0].Enabled && Snapshot.CannonRewardStatus.Contains("updated")));

        // The reward is disabled here, so the redemption is canceled, not fulfilled, whatever its
        // input.
        _twitch.Redeem("[PEAK] Cannon Launch", "viewer2", "Nobody");
        Assert.True(RunUntil(() => _twitch.Redemptions.Single().Status == "CANCELED"));
        Assert.Equal("Cannon Launch is disabled; Channel Points were refunded.", Snapshot.LastRedemption);
    }

    [Fact]
    public void ErrorPathsEndInReadableStates()
    {
        Assert.Equal(TwitchConnectionState.NotConfigured, Snapshot.State);
        Assert.Contains("Client ID is needed", Snapshot.Status);

        Plugin.SetTwitchClientId("client-1");
        Plugin.Twitch.Connect(true);
        Assert.True(RunUntil(() => Snapshot.UserCode != null));
        _twitch.Deny(Snapshot.UserCode);
        Assert.True(RunUntil(() => Snapshot.State == TwitchConnectionState.Error));
        Assert.Contains("denied", Snapshot.Status);

        Host.Stop();
        // Overwrites the saved credentials with a value that cannot be decrypted; the plugin
        // should log it and stay idle instead of connecting or retrying.
        File.WriteAllText(ConfigPath(ConfigDirectory),
            File.ReadAllText(ConfigPath(ConfigDirectory)).Replace("EncryptedCredentials = ", "EncryptedCredentials = AAAAnotDPAPI"));
        Host.Start(ConfigDirectory);
        Assert.True(RunUntil(() => Logged("The saved Twitch account could not be read")));
        Assert.False(Snapshot.IsBusy || Snapshot.IsConnected);
    }

    public override void Dispose()
    {
        base.Dispose();
        _twitch.Dispose();
        Environment.SetEnvironmentVariable("PTI_TWITCH_URL", null);
    }
}
