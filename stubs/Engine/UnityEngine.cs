// Stand-in for the Unity engine (UnityEngine): a GameObject/Transform hierarchy with components,
// activeSelf and activeInHierarchy, the messages the engine sends by name (Awake, OnEnable,
// OnDisable, Start, Update, LateUpdate, OnGUI, OnApplicationFocus, OnApplicationQuit), input from
// the keys held in the current frame, and the frame clock. Nothing is rendered. The frame step,
// holding keys and focus are driven from the StandIn namespace.
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    public partial class Object : Il2CppSystem.Object
    {
        private static int _nextId;
        private readonly int _id = Interlocked.Increment(ref _nextId);
        internal bool Destroyed;
        public Object() { }
        public Object(nint pointer) : base(pointer) { }
        public string name { get; set; } = string.Empty;
        public int GetInstanceID() => _id;
        public static implicit operator bool(Object? value) => value is not null && !value.Destroyed;
        public static bool operator ==(Object? a, Object? b) => a is null || a.Destroyed ? b is null || b.Destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object? a, Object? b) => !(a == b);
        public override bool Equals(object? other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => _id;
        /// <summary>
        /// Destruction happens at once in this stub, including flipping the bool and == checks,
        /// unlike Unity, which defers Destroy until the end of the current frame.
        /// </summary>
        public static void Destroy(Object? target)
        {
            if (!target) return;
            if (target is GameObject gameObject) gameObject.DestroyTree();
            else if (target is Component component) component.gameObject.RemoveComponent(component);
            else target.Destroyed = true;
        }
        /// <summary>
        /// Does nothing in this stub; in Unity it keeps the object alive when a new scene is
        /// loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }
        public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>().FirstOrDefault();
        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        public override string ToString() => name;
    }

    public sealed partial class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        private bool _activeSelf = true;
        public GameObject() : this("New Game Object") { }
        public GameObject(string name)
        {
            this.name = name;
            All.Add(this);
            // Every GameObject starts with a RectTransform here, while Unity gives a new
            // GameObject a plain Transform.
            var transform = new RectTransform();
            transform.Attach(this);
            Components.Add(transform);
        }
        public Transform transform => (Transform)Components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !Destroyed && _activeSelf && (transform.parent is not { } parent || parent.gameObject.activeInHierarchy);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = Subtree().ToDictionary(g => g, g => g.activeInHierarchy);
            _activeSelf = value;
            foreach (var (node, was) in before) node.SendActivation(was);
        }

        internal void SendActivation(bool wasActive)
        {
            if (wasActive == activeInHierarchy) return;
            foreach (var behaviour in Components.OfType<Behaviour>().ToArray())
                if (behaviour.enabled) Messages.Send(behaviour, activeInHierarchy ? "OnEnable" : "OnDisable");
        }

        internal IEnumerable<GameObject> Subtree()
        {
            yield return this;
            foreach (var child in transform.Children.ToArray())
                foreach (var node in child.gameObject.Subtree()) yield return node;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(System.Type type)
        {
            var ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, new[] { typeof(nint) });
            var component = (Component)(ctor is not null ? ctor.Invoke(new object[] { Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase.NewPointer() }) : Activator.CreateInstance(type, true)!);
            // Asking for a RectTransform returns the existing first component rather than adding
            // one, where Unity swaps the object's Transform for a RectTransform.
            if (component is RectTransform && Components[0] is RectTransform) return Components[0];
            component.Attach(this);
            Components.Add(component);
            // Awake is sent even when the GameObject is inactive, unlike Unity, which holds Awake
            // back until the object first becomes active.
            Messages.Send(component, "Awake");
            if (component is Behaviour { enabled: true } behaviour && activeInHierarchy) Messages.Send(behaviour, "OnEnable");
            return component;
        }

        internal void RemoveComponent(Component component)
        {
            // Removing a single component sends no OnDestroy in this stub, unlike Unity, which
            // calls OnDestroy on a destroyed MonoBehaviour.
            if (component is Behaviour { enabled: true } behaviour && activeInHierarchy) Messages.Send(behaviour, "OnDisable");
            Components.Remove(component);
            component.Destroyed = true;
        }

        internal void DestroyTree()
        {
            foreach (var node in Subtree().Reverse().ToArray())
            {
                foreach (var component in node.Components.ToArray())
                {
                    if (component is Behaviour { enabled: true } behaviour && node.activeInHierarchy) Messages.Send(behaviour, "OnDisable");
                    // OnDestroy goes to every MonoBehaviour in the tree here, while Unity calls it
                    // only on objects that were active at some point.
                    if (component is MonoBehaviour) Messages.Send(component, "OnDestroy");
                    component.Destroyed = true;
                }
                node.Destroyed = true;
                All.Remove(node);
            }
            transform.parent?.Children.Remove(transform);
        }

        public T? GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();
        public Component? GetComponent(System.Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() where T : class => Components.OfType<T>().ToArray();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class =>
            Subtree().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components).OfType<T>().ToArray();
        /// <summary>
        /// Only whole names are matched here, unlike Unity, which also accepts a slash-separated
        /// path such as a parent name followed by a child name.
        /// </summary>
        public static GameObject? Find(string name) => All.FirstOrDefault(g => g.activeInHierarchy && g.name == name);
    }

    public partial class Component : Object
    {
        private GameObject? _gameObject;
        public Component() { }
        public Component(nint pointer) : base(pointer) { }
        internal void Attach(GameObject owner) { _gameObject = owner; name = owner.name; }
        public GameObject gameObject => _gameObject ?? throw new InvalidOperationException("Component is not attached");
        public Transform transform => gameObject.transform;
        public T? GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() where T : class => gameObject.GetComponents<T>();
        public T? GetComponentInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() where T : class
        {
            for (var node = transform; node; node = node.parent!)
                if (node.gameObject.GetComponent<T>() is { } found) return found;
            return null;
        }
        /// <summary>
        /// The tag is stored on each component separately, unlike Unity, where Component.tag reads
        /// and writes its GameObject's tag.
        /// </summary>
        public string tag { get; set; } = "Untagged";
    }

    public partial class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;
        public Transform() { }
        public Transform(nint pointer) : base(pointer) { }
        public Transform? parent { get => _parent; set => SetParent(value); }
        public void SetParent(Transform? parent, bool worldPositionStays = true)
        {
            var before = gameObject.Subtree().ToDictionary(g => g, g => g.activeInHierarchy);
            _parent?.Children.Remove(this);
            _parent = parent;
            parent?.Children.Add(this);
            foreach (var (node, was) in before) node.SendActivation(was);
        }
        public int childCount => Children.Count;
        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => _parent?.Children.IndexOf(this) ?? 0;
        public Transform? Find(string path)
        {
            Transform? node = this;
            foreach (var part in path.Split('/'))
                if ((node = node?.Children.FirstOrDefault(c => c.gameObject.name == part)) is null) return null;
            return node;
        }
        public bool IsChildOf(Transform parent)
        {
            for (var node = this; node is not null; node = node._parent)
                if (ReferenceEquals(node, parent)) return true;
            return false;
        }
        public Vector3 localPosition { get; set; }
        public Vector3 localScale { get; set; } = Vector3.one;
        private Quaternion _localRotation = Quaternion.identity;
        public Quaternion localRotation { get => _localRotation; [MethodImpl(MethodImplOptions.NoInlining)] set => _localRotation = value; }
        public Vector3 position
        {
            // World position is parent position plus local offset, ignoring parent rotation and
            // scale, which Unity folds in; with parent at (1, 0, 0) and local (2, 0, 0) this gives
            // (3, 0, 0) even if the parent is scaled.
            get => _parent is null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent is null ? value : value - _parent.position;
        }
        /// <summary>
        /// World rotation is just the local rotation here, whereas Unity combines it with every
        /// parent's rotation.
        /// </summary>
        public Quaternion rotation { get => localRotation; set => localRotation = value; }
        public Vector3 eulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
        public Vector3 localEulerAngles { get => localRotation.eulerAngles; set => localRotation = Quaternion.Euler(value); }
    }

    public partial class RectTransform : Transform
    {
        private Vector2 _anchoredPosition;
        public RectTransform() { }
        public RectTransform(nint pointer) : base(pointer) { }
        public Vector2 anchoredPosition
        {
            get => _anchoredPosition;
            [MethodImpl(MethodImplOptions.NoInlining)]
            set { _anchoredPosition = value; localPosition = new Vector3(value.x, value.y, localPosition.z); }
        }
        public Vector2 sizeDelta { get; set; } = new(100, 100);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Rect rect => new(-sizeDelta.x * pivot.x, -sizeDelta.y * pivot.y, sizeDelta.x, sizeDelta.y);
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Started;
        public Behaviour() { }
        public Behaviour(nint pointer) : base(pointer) { }
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (gameObject.activeInHierarchy) Messages.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
        public bool isActiveAndEnabled => !Destroyed && _enabled && gameObject.activeInHierarchy;
    }

    public partial class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(nint pointer) : base(pointer) { }
    }

    public partial class ScriptableObject : Object
    {
        public ScriptableObject() { }
        public ScriptableObject(nint pointer) : base(pointer) { }
    }

    public sealed partial class CanvasGroup : Behaviour
    {
        private float _alpha = 1f;
        private bool _interactable = true;
        public CanvasGroup() { }
        public CanvasGroup(nint pointer) : base(pointer) { }
        public float alpha { get => _alpha; [MethodImpl(MethodImplOptions.NoInlining)] set => _alpha = value; }
        public bool interactable { get => _interactable; [MethodImpl(MethodImplOptions.NoInlining)] set => _interactable = value; }
        public bool blocksRaycasts { get; set; } = true;
    }

    /// <summary>Sends an engine message to a behaviour by name, as the engine does.</summary>
    internal static class Messages
    {
        private static readonly Dictionary<(System.Type, string), MethodInfo?> Cache = new();
        internal static void Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!Cache.TryGetValue((type, message), out var method))
            {
                for (var t = type; t is not null && method is null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null,
                        args.Select(a => a.GetType()).ToArray(), null);
                Cache[(type, message)] = method;
            }
            method?.Invoke(target, args);
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Clear = 12, Return = 13, Pause = 19, Escape = 27, Space = 32,
        Exclaim = 33, DoubleQuote = 34, Hash = 35, Dollar = 36, Percent = 37, Ampersand = 38, Quote = 39,
        LeftParen = 40, RightParen = 41, Asterisk = 42, Plus = 43, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        Colon = 58, Semicolon = 59, Less = 60, Equals = 61, Greater = 62, Question = 63, At = 64,
        LeftBracket = 91, Backslash = 92, RightBracket = 93, Caret = 94, Underscore = 95, BackQuote = 96,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        LeftCurlyBracket = 123, Pipe = 124, RightCurlyBracket = 125, Tilde = 126, Delete = 127,
        Keypad0 = 256, Keypad1, Keypad2, Keypad3, Keypad4, Keypad5, Keypad6, Keypad7, Keypad8, Keypad9,
        KeypadPeriod = 266, KeypadDivide = 267, KeypadMultiply = 268, KeypadMinus = 269, KeypadPlus = 270,
        KeypadEnter = 271, KeypadEquals = 272,
        UpArrow = 273, DownArrow = 274, RightArrow = 275, LeftArrow = 276,
        Insert = 277, Home = 278, End = 279, PageUp = 280, PageDown = 281,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, F13, F14, F15,
        Numlock = 300, CapsLock = 301, ScrollLock = 302, RightShift = 303, LeftShift = 304,
        RightControl = 305, LeftControl = 306, RightAlt = 307, LeftAlt = 308,
        RightCommand = 309, LeftCommand = 310, LeftWindows = 311, RightWindows = 312, AltGr = 313,
        Help = 315, Print = 316, SysReq = 317, Break = 318, Menu = 319,
        Mouse0 = 323, Mouse1, Mouse2, Mouse3, Mouse4, Mouse5, Mouse6,
        JoystickButton0 = 330,
    }

    public static partial class Input
    {
        internal static HashSet<KeyCode> Held = new(), Previous = new();
        public static bool GetKey(KeyCode key) => Held.Contains(key);
        public static bool GetKeyDown(KeyCode key) => Held.Contains(key) && !Previous.Contains(key);
        public static bool GetKeyUp(KeyCode key) => !Held.Contains(key) && Previous.Contains(key);
        public static bool anyKey => Held.Count > 0;
        public static bool anyKeyDown => Held.Any(k => !Previous.Contains(k));
        public static bool GetMouseButton(int button) => GetKey(KeyCode.Mouse0 + button);
        public static bool GetMouseButtonDown(int button) => GetKeyDown(KeyCode.Mouse0 + button);
        public static Vector3 mousePosition { get; set; }
    }

    public static partial class Time
    {
        public static int frameCount { get; internal set; }
        public static float timeScale { get; set; } = 1f;
        public static float unscaledDeltaTime { get; internal set; } = 1f / 60f;
        public static float deltaTime => unscaledDeltaTime * timeScale;
        public static float unscaledTime { get; internal set; }
        public static float time { get; internal set; }
        public static float realtimeSinceStartup => unscaledTime;
    }

    public static partial class Application
    {
        public static bool isFocused { get; internal set; } = true;
        public static bool isPlaying => true;
        public static string productName => "StandInGame";
        public static string version => "0";
        public static string dataPath { get; set; } = string.Empty;
        public static string streamingAssetsPath => Path.Combine(dataPath, "StreamingAssets");
    }

    public static partial class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public partial struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => default;
        public static Vector2 one => new(1, 1);
        public float magnitude => MathF.Sqrt(x * x + y * y);
        public Vector2 normalized => magnitude > 0 ? this / magnitude : zero;
        public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
        public static Vector2 operator -(Vector2 a) => new(-a.x, -a.y);
        public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
        public static Vector2 operator /(Vector2 a, float d) => new(a.x / d, a.y / d);
        public static bool operator ==(Vector2 a, Vector2 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
        public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0);
        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
        public override bool Equals(object? o) => o is Vector2 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public partial struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z = 0) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => default;
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);
        public static Vector3 right => new(1, 0, 0);
        public float magnitude => MathF.Sqrt(x * x + y * y + z * z);
        public float sqrMagnitude => x * x + y * y + z * z;
        public Vector3 normalized => magnitude > 0 ? this / magnitude : zero;
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object? o) => o is Vector3 v && v == this;
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public partial struct Quaternion
    {
        public float x, y, z, w;
        public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
        public static Quaternion identity => new(0, 0, 0, 1);
        private Vector3 _euler;
        public Vector3 eulerAngles => _euler;
        /// <summary>
        /// Only the Euler angles are kept; x, y, z and w stay at identity, unlike Unity, which
        /// computes the real rotation from the angles.
        /// </summary>
        public static Quaternion Euler(Vector3 euler) => new(0, 0, 0, 1) { _euler = euler };
        public static Quaternion Euler(float x, float y, float z) => Euler(new Vector3(x, y, z));
    }

    public partial struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
        public float xMin => x;
        public float yMin => y;
        public float xMax => x + width;
        public float yMax => y + height;
        public Vector2 center => new(x + width / 2, y + height / 2);
        public Vector2 size => new(width, height);
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    }

    public partial struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new(1, 1, 1);
        public static Color black => new(0, 0, 0);
        public static Color clear => new(0, 0, 0, 0);
    }

    public sealed partial class GUIStyleState { public Color textColor { get; set; } }

    public sealed partial class GUIStyle
    {
        public GUIStyle() { }
        /// <summary>
        /// Copies only font size, word wrap and rich text, while Unity's copy constructor copies
        /// every setting of the style.
        /// </summary>
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; wordWrap = other.wordWrap; richText = other.richText; }
        public int fontSize { get; set; }
        public bool wordWrap { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; } = new();
    }

    public sealed partial class GUISkin { public GUIStyle label { get; } = new(); }

    /// <summary>Immediate-mode GUI: nothing is drawn and no button is ever clicked.</summary>
    public static partial class GUI
    {
        public static GUISkin skin { get; } = new();
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static bool Button(Rect position, string text, GUIStyle style) => false;
    }
}
