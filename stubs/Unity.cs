// Stand-in for the Unity engine and its UI (host): objects, hierarchy, rect layout and measured texts,
// with Unity's rules that the mod rests on. No rendering; Destroy acts at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        string objectName;
        public virtual string name { get => objectName; set => objectName = value; }

        // A destroyed object compares equal to null, as in Unity.
        static bool Dead(Object o) => o is null || o.destroyed;
        public static bool operator ==(Object a, Object b) => ReferenceEquals(a, b) || Dead(a) && Dead(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object o) => o is Object other && this == other;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Copies the whole hierarchy with its components; fields that point inside it point to the copies,
        /// C# event handlers and runtime listeners are left behind.</summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
            => Copy(original, parent);
        public static T Instantiate<T>(T original) where T : Object => Copy(original, null);

        static T Copy<T>(T original, Transform parent) where T : Object
        {
            var map = new Dictionary<Object, Object>();
            var go = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = CopyTree(go, map);
            foreach (var o in map.Values) Relink(o, map);
            copy.transform.SetParent(parent, false);
            return (T)map[original];
        }

        static GameObject CopyTree(GameObject go, Dictionary<Object, Object> map)
        {
            var g = (GameObject)go.MemberwiseClone();
            g.components = new List<Component>();
            map[go] = g;
            foreach (var c in go.components)
            {
                var k = (Component)c.MemberwiseClone();
                k.gameObject = g;
                g.components.Add(k);
                map[c] = k;
            }
            g.transform.children = new List<Transform>();
            g.transform.parentTransform = null;
            foreach (var child in go.transform.children)
                CopyTree(child.gameObject, map).transform.SetParent(g.transform, false);
            return g;
        }

        static void Relink(Object o, Dictionary<Object, Object> map)
        {
            for (var t = o.GetType(); t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (typeof(Delegate).IsAssignableFrom(f.FieldType)) f.SetValue(o, null);
                    else if (typeof(UnityEvent).IsAssignableFrom(f.FieldType)) f.SetValue(o, Activator.CreateInstance(f.FieldType));
                    else if (f.GetValue(o) is Object v && map.TryGetValue(v, out var copy)) f.SetValue(o, copy);
                }
        }

        /// <summary>
        /// Destroy removes the object at once in this stub, unlike Unity, which only marks it and
        /// removes it at the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        /// <summary>Removes a GameObject with its children, or one component, running OnDestroy.</summary>
        public static void DestroyImmediate(Object obj)
        {
            if (Dead(obj)) return;
            if (obj is GameObject g)
            {
                g.transform.SetParent(null, false);
                Kill(g);
            }
            else if (obj is Component c)
            {
                c.gameObject.components.Remove(c);
                Finish(c);
            }
            else obj.destroyed = true;
        }

        static void Kill(GameObject g)
        {
            g.destroyed = true;
            foreach (var child in g.transform.children.ToArray()) Kill(child.gameObject);
            foreach (var c in g.components.ToArray()) Finish(c);
        }

        static void Finish(Component c)
        {
            c.destroyed = true;
            c.GetType().GetMethod("OnDestroy", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> components = new List<Component>();
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public Transform transform => (Transform)components[0];

        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            Attach(components.Contains(typeof(RectTransform)) ? new RectTransform() : new Transform());
            foreach (var type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) Attach((Component)Activator.CreateInstance(type));
        }

        /// <summary>
        /// Only the flag changes in this stub; Unity also calls OnEnable or OnDisable on the
        /// object's components when its active state in the hierarchy changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T AddComponent<T>() where T : Component, new() => (T)Attach(new T());

        // Awake runs when the component is added.
        Component Attach(Component c)
        {
            c.gameObject = this;
            components.Add(c);
            // Awake runs here even on an inactive object, and nothing else follows; Unity calls
            // Awake only once the object is active, then OnEnable, then Start before the first
            // Update, none of which this stub calls.
            c.GetType().GetMethod("Awake", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(c, null);
            return c;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        /// <summary>This object's components and its children's, depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !t.gameObject.activeSelf) return;
            found.AddRange(t.gameObject.components.OfType<T>());
            foreach (var child in t.children) Collect(child, includeInactive, found);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public class Transform : Component
    {
        internal List<Transform> children = new List<Transform>();
        internal Transform parentTransform;
        public Vector3 localScale { get; set; } = Vector3.one;
        public Transform parent => parentTransform;
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// worldPositionStays is ignored here, so local position and size stay as they are; Unity,
        /// given true, adjusts them so the world position is kept.
        /// </summary>
        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (parent == parentTransform) return;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
        }

        public void SetAsLastSibling()
        {
            if (parentTransform == null) return;
            parentTransform.children.Remove(this);
            parentTransform.children.Add(this);
        }

        /// <summary>A direct child by name, or a "a/b" path of them.</summary>
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (var part in path.Split('/'))
                if ((t = t.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return t;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        /// <summary>The rect in local space: sizeDelta plus the anchors' share of the parent's size.</summary>
        public Rect rect
        {
            get
            {
                var p = parent is RectTransform prt ? prt.rect : new Rect(0, 0, 0, 0);
                var w = sizeDelta.x + p.width * (anchorMax.x - anchorMin.x);
                var h = sizeDelta.y + p.height * (anchorMax.y - anchorMin.y);
                return new Rect(-pivot.x * w, -pivot.y * h, w, h);
            }
        }

        // The corners relative to the anchors; setting one moves anchoredPosition and sizeDelta.
        public Vector2 offsetMin
        {
            get => new Vector2(anchoredPosition.x - sizeDelta.x * pivot.x, anchoredPosition.y - sizeDelta.y * pivot.y);
            set
            {
                var d = value - offsetMin;
                sizeDelta = new Vector2(sizeDelta.x - d.x, sizeDelta.y - d.y);
                anchoredPosition += new Vector2(d.x * (1 - pivot.x), d.y * (1 - pivot.y));
            }
        }

        public Vector2 offsetMax
        {
            get => new Vector2(anchoredPosition.x + sizeDelta.x * (1 - pivot.x), anchoredPosition.y + sizeDelta.y * (1 - pivot.y));
            set
            {
                var d = value - offsetMax;
                sizeDelta = new Vector2(sizeDelta.x + d.x, sizeDelta.y + d.y);
                anchoredPosition += new Vector2(d.x * pivot.x, d.y * pivot.y);
            }
        }
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) { this.x = x; this.y = y; }
        public static Vector2 zero => new Vector2(0f, 0f);
        public static Vector2 one => new Vector2(1f, 1f);
        public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
        public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
        public override string ToString() => $"({x:0.#}, {y:0.#})";
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static Vector3 one => new Vector3(1f, 1f, 1f);
    }

    public struct Rect
    {
        public float x, y, width, height;
        public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    }

    public struct Color32
    {
        public byte r, g, b, a;
        public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;
    }

    public enum TextureFormat { RGBA32 }
    public enum FilterMode { Bilinear }
    public enum TextureWrapMode { Clamp }

    /// <summary>Keeps its pixels in memory, also after Apply.</summary>
    public sealed class Texture2D : Object
    {
        Color32[] pixels;
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }

        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            pixels = new Color32[width * height];
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        /// <summary>
        /// Apply does nothing here, and the pixels stay readable even with makeNoLongerReadable
        /// true, unlike Unity, where reading them after that throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// rect, pivot and pixelsPerUnit are dropped in this stub; Unity's Sprite keeps them and
        /// exposes them as its rect, pivot and pixelsPerUnit.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture };
    }

    public sealed class Canvas : Behaviour
    {
        public static void ForceUpdateCanvases() { }   // Layout is computed on read here.
    }

    public enum KeyCode { Escape, F9 }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> pressed = new HashSet<KeyCode>();
        /// <summary>True in the frame the key was pressed.</summary>
        public static bool GetKeyDown(KeyCode key) => pressed.Contains(key);
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (var call in listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Sprite overrideSprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public enum HorizontalWrapMode { Wrap, Overflow }

    /// <summary>Measures its text: a plain width per character (CJK wider), wrapped in the rect's width.</summary>
    public class Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public int fontSize { get; set; } = 14;
        public HorizontalWrapMode horizontalOverflow { get; set; }

        float CharWidth(char c) => fontSize * (c >= '\u2E80' ? 1f : 0.55f);
        public float preferredWidth => (text ?? "").Split('\n').Max(line => line.Sum(CharWidth));

        public float preferredHeight
        {
            get
            {
                float wrapWidth = horizontalOverflow == HorizontalWrapMode.Wrap && transform is RectTransform rt ? rt.rect.width : float.MaxValue;
                int lines = 0;
                foreach (var line in (text ?? "").Split('\n'))
                {
                    lines++;
                    float x = 0f;
                    foreach (var c in line)
                    {
                        // This stub breaks a line at whatever character no longer fits, whereas
                        // Unity's Text wraps at spaces between words and splits a word only when
                        // it is too long for a line by itself.
                        if (x > 0f && x + CharWidth(c) > wrapWidth) { lines++; x = 0f; }
                        x += CharWidth(c);
                    }
                }
                // Each line counts as 1.2 times fontSize here; Unity takes line height from the
                // font's metrics and the Text's lineSpacing.
                return lines * fontSize * 1.2f;
            }
        }
    }

    public class LayoutElement : MonoBehaviour
    {
        public bool ignoreLayout { get; set; }
    }
}
