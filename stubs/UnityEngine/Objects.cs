// Stand-in for the Unity engine: objects, components, transforms, frames, coroutines and scenes.
// Written from what the plugin, the game stand-in and the example call; not Unity's own code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private string _name = "";
    internal bool Destroyed;

    public virtual string name { get => _name; set => _name = value; }

    // A destroyed object compares equal to null, as the plugin's null checks expect.
    private static Object Alive(Object o) => o is null || o.Destroyed ? null : o;
    public static bool operator ==(Object a, Object b) => ReferenceEquals(Alive(a), Alive(b));
    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => Alive(o) is not null;

    public static T Instantiate<T>(T original) where T : Object => Copy(original, null, true, null);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
        Copy(original, parent, worldPositionStays, null);
    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object =>
        Copy(original, null, true, (position, rotation));

    private static T Copy<T>(T original, Transform parent, bool worldStays, (Vector3, Quaternion)? pose) where T : Object
    {
        // Only a game object or one of its components can be copied here; Unity's Instantiate also
        // copies other objects such as materials and meshes.
        var src = original as GameObject ?? (original as Component)?.gameObject
            ?? throw new ArgumentException("only objects and their components can be copied here");
        var map = new Dictionary<Object, Object>();
        // The copy gets fresh components, and then every instance field declared below Component
        // is copied from the original, private and unserialized ones included; Unity copies only
        // serialized fields into a clone.
        var go = CopyTree(src, map);
        go.name = src.name + "(Clone)";
        // Component fields that point into the original tree point at the copy's counterparts.
        foreach (var (from, to) in map.Where(p => p.Key is Component && p.Key is not Transform).ToList())
            for (var t = from.GetType(); t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    f.SetValue(to, Remap(f.GetValue(from), map));
        var (pos, rot) = pose ?? (src.transform.position, src.transform.rotation);
        if (parent != null) go.transform.Reparent(parent, false);
        if (parent == null || worldStays) go.transform.SetPositionAndRotation(pos, rot);
        if (go.activeInHierarchy) Loop.Wake(go);
        return (T)map[original];
    }

    private static GameObject CopyTree(GameObject src, Dictionary<Object, Object> map)
    {
        var go = new GameObject(src.name) { layer = src.layer, tag = src.tag };
        go.activeSelf = src.activeSelf;
        map[src] = go;
        map[src.transform] = go.transform;
        go.transform.localPosition = src.transform.localPosition;
        go.transform.localRotation = src.transform.localRotation;
        go.transform.localScale = src.transform.localScale;
        foreach (var c in src.Components.Where(c => c is not Transform))
            map[c] = go.Attach((Component)Activator.CreateInstance(c.GetType(), true));
        foreach (var child in src.transform.Children)
            CopyTree(child.gameObject, map).transform.Reparent(go.transform, false);
        return go;
    }

    private static object Remap(object v, Dictionary<Object, Object> map)
    {
        if (v is Object o) return map.TryGetValue(o, out var m) ? m : o;
        if (v is Array a && !a.GetType().GetElementType().IsPrimitive)
        {
            var c = (Array)a.Clone();
            for (var i = 0; i < a.Length; i++) c.SetValue(Remap(a.GetValue(i), map), i);
            return c;
        }
        // Structs such as LOD carry arrays of renderers.
        if (v != null && v.GetType().IsValueType && !v.GetType().IsPrimitive && !v.GetType().IsEnum)
            foreach (var f in v.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                if (!f.FieldType.IsPrimitive) f.SetValue(v, Remap(f.GetValue(v), map));
        return v;
    }

    // Destruction is immediate here: OnDestroy runs and the object reads as null at once.
    public static void Destroy(Object obj) => DestroyImmediate(obj);

    public static void DestroyImmediate(Object obj)
    {
        // Destroying a Transform is silently ignored here; Unity refuses it with an error.
        if (obj is null || obj.Destroyed || obj is Transform) return;
        if (obj is GameObject go)
        {
            foreach (var child in go.transform.Children.ToArray()) DestroyImmediate(child.gameObject);
            foreach (var c in go.Components.ToArray()) DestroyImmediate(c);
            go.transform.Detach();
            Loop.Roots.Remove(go);
        }
        else if (obj is Component c)
        {
            if (c.Awoken) Loop.Call(c, "OnDestroy");
            Loop.Forget(c);
            c.gameObject.Components.Remove(c);
        }
        obj.Destroyed = true;
    }

    public static void DontDestroyOnLoad(Object target)
    {
        // A child marks its root here; Unity accepts only root objects and warns for a child.
        var go = target as GameObject ?? ((Component)target).gameObject;
        while (go.transform.parent != null) go = go.transform.parent.gameObject;
        go.Kept = true;
    }
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = [];
    internal bool Kept;

    public GameObject() : this("New Game Object") { }

    public GameObject(string name)
    {
        this.name = name;
        transform = (Transform)Attach(new Transform());
        Loop.Roots.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool activeSelf { get; internal set; } = true;
    public bool activeInHierarchy => activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (activeSelf == value) return;
        activeSelf = value;
        // Only Awake is sent, and only once: switching on sends no OnEnable and switching off no
        // OnDisable, unlike Unity.
        if (activeInHierarchy) Loop.Wake(this);
    }

    internal Component Attach(Component c)
    {
        c.Owner = this;
        Components.Add(c);
        return c;
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var c = Attach((Component)Activator.CreateInstance(type, true));
        if (activeInHierarchy) Loop.Awake(c);
        return c;
    }

    public T GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        Gather(this, includeInactive, found);
        return found.ToArray();
    }

    private static void Gather<T>(GameObject go, bool includeInactive, List<T> found)
    {
        if (!includeInactive && !go.activeInHierarchy) return;
        found.AddRange(go.Components.OfType<T>());
        foreach (var child in go.transform.Children) Gather(child.gameObject, includeInactive, found);
    }

    public T GetComponentInParent<T>()
    {
        // Inactive parents are searched too; Unity's GetComponentInParent without includeInactive
        // skips components on inactive objects.
        for (var t = transform; t != null; t = t.parent)
            if (t.gameObject.GetComponent<T>() is { } found) return found;
        return default;
    }
}

public class Component : Object
{
    internal GameObject Owner;
    internal bool Awoken, Started;

    public GameObject gameObject => Owner;
    public Transform transform => Owner.transform;
    public override string name { get => Owner.name; set => Owner.name = value; }
    public T GetComponent<T>() => Owner.GetComponent<T>();
    public T[] GetComponents<T>() => Owner.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => Owner.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Owner.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>() => Owner.GetComponentInParent<T>();
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain flag: setting it sends no OnEnable or OnDisable, which Unity does.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        // Starts even on an inactive object; Unity refuses with an error when the game object is
        // inactive.
        var c = new Coroutine { Owner = this };
        c.Stack.Push(routine);
        // As in the engine, the first part runs at once.
        Loop.Advance(c);
        if (!c.Done) Loop.Coroutines.Add(c);
        return c;
    }
}

public class Transform : Component
{
    // Bumped on every move, so colliders know when to read their pose again.
    internal static int Version;
    internal readonly List<Transform> Children = [];
    private Transform _parent;
    private Vector3 _position;
    private Quaternion _rotation = Quaternion.identity;
    private Vector3 _scale = Vector3.one;

    internal Transform() { }

    public Transform parent => _parent;
    public int childCount => Children.Count;
    public Transform GetChild(int index) => Children[index];

    public void SetParent(Transform parent, bool worldPositionStays = true)
    {
        Reparent(parent, worldPositionStays);
        if (gameObject.activeInHierarchy) Loop.Wake(gameObject);
    }

    internal void Reparent(Transform parent, bool worldPositionStays)
    {
        var (pos, rot, scale) = (position, rotation, lossyScale);
        Detach();
        _parent = parent;
        if (parent == null) Loop.Roots.Add(gameObject);
        else parent.Children.Add(this);
        if (worldPositionStays)
        {
            SetPositionAndRotation(pos, rot);
            var ps = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / ps.x, scale.y / ps.y, scale.z / ps.z);
        }
        Version++;
    }

    internal void Detach()
    {
        if (_parent != null) _parent.Children.Remove(this);
        else Loop.Roots.Remove(gameObject);
        _parent = null;
    }

    public Vector3 localPosition { get => _position; set { _position = value; Version++; } }
    public Quaternion localRotation { get => _rotation; set { _rotation = value; Version++; } }
    public Vector3 localScale { get => _scale; set { _scale = value; Version++; } }

    public Vector3 position
    {
        get => _parent == null ? _position : _parent.TransformPoint(_position);
        set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => _parent == null ? _rotation : _parent.rotation * _rotation;
        set => localRotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
    }

    public Vector3 lossyScale => _parent == null ? _scale : Vector3.Scale(_parent.lossyScale, _scale);
    public Vector3 up => rotation * Vector3.up;
    public Vector3 forward => rotation * Vector3.forward;

    public Matrix4x4 localToWorldMatrix =>
        (_parent == null ? Matrix4x4.identity : _parent.localToWorldMatrix) * Matrix4x4.TRS(_position, _rotation, _scale);

    public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;
    public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
    public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

    public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
    {
        this.position = position;
        this.rotation = rotation;
    }
}

public sealed class Coroutine
{
    internal readonly Stack<IEnumerator> Stack = new();
    internal MonoBehaviour Owner;
    internal object Wait;
    internal int Since;
    internal float Until;
    internal bool Done;
}

public sealed class WaitForSeconds(float seconds)
{
    internal readonly float Seconds = seconds;
}

public sealed class WaitForSecondsRealtime(float time)
{
    internal readonly float Seconds = time;
}

public sealed class WaitForEndOfFrame;

public static class Time
{
    private static readonly Stopwatch Clock = Stopwatch.StartNew();

    // Each frame of the stand-in is 1/30 s of game time, or 1/captureFramerate when that is set.
    public static float deltaTime { get; private set; } = 1f / 30f;
    public static float time { get; private set; }
    public static int captureFramerate { get; set; }
    internal static float Real => (float)Clock.Elapsed.TotalSeconds;

    internal static void Tick()
    {
        deltaTime = 1f / (captureFramerate > 0 ? captureFramerate : 30);
        time += deltaTime;
    }
}

public enum FullScreenMode { ExclusiveFullScreen, FullScreenWindow, MaximizedWindow, Windowed }

public static class Screen
{
    public static int width { get; private set; } = 1280;
    public static int height { get; private set; } = 720;

    /// <summary>
    /// The mode is ignored and the size changes at once; Unity applies the change when the current
    /// frame ends.
    /// </summary>
    public static void SetResolution(int width, int height, FullScreenMode fullscreenMode) =>
        (Screen.width, Screen.height) = (width, height);
}

public static class Application
{
    private static bool _quit;

    public static void Quit() => _quit = true;

    // The host's loop: frames until Quit or the cap; true when the program quit.
    public static bool Run(int maxFrames)
    {
        _quit = false;
        for (var i = 0; i < maxFrames && !_quit; i++) Step();
        return _quit;
    }

    public static void Step() => Loop.Frame();
}

// The frame: Start for new behaviours, Update, LateUpdate, coroutines, then end-of-frame waits.
internal static class Loop
{
    internal static readonly List<GameObject> Roots = [];
    internal static readonly List<MonoBehaviour> Behaviours = [];
    internal static readonly List<Collider> Colliders = [];
    internal static readonly List<Coroutine> Coroutines = [];
    private static readonly Dictionary<(Type, string), MethodInfo> Methods = [];
    private static int _frame;

    internal static void Frame()
    {
        _frame++;
        Time.Tick();
        foreach (var b in Behaviours.ToArray())
            if (!b.Started && Runs(b)) { b.Started = true; Call(b, "Start"); }
        foreach (var name in new[] { "Update", "LateUpdate" })
            foreach (var b in Behaviours.ToArray())
                if (b.Started && Runs(b)) Call(b, name);
        // Coroutines resume after LateUpdate here; in Unity, those waiting on null or
        // WaitForSeconds resume after Update and before LateUpdate.
        Resume(false);
        Resume(true);
    }

    private static bool Runs(MonoBehaviour b) => !b.Destroyed && b.enabled && b.gameObject.activeInHierarchy;

    internal static void Wake(GameObject go)
    {
        foreach (var c in go.Components.ToArray()) Awake(c);
        foreach (var child in go.transform.Children.ToArray())
            if (child.gameObject.activeSelf) Wake(child.gameObject);
    }

    internal static void Awake(Component c)
    {
        if (c.Awoken || c.Destroyed) return;
        c.Awoken = true;
        if (c is MonoBehaviour b) Behaviours.Add(b);
        if (c is Collider col) Colliders.Add(col);
        Call(c, "Awake");
    }

    internal static void Forget(Component c)
    {
        if (c is MonoBehaviour b) Behaviours.Remove(b);
        if (c is Collider col) Colliders.Remove(col);
    }

    // Calls a message method of any visibility; as in the engine, an exception is logged and the frame goes on.
    internal static void Call(Component c, string method)
    {
        var type = c.GetType();
        if (!Methods.TryGetValue((type, method), out var m))
        {
            for (var t = type; m == null && t != typeof(Component); t = t.BaseType)
                m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            Methods[(type, method)] = m;
        }
        try { m?.Invoke(c, null); }
        catch (TargetInvocationException e) { Console.WriteLine($"Exception in {type.Name}.{method}: {e.InnerException}"); }
    }

    internal static void Advance(Coroutine c)
    {
        while (c.Stack.Count > 0)
        {
            var top = c.Stack.Peek();
            try
            {
                if (!top.MoveNext()) { c.Stack.Pop(); continue; }
            }
            catch (Exception e)
            {
                Console.WriteLine($"Exception in a coroutine of {c.Owner.GetType().Name}: {e}");
                break;
            }
            // A yielded iterator runs to its end before the outer one goes on.
            if (top.Current is IEnumerator inner) { c.Stack.Push(inner); continue; }
            c.Wait = top.Current;
            c.Since = _frame;
            c.Until = c.Wait switch
            {
                WaitForSeconds w => Time.time + w.Seconds,
                WaitForSecondsRealtime r => Time.Real + r.Seconds,
                _ => 0f
            };
            return;
        }
        c.Done = true;
    }

    private static void Resume(bool endOfFrame)
    {
        // Only destruction of the behaviour ends a coroutine here; Unity also stops coroutines
        // when the game object is deactivated.
        foreach (var c in Coroutines.ToArray())
        {
            bool ready = c.Wait switch
            {
                WaitForEndOfFrame => endOfFrame,
                WaitForSeconds => !endOfFrame && Time.time >= c.Until,
                WaitForSecondsRealtime => !endOfFrame && Time.Real >= c.Until,
                Coroutine other => !endOfFrame && other.Done,
                _ => !endOfFrame && _frame > c.Since
            };
            // A coroutine ends with its behaviour.
            if (!c.Owner) c.Done = true;
            else if (ready) Advance(c);
            if (c.Done) Coroutines.Remove(c);
        }
    }
}
