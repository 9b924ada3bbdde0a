// Stand-in for the Unity engine (UnityEngine): objects, components, the frame loop, time, input and
// the value types the plug-ins call. Nothing is rendered; the host drives frames and prints the UI.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideAndDontSave = 61 }
    public enum FindObjectsSortMode { None, InstanceID }
    public enum KeyCode { None = 0, PageUp = 280, PageDown = 281, F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12 }

    public class Object
    {
        private static int nextInstanceId;
        private readonly int instanceId = ++nextInstanceId;
        internal bool destroyed;

        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => instanceId;

        // Like Unity, a destroyed object compares equal to null and tests false.
        public static implicit operator bool(Object value) => value is not null && !value.destroyed;
        public static bool operator ==(Object a, Object b) => a is null || a.destroyed ? b is null || b.destroyed : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => instanceId;

        /// <summary>
        /// Does nothing, since LoadScene here destroys no objects.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static void Destroy(Object target)
        {
            // Tears the object down at once; Unity delays the actual destruction until after the
            // current Update loop, so the object stays usable until then.
            if (target is null || target.destroyed) return;
            if (target is GameObject gameObject)
            {
                foreach (Transform child in gameObject.transform.children.ToList()) Destroy(child.gameObject);
                foreach (Component component in gameObject.components.ToList()) Destroy(component);
                gameObject.transform.SetParent(null, false);
                GameObject.All.Remove(gameObject);
            }
            else if (target is Component component)
            {
                if (component is Behaviour behaviour)
                {
                    // OnDisable is sent even to a behaviour that is already disabled or inactive;
                    // Unity sends it only to one that is enabled and active.
                    behaviour.SendMessage("OnDisable");
                    behaviour.SendMessage("OnDestroy");
                }
                component.gameObject.components.Remove(component);
            }
            target.destroyed = true;
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
            => GameObject.All.Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<T>()).ToArray();
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name) : this(name, Array.Empty<Type>()) { }

        public GameObject(string name, params Type[] componentTypes)
        {
            this.name = name;
            All.Add(this);
            bool rect = componentTypes.Contains(typeof(RectTransform));
            transform = rect ? new RectTransform() : new Transform();
            transform.Attach(this);
            foreach (Type type in componentTypes.Where(t => t != typeof(RectTransform))) AddComponent(type);
        }

        public Transform transform { get; private set; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value) => activeSelf = value;

        /// <summary>
        /// Matches the whole name only; Unity also accepts a path such as "Parent/Child".
        /// </summary>
        public static GameObject Find(string name) => All.FirstOrDefault(o => o.name == name && o.activeInHierarchy);

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.Attach(this);
            // Awake runs even when the object is inactive and no OnEnable is sent; Unity defers
            // Awake until the object is active and follows it with OnEnable.
            if (component is Behaviour behaviour) behaviour.SendMessage("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public Component GetComponent(string typeName) => components.FirstOrDefault(c => c.GetType().Name == typeName);
        public bool TryGetComponent<T>(out T component) => (component = GetComponent<T>()) != null;
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            name = owner.name;
            owner.components.Add(this);
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(string typeName) => gameObject.GetComponent(typeName);
        public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    }

    public class Behaviour : Component
    {
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool started;
        public bool enabled { get; set; } = true;

        // Unity calls its messages (Awake, Start, Update, ...) by name, whatever their access; each is looked up once per type.
        internal void SendMessage(string message)
        {
            if (!Messages.TryGetValue((GetType(), message), out MethodInfo method))
            {
                for (Type type = GetType(); method == null && type != null && type != typeof(Behaviour); type = type.BaseType)
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(GetType(), message)] = method;
            }
            if (method == null) return;
            try { method.Invoke(this, null); }
            catch (TargetInvocationException exception) { Console.WriteLine("[Error  :Unity] " + exception.InnerException); }
        }
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();
        public Transform parent { get; private set; }
        /// <summary>
        /// A plain stored value: it does not follow the parent, and SetParent ignores
        /// worldPositionStays; in Unity it is the world position derived from the hierarchy.
        /// </summary>
        public Vector3 position { get; set; }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.children.Remove(this);
            parent = newParent;
            newParent?.children.Add(this);
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }
        public Vector2 anchorMax { get; set; }
        public Vector2 pivot { get; set; }
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; }
    }

    /// <summary>The frame loop the host drives: Start once, then Update, LateUpdate and OnGUI.</summary>
    public static class PlayerLoop
    {
        public static void RunFrame(float deltaTime)
        {
            Time.Advance(deltaTime);
            // Each message goes once per frame; Unity calls OnGUI several times per frame, once
            // per GUI event such as layout and repaint.
            foreach (string message in new[] { "Update", "LateUpdate", "OnGUI" })
            {
                foreach (Behaviour behaviour in LiveBehaviours())
                {
                    if (!behaviour.started)
                    {
                        behaviour.started = true;
                        behaviour.SendMessage("Start");
                    }
                    behaviour.SendMessage(message);
                }
            }
            Input.EndFrame();
        }

        private static List<Behaviour> LiveBehaviours()
            => GameObject.All.ToList().Where(o => o.activeInHierarchy).SelectMany(o => o.components.OfType<Behaviour>())
                .Where(b => b.enabled && !b.destroyed).ToList();
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup => unscaledTime;
        internal static void Advance(float seconds) { deltaTime = seconds; unscaledTime += seconds; }
    }

    public static class Input
    {
        private static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>Called by the host: the key goes down in the next frame.</summary>
        public static void Press(KeyCode key) => pressed.Add(key);
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
        /// <summary>
        /// Same as GetKeyDown: a key counts as held only in the frame after Press, while Unity's
        /// GetKey stays true for as long as the key is down.
        /// </summary>
        public static bool GetKey(KeyCode key) => pressed.Contains(key);
        internal static void EndFrame() => pressed.Clear();
    }

    public static class Screen
    {
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = "";
    }

    public static class Mathf
    {
        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
        public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static float Min(float a, float b) => Math.Min(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        public static int CeilToInt(float value) => (int)Math.Ceiling(value);
        public static int RoundToInt(float value) => (int)Math.Round(value, MidpointRounding.ToEven);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0, 0);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 zero => new Vector3(0, 0, 0);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)Math.Sqrt(sqrMagnitude);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    }

    /// <summary>A contact between two objects: the other object and the impulse of the hit.</summary>
    public sealed class Collision
    {
        public GameObject gameObject { get; set; }
        public Vector3 impulse { get; set; }
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) { this.r = r; this.g = g; this.b = b; this.a = a; }
        public static Color white => new Color(1, 1, 1);
        public static Color red => new Color(1, 0, 0);
    }

    public static class ColorUtility
    {
        public static bool TryParseHtmlString(string text, out Color color)
        {
            color = Color.white;
            // Only #RRGGBB and #RRGGBBAA are read; Unity also accepts #RGB, #RGBA and colour names
            // such as "red".
            if (string.IsNullOrEmpty(text) || text[0] != '#' || (text.Length != 7 && text.Length != 9)) return false;
            if (!uint.TryParse(text.Substring(1), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint value)) return false;
            if (text.Length == 7) value = value << 8 | 0xFF;
            color = new Color((value >> 24 & 0xFF) / 255f, (value >> 16 & 0xFF) / 255f, (value >> 8 & 0xFF) / 255f, (value & 0xFF) / 255f);
            return true;
        }

        public static string ToHtmlStringRGB(Color color)
        {
            int Channel(float value) => Mathf.Clamp(Mathf.RoundToInt(value * 255f), 0, 255);
            return Channel(color.r).ToString("X2") + Channel(color.g).ToString("X2") + Channel(color.b).ToString("X2");
        }
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum FilterMode { Point, Bilinear }
    public enum TextureWrapMode { Repeat, Clamp }

    public class Texture : Object
    {
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        private readonly Color[] pixels;
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; pixels = new Color[width * height]; }
        public int width { get; }
        public int height { get; }
        public void SetPixel(int x, int y, Color color) => pixels[y * width + x] = color;
        /// <summary>
        /// Apply does nothing and Sprite.Create keeps neither the texture nor the rect, so pixels
        /// set here are never used.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite();
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
    public enum TextClipping { Overflow, Clip }

    public sealed class Font : Object
    {
        public static event Action<Font> textureRebuilt;
        public bool dynamic { get; private set; }
        public int fontSize { get; private set; } = 16;
        /// <summary>
        /// A fixed 1.15 times the size; Unity reads the line height from the font's data.
        /// </summary>
        public int lineHeight => Mathf.CeilToInt(fontSize * 1.15f);

        public static Font CreateDynamicFontFromOSFont(string[] fontNames, int size)
            => new Font { name = fontNames.FirstOrDefault() ?? "", dynamic = true, fontSize = size };

        /// <summary>
        /// Does nothing, and textureRebuilt is never raised here, unlike Unity, which raises it
        /// when the font texture is rebuilt.
        /// </summary>
        public void RequestCharactersInTexture(string characters, int size, FontStyle style) { }
    }

    public static class Resources
    {
        private static readonly Dictionary<string, Object> builtins = new Dictionary<string, Object>();

        public static T GetBuiltinResource<T>(string path) where T : Object
        {
            if (typeof(T) != typeof(Font)) return null;
            if (!builtins.TryGetValue(path, out Object font)) builtins[path] = font = Font.CreateDynamicFontFromOSFont(new[] { path }, 16);
            return (T)font;
        }
    }

    public struct TextGenerationSettings
    {
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public bool richText;
        public HorizontalWrapMode horizontalOverflow;
    }

    /// <summary>Measures text as if every character were half as wide as the font size.</summary>
    public sealed class TextGenerator
    {
        public float GetPreferredWidth(string text, TextGenerationSettings settings)
            => (text?.Length ?? 0) * Math.Max(1, settings.fontSize) * 0.5f;
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        public bool pixelPerfect { get; set; }
    }

    public sealed class CanvasRenderer : Component { }

    // Immediate-mode GUI: present for code that draws nothing in the built plug-ins.
    public sealed class GUIStyleState { public Color textColor; }

    public sealed class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment; clipping = other.clipping; richText = other.richText; normal.textColor = other.normal.textColor; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public TextClipping clipping { get; set; }
        public bool richText { get; set; }
        public GUIStyleState normal { get; } = new GUIStyleState();
    }

    public sealed class GUISkin { public GUIStyle label { get; } = new GUIStyle(); }

    public static class GUI
    {
        public static Color color { get; set; } = Color.white;
        public static GUISkin skin { get; } = new GUISkin();
        public static void DrawTexture(Rect position, Texture image) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        public int handle { get; internal set; }
        public override int GetHashCode() => handle;
    }

    public static class SceneManager
    {
        private static Scene active;
        public static event UnityEngine.Events.UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static Scene GetActiveScene() => active;

        /// <summary>Called by the host: makes a new scene active and raises sceneLoaded.</summary>
        public static void LoadScene(string sceneName)
        {
            // The scene changes and sceneLoaded fires inside this call, with no object destroyed;
            // Unity finishes the load in a later frame and destroys the previous scene's objects
            // not kept by DontDestroyOnLoad.
            active = new Scene { handle = active.handle + 1 };
            sceneLoaded?.Invoke(active, LoadSceneMode.Single);
        }
    }
}
