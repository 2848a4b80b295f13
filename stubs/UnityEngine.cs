// Plain stand-in for Unity (UnityEngine and its modules): a GameObject/Component tree, materials
// that keep their properties, meshes, asset bundles, and a frame step that the host calls in place
// of the engine's player loop. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags
    {
        None = 0,
        HideAndDontSave = 61,
    }

    public class Object
    {
        private static readonly List<Object> s_live = new List<Object>();
        private bool m_destroyed;

        protected Object()
        {
            s_live.Add(this);
        }

        public string name { get; set; }
        public HideFlags hideFlags { get; set; }

        /// <summary>As in Unity, a destroyed object compares equal to null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.m_destroyed;
            bool bNull = b is null || b.m_destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && m_destroyed;
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Destroys at once; the engine would wait for the end of the frame.</summary>
        public static void Destroy(Object obj) => DestroyImmediate(obj);

        public static void DestroyImmediate(Object obj)
        {
            if (obj == null)
                return;
            obj.m_destroyed = true;
            s_live.Remove(obj);
            obj.OnDestroyed();
        }

        /// <summary>
        /// Returns every live object of type T, including components on inactive GameObjects and
        /// assets such as shaders and meshes, unlike Unity, whose FindObjectsOfType skips inactive
        /// objects and assets by default.
        /// </summary>
        public static T[] FindObjectsOfType<T>() where T : Object => s_live.OfType<T>().ToArray();

        private protected virtual void OnDestroyed() { }
    }

    public class GameObject : Object
    {
        private readonly List<Component> m_components = new List<Component>();
        private bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = AddComponent<Transform>();
        }

        public Transform transform { get; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag, unlike Unity, which also calls OnEnable or OnDisable on the object's
        /// enabled behaviours when the active state changes.
        /// </summary>
        public void SetActive(bool value) => m_activeSelf = value;

        public T AddComponent<T>() where T : Component
        {
            var component = (T)Activator.CreateInstance(typeof(T), nonPublic: true);
            component.Attach(this);
            m_components.Add(component);
            return component;
        }

        public T GetComponent<T>() where T : class => m_components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive) where T : class
        {
            if (!includeInactive && !m_activeSelf)
                return;
            found.AddRange(m_components.OfType<T>());
            foreach (Transform child in transform.Children)
                child.gameObject.Collect(found, includeInactive);
        }

        internal void RemoveComponent(Component component) => m_components.Remove(component);

        internal IEnumerable<Component> Components => m_components;

        private protected override void OnDestroyed()
        {
            foreach (Transform child in transform.Children.ToArray())
                DestroyImmediate(child.gameObject);
            transform.SetParent(null, false);
            foreach (Component component in m_components.ToArray())
                DestroyImmediate(component);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; private set; }
        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
            // The name is copied once here, unlike Unity, where a component's name always reads
            // its GameObject's name, so renaming the GameObject later leaves this component's name
            // unchanged.
            name = owner.name;
        }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();

        private protected override void OnDestroyed()
        {
            gameObject.RemoveComponent(this);
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>Keeps a parent and children; poses are stored as given, with no hierarchy maths.</summary>
    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 position { get; set; }
        public Quaternion rotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            // worldPositionStays is ignored and position keeps its stored value either way, unlike
            // Unity, where false keeps the local pose so the world position moves with the new
            // parent.
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }
    }

    public class Renderer : Component
    {
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode { get; set; } = Rendering.ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public int sortingOrder { get; set; }

        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        /// <summary>
        /// Bounds change only through RecalculateBounds in this stub, unlike Unity, where assigning
        /// triangles also recalculates the bounds.
        /// </summary>
        public int[] triangles { get; set; } = new int[0];
        public Bounds bounds { get; private set; }

        public void RecalculateBounds()
        {
            if (vertices.Length == 0)
                return;
            var min = new Vector3(vertices.Min(v => v.x), vertices.Min(v => v.y), vertices.Min(v => v.z));
            var max = new Vector3(vertices.Max(v => v.x), vertices.Max(v => v.y), vertices.Max(v => v.z));
            bounds = new Bounds((min + max) / 2f, max - min);
        }
    }

    public class Shader : Object
    {
        public Shader(string name, params string[] properties)
        {
            this.name = name;
            Properties = properties;
        }

        public IReadOnlyList<string> Properties { get; }
    }

    /// <summary>Keeps its colours, ints and keywords; copying a material copies all of them.</summary>
    public class Material : Object
    {
        private readonly Dictionary<string, Color> m_colors;
        private readonly Dictionary<string, int> m_ints;
        private readonly HashSet<string> m_keywords;

        public Material(Shader shader)
        {
            this.shader = shader;
            m_colors = new Dictionary<string, Color>();
            m_ints = new Dictionary<string, int>();
            m_keywords = new HashSet<string>();
        }

        public Material(Material source)
        {
            shader = source.shader;
            renderQueue = source.renderQueue;
            m_colors = new Dictionary<string, Color>(source.m_colors);
            m_ints = new Dictionary<string, int>(source.m_ints);
            m_keywords = new HashSet<string>(source.m_keywords);
        }

        public Shader shader { get; }
        public int renderQueue { get; set; } = 2000;

        public bool HasProperty(string property) => shader != null && shader.Properties.Contains(property);
        public void SetColor(string property, Color value) => m_colors[property] = value;
        public Color GetColor(string property) => m_colors.TryGetValue(property, out Color value) ? value : default;
        public void SetInt(string property, int value) => m_ints[property] = value;
        public int GetInt(string property) => m_ints.TryGetValue(property, out int value) ? value : 0;
        public void EnableKeyword(string keyword) => m_keywords.Add(keyword);
        public void DisableKeyword(string keyword) => m_keywords.Remove(keyword);
    }

    /// <summary>The engine's asset bundles are built by the editor and can't be read here: any
    /// non-empty data gives a bundle holding one see-through shader.</summary>
    public class AssetBundle : Object
    {
        private readonly Object[] m_assets;

        private AssetBundle(Object[] assets) { m_assets = assets; }

        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            if (binary == null || binary.Length == 0)
                return null;
            return new AssetBundle(new Object[] {
                new Shader("PipeTerrainIgnore/Xray", "_Color", "_SrcBlend", "_DstBlend", "_Cull", "_ZWrite", "_ZTest")
            });
        }

        public T[] LoadAllAssets<T>() where T : Object => m_assets.OfType<T>().ToArray();

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
            {
                foreach (Object asset in m_assets)
                    DestroyImmediate(asset);
            }
        }
    }

    public class AudioSource : Behaviour
    {
        public int PlayCount { get; private set; }

        /// <summary>
        /// Only counts calls, unlike Unity, which starts playing the source's clip.
        /// </summary>
        public void Play() => PlayCount++;
    }

    public struct Color
    {
        public float r;
        public float g;
        public float b;
        public float a;

        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0f, 0f, 0f);
        public static Vector3 one => new Vector3(1f, 1f, 1f);
        public static Vector3 up => new Vector3(0f, 1f, 0f);
        public static Vector3 forward => new Vector3(0f, 0f, 1f);
        public float magnitude => (float)Math.Sqrt(Dot(this, this));

        public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
        public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
        public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
        public static bool operator ==(Vector3 a, Vector3 b) => (a - b).magnitude < 1e-5f;
        public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
        public override bool Equals(object other) => other is Vector3 v && this == v;
        public override int GetHashCode() => x.GetHashCode() ^ y.GetHashCode() << 2 ^ z.GetHashCode() >> 2;
        public override string ToString() => $"({x:F2}, {y:F2}, {z:F2})";
    }

    public struct Quaternion
    {
        public float x;
        public float y;
        public float z;
        public float w;

        public Quaternion(float x, float y, float z, float w)
        {
            this.x = x;
            this.y = y;
            this.z = z;
            this.w = w;
        }

        public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

        /// <summary>The rotation whose forward axis is the given direction and whose up axis lies
        /// towards the given up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
        {
            // A zero forward divides by zero here and gives NaN components, unlike Unity, which
            // returns the identity rotation for it.
            Vector3 f = forward / forward.magnitude;
            Vector3 r = Vector3.Cross(upwards, f);
            r = r / r.magnitude;
            Vector3 u = Vector3.Cross(f, r);
            float trace = r.x + u.y + f.z;
            if (trace > 0f)
            {
                float s = (float)Math.Sqrt(trace + 1f) * 2f;
                return new Quaternion((u.z - f.y) / s, (f.x - r.z) / s, (r.y - u.x) / s, s / 4f);
            }
            if (r.x > u.y && r.x > f.z)
            {
                float s = (float)Math.Sqrt(1f + r.x - u.y - f.z) * 2f;
                return new Quaternion(s / 4f, (u.x + r.y) / s, (f.x + r.z) / s, (u.z - f.y) / s);
            }
            if (u.y > f.z)
            {
                float s = (float)Math.Sqrt(1f + u.y - r.x - f.z) * 2f;
                return new Quaternion((u.x + r.y) / s, s / 4f, (f.y + u.z) / s, (f.x - r.z) / s);
            }
            float t = (float)Math.Sqrt(1f + f.z - r.x - u.y) * 2f;
            return new Quaternion((f.x + r.z) / t, (f.y + u.z) / t, t / 4f, (r.y - u.x) / t);
        }
    }

    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }
    }

    public static class Mathf
    {
        public static float Abs(float value) => Math.Abs(value);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static float Clamp01(float value) => Math.Max(0f, Math.Min(1f, value));
        public static int FloorToInt(float value) => (int)Math.Floor(value);
        /// <summary>
        /// The result is clamped to 0..1 rather than to 0..length as in Unity: Repeat(2.5, 4) gives
        /// 1 here and 2.5 in Unity, while for a length of 1 both agree.
        /// </summary>
        public static float Repeat(float t, float length) => Clamp01(t - (float)Math.Floor(t / length) * length);
    }

    public static class Time
    {
        public static int frameCount { get; internal set; }
        public static float time { get; internal set; }
    }

    public static class Input
    {
        public static Vector3 mousePosition { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Fixed values that only the host changes, unlike Unity, which reports the size of the
        /// actual game window.
        /// </summary>
        public static int width { get; set; } = 1920;
        public static int height { get; set; } = 1080;
    }

    /// <summary>The engine's frame, which the host calls: it advances Time.frameCount and
    /// Time.time, then runs Update of each enabled MonoBehaviour on an active object.</summary>
    public static class EngineFrame
    {
        private static readonly Dictionary<Type, MethodInfo> s_updateMethods = new Dictionary<Type, MethodInfo>();

        public static void Step(float deltaTime = 1f / 60f)
        {
            Time.frameCount++;
            Time.time += deltaTime;
            foreach (MonoBehaviour behaviour in Object.FindObjectsOfType<MonoBehaviour>())
            {
                if (behaviour == null || !behaviour.enabled || !behaviour.gameObject.activeInHierarchy)
                    continue;
                Type type = behaviour.GetType();
                if (!s_updateMethods.TryGetValue(type, out MethodInfo update))
                {
                    update = type.GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                    s_updateMethods[type] = update;
                }
                update?.Invoke(behaviour, null);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode
    {
        Off = 0,
        On = 1,
    }

    public enum BlendMode
    {
        SrcAlpha = 5,
        OneMinusSrcAlpha = 10,
    }

    public enum CullMode
    {
        Off = 0,
    }

    public enum CompareFunction
    {
        Always = 8,
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
}
