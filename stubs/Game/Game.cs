// Stand-in for the host game's own assembly: its characters, menus, voice handler, items, loot and
// HUD, holding plain state. The methods that the plug-in patches are present under the names the
// patches give (never inlined, so that Harmony patches them for real); the host program drives
// the rest through the members marked "Host side".
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.UI;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.Unity;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;

public enum BodypartType { Hip, Torso, Head }

[Serializable]
public sealed class CharacterData
{
    public bool dead;
    public bool passedOut;
    public bool fullyPassedOut;
    public bool isReaching;
    public bool isGrounded = true;
    public float sinceGrounded;
    public float currentStamina = 1f;
    public float fallSeconds;
}

[Serializable]
public sealed class CharacterRefs
{
    public PhotonView view;
    public CharacterAfflictions afflictions;
    public CharacterMovement movement;
    public CharacterInput input;
}

public partial class Character : MonoBehaviourPun
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();
    /// <summary>Set when the game decides that the run is over.</summary>
    public static bool RunEnded;

    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public bool isBot;
    public bool isZombie;
    public bool isScoutmaster;
    /// <summary>Forces the body received (position, force), in order.</summary>
    public List<Vector3> receivedForces = new List<Vector3>();

    public string characterName { get; set; } = "Scout";
    public bool IsLocal => photonView == null || photonView.IsMine;
    public Vector3 Center => transform.position + Vector3.up;

    private void Awake()
    {
        refs.view = GetComponent<PhotonView>();
        refs.afflictions = GetComponent<CharacterAfflictions>();
        refs.movement = GetComponent<CharacterMovement>();
        refs.input = GetComponent<CharacterInput>();
        receivedForces = new List<Vector3>();
    }

    private void OnEnable() => AllCharacters.Add(this);
    private void OnDisable() => AllCharacters.Remove(this);

    [PunRPC]
    public void RPCA_Fall(float seconds, float screenShake)
    {
        data.fallSeconds = Math.Max(data.fallSeconds, seconds);
        data.passedOut = true;
    }

    [PunRPC]
    public void RPCA_AddForceToBodyPart(BodypartType part, Vector3 position, Vector3 force)
    {
        receivedForces.Add(force);
        if (force.y > 0f) { data.isGrounded = false; data.sinceGrounded = 0f; }
    }

    /// <summary>Host side: the character dies and the game checks whether the run is over.</summary>
    public void Die()
    {
        data.dead = true;
        CheckEndGame();
    }

    public void Revive() => data.dead = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckEndGame()
    {
        if (AllCharacters.Where(c => !c.isBot).All(c => c.data.dead)) RunEnded = true;
    }
}

public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Crab, Curse, Drowsy, Weight, Hot }

public class CharacterAfflictions : MonoBehaviour
{
    public float[] currentStatuses = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    private void Awake() => currentStatuses = new float[currentStatuses.Length];

    public float GetCurrentStatus(STATUSTYPE type) => currentStatuses[(int)type];

    public void AddStatus(STATUSTYPE type, float amount) =>
        currentStatuses[(int)type] = Mathf.Clamp01(currentStatuses[(int)type] + amount);
}

public class CharacterMovement : MonoBehaviour
{
    private Character character;

    /// <summary>Host side: the character touches the ground after airSeconds in the air.</summary>
    public void Land(float airSeconds)
    {
        character = GetComponent<Character>();
        character.data.sinceGrounded = airSeconds;
        CheckFallDamage();
        character.data.isGrounded = true;
        character.data.sinceGrounded = 0f;
    }

    /// <summary>A fall of more than a second injures; longer falls injure more.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void CheckFallDamage()
    {
        float damage = (character.data.sinceGrounded - 1f) * 0.1f;
        if (damage > 0f) character.refs.afflictions?.AddStatus(STATUSTYPE.Injury, damage);
    }
}

public class CharacterAnimations : MonoBehaviour
{
    private Character character;
    /// <summary>The reaching flag the last animation update saw.</summary>
    public bool shownReaching;

    private void Awake() => character = GetComponent<Character>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() => shownReaching = character.data.isReaching;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate() => shownReaching |= character.data.isReaching;
}

public class CharacterInput : MonoBehaviour
{
    public Vector2 movementInput;
    public bool jumpWasPressed;
    public bool usePrimaryWasPressed;
    public bool interactWasPressed;
    public bool pauseWasPressed;

    private void Update() => Sample(true);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample(bool playerMovementActive)
    {
        Keyboard keyboard = Keyboard.current;
        movementInput = keyboard[Key.U].isPressed ? Vector2.one : Vector2.zero;
        jumpWasPressed = keyboard[Key.Space].wasPressedThisFrame;
        usePrimaryWasPressed = keyboard[Key.Enter].wasPressedThisFrame;
        pauseWasPressed = keyboard[Key.Escape].wasPressedThisFrame;
    }
}

public class CharacterVoiceHandler : MonoBehaviour
{
    private Character m_character;
    private Recorder m_Recorder;
    private AudioSource m_source;
    private bool m_currentlyTransmitting;
    public float audioLevel;
    public bool transmitting;

    private void Awake()
    {
        m_character = GetComponentInParent<Character>();
        m_Recorder = GetComponent<Recorder>();
        m_source = GetComponent<AudioSource>();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (m_Recorder != null) m_Recorder.TransmitEnabled = true; // the game keeps the voice on each frame
        m_currentlyTransmitting = m_Recorder != null && m_Recorder.TransmitEnabled;
        transmitting = m_currentlyTransmitting;
        if (m_source != null) m_source.mute = false;
        UpdateAudioLevel();
    }

    /// <summary>The game's own level: the player's slider value.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateAudioLevel() =>
        audioLevel = m_character.IsLocal ? 1f : AudioLevels.GetPlayerLevel(m_character.photonView.Owner.UserId);
}

public static class GlobalEvents
{
    public static event Action OnCharacterAudioLevelsUpdated;
    public static void TriggerCharacterAudioLevelsUpdated() => OnCharacterAudioLevelsUpdated?.Invoke();
}

public static class PlayerHandler
{
    public static bool TryGetCharacter(int actorNumber, out Character character)
    {
        character = Character.AllCharacters.FirstOrDefault(c => c != null && !c.isBot && c.photonView != null && c.photonView.OwnerActorNr == actorNumber);
        return character != null;
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    private void Awake() => instance = this;
}

public class MainMenu : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class BotSpawner : MonoBehaviour
{
    public GameObject botPrefab;
}

public class Bot : MonoBehaviour { }
public class BotToCharacterTranslator : MonoBehaviour { }
public class BotMoverRagdoll : MonoBehaviour { }

public class AudioLevels : MonoBehaviour
{
    private static readonly Dictionary<string, float> PlayerLevels = new Dictionary<string, float>();
    public List<AudioLevelSlider> sliders = new List<AudioLevelSlider>();
    private PauseMenuMainPage mainPage;

    public static float GetPlayerLevel(string userId) => PlayerLevels.TryGetValue(userId ?? string.Empty, out float level) ? level : 0.5f;
    public static void SetPlayerLevel(string userId, float level) => PlayerLevels[userId] = level;

    /// <summary>Lays out the menu's controller navigation in the frame after it opens.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnEnable() => Invoke(nameof(InitNavigation), 0f);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InitNavigation() { }
}

public class AudioLevelSlider : MonoBehaviour
{
    public Player player;
    public bool isLocal;
    public TMP_Text playerName;
    public TMP_Text percent;
    public GameObject crown;
    public GameObject isLocalObject;
    public GameObject isNotLocalObject;
    public Slider slider;
    public Image bar;
    public Gradient barGradient = new Gradient();
    public Image icon;
    public Sprite mutedAudioSprite;
    public Sprite[] audioSprites;

    public SelectableSlider ParentContainer => GetComponent<SelectableSlider>();
}

public class KickButton : MonoBehaviour { }

public class PauseMenuMainPage : MonoBehaviour
{
    private Button m_settingsButton;
    public Button resumeButton;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() { }
}

public class PauseMenuHandler : MonoBehaviour
{
    public bool isPaused;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) isPaused = !isPaused;
    }
}

public class CursorHandler : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        Cursor.lockState = CursorLockMode.None;
        Cursor.visible = true;
    }
}

public class UIInputHandler : MonoBehaviour
{
    public bool confirmWasPressed;
    public bool cancelWasPressed;
    public bool tabLeftWasPressed;
    public bool tabRightWasPressed;

    private void Update() => Sample();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        Keyboard keyboard = Keyboard.current;
        confirmWasPressed = keyboard[Key.Enter].wasPressedThisFrame;
        cancelWasPressed = keyboard[Key.Escape].wasPressedThisFrame;
        tabLeftWasPressed = tabRightWasPressed = keyboard[Key.Tab].wasPressedThisFrame;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;
    public TMP_Text spectatingNameText;
    public TMP_Text itemPromptMain;
    /// <summary>The HUD's root, where the game's own bars live.</summary>
    public Transform hudRoot;
    public bool pauseMenuOpen;

    private void Awake() => instance = this;
    private void Update() => UpdatePaused();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdatePaused()
    {
        if (Input.GetKeyDown(KeyCode.Escape)) pauseMenuOpen = true;
    }
}

public class LocalizedText : MonoBehaviour
{
    public enum Language { ENGLISH, FRENCH, ITALIAN, GERMAN }
    public static Language CURRENT_LANGUAGE = Language.ENGLISH;

    /// <summary>The game's table lookup: an id it does not know comes back as the id.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static string GetText(string id, bool printDebug = true) => id;
}

public class ItemCooking : MonoBehaviour
{
    public int timesCooked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void UpdateCookedBehavior() => timesCooked++;

    /// <summary>Host side: the item sits in a fire for one cooking step.</summary>
    public void Cook() => UpdateCookedBehavior();
}

public class GameHandler : MonoBehaviour
{
    private static readonly Dictionary<Type, object> Services = new Dictionary<Type, object>();
    public static T GetService<T>() where T : new() =>
        (T)(Services.TryGetValue(typeof(T), out object s) ? s : Services[typeof(T)] = new T());
}

[Serializable]
public sealed class PersistentPlayerData
{
    public int skin, eyes, mouth;
}

public sealed class PersistentPlayerDataService
{
    private readonly Dictionary<int, PersistentPlayerData> _data = new Dictionary<int, PersistentPlayerData>();
    public PersistentPlayerData GetPlayerData(Player player) =>
        _data.TryGetValue(player.ActorNumber, out PersistentPlayerData d) ? d : _data[player.ActorNumber] = new PersistentPlayerData();
}

public static class CharacterCustomization
{
    public static int GetSkinIndex(PersistentPlayerData data) => data.skin;
    public static int GetEyesIndex(PersistentPlayerData data) => data.eyes;
    public static int GetMouthIndex(PersistentPlayerData data) => data.mouth;
}

[Serializable]
public sealed class CustomizationOption
{
    public Color color;
    public Texture texture;
}

public class Customization : Zorro.Core.Singleton<Customization>
{
    public CustomizationOption[] skins = Array.Empty<CustomizationOption>();
    public CustomizationOption[] eyes = Array.Empty<CustomizationOption>();
    public CustomizationOption[] mouths = Array.Empty<CustomizationOption>();
}

namespace Zorro.Core
{
    public class Singleton<T> : MonoBehaviour where T : Singleton<T>
    {
        public static T Instance { get; private set; }
        protected virtual void Awake() => Instance = (T)this;
    }
}

namespace Peak.UI
{
    public class SelectableSlider : MonoBehaviour
    {
        public Selectable MySelectable;
        private Slider _childSlider;
        private bool _init;
    }
}
