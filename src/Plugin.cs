using System;
using System.Collections.Concurrent;
using System.Threading;
using Zorro.Core;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration
{
    [BepInPlugin("com.local.peaktwitchintegration", "TelveRen", "0.10.12")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.local.peaktwitchintegration";
        public const string PluginName = "TelveRen";
        public const string PluginVersion = "0.10.12";

        private static readonly ConcurrentQueue<Action> MainThreadActions = new ConcurrentQueue<Action>();
        private static string TwitchClientIdCache = string.Empty;
        private static string TwitchCredentialsCache = string.Empty;

        private Harmony _harmony;

        internal static ManualLogSource Log { get; private set; }
        internal static RuntimeSettings Runtime { get; } = new RuntimeSettings();
        internal static TwitchConnectionService Twitch { get; private set; }
        internal static TeammatePushController TeammatePush { get; private set; }
        internal static DeveloperToolsController DeveloperTools { get; private set; }
        internal static PoltergeistController Poltergeist { get; private set; }
        internal static BanishmentController Banishment { get; private set; }
        internal static event Action UiSettingsChanged;

        private static ConfigEntry<bool> ProcessingEnabledConfig { get; set; }
        private static ConfigEntry<float> EqualizedVolumeConfig { get; set; }
        private static ConfigEntry<string> TwitchClientIdConfig { get; set; }
        private static ConfigEntry<string> TwitchCredentialsConfig { get; set; }
        private static ConfigEntry<bool> TwitchAutoConnectConfig { get; set; }
        private static ConfigEntry<bool> CannonLaunchEnabledConfig { get; set; }
        private static ConfigEntry<int> CannonLaunchCostConfig { get; set; }
        private static ConfigEntry<float> CannonLaunchForceConfig { get; set; }
        private static ConfigEntry<int> CannonLaunchCooldownConfig { get; set; }
        private static ConfigEntry<bool> TeammatePushEnabledConfig { get; set; }
        private static ConfigEntry<Key> TeammatePushKeyConfig { get; set; }
        private static ConfigEntry<float> TeammatePushRangeConfig { get; set; }
        private static ConfigEntry<float> TeammatePushForceConfig { get; set; }
        private static ConfigEntry<float> TeammatePushLiftConfig { get; set; }
        private static ConfigEntry<float> TeammatePushFallProtectionConfig { get; set; }
        private static ConfigEntry<bool> DeveloperToolsEnabledConfig { get; set; }
        private static ConfigEntry<Key> DeveloperTestBotSpawnKeyConfig { get; set; }
        private static ConfigEntry<bool> PoltergeistEnabledConfig { get; set; }
        private static ConfigEntry<int> PoltergeistIntervalMinutesConfig { get; set; }
        private static ConfigEntry<float> ZombieChanceOverridePercentConfig { get; set; }
        internal static bool ProcessingEnabled => ProcessingEnabledConfig.Value;
        internal static float EqualizedVolumePercent => EqualizedVolumeConfig.Value;
        internal static string TwitchClientId => Volatile.Read(ref TwitchClientIdCache);
        internal static bool CannonLaunchEnabled => CannonLaunchEnabledConfig.Value;
        internal static int CannonLaunchCost => CannonLaunchCostConfig.Value;
        internal static float CannonLaunchForce => CannonLaunchForceConfig.Value;
        internal static int CannonLaunchCooldownSeconds => CannonLaunchCooldownConfig.Value;
        internal static bool TeammatePushEnabled => TeammatePushEnabledConfig.Value;
        internal static Key TeammatePushKey => TeammatePushKeyConfig.Value;
        internal static float TeammatePushRange => TeammatePushRangeConfig.Value;
        internal static float TeammatePushForce => TeammatePushForceConfig.Value;
        internal static float EffectiveTeammatePushForce => TeammatePush?.EffectivePushForce ?? TeammatePushForce;
        internal static bool CanEditTeammatePushForce =>
            TeammatePush?.CanEditPushForce ?? true;
        internal static string TeammatePushForceControlStatus =>
            TeammatePush?.ForceControlStatus ?? "Local default";
        internal static float TeammatePushLift => TeammatePushLiftConfig.Value;
        internal static float TeammatePushFallProtectionSeconds => TeammatePushFallProtectionConfig.Value;
        internal static bool DeveloperToolsEnabled => DeveloperToolsEnabledConfig.Value;
        internal static Key DeveloperTestBotSpawnKey => DeveloperTestBotSpawnKeyConfig.Value;
        internal static bool PoltergeistEnabled => PoltergeistEnabledConfig.Value;
        internal static int PoltergeistIntervalMinutes => PoltergeistIntervalMinutesConfig.Value;
        internal static bool EffectivePoltergeistEnabled =>
            Poltergeist?.EffectiveEnabled ?? PoltergeistEnabled;
        internal static int EffectivePoltergeistIntervalMinutes =>
            Poltergeist?.EffectiveIntervalMinutes ?? PoltergeistIntervalMinutes;
        internal static bool CanEditPoltergeistSettings =>
            Poltergeist?.CanEditSettings ?? true;
        internal static string PoltergeistSettingsStatus =>
            Poltergeist?.SettingsStatus ?? "Local default";
        internal static float ZombieChanceOverridePercent =>
            ZombieChanceOverridePercentConfig.Value;
        internal static void SetProcessingEnabled(bool value) => ProcessingEnabledConfig.Value = value;
        internal static void SetEqualizedVolumePercent(float value) =>
            EqualizedVolumeConfig.Value = Math.Max(0f, Math.Min(200f, value));

        internal static void SetTwitchClientId(string value)
        {
            string clientId = (value ?? string.Empty).Trim();
            Volatile.Write(ref TwitchClientIdCache, clientId);
            TwitchClientIdConfig.Value = clientId;
        }

        internal static void SetCannonLaunchEnabled(bool value)
        {
            CannonLaunchEnabledConfig.Value = value;
            Twitch?.SynchronizeCannonReward();
        }

        internal static void SetCannonLaunchCost(int value)
        {
            CannonLaunchCostConfig.Value = Math.Max(1, Math.Min(100000000, value));
            Twitch?.SynchronizeCannonReward();
        }

        internal static void SetCannonLaunchRewardSettings(int cost, int cooldownSeconds)
        {
            CannonLaunchCostConfig.Value = Math.Max(1, Math.Min(100000000, cost));
            CannonLaunchCooldownConfig.Value = Math.Max(0, Math.Min(3600, cooldownSeconds));
            Twitch?.SynchronizeCannonReward();
        }

        internal static void SetCannonLaunchForce(float value) =>
            CannonLaunchForceConfig.Value = Math.Max(250f, Math.Min(5000f, value));
        internal static void SetTeammatePushEnabled(bool value) => TeammatePushEnabledConfig.Value = value;

        internal static void SetTeammatePushForce(float value)
        {
            if (TeammatePush != null)
                TeammatePush.SetSharedPushForce(value);
            else
                SetLocalTeammatePushForce(value);
        }

        internal static void SetLocalTeammatePushForce(float value)
        {
            TeammatePushForceConfig.Value = Math.Max(TeammatePushController.MinimumPushForce,
                Math.Min(TeammatePushController.MaximumPushForce, value));
        }

        internal static void SetDeveloperToolsEnabled(bool value) => DeveloperToolsEnabledConfig.Value = value;

        internal static void SetPoltergeistEnabled(bool value)
        {
            if (Poltergeist != null)
                Poltergeist.SetSharedEnabled(value);
            else
                SetLocalPoltergeistEnabled(value);
        }

        internal static void SetPoltergeistIntervalMinutes(int value)
        {
            if (Poltergeist != null)
                Poltergeist.SetSharedIntervalMinutes(value);
            else
                SetLocalPoltergeistIntervalMinutes(value);
        }

        internal static void SetLocalPoltergeistEnabled(bool value) =>
            PoltergeistEnabledConfig.Value = value;

        internal static void SetLocalPoltergeistIntervalMinutes(int value) =>
            PoltergeistIntervalMinutesConfig.Value = Math.Max(1, Math.Min(60, value));

        internal static void SetZombieChanceOverridePercent(float value)
        {
            ZombieChanceOverridePercentConfig.Value =
                Math.Max(0f, Math.Min(100f, value));
        }

        internal static void ResetZombieChanceOverride()
        {
            ZombieChanceOverridePercentConfig.Value = -1f;
        }
        internal static void QueueMainThreadAction(Action action) => MainThreadActions.Enqueue(action);

        private void Awake()
        {
            Log = Logger;
            BindConfiguration();
            Twitch = new TwitchConnectionService(() => Volatile.Read(ref TwitchClientIdCache),
                () => Volatile.Read(ref TwitchCredentialsCache), SaveTwitchCredentials,
                () => CannonLaunchEnabled, () => CannonLaunchCost, () => CannonLaunchCooldownSeconds,
                redemption => QueueMainThreadAction(() => CannonLaunchController.HandleRedemption(redemption)), Logger);
            CannonLaunchController.Initialize(this);
            TeammatePush = gameObject.AddComponent<TeammatePushController>();
            DeveloperTools = gameObject.AddComponent<DeveloperToolsController>();
            Banishment = gameObject.AddComponent<BanishmentController>();
            Poltergeist = gameObject.AddComponent<PoltergeistController>();
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();

            if (TwitchAutoConnectConfig.Value)
            {
                Twitch.TryAutoConnect();
            }

            Logger.LogInfo($"{PluginName} {PluginVersion} loaded. Twitch runs only while PEAK is open.");
        }

        private void OnDestroy()
        {
            Twitch?.Dispose();
            CannonLaunchController.Shutdown();
            RunQueuedMainThreadActions();
            _harmony?.UnpatchSelf();
            VoiceProcessorRegistry.DisposeAll();
        }

        private void Update() => RunQueuedMainThreadActions();

        private static void SaveTwitchCredentials(string encryptedCredentials)
        {
            Volatile.Write(ref TwitchCredentialsCache, encryptedCredentials);
            MainThreadActions.Enqueue(() =>
            {
                if (TwitchCredentialsConfig.Value != encryptedCredentials)
                    TwitchCredentialsConfig.Value = encryptedCredentials;
            });
        }

        private static void RunQueuedMainThreadActions()
        {
            while (MainThreadActions.TryDequeue(out Action action))
            {
                try { action(); }
                catch (Exception ex) { Log.LogError($"A queued {PluginName} action failed: {ex}"); }
            }
        }

        private void BindConfiguration()
        {
            TwitchClientIdConfig = Config.Bind("Twitch", "ClientId", string.Empty,
                "Public Client ID of your Twitch developer application. This can also be entered in the main-menu window.");
            TwitchAutoConnectConfig = Config.Bind("Twitch", "AutoConnect", true,
                "Reconnect the previously authorized Twitch account when PEAK starts.");
            TwitchCredentialsConfig = Config.Bind("Twitch", "EncryptedCredentials", string.Empty,
                "OAuth credentials protected for the current Windows user. Do not edit this value manually.");
            Volatile.Write(ref TwitchClientIdCache, TwitchClientIdConfig.Value.Trim());
            Volatile.Write(ref TwitchCredentialsCache, TwitchCredentialsConfig.Value);
            TwitchClientIdConfig.SettingChanged += (_, _) =>
                Volatile.Write(ref TwitchClientIdCache, TwitchClientIdConfig.Value.Trim());
            TwitchCredentialsConfig.SettingChanged += (_, _) =>
                Volatile.Write(ref TwitchCredentialsCache, TwitchCredentialsConfig.Value);

            CannonLaunchEnabledConfig = Config.Bind("Cannon Launch", "Enabled", true,
                "Create and enable the [PEAK] Cannon Launch Twitch reward while connected.");
            CannonLaunchCostConfig = Config.Bind("Cannon Launch", "RewardCost", 3000,
                new ConfigDescription("Channel Points cost of the automatically managed Cannon Launch reward.", new AcceptableValueRange<int>(1, 100000000)));
            CannonLaunchForceConfig = Config.Bind("Cannon Launch", "LaunchForce", 2000f,
                new ConfigDescription("Upward force applied to the selected player for one physics step.", new AcceptableValueRange<float>(250f, 5000f)));
            CannonLaunchCooldownConfig = Config.Bind("Cannon Launch", "GlobalCooldownSeconds", 300,
                new ConfigDescription("Global Twitch cooldown for the Cannon Launch reward; use 0 to disable it.", new AcceptableValueRange<int>(0, 3600)));
            var cannonConfigVersion = Config.Bind("Internal", "CannonLaunchConfigVersion", 0,
                "Internal migration marker for Cannon Launch defaults.");
            if (cannonConfigVersion.Value < 1)
            {
                CannonLaunchForceConfig.Value = 2000f;
                CannonLaunchCooldownConfig.Value = 0;
                cannonConfigVersion.Value = 1;
            }
            if (cannonConfigVersion.Value < 2)
            {
                CannonLaunchCostConfig.Value = 1000;
                CannonLaunchCooldownConfig.Value = 0;
                cannonConfigVersion.Value = 2;
            }
            if (cannonConfigVersion.Value < 3)
            {
                CannonLaunchCostConfig.Value = 3000;
                CannonLaunchCooldownConfig.Value = 300;
                cannonConfigVersion.Value = 3;
            }
            TeammatePushEnabledConfig = Config.Bind("Teammate Push", "Enabled", true,
                "Allow the local player to push a looked-at teammate with the configured key.");
            TeammatePushKeyConfig = Config.Bind("Teammate Push", "Key", Key.U,
                "Keyboard key used to push the teammate currently under the crosshair.");
            TeammatePushRangeConfig = Config.Bind("Teammate Push", "Range", 1.5f,
                new ConfigDescription("Maximum distance in metres for pushing a teammate.", new AcceptableValueRange<float>(1f, 1.5f)));
            TeammatePushForceConfig = Config.Bind("Teammate Push", "ForwardForce", 400f,
                new ConfigDescription("Preferred host-wide forward shove acceleration. The lobby host synchronizes 200-800 to modded clients.",
                    new AcceptableValueRange<float>(TeammatePushController.MinimumPushForce, TeammatePushController.MaximumPushForce)));
            TeammatePushLiftConfig = Config.Bind("Teammate Push", "UpwardForce", 30f,
                new ConfigDescription("Small upward acceleration that helps the pushed teammate clear the ground.",
                    new AcceptableValueRange<float>(0f, 100f)));
            TeammatePushFallProtectionConfig = Config.Bind("Teammate Push", "FallProtectionSeconds", 8f,
                new ConfigDescription("Maximum fall-damage protection after a shove; protection ends on the first genuine landing.",
                    new AcceptableValueRange<float>(1f, 30f)));
            var teammatePushConfigVersion = Config.Bind("Internal", "TeammatePushConfigVersion", 0,
                "Internal migration marker for Teammate Push defaults.");
            if (teammatePushConfigVersion.Value < 1)
            {
                if (Math.Abs(TeammatePushRangeConfig.Value - 3.25f) < 0.001f)
                    TeammatePushRangeConfig.Value = 1.5f;
                teammatePushConfigVersion.Value = 1;
            }
            if (teammatePushConfigVersion.Value < 2)
            {
                TeammatePushRangeConfig.Value = Math.Min(1.5f,
                    TeammatePushRangeConfig.Value);
                teammatePushConfigVersion.Value = 2;
            }
            if (teammatePushConfigVersion.Value < 3)
            {
                if (Math.Abs(TeammatePushForceConfig.Value - 80f) < 0.001f)
                    TeammatePushForceConfig.Value = 200f;
                teammatePushConfigVersion.Value = 3;
            }
            if (teammatePushConfigVersion.Value < 4)
            {
                if (Math.Abs(TeammatePushForceConfig.Value - 200f) < 0.001f)
                    TeammatePushForceConfig.Value = 400f;
                teammatePushConfigVersion.Value = 4;
            }

            DeveloperToolsEnabledConfig = Config.Bind("Developer Tools", "Enabled", false,
                "Enable local developer-only test utilities.");
            DeveloperTestBotSpawnKeyConfig = Config.Bind("Developer Tools", "TestBotSpawnKey", Key.F8,
                "Spawn or replace the local push-test dummy while playing.");
            ZombieChanceOverridePercentConfig = Config.Bind(
                "Developer Tools", "ZombieAmbushChanceOverridePercent", -1f,
                new ConfigDescription(
                    "Override the red Poltergeist Zombie Ambush chance in percent. -1 keeps the automatic default of roughly one offer per two eligible ghost-hours.",
                    new AcceptableValueRange<float>(-1f, 100f)));

            PoltergeistEnabledConfig = Config.Bind("Poltergeist", "Enabled", true,
                "Let dead players periodically choose a helpful or harmful effect for the player they spectate.");
            PoltergeistIntervalMinutesConfig = Config.Bind("Poltergeist", "IntervalMinutes", 3,
                new ConfigDescription("Minutes a ghost waits between Poltergeist offers.",
                    new AcceptableValueRange<int>(1, 60)));
            var poltergeistConfigVersion = Config.Bind("Internal", "PoltergeistConfigVersion", 0,
                "Internal migration marker for Poltergeist defaults.");
            if (poltergeistConfigVersion.Value < 1)
            {
                PoltergeistIntervalMinutesConfig.Value = 3;
                poltergeistConfigVersion.Value = 1;
            }

            ProcessingEnabledConfig = Config.Bind("General", "Enabled", true,
                "Master switch for all incoming voice processing.");

            var suppressNoise = Config.Bind("Noise suppression", "Enabled", true,
                "Apply RNNoise to voices received from other players.");
            var suppressionStrength = Config.Bind("Noise suppression", "Strength", 0.9f,
                new ConfigDescription("Wet/dry mix for RNNoise. Lower this if voices sound metallic.", new AcceptableValueRange<float>(0f, 1f)));

            var autoLevel = Config.Bind("Loudness leveling", "Enabled", true,
                "Automatically level every incoming player voice toward the same target loudness.");
            var targetRmsDb = Config.Bind("Loudness leveling", "TargetRmsDb", -18f,
                new ConfigDescription("Target speech RMS in dBFS before PEAK applies distance and environment effects.", new AcceptableValueRange<float>(-30f, -10f)));
            EqualizedVolumeConfig = Config.Bind("Loudness leveling", "EqualizedVolumePercent", 100f,
                new ConfigDescription("Shared output volume for all equalized player voices. The in-game menu exposes this as 0-200%.",
                    new AcceptableValueRange<float>(0f, 200f)));
            var minimumGainDb = Config.Bind("Loudness leveling", "MinimumGainDb", -12f,
                new ConfigDescription("Maximum attenuation applied to an unusually loud microphone.", new AcceptableValueRange<float>(-30f, 0f)));
            var maximumGainDb = Config.Bind("Loudness leveling", "MaximumGainDb", 18f,
                new ConfigDescription("Maximum boost applied to a quiet microphone.", new AcceptableValueRange<float>(0f, 30f)));
            var speechGateDb = Config.Bind("Loudness leveling", "SpeechGateDb", -55f,
                new ConfigDescription("Frames below this level do not update the loudness estimate unless RNNoise detects speech.", new AcceptableValueRange<float>(-80f, -30f)));

            var ignoreSliders = Config.Bind("Player volume sliders", "IgnoreNonZeroValues", true,
                "Treat every non-zero per-player volume slider value as 100% while loudness leveling is enabled.");
            var respectMute = Config.Bind("Player volume sliders", "RespectZeroAsMute", true,
                "Keep a player muted when their per-player volume slider is set to 0%.");

            void PushRuntimeSettings(object _, EventArgs __)
            {
                Runtime.Enabled = ProcessingEnabledConfig.Value;
                Runtime.NoiseSuppression = suppressNoise.Value;
                Runtime.SuppressionStrength = suppressionStrength.Value;
                Runtime.AutoLevel = autoLevel.Value;
                Runtime.TargetRmsDb = targetRmsDb.Value;
                Runtime.EqualizedVolumePercent = EqualizedVolumeConfig.Value;
                Runtime.MinimumGainDb = minimumGainDb.Value;
                Runtime.MaximumGainDb = maximumGainDb.Value;
                Runtime.SpeechGateDb = speechGateDb.Value;
                Runtime.IgnoreNonZeroSliders = ignoreSliders.Value;
                Runtime.RespectMute = respectMute.Value;
                try { GlobalEvents.TriggerCharacterAudioLevelsUpdated(); }
                catch (Exception) { }
                UiSettingsChanged?.Invoke();
            }
            ProcessingEnabledConfig.SettingChanged += PushRuntimeSettings;
            suppressNoise.SettingChanged += PushRuntimeSettings;
            suppressionStrength.SettingChanged += PushRuntimeSettings;
            autoLevel.SettingChanged += PushRuntimeSettings;
            targetRmsDb.SettingChanged += PushRuntimeSettings;
            EqualizedVolumeConfig.SettingChanged += PushRuntimeSettings;
            minimumGainDb.SettingChanged += PushRuntimeSettings;
            maximumGainDb.SettingChanged += PushRuntimeSettings;
            speechGateDb.SettingChanged += PushRuntimeSettings;
            ignoreSliders.SettingChanged += PushRuntimeSettings;
            respectMute.SettingChanged += PushRuntimeSettings;
            PushRuntimeSettings(null, EventArgs.Empty);
        }

    }

    internal sealed class RuntimeSettings
    {
        internal volatile bool Enabled;
        internal volatile bool NoiseSuppression;
        internal volatile float SuppressionStrength;
        internal volatile bool AutoLevel;
        internal volatile float TargetRmsDb;
        internal volatile float EqualizedVolumePercent;
        internal volatile float MinimumGainDb;
        internal volatile float MaximumGainDb;
        internal volatile float SpeechGateDb;
        internal volatile bool IgnoreNonZeroSliders;
        internal volatile bool RespectMute;

        internal ProcessorSettings Snapshot() => new ProcessorSettings(
            Enabled, NoiseSuppression, SuppressionStrength, AutoLevel, TargetRmsDb,
            EqualizedVolumePercent, MinimumGainDb, MaximumGainDb, SpeechGateDb);
    }
}
