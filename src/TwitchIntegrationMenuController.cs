/*
 * Draws a draggable Unity IMGUI settings window that a supplied button toggles, and writes the
 * user's choices back through Plugin setters. The window has two tabs: Twitch connection and
 * feature settings, and local developer test tools. Toggles and sliders push their value only when
 * it actually changes, while the reward cost and cooldown stay in draft fields until the apply
 * button sends them. A static open-window counter and an Escape-frame marker let other code read
 * ShouldBlockPauseMenuUpdate and hold back the pause menu while any such window is open.
 */
using UnityEngine;
using UnityEngine.UI;

namespace PeakTwitchIntegration
{
    internal sealed class TwitchIntegrationMenuController : MonoBehaviour
    {
        /// <summary>
        /// XOR with this fixed base maps distinct instance IDs to distinct IMGUI window IDs, so two
        /// controllers never share a window ID.
        /// </summary>
        private const int WindowIdBase = 781245;
        /// <summary>
        /// Shared by every instance; incremented and decremented only through SetWindowOpen, whose
        /// no-change guard keeps opens and closes paired.
        /// </summary>
        private static int _openWindowCount;
        /// <summary>
        /// Frame on which Escape closed a window; -1 means no frame is suppressed.
        /// </summary>
        private static int _suppressPauseMenuThroughFrame = -1;

        /// <summary>
        /// True while any controller window is open, for the rest of the frame in which Escape
        /// closed one (so that same key press does not also reach the pause menu), or while
        /// BanishmentController reports its input open.
        /// </summary>
        internal static bool ShouldBlockPauseMenuUpdate =>
            _openWindowCount > 0 ||
            Time.frameCount <= _suppressPauseMenuThroughFrame ||
            BanishmentController.IsInputOpen;

        private Button _openButton;
        private GameObject _openLabel;
        private bool _windowOpen;
        private bool _initialized;
        private Rect _windowRect;
        private Vector2 _scroll;
        /// <summary>
        /// Draft values are edited in the UI and sent to Plugin only on an explicit action, so
        /// typing does not change live settings.
        /// </summary>
        private string _clientIdDraft = string.Empty;
        private string _cannonCostDraft = string.Empty;
        /// <summary>
        /// Whole minutes, kept in 0..60 to match the slider range.
        /// </summary>
        private int _cannonCooldownMinutesDraft;
        private MenuTab _selectedTab;

        private Texture2D _windowBackground;
        private Texture2D _panelBackground;
        private GUIStyle _windowStyle;
        private GUIStyle _panelStyle;
        private GUIStyle _sectionHeaderStyle;

        private enum MenuTab
        {
            Integration,
            DeveloperTools
        }

        /// <summary>
        /// Must run before the button is clicked; it subscribes ToggleWindow and seeds the drafts
        /// from the stored settings.
        /// </summary>
        internal void Initialize(Button openButton, GameObject openLabel)
        {
            _openButton = openButton;
            _openLabel = openLabel;
            _openButton.onClick.AddListener(ToggleWindow);
            _clientIdDraft = Plugin.TwitchClientId;
            _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
            // Seconds become minutes with Mathf.RoundToInt, which rounds halves to even: 90 s
            // gives 1.5, rounded to 2; 150 s gives 2.5, rounded to 2.
            _cannonCooldownMinutesDraft = Mathf.Clamp(Mathf.RoundToInt(Plugin.CannonLaunchCooldownSeconds / 60f), 0, 60);
            // OnDestroy removes the listener only when this flag shows it was added.
            _initialized = true;
        }

        private void ToggleWindow()
        {
            SetWindowOpen(!_windowOpen);
        }

        /// <summary>
        /// Returns early when nothing changes, so repeated closes from Escape, the X button,
        /// OnDisable and OnDestroy never decrement the shared counter twice.
        /// </summary>
        private void SetWindowOpen(bool open)
        {
            if (_windowOpen == open)
            {
                return;
            }

            _windowOpen = open;
            // The Max guard keeps the shared counter from going negative.
            _openWindowCount = Mathf.Max(0, _openWindowCount + (open ? 1 : -1));

            if (_openButton != null)
            {
                // The open button and its label are hidden while the window is up and shown again
                // when it closes.
                _openButton.gameObject.SetActive(!open);
            }

            if (_openLabel != null)
            {
                _openLabel.SetActive(!open);
            }

            if (open)
            {
                // Recomputed on every open, so the window reappears centered even after being
                // dragged away or after a resolution change.
                CenterWindow();
            }
        }

        private void Update()
        {
            if (!_windowOpen)
            {
                return;
            }

            if (Input.GetKeyDown(KeyCode.Escape))
            {
                // Marks the frame before closing, which keeps ShouldBlockPauseMenuUpdate true for
                // this frame even after the counter drops to zero.
                _suppressPauseMenuThroughFrame = Time.frameCount;
                SetWindowOpen(false);
            }
        }

        private void OnGUI()
        {
            if (!_windowOpen)
            {
                return;
            }

            // Fallback: if the rect is still empty while the window is open, it is sized and
            // centered before drawing.
            if (_windowRect.width <= 0f || _windowRect.height <= 0f)
            {
                CenterWindow();
            }

            // Styles are built lazily here because GUI.skin is only available inside OnGUI.
            EnsureStyles();

            // A low depth draws this GUI above OnGUI scripts that use a higher depth.
            GUI.depth = -1000;
            // The global GUI colors are saved and restored around the window so other OnGUI code
            // drawing later in the frame is not tinted.
            Color oldColor = GUI.color;
            Color oldContentColor = GUI.contentColor;
            Color oldBackgroundColor = GUI.backgroundColor;

            GUI.color = Color.white;
            GUI.contentColor = new Color(0.94f, 1f, 0.97f, 1f);
            GUI.backgroundColor = new Color(0.30f, 0.72f, 0.52f, 1f);

            int id = WindowIdBase ^ GetInstanceID();
            // GUI.Window returns the rect after any drag, so it is stored back to keep the window
            // where the user moved it.
            _windowRect = GUI.Window(id, _windowRect, DrawWindow, "TELVEREN", _windowStyle);

            GUI.color = oldColor;
            GUI.contentColor = oldContentColor;
            GUI.backgroundColor = oldBackgroundColor;
        }

        private void EnsureStyles()
        {
            // All styles are assigned together, so one null check shows whether the set was built.
            if (_windowStyle != null)
            {
                return;
            }

            // These textures are owned by this component and destroyed in OnDestroy.
            _windowBackground = MakeSolidTexture("TelveRen opaque window", new Color32(16, 31, 27, 255));
            _panelBackground = MakeSolidTexture("TelveRen panel", new Color32(28, 53, 45, 255));

            _windowStyle = new GUIStyle(GUI.skin.window);
            _windowStyle.normal.background = _windowBackground;
            _windowStyle.onNormal.background = _windowBackground;
            _windowStyle.normal.textColor = new Color(0.78f, 1f, 0.88f, 1f);
            _windowStyle.fontStyle = FontStyle.Bold;
            // Zero border, so the one-pixel background is stretched without nine-slice edges.
            _windowStyle.border = new RectOffset(0, 0, 0, 0);
            // The larger top padding leaves room for the title bar that DragWindow and the close
            // button use.
            _windowStyle.padding = new RectOffset(16, 16, 30, 14);

            _panelStyle = new GUIStyle(GUI.skin.box);
            _panelStyle.normal.background = _panelBackground;
            _panelStyle.normal.textColor = Color.white;
            _panelStyle.border = new RectOffset(0, 0, 0, 0);
            _panelStyle.padding = new RectOffset(12, 12, 10, 10);
            _panelStyle.margin = new RectOffset(2, 2, 4, 4);

            _sectionHeaderStyle = new GUIStyle(GUI.skin.box);
            _sectionHeaderStyle.normal.background = _panelBackground;
            _sectionHeaderStyle.normal.textColor = new Color(0.72f, 1f, 0.84f, 1f);
            _sectionHeaderStyle.border = new RectOffset(0, 0, 0, 0);
            _sectionHeaderStyle.fontStyle = FontStyle.Bold;
            _sectionHeaderStyle.alignment = TextAnchor.MiddleCenter;
            _sectionHeaderStyle.padding = new RectOffset(8, 8, 7, 7);
        }

        /// <summary>
        /// Makes a 1x1 texture for GUIStyle backgrounds; callers own it and must destroy it, since
        /// HideAndDontSave keeps it out of scene unloading.
        /// </summary>
        internal static Texture2D MakeSolidTexture(string textureName, Color32 color)
        {
            Texture2D texture = new Texture2D(1, 1, TextureFormat.RGBA32, false)
            {
                name = textureName,
                hideFlags = HideFlags.HideAndDontSave
            };
            texture.wrapMode = TextureWrapMode.Clamp;
            // Point filtering with clamp wrap keeps the stretched single pixel a flat color with
            // no blending at the edges.
            texture.filterMode = FilterMode.Point;
            texture.SetPixel(0, 0, color);
            // Uploads the pixel and drops the CPU-side copy, so SetPixel can no longer be used on
            // the result.
            texture.Apply(updateMipmaps: false, makeNoLongerReadable: true);
            return texture;
        }

        private void CenterWindow()
        {
            // Keeps 40 px of margin per side, bounded to 480..720 wide and 520..720 tall. On
            // 1920x1080 this gives a 720x720 rect at (600, 180); on 800x600 it gives 720x520 at
            // (40, 40). Below the minimums the window extends past the screen.
            float width = Mathf.Clamp(Screen.width - 80f, 480f, 720f);
            float height = Mathf.Clamp(Screen.height - 80f, 520f, 720f);
            _windowRect = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        }

        /// <summary>
        /// Rects here are in window-local coordinates, so the close button follows the window when
        /// it is dragged.
        /// </summary>
        private void DrawWindow(int windowId)
        {
            if (GUI.Button(new Rect(_windowRect.width - 34f, 4f, 28f, 24f), "X"))
            {
                // Closing here clears _windowOpen, yet the rest of this window is still laid out
                // during the current OnGUI pass.
                SetWindowOpen(false);
            }

            GUILayout.Space(12f);
            DrawTabs();
            GUILayout.Space(8f);
            // One scroll position is shared by both tabs; SelectTab resets it to the top on a
            // switch.
            _scroll = GUILayout.BeginScrollView(_scroll);

            if (_selectedTab == MenuTab.DeveloperTools)
            {
                DrawDeveloperTools();
            }
            else
            {
                DrawTwitchConnection();
                GUILayout.Space(16f);
                DrawFeatures();
            }

            GUILayout.EndScrollView();
            // DragWindow is called last so the controls drawn earlier get mouse events first. Its
            // area is the 30 px title strip minus the rightmost 42 px, which keeps the X button
            // clickable.
            GUI.DragWindow(new Rect(0f, 0f, _windowRect.width - 42f, 30f));
        }

        private void DrawTabs()
        {
            GUILayout.BeginHorizontal();
            Color oldBackground = GUI.backgroundColor;

            // The selected tab gets a brighter tint than the other one; the caller's background
            // color is restored afterward.
            GUI.backgroundColor = _selectedTab == MenuTab.Integration
                ? new Color(0.36f, 0.82f, 0.60f, 1f)
                : new Color(0.22f, 0.42f, 0.36f, 1f);
            if (GUILayout.Button("INTEGRATION"))
            {
                SelectTab(MenuTab.Integration);
            }

            GUI.backgroundColor = _selectedTab == MenuTab.DeveloperTools
                ? new Color(0.86f, 0.62f, 0.22f, 1f)
                : new Color(0.42f, 0.34f, 0.20f, 1f);
            if (GUILayout.Button("DEVELOPER TOOLS"))
            {
                SelectTab(MenuTab.DeveloperTools);
            }

            GUI.backgroundColor = oldBackground;
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// Clicking the already active tab keeps the current scroll position.
        /// </summary>
        private void SelectTab(MenuTab tab)
        {
            if (_selectedTab == tab)
            {
                return;
            }

            _selectedTab = tab;
            _scroll = Vector2.zero;
        }

        private void DrawTwitchConnection()
        {
            // Read once per draw so every label and button enable state in this section uses the
            // same connection state.
            TwitchConnectionSnapshot snapshot = Plugin.Twitch.Snapshot;

            GUILayout.Label("TWITCH CONNECTION", _sectionHeaderStyle);
            GUILayout.Label(snapshot.Status);

            if (!string.IsNullOrEmpty(snapshot.AccountName))
            {
                GUILayout.Label("Account: " + snapshot.AccountName);
            }

            GUILayout.Space(8f);
            GUILayout.Label("Public Twitch Client ID:");
            // Input is capped at 128 characters.
            _clientIdDraft = GUILayout.TextField(_clientIdDraft ?? string.Empty, 128);

            GUILayout.BeginHorizontal();
            bool oldEnabled = GUI.enabled;

            // CONNECT is enabled only when idle and not connected. NEW AUTHORIZATION is enabled
            // whenever nothing is in progress. DISCONNECT is enabled while busy or connected.
            GUI.enabled = !snapshot.IsBusy && !snapshot.IsConnected;
            if (GUILayout.Button("CONNECT"))
            {
                // Both connect paths save the draft client ID before connecting; they differ only
                // in the flag passed to Connect.
                Plugin.SetTwitchClientId(_clientIdDraft);
                Plugin.Twitch.Connect(false);
            }

            GUI.enabled = !snapshot.IsBusy;
            if (GUILayout.Button("NEW AUTHORIZATION"))
            {
                Plugin.SetTwitchClientId(_clientIdDraft);
                Plugin.Twitch.Connect(true);
            }

            // DISCONNECT passes false, while FORGET SAVED ACCOUNT below passes true.
            GUI.enabled = snapshot.IsBusy || snapshot.IsConnected;
            if (GUILayout.Button("DISCONNECT"))
            {
                Plugin.Twitch.Disconnect(false);
            }

            GUI.enabled = oldEnabled;
            GUILayout.EndHorizontal();

            // The activation block appears only while the snapshot holds a user code.
            if (!string.IsNullOrEmpty(snapshot.UserCode))
            {
                GUILayout.Space(10f);
                GUILayout.Label("Activation code: " + snapshot.UserCode, _panelStyle);
                GUILayout.BeginHorizontal();

                if (GUILayout.Button("OPEN TWITCH ACTIVATION"))
                {
                    Application.OpenURL(snapshot.VerificationUri);
                }

                if (GUILayout.Button("COPY CODE"))
                {
                    GUIUtility.systemCopyBuffer = snapshot.UserCode;
                }

                GUILayout.EndHorizontal();
            }

            GUILayout.BeginHorizontal();
            if (GUILayout.Button("CREATE / FIND CLIENT ID"))
            {
                Application.OpenURL("https://dev.twitch.tv/console/apps");
            }

            if (GUILayout.Button("FORGET SAVED ACCOUNT"))
            {
                Plugin.Twitch.Disconnect(true);
            }

            GUILayout.EndHorizontal();
            GUILayout.Space(6f);
            GUILayout.Label("The Client ID is public. OAuth tokens are encrypted for your Windows account. The integration listens directly to Twitch EventSub while PEAK is running.");
            GUILayout.Label("Last redemption: " + snapshot.LastRedemption);
        }

        private void DrawFeatures()
        {
            GUILayout.Label("FEATURES", _sectionHeaderStyle);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("PEAK VOICE BALANCE");
            GUILayout.Label("Noise suppression, per-player automatic loudness leveling and a shared output level.");

            // Each toggle is compared with the stored value and its setter runs only on a change,
            // so setters are not called on every OnGUI pass.
            bool processingEnabled = GUILayout.Toggle(
                Plugin.ProcessingEnabled,
                Plugin.ProcessingEnabled ? "ENABLED" : "DISABLED");

            if (processingEnabled != Plugin.ProcessingEnabled)
            {
                Plugin.SetProcessingEnabled(processingEnabled);
            }

            GUILayout.Label($"Shared output: {Mathf.RoundToInt(Plugin.EqualizedVolumePercent)}%");
            float oldVolume = Plugin.EqualizedVolumePercent;
            // The slider covers 0..200 percent.
            float newVolume = GUILayout.HorizontalSlider(oldVolume, 0f, 200f);

            // Moves under half a unit are ignored, and the stored value is rounded to a whole
            // percent: from 100, dragging to 100.3 does nothing, while 100.6 stores 101.
            if (Mathf.Abs(newVolume - oldVolume) >= 0.5f)
            {
                Plugin.SetEqualizedVolumePercent(Mathf.Round(newVolume));
            }

            GUILayout.EndVertical();
            GUILayout.Space(8f);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("CANNON LAUNCH");
            GUILayout.Label("Automatically manages the '[PEAK] Cannon Launch' Channel Points reward. The viewer must enter an exact PEAK player name.");

            bool cannonEnabled = GUILayout.Toggle(
                Plugin.CannonLaunchEnabled,
                Plugin.CannonLaunchEnabled ? "ENABLED" : "DISABLED");
            if (cannonEnabled != Plugin.CannonLaunchEnabled)
            {
                Plugin.SetCannonLaunchEnabled(cannonEnabled);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label("Reward cost:", GUILayout.Width(100f));
            // The 9-character limit keeps any all-digit entry at or below 999,999,999, inside int
            // range, so TryParse cannot fail from overflow.
            _cannonCostDraft = GUILayout.TextField(_cannonCostDraft ?? string.Empty, 9, GUILayout.Width(110f));
            GUILayout.EndHorizontal();

            GUILayout.Label($"Global cooldown: {_cannonCooldownMinutesDraft} minute{(_cannonCooldownMinutesDraft == 1 ? string.Empty : "s")} (0 = off)");
            // Rounded to whole minutes on every pass.
            _cannonCooldownMinutesDraft = Mathf.RoundToInt(GUILayout.HorizontalSlider(_cannonCooldownMinutesDraft, 0f, 60f));
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("APPLY TWITCH SETTINGS", GUILayout.Width(190f)))
            {
                // The cost must be a positive integer, and the cooldown is sent in seconds
                // (minutes times 60).
                if (int.TryParse(_cannonCostDraft, out int parsedCost) && parsedCost > 0)
                {
                    Plugin.SetCannonLaunchRewardSettings(parsedCost, _cannonCooldownMinutesDraft * 60);
                    // Drafts are reloaded from Plugin after applying, so they show whatever values
                    // Plugin actually stored.
                    _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
                    _cannonCooldownMinutesDraft = Mathf.RoundToInt(Plugin.CannonLaunchCooldownSeconds / 60f);
                }
                else
                {
                    // Invalid or non-positive input is discarded, and the drafts revert to the
                    // stored settings.
                    _cannonCostDraft = Plugin.CannonLaunchCost.ToString();
                    _cannonCooldownMinutesDraft = Mathf.RoundToInt(Plugin.CannonLaunchCooldownSeconds / 60f);
                }
            }

            if (GUILayout.Button("SYNC / VERIFY", GUILayout.Width(130f)))
            {
                Plugin.Twitch.SynchronizeCannonReward();
            }
            GUILayout.EndHorizontal();

            GUILayout.Label($"Launch power: {Mathf.RoundToInt(Plugin.CannonLaunchForce)}");
            float oldForce = Plugin.CannonLaunchForce;
            // Snapped to steps of 50 between 250 and 5000. The 25 threshold keeps an untouched
            // slider from rewriting an off-step value: a stored 1234 snaps to 1250, a gap of 16,
            // so nothing is written.
            float newForce = Mathf.Round(GUILayout.HorizontalSlider(oldForce, 250f, 5000f) / 50f) * 50f;
            if (Mathf.Abs(newForce - oldForce) >= 25f)
            {
                Plugin.SetCannonLaunchForce(newForce);
            }

            GUILayout.Label(Plugin.Twitch.Snapshot.CannonRewardStatus);
            GUILayout.Label("Unknown, missing, ambiguous, dead or unavailable players are rejected and the viewer's points are refunded.");
            GUILayout.Label("The launch reaches vanilla clients. Guaranteed no-fall-damage for a remote player requires this mod on that player's client too.");
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("TEAMMATE PUSH");
            GUILayout.Label($"Look directly at a nearby teammate and press {Plugin.TeammatePushKey} to shove them backward and knock them over.");

            bool pushEnabled = GUILayout.Toggle(
                Plugin.TeammatePushEnabled,
                Plugin.TeammatePushEnabled ? "ENABLED" : "DISABLED");

            if (pushEnabled != Plugin.TeammatePushEnabled)
            {
                Plugin.SetTeammatePushEnabled(pushEnabled);
            }

            GUILayout.Label($"Shared push force: {Mathf.RoundToInt(Plugin.EffectiveTeammatePushForce)}");
            // Saving GUI.enabled and combining it with the edit permission respects any enclosing
            // disabled state; the saved value is restored below.
            bool pushFieldEnabled = GUI.enabled;
            GUI.enabled = pushFieldEnabled && Plugin.CanEditTeammatePushForce;
            float oldPushForce = Plugin.EffectiveTeammatePushForce;
            // Snapped to steps of 25 between the controller's limits; the 12.5 threshold is half a
            // step, like the launch force check above.
            float newPushForce = Mathf.Round(GUILayout.HorizontalSlider(oldPushForce, TeammatePushController.MinimumPushForce, TeammatePushController.MaximumPushForce) / 25f) * 25f;

            // The permission is checked again here, so the setter never runs without edit rights
            // even if the slider returns a different value.
            if (Plugin.CanEditTeammatePushForce && Mathf.Abs(newPushForce - oldPushForce) >= 12.5f)
            {
                Plugin.SetTeammatePushForce(newPushForce);
            }

            GUI.enabled = pushFieldEnabled;
            GUILayout.Label(Plugin.TeammatePushForceControlStatus);
            GUILayout.Label($"Key: {Plugin.TeammatePushKey}   |   Range: {Plugin.TeammatePushRange:0.##} m   |   Fall protection: {Plugin.TeammatePushFallProtectionSeconds:0.#} s");
            GUILayout.Label("Fall protection ends at the first genuine landing. The pushed player needs this mod for that protection. No Twitch chat permission is used.");
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("POLTERGEIST");
            GUILayout.Label("Every three minutes by default, ghosts get a 45-second choice: a green helpful action with N or a red harmful action with M. The question, PEAK item icon and key appear on each card.");

            bool poltergeistFieldEnabled = GUI.enabled;
            // Both the toggle and the interval slider are greyed out and left unapplied unless
            // Plugin allows editing; the effective values are displayed either way.
            GUI.enabled = poltergeistFieldEnabled && Plugin.CanEditPoltergeistSettings;
            bool poltergeistEnabled = GUILayout.Toggle(
                Plugin.EffectivePoltergeistEnabled,
                Plugin.EffectivePoltergeistEnabled ? "ENABLED" : "DISABLED");
            if (Plugin.CanEditPoltergeistSettings && poltergeistEnabled != Plugin.EffectivePoltergeistEnabled)
            {
                Plugin.SetPoltergeistEnabled(poltergeistEnabled);
            }

            GUILayout.Label($"Ghost offer interval: {Plugin.EffectivePoltergeistIntervalMinutes} minute{(Plugin.EffectivePoltergeistIntervalMinutes == 1 ? string.Empty : "s")}");
            int oldInterval = Plugin.EffectivePoltergeistIntervalMinutes;
            // The interval is a whole number of minutes from 1 to 60, written only when it
            // differs.
            int newInterval = Mathf.RoundToInt(GUILayout.HorizontalSlider(oldInterval, 1f, 60f));
            if (Plugin.CanEditPoltergeistSettings && newInterval != oldInterval)
            {
                Plugin.SetPoltergeistIntervalMinutes(newInterval);
            }

            GUI.enabled = poltergeistFieldEnabled;
            GUILayout.Label(Plugin.PoltergeistSettingsStatus);
            GUILayout.Label("Use Ctrl+N/M to keep one offered result in the ghost slot, then press 1 to use it later; saving again replaces it. Curated useful gear and mythical items are exceptionally rare. Each player needs version 0.9.3.");
            GUILayout.Label("Banishment Cross: one always appears at the beach and Rare copies can be found in luggage. Hold it and use primary action, then enter the exact name of a dead player. The bound ghost cannot use Poltergeist until revived.");
            GUILayout.EndVertical();
        }

        private void DrawDeveloperTools()
        {
            GUILayout.Label("DEVELOPER TOOLS", _sectionHeaderStyle);
            GUILayout.Label("Local test utilities for development. The push dummy is not a real Photon user and does not occupy a multiplayer slot.");
            GUILayout.Space(8f);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("PUSH TEST BOT");
            GUILayout.Label("Spawns one stationary PEAK Character/Ragdoll dummy one metre in front of you. It keeps the run active after you die so you can test Poltergeist as a ghost. A second PEAK-style bar shows its stamina, debuffs, and received damage.");

            // Every developer control below is gated on this permission combined with the caller's
            // GUI.enabled state.
            bool developerToolsAllowed = Plugin.DeveloperTools.CanUseDeveloperTools;
            bool oldEnabled = GUI.enabled;
            GUI.enabled = oldEnabled && developerToolsAllowed;
            bool developerTools = GUILayout.Toggle(
                Plugin.DeveloperToolsEnabled,
                Plugin.DeveloperToolsEnabled ? "ENABLED" : "DISABLED");

            if (developerTools != Plugin.DeveloperToolsEnabled)
            {
                Plugin.SetDeveloperToolsEnabled(developerTools);
                // Turning the tools off also removes any spawned test bots.
                if (!developerTools)
                {
                    Plugin.DeveloperTools.RemoveTestBots();
                }
            }

            GUI.enabled = oldEnabled;
            GUILayout.Label(Plugin.DeveloperTools.AccessStatus);
            GUILayout.Label($"Spawn key: {Plugin.DeveloperTestBotSpawnKey}   |   Active test bots: {Plugin.DeveloperTools.ActiveDummyCount}");

            GUILayout.BeginHorizontal();
            // Spawning also needs the tools switched on. Removing needs only the permission and at
            // least one active bot.
            GUI.enabled = oldEnabled && developerToolsAllowed && Plugin.DeveloperToolsEnabled;
            if (GUILayout.Button("SPAWN / REPLACE TEST BOT"))
            {
                Plugin.DeveloperTools.SpawnOrReplaceTestBot();
            }

            GUI.enabled = oldEnabled && developerToolsAllowed && Plugin.DeveloperTools.ActiveDummyCount > 0;
            if (GUILayout.Button("REMOVE TEST BOT"))
            {
                Plugin.DeveloperTools.RemoveTestBots();
            }

            GUI.enabled = oldEnabled;
            GUILayout.EndHorizontal();
            GUILayout.Label(Plugin.DeveloperTools.Status);
            GUILayout.Label($"To test fall damage: stand within 1.5 m, push the dummy with {Plugin.TeammatePushKey}, and watch its INJURY value. The dummy has no push fall protection.");
            GUILayout.EndVertical();
            GUILayout.Space(8f);

            GUILayout.BeginVertical(_panelStyle);
            GUILayout.Label("POLTERGEIST ZOMBIE TEST");
            GUILayout.Label("Overrides the chance that the next newly generated red Poltergeist choice is ZOMBIE AMBUSH. Existing choice cards are unchanged.");

            // Values are read once per draw. When no override is set, the current chance equals
            // the automatic one, so the slider starts there.
            bool hasZombieOverride = Plugin.Poltergeist.HasZombieChanceOverride;
            float automaticZombieChance = Plugin.Poltergeist.AutomaticZombieAmbushChancePercent;
            float currentZombieChance = Plugin.Poltergeist.EffectiveZombieAmbushChancePercent;
            GUILayout.Label(
                hasZombieOverride
                    ? $"Zombie chance override: {currentZombieChance:0.#}%"
                    : $"Zombie chance: AUTO ({automaticZombieChance:0.##}% at the current interval)");

            GUI.enabled = oldEnabled && developerToolsAllowed;
            // Snapped to half-percent steps within 0..100. The 0.24 threshold is below half a
            // step: an untouched slider on an automatic 2.47 snaps to 2.5, a gap of 0.03, so it is
            // ignored, but dragging from 2.5 to 2.8 snaps to 3.0 and sets an override.
            float desiredZombieChance = Mathf.Clamp(Mathf.Round(GUILayout.HorizontalSlider(currentZombieChance, 0f, 100f) * 2f) / 2f, 0f, 100f);
            if (Mathf.Abs(desiredZombieChance - currentZombieChance) >= 0.24f)
            {
                Plugin.SetZombieChanceOverridePercent(desiredZombieChance);
            }

            // The enabled state set for the slider also governs SET 100%.
            GUILayout.BeginHorizontal();
            if (GUILayout.Button("SET 100%"))
            {
                Plugin.SetZombieChanceOverridePercent(100f);
            }

            // RESET TO AUTO is enabled only if an override existed when this section began
            // drawing.
            GUI.enabled = oldEnabled && developerToolsAllowed && hasZombieOverride;
            if (GUILayout.Button("RESET TO AUTO"))
            {
                Plugin.ResetZombieChanceOverride();
            }

            GUI.enabled = oldEnabled;
            GUILayout.EndHorizontal();
            GUILayout.Label("AUTO preserves the shipped average of about one Zombie Ambush every two eligible ghost-hours (2.5% per red card at the 3-minute interval). At 100%, every new red card is Zombie Ambush.");
            GUILayout.EndVertical();
        }

        private void OnDestroy()
        {
            // Closing first decrements the shared counter, so a destroyed open window cannot keep
            // the pause menu blocked.
            SetWindowOpen(false);

            if (_initialized && _openButton != null)
            {
                _openButton.onClick.RemoveListener(ToggleWindow);
            }

            // The HideAndDontSave textures from EnsureStyles are not released with the scene, so
            // they are destroyed here.
            if (_windowBackground != null)
            {
                UnityEngine.Object.Destroy(_windowBackground);
            }

            if (_panelBackground != null)
            {
                UnityEngine.Object.Destroy(_panelBackground);
            }
        }

        /// <summary>
        /// A disabled component no longer receives Update or OnGUI, so its window is closed to
        /// release its share of the counter. OnDestroy then finds it already closed and does
        /// nothing more.
        /// </summary>
        private void OnDisable()
        {
            SetWindowOpen(false);
        }
    }
}
