// Stand-in for the game runtime's delegates as Il2CppInterop shows them: classes that wrap a
// managed delegate, made from one by an implicit conversion or DelegateSupport.ConvertDelegate.
namespace Il2CppSystem;

public class Delegate : Object
{
    public System.Delegate Managed { get; }
    public Delegate(System.Delegate managed) { Managed = managed; }

    /// Calls the wrapped delegate with these arguments.
    protected object Call(params object[] args) => Managed?.DynamicInvoke(args);
}

public class MulticastDelegate : Delegate
{
    public MulticastDelegate(System.Delegate managed) : base(managed) { }
}

public class Action : MulticastDelegate
{
    public Action(System.Delegate managed) : base(managed) { }
    public static implicit operator Action(System.Action a) => a == null ? null : new Action(a);
    public void Invoke() => Call();

    public static Action operator +(Action a, Action b)
        => a == null ? b : b == null ? a : new Action(System.Delegate.Combine(a.Managed, b.Managed));
    public static Action operator -(Action a, Action b)
        => a == null || b == null ? a : new Action(System.Delegate.Remove(a.Managed, b.Managed));
}
