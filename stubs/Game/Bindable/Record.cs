// Stand-in for the game's record values (SI.Bindable.Record: property id -> value), database record
// references (DatabaseRecordReference) and EventList (a list of event contexts with its owner).
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable.Reference.Core;
using SI.Interop;

namespace SI.Bindable;

public class Record : Il2CppSystem.Collections.Generic.Dictionary<uint, TypedValue>
{
    /// Sets a field by property name (registering the name); returns the id.
    public uint Set(string name, TypedValue value)
    {
        uint id = PropertyIdentifierSet.Instance.Register(name);
        this[id] = value;
        return id;
    }

    public TypedValue Get(string name) =>
        PropertyIdentifierSet.Instance.TryGetId(name, out var id) && TryGetValue(id, out var v) ? v : null;
}

/// A reference to a row of one of the game's database tables.
public class DatabaseRecordReference : InteropReference
{
    public readonly int m_index;
    public FM.UI.DatabaseTableType Type { get; }
    public ulong Data1 { get; }

    public DatabaseRecordReference(FM.UI.DatabaseTableType type, int index, ulong data1 = 0)
    {
        Type = type; m_index = index; Data1 = data1;
    }

    public DatabaseRecordReference(IntPtr pointer) : base(pointer)
    {
        if (FromPointer(pointer) is DatabaseRecordReference o && o != this) { Type = o.Type; m_index = o.m_index; Data1 = o.Data1; }
    }

    public override string ToString() => $"{Type} {m_index}";
}

/// Event contexts raised together, owned by an element (or by another list).
public class EventList : Il2CppSystem.Object
{
    public Il2CppObjectBase Owner { get; set; }
    public Il2CppSystem.Collections.Generic.List<Il2CppSystem.Object> Items { get; } = new();

    public EventList() { }
    public EventList(Il2CppObjectBase owner) { Owner = owner; }
}
