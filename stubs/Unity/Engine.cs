// Stand-in for Unity: objects, components, transforms, lifecycle messages, coroutines and the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine.Accessibility;
using UnityEngine.InputSystem;

namespace UnityEngine
{
    /// Runs what the Unity player would: one Frame call is one frame.
    public static class Engine
    {
        internal static readonly List<GameObject> objects = new();
        internal static readonly List<Object> pendingDestroy = new();
        internal static readonly List<Coroutine> coroutines = new();
        static readonly Dictionary<(Type, string), MethodInfo> messages = new();
        static bool quitSent;
        public static event Action Render;
        public static event Action ResetDone;
        public static bool QuitRequested { get; internal set; }
        public static IEnumerable<GameObject> Roots => objects.Where(o => o.transform.parent == null).ToArray();

        public static void Frame(float deltaTime = 1f / 60f)
        {
            Time.Advance(deltaTime);
            Keyboard.current.Latch();
            Mouse.current.Latch();
            foreach (var b in Behaviours()) if (!b.started && b.isActiveAndEnabled) { b.started = true; Send(b, "Start"); }
            foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "Update");
            Resume(false);
            foreach (var b in Behaviours()) if (b.started && b.isActiveAndEnabled) Send(b, "LateUpdate");
            Canvas.ForceUpdateCanvases();
            Render?.Invoke();
            Resume(true);
            while (pendingDestroy.Count > 0)
            {
                var due = pendingDestroy.ToArray();
                pendingDestroy.Clear();
                foreach (var o in due) if (o) o.DestroyNow();
            }
            if (QuitRequested && !quitSent)
            {
                quitSent = true;
                foreach (var b in Behaviours()) if (b.isActiveAndEnabled) Send(b, "OnApplicationQuit");
            }
        }

        /// Destroys every object now and clears input, time, PlayerPrefs in memory and the quit request.
        public static void Reset()
        {
            while (objects.Count > 0) (objects.FirstOrDefault(o => o.transform.parent == null) ?? objects[0]).DestroyNow();
            pendingDestroy.Clear();
            coroutines.Clear();
            Keyboard.current.Clear();
            Mouse.current.Clear();
            Time.Reset();
            PlayerPrefs.Reset();
            AssistiveSupport.activeHierarchy = null;
            QuitRequested = quitSent = false;
            ResetDone?.Invoke();
        }

        static MonoBehaviour[] Behaviours() => objects.ToArray().SelectMany(o => o.components.OfType<MonoBehaviour>()).ToArray();

        static void Resume(bool endOfFrame)
        {
            foreach (var c in coroutines.ToArray())
                if (c.running && c.endOfFrame == endOfFrame && (endOfFrame || c.frame < Time.frameCount)) c.Step();
        }

        /// Calls a message method found by name on the type or its bases, as Unity does; exceptions are logged.
        internal static void Send(Component target, string message, params object[] args)
        {
            var type = target.GetType();
            if (!messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; t != null && method == null; t = t.BaseType)
                    method = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                        .FirstOrDefault(m => m.Name == message && m.GetParameters().Length == args.Length);
                messages[(type, message)] = method;
            }
            try { method?.Invoke(target, BindingFlags.DoNotWrapExceptions, null, args, null); }
            catch (Exception e) { Debug.LogException(e); }
        }

        /// Brings Awake, OnEnable and OnDisable up to date with the activity of the object and its children.
        internal static void Refresh(GameObject go)
        {
            foreach (var c in go.components.ToArray()) Refresh(c);
            foreach (var child in go.transform.children.ToArray()) Refresh(child.gameObject);
        }

        internal static void Refresh(Component c)
        {
            if (c is not Behaviour b || b.destroyed) return;
            if (!b.awoken && b.gameObject.activeInHierarchy) { b.awoken = true; if (b is MonoBehaviour) Send(b, "Awake"); }
            bool on = b.enabled && !b.removing && b.gameObject.activeInHierarchy;
            if (on != b.live) { b.live = on; if (b is MonoBehaviour) Send(b, on ? "OnEnable" : "OnDisable"); }
            if (b is MonoBehaviour m && !b.gameObject.activeInHierarchy) m.StopAllCoroutines();
        }
    }

    public class Object
    {
        string objectName;
        internal bool destroyed;
        public string name
        {
            get => this is Component c ? c.gameObject.objectName : objectName;
            set { if (this is Component c) c.gameObject.objectName = value; else objectName = value; }
        }
        public static implicit operator bool(Object o) => o is not null && !o.destroyed;
        public static bool operator ==(Object a, Object b) => a ? ReferenceEquals(a, b) : !b;
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);
        public override string ToString() => $"{name} ({GetType().FullName})";

        /// Deferred to the end of the frame, as in Unity.
        public static void Destroy(Object obj) { if (obj) Engine.pendingDestroy.Add(obj); }
        internal virtual void DestroyNow() => destroyed = true;

        public static T FindAnyObjectByType<T>() where T : Object =>
            Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components.Prepend<Object>(o)).OfType<T>().FirstOrDefault();

        /// Clones the whole hierarchy: fields are deep-copied, references inside the hierarchy point at the copies.
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
        {
            var source = original is Component component ? component.gameObject : (GameObject)(Object)original;
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            var clone = Shell(source, map);
            foreach (var (from, to) in map.ToArray())
                if (from is Component c)
                {
                    CopyFields(c, to, map);
                    if (c is Behaviour b) ((Behaviour)to).isEnabled = b.isEnabled;
                }
            clone.name = source.name + "(Clone)";
            clone.transform.parentTransform = null;
            foreach (var t in clone.GetComponentsInChildren<Transform>(true))
            {
                t.gameObject.asset = false;
                Engine.objects.Add(t.gameObject);
                foreach (var c in t.gameObject.components) c.Added();
            }
            clone.transform.SetParent(parent, worldPositionStays);
            Engine.Refresh(clone);
            return (T)map[original];
        }

        static GameObject Shell(GameObject source, Dictionary<object, object> map)
        {
            var copy = new GameObject(source.name, true) { activeSelf = source.activeSelf, tag = source.tag };
            map[source] = copy;
            copy.components.Clear();
            foreach (var c in source.components)
            {
                var made = (Component)Activator.CreateInstance(c.GetType(), true);
                made.gameObject = copy;
                copy.components.Add(made);
                map[c] = made;
            }
            copy.transform = (Transform)map[source.transform];
            foreach (var child in source.transform.children) Shell(child.gameObject, map);
            return copy;
        }

        /// <summary>
        /// Every instance field declared on the component's own types is copied, public or private,
        /// and reference-type values are deep-copied. Unity's Instantiate copies only serialized
        /// fields (public or marked SerializeField, of serializable types). Any other field in a
        /// Unity clone keeps the value its constructor and field initializers gave it.
        /// </summary>
        static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Behaviour) && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                if (t != typeof(MonoBehaviour))
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(to, Copy(f.GetValue(from), map));
        }

        static object Copy(object value, Dictionary<object, object> map)
        {
            if (value == null) return null;
            if (map.TryGetValue(value, out var done)) return done;
            var type = value.GetType();
            if (value is Object || value is string || value is Delegate || value is MemberInfo || type.IsPrimitive || type.IsEnum) return value;
            if (value is Array array)
            {
                var copy = Array.CreateInstance(type.GetElementType(), array.Length);
                map[value] = copy;
                for (int i = 0; i < array.Length; i++) copy.SetValue(Copy(array.GetValue(i), map), i);
                return copy;
            }
            var made = RuntimeHelpers.GetUninitializedObject(type);
            if (!type.IsValueType) map[value] = made;
            for (var t = type; t != null; t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(made, Copy(f.GetValue(value), map));
            return made;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new();
        /// A Resources template (or a clone being built): never active, no messages, not in Engine.Roots.
        internal bool asset, dying;
        public Transform transform { get; internal set; }
        public bool activeSelf { get; internal set; } = true;
        public string tag { get; set; } = "Untagged";
        public bool activeInHierarchy => activeSelf && !asset && !dying && !destroyed && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            foreach (var type in components) AddComponent(type);
        }

        internal GameObject(string name, bool asset)
        {
            this.name = name;
            this.asset = asset;
            transform = new Transform { gameObject = this };
            components.Add(transform);
            if (!asset) Engine.objects.Add(this);
        }

        public void SetActive(bool value)
        {
            if (activeSelf == value) return;
            activeSelf = value;
            Engine.Refresh(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (!GetComponent(required.m_Type0)) AddComponent(required.m_Type0);
            if (type == typeof(RectTransform) && transform is RectTransform) return transform;
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            if (component is RectTransform rect)
            {
                var old = transform;
                rect.parentTransform = old.parentTransform;
                if (old.parentTransform) old.parentTransform.children[old.parentTransform.children.IndexOf(old)] = rect;
                foreach (var child in old.children) { child.parentTransform = rect; rect.children.Add(child); }
                components[0] = transform = rect;
                old.destroyed = true;
            }
            else components.Add(component);
            component.Added();
            Engine.Refresh(component);
            return component;
        }

        public Component GetComponent(Type type) => components.FirstOrDefault(type.IsInstanceOfType);
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
        public T[] GetComponents<T>() => components.OfType<T>().ToArray();
        /// Unity's rule: the object itself is always searched; without includeInactive, objects below or above
        /// it count only while activeSelf, and an inactive child hides its subtree.
        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }
        void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!ReferenceEquals(go, this) && !includeInactive && !go.activeSelf) return;
            found.AddRange(go.components.OfType<T>());
            foreach (var child in go.transform.children) Collect(child.gameObject, includeInactive, found);
        }
        public T GetComponentInParent<T>(bool includeInactive = false)
        {
            for (var t = transform; t; t = t.parent)
                if ((ReferenceEquals(t, transform) || includeInactive || t.gameObject.activeSelf) && t.gameObject.GetComponent<T>() is T found) return found;
            return default;
        }

        internal override void DestroyNow()
        {
            if (destroyed) return;
            dying = true;
            Engine.Refresh(this);
            var all = GetComponentsInChildren<Transform>(true);
            foreach (var t in all)
                foreach (var b in t.gameObject.components.OfType<MonoBehaviour>().ToArray())
                    if (b.awoken && !b.destroyed) Engine.Send(b, "OnDestroy");
            transform.parentTransform?.children.Remove(transform);
            var gone = new HashSet<GameObject>();
            foreach (var t in all)
            {
                gone.Add(t.gameObject);
                t.gameObject.destroyed = true;
                foreach (var c in t.gameObject.components) c.destroyed = true;
            }
            Engine.objects.RemoveAll(gone.Contains);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
        /// Called once the component sits on its object (also on templates and clones).
        internal virtual void Added() { }

        internal override void DestroyNow()
        {
            // Destroying a Transform is silently ignored here: the component stays and is never
            // marked destroyed. Unity instead logs an error telling the caller to destroy the game
            // object.
            if (destroyed || this is Transform) return;
            if (this is Behaviour b)
            {
                b.removing = true;
                Engine.Refresh(this);
                if (b is MonoBehaviour m) { m.StopAllCoroutines(); if (b.awoken) Engine.Send(m, "OnDestroy"); }
            }
            gameObject.components.Remove(this);
            destroyed = true;
        }
    }

    public class Behaviour : Component
    {
        internal bool isEnabled = true, awoken, live, removing;
        public bool enabled
        {
            get => isEnabled;
            set { if (isEnabled == value) return; isEnabled = value; Engine.Refresh(this); }
        }
        /// True between OnEnable and OnDisable.
        public bool isActiveAndEnabled => live;
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// Runs to the first yield at once; stops when the object is deactivated or destroyed, not on enabled = false.
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError($"Coroutine couldn't be started because the game object '{name}' is inactive!");
                return null;
            }
            var coroutine = new Coroutine(this, routine);
            Engine.coroutines.Add(coroutine);
            coroutine.Step();
            return coroutine;
        }

        public void StopAllCoroutines()
        {
            foreach (var c in Engine.coroutines.ToArray()) if (c.owner == this) c.Stop();
        }
    }

    /// A running coroutine: a stack of nested enumerators waiting for the next frame or the end of this one.
    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        readonly Stack<IEnumerator> stack = new();
        internal bool running = true, endOfFrame;
        internal int frame;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine) { this.owner = owner; stack.Push(routine); }

        internal void Step()
        {
            while (running && stack.Count > 0)
            {
                bool more;
                try { more = stack.Peek().MoveNext(); }
                catch (Exception e) { Debug.LogException(e); break; }
                if (!running) return;
                if (!more) { stack.Pop(); continue; }
                var current = stack.Peek().Current;
                if (current is IEnumerator nested) { stack.Push(nested); continue; }
                // Any yielded value other than a nested IEnumerator or WaitForEndOfFrame resumes
                // on the next frame, and that includes a yielded Coroutine. Unity instead waits
                // for a yielded Coroutine to finish and honours its other yield instructions.
                endOfFrame = current is WaitForEndOfFrame;
                frame = Time.frameCount;
                return;
            }
            Stop();
        }

        internal void Stop() { running = false; Engine.coroutines.Remove(this); }
    }

    public sealed class WaitForEndOfFrame { }

    public class Transform : Component, IEnumerable
    {
        internal Transform parentTransform;
        internal readonly List<Transform> children = new();
        Vector3 local;
        internal Transform() { }
        public virtual Vector3 localPosition { get => local; set => local = value; }
        public Vector3 localScale { get; set; } = Vector3.one;
        Vector3 LossyScale => parent ? Vector3.Scale(parent.LossyScale, localScale) : localScale;
        public Vector3 position
        {
            get => parent ? parent.TransformPoint(localPosition) : localPosition;
            set => localPosition = parent ? parent.InverseTransformPoint(value) : value;
        }
        public Transform parent { get => parentTransform; set => SetParent(value); }
        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];

        /// <summary>
        /// No rotation is modelled, so a point is only scaled by localScale and offset by
        /// localPosition at each level. Unity's TransformPoint also applies each level's rotation.
        /// </summary>
        public Vector3 TransformPoint(Vector3 point)
        {
            var p = localPosition + Vector3.Scale(localScale, point);
            return parent ? parent.TransformPoint(p) : p;
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            var p = (parent ? parent.InverseTransformPoint(point) : point) - localPosition;
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }

        public void SetParent(Transform parent) => SetParent(parent, true);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            if (ReferenceEquals(parent, parentTransform)) return;
            Vector3 world = position, scale = LossyScale;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                var over = parent ? parent.LossyScale : Vector3.one;
                localScale = new Vector3(scale.x / over.x, scale.y / over.y, scale.z / over.z);
                position = world;
            }
            Engine.Refresh(gameObject);
        }

        List<Transform> Siblings => parentTransform?.children;
        /// <summary>
        /// A root transform has no sibling order here: GetSiblingIndex gives 0 and SetSiblingIndex
        /// does nothing. Unity orders root objects within their scene and reports their index
        /// there.
        /// </summary>
        public int GetSiblingIndex() => Siblings?.IndexOf(this) ?? 0;
        public void SetSiblingIndex(int index)
        {
            if (Siblings == null) return;
            Siblings.Remove(this);
            Siblings.Insert(Math.Clamp(index, 0, Siblings.Count), this);
        }
        public void SetAsFirstSibling() => SetSiblingIndex(0);
        public void SetAsLastSibling() => SetSiblingIndex(int.MaxValue);

        /// A child by name, or a path of names such as "A/B"; inactive children count.
        public Transform Find(string path)
        {
            var found = this;
            foreach (var part in path.Split('/'))
                if ((found = found.children.FirstOrDefault(c => c.name == part)) == null) return null;
            return found;
        }

        public bool IsChildOf(Transform parent)
        {
            for (var t = this; t; t = t.parent) if (t == parent) return true;
            return false;
        }

        public IEnumerator GetEnumerator()
        {
            for (int i = 0; i < childCount; i++) yield return GetChild(i);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public static class Time
    {
        public static float unscaledDeltaTime { get; private set; }
        public static double unscaledTimeAsDouble { get; private set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            frameCount++;
            unscaledDeltaTime = dt;
            unscaledTimeAsDouble += dt;
        }

        internal static void Reset() { unscaledDeltaTime = 0; unscaledTimeAsDouble = 0; frameCount = 0; }
    }

    public static class Screen
    {
        /// <summary>
        /// The screen is fixed at 1600x900, whereas Unity reports the real size of the window or
        /// display.
        /// </summary>
        public static int width => 1600;
        public static int height => 900;
    }

    public enum RuntimePlatform { OSXPlayer = 1, WindowsPlayer = 2, LinuxPlayer = 13, WebGLPlayer = 17 }

    public static class Application
    {
        public static string streamingAssetsPath => System.IO.Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        /// <summary>
        /// The value is derived from the host operating system and is never WebGLPlayer or an
        /// editor value. Unity returns the WindowsEditor-style values when running inside the
        /// Editor.
        /// </summary>
        public static RuntimePlatform platform => OperatingSystem.IsWindows() ? RuntimePlatform.WindowsPlayer
            : OperatingSystem.IsMacOS() ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        /// <summary>
        /// Both properties are only stored. Engine.Frame runs whenever it is called, so neither
        /// changes frame pacing, unlike Unity, which uses them for that.
        /// </summary>
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        /// Sets Engine.QuitRequested; the frame then sends OnApplicationQuit.
        public static void Quit() => Engine.QuitRequested = true;
    }

    public static class Debug
    {
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
        public static void LogException(Exception exception) => Console.Error.WriteLine("Exception: " + exception);
    }
}
