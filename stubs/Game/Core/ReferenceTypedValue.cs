// Stand-in for the game's SI.Core.ReferenceTypedValue: a binding value that holds a runtime object
// (a string, a record, a list, a database reference ...).
using SI.Bindable;

namespace SI.Core;

public class ReferenceTypedValue : TypedValue
{
    public Il2CppSystem.Object m_value;

    public ReferenceTypedValue() { }
    public ReferenceTypedValue(Il2CppSystem.Object value) { m_value = value; }
    public ReferenceTypedValue(string text) { m_value = text == null ? null : new Il2CppSystem.String(text); }

    public override string AsString() => m_value?.ToString() ?? "";
    protected override TypedValue Copy() => new ReferenceTypedValue(m_value);
}
