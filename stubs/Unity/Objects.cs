// Stand-in for Unity's object model (UnityEngine): Object (equal to null once destroyed), GameObject, Component,
// Transform, Behaviour, MonoBehaviour with its messages and coroutines, Instantiate and scenes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>
    /// Imitates Unity's object lifetime. Every GameObject registers in GameObject.all and keeps its
    /// components in a list whose first entry is its Transform. Destroying an object only flags it,
    /// and == then treats it as null. Instantiate deep-copies a hierarchy, then rewrites the
    /// copies' references by reflection. MonoBehaviours get Awake through WakeIfActive the first
    /// time their object is active in the hierarchy, and their coroutines step through
    /// Coroutine.Advance.
    /// </summary>
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32, HideAndDontSave = 61 }

    public class Object
    {
        internal bool destroyed;
        public string name { get; set; } = "";
        public HideFlags hideFlags { get; set; }

        public static bool operator ==(Object a, Object b)
        {
            bool an = ReferenceEquals(a, null) || a.destroyed, bn = ReferenceEquals(b, null) || b.destroyed;
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object o) => o is Object u ? this == u : o == null && destroyed;
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        // Destroy takes effect at the end of the frame, DestroyImmediate at once.
        public static void Destroy(Object o) { if (!ReferenceEquals(o, null) && !o.destroyed) Loop.pendingDestroy.Add(o); }
        public static void DestroyImmediate(Object o) { if (!ReferenceEquals(o, null) && !o.destroyed) o.Kill(); }
        internal virtual void Kill() { destroyed = true; }
        public static void DontDestroyOnLoad(Object o) => ((o as Component)?.gameObject ?? o as GameObject).transform.root.gameObject.scene = Scene.DontDestroy;

        public static T Instantiate<T>(T original) where T : Object => Place(original, null, false, null);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
            => Place(original, parent, worldPositionStays, null);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
            => Place(original, null, false, t => { t.position = position; t.rotation = rotation; });

        // Clones the whole hierarchy, then points every reference into the original at its clone.
        static T Place<T>(T original, Transform parent, bool worldPositionStays, Action<Transform> pose) where T : Object
        {
            GameObject source = original as GameObject ?? (original as Component).gameObject;
            var map = new Dictionary<Object, Object>();
            GameObject copy = source.CloneTree(map);
            copy.name += "(Clone)";
            foreach (var pair in map) (pair.Value as Component)?.Remap(map);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            else { copy.transform.position = source.transform.position; copy.transform.rotation = source.transform.rotation; }
            pose?.Invoke(copy.transform);
            foreach (var b in copy.GetComponentsInChildren<MonoBehaviour>(true)) b.WakeIfActive();
            return (T)map[original];
        }

        public static T[] FindObjectsOfType<T>() where T : Object
            => GameObject.all.Where(g => g.activeInHierarchy).SelectMany(g => g.components).OfType<T>()
                .Where(c => !(c is Behaviour b) || b.enabled).ToArray();
    }

    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> all = new List<GameObject>();
        internal readonly List<Component> components = new List<Component>();
        bool activeSelfValue = true;

        public GameObject(string name)
        {
            this.name = name; all.Add(this); scene = SceneManager.active;
            components.Add(new Transform { gameObject = this });
        }

        public Transform transform => (Transform)components[0];
        public GameObject gameObject => this;
        public int layer { get; set; }
        public Scene scene { get; internal set; }
        public bool activeInHierarchy => !destroyed && activeSelfValue && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public void SetActive(bool value)
        {
            activeSelfValue = value;
            // Only activation does anything beyond storing the flag, and then only Awake for
            // components not yet awoken. Neither direction sends OnEnable or OnDisable, whereas
            // Unity sends them when an object is activated or deactivated.
            if (value) foreach (var b in GetComponentsInChildren<MonoBehaviour>(true)) b.WakeIfActive();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            (c as MonoBehaviour)?.WakeIfActive();
            return c;
        }
        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            // Every primitive gets a unit box mesh here, whereas Unity gives each primitive type
            // its own sphere, capsule, cylinder or cube mesh.
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Box(Vector3.one);
            go.AddComponent<MeshRenderer>();
            // A Cylinder falls through to a BoxCollider here, whereas Unity's cylinder primitive
            // comes with a CapsuleCollider.
            if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
            else if (type == PrimitiveType.Capsule) go.AddComponent<CapsuleCollider>();
            else go.AddComponent<BoxCollider>();
            return go;
        }

        internal override void Kill()
        {
            if (destroyed) return;
            foreach (Transform child in transform.children.ToArray()) child.gameObject.Kill();
            foreach (var c in components.Skip(1).ToArray()) c.Kill();
            transform.SetParent(null, false);
            transform.destroyed = true;
            base.Kill();
            all.Remove(this);
        }

        internal GameObject CloneTree(Dictionary<Object, Object> map)
        {
            var go = new GameObject(name);
            map[this] = go;
            map[transform] = go.transform;
            go.layer = layer; go.activeSelfValue = activeSelfValue; go.hideFlags = hideFlags;
            go.transform.localPosition = transform.localPosition;
            go.transform.localRotation = transform.localRotation;
            go.transform.localScale = transform.localScale;
            foreach (var c in components.Skip(1).Where(c => !c.destroyed))
            {
                var copy = c.Copy();
                copy.gameObject = go;
                go.components.Add(copy);
                map[c] = copy;
            }
            foreach (Transform child in transform.children)
                child.gameObject.CloneTree(map).transform.SetParent(go.transform, false);
            return go;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public new string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        internal override void Kill()
        {
            if (destroyed) return;
            base.Kill();
            gameObject.components.Remove(this);
        }

        internal virtual Component Copy() => (Component)MemberwiseClone();

        // Fields (and array elements) that refer to an object of the cloned hierarchy now refer to its clone.
        internal void Remap(Dictionary<Object, Object> map)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    if (v is Object o && map.TryGetValue(o, out Object clone)) f.SetValue(this, clone);
                    else if (v is Object[] arr && typeof(Object).IsAssignableFrom(arr.GetType().GetElementType()))
                    {
                        var copy = (Object[])arr.Clone();
                        for (int i = 0; i < copy.Length; i++)
                            if (!ReferenceEquals(copy[i], null) && map.TryGetValue(copy[i], out Object c)) copy[i] = c;
                        f.SetValue(this, copy);
                    }
                }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// A plain flag in this stub: changing it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool awoken, started;
        internal List<Coroutine> routines = new List<Coroutine>();

        internal void WakeIfActive()
        {
            if (awoken || destroyed || !gameObject.activeInHierarchy) return;
            awoken = true;
            Loop.behaviours.Add(this);
            Loop.Send(this, "Awake");
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var c = new Coroutine(routine);
            routines.Add(c);
            c.Advance();
            return c;
        }

        public void StopAllCoroutines() => routines.Clear();

        internal override void Kill()
        {
            if (destroyed) return;
            if (awoken) Loop.Send(this, "OnDestroy");
            routines.Clear();
            Loop.behaviours.Remove(this);
            base.Kill();
        }

        internal override Component Copy()
        {
            var c = (MonoBehaviour)base.Copy();
            c.awoken = c.started = false;
            c.routines = new List<Coroutine>();
            return c;
        }
    }

    // A running coroutine: a stack of iterators (a yielded IEnumerator runs nested) and what it waits for.
    public sealed class Coroutine
    {
        readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        float resumeAt;
        Networking.AsyncOperation waitFor;
        internal bool Done => stack.Count == 0;
        internal Coroutine(IEnumerator routine) { stack.Push(routine); }

        internal bool Ready => Time.unscaledTime >= resumeAt && (waitFor == null || waitFor.isDone);

        internal void Advance()
        {
            waitFor = null;
            while (stack.Count > 0)
            {
                IEnumerator top = stack.Peek();
                if (!top.MoveNext()) { stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSecondsRealtime w) { resumeAt = Time.unscaledTime + w.waitTime; return; }
                if (y is Networking.AsyncOperation op) { waitFor = op; return; }
                if (y is IEnumerator nested) { stack.Push(nested); continue; }
                // Any other yielded value, such as null or a Coroutine, only pauses until the next
                // Advance. Unity waits for a yielded Coroutine to finish.
                return;
            }
        }
    }

    public sealed class WaitForSecondsRealtime
    {
        public float waitTime;
        public WaitForSecondsRealtime(float time) { waitTime = time; }
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> children = new List<Transform>();
        Transform parentValue;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get => parentValue; set => SetParent(value, true); }
        public Transform root => parentValue == null ? this : parentValue.root;
        public int childCount => children.Count;
        public Transform GetChild(int i) => children[i];
        public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();

        public void SetParent(Transform p) => SetParent(p, true);
        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale; Quaternion rot = rotation;
            parentValue?.children.Remove(this);
            parentValue = p;
            p?.children.Add(this);
            if (p != null) gameObject.scene = p.gameObject.scene;
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;

        public Vector3 lossyScale => parentValue == null ? localScale : Vector3.Scale(parentValue.lossyScale, localScale);
        public Quaternion rotation
        {
            get => parentValue == null ? localRotation : parentValue.rotation * localRotation;
            set => localRotation = parentValue == null ? value : Quaternion.Inverse(parentValue.rotation) * value;
        }
        public Vector3 position
        {
            get => parentValue == null ? localPosition : parentValue.TransformPoint(localPosition);
            set => localPosition = parentValue == null ? value : parentValue.InverseTransformPoint(value);
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        // A box in this transform's space, as the world-aligned box around its eight corners.
        internal Bounds WorldBounds(Bounds local)
        {
            var world = new Bounds(TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            return world;
        }
        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 l = Quaternion.Inverse(rotation) * (p - position), s = lossyScale;
            return new Vector3(Div(l.x, s.x), Div(l.y, s.y), Div(l.z, s.z));
        }
        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;
        public void Rotate(Vector3 axis, float angle, Space space)
            => localRotation = localRotation * Quaternion.AngleAxis(angle, space == Space.Self ? axis : InverseTransformDirection(axis));

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.parentValue) if (t == p) return true;
            return false;
        }
        public Transform Find(string path)
        {
            Transform t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.children.FirstOrDefault(c => c.gameObject.name == part);
                if (t == null) return null;
            }
            return t;
        }

        IEnumerable<Transform> Walk(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in children.ToList())
                foreach (var d in c.Walk(includeInactive)) yield return d;
        }
        public new T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public new T[] GetComponentsInChildren<T>(bool includeInactive = false)
            => Walk(includeInactive).SelectMany(t => t.gameObject.GetComponents<T>()).ToArray();
        public new T GetComponentInParent<T>()
        {
            for (Transform t = this; t != null; t = t.parentValue)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public enum Space { World, Self }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        sealed class Data { public string name; public bool loaded; }
        Data data;
        internal static readonly Scene DontDestroy = Make("DontDestroyOnLoad");
        internal static Scene Make(string name) => new Scene { data = new Data { name = name, loaded = true } };
        internal void Unload() => data.loaded = false;
        internal bool Same(Scene other) => data == other.data;
        public string name => data?.name ?? "";
        public bool isLoaded => data != null && data.loaded;
    }

    public static class SceneManager
    {
        internal static Scene active = Scene.Make("Main Menu");
        public static Scene GetActiveScene() => active;
    }
}
