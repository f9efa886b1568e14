// Stands in for the engine's object model (UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour, Transform).
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine;

[Flags]
public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

public class Object : Il2CppSystem.Object
{
    static readonly List<Object> live = [];

    public Object(IntPtr pointer) : base(pointer) { Register(); }
    public Object() { Register(); }

    void Register() { if (ReferenceEquals(N.Primary, this) && !N.Destroyed) lock (live) live.Add(this); }

    // Live engine objects (first wrappers) in creation order.
    internal static Object[] Live() { lock (live) return live.ToArray(); }

    public virtual string name { get => GetField(""); set => SetField(value); }
    public HideFlags hideFlags { get => GetField(HideFlags.None); set => SetField(value); }
    public int GetInstanceID() => (int)(long)Pointer;
    internal bool Alive => !N.Destroyed;
    public override string ToString() => $"{name} ({GetIl2CppType().FullName})";

    static bool IsAlive(Object? o) => o is not null && !o.N.Destroyed;
    public static implicit operator bool(Object? o) => IsAlive(o);
    public static bool operator ==(Object? a, Object? b) => a is null || b is null ? !IsAlive(a ?? b) : a.Pointer == b.Pointer;
    public static bool operator !=(Object? a, Object? b) => !(a == b);
    public override bool Equals(object? o) => o is Object x && x.Pointer == Pointer;
    public override int GetHashCode() => Pointer.GetHashCode();

    /// <summary>
    /// Destruction happens at once, inside this call, unlike Unity, which defers it until after the
    /// current Update loop so the object still counts as alive for the rest of that frame.
    /// </summary>
    public static void Destroy(Object obj) { if (IsAlive(obj)) ((Object)obj.Primary).DestroyNow(); }

    internal virtual void DestroyNow() => Drop();
    internal void Drop()
    {
        MarkDestroyed();
        lock (live) live.Remove((Object)Primary);
    }

    public static void DontDestroyOnLoad(Object target)
    {
        var go = target as GameObject ?? (target as Component)?.gameObject;
        if (go) go!.transform.root.gameObject.Data.scene = SceneManagement.SceneManager.DontDestroyHandle;
    }

    public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsOfType<T>(false);
    public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
        Live().OfType<T>().Where(o => o.Alive && (includeInactive || Active(o))).ToArray();
    public static T? FindObjectOfType<T>() where T : Object => FindObjectsOfType<T>(false).FirstOrDefault();
    public static T? FindObjectOfType<T>(bool includeInactive) where T : Object => FindObjectsOfType<T>(includeInactive).FirstOrDefault();

    static bool Active(Object o) => o switch
    {
        GameObject g => g.activeInHierarchy,
        Behaviour b => b.isActiveAndEnabled,
        Component c => c.gameObject.activeInHierarchy,
        _ => true,
    };
}

public class Component : Object
{
    public Component(IntPtr pointer) : base(pointer) { }

    /// <summary>
    /// Reading gameObject from a destroyed component still gives its owner in this stub, unlike
    /// Unity, which throws a MissingReferenceException.
    /// </summary>
    public GameObject gameObject => (GameObject)N.Owner!;
    public Transform transform => gameObject.transform;
    public override string name { get => gameObject.name; set => gameObject.name = value; }
    public bool CompareTag(string tag) => gameObject.CompareTag(tag);

    public T? GetComponent<T>() => gameObject.GetComponent<T>();
    public Component? GetComponent(Type type) => gameObject.GetComponent(type);
    public bool TryGetComponent<T>(out T component) => gameObject.TryGetComponent(out component);
    public T[] GetComponents<T>() => gameObject.GetComponents<T>();
    public Component[] GetComponents(Type type) => gameObject.GetComponents(type);
    public Component[] GetComponents(Il2CppSystem.Type type) => gameObject.GetComponents(type);
    public Component? GetComponent(Il2CppSystem.Type type) => gameObject.GetComponent(type);
    public T? GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
    public T? GetComponentInParent<T>(bool includeInactive = false) => gameObject.GetComponentInParent<T>(includeInactive);
    public T[] GetComponentsInParent<T>(bool includeInactive = false) => gameObject.GetComponentsInParent<T>(includeInactive);

    internal override void DestroyNow()
    {
        // Destroying a Transform silently does nothing in this stub, whereas Unity logs an error
        // that the transform component cannot be destroyed.
        if (this is Transform) return; // a transform goes only with its GameObject
        var running = this is Behaviour b && b.isActiveAndEnabled;
        if (running) PlayerLoop.Call(this, "OnDisable");
        if (N.Awoken) PlayerLoop.Call(this, "OnDestroy");
        gameObject.Data.components.Remove((Component)Primary);
        Drop();
    }
}

public class Behaviour : Component
{
    public Behaviour(IntPtr pointer) : base(pointer) { }

    public bool enabled
    {
        get => GetField(true);
        set
        {
            if (enabled == value) return;
            SetField(value);
            if (Alive && gameObject.activeInHierarchy) PlayerLoop.Call(this, value ? "OnEnable" : "OnDisable");
        }
    }
    public bool isActiveAndEnabled => Alive && enabled && gameObject.activeInHierarchy;
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
    public Coroutine StartCoroutine(Il2CppSystem.Collections.IEnumerator routine) => PlayerLoop.StartCoroutine((MonoBehaviour)Primary, routine);
    public void StopAllCoroutines() => PlayerLoop.StopCoroutines(c => c.Owner.Pointer == Pointer);
}

public sealed class GameObject : Object
{
    internal sealed class State
    {
        public Transform transform = null!;
        public readonly List<Component> components = [];
        public bool active = true;
        public string tag = "Untagged";
        public int scene;
    }

    public GameObject(IntPtr pointer) : base(pointer) { }
    public GameObject() : this("New Game Object") { }
    public GameObject(string name, params Type[] components) : base()
    {
        this.name = name;
        N.Engine = new State { scene = SceneManagement.SceneManager.ActiveHandle };
        var t = Create<Transform>(typeof(Transform));
        t.N.Owner = this;
        Data.transform = t;
        Data.components.Add(t);
        foreach (var c in components) AddComponent(c);
    }

    internal State Data => (State)(N.Engine ??= new State());
    public Transform transform => Data.transform;
    public GameObject gameObject => this;
    /// <summary>
    /// Any string is accepted as a tag here, whereas Unity throws when the tag is not defined in
    /// its tag list.
    /// </summary>
    public string tag { get => Data.tag; set => Data.tag = value; }
    public bool CompareTag(string tag) => Data.tag == tag;
    public bool activeSelf => Data.active;
    public bool activeInHierarchy => Alive && Data.active && (transform.parent is not { } p || p.gameObject.activeInHierarchy);
    public SceneManagement.Scene scene => new(transform.root.gameObject.Data.scene);

    public void SetActive(bool value)
    {
        if (Data.active == value) return;
        var before = Behaviours().Select(b => (b, on: b.isActiveAndEnabled)).ToArray();
        Data.active = value;
        foreach (var (b, on) in before)
        {
            if (!b.Alive || b.isActiveAndEnabled == on) continue;
            if (!on && !b.N.Awoken) PlayerLoop.Awake(b);
            PlayerLoop.Call(b, on ? "OnDisable" : "OnEnable");
        }
    }

    IEnumerable<Behaviour> Behaviours() => GetComponentsInChildren<Behaviour>(true);

    public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
    public Component AddComponent(Type type)
    {
        Component c;
        if (type.GetConstructor([typeof(IntPtr)]) != null) c = Create<Component>(type);
        else c = (Component)Activator.CreateInstance(type)!;
        c.N.Owner = this;
        Data.components.Add(c);
        if (activeInHierarchy)
        {
            PlayerLoop.Awake(c);
            if (c is Behaviour { enabled: true }) PlayerLoop.Call(c, "OnEnable");
        }
        return c;
    }

    IEnumerable<Component> Own() => Data.components.Where(c => c.Alive).ToArray();
    public T? GetComponent<T>() => Own().OfType<T>().FirstOrDefault();
    public Component? GetComponent(Type type) => Own().FirstOrDefault(type.IsInstanceOfType);
    public bool TryGetComponent<T>(out T component) { component = GetComponent<T>()!; return component != null; }
    public T[] GetComponents<T>() => Own().OfType<T>().ToArray();
    public Component[] GetComponents(Type type) => Own().Where(type.IsInstanceOfType).ToArray();
    public Component[] GetComponents(Il2CppSystem.Type type) => GetComponents(type.Managed);
    public Component? GetComponent(Il2CppSystem.Type type) => GetComponent(type.Managed);

    IEnumerable<GameObject> Tree(bool includeInactive)
    {
        if (!includeInactive && !activeInHierarchy) yield break;
        yield return this;
        foreach (var child in transform.Children())
            foreach (var g in child.gameObject.Tree(includeInactive)) yield return g;
    }
    public T? GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInChildren<T>(bool includeInactive = false) => Tree(includeInactive).SelectMany(g => g.Own().OfType<T>()).ToArray();
    public T? GetComponentInParent<T>(bool includeInactive = false) => GetComponentsInParent<T>(includeInactive).FirstOrDefault();
    public T[] GetComponentsInParent<T>(bool includeInactive = false)
    {
        var found = new List<T>();
        for (var t = transform; t != null; t = t.parent)
            if (includeInactive || t.gameObject.activeInHierarchy) found.AddRange(t.gameObject.Own().OfType<T>());
        return [.. found];
    }

    internal override void DestroyNow()
    {
        foreach (var child in transform.Children().ToArray()) child.gameObject.DestroyNow();
        var active = activeInHierarchy;
        foreach (var c in Own().Reverse())
        {
            if (c is Transform) continue;
            if (active && c is Behaviour { enabled: true }) PlayerLoop.Call(c, "OnDisable");
            if (c.N.Awoken) PlayerLoop.Call(c, "OnDestroy");
            c.Drop();
        }
        transform.Detach();
        transform.Drop();
        Drop();
    }

    // An active object by name, or by a path of names ("Parent/Child"; a leading "/" means from a root).
    public static GameObject? Find(string name)
    {
        var parts = name.Split('/');
        var rooted = name.StartsWith('/');
        var path = parts.Where(p => p.Length > 0).ToArray();
        if (path.Length == 0) return null;
        return FindObjectsOfType<GameObject>(false).FirstOrDefault(g =>
        {
            var t = g.transform;
            for (var i = path.Length - 1; i >= 0; i--, t = t.parent)
                if (t == null || t.name != path[i]) return false;
            return !rooted || t == null;
        });
    }
    /// <summary>
    /// A tag that is not defined gives null in this stub, unlike Unity, which throws.
    /// </summary>
    public static GameObject? FindGameObjectWithTag(string tag) => FindObjectsOfType<GameObject>(false).FirstOrDefault(g => g.CompareTag(tag));
}

public class Transform : Component
{
    internal sealed class State
    {
        public Transform? parent;
        public readonly List<Transform> children = [];
        public Vector3 localPosition, localScale = Vector3.one;
        public Quaternion localRotation = Quaternion.identity;
    }

    public Transform(IntPtr pointer) : base(pointer) { }

    State S => (State)(N.Engine ??= new State());
    internal IEnumerable<Transform> Children() => S.children.Where(c => c.Alive);

    public Transform? parent => S.parent;
    public void SetParent(Transform? p, bool worldPositionStays)
    {
        Vector3 pos = position, scale = lossyScale; var rot = rotation;
        Detach();
        if (p is not null && p.Alive) { S.parent = (Transform)p.Primary; S.parent.S.children.Add((Transform)Primary); }
        if (worldPositionStays)
        {
            var ps = S.parent?.lossyScale ?? Vector3.one;
            localScale = new(scale.x / NonZero(ps.x), scale.y / NonZero(ps.y), scale.z / NonZero(ps.z));
            position = pos; rotation = rot;
        }
    }
    internal void Detach() { S.parent?.S.children.Remove((Transform)Primary); S.parent = null; }

    public Transform root { get { var t = this; while (t.parent is { } p) t = p; return t; } }
    public int childCount => Children().Count();
    public Transform GetChild(int index) => Children().ElementAt(index);
    /// <summary>
    /// A root transform always reports index 0 in this stub, whereas Unity gives its position among
    /// the scene's root objects.
    /// </summary>
    public int GetSiblingIndex() => S.parent is { } p ? p.Children().ToList().FindIndex(c => c.Pointer == Pointer) : 0;
    public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.parent) if (t.Pointer == parent.Pointer) return true; return false; }

    // A descendant by a path of child names ("A/B"), inactive ones included.
    public Transform? Find(string path)
    {
        var t = this;
        foreach (var part in path.Split('/'))
        {
            t = t.Children().FirstOrDefault(c => c.name == part);
            if (t == null) return null;
        }
        return t;
    }

    public Vector3 localPosition { get => S.localPosition; set => S.localPosition = value; }
    public Quaternion localRotation { get => S.localRotation; set => S.localRotation = value.normalized; }
    public Vector3 localScale { get => S.localScale; set => S.localScale = value; }
    Vector3 lossyScale => parent is { } p ? Vector3.Scale(p.lossyScale, localScale) : localScale;

    public Vector3 position
    {
        get => parent is { } p ? p.TransformPoint(localPosition) : localPosition;
        set => localPosition = parent is { } p ? p.InverseTransformPoint(value) : value;
    }
    public Quaternion rotation
    {
        get => parent is { } p ? p.rotation * localRotation : localRotation;
        set => localRotation = parent is { } p ? Quaternion.Inverse(p.rotation) * value : value;
    }
    /// <summary>
    /// Read-only in this stub, whereas Unity's Transform.eulerAngles can also be set.
    /// </summary>
    public Vector3 eulerAngles => rotation.eulerAngles;

    public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
    Vector3 TransformPoint(Vector3 p) => rotation * Vector3.Scale(lossyScale, p) + position;
    public Vector3 InverseTransformPoint(Vector3 p)
    {
        var s = lossyScale; var v = Quaternion.Inverse(rotation) * (p - position);
        return new(v.x / NonZero(s.x), v.y / NonZero(s.y), v.z / NonZero(s.z));
    }

    static float NonZero(float v) => MathF.Abs(v) < 1e-8f ? 1e-8f : v;
}
