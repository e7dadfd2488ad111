// Stands in for Unity's Object, Component, Behaviour and MonoBehaviour: the object model, its
// lifetime (destroyed objects compare equal to null) and the messages (Awake, OnEnable, ...).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
public enum FindObjectsSortMode { None, InstanceID }
public enum FindObjectsInactive { Exclude, Include }

public class Object
{
    private static int _nextId;
    private readonly int _id = ++_nextId;
    private string _name = "";
    internal bool _destroyed;
    internal bool _destroyPending;

    public virtual string name { get => _name; set => _name = value; }
    public HideFlags hideFlags { get; set; }
    public override int GetHashCode() => _id;
    public override bool Equals(object other) => other is Object o ? this == o : other == null && _destroyed;
    public override string ToString() => $"{name} ({GetType().FullName})";

    private static bool Alive(Object o) => (object)o != null && !o._destroyed;
    public static implicit operator bool(Object o) => Alive(o);
    public static bool operator ==(Object a, Object b)
    {
        var aa = Alive(a); var ba = Alive(b);
        if (!aa || !ba) return aa == ba;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);

    public static void Destroy(Object obj) => Destroy(obj, 0f);
    public static void Destroy(Object obj, float t)
    {
        if (!Alive(obj) || obj._destroyPending) return;
        if (t > 0f) { StandInLoop.DestroyLater(obj, t); return; }
        obj._destroyPending = true;
        StandInLoop.QueueDestroy(obj);
    }

    // Ends this object's life; GameObject and Component send their messages first.
    internal virtual void DestroyNow() => _destroyed = true;

    /// <summary>
    /// The body is empty here. Unity moves the root object to a scene that survives scene loads,
    /// while this stub leaves it where it is.
    /// </summary>
    public static void DontDestroyOnLoad(Object target) { }

    /// <summary>
    /// Unity throws an ArgumentException when original is null. For a Component, Unity copies the
    /// whole GameObject and returns the matching component. Here a Component gives the shallow copy
    /// from Clone, which still points at the original's GameObject.
    /// </summary>
    public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);
    public static T Instantiate<T>(T original, Transform parent) where T : Object => Instantiate(original, parent, false);
    public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object
    {
        var copy = (T)original.Clone(null);
        var t = copy is GameObject g ? g.transform : (copy as Component)?.transform;
        t?.SetParent(parent, worldPositionStays);
        return copy;
    }

    // A shallow copy; GameObject overrides it to copy its hierarchy.
    internal virtual Object Clone(GameObject owner) => (Object)MemberwiseClone();

    public static T[] FindObjectsByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, FindObjectsSortMode.None);
    public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => FindObjectsByType<T>(FindObjectsInactive.Exclude, sortMode);
    /// <summary>
    /// The sortMode argument is ignored here. Results come in the order the GameObjects are kept,
    /// each followed by its components, while Unity sorts by instance ID when InstanceID is
    /// requested.
    /// </summary>
    public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object
    {
        var all = new List<T>();
        foreach (var go in StandInLoop.GameObjects.ToArray())
        {
            if (go._destroyed || (inactive == FindObjectsInactive.Exclude && !go.activeInHierarchy)) continue;
            if (go is T g) all.Add(g);
            foreach (var c in go._components) if (c is T tc && !c._destroyed) all.Add(tc);
        }
        return all.ToArray();
    }
    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>();
    public static T FindAnyObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
    public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>().FirstOrDefault();
}

public class Component : Object
{
    internal GameObject _gameObject;
    public GameObject gameObject => _gameObject;
    public Transform transform => _gameObject?.transform;
    public override string name { get => _gameObject.name; set => _gameObject.name = value; }
    public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
    public bool CompareTag(string t) => _gameObject.CompareTag(t);
    public T GetComponent<T>() => _gameObject.GetComponent<T>();
    public Component GetComponent(Type type) => _gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
    public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
    public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        // Unity refuses to destroy a Transform and logs an error. Here, destroying a Transform
        // destroys its whole GameObject.
        if (this is Transform) { _gameObject.DestroyNow(); return; }
        StandInLoop.ComponentGoing(this);
        _gameObject._components.Remove(this);
        _destroyed = true;
    }

    // Called once the GameObject is active for the first time (Awake) and whenever this component's
    // live state may have changed (OnEnable/OnDisable); Behaviour does the work.
    internal virtual void Refresh() { }
}

public class Behaviour : Component
{
    private bool _enabled = true;
    internal bool _awoken, _live, _started;
    internal int _order;

    public bool enabled
    {
        get => _enabled;
        set { if (_enabled == value) return; _enabled = value; Refresh(); }
    }
    public bool isActiveAndEnabled => _live;

    internal override void Refresh()
    {
        if (_destroyed || _gameObject == null) return;
        var active = _gameObject.activeInHierarchy;
        if (active && !_awoken)
        {
            _awoken = true;
            StandInLoop.Send(this, "Awake");
            if (_destroyed) return;
        }
        var want = active && _enabled && _awoken;
        if (want == _live) return;
        _live = want;
        if (want) StandInLoop.Send(this, "OnEnable");
        else
        {
            if (this is MonoBehaviour mb) StandInLoop.StopCoroutines(mb, deactivated: true);
            StandInLoop.Send(this, "OnDisable");
        }
    }
}

public class MonoBehaviour : Behaviour
{
    public Coroutine StartCoroutine(IEnumerator routine) => StandInLoop.StartCoroutine(this, routine);
    public void StopCoroutine(Coroutine routine) => StandInLoop.StopCoroutine(routine);
    public void StopCoroutine(IEnumerator routine) => StandInLoop.StopCoroutine(this, routine);
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DisallowMultipleComponent : Attribute { }

[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
public sealed class RequireComponent : Attribute
{
    /// <summary>
    /// Only the one-type constructor exists here. Unity's RequireComponent also accepts two or
    /// three types.
    /// </summary>
    public Type m_Type0;
    public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
}

[AttributeUsage(AttributeTargets.Class)]
public sealed class DefaultExecutionOrder : Attribute
{
    public int order { get; }
    public DefaultExecutionOrder(int order) { this.order = order; }
}

[AttributeUsage(AttributeTargets.Field)]
public sealed class SerializeField : Attribute { }

public enum RuntimeInitializeLoadType { AfterSceneLoad = 0, BeforeSceneLoad = 1, AfterAssembliesLoaded = 2, BeforeSplashScreen = 3, SubsystemRegistration = 4 }

[AttributeUsage(AttributeTargets.Method)]
public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
{
    public RuntimeInitializeLoadType loadType { get; }
    public RuntimeInitializeOnLoadMethodAttribute() : this(RuntimeInitializeLoadType.AfterSceneLoad) { }
    public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType loadType) { this.loadType = loadType; }
}
