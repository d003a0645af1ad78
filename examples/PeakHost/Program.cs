// The start: plays the mod loader's part (a plug-in object with the Plugin component, its config in
// BepInEx/config under the working directory) and the game's part (the main-menu scene, a level
// with players, the pause and audio menus, remote voices) around the plug-in, running frames at 60
// per second of game time. Commands on standard input drive the game through the stand-ins.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using BepInEx;
using Peak.UI;
using Photon.Pun;
using Photon.Voice;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace PeakHost;

public static class Host
{
    public static GameObject PluginObject { get; private set; }

    /// <summary>The loader's part: binds the config folder and adds the plug-in.</summary>
    public static void Start(string configDirectory)
    {
        BaseUnityPlugin.ConfigDirectory = configDirectory;
        SceneManager.LoadScene("Title");
        PluginObject = new GameObject("BepInEx_Manager");
        Object.DontDestroyOnLoad(PluginObject);
        PluginObject.AddComponent<PeakTwitchIntegration.Plugin>();
    }

    /// <summary>Unloads the plug-in and the game, as when the game closes.</summary>
    public static void Stop()
    {
        Object.Destroy(PluginObject);
        EngineLoop.Reset();
        PhotonNetwork.Reset();
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        Character.RunEnded = false;
    }

    public static void MainMenu()
    {
        SceneManager.LoadScene("Title");
        new GameObject("MainMenu", typeof(MainMenu));
        EngineLoop.Frame();
    }

    /// <summary>A level: the local player, a camera behind its eyes, the HUD, the pause menu and a bot spawner.</summary>
    public static Character Level(string localName = "Scout")
    {
        SceneManager.LoadScene("Level_0");
        new GameObject("Ground", typeof(Collider)).GetComponent<Collider>().size = new Vector3(100f, 1f, 100f);
        GameObject.Find("Ground").transform.position = new Vector3(0f, -0.5f, 0f);
        Character local = AddPlayer(localName, Vector3.zero, PhotonNetwork.LocalPlayer);
        Character.localCharacter = local;
        var camera = new GameObject("MainCamera", typeof(MainCamera));
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        var gui = new GameObject("GUIManager", typeof(GUIManager)).GetComponent<GUIManager>();
        gui.hudRoot = new GameObject("HUD", typeof(RectTransform)).transform;
        gui.hudRoot.SetParent(gui.transform, false);
        new GameObject("CursorHandler", typeof(CursorHandler), typeof(UIInputHandler));
        GameObject bot = CharacterObject("Bot", true);
        bot.AddComponent<Bot>();
        bot.GetComponent<Character>().isBot = true;
        new GameObject("BotSpawner", typeof(BotSpawner)).GetComponent<BotSpawner>().botPrefab = bot;
        StockItems();
        LootData.PopulateLootData();
        EngineLoop.Frame();
        return local;
    }

    /// <summary>The game's item database: a few stock items, with their loot odds and network prefabs.</summary>
    public static ItemDatabase StockItems()
    {
        var database = new GameObject("ItemDatabase").AddComponent<ItemDatabase>();
        var stock = new (string Name, Rarity Rarity, SpawnPool Pool)[]
        {
            ("Bandages", Rarity.Common, SpawnPool.Luggage), ("Rope Spool", Rarity.Uncommon, SpawnPool.Luggage),
            ("Energy Drink", Rarity.Common, SpawnPool.Luggage), ("Flare", Rarity.Uncommon, SpawnPool.Luggage | SpawnPool.Beach),
            ("Climbing Piton", Rarity.Rare, SpawnPool.Luggage), ("Antidote", Rarity.Rare, SpawnPool.LuggageAncient),
            ("Marshmallow", Rarity.Common, SpawnPool.Beach), ("Ancient Idol", Rarity.Mythic, SpawnPool.LuggageAncient),
        };
        for (int i = 0; i < stock.Length; i++)
        {
            GameObject prefab = GameObject.CreatePrefab(stock[i].Name, typeof(PhotonView), typeof(Item), typeof(LootData), typeof(ItemCooking), typeof(Collider));
            var item = prefab.GetComponent<Item>();
            item.itemID = (ushort)(i + 1);
            item.UIData.itemName = stock[i].Name;
            item.UIData.icon = new Texture2D(64, 64) { name = stock[i].Name + " icon" };
            prefab.GetComponent<LootData>().Rarity = stock[i].Rarity;
            prefab.GetComponent<LootData>().spawnLocations = stock[i].Pool;
            database.itemLookup[item.itemID] = item;
            PhotonNetwork.PrefabPool.ResourceCache["0_Items/" + stock[i].Name] = prefab;
        }
        return database;
    }

    /// <summary>A player standing at position; a remote one when owner is another client's player.</summary>
    public static Character AddPlayer(string nickName, Vector3 position, Photon.Realtime.Player owner)
    {
        GameObject go = CharacterObject(nickName, false);
        go.transform.position = position;
        go.GetComponent<PhotonView>().Owner = owner;
        go.GetComponent<PhotonView>().ViewID = owner.ActorNumber * 1000 + 1;
        owner.NickName = nickName;
        var character = go.GetComponent<Character>();
        character.characterName = nickName;
        return character;
    }

    private static GameObject CharacterObject(string name, bool prefab)
    {
        Type[] parts = { typeof(PhotonView), typeof(CharacterAfflictions), typeof(CharacterMovement), typeof(CharacterInput),
            typeof(Collider), typeof(Character), typeof(CharacterAnimations), typeof(AudioSource), typeof(Recorder), typeof(CharacterVoiceHandler) };
        GameObject go = prefab ? GameObject.CreatePrefab(name, parts) : new GameObject(name, parts);
        var collider = go.GetComponent<Collider>();
        collider.center = Vector3.up;
        collider.size = new Vector3(0.6f, 1.8f, 0.6f);
        return go;
    }

    /// <summary>The pause menu: Resume above Settings, explicitly linked, with the audio levels menu below.</summary>
    public static PauseMenuMainPage PauseMenu(params Photon.Realtime.Player[] remotePlayers)
    {
        var page = new GameObject("PauseMenu", typeof(PauseMenuHandler)).AddComponent<PauseMenuMainPage>();
        var buttons = new GameObject("Buttons", typeof(RectTransform));
        buttons.transform.SetParent(page.transform, false);
        Button resume = MenuButton("Resume", buttons.transform), settings = MenuButton("Settings", buttons.transform);
        resume.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = settings };
        settings.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = resume };
        page.resumeButton = resume;
        typeof(PauseMenuMainPage).GetField("m_settingsButton", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, settings);

        var audio = new GameObject("AudioLevels");
        audio.SetActive(false);
        audio.transform.SetParent(page.transform, false);
        var levels = audio.AddComponent<AudioLevels>();
        typeof(AudioLevels).GetField("mainPage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(levels, page);
        var rows = new GameObject("Rows", typeof(RectTransform));
        rows.transform.SetParent(audio.transform, false);
        foreach (Photon.Realtime.Player player in new[] { PhotonNetwork.LocalPlayer }.Concat(remotePlayers))
            levels.sliders.Add(PlayerRow(player, rows.transform));
        EngineLoop.Frame();
        return page;
    }

    private static Button MenuButton(string text, Transform parent)
    {
        var go = new GameObject(text, typeof(RectTransform), typeof(Image), typeof(Button));
        go.transform.SetParent(parent, false);
        var label = new GameObject("Text", typeof(RectTransform), typeof(TextMeshProUGUI), typeof(LocalizedText));
        label.transform.SetParent(go.transform, false);
        label.GetComponent<TextMeshProUGUI>().text = text.ToUpperInvariant();
        var button = go.GetComponent<Button>();
        button.onClick.AddListener(() => Console.WriteLine("The game's " + text + " button was clicked."));
        return button;
    }

    private static AudioLevelSlider PlayerRow(Photon.Realtime.Player player, Transform parent)
    {
        var go = new GameObject("Row " + player.NickName, typeof(RectTransform), typeof(Selectable), typeof(SelectableSlider), typeof(AudioLevelSlider));
        go.transform.SetParent(parent, false);
        var row = go.GetComponent<AudioLevelSlider>();
        go.GetComponent<SelectableSlider>().MySelectable = go.GetComponent<Selectable>();
        GameObject Child(string name, params Type[] types)
        {
            var child = new GameObject(name, types.Prepend(typeof(RectTransform)).ToArray());
            child.transform.SetParent(go.transform, false);
            return child;
        }
        row.player = player;
        row.isLocal = player.IsLocal;
        row.playerName = Child("Name", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        row.playerName.text = player.NickName;
        row.percent = Child("Percent", typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
        row.crown = Child("Crown");
        row.isLocalObject = Child("IsLocal");
        row.isNotLocalObject = Child("IsNotLocal");
        row.slider = Child("Slider", typeof(Slider)).GetComponent<Slider>();
        row.slider.onValueChanged.AddListener(value => AudioLevels.SetPlayerLevel(player.UserId, value));
        row.bar = Child("Bar", typeof(Image)).GetComponent<Image>();
        row.icon = Child("Icon", typeof(Image)).GetComponent<Image>();
        row.mutedAudioSprite = new Sprite { name = "muted" };
        row.audioSprites = Enumerable.Range(0, 4).Select(i => new Sprite { name = "audio" + i }).ToArray();
        GameObject kick = Child("Kick", typeof(Image), typeof(Button), typeof(KickButton));
        kick.GetComponent<Button>().onClick.AddListener(() => Console.WriteLine("The game kicked " + player.NickName + "."));
        return row;
    }

    /// <summary>A remote player's voice arriving in this client.</summary>
    public static Speaker Voice(int actorNumber, int samplingRate, int channels)
    {
        var speaker = new GameObject("Speaker " + actorNumber).AddComponent<Speaker>();
        speaker.Link(new RemoteVoiceLink(new VoiceInfo { SamplingRate = samplingRate, Channels = channels }, actorNumber));
        return speaker;
    }

    /// <summary>Clicks the shown uGUI button with that object name or label.</summary>
    public static void Click(string nameOrLabel) =>
        Resources.FindObjectsOfTypeAll<Button>().First(b => b.isActiveAndEnabled && b.interactable &&
            (b.name == nameOrLabel || b.GetComponentInChildren<TMP_Text>()?.text == nameOrLabel)).onClick.Invoke();

    /// <summary>One command of the start's script; false when it is not one.</summary>
    public static bool Command(string line)
    {
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : string.Empty;
        string[] pair = rest.Split('=', 2);
        switch (words[0])
        {
            case "click": GUI.Click(rest); break;
            case "button": Click(rest); break;
            case "type": GUI.Type(pair[0], pair[1]); break;
            case "toggle": GUI.SetToggle(pair[0], bool.Parse(pair[1])); break;
            case "slide": GUI.Slide(pair[0], float.Parse(pair[1])); break;
            case "press": Keyboard.Press(Enum.Parse<Key>(rest)); break;
            case "hold": Keyboard.Press(Enum.Parse<Key>(rest), true); break;
            case "release": Keyboard.Release(Enum.Parse<Key>(rest)); break;
            case "show": Console.WriteLine(string.Join(Environment.NewLine, GUI.Drawn)); break;
            case "menu": MainMenu(); break;
            case "level": Level(); break;
            case "pause": PauseMenu(PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Players.Values.Where(p => !p.IsLocal).ToArray() : Array.Empty<Photon.Realtime.Player>()); break;
            case "host": PhotonNetwork.CreateRoom(rest); break;
            case "join": PhotonNetwork.JoinRoom(rest); break;
            case "player":
                var owner = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.AddRemotePlayer(rest) : new Photon.Realtime.Player(Character.AllCharacters.Count + 1, rest, false);
                AddPlayer(rest, new Vector3(0f, 0f, 1f + 0.2f * Character.AllCharacters.Count), owner);
                break;
            case "die": Character.AllCharacters.First(c => c.characterName == rest).Die(); break;
            case "revive": Character.AllCharacters.First(c => c.characterName == rest).Revive(); break;
            case "land": Character.AllCharacters.First(c => c.characterName == pair[0]).refs.movement.Land(float.Parse(pair[1])); break;
            default: return false;
        }
        return true;
    }

    public static int Main(string[] args)
    {
        int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
        Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        MainMenu();
        var commands = new System.Collections.Concurrent.ConcurrentQueue<string>();
        new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();
        for (int frame = 1; frame < frames; frame++)
        {
            while (commands.TryDequeue(out string line))
                if (line.Trim().Length > 0 && !Command(line)) Console.WriteLine("Unknown command: " + line);
            EngineLoop.Frame();
            Thread.Sleep(16);
        }
        Stop();
        return 0;
    }
}
