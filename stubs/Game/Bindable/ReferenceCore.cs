// Stand-in for the game's SI.Bindable.Reference.Core: the table of property identifiers (a name
// per 32-bit id) that records and interop objects are keyed by, and what a property's value is.
namespace SI.Bindable.Reference.Core;

public struct PropertyID
{
    public uint ID;
    public PropertyID(uint id) { ID = id; }
    public override string ToString() => ID.ToString("X");
}

public class IdentifierInfo : Il2CppSystem.Object
{
    public uint ID { get; set; }
    public string Name { get; set; }
}

public class PropertyIDInfo : IdentifierInfo { }

/// A table of identifiers: each name gets the 32-bit FNV-1a hash of its text as id (the next free
/// one if that is taken by another name).
public abstract class IdentifierSet<TSet, TId, TInfo> : Il2CppSystem.Object
    where TSet : IdentifierSet<TSet, TId, TInfo>, new()
    where TInfo : IdentifierInfo, new()
{
    private static TSet _instance;
    private static readonly object Gate = new();

    public static TSet Instance { get { lock (Gate) return _instance ??= new TSet(); } }

    public Il2CppSystem.Collections.Generic.Dictionary<uint, TInfo> m_idToInfo = new();
    private readonly Dictionary<string, uint> _byName = new(StringComparer.Ordinal);

    public TInfo GetInfo(uint id)
    {
        lock (Gate) return m_idToInfo.TryGetValue(id, out var info) ? info : null;
    }

    public bool TryGetId(string name, out uint id)
    {
        lock (Gate) return _byName.TryGetValue(name ?? "", out id);
    }

    /// The id of a name, registering the name when it is new.
    public uint Register(string name)
    {
        if (string.IsNullOrEmpty(name)) throw new ArgumentException("empty identifier name", nameof(name));
        lock (Gate)
        {
            if (_byName.TryGetValue(name, out var id)) return id;
            id = 2166136261;
            foreach (char c in name) { id ^= c; id *= 16777619; }
            while (id == 0 || m_idToInfo.ContainsKey(id)) id++;
            m_idToInfo[id] = new TInfo { ID = id, Name = name };
            _byName[name] = id;
            return id;
        }
    }
}

public sealed class PropertyIdentifierSet : IdentifierSet<PropertyIdentifierSet, PropertyID, PropertyIDInfo> { }

public enum ValueKind { Numeric, Boolean, Text, Date, Reference, Record }

/// What a property holds: its kind, the runtime type of its value and whether it is a list.
public class PropertyValueType : Il2CppSystem.Object
{
    public ValueKind Kind { get; }
    public Il2CppSystem.Type Type { get; }
    public bool IsList { get; }

    public PropertyValueType(ValueKind kind, System.Type type, bool isList = false)
    {
        Kind = kind;
        Type = type == null ? null : new Il2CppSystem.Type(type);
        IsList = isList;
    }
}
