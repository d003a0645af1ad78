// Stand-in for the Unity engine core: objects, GameObjects with components and their lifecycle,
// transforms, coroutines, time and the frame loop that the host program drives.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    [Flags] public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        internal static int _nextId;
        internal int Id = ++_nextId;
        internal bool Destroyed;

        public virtual string name { get; set; } = string.Empty;
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => Id;

        public static implicit operator bool(Object o) => !(o is null) && !o.Destroyed;
        public static bool operator ==(Object a, Object b) =>
            (a is null || a.Destroyed) ? (b is null || b.Destroyed) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => Id;
        public override string ToString() => name;

        /// <summary>
        /// Destruction happens at once here, with OnDisable and OnDestroy run during the call.
        /// Unity's Destroy waits until the end of the current frame, so in this stub
        /// DestroyImmediate behaves just like Destroy.
        /// </summary>
        public static void Destroy(Object target)
        {
            if (target == null) return;
            switch (target)
            {
                case GameObject go: go.DestroyHierarchy(); break;
                // Destroying a Transform removes its whole GameObject here. Unity refuses to
                // destroy a Transform component, logs an error and leaves the object in place.
                case Transform t: t.gameObject.DestroyHierarchy(); break;
                case Component c: c.gameObject.RemoveComponent(c); break;
                default: target.Destroyed = true; break;
            }
        }

        public static void DestroyImmediate(Object target) => Destroy(target);
        /// <summary>
        /// The scene is reassigned on whatever GameObject is passed, even a child. Unity applies
        /// DontDestroyOnLoad only to root objects and warns otherwise.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) =>
            (target as GameObject ?? ((Component)target).gameObject).scene = SceneManager.DontDestroyOnLoadScene;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null, false);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            // The rotation argument is ignored and the clone keeps the original's rotation, unlike
            // Unity, which applies it.
            T copy = Instantiate(original, null, false);
            (copy as GameObject ?? (copy as Component)?.gameObject).transform.position = position;
            return copy;
        }

        /// <summary>Clones the hierarchy; references inside it are pointed at the clones.</summary>
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            // Only a GameObject or a component can be cloned here. Any other Object fails this
            // cast and throws, while Unity copies it.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var map = new Dictionary<Object, Object>();
            // The clone is always parented with its local values kept, so worldPositionStays is
            // ignored. Unity keeps the world position when that flag is true.
            GameObject clone = source.CloneInto(map, parent);
            foreach (Component c in map.Values.OfType<Component>()) Remap(c, map);
            clone.name = source.name + "(Clone)";
            if (clone.activeInHierarchy) clone.Activate();
            return original is GameObject ? (T)(Object)clone : (T)map[original];
        }

        private static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = field.GetValue(target);
                    object mapped = RemapValue(value, map);
                    if (!ReferenceEquals(mapped, value) || value is ValueType) field.SetValue(target, mapped);
                }
            }
        }

        private static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            switch (value)
            {
                case null: return null;
                case Object o: return map.TryGetValue(o, out Object m) ? m : o;
                case Events.UnityEventBase e: return e.Copy();
                case Array a when typeof(Object).IsAssignableFrom(a.GetType().GetElementType()):
                    var arr = (Array)a.Clone();
                    for (int i = 0; i < arr.Length; i++) arr.SetValue(RemapValue(arr.GetValue(i), map), i);
                    return arr;
                case IList list when value.GetType().IsGenericType && typeof(Object).IsAssignableFrom(value.GetType().GetGenericArguments()[0]):
                    var copy = (IList)Activator.CreateInstance(value.GetType());
                    foreach (object item in list) copy.Add(RemapValue(item, map));
                    return copy;
                case ValueType _ when value.GetType().Namespace?.StartsWith("UnityEngine") == true && !value.GetType().IsPrimitive && !value.GetType().IsEnum:
                    object boxed = value;
                    Remap(boxed, map);
                    return boxed;
                case object o when o.GetType().IsClass && !(o is Delegate) && o.GetType().IsDefined(typeof(SerializableAttribute), false)
                    && o.GetType().Namespace?.StartsWith("System") != true:
                    object clone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(o, null);
                    Remap(clone, map);
                    return clone;
                default: return value;
            }
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
        public static T FindObjectOfType<T>() where T : Object => FindAnyObjectByType<T>();

        internal static IEnumerable<T> FindObjectsByType<T>(bool includeInactive = false) where T : Object
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.Destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                if (go is T g) yield return g;
                foreach (Component c in go.Components.ToArray())
                    if (c is T t && (includeInactive || !(c is Behaviour b) || b.enabled)) yield return t;
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _activeSelf = true;
        private bool _prefab;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            All.Add(this);
            transform = components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform();
            transform.Attach(this);
            Components.Add(transform);
            scene = SceneManager.GetActiveScene();
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public Scene scene { get; internal set; }
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && !_prefab && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>Host side: a prefab asset; it never runs, and its clones from Instantiate do.</summary>
        public static GameObject CreatePrefab(string name, params Type[] components)
        {
            var prefab = new GameObject(name) { _prefab = true };
            foreach (Type type in components) prefab.AddComponent(type);
            return prefab;
        }
        public int layer { get; set; }
        /// <summary>
        /// Any string is accepted as a tag here. Unity throws when setting a tag that is not
        /// defined in the project.
        /// </summary>
        public string tag { get; set; } = "Untagged";

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type)) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            Components.Add(component);
            if (activeInHierarchy) Lifecycle.Enable(component);
            return component;
        }

        public T GetComponent<T>() => Components.Where(c => !c.Destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => Components.FirstOrDefault(c => !c.Destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => Components.Where(c => !c.Destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.GetComponents<T>()).ToArray();
        /// <summary>
        /// The includeInactive argument is ignored, so inactive parents are searched as well. Unity
        /// skips them unless includeInactive is true.
        /// </summary>
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (Transform t = transform; t != null; t = t.parent)
                if (t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            if (!was && activeInHierarchy) Activate();
            else if (was && !activeInHierarchy) foreach (GameObject g in Hierarchy()) foreach (Component c in g.Components.ToArray()) Lifecycle.Disable(c);
        }

        public static GameObject Find(string name) => All.FirstOrDefault(g => !g.Destroyed && g.activeInHierarchy && g.name == name);

        internal IEnumerable<GameObject> Hierarchy()
        {
            yield return this;
            foreach (Transform child in transform.Children.ToArray())
                foreach (GameObject g in child.gameObject.Hierarchy()) yield return g;
        }

        internal void Activate()
        {
            foreach (GameObject g in Hierarchy().ToArray())
                if (g.activeInHierarchy) foreach (Component c in g.Components.ToArray()) Lifecycle.Enable(c);
        }

        internal GameObject CloneInto(Dictionary<Object, Object> map, Transform parent)
        {
            var clone = new GameObject(name) { _activeSelf = _activeSelf, layer = layer, tag = tag };
            clone._activeSelf = false;
            clone.Components.Clear();
            map[this] = clone;
            foreach (Component c in Components.Where(c => !c.Destroyed))
            {
                var copy = c.CloneFor(clone);
                map[c] = copy;
                clone.Components.Add(copy);
                if (copy is Transform t) clone.transform = t;
            }
            clone.transform.SetParent(parent, false);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.CloneInto(map, clone.transform);
            clone._activeSelf = _activeSelf;
            return clone;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.Destroyed) return;
            if (activeInHierarchy) Lifecycle.Disable(c);
            Lifecycle.Destroy(c);
            Components.Remove(c);
        }

        internal void DestroyHierarchy()
        {
            if (Destroyed) return;
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.DestroyHierarchy();
            foreach (Component c in Enumerable.Reverse(Components.ToArray())) RemoveComponent(c);
            transform.SetParent(null, false);
            Destroyed = true;
            All.Remove(this);
        }
    }

    public class Component : Object
    {
        private GameObject _gameObject;
        internal void Attach(GameObject owner) { _gameObject = owner; name = owner.name; }
        public GameObject gameObject => _gameObject;
        /// <summary>A component's name is its GameObject's.</summary>
        public override string name { get => _gameObject?.name ?? base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public Transform transform => _gameObject.transform;
        public string tag => _gameObject.tag;
        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.Id = ++_nextId;
            copy.Attach(owner);
            copy.OnCloned();
            return copy;
        }

        internal virtual void OnCloned() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) { if (value) Lifecycle.Enable(this); else Lifecycle.Disable(this); }
            }
        }
        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool Awoken, Started, Live;
        internal readonly List<Coroutine> Coroutines = new List<Coroutine>();

        internal override void OnCloned()
        {
            Awoken = Started = Live = false;
            typeof(MonoBehaviour).GetField(nameof(Coroutines), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Coroutine>());
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(routine);
            Coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => Coroutines.Remove(routine);
        public void StopAllCoroutines() => Coroutines.Clear();
        /// <summary>
        /// Invoke runs as an ordinary coroutine here, so StopCoroutine and StopAllCoroutines also
        /// cancel pending Invoke calls. In Unity only CancelInvoke does that.
        /// </summary>
        public void Invoke(string methodName, float time) =>
            StartCoroutine(Delay(time, () => Lifecycle.Call(this, methodName)));

        private static IEnumerator Delay(float seconds, Action action) { yield return new WaitForSeconds(seconds); action(); }
    }

    public class YieldInstruction { internal virtual bool KeepWaiting => false; }

    public sealed class Coroutine : YieldInstruction
    {
        private readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        private object _waiting;
        internal bool Done;

        internal Coroutine(IEnumerator routine) => _stack.Push(routine);

        internal override bool KeepWaiting => !Done;

        internal void Step()
        {
            if (_waiting is YieldInstruction wait && wait.KeepWaiting) return;
            while (_stack.Count > 0)
            {
                IEnumerator top = _stack.Peek();
                if (!top.MoveNext()) { _stack.Pop(); continue; }
                _waiting = top.Current;
                if (_waiting is IEnumerator nested) { _stack.Push(nested); continue; }
                return;
            }
            Done = true;
        }
    }

    public class WaitForSeconds : YieldInstruction
    {
        private readonly float _until;
        /// <summary>
        /// The wait is measured from when the object is built, not from when it is yielded as in
        /// Unity. An instance created early or reused therefore ends sooner.
        /// </summary>
        public WaitForSeconds(float seconds) => _until = Time.time + seconds;
        internal override bool KeepWaiting => Time.time < _until;
    }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float seconds) => _until = Time.unscaledTime + seconds;
        internal override bool KeepWaiting => Time.unscaledTime < _until;
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float unscaledTime { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
        public static float deltaTime { get; internal set; }
        public static float unscaledDeltaTime { get; internal set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; internal set; }
    }

    /// <summary>Calls the engine messages (Awake, OnEnable, Start, Update ...) that a script declares.</summary>
    internal static class Lifecycle
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();

        internal static void Call(Component c, string message)
        {
            Type type = c.GetType();
            if (!Methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; method == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, message)] = method;
            }
            try { method?.Invoke(c, null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
        }

        internal static void Enable(Component c)
        {
            if (!(c is MonoBehaviour m)) return;
            if (!m.Awoken) { m.Awoken = true; Call(m, "Awake"); }
            if (m.enabled && !m.Live && !m.Destroyed && m.gameObject.activeInHierarchy) { m.Live = true; Call(m, "OnEnable"); }
        }

        internal static void Disable(Component c)
        {
            if (c is MonoBehaviour m && m.Live) { m.Live = false; Call(m, "OnDisable"); }
        }

        internal static void Destroy(Component c)
        {
            if (c is MonoBehaviour m && m.Awoken) Call(m, "OnDestroy");
            c.Destroyed = true;
        }
    }

    /// <summary>The host's side of the engine: it runs frames at a fixed rate of game time.</summary>
    public static class EngineLoop
    {
        public const float FrameSeconds = 1f / 60f;

        /// <summary>
        /// Each frame runs Start, Update, coroutines, LateUpdate and OnGUI. It never calls
        /// FixedUpdate or steps physics the way Unity's player loop does, and fixedDeltaTime is
        /// never read.
        /// </summary>
        public static void Frame()
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = FrameSeconds;
            Time.deltaTime = FrameSeconds * Time.timeScale;
            Time.unscaledTime += FrameSeconds;
            Time.time += Time.deltaTime;
            GUI.BeginFrame();
            List<MonoBehaviour> live = Live();
            foreach (MonoBehaviour m in live)
                if (IsLive(m) && !m.Started) { m.Started = true; Lifecycle.Call(m, "Start"); }
            foreach (MonoBehaviour m in Live()) if (IsLive(m)) Lifecycle.Call(m, "Update");
            // Coroutines are stepped only for live behaviours and are not removed on deactivation,
            // so they pause and later resume. Unity keeps running them when only the behaviour is
            // disabled and stops them for good when the GameObject is deactivated.
            foreach (MonoBehaviour m in Live())
                foreach (Coroutine c in m.Coroutines.ToArray())
                {
                    if (!IsLive(m)) break;
                    c.Step();
                    if (c.Done) m.Coroutines.Remove(c);
                }
            foreach (MonoBehaviour m in Live()) if (IsLive(m)) Lifecycle.Call(m, "LateUpdate");
            foreach (MonoBehaviour m in Live()) if (IsLive(m)) Lifecycle.Call(m, "OnGUI");
            GUI.EndFrame();
            InputSystem.Keyboard.EndFrame();
        }

        public static void Run(int frames) { for (int i = 0; i < frames; i++) Frame(); }
        public static void RunSeconds(float seconds) => Run((int)Math.Ceiling(seconds / FrameSeconds));

        /// <summary>Destroys every object and resets time, input and scenes, as a fresh start of the game.</summary>
        public static void Reset()
        {
            foreach (GameObject go in GameObject.All.ToArray()) if (go.transform.parent == null) Object.Destroy(go);
            Time.time = Time.unscaledTime = 0f;
            Time.frameCount = 0;
            Time.timeScale = 1f;
            GUI.Reset();
            InputSystem.Keyboard.Reset();
            SceneManager.Reset();
        }

        private static bool IsLive(MonoBehaviour m) => m.Live && !m.Destroyed && m.isActiveAndEnabled;
        private static List<MonoBehaviour> Live() =>
            GameObject.All.ToArray().Where(g => g.activeInHierarchy).SelectMany(g => g.Components.ToArray()).OfType<MonoBehaviour>().Where(IsLive).ToList();
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        internal override void OnCloned()
        {
            typeof(Transform).GetField(nameof(Children), BindingFlags.Instance | BindingFlags.NonPublic).SetValue(this, new List<Transform>());
            _parent = null;
        }

        public Transform parent { get => _parent; set => SetParent(value, true); }
        public int childCount => Children.Count;
        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            // Parent scale is ignored, so a parent with localScale 2 does not double its child's
            // offset. Unity's position includes the parents' scale.
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * localPosition;
            set => localPosition = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward { get => rotation * Vector3.forward; set => rotation = Quaternion.LookRotation(value); }
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 world = position;
            Quaternion worldRotation = rotation;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (newParent != null) gameObject.scene = newParent.gameObject.scene;
            if (worldPositionStays) { position = world; rotation = worldRotation; }
        }

        public Transform GetChild(int index) => Children[index];
        /// <summary>
        /// A root transform always reports 0 here, whereas Unity gives its index among the scene's
        /// root objects.
        /// </summary>
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;

        public void SetSiblingIndex(int index)
        {
            if (_parent == null) return;
            _parent.Children.Remove(this);
            _parent.Children.Insert(Math.Max(0, Math.Min(index, _parent.Children.Count)), this);
        }

        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        public Transform Find(string path)
        {
            Transform current = this;
            foreach (string part in path.Split('/'))
            {
                current = current.Children.FirstOrDefault(c => c.gameObject.name == part);
                if (current == null) return null;
            }
            return current;
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// The rect comes only from sizeDelta, and the anchors, pivot and offsets are plain values
        /// that never affect each other. In Unity all of these are derived from one another.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
        public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
    }
}
