// Stand-in for UnityEngine's objects: Object, GameObject, Component, Behaviour, MonoBehaviour and
// coroutines, with Unity's lifecycle (Awake and OnEnable on AddComponent, Start before the first
// Update, Destroy at the end of the frame with OnDestroy, a destroyed object equal to null).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private string _name = "";
    internal bool Destroyed;

    public virtual string name { get => _name; set => _name = value; }

    public static void Destroy(Object? obj)
    {
        if (obj != null) EngineLoop.PendingDestroy.Add(obj);
    }

    public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
    {
        GameObject source = original as GameObject ?? ((Component)(object)original).gameObject;
        GameObject copy = source.Clone(null);
        copy.name = source.name + "(Clone)";
        copy.transform.SetPositionAndRotation(position, rotation);
        // Awake once the whole copy is made and placed, parents before children.
        foreach (Behaviour behaviour in copy.GetComponentsInChildren<Behaviour>(true)) EngineLoop.Awake(behaviour);
        // Every Behaviour in the copy gets Awake above, including those on inactive objects,
        // whereas Unity holds back Awake on an inactive GameObject until it is activated.
        return original is GameObject ? (T)(object)copy : (T)(object)copy.GetComponent(original.GetType())!;
    }

    /// <summary>Every active, live component of a type in the scene.</summary>
    public static T[] FindObjectsOfType<T>() where T : Object =>
        EngineLoop.Live.Where(g => !g.Destroyed && g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

    public static implicit operator bool(Object? obj) => obj is { Destroyed: false };

    public static bool operator ==(Object? a, Object? b)
    {
        bool aNull = a is null || a.Destroyed, bNull = b is null || b.Destroyed;
        return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => other is Object o ? this == o : other is null && Destroyed;

    public override int GetHashCode() => base.GetHashCode();

    public override string ToString() => $"{name} ({GetType().FullName})";
}

public sealed class GameObject : Object
{
    private readonly List<Component> _components = new List<Component>();
    private bool _active = true;

    public GameObject() : this("New Game Object")
    {
    }

    public GameObject(string name)
    {
        this.name = name;
        transform = new Transform();
        Attach(transform);
        EngineLoop.Live.Add(this);
    }

    public Transform transform { get; }
    public int layer { get; set; }
    public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
    public GameObject gameObject => this;

    /// <summary>
    /// Only the flag changes, while Unity sends OnEnable or OnDisable to the behaviours on the
    /// object and below it.
    /// </summary>
    public void SetActive(bool value) => _active = value;

    public T AddComponent<T>() where T : Component, new() => (T)AddComponent(typeof(T));

    public Component AddComponent(Type type)
    {
        Component component = (Component)Activator.CreateInstance(type, true)!;
        Attach(component);
        // Awake runs here even when the GameObject is inactive, where Unity waits until the object
        // becomes active.
        if (component is Behaviour behaviour) EngineLoop.Awake(behaviour);
        return component;
    }

    private void Attach(Component component)
    {
        component.gameObject = this;
        _components.Add(component);
    }

    internal void Detach(Component component) => _components.Remove(component);

    internal IEnumerable<Component> Components => _components.Where(c => !c.Destroyed);

    public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();

    public Component? GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);

    public T[] GetComponents<T>() => Components.OfType<T>().ToArray();

    public T? GetComponentInChildren<T>() => GetComponentsInChildren<T>(false).FirstOrDefault();

    public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
        Hierarchy().Where(g => includeInactive || g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();

    public T? GetComponentInParent<T>()
    {
        for (Transform? t = transform; t != null; t = t.parent)
        {
            T? found = t.gameObject.GetComponent<T>();
            if (found != null) return found;
        }
        return default;
    }

    /// <summary>This object and everything under it, parents before children.</summary>
    internal IEnumerable<GameObject> Hierarchy()
    {
        yield return this;
        foreach (Transform child in transform.Children.ToArray())
            foreach (GameObject g in child.gameObject.Hierarchy())
                yield return g;
    }

    internal GameObject Clone(Transform? parent)
    {
        GameObject copy = new GameObject(name) { layer = layer, _active = _active };
        copy.transform.SetParent(parent, false);
        copy.transform.localPosition = transform.localPosition;
        copy.transform.localRotation = transform.localRotation;
        copy.transform.localScale = transform.localScale;
        foreach (Component c in Components.Where(c => c is not Transform).ToList())
            copy.Attach(c.CloneComponent());
        foreach (Transform child in transform.Children.ToArray()) child.gameObject.Clone(copy.transform);
        return copy;
    }

    public static GameObject CreatePrimitive(PrimitiveType type)
    {
        GameObject go = new GameObject(type.ToString());
        // No MeshFilter is added, and every type but Sphere gets a BoxCollider, whereas Unity
        // gives Capsule and Cylinder a CapsuleCollider and Plane and Quad a MeshCollider.
        go.AddComponent<MeshRenderer>();
        if (type == PrimitiveType.Sphere) go.AddComponent<SphereCollider>();
        else go.AddComponent<BoxCollider>();
        return go;
    }
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }

    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public T? GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

    internal virtual Component CloneComponent()
    {
        // A shallow copy of every field, private and unserialized ones too, with references left
        // on the originals; Unity's Instantiate copies only serialized fields and points
        // references inside the copied hierarchy at the copies.
        Component copy = (Component)MemberwiseClone();
        copy.Destroyed = false;
        if (copy is Behaviour behaviour) behaviour.Started = false;
        return copy;
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// A plain property, so setting it sends neither OnEnable nor OnDisable as Unity does.
    /// </summary>
    public bool enabled { get; set; } = true;
    internal bool Started;
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine)
    {
        Coroutine coroutine = new Coroutine(this, routine);
        EngineLoop.Resume(coroutine);
        return coroutine;
    }
}

public sealed class Coroutine
{
    internal readonly MonoBehaviour Owner;
    internal readonly IEnumerator Routine;
    internal bool AtEndOfFrame;
    internal int ReadyFrame;

    internal Coroutine(MonoBehaviour owner, IEnumerator routine)
    {
        Owner = owner;
        Routine = routine;
    }
}

public sealed class WaitForEndOfFrame
{
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrderAttribute : Attribute
{
    public DefaultExecutionOrderAttribute(int order) => this.order = order;
    public int order { get; }
}

/// <summary>
/// The stand-in's own frame loop; Unity has no such class, its player runs the loop. The host calls
/// <see cref="Step"/> once a frame and <see cref="Reset"/> to clear the scene between runs.
/// </summary>
public static class EngineLoop
{
    internal static readonly List<GameObject> Live = new List<GameObject>();
    internal static readonly List<Object> PendingDestroy = new List<Object>();
    private static readonly List<Coroutine> Coroutines = new List<Coroutine>();

    /// <summary>Runs one frame of <paramref name="deltaTime"/> seconds.</summary>
    public static void Step(float deltaTime)
    {
        Time.Advance(deltaTime);
        List<Behaviour> running = Live.Where(g => !g.Destroyed && g.activeInHierarchy)
            .SelectMany(g => g.Components.OfType<Behaviour>())
            .OrderBy(b => Order(b.GetType()))
            .ToList();
        foreach (Behaviour b in running.Where(b => !b.Started && b.enabled))
        {
            b.Started = true;
            Call(b, "Start");
        }
        // Each frame runs only Start and Update, with no FixedUpdate or LateUpdate as in Unity's
        // player loop.
        foreach (Behaviour b in running.Where(b => b.enabled && !b.Destroyed)) Call(b, "Update");
        foreach (Coroutine c in Coroutines.Where(c => !c.AtEndOfFrame && c.ReadyFrame <= Time.frameCount).ToList()) Resume(c);
        foreach (Coroutine c in Coroutines.Where(c => c.AtEndOfFrame).ToList()) Resume(c);
        FlushDestroys();
    }

    /// <summary>Clears the scene: every object is gone, time starts again.</summary>
    public static void Reset()
    {
        foreach (GameObject g in Live.ToList()) Destroy(g);
        Live.Clear();
        PendingDestroy.Clear();
        Coroutines.Clear();
        Time.Reset();
        Input.Reset();
    }

    internal static void Awake(Behaviour b)
    {
        Call(b, "Awake");
        if (b.enabled && b.gameObject.activeInHierarchy) Call(b, "OnEnable");
    }

    /// <summary>Runs a coroutine to its next yield and notes what it waits for.</summary>
    internal static void Resume(Coroutine c)
    {
        if (c.Owner.Destroyed || !c.Owner.gameObject.activeInHierarchy || !c.Routine.MoveNext())
        {
            Coroutines.Remove(c);
            return;
        }
        c.AtEndOfFrame = c.Routine.Current is WaitForEndOfFrame;
        // Any other yielded value, a Coroutine included, waits just one frame, while Unity waits
        // until a yielded Coroutine finishes.
        c.ReadyFrame = Time.frameCount + 1;
        if (!Coroutines.Contains(c)) Coroutines.Add(c);
    }

    private static void FlushDestroys()
    {
        while (PendingDestroy.Count > 0)
        {
            Object[] batch = PendingDestroy.ToArray();
            PendingDestroy.Clear();
            foreach (Object o in batch) Destroy(o);
        }
    }

    private static void Destroy(Object o)
    {
        if (o.Destroyed) return;
        if (o is GameObject g)
        {
            foreach (GameObject child in g.Hierarchy().Reverse().ToList())
            {
                foreach (Component c in child.Components.ToList()) Destroy(c);
                child.Destroyed = true;
                Live.Remove(child);
            }
            g.transform.SetParent(null, false);
            return;
        }
        o.Destroyed = true;
        // Only OnDestroy is sent; Unity first sends OnDisable to a behaviour that was enabled and
        // active.
        if (o is Behaviour b) Call(b, "OnDestroy");
        if (o is Component component && o is not Transform) component.gameObject.Detach(component);
    }

    // What each type runs, looked up once: its execution order, and the method behind each message.
    private static readonly Dictionary<Type, int> Orders = new Dictionary<Type, int>();
    private static readonly Dictionary<(Type, string), MethodInfo?> Messages = new Dictionary<(Type, string), MethodInfo?>();

    private static int Order(Type type)
    {
        if (!Orders.TryGetValue(type, out int order))
            Orders[type] = order = type.GetCustomAttribute<DefaultExecutionOrderAttribute>(true)?.order ?? 0;
        return order;
    }

    private static void Call(Behaviour b, string message)
    {
        if (!Messages.TryGetValue((b.GetType(), message), out MethodInfo? m))
        {
            for (Type? t = b.GetType(); m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            Messages[(b.GetType(), message)] = m;
        }
        m?.Invoke(b, null);
    }
}
