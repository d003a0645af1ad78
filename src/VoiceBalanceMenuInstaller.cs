/*
 * Harmony postfixes on AudioLevels add one extra voice-balance row to the player volume menu.
 * OnEnable builds the row or shows it again, and InitNavigation wires controller navigation around
 * it. The row is a clone of the first non-null player slider; the clone's AudioLevelSlider and
 * KickButton scripts are turned off, and their visuals are reused as a 0–1 slider and an ON/OFF
 * button. A VoiceBalanceMenuHost on the AudioLevels object keeps the row so later enables reuse
 * it, and destroys the row along with the menu. The row reads and writes Plugin's processing flag
 * and equalized volume, and redraws whenever Plugin.UiSettingsChanged fires.
 */
using HarmonyLib;
using Peak.UI;
using System;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeakTwitchIntegration;

/// <summary>
/// Adds a voice-balance row to the player volume menu.
/// </summary>
[HarmonyPatch(typeof(AudioLevels), "OnEnable")]
internal static class AudioLevelsOnEnablePatch
{
    private static void Postfix(AudioLevels __instance)
    {
        // Catches and logs any exception so it does not escape into the patched OnEnable.
        try
        {
            VoiceBalanceMenuInstaller.EnsureRow(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogError($"Could not create the voice-balance menu row: {exception}");
        }
    }
}

[HarmonyPatch(typeof(AudioLevels), "InitNavigation")]
internal static class AudioLevelsInitNavigationPatch
{
    /// <summary>
    /// Runs after the game's own navigation setup, so the links written here replace the ones it
    /// set on the lowest player row and the resume button; a failure only logs a warning.
    /// </summary>
    private static void Postfix(AudioLevels __instance)
    {
        try
        {
            VoiceBalanceMenuInstaller.ConfigureNavigation(__instance);
        }
        catch (Exception exception)
        {
            Plugin.Log.LogWarning("Could not add voice-balance controller navigation: " +
                                  exception.Message);
        }
    }
}

internal static class VoiceBalanceMenuInstaller
{
    private const string RowName = "VoiceBalance_GlobalControl";

    /// <summary>
    /// Safe to call on every enable: the first call clones a row, and later calls only reactivate
    /// and refresh the stored one. It returns without a row when the menu has no non-null slider to
    /// copy.
    /// </summary>
    internal static void EnsureRow(AudioLevels audioLevels)
    {
        VoiceBalanceMenuHost host = audioLevels.GetComponent<VoiceBalanceMenuHost>();

        if (host == null)
        {
            host = audioLevels.gameObject.AddComponent<VoiceBalanceMenuHost>();
        }

        if (host.Row != null)
        {
            host.Row.gameObject.SetActive(true);
            host.Row.RefreshVisuals();
            return;
        }

        AudioLevelSlider template = audioLevels.sliders.FirstOrDefault(slider => slider != null);

        if (template == null)
        {
            Plugin.Log.LogWarning("The player volume menu had no slider row to clone.");
            return;
        }

        // Cloning under the template's parent keeps the row in the same layout, and
        // SetAsLastSibling places it below every player row.
        GameObject rowObject = UnityEngine.Object.Instantiate(template.gameObject,
                                                              template.transform.parent,
                                                              false);
        rowObject.name = RowName;
        rowObject.transform.SetAsLastSibling();

        AudioLevelSlider copiedSlider = rowObject.GetComponent<AudioLevelSlider>();
        // The copied AudioLevelSlider is turned off so its per-player logic does not run on a row
        // that has no player; its child objects are still used as visuals.
        copiedSlider.enabled = false;

        // Searches inactive children too; the kick button, if present, becomes the ON/OFF toggle
        // with its KickButton script disabled.
        KickButton kickButton = rowObject.GetComponentInChildren<KickButton>(true);

        if (kickButton != null)
        {
            kickButton.enabled = false;
        }

        VoiceBalanceMenuRow row = rowObject.AddComponent<VoiceBalanceMenuRow>();
        row.Initialize(audioLevels, copiedSlider, kickButton);
        host.Row = row;
        rowObject.SetActive(true);
        Plugin.Log.LogInfo("Added voice-balance toggle and shared volume slider to the player audio menu.");
    }

    /// <summary>
    /// Places the row between the lowest active non-local player row and the resume button using
    /// explicit navigation. It does nothing until EnsureRow has made an active row, or when the
    /// private mainPage field cannot be read.
    /// </summary>
    internal static void ConfigureNavigation(AudioLevels audioLevels)
    {
        VoiceBalanceMenuRow row = audioLevels.GetComponent<VoiceBalanceMenuHost>()?.Row;

        if (row == null || !row.gameObject.activeInHierarchy)
        {
            return;
        }

        PauseMenuMainPage mainPage = AccessTools
            .Field(typeof(AudioLevels), "mainPage")
            ?.GetValue(audioLevels) as PauseMenuMainPage;

        if (mainPage == null)
        {
            return;
        }

        // LastOrDefault picks the last qualifying row in slider order; when none qualifies,
        // lowestPlayerRow is null and every up link below points nowhere.
        Selectable lowestPlayerRow = audioLevels.sliders
            .Where(slider => slider != null && slider.isActiveAndEnabled && !slider.isLocal)
            .Select(slider => slider.ParentContainer?.MySelectable)
            .Where(selectable => selectable != null)
            .LastOrDefault();
        Selectable rowSelectable = row.Container.MySelectable;
        Button resumeButton = mainPage.resumeButton;

        if (lowestPlayerRow != null)
        {
            // Navigation is a struct, so each block copies it, edits the copy and assigns it back;
            // editing the copy alone would change nothing.
            Navigation lowestPlayerRowNavigation = lowestPlayerRow.navigation;
            lowestPlayerRowNavigation.selectOnDown = rowSelectable;
            lowestPlayerRow.navigation = lowestPlayerRowNavigation;
        }

        // Left from the container goes to the resume button and right goes to the toggle, so the
        // toggle is reached sideways from the row.
        Navigation rowNavigation = rowSelectable.navigation;
        rowNavigation.mode = Navigation.Mode.Explicit;
        rowNavigation.selectOnUp = lowestPlayerRow;
        rowNavigation.selectOnDown = resumeButton;
        rowNavigation.selectOnLeft = resumeButton;
        rowNavigation.selectOnRight = row.ToggleButton;
        rowSelectable.navigation = rowNavigation;

        Navigation sliderNavigation = row.LevelSlider.navigation;
        sliderNavigation.mode = Navigation.Mode.Explicit;
        sliderNavigation.selectOnUp = lowestPlayerRow;
        sliderNavigation.selectOnDown = resumeButton;
        sliderNavigation.selectOnRight = row.ToggleButton;
        row.LevelSlider.navigation = sliderNavigation;

        Navigation toggleNavigation = row.ToggleButton.navigation;
        toggleNavigation.mode = Navigation.Mode.Explicit;
        toggleNavigation.selectOnUp = lowestPlayerRow;
        toggleNavigation.selectOnDown = resumeButton;
        toggleNavigation.selectOnLeft = row.LevelSlider;
        row.ToggleButton.navigation = toggleNavigation;

        // Up and right from the resume button now return to the new row, replacing the links it
        // had before.
        Navigation resumeNavigation = resumeButton.navigation;
        resumeNavigation.mode = Navigation.Mode.Explicit;
        resumeNavigation.selectOnUp = rowSelectable;
        resumeNavigation.selectOnRight = rowSelectable;
        resumeButton.navigation = resumeNavigation;
    }
}

/// <summary>
/// Remembers the row built for its AudioLevels object; the row is parented under the template's
/// parent, so OnDestroy destroys it explicitly together with the host.
/// </summary>
internal sealed class VoiceBalanceMenuHost : MonoBehaviour
{
    internal VoiceBalanceMenuRow Row { get; set; }

    private void OnDestroy()
    {
        if (Row != null)
        {
            UnityEngine.Object.Destroy(Row.gameObject);
            Row = null;
        }
    }
}

/// <summary>
/// Adapts the cloned row: the slider maps 0–1 to an equalized volume of 0–200 percent, and the
/// button turns processing on and off.
/// </summary>
internal sealed class VoiceBalanceMenuRow : MonoBehaviour
{
    private AudioLevelSlider _row;
    private TextMeshProUGUI _toggleLabel;
    private bool _initialized;
    /// <summary>
    /// True while RefreshVisuals runs; OnLevelChanged ignores slider events raised in that window
    /// so a redraw cannot write the setting back.
    /// </summary>
    private bool _refreshing;

    internal SelectableSlider Container { get; private set; }
    internal Slider LevelSlider { get; private set; }
    internal Button ToggleButton { get; private set; }

    /// <summary>
    /// Must be called once before the row is used; until _initialized is set, RefreshVisuals and
    /// OnDestroy do nothing. Clearing listeners first drops the handlers copied from the cloned
    /// slider before OnLevelChanged is added.
    /// </summary>
    internal void Initialize(AudioLevels audioLevels,
                             AudioLevelSlider row,
                             KickButton kickButton)
    {
        _row = row;
        _row.player = null;
        _row.playerName.text = "VOICE BALANCE";
        _row.crown.SetActive(false);
        _row.isLocalObject.SetActive(false);
        _row.isNotLocalObject.SetActive(true);

        LevelSlider = _row.slider;
        LevelSlider.onValueChanged.RemoveAllListeners();
        LevelSlider.minValue = 0f;
        LevelSlider.maxValue = 1f;
        LevelSlider.wholeNumbers = false;

        Container = GetComponent<SelectableSlider>();
        // Points the container's private slider field at the cloned slider and sets _init; if
        // either field does not exist, the null-conditional skips it without error.
        AccessTools.Field(typeof(SelectableSlider), "_childSlider")
                   ?.SetValue(Container, LevelSlider);
        AccessTools.Field(typeof(SelectableSlider), "_init")?.SetValue(Container, true);

        ToggleButton = CreateToggleButton(kickButton);

        LevelSlider.onValueChanged.AddListener(OnLevelChanged);
        ToggleButton.onClick.AddListener(OnToggleClicked);
        // This subscribes to a static event, so OnDestroy must unsubscribe, or Plugin would keep
        // calling into a destroyed row.
        Plugin.UiSettingsChanged += RefreshVisuals;
        _initialized = true;
        RefreshVisuals();
    }

    internal void RefreshVisuals()
    {
        if (!_initialized)
        {
            return;
        }

        _refreshing = true;
        // Maps the percent onto the 0–1 slider: 100 gives 0.5, and any value above 200 clamps to
        // 1.
        float normalized = Mathf.Clamp01(Plugin.EqualizedVolumePercent / 200f);

        // SetValueWithoutNotify updates the slider without raising onValueChanged.
        LevelSlider.SetValueWithoutNotify(normalized);
        _row.percent.text = $"{Mathf.RoundToInt(Plugin.EqualizedVolumePercent)}%";
        _row.bar.color = _row.barGradient.Evaluate(normalized);

        bool enabled = Plugin.ProcessingEnabled;
        _toggleLabel.text = enabled ? "ON" : "OFF";

        if (!enabled)
        {
            _row.icon.sprite = _row.mutedAudioSprite;
        }
        else if (_row.audioSprites != null && _row.audioSprites.Length > 0)
        {
            // Picks an icon by level: with 4 sprites and a normalized value of 0.5, floor(2.0)
            // gives index 2; at 1.0 the index 4 is clamped to 3.
            int spriteIndex = Mathf.Clamp(Mathf.FloorToInt(normalized * _row.audioSprites.Length),
                                          0,
                                          _row.audioSprites.Length - 1);
            _row.icon.sprite = _row.audioSprites[spriteIndex];
        }

        _refreshing = false;
    }

    /// <summary>
    /// Prefers the kick button's Button; without one, the icon becomes the button, with a Button
    /// component added if it has none. Old listeners are cleared. An existing text child is reused
    /// as the label; otherwise a new label is stretched over the button and styled like the percent
    /// text.
    /// </summary>
    private Button CreateToggleButton(KickButton kickButton)
    {
        Button button = kickButton != null ? kickButton.GetComponent<Button>() : null;

        if (button == null)
        {
            button = _row.icon.gameObject.GetComponent<Button>();

            if (button == null)
            {
                button = _row.icon.gameObject.AddComponent<Button>();
            }

            button.targetGraphic = _row.icon;
        }

        button.gameObject.SetActive(true);
        button.interactable = true;
        button.onClick.RemoveAllListeners();

        TextMeshProUGUI existingLabel = button.GetComponentInChildren<TextMeshProUGUI>(true);

        if (existingLabel != null)
        {
            _toggleLabel = existingLabel;
        }
        else
        {
            GameObject label = new("VoiceBalanceToggleLabel",
                                   typeof(RectTransform),
                                   typeof(CanvasRenderer),
                                   typeof(TextMeshProUGUI));
            label.transform.SetParent(button.transform, false);
            RectTransform rect = (RectTransform)label.transform;
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;

            _toggleLabel = label.GetComponent<TextMeshProUGUI>();
            _toggleLabel.font = _row.percent.font;
            // Three quarters of the percent text size, but never below 12.
            _toggleLabel.fontSize = Mathf.Max(12f, _row.percent.fontSize * 0.75f);
            _toggleLabel.color = _row.percent.color;
            _toggleLabel.alignment = TextAlignmentOptions.Center;
            // The label ignores raycasts so clicks reach the button beneath it.
            _toggleLabel.raycastTarget = false;
        }

        return button;
    }

    private void OnToggleClicked()
    {
        Plugin.SetProcessingEnabled(!Plugin.ProcessingEnabled);
    }

    private void OnLevelChanged(float value)
    {
        if (_refreshing)
        {
            return;
        }

        // Converts back from the slider range, so 0.5 becomes 100 percent.
        Plugin.SetEqualizedVolumePercent(value * 200f);
    }

    private void OnDestroy()
    {
        if (!_initialized)
        {
            return;
        }

        // Removes exactly the handlers that Initialize added.
        Plugin.UiSettingsChanged -= RefreshVisuals;
        LevelSlider.onValueChanged.RemoveListener(OnLevelChanged);
        ToggleButton.onClick.RemoveListener(OnToggleClicked);
    }
}
