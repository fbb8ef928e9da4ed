// Stand-in for the Unity engine (UnityEngine.dll), which is not rebuilt here: objects, components and
// their hierarchy, the MonoBehaviour calls (Awake, Start, Update, OnDestroy) and the math the plugin
// uses, handed on to System.Numerics. Nothing is rendered: meshes and materials only hold their data.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using N = System.Numerics;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId;
        private static readonly List<Object> Doomed = new();
        private int _id = ++_nextId;
        internal bool m_destroyed;
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }

        public int GetInstanceID() => _id;

        /// <summary>False for null and for a destroyed object, as in Unity.</summary>
        public static implicit operator bool(Object o) => o is not null && !o.m_destroyed;

        /// <summary>Deferred to the end of the frame.</summary>
        public static void Destroy(Object o)
        {
            if (o) Doomed.Add(o);
        }

        public static void DestroyImmediate(Object o)
        {
            if (!o) return;
            if (o is GameObject go)
            {
                for (var i = go.transform.childCount - 1; i >= 0; i--) DestroyImmediate(go.transform.GetChild(i).gameObject);
                foreach (var c in go.m_components.ToArray()) DestroyImmediate(c);
                go.transform.SetParent(null, false);
            }
            else if (o is Component c)
            {
                c.gameObject.m_components.Remove(c);
                if (c is MonoBehaviour b)
                {
                    MonoBehaviour.All.Remove(b);
                    if (b.m_awoken) MonoBehaviour.Call(b, "OnDestroy");
                }
            }
            o.m_destroyed = true;
        }

        internal static void DestroyDoomed()
        {
            foreach (var o in Doomed.ToArray()) DestroyImmediate(o);
            Doomed.Clear();
        }

        /// <summary>Deep-clones a GameObject with its children and components.</summary>
        public static GameObject Instantiate(GameObject original)
        {
            var go = Clone(original, null);
            go.name = original.name + "(Clone)";
            go.AwakeAll();
            return go;
        }

        private static GameObject Clone(GameObject src, Transform parent)
        {
            var go = new GameObject(src.name) { m_activeSelf = src.m_activeSelf };
            go.transform.SetParent(parent, false);
            go.transform.localPosition = src.transform.localPosition;
            go.transform.localRotation = src.transform.localRotation;
            go.transform.localScale = src.transform.localScale;
            foreach (var c in src.m_components.Where(c => c is not Transform))
            {
                // This is a shallow copy: the copy's reference fields point to the original's
                // objects unless OnCloned replaces them. Unity instead copies a component's
                // serialized data, serializable class fields included, into new objects.
                var copy = (Component)c.MemberwiseClone();
                copy._id = ++_nextId;
                copy.gameObject = go;
                go.m_components.Add(copy);
                copy.OnCloned();
                if (copy is MonoBehaviour b)
                {
                    b.m_awoken = b.m_started = false;
                    MonoBehaviour.All.Add(b);
                }
            }
            foreach (Transform child in src.transform.m_children) Clone(child.gameObject, go.transform);
            return go;
        }
    }

    public class GameObject : Object
    {
        internal readonly List<Component> m_components = new();
        internal bool m_activeSelf = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            m_components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (!transform.parent || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Unlike Unity, turning an object on or off calls no OnEnable or OnDisable; turning it on
        /// only wakes behaviours that have not yet awoken.
        /// </summary>
        public void SetActive(bool value)
        {
            m_activeSelf = value;
            if (value) AwakeAll();
        }

        internal void AwakeAll()
        {
            if (!activeInHierarchy) return;
            foreach (var b in GetComponentsInChildren<MonoBehaviour>(false).Where(b => !b.m_awoken)) b.DoAwake();
        }

        public T AddComponent<T>() where T : Component
        {
            var c = (T)Activator.CreateInstance(typeof(T));
            c.gameObject = this;
            m_components.Add(c);
            if (c is MonoBehaviour b)
            {
                MonoBehaviour.All.Add(b);
                if (activeInHierarchy) b.DoAwake();
            }
            return c;
        }

        public T GetComponent<T>() => m_components.OfType<T>().FirstOrDefault();

        public T GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.m_components.OfType<T>());
            foreach (var child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>Instantiate copies a component's serialized data here, after its shallow copy.</summary>
        internal virtual void OnCloned()
        {
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> m_children = new();
        public Vector3 localPosition;
        public Quaternion localRotation = Quaternion.identity;
        public Vector3 localScale = Vector3.one;

        public Transform parent { get; private set; }
        public int childCount => m_children.Count;
        public Transform GetChild(int index) => m_children[index];
        /// <summary>
        /// Only a direct child's exact name is matched here, while Unity's Find also follows paths
        /// such as a/b.
        /// </summary>
        public Transform Find(string n) => m_children.FirstOrDefault(c => c.name == n);

        /// <summary>
        /// worldPositionStays is ignored, so the local position, rotation and scale are always
        /// kept. Unity, given true, changes them so that the world placement stays the same.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            parent?.m_children.Remove(this);
            parent = p;
            p?.m_children.Add(this);
        }

        /// <summary>The local matrix, translation * rotation * scale.</summary>
        private N.Matrix4x4 Local => N.Matrix4x4.CreateScale(localScale) * N.Matrix4x4.CreateFromQuaternion(localRotation.q)
                                     * N.Matrix4x4.CreateTranslation(localPosition);

        public Matrix4x4 localToWorldMatrix => new(parent ? Local * parent.localToWorldMatrix.m : Local);

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                N.Matrix4x4.Invert(localToWorldMatrix.m, out var inv);
                return new Matrix4x4(inv);
            }
        }

        public Vector3 position => localToWorldMatrix.MultiplyPoint3x4(Vector3.zero);
    }

    public class MonoBehaviour : Component
    {
        internal static readonly List<MonoBehaviour> All = new();
        internal bool m_awoken, m_started;

        internal void DoAwake()
        {
            m_awoken = true;
            Call(this, "Awake");
        }

        /// <summary>One frame, as the engine's player loop runs it: Start once, then Update, then the deferred destroys.</summary>
        public static void RunFrame()
        {
            foreach (var b in All.Where(b => b.gameObject.activeInHierarchy && !b.m_started).ToArray())
            {
                b.m_started = true;
                Call(b, "Start");
            }
            foreach (var b in All.Where(b => b.gameObject.activeInHierarchy).ToArray())
                if (b) Call(b, "Update");
            DestroyDoomed();
        }

        internal static void Call(MonoBehaviour b, string method)
        {
            for (var t = b.GetType(); t != typeof(MonoBehaviour); t = t.BaseType)
            {
                var m = t.GetMethod(method, BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                if (m == null) continue;
                try { m.Invoke(b, null); }
                catch (TargetInvocationException e) { Console.WriteLine($"[Error] {t.Name}.{method}: {e.InnerException}"); }
                return;
            }
        }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();

        public Material sharedMaterial
        {
            get => sharedMaterials.FirstOrDefault();
            set => sharedMaterials = new[] { value };
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>();
        public Vector3[] normals;
        public Vector2[] uv;
        public int[] triangles;
        public Bounds bounds;

        public void RecalculateBounds()
        {
            bounds = new Bounds(vertices.FirstOrDefault(), Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }

        /// <summary>Tangents only serve the renderer, which is not stood in for.</summary>
        public void RecalculateTangents()
        {
        }
    }

    public class Shader : Object
    {
        /// <summary>
        /// Every name gives a new shader here, where Unity returns null for a shader it cannot
        /// find.
        /// </summary>
        public static Shader Find(string n) => new() { name = n };
    }

    public class Material : Object
    {
        public Material(Shader shader) => this.shader = shader;
        public Shader shader;
        public Color color;
    }

    public class Sprite : Object
    {
    }

    public struct Color
    {
        public float r, g, b, a;
        public Color(float r, float g, float b, float a = 1f) => (this.r, this.g, this.b, this.a) = (r, g, b, a);
    }

    public struct Vector2
    {
        public float x, y;
        public Vector2(float x, float y) => (this.x, this.y) = (x, y);
    }

    public struct Vector3
    {
        public float x, y, z;
        public Vector3(float x, float y, float z) => (this.x, this.y, this.z) = (x, y, z);

        public static Vector3 zero => new(0, 0, 0);
        public static Vector3 one => new(1, 1, 1);
        public static Vector3 up => new(0, 1, 0);
        public static Vector3 forward => new(0, 0, 1);

        public float this[int i]
        {
            get => i == 0 ? x : i == 1 ? y : z;
            set
            {
                if (i == 0) x = value;
                else if (i == 1) y = value;
                else z = value;
            }
        }

        public static Vector3 Scale(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
        public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
        public static Vector3 operator *(float d, Vector3 a) => a * d;
        public static implicit operator N.Vector3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(N.Vector3 v) => new(v.X, v.Y, v.Z);
        public override string ToString() => $"({x:0.000}, {y:0.000}, {z:0.000})";
    }

    public struct Vector4
    {
        public float x, y, z, w;
        public Vector4(float x, float y, float z, float w) => (this.x, this.y, this.z, this.w) = (x, y, z, w);
        public static implicit operator Vector3(Vector4 v) => new(v.x, v.y, v.z);
    }

    public struct Quaternion
    {
        internal N.Quaternion q;
        private Quaternion(N.Quaternion q) => this.q = q;

        public static Quaternion identity => new(N.Quaternion.Identity);

        public static Quaternion AngleAxis(float angle, Vector3 axis) =>
            new(N.Quaternion.CreateFromAxisAngle(N.Vector3.Normalize(axis), angle * Mathf.Deg2Rad));

        /// <summary>Around z, then x, then y, as Unity turns.</summary>
        public static Quaternion Euler(float x, float y, float z) =>
            AngleAxis(y, Vector3.up) * AngleAxis(x, new Vector3(1, 0, 0)) * AngleAxis(z, Vector3.forward);

        /// <summary>+z onto forward, +y toward up.</summary>
        public static Quaternion LookRotation(Vector3 forward, Vector3 up)
        {
            var z = N.Vector3.Normalize(forward);
            var x = N.Vector3.Normalize(N.Vector3.Cross(up, z));
            var y = N.Vector3.Cross(z, x);
            var m = new N.Matrix4x4(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1);
            return new Quaternion(N.Quaternion.CreateFromRotationMatrix(m));
        }

        public static Quaternion Inverse(Quaternion r) => new(N.Quaternion.Inverse(r.q));
        public static Quaternion operator *(Quaternion a, Quaternion b) => new(a.q * b.q);
        public static Vector3 operator *(Quaternion r, Vector3 v) => N.Vector3.Transform(v, r.q);
        internal static Quaternion From(N.Quaternion q) => new(q);
    }

    /// <summary>Held in System.Numerics' row-vector order: Unity's a * b is b.m * a.m here.</summary>
    public struct Matrix4x4
    {
        internal N.Matrix4x4 m;
        internal Matrix4x4(N.Matrix4x4 m) => this.m = m;

        public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new(b.m * a.m);

        public Vector4 GetColumn(int i) => new(m[i, 0], m[i, 1], m[i, 2], m[i, 3]);

        public Vector3 MultiplyPoint3x4(Vector3 p) => N.Vector3.Transform(p, m);

        public Quaternion rotation => N.Matrix4x4.Decompose(m, out _, out var r, out _) ? Quaternion.From(r) : Quaternion.identity;

        public Vector3 lossyScale => N.Matrix4x4.Decompose(m, out var s, out _, out _) ? s : Vector3.one;
    }

    public struct Bounds
    {
        public Vector3 center, size;
        public Bounds(Vector3 center, Vector3 size) => (this.center, this.size) = (center, size);
        public Vector3 extents => size * 0.5f;

        public void Encapsulate(Vector3 p)
        {
            N.Vector3 min = N.Vector3.Min(center - extents, p), max = N.Vector3.Max(center + extents, p);
            center = (min + max) * 0.5f;
            size = max - min;
        }
    }

    public static class Mathf
    {
        public const float PI = MathF.PI;
        public const float Deg2Rad = PI / 180f;
        public const float Rad2Deg = 180f / PI;
        public static float Sin(float f) => MathF.Sin(f);
        public static float Cos(float f) => MathF.Cos(f);
        public static float Max(float a, float b) => Math.Max(a, b);
        public static int Max(int a, int b) => Math.Max(a, b);
        public static int Min(int a, int b) => Math.Min(a, b);
    }
}
