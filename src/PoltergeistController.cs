/*
 * Runs a timed choice loop for the local player while they are a dead ghost: Update adds up ghost
 * time, opens an offer on the spectated living player once the shared interval has passed, and
 * reads N/M, Ctrl and 1 to apply a card or keep it. Offer rolls both cards up front. Apply turns a
 * card into an item or zombie spawn, or into a fall with optional force through Strike. OnGUI
 * draws the open offer and the kept slot from the same fields Update writes. The host publishes
 * the enabled and interval settings as room properties, and every client reads them back through
 * the Effective properties.
 */
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PeakTwitchIntegration;

/// <summary>
/// Gives a dead, unbound ghost a timed choice for the player it spectates: a green helpful card (N)
/// or a red harmful one (M); Ctrl+N/M keeps that result in the ghost slot, used later with 1.
/// Enabled and interval are a shared room setting controlled by the host.
/// </summary>
internal sealed class PoltergeistController : MonoBehaviour
{
    /// <summary>
    /// An offer stays open for 45 seconds after Offer runs; Update closes it once Time.time reaches
    /// _offerEndsAt.
    /// </summary>
    private const float OfferSeconds = 45f;
    /// <summary>Automatic Zombie Ambush chance: about one ambush every two eligible ghost-hours.</summary>
    private const float MinutesPerZombieAmbush = 120f;
    /// <summary>
    /// The helpful item is the mythic one on a 1% roll; otherwise it is drawn evenly from
    /// UsefulGear.
    /// </summary>
    private const double MythicChance = 0.01;
    private const float KnockDownSeconds = 3f;
    private const float ShoveForce = 600f;
    /// <summary>
    /// Publish and read use the same keys, so renaming one splits hosts and clients onto different
    /// settings.
    /// </summary>
    private const string RoomEnabledKey = "PTI_POLTERGEIST_ENABLED";
    private const string RoomIntervalKey = "PTI_POLTERGEIST_INTERVAL";
    private const string ZombiePrefabName = "Zombie";
    private const string MythicItem = "Ancient Idol";
    /// <summary>
    /// Each name is used twice: as the prefab path under "0_Items/" in Apply, and as the UI item
    /// name that ItemIcon looks up.
    /// </summary>
    private static readonly string[] UsefulGear = { "Bandages", "Rope Spool", "Energy Drink", "Flare", "Climbing Piton", "Antidote" };

    private enum Effect { Item, ZombieAmbush, KnockDown, Shove }

    /// <summary>
    /// One card's content; for Effect.Item, Title is also the item name that gets spawned.
    /// </summary>
    private sealed class Result
    {
        internal Effect Effect;
        internal string Title;
        internal Texture Icon;
    }

    private readonly System.Random _random = new();
    /// <summary>
    /// Recomputed on every Update and read by OnGUI, so the cards disappear in the same frame the
    /// ghost stops being eligible.
    /// </summary>
    private bool _eligible;
    private float _ghostSeconds;
    /// <summary>
    /// Non-null exactly while an offer is open; _help and _harm belong to it. _kept is separate and
    /// stays across offers.
    /// </summary>
    private Character _offerTarget;
    private float _offerEndsAt;
    private Result _help, _harm, _kept;
    private Texture2D _greenBackground, _redBackground, _zombieIcon;
    private GUIStyle _greenStyle, _redStyle, _textStyle;

    /// <summary>
    /// A bool in the room properties wins; outside a room, or before the host publishes, the local
    /// config value is used.
    /// </summary>
    internal bool EffectiveEnabled =>
        PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties[RoomEnabledKey] is bool value ? value : Plugin.PoltergeistEnabled;

    /// <summary>
    /// Only the room value is clamped, e.g. a published 90 becomes 60 and 0 becomes 1; the local
    /// fallback is returned unchanged.
    /// </summary>
    internal int EffectiveIntervalMinutes =>
        PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom.CustomProperties[RoomIntervalKey] is int value
            ? Mathf.Clamp(value, 1, 60)
            : Plugin.PoltergeistIntervalMinutes;

    internal bool CanEditSettings => !PhotonNetwork.InRoom || PhotonNetwork.IsMasterClient;

    internal string SettingsStatus
    {
        get
        {
            if (!PhotonNetwork.InRoom) return "Saved host default; it will be shared when you host a lobby";
            return PhotonNetwork.IsMasterClient
                ? "Shared room setting (you are the host)"
                : "Shared room setting controlled by the host";
        }
    }

    /// <summary>
    /// A negative override percent means the chance is derived from the interval instead.
    /// </summary>
    internal bool HasZombieChanceOverride => Plugin.ZombieChanceOverridePercent >= 0f;

    /// <summary>
    /// Interval minutes over 120, as a percent: a 30-minute interval gives 30 / 120 * 100 = 25%,
    /// and 60 minutes gives 50%.
    /// </summary>
    internal float AutomaticZombieAmbushChancePercent =>
        Mathf.Min(100f, EffectiveIntervalMinutes / MinutesPerZombieAmbush * 100f);

    internal float EffectiveZombieAmbushChancePercent =>
        HasZombieChanceOverride ? Plugin.ZombieChanceOverridePercent : AutomaticZombieAmbushChancePercent;

    /// <summary>Only the host may change the shared settings while in a room; clients' calls are ignored.</summary>
    internal void SetSharedEnabled(bool value)
    {
        if (!CanEditSettings) return;
        Plugin.SetLocalPoltergeistEnabled(value);
        // Outside a room only the local value is saved; PublishRoomSettings returns early.
        PublishRoomSettings();
    }

    internal void SetSharedIntervalMinutes(int value)
    {
        if (!CanEditSettings) return;
        Plugin.SetLocalPoltergeistIntervalMinutes(value);
        PublishRoomSettings();
    }

    private static void PublishRoomSettings()
    {
        if (!PhotonNetwork.InRoom) return;
        // Both keys are always written together from the saved local values, so a client never
        // sees one updated without the other.
        PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
        {
            [RoomEnabledKey] = Plugin.PoltergeistEnabled,
            [RoomIntervalKey] = Plugin.PoltergeistIntervalMinutes
        });
    }

    private void Update()
    {
        // A room without the settings gets the host's saved values; clients use theirs until they appear.
        if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient && !PhotonNetwork.CurrentRoom.CustomProperties.ContainsKey(RoomIntervalKey))
            PublishRoomSettings();

        Character local = Character.localCharacter;
        _eligible = EffectiveEnabled && local != null && local.data.dead
            && !Plugin.Banishment.IsActorBanished(local.photonView.OwnerActorNr);
        // Revived, banished or disabled ghosts lose the open offer, and their ghost time stops.
        if (!_eligible || _offerTarget == null || _offerTarget.data.dead || Time.time >= _offerEndsAt)
            _offerTarget = null;
        if (!_eligible) return;

        // Ghost time keeps counting while an offer is open, so the next interval starts from the
        // moment Offer reset it.
        _ghostSeconds += Time.deltaTime;
        Character spectated = MainCameraMovement.specCharacter;
        // Only a living player other than yourself can be a target; spectating yourself or a dead
        // body counts as no target.
        if (spectated == null || spectated == local || spectated.data.dead) spectated = null;
        // With a 10-minute interval an offer opens after 600 accumulated ghost seconds, and only
        // if no offer is already open.
        if (_offerTarget == null && spectated != null && _ghostSeconds >= EffectiveIntervalMinutes * 60f)
        {
            _ghostSeconds = 0f;
            Offer(spectated);
        }

        // Key presses are ignored while the banishment input is open or when no keyboard is
        // present.
        if (BanishmentController.IsInputOpen || Keyboard.current is not { } keyboard) return;
        // N means the helpful card; otherwise the branch below is reached only through M, which
        // means the harmful one.
        bool help = keyboard[Key.N].wasPressedThisFrame;
        if (_offerTarget != null && (help || keyboard[Key.M].wasPressedThisFrame))
        {
            Result chosen = help ? _help : _harm;
            if (keyboard.ctrlKey.isPressed)
            {
                // Keeping overwrites anything already in the slot.
                _kept = chosen;
                Plugin.Log.LogInfo($"Poltergeist kept {chosen.Title} in the ghost slot.");
            }
            else Apply(chosen, _offerTarget);
            // The offer closes whether the card was applied or kept.
            _offerTarget = null;
        }
        else if (_kept != null && spectated != null && keyboard[Key.Digit1].wasPressedThisFrame)
        {
            // The kept card goes to whoever is spectated at the moment 1 is pressed, not to the
            // player it was offered for.
            Apply(_kept, spectated);
            _kept = null;
        }
    }

    /// <summary>Both cards are fixed here, so a changed Zombie Ambush chance only affects new offers.</summary>
    private void Offer(Character target)
    {
        _offerTarget = target;
        _offerEndsAt = Time.time + OfferSeconds;
        // Both rolls happen here: under 0.01 on NextDouble gives the mythic item, otherwise a
        // uniform index into UsefulGear.
        string item = _random.NextDouble() < MythicChance ? MythicItem : UsefulGear[_random.Next(UsefulGear.Length)];
        _help = new Result { Effect = Effect.Item, Title = item, Icon = ItemIcon(item) };
        // With a 25% chance, a roll of 0.2 gives 20 < 25 and a Zombie Ambush; otherwise Knock-down
        // and Shove each get half of the remaining rolls. The zombie icon is made once and reused.
        if (_random.NextDouble() * 100.0 < EffectiveZombieAmbushChancePercent)
            _harm = new Result { Effect = Effect.ZombieAmbush, Title = "Zombie Ambush", Icon = _zombieIcon ??= TwitchIntegrationMenuController.MakeSolidTexture("Zombie Ambush icon", new Color32(74, 110, 40, 255)) };
        else if (_random.Next(2) == 0)
            _harm = new Result { Effect = Effect.KnockDown, Title = "Knock-down", Icon = ItemIcon("Rope Spool") };
        else
            _harm = new Result { Effect = Effect.Shove, Title = "Shove", Icon = ItemIcon("Climbing Piton") };
        Plugin.Log.LogInfo($"Poltergeist offer for {BanishmentController.GetBestName(target)}: {_help.Title} (N) or {_harm.Title} (M).");
    }

    /// <summary>
    /// Returns null when the database is missing or no item has that UI name; DrawCard then skips
    /// the icon.
    /// </summary>
    private static Texture ItemIcon(string itemName) =>
        ItemDatabase.Instance == null ? null : ItemDatabase.Instance.itemLookup.Values
            .FirstOrDefault(item => item != null && item.UIData.itemName == itemName)?.UIData.icon;

    private void Apply(Result result, Character target)
    {
        string name = BanishmentController.GetBestName(target);
        // Spawns land one unit in front of where the target faces and half a unit up.
        Vector3 beside = target.transform.position + target.transform.forward + Vector3.up * 0.5f;
        switch (result.Effect)
        {
            case Effect.Item:
                PhotonNetwork.Instantiate("0_Items/" + result.Title, beside, Quaternion.identity);
                Plugin.Log.LogInfo($"Poltergeist gave {name} {result.Title}.");
                break;
            case Effect.ZombieAmbush:
                PhotonNetwork.Instantiate(ZombiePrefabName, beside, Quaternion.identity);
                Plugin.Log.LogInfo($"Poltergeist sent a Zombie Ambush at {name}.");
                break;
            case Effect.KnockDown:
                Strike(target, KnockDownSeconds, Vector3.zero);
                Plugin.Log.LogInfo($"Poltergeist knocked {name} down.");
                break;
            default:
                // Random yaw from 0 to 359 degrees: a horizontal push of 600 in that direction
                // plus 30 upward, after a 1.1-second fall.
                Vector3 direction = Quaternion.Euler(0f, _random.Next(360), 0f) * Vector3.forward;
                Strike(target, 1.1f, direction * ShoveForce + Vector3.up * 30f);
                Plugin.Log.LogInfo($"Poltergeist shoved {name}.");
                break;
        }
    }

    /// <summary>The target falls, then takes the force: RPCs to every client in a room, direct calls otherwise.</summary>
    private static void Strike(Character target, float fallSeconds, Vector3 force)
    {
        // A zero force marks a knock-down, which only falls.
        bool push = force != Vector3.zero;
        // A ViewID of 0 counts as not networked, so the direct local calls below are used instead.
        if (PhotonNetwork.InRoom && target.refs.view != null && target.refs.view.ViewID != 0)
        {
            // RpcTarget.All includes the sender, so the local copy of the target also runs the
            // fall.
            target.refs.view.RPC(nameof(Character.RPCA_Fall), RpcTarget.All, fallSeconds, 0f);
            if (push) target.refs.view.RPC(nameof(Character.RPCA_AddForceToBodyPart), RpcTarget.All, BodypartType.Torso, Vector3.zero, force);
            return;
        }
        target.RPCA_Fall(fallSeconds, 0f);
        if (push) target.RPCA_AddForceToBodyPart(BodypartType.Torso, Vector3.zero, force);
    }

    private void OnGUI()
    {
        // Nothing is drawn for a non-eligible ghost, even when a kept card exists.
        if (!_eligible || (_offerTarget == null && _kept == null)) return;
        EnsureStyles();
        // A lower depth draws this GUI on top of GUI with higher depth values.
        GUI.depth = -900;
        // Two 320-wide cards with a 20-pixel gap span 660 pixels, so starting at half the screen
        // width minus 330 centres them; they sit 320 pixels above the bottom.
        float x = Screen.width * 0.5f - 330f, y = Screen.height - 320f;
        if (_offerTarget != null)
        {
            string name = BanishmentController.GetBestName(_offerTarget);
            // Rounds up, so 44.2 seconds left shows as 45s.
            string title = $"POLTERGEIST  {Mathf.CeilToInt(_offerEndsAt - Time.time)}s";
            DrawCard(new Rect(x, y, 320f, 230f), _greenStyle, title, _help, name, "N");
            DrawCard(new Rect(x + 340f, y, 320f, 230f), _redStyle, title, _harm, name, "M");
        }
        if (_kept != null)
            GUI.Label(new Rect(x, y + 240f, 660f, 28f), $"Ghost slot: {_kept.Title}. Press 1 to use it on the player you spectate.", _textStyle);
    }

    private void DrawCard(Rect rect, GUIStyle style, string title, Result result, string name, string key)
    {
        GUI.Box(rect, title, style);
        string question = result.Effect switch
        {
            Effect.Item => $"Give {name} {result.Title}?",
            Effect.ZombieAmbush => $"Send a ZOMBIE AMBUSH at {name}?",
            Effect.KnockDown => $"Knock {name} down?",
            _ => $"Shove {name}?"
        };
        GUI.Label(new Rect(rect.x + 12f, rect.y + 34f, rect.width - 24f, 48f), question, _textStyle);
        if (result.Icon != null) GUI.DrawTexture(new Rect(rect.x + rect.width * 0.5f - 32f, rect.y + 88f, 64f, 64f), result.Icon);
        GUI.Label(new Rect(rect.x + 12f, rect.y + 168f, rect.width - 24f, 48f), $"[{key}] {result.Title}   |   Ctrl+{key}: keep in slot", _textStyle);
    }

    private void EnsureStyles()
    {
        // _textStyle is assigned last, so a non-null value means every texture and style was
        // built. GUI.skin is only usable inside OnGUI, which is why this runs from there.
        if (_textStyle != null) return;
        _greenBackground = TwitchIntegrationMenuController.MakeSolidTexture("Poltergeist helpful card", new Color32(24, 96, 52, 235));
        _redBackground = TwitchIntegrationMenuController.MakeSolidTexture("Poltergeist harmful card", new Color32(118, 28, 28, 235));
        _greenStyle = CardStyle(_greenBackground);
        _redStyle = CardStyle(_redBackground);
        _textStyle = new GUIStyle(GUI.skin.label) { wordWrap = true, alignment = TextAnchor.UpperCenter, fontStyle = FontStyle.Bold };
        _textStyle.normal.textColor = Color.white;
    }

    private static GUIStyle CardStyle(Texture2D background)
    {
        var style = new GUIStyle(GUI.skin.box) { fontStyle = FontStyle.Bold, alignment = TextAnchor.UpperCenter, padding = new RectOffset(8, 8, 8, 8) };
        style.normal.background = background;
        style.normal.textColor = Color.white;
        return style;
    }

    private void OnDestroy()
    {
        // The card backgrounds and the zombie icon are created at runtime by this component, so
        // they are destroyed with it.
        if (_greenBackground != null) Destroy(_greenBackground);
        if (_redBackground != null) Destroy(_redBackground);
        if (_zombieIcon != null) Destroy(_zombieIcon);
    }
}
