// Stand-in for the rest of the Unity engine that the plug-in touches: textures and sprites, screen,
// cursor, simple physics ray casts, legacy key input, resources, scenes and the Input System keyboard.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, MiddleCenter, UpperCenter }
    public enum CursorLockMode { None, Locked, Confined }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum KeyCode { None, Escape, Return, Space, Alpha1, N, M, U, F8, LeftControl, RightControl }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] _pixels;
        public Texture2D(int width, int height, TextureFormat format = TextureFormat.RGBA32, bool mipChain = false)
        {
            this.width = width;
            this.height = height;
            _pixels = new Color32[width * height];
        }
        public bool isReadable { get; private set; } = true;
        public void SetPixels32(Color32[] colors) => _pixels = (Color32[])colors.Clone();
        public void SetPixel(int x, int y, Color color) => _pixels[y * width + x] = color;
        public Color32[] GetPixels32() => (Color32[])_pixels.Clone();
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) => isReadable &= !makeNoLongerReadable;
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot and pixelsPerUnit arguments are dropped, unlike in Unity, where they shape the
        /// sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect };
    }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    public sealed class AudioSource : Behaviour
    {
        public bool mute { get; set; }
        public float volume { get; set; } = 1f;
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        /// <summary>Addresses the plug-in asked to open, in order.</summary>
        public static readonly List<string> OpenedUrls = new List<string>();
        public static void OpenURL(string url) => OpenedUrls.Add(url);
    }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }

    public static class Resources
    {
        /// <summary>
        /// Only GameObjects and components are returned here. Unity also returns assets such as
        /// textures and sprites.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.FindObjectsByType<T>(true).ToArray();
        /// <summary>
        /// This always returns null, while Unity loads the asset at that path from a Resources
        /// folder.
        /// </summary>
        public static T Load<T>(string path) where T : Object => null;
    }

    /// <summary>A box collider in world space: the transform's position plus center, extending size.</summary>
    public class Collider : Component
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        public bool isTrigger { get; set; }
        public bool enabled { get; set; } = true;
    }

    public struct RaycastHit
    {
        public float distance { get; set; }
        public Vector3 point { get; set; }
        public Collider collider { get; set; }
        public Transform transform => collider?.transform;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = -5;
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        /// <summary>
        /// The layerMask is ignored, and collider rotation and scale are not applied. Hits come
        /// back unsorted, and a collider that contains the origin is hit at distance 0, while
        /// Unity's RaycastAll does not report such colliders.
        /// </summary>
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction query = QueryTriggerInteraction.UseGlobal)
        {
            direction.Normalize();
            var hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsByType<Collider>())
            {
                if (!collider.enabled || (collider.isTrigger && query == QueryTriggerInteraction.Ignore)) continue;
                Vector3 min = collider.transform.position + collider.center - collider.size * 0.5f;
                Vector3 max = min + collider.size;
                float near = 0f, far = maxDistance;
                bool miss = false;
                for (int axis = 0; axis < 3 && !miss; axis++)
                {
                    float o = Axis(origin, axis), d = Axis(direction, axis), lo = Axis(min, axis), hi = Axis(max, axis);
                    if (Math.Abs(d) < 1e-7f) { miss = o < lo || o > hi; continue; }
                    float t1 = (lo - o) / d, t2 = (hi - o) / d;
                    near = Math.Max(near, Math.Min(t1, t2));
                    far = Math.Min(far, Math.Max(t1, t2));
                    miss = near > far;
                }
                if (!miss) hits.Add(new RaycastHit { distance = near, point = origin + direction * near, collider = collider });
            }
            return hits.ToArray();
        }

        private static float Axis(Vector3 v, int axis) => axis == 0 ? v.x : axis == 1 ? v.y : v.z;
    }

    public static class Input
    {
        public static bool GetKeyDown(KeyCode key) =>
            Enum.TryParse(key == KeyCode.Return ? "Enter" : key.ToString(), out InputSystem.Key k) && InputSystem.Keyboard.current[k].wasPressedThisFrame;
        public static bool GetKey(KeyCode key) =>
            Enum.TryParse(key == KeyCode.Return ? "Enter" : key.ToString(), out InputSystem.Key k) && InputSystem.Keyboard.current[k].isPressed;
    }
}

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Escape, Digit1, N, M, U, F8, LeftCtrl, RightCtrl, Tab }

    public sealed class KeyControl
    {
        public bool wasPressedThisFrame { get; internal set; }
        public bool isPressed { get; internal set; }
    }

    public sealed class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> _keys = new Dictionary<Key, KeyControl>();
        public static Keyboard current { get; private set; } = new Keyboard();

        public KeyControl this[Key key] => _keys.TryGetValue(key, out KeyControl k) ? k : _keys[key] = new KeyControl();
        /// <summary>
        /// A new control is made on every call, so its wasPressedThisFrame is always false, unlike
        /// Unity's ctrlKey.
        /// </summary>
        public KeyControl ctrlKey => new KeyControl { isPressed = this[Key.LeftCtrl].isPressed || this[Key.RightCtrl].isPressed };

        /// <summary>Host side: the key goes down in the next frame and is released after it unless held.</summary>
        public static void Press(Key key, bool hold = false)
        {
            current[key].wasPressedThisFrame = true;
            current[key].isPressed = true;
            if (hold) Held.Add(key);
        }

        public static void Release(Key key) { Held.Remove(key); current[key].isPressed = false; }

        private static readonly HashSet<Key> Held = new HashSet<Key>();

        internal static void EndFrame()
        {
            foreach (var pair in current._keys)
            {
                pair.Value.wasPressedThisFrame = false;
                pair.Value.isPressed = Held.Contains(pair.Key);
            }
        }

        internal static void Reset() { Held.Clear(); current = new Keyboard(); }
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int Handle;
        public string name => SceneManager.Names.TryGetValue(Handle, out string n) ? n : string.Empty;
        public bool IsValid() => Handle > 0;
        public GameObject[] GetRootGameObjects()
        {
            int handle = Handle;
            return GameObject.All.Where(g => !g.Destroyed && g.transform.parent == null && g.scene.Handle == handle).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly Dictionary<int, string> Names = new Dictionary<int, string>();
        private static Scene _active;
        internal static Scene DontDestroyOnLoadScene => new Scene { Handle = 1 };

        public static Scene GetActiveScene() => _active;

        /// <summary>Host side: unloads the active scene's objects and starts a new empty scene of that name.</summary>
        public static Scene LoadScene(string sceneName)
        {
            // The switch takes effect at once, and any name is accepted. Unity loads on a later
            // frame and requires the scene to be in the build.
            foreach (GameObject root in _active.IsValid() ? _active.GetRootGameObjects() : Array.Empty<GameObject>())
                if (root.scene.Handle != 1) Object.Destroy(root);
            _active = new Scene { Handle = Names.Count + 2 };
            Names[_active.Handle] = sceneName;
            return _active;
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene) => go.scene = scene;

        internal static void Reset() { _active = default; Names.Clear(); }
    }
}
