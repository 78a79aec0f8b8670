// Stand-in for the Unity engine (UnityEngine core): objects, components, transforms, the
// MonoBehaviour life cycle and coroutines, time, keys and random numbers. Written from the
// plugin's callers; Engine.Step is the stand-in's own frame step for the example and the tests.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool destroyed;

        public string name { get; set; } = "";

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        private static bool IsDead(Object o) => ReferenceEquals(o, null) || o.destroyed;

        public static bool operator ==(Object a, Object b)
        {
            bool aDead = IsDead(a), bDead = IsDead(b);
            if (aDead || bDead) return aDead && bDead;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => !IsDead(o);

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => _id;

        /// <summary>
        /// Destruction is immediate here: OnDisable and OnDestroy run before this returns and the
        /// object equals null at once, while Unity destroys it only at the end of the current
        /// frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (IsDead(obj)) return;
            if (obj is GameObject go) go.DestroyNow();
            else if (obj is Component c) c.gameObject?.RemoveComponent(c);
            else obj.destroyed = true;
        }

        /// <summary>Destroys the object at the end of the frame in which t seconds have passed.</summary>
        public static void Destroy(Object obj, float t) => Engine.DestroyLater(obj, t);

        /// <summary>
        /// Does nothing here; Unity keeps the object alive across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// <summary>
        /// The sort mode is ignored: results always come in the order the GameObjects were created.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.AllComponents(false).OfType<T>().ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode) where T : Object
        {
            return Engine.AllComponents(findObjectsInactive == FindObjectsInactive.Include).OfType<T>().ToArray();
        }

        /// <summary>
        /// Component fields are copied shallowly, so arrays, lists and references to objects inside
        /// the cloned hierarchy stay shared with the original; Unity copies serialized fields and
        /// remaps such references to the clone's own objects.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T copy = Engine.Clone(original, null);
            Transform t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
            if (t != null) { t.position = position; t.rotation = rotation; }
            return copy;
        }
    }

    public enum FindObjectsSortMode { None, InstanceID }

    public enum FindObjectsInactive { Exclude, Include }

    public class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        private bool _active = true;
        internal bool asset;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            var t = new Transform();
            t.Attach(this);
            components.Add(t);
            Engine.objects.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var type in components) AddComponent(type);
        }

        public Transform transform => (Transform)components[0];
        public string tag { get; set; } = "Untagged";
        public int layer { get; set; }
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_active == value) return;
            bool was = activeInHierarchy;
            _active = value;
            if (was && !activeInHierarchy) Engine.Broadcast(this, "OnDisable");
            if (!was && activeInHierarchy)
            {
                foreach (var b in GetComponentsInChildren<Behaviour>(true).ToList())
                {
                    if (!b.awoken) Engine.Awaken(b);
                    else if (b.enabled) Engine.Call(b, "OnEnable");
                }
            }
        }

        public static GameObject Find(string path)
        {
            string[] parts = path.Trim('/').Split('/');
            foreach (var go in Engine.objects.ToList())
            {
                if (go.destroyed || !go.activeInHierarchy || go.transform.parent != null || go.name != parts[0]) continue;
                Transform t = go.transform;
                for (int i = 1; i < parts.Length && t != null; i++) t = t.Find(parts[i]);
                if (t != null && t.gameObject.activeInHierarchy) return t.gameObject;
            }
            foreach (var go in Engine.objects.ToList())
                if (!go.destroyed && go.activeInHierarchy && parts.Length == 1 && go.name == parts[0]) return go;
            return null;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            if (type == typeof(Transform)) return transform;
            if (type == typeof(RectTransform) || typeof(UI.Graphic).IsAssignableFrom(type) || type == typeof(Canvas))
            {
                if (!(transform is RectTransform)) transform.BecomeRect(this);
                if (type == typeof(RectTransform)) return transform;
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (c is Behaviour b && activeInHierarchy) Engine.Awaken(b);
            return c;
        }

        internal void RemoveComponent(Component c)
        {
            if (c.destroyed) return;
            if (c is Behaviour b && b.awoken)
            {
                if (b.enabled && activeInHierarchy) Engine.Call(b, "OnDisable");
                Engine.Call(b, "OnDestroy");
                (b as MonoBehaviour)?.StopAllCoroutines();
            }
            c.destroyed = true;
            components.Remove(c);
        }

        internal void DestroyNow()
        {
            if (destroyed) return;
            foreach (Transform child in transform.Children.ToList()) child.gameObject.DestroyNow();
            foreach (var c in components.ToList())
            {
                if (c is Behaviour b && b.awoken)
                {
                    if (b.enabled && activeInHierarchy) Engine.Call(b, "OnDisable");
                    Engine.Call(b, "OnDestroy");
                    (b as MonoBehaviour)?.StopAllCoroutines();
                }
            }
            transform.SetParent(null);
            foreach (var c in components) c.destroyed = true;
            destroyed = true;
            Engine.objects.Remove(this);
        }

        public T GetComponent<T>() => components.Where(c => !c.destroyed).OfType<T>().FirstOrDefault();
        public Component GetComponent(Type type) => components.FirstOrDefault(c => !c.destroyed && type.IsInstanceOfType(c));
        public T[] GetComponents<T>() => components.Where(c => !c.destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        private GameObject _gameObject;

        internal void Attach(GameObject go)
        {
            _gameObject = go;
            name = go.name;
        }

        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }

        public T GetComponent<T>() => _gameObject == null ? default : _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject?.GetComponent(type);
        public T[] GetComponents<T>() => _gameObject == null ? new T[0] : _gameObject.GetComponents<T>();

        public T GetComponentInChildren<T>(bool includeInactive = false)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, bool includeInactive, List<T> found)
        {
            if (t == null || (!includeInactive && !t.gameObject.activeInHierarchy)) return;
            found.AddRange(t.gameObject.GetComponents<T>());
            foreach (Transform child in t.Children) Collect(child, includeInactive, found);
        }

        /// <summary>
        /// Inactive parents are searched too; Unity's GetComponentInParent without includeInactive
        /// skips inactive GameObjects.
        /// </summary>
        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null && !(c is Object o && o == null)) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool awoken;
        internal bool started;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                if (awoken && gameObject.activeInHierarchy) Engine.Call(this, value ? "OnEnable" : "OnDisable");
            }
        }

        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy;
    }

    public class Coroutine
    {
        internal readonly Stack<IEnumerator> stack = new Stack<IEnumerator>();
        internal MonoBehaviour owner;
        internal bool done;
        internal object waiting;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            stack.Push(routine);
        }
    }

    public class YieldInstruction { }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) { this.seconds = seconds; }
    }

    public class AsyncOperation : YieldInstruction
    {
        public bool isDone { get; internal set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        internal readonly List<Coroutine> coroutines = new List<Coroutine>();

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            var co = new Coroutine(this, routine);
            coroutines.Add(co);
            Engine.Advance(co);
            return co;
        }

        public void StopCoroutine(Coroutine routine)
        {
            if (routine == null) return;
            routine.done = true;
            coroutines.Remove(routine);
        }

        public void StopAllCoroutines()
        {
            foreach (var co in coroutines) co.done = true;
            coroutines.Clear();
        }

        /// <summary>
        /// Runs as a coroutine, so StopAllCoroutines cancels it, whereas in Unity StopAllCoroutines
        /// leaves Invoke calls pending.
        /// </summary>
        public void Invoke(string methodName, float time)
        {
            StartCoroutine(InvokeLater(methodName, time));
        }

        private IEnumerator InvokeLater(string methodName, float time)
        {
            yield return new WaitForSeconds(time);
            Engine.Call(this, methodName);
        }
    }

    /// <summary>
    /// The stand-in's own engine loop: Step advances time by one frame and runs Start, FixedUpdate,
    /// Update, LateUpdate and the waiting coroutines; Reset destroys every object.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        private static readonly List<(Object obj, float at)> _doomed = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>
        /// Each Step calls FixedUpdate exactly once with the same delta as Update, while Unity runs
        /// it on its own fixed timestep, zero or more times per frame.
        /// </summary>
        public static void Step(float deltaTime = 0.02f)
        {
            Time.deltaTime = deltaTime;
            Time.unscaledDeltaTime = deltaTime;
            Time.time += deltaTime;
            Time.timeSinceLevelLoad += deltaTime;
            var behaviours = AllComponents(false).OfType<MonoBehaviour>().ToList();
            foreach (var b in behaviours)
            {
                if (!b.started && Live(b)) { b.started = true; Call(b, "Start"); }
            }
            foreach (var message in new[] { "FixedUpdate", "Update", "LateUpdate" })
                foreach (var b in behaviours)
                    if (b.started && Live(b)) Call(b, message);
            // Coroutines resume after every LateUpdate of the frame, whereas Unity resumes them
            // after Update and before LateUpdate. Those of a disabled behaviour or an inactive
            // object only pause and go on once it is live again; Unity keeps them running while
            // the behaviour is disabled and stops them for good when its GameObject is
            // deactivated.
            foreach (var b in behaviours)
            {
                foreach (var co in b.coroutines.ToList())
                {
                    if (co.done || !Live(b)) continue;
                    if (Ready(co)) Advance(co);
                }
            }
            foreach (var doomed in _doomed.Where(d => Time.time >= d.at - 1e-5f).ToList())
            {
                _doomed.Remove(doomed);
                Object.Destroy(doomed.obj);
            }
            Input.EndFrame();
        }

        /// <summary>Steps frames of the given length until the seconds have passed.</summary>
        public static void Run(float seconds, float deltaTime = 0.02f)
        {
            for (float t = 0f; t < seconds - 1e-4f; t += deltaTime) Step(deltaTime);
        }

        /// <summary>Marks an object as an asset (a prefab): inactive, not in the scene, cloned active.</summary>
        public static GameObject MakeAsset(GameObject go)
        {
            go.SetActive(false);
            go.asset = true;
            return go;
        }

        public static void Reset()
        {
            foreach (var go in objects.ToList()) go.DestroyNow();
            objects.Clear();
            _doomed.Clear();
            Input.EndFrame();
        }

        internal static void DestroyLater(Object obj, float t) => _doomed.Add((obj, Time.time + t));

        private static bool Live(Behaviour b) => !b.destroyed && b.enabled && b.gameObject != null && b.gameObject.activeInHierarchy;

        internal static IEnumerable<Component> AllComponents(bool includeInactive)
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed || (!includeInactive && !go.activeInHierarchy)) continue;
                foreach (var c in go.components.ToList()) if (!c.destroyed) yield return c;
            }
        }

        internal static IEnumerable<Object> AllObjects()
        {
            foreach (var go in objects.ToList())
            {
                if (go.destroyed) continue;
                yield return go;
                foreach (var c in go.components.ToList()) if (!c.destroyed) yield return c;
            }
        }

        internal static void Awaken(Behaviour b)
        {
            b.awoken = true;
            Call(b, "Awake");
            if (!b.destroyed && b.enabled) Call(b, "OnEnable");
        }

        internal static void Broadcast(GameObject go, string message)
        {
            foreach (var b in go.GetComponentsInChildren<Behaviour>(true)) if (b.awoken && b.enabled) Call(b, message);
        }

        internal static object Call(object target, string method, params object[] args)
        {
            MethodInfo m = Find(target.GetType(), method);
            if (m == null) return null;
            try
            {
                return m.Invoke(target, m.GetParameters().Length == 0 ? null : args);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
                return null;
            }
        }

        internal static MethodInfo Find(Type type, string method)
        {
            if (_methods.TryGetValue((type, method), out var found)) return found;
            for (Type t = type; t != null && found == null; t = t.BaseType)
                found = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == method && x.GetParameters().Length == 0);
            return _methods[(type, method)] = found;
        }

        private static bool Ready(Coroutine co)
        {
            switch (co.waiting)
            {
                case float until: return Time.time >= until - 1e-5f;
                case Coroutine inner: return inner.done;
                case AsyncOperation op: return op.isDone;
                default: return true;
            }
        }

        internal static void Advance(Coroutine co)
        {
            co.waiting = null;
            while (co.stack.Count > 0)
            {
                IEnumerator top = co.stack.Peek();
                bool more;
                try
                {
                    more = top.MoveNext();
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                    more = false;
                    co.stack.Clear();
                    break;
                }
                if (co.done) return;
                if (!more) { co.stack.Pop(); continue; }
                object y = top.Current;
                if (y is WaitForSeconds w) { co.waiting = Time.time + w.seconds; return; }
                if (y is Coroutine inner) { co.waiting = inner; return; }
                if (y is AsyncOperation op) { co.waiting = op; return; }
                if (y is IEnumerator nested) { co.stack.Push(nested); continue; }
                return;
            }
            co.done = true;
            co.owner.coroutines.Remove(co);
        }

        internal static T Clone<T>(T original, Transform parent) where T : Object
        {
            GameObject source = original is GameObject g ? g : (original as Component).gameObject;
            GameObject copy = CloneObject(source, parent);
            if (original is GameObject) return copy as T;
            int index = source.components.IndexOf(original as Component);
            return copy.components[index] as T;
        }

        private static GameObject CloneObject(GameObject source, Transform parent)
        {
            var copy = new GameObject(parent == null ? source.name + "(Clone)" : source.name);
            copy.SetActive(false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            copy.tag = source.tag;
            copy.layer = source.layer;
            foreach (var c in source.components.Skip(1))
            {
                var clone = (Component)c.GetType().GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(c, null);
                clone.Attach(copy);
                if (clone is Behaviour b) { b.awoken = false; b.started = false; }
                if (clone is MonoBehaviour mb) typeof(MonoBehaviour).GetField("coroutines", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(mb, new List<Coroutine>());
                copy.components.Add(clone);
            }
            foreach (Transform child in source.transform.Children.ToList()) CloneObject(child.gameObject, copy.transform);
            if (parent != null) copy.transform.SetParent(parent, false);
            copy.SetActive(source.activeSelf || source.asset);
            return copy;
        }
    }

    public class Transform : Component, IEnumerable
    {
        private Transform _parent;
        internal readonly List<Transform> Children = new List<Transform>();

        public Vector3 localPosition { get; set; } = Vector3.zero;
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? localRotation : _parent.rotation * localRotation;
            set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetParent(Transform p) => SetParent(p, true);

        public void SetParent(Transform p, bool worldPositionStays)
        {
            Vector3 pos = position;
            Quaternion rot = rotation;
            _parent?.Children.Remove(this);
            _parent = p;
            p?.Children.Add(this);
            if (worldPositionStays) { position = pos; rotation = rot; }
        }

        public Transform Find(string n)
        {
            string[] parts = n.Split('/');
            Transform t = this;
            foreach (var part in parts)
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public Vector3 TransformPoint(Vector3 p)
        {
            Vector3 scaled = Vector3.Scale(p, localScale);
            return position + rotation * scaled;
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            return new Vector3(local.x / NonZero(localScale.x), local.y / NonZero(localScale.y), local.z / NonZero(localScale.z));
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        public void Rotate(Vector3 axis, float angle) => localRotation = localRotation * Quaternion.AngleAxis(angle, axis);

        private static float NonZero(float v) => Math.Abs(v) < 1e-6f ? 1f : v;

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();

        internal void BecomeRect(GameObject go)
        {
            var rect = new RectTransform();
            rect.Attach(go);
            rect._parent = _parent;
            if (_parent != null) _parent.Children[_parent.Children.IndexOf(this)] = rect;
            rect.Children.AddRange(Children);
            foreach (var child in Children) child._parent = rect;
            rect.localPosition = localPosition;
            rect.localRotation = localRotation;
            rect.localScale = localScale;
            go.components[0] = rect;
            destroyed = true;
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new Vector2(0.5f, 0.5f);
        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 offsetMin { get; set; }
        public Vector2 offsetMax { get; set; }
        /// <summary>
        /// Always starts at (0, 0) with sizeDelta as its size; Unity offsets the rect by the pivot,
        /// so the default pivot of 0.5 with size 100 gives a start of (-50, -50), and stretched
        /// anchors change its size too.
        /// </summary>
        public Rect rect => new Rect(0f, 0f, sizeDelta.x, sizeDelta.y);
    }

    public static class Time
    {
        public static float time { get; internal set; }
        public static float deltaTime { get; internal set; } = 0.02f;
        public static float unscaledDeltaTime { get; internal set; } = 0.02f;
        public static float timeSinceLevelLoad { get; internal set; }
    }

    /// <summary>
    /// Only these keys exist, and their numeric values differ from Unity's KeyCode.
    /// </summary>
    public enum KeyCode
    {
        None, F, G, H, K, T, V, Y, F8
    }

    /// <summary>Keys are pressed by the host with Press: down for the next frame.</summary>
    public static class Input
    {
        private static readonly HashSet<KeyCode> _down = new HashSet<KeyCode>();

        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);

        public static void Press(KeyCode key) => _down.Add(key);

        internal static void EndFrame() => _down.Clear();
    }

    public static class Random
    {
        /// <summary>
        /// Seeded with a fixed value, so every run repeats the same numbers; Unity picks a seed at
        /// startup.
        /// </summary>
        private static System.Random _rng = new System.Random(12345);

        public static void InitState(int seed) => _rng = new System.Random(seed);

        /// <summary>
        /// Never returns 1, as NextDouble stays below it; Unity's value can be 1.
        /// </summary>
        public static float value => (float)_rng.NextDouble();

        public static float Range(float min, float max) => min + (float)_rng.NextDouble() * (max - min);

        public static int Range(int min, int max) => max <= min ? min : _rng.Next(min, max);

        /// <summary>
        /// Three uniform Euler angles do not spread rotations uniformly as Unity's Random.rotation
        /// does.
        /// </summary>
        public static Quaternion rotation => Quaternion.Euler(Range(0f, 360f), Range(0f, 360f), Range(0f, 360f));
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.WriteLine("Error: " + message);
        public static void LogException(Exception e) => Console.WriteLine("Exception: " + e);
    }

    public static class Resources
    {
        /// <summary>
        /// Lists only live GameObjects and components, active or not; ScriptableObject instances
        /// never appear, whereas Unity also returns loaded assets.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Engine.AllObjects().OfType<T>().ToArray();
    }
}
