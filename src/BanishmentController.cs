using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace PeakTwitchIntegration;

/// <summary>
/// The Banishment Cross: registers the item, gives it Rare odds in luggage, lets the host put one
/// on the beach, and runs the name window that binds a dead player's ghost to the held cross.
/// </summary>
internal sealed class BanishmentController : MonoBehaviour
{
    internal const ushort CrossItemId = 64871;
    private const string CrossName = "Banishment Cross";
    private const string NameControl = "BanishmentName";
    private const int WindowId = 781301;

    private static GameObject _template;
    private static BanishmentItemBehaviour _target;
    private static int _closedFrame = -1;

    private ItemDatabase _beachCheckedFor;
    private string _draft = string.Empty;
    private string _message = string.Empty;
    private GUIStyle _windowStyle;

    /// <summary>
    /// Also holds through the frame the window closed in, so the Enter or Escape that closed it
    /// reaches neither the character nor the pause menu.
    /// </summary>
    internal static bool IsInputOpen => IsSelectionWindowOpen || Time.frameCount <= _closedFrame;

    /// <summary>A destroyed cross closes the window by itself.</summary>
    internal static bool IsSelectionWindowOpen => _target != null;

    private static int CrossWeight => LootData.RarityWeights[Rarity.Rare];

    /// <summary>Gives the cross a Rare weight in every luggage pool of the game's loot tables.</summary>
    internal static void ApplyCrossLootProbability()
    {
        if (!EnsureRegistered()) return;
        foreach (KeyValuePair<SpawnPool, Dictionary<ushort, int>> pool in LootData.AllSpawnWeightData)
            if (IsLuggage(pool.Key)) pool.Value[CrossItemId] = CrossWeight;
    }

    /// <summary>After a pool was validated: puts the cross back when that pool is a luggage pool.</summary>
    internal static void ApplyCrossLootProbability(Dictionary<ushort, int> spawnPool)
    {
        if (EnsureRegistered() && LootData.AllSpawnWeightData.Any(pool => pool.Value == spawnPool && IsLuggage(pool.Key)))
            spawnPool[CrossItemId] = CrossWeight;
    }

    /// <summary>Instead of sampling: no movement or action; pause is left to ConsumePauseInput.</summary>
    internal static void SuppressCharacterInput(CharacterInput input)
    {
        input.movementInput = Vector2.zero;
        input.jumpWasPressed = input.usePrimaryWasPressed = input.interactWasPressed = false;
    }

    internal static void ConsumePauseInput(CharacterInput input)
    {
        if (IsInputOpen) input.pauseWasPressed = false;
    }

    internal static string GetBestName(Character character)
    {
        string name = character.photonView?.Owner?.NickName;
        if (string.IsNullOrWhiteSpace(name)) name = character.characterName;
        return string.IsNullOrWhiteSpace(name) ? "Unknown player" : name;
    }

    /// <summary>Called when the holder finishes the cross's primary cast.</summary>
    internal void Open(BanishmentItemBehaviour item)
    {
        _target = item;
        _draft = _message = string.Empty;
    }

    /// <summary>True while a live cross is bound to the actor and that player is dead.</summary>
    internal bool IsActorBanished(int actorNumber) =>
        PlayerHandler.TryGetCharacter(actorNumber, out Character ghost) && ghost.data.dead &&
        Resources.FindObjectsOfTypeAll<BanishmentItemBehaviour>().Any(cross => cross.isActiveAndEnabled && cross.BoundActorNumber == actorNumber);

    private static bool IsLuggage(SpawnPool pool) => pool.ToString().Contains("Luggage");

    private void Update()
    {
        if (EnsureRegistered()) SpawnBeachCross();
        if (!IsSelectionWindowOpen) return;
        if (Input.GetKeyDown(KeyCode.Escape)) Close();
        else if (Input.GetKeyDown(KeyCode.Return)) Confirm();
    }

    private void OnDestroy()
    {
        _target = null;
        _closedFrame = -1;
        if (_windowStyle != null) Destroy(_windowStyle.normal.background);
    }

    /// <summary>Adds the cross to the level's item database and Photon's prefab pool; false until a database with a stock item exists.</summary>
    private static bool EnsureRegistered()
    {
        ItemDatabase database = ItemDatabase.Instance;
        if (database == null) return false;
        if (database.itemLookup.ContainsKey(CrossItemId)) return true;
        if (_template == null)
        {
            Item stock = database.itemLookup.Values.FirstOrDefault(item => item != null);
            if (stock == null) return false;
            _template = CreateTemplate(stock);
        }
        database.itemLookup[CrossItemId] = _template.GetComponent<Item>();
        PhotonNetwork.PrefabPool.ResourceCache["0_Items/" + CrossName] = _template;
        return true;
    }

    /// <summary>A copy of a stock item kept under an inactive holder, so it never runs while its network clones do.</summary>
    private static GameObject CreateTemplate(Item stock)
    {
        var holder = new GameObject(CrossName + " prefab");
        holder.SetActive(false);
        DontDestroyOnLoad(holder);
        GameObject template = Instantiate(stock.gameObject, holder.transform, false);
        template.name = CrossName;
        Transform visual = new GameObject("Banishment Cross Visual").transform;
        visual.SetParent(template.transform, false);
        new GameObject("Ghost seal").transform.SetParent(visual, false);

        Item item = template.GetComponent<Item>();
        item.itemID = CrossItemId;
        item.UIData.itemName = CrossName;
        item.UIData.mainInteractPrompt = "BANISH GHOST";
        // The game's own tables leave it out; ApplyCrossLootProbability decides where it spawns.
        LootData loot = template.GetComponent<LootData>();
        if (loot != null)
        {
            loot.Rarity = Rarity.Rare;
            loot.spawnLocations = SpawnPool.None;
        }
        template.AddComponent<BanishmentItemBehaviour>();
        Plugin.Log.LogInfo($"Registered the Banishment Cross as item {CrossItemId}.");
        return template;
    }

    /// <summary>Once per level, when it has a beach: the host (or an offline player) spawns one cross there.</summary>
    private void SpawnBeachCross()
    {
        ItemDatabase database = ItemDatabase.Instance;
        if (_beachCheckedFor == database) return;
        GameObject beach = GameObject.Find("Beach");
        if (beach == null) return;
        _beachCheckedFor = database;
        if (PhotonNetwork.InRoom && !PhotonNetwork.IsMasterClient) return;
        PhotonNetwork.Instantiate("0_Items/" + CrossName, beach.transform.position, Quaternion.identity);
        Plugin.Log.LogInfo("A Banishment Cross lies on the beach.");
    }

    private void Confirm()
    {
        if (!TryFindDeadPlayer(_draft, out Character ghost, out _message)) return;
        _target.SetBoundActor(ghost.photonView.OwnerActorNr);
        Plugin.Log.LogInfo("The Banishment Cross binds the ghost of " + GetBestName(ghost) + ".");
        Close();
    }

    private static void Close()
    {
        _target = null;
        _closedFrame = Time.frameCount;
    }

    /// <summary>
    /// Matches as Cannon Launch does (character name or nickname, trimmed, case and leading '@'
    /// ignored, bots and zombies skipped); the one match must be dead.
    /// </summary>
    private static bool TryFindDeadPlayer(string requested, out Character ghost, out string problem)
    {
        ghost = null;
        string wanted = CannonLaunchController.NormalizeName(requested);
        if (wanted.Length == 0)
        {
            problem = "Enter the name of a dead player.";
            return false;
        }

        List<Character> found = Character.AllCharacters.Where(c => c != null && !c.isBot && !c.isZombie && !c.isScoutmaster &&
            (CannonLaunchController.NormalizeName(c.characterName) == wanted ||
             CannonLaunchController.NormalizeName(c.photonView?.Owner?.NickName) == wanted)).ToList();
        if (found.Count != 1)
        {
            problem = found.Count == 0
                ? "No player named '" + requested.Trim() + "' was found."
                : "The name '" + requested.Trim() + "' matches more than one player.";
            return false;
        }

        ghost = found[0];
        problem = ghost.data.dead ? string.Empty : GetBestName(ghost) + " is alive; only a dead player's ghost can be bound.";
        return ghost.data.dead;
    }

    private void OnGUI()
    {
        if (!IsSelectionWindowOpen) return;
        _windowStyle ??= CreateWindowStyle();
        GUI.depth = -1000;
        float width = 440f, height = 190f;
        GUI.Window(WindowId, new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height),
            DrawWindow, "BANISHMENT CROSS", _windowStyle);
    }

    /// <summary>The cursor stays locked, so the field keeps the keyboard focus and Enter/Escape act.</summary>
    private void DrawWindow(int id)
    {
        GUILayout.Label("Exact name of a dead player:");
        GUI.SetNextControlName(NameControl);
        _draft = GUILayout.TextField(_draft, 64);
        GUI.FocusControl(NameControl);
        if (_message.Length > 0) GUILayout.Label(_message);
        GUILayout.Label("Enter: bind the ghost    Esc: cancel");
    }

    /// <summary>The settings window's opaque dark green look.</summary>
    private static GUIStyle CreateWindowStyle()
    {
        Texture2D background = TwitchIntegrationMenuController.MakeSolidTexture("Banishment window", new Color32(16, 31, 27, 255));
        var style = new GUIStyle(GUI.skin.window) { fontStyle = FontStyle.Bold, padding = new RectOffset(16, 16, 30, 14) };
        style.normal.background = style.onNormal.background = background;
        style.normal.textColor = new Color(0.78f, 1f, 0.88f, 1f);
        return style;
    }
}
