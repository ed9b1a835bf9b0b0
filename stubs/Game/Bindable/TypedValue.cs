// Stand-in for the game's binding values (SI.Bindable.TypedValue and its numeric and boolean
// kinds): what a binding node holds, readable as text; copies come from the value pool.
using System.Globalization;

namespace SI.Bindable;

public abstract class TypedValue : Il2CppSystem.Object
{
    /// True for a value taken from the pool (CreateCopyFrom), false for one made with new.
    public bool IsPooled { get; private set; }

    public abstract string AsString();
    protected abstract TypedValue Copy();

    /// A pooled copy of a value (a reference value copies the reference, not the object).
    public static TypedValue CreateCopyFrom(TypedValue value)
    {
        if (value == null) throw new ArgumentNullException(nameof(value));
        var copy = value.Copy();
        copy.IsPooled = true;
        return copy;
    }

    public override string ToString() => AsString();
}

public class NumericTypedValue : TypedValue
{
    public double Value { get; set; }

    public NumericTypedValue() { }
    public NumericTypedValue(double value) { Value = value; }

    public override string AsString() =>
        Value == Math.Floor(Value) && Math.Abs(Value) < 9e15
            ? ((long)Value).ToString(CultureInfo.InvariantCulture)
            : Value.ToString("R", CultureInfo.InvariantCulture);
    protected override TypedValue Copy() => new NumericTypedValue(Value);
}

public class BooleanTypedValue : TypedValue
{
    public bool Value { get; set; }

    public BooleanTypedValue() { }
    public BooleanTypedValue(bool value) { Value = value; }

    public override string AsString() => Value ? "True" : "False";
    protected override TypedValue Copy() => new BooleanTypedValue(Value);
}
