// Stand-in for the game's SI.Interop.InteropReference: a runtime object whose values are kept by
// property id, and the properties each such type declares (id, description, value type). A view
// made from an object's pointer shares that object's values, as a second wrapper would. A type may
// read and write a value where the game keeps it (KeptAt) instead of keeping its own copy.
using System.Runtime.InteropServices;
using SI.Bindable;
using SI.Bindable.Reference.Core;

namespace SI.Interop;

public class InteropReference : Il2CppSystem.Object
{
    private sealed record Declared(uint Id, string Description, PropertyValueType Type);
    private static readonly Dictionary<Type, List<Declared>> Declarations = new();

    private readonly Dictionary<uint, TypedValue> _values;

    public InteropReference() { _values = new(); }

    public InteropReference(IntPtr pointer) : base(pointer)
    {
        _values = (FromPointer(pointer) as InteropReference)?._values ?? new();
    }

    /// Declares a property of a type (and so of the types derived from it); returns its id.
    public static uint Declare(Type owner, string name, string description, PropertyValueType type)
    {
        uint id = PropertyIdentifierSet.Instance.Register(name);
        lock (Declarations)
        {
            if (!Declarations.TryGetValue(owner, out var list)) Declarations[owner] = list = new();
            list.RemoveAll(d => d.Id == id);
            list.Add(new Declared(id, description ?? "", type));
        }
        return id;
    }

    private IEnumerable<Declared> AllDeclared()
    {
        var chain = new List<Type>();
        for (var t = GetType(); t != null && t != typeof(Il2CppSystem.Object); t = t.BaseType) chain.Insert(0, t);
        lock (Declarations)
            return chain.SelectMany(t => Declarations.TryGetValue(t, out var l) ? l : new List<Declared>()).ToList();
    }

    public void GetPropertiesInternal(Il2CppSystem.Collections.Generic.List<PropertyID> list)
    {
        foreach (var d in AllDeclared()) list.Add(new PropertyID(d.Id));
    }

    public string GetPropertyDescriptionInternal(uint id) => AllDeclared().FirstOrDefault(d => d.Id == id)?.Description ?? "";

    public PropertyValueType GetPropertyTypeInternal(uint id) => AllDeclared().FirstOrDefault(d => d.Id == id)?.Type;

    /// Where the game keeps the value under the id, outside this object: its address and size in
    /// bytes (1 or 4); At 0 when the object keeps the value itself.
    protected virtual (long At, int Size) KeptAt(uint id) => default;

    private static int Peek((long At, int Size) k) => k.Size == 1 ? Marshal.ReadByte((nint)k.At) : Marshal.ReadInt32((nint)k.At);

    /// A numeric or boolean value held under the id, as an int.
    public bool TryGetValue(uint id, ref int value)
    {
        if (KeptAt(id) is { At: not 0 } k) { value = Peek(k); return true; }
        lock (_values)
        {
            if (!_values.TryGetValue(id, out var v)) return false;
            switch (v)
            {
                case NumericTypedValue n: value = (int)n.Value; return true;
                case BooleanTypedValue b: value = b.Value ? 1 : 0; return true;
                default: return false;
            }
        }
    }

    public void SetValue(uint id, int value)
    {
        if (KeptAt(id) is not { At: not 0 } k) { lock (_values) _values[id] = new NumericTypedValue(value); }
        else if (k.Size == 1) Marshal.WriteByte((nint)k.At, (byte)value);
        else Marshal.WriteInt32((nint)k.At, value);
    }

    public TypedValue GetProperty(uint id)
    {
        if (KeptAt(id) is { At: not 0 } k) return new NumericTypedValue(Peek(k));
        lock (_values) return _values.TryGetValue(id, out var v) ? v : null;
    }

    public void SetProperty(uint id, TypedValue value)
    {
        lock (_values)
        {
            if (value == null) _values.Remove(id);
            else _values[id] = value;
        }
    }

    /// Sets a value by property name (registering the name); returns the id.
    public uint SetProperty(string name, TypedValue value)
    {
        uint id = PropertyIdentifierSet.Instance.Register(name);
        SetProperty(id, value);
        return id;
    }
}
