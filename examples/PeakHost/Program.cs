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

/// <summary>
/// Every builder here works on the shared scene and on static game state, so the calls follow the
/// order Main uses: Start first, then MainMenu or Level, then PauseMenu or Voice on top of a level,
/// and Stop last.
/// </summary>
public static class Host
{
    /// <summary>
    /// Start sets it and Stop destroys it; DontDestroyOnLoad keeps it alive through the LoadScene
    /// calls of MainMenu and Level.
    /// </summary>
    public static GameObject PluginObject { get; private set; }

    /// <summary>The loader's part: binds the config folder and adds the plug-in.</summary>
    public static void Start(string configDirectory)
    {
        // Set before the plug-in component exists, so anything it reads from ConfigDirectory when
        // it is added already points at this folder.
        BaseUnityPlugin.ConfigDirectory = configDirectory;
        SceneManager.LoadScene("Title");
        PluginObject = new GameObject("BepInEx_Manager");
        // Without this the first LoadScene in MainMenu or Level would unload the plug-in along
        // with the title scene.
        Object.DontDestroyOnLoad(PluginObject);
        PluginObject.AddComponent<PeakTwitchIntegration.Plugin>();
    }

    /// <summary>Unloads the plug-in and the game, as when the game closes.</summary>
    public static void Stop()
    {
        Object.Destroy(PluginObject);
        EngineLoop.Reset();
        PhotonNetwork.Reset();
        // These statics outlive scenes, so clearing them keeps a later Start in the same process
        // from seeing the last level's players or run state.
        Character.AllCharacters.Clear();
        Character.localCharacter = null;
        Character.RunEnded = false;
    }

    public static void MainMenu()
    {
        SceneManager.LoadScene("Title");
        new GameObject("MainMenu", typeof(MainMenu));
        // One engine frame lets the plug-in's Update and OnGUI see the new menu before the next
        // command runs.
        EngineLoop.Frame();
    }

    /// <summary>A level: the local player, a camera behind its eyes, the HUD, the pause menu and a bot spawner.</summary>
    public static Character Level(string localName = "Scout")
    {
        SceneManager.LoadScene("Level_0");
        // A 100 by 1 by 100 box; moving it down by half its height puts its top face at y = 0,
        // where the players stand.
        new GameObject("Ground", typeof(Collider)).GetComponent<Collider>().size = new Vector3(100f, 1f, 100f);
        GameObject.Find("Ground").transform.position = new Vector3(0f, -0.5f, 0f);
        // BanishmentController finds this exact object name to place its cross, so a level without
        // it gets no beach cross.
        new GameObject("Beach").transform.position = new Vector3(2f, 0f, 3f);
        var looks = new GameObject("Customization").AddComponent<Customization>();
        looks.skins = new[] { new CustomizationOption { color = new Color(0.93f, 0.76f, 0.6f) } };
        looks.eyes = new[] { new CustomizationOption { texture = new Texture2D(32, 32) { name = "Eyes" } } };
        looks.mouths = new[] { new CustomizationOption { texture = new Texture2D(32, 32) { name = "Mouth" } } };
        // The local player stands at the origin with ViewID 1001 when the local actor number is 1,
        // from AddPlayer's actor * 1000 + 1.
        Character local = AddPlayer(localName, Vector3.zero, PhotonNetwork.LocalPlayer);
        Character.localCharacter = local;
        var camera = new GameObject("MainCamera", typeof(MainCamera));
        // 1.6 m up puts the camera at eye height on a 1.8 m tall character collider.
        camera.transform.position = new Vector3(0f, 1.6f, 0f);
        var gui = new GameObject("GUIManager", typeof(GUIManager)).GetComponent<GUIManager>();
        // DeveloperDummyHudFactory.TryCreate returns null until GUIManager.instance and this
        // hudRoot both exist.
        gui.hudRoot = new GameObject("HUD", typeof(RectTransform)).transform;
        gui.hudRoot.SetParent(gui.transform, false);
        new GameObject("CursorHandler", typeof(CursorHandler), typeof(UIInputHandler));
        // Built as a prefab rather than a live object, so it is only a source for BotSpawner to
        // clone.
        GameObject bot = CharacterObject("Bot", true);
        bot.AddComponent<Bot>();
        bot.GetComponent<Character>().isBot = true;
        new GameObject("BotSpawner", typeof(BotSpawner)).GetComponent<BotSpawner>().botPrefab = bot;
        // The zombie is a prefab too; the banishment name search skips characters flagged isBot or
        // isZombie, so it never matches there.
        var zombie = CharacterObject("Zombie", true).GetComponent<Character>();
        zombie.isZombie = zombie.isBot = true;
        zombie.characterName = "Zombie";
        // Registered under "Zombie" so a PhotonNetwork.Instantiate of that path finds this prefab.
        PhotonNetwork.PrefabPool.ResourceCache["Zombie"] = zombie.gameObject;
        // The items must exist before PopulateLootData builds the loot tables, and
        // BanishmentController.EnsureRegistered copies its cross from one of these stock items.
        StockItems();
        LootData.PopulateLootData();
        EngineLoop.Frame();
        return local;
    }

    /// <summary>The game's item database: a few stock items, with their loot odds and network prefabs.</summary>
    public static ItemDatabase StockItems()
    {
        var database = new GameObject("ItemDatabase").AddComponent<ItemDatabase>();
        // Item IDs follow this order, from 1 for Bandages to 8 for the Ancient Idol; Flare
        // combines two pools through the SpawnPool flags.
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
            // Counting from 1 keeps ID 0 unused; for example Marshmallow at index 6 gets ID 7,
            // well apart from the cross's 64871.
            item.itemID = (ushort)(i + 1);
            item.UIData.itemName = stock[i].Name;
            item.UIData.icon = new Texture2D(64, 64) { name = stock[i].Name + " icon" };
            prefab.GetComponent<LootData>().Rarity = stock[i].Rarity;
            prefab.GetComponent<LootData>().spawnLocations = stock[i].Pool;
            database.itemLookup[item.itemID] = item;
            // The "0_Items/" prefix is the path the remote command and the cross registration also
            // use with PhotonNetwork.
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
        // Actor 2 gets view 2001.
        go.GetComponent<PhotonView>().ViewID = owner.ActorNumber * 1000 + 1;
        // GetBestName prefers this nickname over characterName, so both are set to the same text.
        owner.NickName = nickName;
        var character = go.GetComponent<Character>();
        character.characterName = nickName;
        return character;
    }

    private static GameObject CharacterObject(string name, bool prefab)
    {
        Type[] parts = { typeof(PhotonView), typeof(CharacterAfflictions), typeof(CharacterMovement), typeof(CharacterInput),
            typeof(Collider), typeof(Character), typeof(CharacterAnimations), typeof(AudioSource), typeof(Recorder), typeof(CharacterVoiceHandler) };
        // Prefabs are kept out of the scene for later cloning; players are live objects right
        // away.
        GameObject go = prefab ? GameObject.CreatePrefab(name, parts) : new GameObject(name, parts);
        var collider = go.GetComponent<Collider>();
        collider.center = Vector3.up;
        // Centred 1 m up with a height of 1.8, the box spans y = 0.1 to 1.9 above the character's
        // position.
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
        // Explicit links make down from Resume reach Settings and up from Settings reach Resume,
        // with no automatic navigation.
        resume.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnDown = settings };
        settings.navigation = new Navigation { mode = Navigation.Mode.Explicit, selectOnUp = resume };
        page.resumeButton = resume;
        // The settings button is a private field, so reflection sets it where resumeButton can be
        // assigned directly.
        typeof(PauseMenuMainPage).GetField("m_settingsButton", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(page, settings);

        var audio = new GameObject("AudioLevels");
        // The audio menu starts hidden; the audio command toggles it.
        audio.SetActive(false);
        audio.transform.SetParent(page.transform, false);
        var levels = audio.AddComponent<AudioLevels>();
        // mainPage is private as well and is set the same way.
        typeof(AudioLevels).GetField("mainPage", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(levels, page);
        var rows = new GameObject("Rows", typeof(RectTransform));
        rows.transform.SetParent(audio.transform, false);
        // The local player's row comes first, then one row per remote player in the order given.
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
        // The listener prints a line, so a click shows on standard output.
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
            // RectTransform is added first, so every child is a UI element under the row.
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
        // Moving the slider sets the level keyed by the player's UserId, not the nickname.
        row.slider.onValueChanged.AddListener(value => AudioLevels.SetPlayerLevel(player.UserId, value));
        row.bar = Child("Bar", typeof(Image)).GetComponent<Image>();
        row.icon = Child("Icon", typeof(Image)).GetComponent<Image>();
        row.mutedAudioSprite = new Sprite { name = "muted" };
        // Four level sprites, audio0 to audio3, besides the muted one.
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

    /// <summary>A talker on that speaker for some seconds, in 20 ms frames: syllables of a 220 Hz tone at the given
    /// peak over faint noise (about -77 dBFS). Returns what was sent and what is played.</summary>
    public static (float[] Sent, float[] Played) Talk(Speaker speaker, float peak, float seconds)
    {
        VoiceInfo info = speaker.RemoteVoice.VoiceInfo;
        // Samples in one 20 ms frame across all channels: 48000 Hz stereo gives 48000 / 50 * 2 =
        // 1920; the division is integer.
        int frame = info.SamplingRate / 50 * info.Channels;
        // A fixed seed makes the noise, and so the printed levels, the same on every run.
        var random = new Random(1);
        // Whole frames only: 1.5 seconds gives 75 frames.
        var sent = new float[(int)(seconds * 50) * frame];
        var played = new float[sent.Length];
        for (int i = 0; i < sent.Length; i++)
        {
            // Integer division by the channel count gives interleaved samples of one instant the
            // same time, so the stereo channels differ only by noise.
            double t = (double)(i / info.Channels) / info.SamplingRate;
            // The 220 Hz tone is multiplied by a 3 Hz sine clipped at zero, giving three syllables
            // a second, each followed by silence of the same length; the noise stays within
            // ±0.00025.
            sent[i] = (float)(peak * Math.Sin(2 * Math.PI * 220 * t) * Math.Max(0, Math.Sin(2 * Math.PI * 3 * t)) + 0.0005 * (random.NextDouble() - 0.5));
        }
        // Each 20 ms frame passes through Receive on its own, and its output is copied to the same
        // offset in played.
        for (int i = 0; i < sent.Length; i += frame) speaker.Receive(sent[i..(i + frame)]).CopyTo(played, i);
        return (sent, played);
    }

    /// <summary>Clicks the shown uGUI button with that object name or label.</summary>
    public static void Click(string nameOrLabel) =>
        Resources.FindObjectsOfTypeAll<Button>().First(b => b.isActiveAndEnabled && b.interactable &&
            (b.name == nameOrLabel || b.GetComponentInChildren<TMP_Text>()?.text == nameOrLabel)).onClick.Invoke();

    /// <summary>
    /// LINQ First throws when no character has that exact name, so die, spectate, revive,
    /// voicestate and land all need an existing name.
    /// </summary>
    private static Character Named(string name) => Character.AllCharacters.First(c => c.characterName == name);

    /// <summary>One command of the start's script; false when it is not one.</summary>
    public static bool Command(string line)
    {
        // Splitting at the first space keeps spaces in the argument: "type Name=Ana Lee" gives
        // command type, with pair Name and "Ana Lee".
        string[] words = line.Trim().Split(' ', 2);
        string rest = words.Length > 1 ? words[1] : string.Empty;
        // Only the first '=' splits, so a value may contain '='; commands that read pair[1] need
        // one.
        string[] pair = rest.Split('=', 2);
        switch (words[0])
        {
            // click goes to GUI.Click, while button uses Click above to find a shown uGUI Button.
            case "click": GUI.Click(rest); break;
            case "button": Click(rest); break;
            case "type": GUI.Type(pair[0], pair[1]); break;
            case "toggle": GUI.SetToggle(pair[0], bool.Parse(pair[1])); break;
            case "slide": GUI.Slide(pair[0], float.Parse(pair[1])); break;
            case "press": Keyboard.Press(Enum.Parse<Key>(rest)); break;
            case "hold": Keyboard.Press(Enum.Parse<Key>(rest), true); break;
            case "release": Keyboard.Release(Enum.Parse<Key>(rest)); break;
            case "show": Console.WriteLine(string.Join(Environment.NewLine, GUI.Drawn)); break;
            case "hud": foreach (TMP_Text text in GUIManager.instance.hudRoot.GetComponentsInChildren<TMP_Text>()) Console.WriteLine(text.text); break;
            case "menu": MainMenu(); break;
            case "level": Level(); break;
            // Outside a room the pause menu gets only the local player's row.
            case "pause": PauseMenu(PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.Players.Values.Where(p => !p.IsLocal).ToArray() : Array.Empty<Photon.Realtime.Player>()); break;
            case "host": PhotonNetwork.CreateRoom(rest); break;
            case "join": PhotonNetwork.JoinRoom(rest); break;
            case "player":
                // Outside a room the new player's actor number is the character count plus one, so
                // with one character it is 2 and the view is 2001.
                var owner = PhotonNetwork.InRoom ? PhotonNetwork.CurrentRoom.AddRemotePlayer(rest) : new Photon.Realtime.Player(Character.AllCharacters.Count + 1, rest, false);
                // Each new player stands 0.2 m further along z: with one character already present
                // it goes to z = 1.2.
                AddPlayer(rest, new Vector3(0f, 0f, 1f + 0.2f * Character.AllCharacters.Count), owner);
                break;
            case "paused": Console.WriteLine("Paused: " + Object.FindAnyObjectByType<PauseMenuHandler>().isPaused); break;
            case "audio":
                // FindObjectsOfTypeAll also returns the inactive menu, which a search for active
                // objects would skip.
                GameObject menu = Resources.FindObjectsOfTypeAll<AudioLevels>().Last().gameObject;
                menu.SetActive(!menu.activeSelf);
                // Rows and voice levels are printed only when the toggle has just opened the menu.
                foreach (AudioLevelSlider row in menu.activeSelf ? menu.GetComponentsInChildren<AudioLevelSlider>() : Array.Empty<AudioLevelSlider>())
                    Console.WriteLine(string.Join(" | ", row.GetComponentsInChildren<TMP_Text>().Select(t => t.text)) + " | slider " + row.slider.value);
                foreach (Character c in menu.activeSelf ? Character.AllCharacters : new())
                    Console.WriteLine(c.characterName + "'s voice plays at " + c.GetComponent<CharacterVoiceHandler>().audioLevel);
                break;
            // The row is found by the name its label shows, and setting slider.value fires the
            // listener added in PlayerRow.
            case "volume": Resources.FindObjectsOfTypeAll<AudioLevelSlider>().First(r => r.playerName.text == pair[0]).slider.value = float.Parse(pair[1]); break;
            case "voice":
                // Arguments are the actor number, sampling rate, channel count and peak, as in
                // "voice 2 48000 1 0.5".
                int[] v = rest.Split(' ').Take(3).Select(int.Parse).ToArray();
                // A speaker already made for that actor is reused, so its rate and channels stay
                // as first given.
                Speaker speaker = GameObject.Find("Speaker " + v[0])?.GetComponent<Speaker>() ?? Voice(v[0], v[1], v[2]);
                var (sent, played) = Talk(speaker, float.Parse(rest.Split(' ')[3]), 1.5f);
                // RMS over the last v[1] / 2 * v[2] samples, which is half a second: 24000 at
                // 48000 Hz mono; pure silence gives negative infinity.
                string Db(float[] a) => $"{20 * Math.Log10(Math.Sqrt(a[^(v[1] / 2 * v[2])..].Average(x => x * x))):0.0} dBFS";
                Console.WriteLine($"Voice #{v[0]}, last 0.5 s: sent {Db(sent)}, played {Db(played)}, peak {played.Max(Math.Abs):0.00}");
                break;
            // The speaker is unlinked before its object is destroyed.
            case "unlink": GameObject.Find("Speaker " + rest).GetComponent<Speaker>().Unlink(); Object.Destroy(GameObject.Find("Speaker " + rest)); break;
            case "die": Named(rest).Die(); break;
            case "spectate": MainCameraMovement.specCharacter = Named(rest); break;
            case "revive": Named(rest).Revive(); break;
            case "items":
                foreach (Item i in Resources.FindObjectsOfTypeAll<Item>().Where(i => i.isActiveAndEnabled))
                    Console.WriteLine($"{i.GetItemName()} #{i.itemID} view {i.photonView.ViewID} at {i.transform.position}" +
                        string.Concat(i.GetComponentsInChildren<TMP_Text>().Select(t => ", sign: " + t.text)));
                break;
            // The newest active item with that name acts as if its holder finished the primary
            // cast.
            case "cast": Resources.FindObjectsOfTypeAll<Item>().Last(i => i.isActiveAndEnabled && i.GetItemName() == rest).FinishCastPrimary(); break;
            case "remote":
                // A new item at z = -3 receives the instance data of the last
                // SetItemInstanceDataRPC sent, as a remote copy would; LINQ Last throws if no such
                // call was sent yet.
                PhotonNetwork.Instantiate("0_Items/" + rest, new Vector3(0f, 0f, -3f), Quaternion.identity).GetComponent<Item>().SetItemInstanceDataRPC(
                    (ItemInstanceData)PhotonNetwork.SentRpcs.Last(r => r.Method == nameof(Item.SetItemInstanceDataRPC)).Args[0]);
                break;
            case "voicestate":
                var voice = Named(rest).GetComponent<CharacterVoiceHandler>();
                Console.WriteLine($"{rest}: transmitting {voice.transmitting}, muted {voice.GetComponent<AudioSource>().mute}");
                break;
            case "loot":
                foreach (var pool in LootData.AllSpawnWeightData) Console.WriteLine(pool.Key + ": " + string.Join(", ", pool.Value.Select(p => $"#{p.Key}={p.Value}")));
                break;
            case "land": Named(pair[0]).refs.movement.Land(float.Parse(pair[1])); break;
            default: return false;
        }
        return true;
    }

    public static int Main(string[] args)
    {
        // The loop starts at frame 1, so an argument of 120 runs 119 frames; with no argument it
        // runs until the process is stopped.
        int frames = args.Length > 0 ? int.Parse(args[0]) : int.MaxValue;
        Start(Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config"));
        MainMenu();
        var commands = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Reading stdin on its own thread keeps frames running while no input arrives; as a
        // background thread it does not keep the process alive after Main returns.
        new Thread(() => { string line; while ((line = Console.In.ReadLine()) != null) commands.Enqueue(line); }) { IsBackground = true }.Start();
        for (int frame = 1; frame < frames; frame++)
        {
            // All queued commands run in order before each frame, and blank lines are skipped.
            while (commands.TryDequeue(out string line))
                if (line.Trim().Length > 0 && !Command(line)) Console.WriteLine("Unknown command: " + line);
            EngineLoop.Frame();
            // Sleeping 16 ms keeps the loop near 60 frames per second of wall-clock time.
            Thread.Sleep(16);
        }
        Stop();
        return 0;
    }
}
