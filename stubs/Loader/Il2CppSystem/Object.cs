// Stand-in for Il2CppSystem.Object and Il2CppSystem.Type: the root of the game runtime's types as
// Il2CppInterop shows them, and the runtime type of such an object. The runtime's own types are
// named as the runtime names them (Il2CppSystem.String is System.String there).
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem;

public class Object : Il2CppObjectBase
{
    public Object() : base(IntPtr.Zero) { }
    public Object(IntPtr pointer) : base(pointer) { }

    public Type GetIl2CppType() => new Type(GetType());
}

public class Type : Object
{
    private readonly System.Type _t;
    public Type(System.Type t) { _t = t; }
    public string Name => _t.Name;
    public string FullName => _t.FullName is { } n && n.StartsWith("Il2CppSystem.") ? n["Il2Cpp".Length..] : _t.FullName;
}
