/*
 * Stand-in for the Unity engine (UnityEngine): a plain replacement with only what the mod calls.
 * GameObjects hold components, AddComponent runs Awake, Engine.Step plays one frame (advances
 * Time.time and calls Update on live behaviours), transforms keep parents and children, vectors
 * and colours do real maths and textures hold pixels. Nothing is rendered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public record struct Vector2(float x, float y)
    {
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public override string ToString() => $"({x:F2}, {y:F2})";
    }

    public record struct Vector3(float x, float y, float z)
    {
        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public float sqrMagnitude => x * x + y * y + z * z;
        public float magnitude => (float)System.Math.Sqrt(sqrMagnitude);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new Color(1f, 1f, 1f, 1f);
    }

    public record struct Rect(float x, float y, float width, float height)
    {
        public Vector2 size => new Vector2(width, height);
    }

    public class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
    }

    public static class Mathf
    {
        public static int Max(int a, int b) => a > b ? a : b;
        public static int FloorToInt(float f) => (int)System.Math.Floor(f);
    }

    public static class Time
    {
        public static float time;
    }

    /// <summary>The stand-in's player loop: the host steps frames with it.</summary>
    public static class Engine
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();

        /// <summary>Plays one frame: advances Time.time, then calls Update on every enabled, active behaviour.</summary>
        public static void Step(float deltaTime)
        {
            Time.time += deltaTime;
            foreach (MonoBehaviour b in Live.ToArray())
                if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "Update");
        }

        /// <summary>Forgets every live behaviour, as a fresh start of the game would.</summary>
        public static void Reset() { Live.Clear(); }

        internal static void Call(MonoBehaviour b, string message)
        {
            b.GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, System.Type.EmptyTypes, null)?.Invoke(b, null);
        }
    }

    public enum HideFlags { None = 0, HideAndDontSave = 61 }

    public class Object
    {
        public HideFlags hideFlags;

        /// <summary>
        /// This does nothing here, while in Unity it keeps the object alive when a new scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// This destroys at once and runs OnDestroy during the call, while Unity waits until the
        /// end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj is GameObject go) go.Kill();
            else if (obj is Component c) c.gameObject.Remove(c);
        }
    }

    public class GameObject : Object
    {
        public string name;
        private readonly List<Component> _components = new List<Component>();
        private bool _destroyed;

        public Transform transform { get; }
        public GameObject gameObject => this;
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && !_destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params System.Type[] components)
        {
            this.name = name;
            transform = (Transform)AddComponent(components.Contains(typeof(RectTransform)) ? typeof(RectTransform) : typeof(Transform));
            foreach (System.Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public void SetActive(bool value) { activeSelf = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(System.Type type)
        {
            var c = (Component)System.Activator.CreateInstance(type, true);
            c.gameObject = this;
            _components.Add(c);
            // Awake runs even when the object is inactive, unlike Unity, which holds Awake back
            // until the object is first activated; OnEnable and Start never run in this stub.
            if (c is MonoBehaviour b) { Engine.Live.Add(b); Engine.Call(b, "Awake"); }
            return c;
        }

        public T GetComponent<T>() => _components.OfType<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            if (includeInactive || activeInHierarchy)
            {
                found.AddRange(_components.OfType<T>());
                foreach (Transform child in transform.Children) found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            }
            return found.ToArray();
        }

        internal void Remove(Component c)
        {
            _components.Remove(c);
            if (c is MonoBehaviour b && Engine.Live.Remove(b)) Engine.Call(b, "OnDestroy");
        }

        internal void Kill()
        {
            _destroyed = true;
            transform.SetParent(null, false);
            foreach (Transform child in transform.Children.ToArray()) child.gameObject.Kill();
            foreach (Component c in _components.ToArray()) if (c is MonoBehaviour) Remove(c);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public string name => gameObject.name;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        public Vector3 position;
        public Transform parent { get; private set; }
        public int childCount => Children.Count;

        public Transform GetChild(int index) => Children[index];
        public int GetSiblingIndex() => parent == null ? 0 : parent.Children.IndexOf(this);
        public void SetAsLastSibling() { if (parent != null) { parent.Children.Remove(this); parent.Children.Add(this); } }

        /// <summary>
        /// worldPositionStays is ignored and position is left as it is, while Unity adjusts the
        /// local position so that the world position holds when the flag is true.
        /// </summary>
        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin, anchorMax, pivot, anchoredPosition, sizeDelta, offsetMin, offsetMax;
        /// <summary>
        /// The size comes from sizeDelta alone, while Unity works it out from the anchors and the
        /// parent's size as well.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture
    {
        public int width { get; }
        public int height { get; }
        internal readonly Color[] Pixels;
        protected Texture(int width, int height) { this.width = width; this.height = height; Pixels = new Color[width * height]; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : base(width, height) { }

        public Color[] GetPixels() => (Color[])Pixels.Clone();
        public void SetPixels(Color[] colors) { colors.CopyTo(Pixels, 0); }
        public void Apply() { }

        /// <summary>Raw RGBA32 bytes, four a pixel, rows from the bottom up.</summary>
        public void LoadRawTextureData(byte[] data)
        {
            for (int i = 0; i < Pixels.Length; i++)
                Pixels[i] = new Color(data[4 * i] / 255f, data[4 * i + 1] / 255f, data[4 * i + 2] / 255f, data[4 * i + 3] / 255f);
        }

        /// <summary>Copies a block of RenderTexture.active into this texture at (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            RenderTexture src = RenderTexture.active;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                    Pixels[destX + x + (destY + y) * width] = src.Pixels[(int)source.x + x + ((int)source.y + y) * src.width];
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active;
        private RenderTexture(int width, int height) : base(width, height) { }
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format) => new RenderTexture(width, height);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// This copies pixel for pixel with no scaling, so a source with more pixels than dest
        /// throws; Unity stretches the source to fit dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { source.Pixels.CopyTo(dest.Pixels, 0); }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect textureRect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, while Unity keeps it on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, textureRect = rect };
    }

    public class Font : Object
    {
        /// <summary>
        /// This ignores the font name and size, unlike Unity, which loads that system font.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new Font();
    }

    public enum TextAnchor { UpperLeft, MiddleLeft }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> _listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void Invoke() { foreach (UnityAction a in _listeners.ToArray()) a(); }
    }
}
