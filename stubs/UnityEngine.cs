// Stand-in for the Unity engine as the plug-in uses it (UnityEngine, UnityEngine.UI, TMPro):
// a registry of live objects, game objects with components and rect transforms, colours, keys,
// and the frame's input, which the host sets each frame. Nothing is rendered.
using Il2CppInterop.Runtime;

namespace UnityEngine
{
    public enum FindObjectsInactive
    {
        Exclude,
        Include,
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID,
    }

    public class Object : Il2CppObjectBase
    {
        private static readonly List<Object> Live = new();

        public Object() => Live.Add(this);

        public string name = "";

        internal virtual bool Active => true;

        /// <summary>
        /// sortMode is ignored here, so results come in creation order; Unity sorts by instance ID
        /// when InstanceID is passed. Inactive objects are left out unless Include is passed.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
            where T : Object =>
            Live.OfType<T>().Where(o => findObjectsInactive == FindObjectsInactive.Include || o.Active).ToArray();

        public static T[] FindObjectsOfType<T>() where T : Object =>
            FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    }

    public sealed class GameObject : Object
    {
        private readonly List<Component> _components = new();

        public GameObject(string name)
        {
            this.name = name;
            // Every game object here gets a RectTransform, while a new GameObject in Unity gets a
            // plain Transform.
            transform = AddComponent<RectTransform>();
        }

        public Transform transform { get; }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject!.activeInHierarchy);

        internal override bool Active => activeInHierarchy;

        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            _components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : Component => _components.OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        /// <summary>Null for a component the host made on its own.</summary>
        public GameObject? gameObject { get; internal set; }

        public Transform transform => gameObject!.transform;

        internal override bool Active => gameObject == null || gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Component
    {
    }

    public class Transform : Component
    {
        public Transform? parent { get; private set; }

        public void SetParent(Transform parent, bool worldPositionStays) => this.parent = parent;
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchoredPosition { get; set; }

        public Vector2 sizeDelta { get; set; }

        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
    }

    public enum RenderMode
    {
        ScreenSpaceOverlay,
        ScreenSpaceCamera,
        WorldSpace,
    }

    public sealed class Canvas : Component
    {
        public RenderMode renderMode { get; set; }

        public int sortingOrder { get; set; }
    }

    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }

        public static Color white => new(1f, 1f, 1f, 1f);
    }

    public struct Vector2
    {
        public float x, y;

        public Vector2(float x, float y)
        {
            this.x = x;
            this.y = y;
        }

        public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);

        public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
    }

    public enum KeyCode
    {
        None, Backspace, Tab, Return, Escape, Space, Delete,
        UpArrow, DownArrow, RightArrow, LeftArrow,
        F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
        RightShift, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt,
    }

    public static class Time
    {
        /// <summary>Moved on by the host after each frame.</summary>
        public static int frameCount { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed size here, whereas Unity reports the real screen resolution.
        /// </summary>
        public static int width => 1920;

        public static int height => 1080;
    }

    /// <summary>This frame's input; the host calls Frame before the game's update.</summary>
    public static class Input
    {
        private static HashSet<KeyCode> _keys = new();
        private static bool _mouse;
        private static bool _mouseBefore;

        public static string inputString { get; private set; } = "";

        /// <summary>Screen pixels, origin bottom-left.</summary>
        public static Vector3 mousePosition { get; private set; }

        /// <summary>
        /// This is true on every frame the key is in the host's set, the same as GetKey; in Unity
        /// it is true only on the frame the key is first pressed.
        /// </summary>
        public static bool GetKeyDown(KeyCode key) => _keys.Contains(key);

        public static bool GetKey(KeyCode key) => _keys.Contains(key);

        public static bool GetMouseButton(int button) => button == 0 && _mouse;

        public static bool GetMouseButtonDown(int button) => button == 0 && _mouse && !_mouseBefore;

        /// <summary>
        /// Host side: the keys that go down this frame (held during it), the text typed, and
        /// whether the left button is held, and where.
        /// </summary>
        public static void Frame(IEnumerable<KeyCode> keys, string typed, bool mouseHeld, Vector3 mouse)
        {
            _keys = new HashSet<KeyCode>(keys);
            inputString = typed;
            _mouseBefore = _mouse;
            _mouse = mouseHeld;
            mousePosition = mouse;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Component
    {
        public Color color { get; set; } = Color.white;
    }

    public sealed class Image : Graphic
    {
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; } = 36f;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }
}
