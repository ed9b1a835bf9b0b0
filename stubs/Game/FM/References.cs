// Stand-in for the game's FM.UI references: the database table kinds, a person reference (a record
// reference with declared properties, read and written in the person's native records), the
// negotiation session references, and the image ids of database objects.
using SI.Bindable;
using SI.Interop;

namespace FM.UI;

public enum DatabaseTableType { None = 0, Person = 1 }

public class PersonReference : DatabaseRecordReference
{
    private static PersonReference _instance;

    public PersonReference(int index, ulong data1 = 0) : base(DatabaseTableType.Person, index, data1) { }
    public PersonReference(IntPtr pointer) : base(pointer) { }

    protected override (long At, int Size) KeptAt(uint id) => StandIn.Screens.PersonFields.KeptAt(m_index, id);

    /// The type's shared instance, through which its declared properties are read.
    public static PersonReference GetInstance() => _instance ??= new PersonReference(-1);
}

/// The edit session of a contract's terms during a negotiation.
public class ContractEditSessionReference : InteropReference
{
    public ContractEditSessionReference() { }
    public ContractEditSessionReference(IntPtr pointer) : base(pointer) { }
}

/// The edit session of the promises made before a contract.
public class PreContractPromisesEditSessionReference : InteropReference
{
    public PreContractPromisesEditSessionReference() { }
    public PreContractPromisesEditSessionReference(IntPtr pointer) : base(pointer) { }
}

/// The addressable image id of a database object: "<table>/<id>" when the image catalog holds an
/// image under that id, else the table's default image id.
public static class DatabaseObjectImageHelpers
{
    public static string ConvertObjectIDToAddressableID(int objectId, DatabaseTableType type)
    {
        string id = $"{type.ToString().ToLowerInvariant()}/{objectId}";
        return SI.UI.ImageCatalog.Contains(id) ? id : $"{type.ToString().ToLowerInvariant()}/default";
    }
}
