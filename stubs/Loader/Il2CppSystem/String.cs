// Stand-in for Il2CppSystem.String: a string object of the game's runtime, holding its text; its
// pointer leads back to it (IL2CPP.Il2CppStringToManaged).
namespace Il2CppSystem;

public sealed class String : Object
{
    public string Value { get; }

    public String(string value) { Value = value ?? ""; }

    public static implicit operator String(string s) => s == null ? null : new String(s);
    public static implicit operator string(String s) => s?.Value;

    public override string ToString() => Value;
}
