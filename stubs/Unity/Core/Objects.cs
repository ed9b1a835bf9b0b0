// Stand-in for UnityEngine.Object, GameObject, Component, Behaviour, MonoBehaviour and Resources:
// engine objects live in a registry from construction until Destroy; a destroyed object compares
// equal to null, as engine objects do. Components are made through their (IntPtr) constructor.
namespace UnityEngine;

public class Object : Il2CppSystem.Object
{
    private static readonly List<Object> Live = new();
    private bool _destroyed;

    public Object() : base(IntPtr.Zero) { Register(); }
    public Object(IntPtr pointer) : base(pointer) { Register(); }

    private void Register() { lock (Live) Live.Add(this); }

    public string name { get; set; } = "";
    public HideFlags hideFlags { get; set; }
    internal bool IsAlive => !_destroyed;

    public static void DontDestroyOnLoad(Object target) { if (target is GameObject go) go.KeptAcrossScenes = true; }

    public static void Destroy(Object obj)
    {
        if (obj == null) return;
        if (obj is GameObject go) foreach (var c in go.Components.ToArray()) Destroy(c);
        obj.OnDestroyed();
        obj._destroyed = true;
        lock (Live) Live.Remove(obj);
    }

    public static void Destroy(Object obj, float t) => Destroy(obj);

    protected virtual void OnDestroyed() { }

    /// Every live object of type T, in creation order.
    internal static T[] AllLive<T>() where T : class
    {
        lock (Live) return Live.OfType<T>().ToArray();
    }

    public static bool operator ==(Object a, Object b)
    {
        bool an = a is null || a._destroyed, bn = b is null || b._destroyed;
        if (an || bn) return an && bn;
        return ReferenceEquals(a, b);
    }
    public static bool operator !=(Object a, Object b) => !(a == b);
    public override bool Equals(object o) => o is Object u ? this == u : o is null && _destroyed;
    public override int GetHashCode() => Pointer.GetHashCode();
    public override string ToString() => $"{name} ({GetType().Name})";
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();
    internal bool KeptAcrossScenes;

    public GameObject() { name = "New Game Object"; }
    public GameObject(string name) { this.name = name; }

    public bool activeSelf => true;

    /// Makes T through its (IntPtr) constructor, as the interop layer does, and attaches it.
    public T AddComponent<T>() where T : Component
    {
        var c = (T)Activator.CreateInstance(typeof(T), IntPtr.Zero);
        c.gameObject = this;
        c.name = name;
        Components.Add(c);
        return c;
    }
}

public class Component : Object
{
    public Component(IntPtr pointer) : base(pointer) { }
    public GameObject gameObject { get; internal set; }
}

public class Behaviour : Component
{
    public Behaviour(IntPtr pointer) : base(pointer) { }
    public bool enabled { get; set; } = true;
    public bool isActiveAndEnabled => enabled && (gameObject == null || gameObject.activeSelf);
}

public class MonoBehaviour : Behaviour
{
    public MonoBehaviour(IntPtr pointer) : base(pointer) { }
}

public static class Resources
{
    /// Every live engine object of type T, active or not.
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.AllLive<T>();
}
