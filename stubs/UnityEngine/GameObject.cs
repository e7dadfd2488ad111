// Stands in for Unity's GameObject: components, activation and the hierarchy's lifetime.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine;

public sealed class GameObject : Object
{
    internal readonly List<Component> _components = new List<Component>();
    private bool _activeSelf = true;
    private Transform _transform;

    public GameObject() : this("New Game Object") { }
    public GameObject(string name) : this(name, null) { }
    public GameObject(string name, params Type[] components)
    {
        this.name = name;
        var rect = components != null && components.Contains(typeof(RectTransform));
        _transform = rect ? new RectTransform() : new Transform();
        _transform._gameObject = this;
        _components.Add(_transform);
        StandInLoop.GameObjects.Add(this);
        if (components == null) return;
        foreach (var t in components) if (t != typeof(RectTransform) && t != typeof(Transform)) AddComponent(t);
    }

    public Transform transform => _transform;
    public GameObject gameObject => this;
    /// <summary>
    /// Any int is accepted in this stub, while Unity logs an error for a layer outside 0 to 31.
    /// </summary>
    public int layer { get; set; }
    public string tag { get; set; } = "Untagged";
    public bool CompareTag(string t) => tag == t;
    public bool activeSelf => _activeSelf;
    public bool activeInHierarchy => _activeSelf && (_transform._parent == null || _transform._parent._gameObject.activeInHierarchy);

    public void SetActive(bool value)
    {
        if (_activeSelf == value) return;
        _activeSelf = value;
        RefreshTree();
    }

    // Sends Awake/OnEnable/OnDisable to every component below whose live state changed.
    internal void RefreshTree()
    {
        foreach (var c in _components.ToArray()) c.Refresh();
        foreach (var child in _transform._children.ToArray()) child._gameObject.RefreshTree();
    }

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        if (type == typeof(RectTransform))
        {
            if (_transform is RectTransform r) return r;
            var rt = new RectTransform();
            rt.TakeOver(_transform);
            _components[0] = rt;
            _transform = rt;
            return rt;
        }
        foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
            if (GetComponent(req.m_Type0) == null) AddComponent(req.m_Type0);
        var c = (Component)Activator.CreateInstance(type, true);
        c._gameObject = this;
        _components.Add(c);
        StandInLoop.ComponentAdded(c);
        c.Refresh();
        return c;
    }

    public T GetComponent<T>() { foreach (var c in _components) if (c is T t && !c._destroyed) return t; return default; }
    public Component GetComponent(Type type) { foreach (var c in _components) if (type.IsInstanceOfType(c) && !c._destroyed) return c; return null; }
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
    public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
    public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }

    public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false)
    {
        var list = new List<T>();
        Collect(list, includeInactive);
        return list.ToArray();
    }
    public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); Collect(results, includeInactive); }
    private void Collect<T>(List<T> list, bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) return;
        list.AddRange(GetComponents<T>());
        foreach (var child in _transform._children) child._gameObject.Collect(list, includeInactive);
    }

    public T GetComponentInParent<T>(bool includeInactive = false)
    {
        for (var t = _transform; t != null; t = t._parent)
        {
            if (!includeInactive && !t._gameObject.activeInHierarchy) continue;
            var c = t._gameObject.GetComponent<T>();
            if (c != null) return c;
        }
        return default;
    }

    /// <summary>
    /// Only an exact name match is checked here, while Unity also treats a name containing "/" as a
    /// path through the hierarchy.
    /// </summary>
    public static GameObject Find(string name) =>
        StandInLoop.GameObjects.FirstOrDefault(g => !g._destroyed && g.activeInHierarchy && g.name == name);

    internal override void DestroyNow()
    {
        if (_destroyed) return;
        foreach (var child in _transform._children.ToArray()) child._gameObject.DestroyNow();
        foreach (var c in _components.ToArray())
        {
            StandInLoop.ComponentGoing(c);
            c._destroyed = true;
        }
        _transform._parent?._children.Remove(_transform);
        StandInLoop.GameObjects.Remove(this);
        _destroyed = true;
    }

    internal override Object Clone(GameObject owner)
    {
        var copy = new GameObject(name, _transform is RectTransform ? new[] { typeof(RectTransform) } : null);
        copy.layer = layer;
        copy.tag = tag;
        copy._activeSelf = _activeSelf;
        _transform.CopyTo(copy._transform);
        foreach (var c in _components.Skip(1))
        {
            var cc = (Component)c.Clone(copy);
            cc._gameObject = copy;
            if (cc is Behaviour b) { b._awoken = b._live = b._started = false; }
            copy._components.Add(cc);
            StandInLoop.ComponentAdded(cc);
        }
        foreach (var child in _transform._children)
            ((GameObject)child._gameObject.Clone(copy))._transform.SetParent(copy._transform, false);
        copy.RefreshTree();
        return copy;
    }
}
