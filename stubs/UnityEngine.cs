// Stand-in for UnityEngine's core (not Unity): objects, components, the hierarchy, the lifecycle
// messages and a simulated clock. Nothing is rendered; Engine.Step is the frame loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public enum HideFlags { None = 0 }

public enum PrimitiveType { Sphere, Cylinder, Cube }

public class Object
{
    internal bool destroyed;
    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }

    // A destroyed object compares equal to null, as in Unity.
    public static bool operator ==(Object a, Object b)
    {
        bool aNull = a is null || a.destroyed, bNull = b is null || b.destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object a, Object b) => !(a == b);
    public static implicit operator bool(Object o) => !(o is null) && !o.destroyed;
    public override bool Equals(object other) => ReferenceEquals(this, other);
    public override int GetHashCode() => base.GetHashCode();

    /// <summary>
    /// Destroy acts at once here, sending OnDisable and OnDestroy before it returns, while Unity
    /// defers destruction to the end of the frame.
    /// </summary>
    public static void Destroy(Object target)
    {
        if (target is GameObject go) Engine.Destroy(go);
        else if (target is Component c && c.gameObject != null) c.gameObject.RemoveComponent(c);
        else if (target != null) { target.destroyed = true; Engine.assets.Remove(target); }
    }

    public static T Instantiate<T>(T original) where T : Object
    {
        if (original is GameObject go) return (T)(Object)Engine.Clone(go, out _);
        var component = (Component)(Object)original;
        Engine.Clone(component.gameObject, out var map);
        return (T)map[component];
    }

    /// <summary>Components on objects that are active in the hierarchy.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object
        => Engine.objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<T>().ToArray();
}

public class GameObject : Object
{
    internal readonly List<Component> components = new();
    internal bool active = true;
    public int layer;
    /// <summary>
    /// The tag is a plain field here, so any string is stored, unlike Unity, which throws when it
    /// is set to a tag that the project does not define.
    /// </summary>
    public string tag = "Untagged";
    public Transform transform { get; }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        Engine.objects.Add(this);
    }

    public bool activeInHierarchy => !destroyed && active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        active = value;
        Engine.Refresh(this);
    }

    internal void Attach(Component component)
    {
        component.gameObject = this;
        components.Add(component);
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        var component = (Component)Activator.CreateInstance(type, true);
        Attach(component);
        Engine.Refresh(component);
        return component;
    }

    internal void RemoveComponent(Component component)
    {
        if (component is Behaviour b && b.running) { b.running = false; Engine.Send(b, "OnDisable"); }
        if (component is Behaviour awake && awake.awoken) Engine.Send(awake, "OnDestroy");
        components.Remove(component);
        component.destroyed = true;
    }

    public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);

    /// <summary>
    /// Every primitive gets a BoxCollider here, unlike Unity, which gives a sphere a SphereCollider
    /// and a cylinder a CapsuleCollider.
    /// </summary>
    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        var go = new GameObject(type.ToString());
        go.AddComponent<MeshFilter>();
        go.AddComponent<MeshRenderer>();
        go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; }
    public Transform transform => gameObject.transform;
    public new string name { get => gameObject.name; set => gameObject.name = value; }
    public T GetComponent<T>() => gameObject.GetComponent<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => transform.Walk(includeInactive).SelectMany(o => o.components).OfType<T>().FirstOrDefault();

    public T GetComponentInParent<T>()
    {
        for (var t = transform; t != null; t = t.parent)
        {
            var found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }
}

public class Behaviour : Component
{
    internal bool awoken, started, running;
    internal bool isEnabled = true;

    public bool enabled
    {
        get => isEnabled;
        set { isEnabled = value; if (gameObject != null) Engine.Refresh(this); }
    }

    public bool isActiveAndEnabled => running;
}

public class MonoBehaviour : Behaviour { }

public class Transform : Component, IEnumerable
{
    private Transform parentTransform;
    internal readonly List<Transform> children = new();
    public Vector3 localPosition = Vector3.zero;
    public Quaternion localRotation = Quaternion.identity;
    public Vector3 localScale = Vector3.one;

    public Transform parent { get => parentTransform; set => SetParent(value); }

    public void SetParent(Transform newParent, bool worldPositionStays = true)
    {
        Vector3 world = position;
        Quaternion worldRotation = rotation;
        parentTransform?.children.Remove(this);
        parentTransform = newParent;
        newParent?.children.Add(this);
        if (worldPositionStays) { position = world; rotation = worldRotation; }
        Engine.Refresh(gameObject);
    }

    private Vector3 Local(Vector3 point) => localPosition + localRotation * Vector3.Scale(localScale, point);

    public Vector3 TransformPoint(Vector3 point) => parent == null ? Local(point) : parent.TransformPoint(Local(point));

    public Vector3 InverseTransformPoint(Vector3 point)
    {
        if (parent != null) point = parent.InverseTransformPoint(point);
        var p = Quaternion.Inverse(localRotation) * (point - localPosition);
        return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
    }

    public Vector3 position
    {
        get => parent == null ? localPosition : parent.TransformPoint(localPosition);
        set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
    }

    public Quaternion rotation
    {
        get => parent == null ? localRotation : parent.rotation * localRotation;
        set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
    }

    internal IEnumerable<GameObject> Walk(bool includeInactive)
    {
        if (!includeInactive && !gameObject.activeInHierarchy) yield break;
        yield return gameObject;
        foreach (var child in children.ToList())
            foreach (var o in child.Walk(includeInactive)) yield return o;
    }

    public IEnumerator GetEnumerator() => children.ToList().GetEnumerator();
}

public class RectTransform : Transform
{
    public Vector2 sizeDelta;
}

public class ScriptableObject : Object
{
    public static T CreateInstance<T>() where T : ScriptableObject, new()
    {
        var asset = new T();
        Engine.assets.Add(asset);
        return asset;
    }
}

public static class Resources
{
    /// <summary>Every live asset and component of the type, active or not.</summary>
    public static T[] FindObjectsOfTypeAll<T>() where T : Object
        => Engine.assets.OfType<T>().Concat(Engine.objects.SelectMany(o => o.components).OfType<T>()).ToArray();
}

public static class Time
{
    /// <summary>
    /// This is the simulated clock, which only Engine.Step advances, unlike Unity, where
    /// realtimeSinceStartup is real elapsed time.
    /// </summary>
    public static float realtimeSinceStartup => (float)Engine.clock;
    public static float deltaTime { get; internal set; }
}

public static class AudioSettings
{
    /// <summary>
    /// dspTime reads the same simulated clock, so audio time and frame time never drift apart here,
    /// unlike Unity's audio clock.
    /// </summary>
    public static double dspTime => Engine.clock;
}

public static class Debug
{
    public static void LogException(Exception exception) => Console.Error.WriteLine(exception);
}

/// <summary>
/// The stand-in's player loop: the frame step, the lifecycle messages, Instantiate's copy and
/// a reset between runs.
/// </summary>
public static class Engine
{
    internal static readonly List<GameObject> objects = new();
    internal static readonly List<Object> assets = new();
    internal static double clock;
    private static readonly Dictionary<(Type, string), MethodInfo> messages = new();

    /// <summary>Advances the clock by delta, then runs Start, Update and LateUpdate.</summary>
    public static void Step(float delta = 0.02f)
    {
        // Only Start, Update and LateUpdate are sent, while Unity's player loop also runs
        // FixedUpdate, coroutines and physics.
        clock += delta;
        Time.deltaTime = delta;
        foreach (var b in Running()) if (!b.started && b.running) { b.started = true; Send(b, "Start"); }
        foreach (var b in Running()) if (b.started && b.running) Send(b, "Update");
        foreach (var b in Running()) if (b.started && b.running) Send(b, "LateUpdate");
    }

    /// <summary>Runs frames for the given simulated seconds.</summary>
    public static void Run(float seconds, float delta = 0.02f)
    {
        for (float t = 0; t < seconds - 1e-4f; t += delta) Step(delta);
    }

    private static List<Behaviour> Running() => objects.Where(o => o.activeInHierarchy).SelectMany(o => o.components).OfType<Behaviour>().Where(b => b.running).ToList();

    /// <summary>Destroys every object and asset, so the next run starts from an empty scene.</summary>
    public static void Reset()
    {
        foreach (var o in objects.Where(o => o.transform.parent == null).ToList()) Destroy(o);
        foreach (var a in assets.ToList()) a.destroyed = true;
        assets.Clear();
        objects.Clear();
        Stubs.ResetStatics();
    }

    internal static void Send(Behaviour target, string message)
    {
        var type = target.GetType();
        if (!messages.TryGetValue((type, message), out var method))
        {
            for (var t = type; t != null && method == null; t = t.BaseType)
                method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            messages[(type, message)] = method;
        }
        // As in Unity, an exception is logged and the loop goes on.
        try { method?.Invoke(target, null); }
        catch (TargetInvocationException e) { Debug.LogException(e.InnerException); }
    }

    internal static void Refresh(GameObject root)
    {
        foreach (var o in root.transform.Walk(true).ToList())
            foreach (var c in o.components.ToList()) Refresh(c);
    }

    /// <summary>Awake when first active, OnEnable and OnDisable as active and enabled change.</summary>
    internal static void Refresh(Component component)
    {
        if (component is not Behaviour b || b.destroyed) return;
        bool active = b.gameObject.activeInHierarchy;
        if (active && !b.awoken) { b.awoken = true; Send(b, "Awake"); }
        bool run = active && b.enabled && !b.destroyed;
        if (run == b.running) return;
        b.running = run;
        Send(b, run ? "OnEnable" : "OnDisable");
    }

    internal static void Destroy(GameObject root)
    {
        if (root.destroyed) return;
        foreach (var o in root.transform.Walk(true).ToList())
        {
            foreach (var c in o.components.ToList())
                if (c is Behaviour b && b.running) { b.running = false; Send(b, "OnDisable"); }
        }
        foreach (var o in root.transform.Walk(true).ToList())
        {
            foreach (var c in o.components.ToList())
            {
                if (c is Behaviour b && b.awoken) Send(b, "OnDestroy");
                c.destroyed = true;
            }
            o.destroyed = true;
            objects.Remove(o);
        }
        root.transform.parent?.children.Remove(root.transform);
    }

    /// <summary>
    /// Copies a hierarchy as Instantiate does: new components, serialized fields copied, and
    /// references into the copied hierarchy pointed at their copies.
    /// </summary>
    internal static GameObject Clone(GameObject original, out Dictionary<Object, Object> map)
    {
        map = new Dictionary<Object, Object>();
        var copies = new List<(Component from, Component to)>();
        GameObject root = null;
        foreach (var o in original.transform.Walk(true).ToList())
        {
            var copy = new GameObject(o.name) { layer = o.layer, tag = o.tag, active = o.active, hideFlags = o.hideFlags };
            root ??= copy;
            map[o] = copy;
            map[o.transform] = copy.transform;
            copy.transform.localPosition = o.transform.localPosition;
            copy.transform.localRotation = o.transform.localRotation;
            copy.transform.localScale = o.transform.localScale;
            if (o != original) copy.transform.SetParent((Transform)map[o.transform.parent], false);
            foreach (var c in o.components)
            {
                if (c is Transform) continue;
                var to = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(to);
                map[c] = to;
                copies.Add((c, to));
            }
        }
        foreach (var (from, to) in copies)
        {
            for (var t = from.GetType(); t != typeof(Behaviour) && t != typeof(Component); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    // Every field of a type from Engine's assembly counts as serialized and is
                    // copied even when private, while Unity copies only public or SerializeField
                    // fields.
                    bool serialized = f.IsPublic || f.IsDefined(typeof(SerializeField)) || t.Assembly == typeof(Engine).Assembly;
                    if (f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute)) || !serialized) continue;
                    var value = f.GetValue(from);
                    // Runtime listeners are not serialized, so each copy gets its own event.
                    if (value is Events.UnityEventBase) value = Activator.CreateInstance(value.GetType());
                    else if (value is Object u && map.TryGetValue(u, out var mapped)) value = mapped;
                    f.SetValue(to, value);
                }
            if (from is Behaviour fb) ((Behaviour)to).isEnabled = fb.isEnabled;
        }
        Refresh(root);
        return root;
    }
}
