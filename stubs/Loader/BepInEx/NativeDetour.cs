// Stand-in for BepInEx.Unity.IL2CPP.Hook.INativeDetour, the detour of a native function, with the
// registry that plays the game's native functions here (there is no native code to patch).
//
// NativeFunctions: the stand-in game registers a managed implementation for each native function
// address it models (Register), and wherever the game would call that function it calls
// Get<T>(address) instead, which gives the newest detour applied at that address, else the
// registered implementation, else null. INativeDetour.CreateAndApply records a detour there and
// hands back as `original` what a call at that address reached before it (the previous detour or
// the implementation; a delegate throwing EntryPointNotFoundException when nothing is there);
// Dispose takes the detour off again.
using System.Linq.Expressions;

namespace BepInEx.Unity.IL2CPP.Hook;

public static class NativeFunctions
{
    internal static readonly object Lock = new();
    private static readonly Dictionary<nint, Delegate> Impls = new();
    internal static readonly Dictionary<nint, List<NativeDetour>> Detours = new();

    public static void Register(nint address, Delegate impl)
    {
        lock (Lock) Impls[address] = impl;
    }

    public static T Get<T>(nint address) where T : Delegate
    {
        lock (Lock)
        {
            if (Detours.TryGetValue(address, out var list) && list.Count > 0) return As<T>(list[^1].To);
            return Impls.TryGetValue(address, out var impl) ? As<T>(impl) : null;
        }
    }

    internal static T As<T>(Delegate d) where T : Delegate
    {
        if (d is T t) return t;
        var to = typeof(T).GetMethod("Invoke")!;
        var from = d.GetType().GetMethod("Invoke")!;
        if (to.ReturnType == from.ReturnType && to.GetParameters().Select(p => p.ParameterType).SequenceEqual(from.GetParameters().Select(p => p.ParameterType)))
            return (T)Delegate.CreateDelegate(typeof(T), d.Target, d.Method);
        // Another signature for the same function, as a native caller may use: the integer and
        // pointer arguments go over as the registers would carry them, missing ones as 0.
        var ps = to.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var args = from.GetParameters().Select((p, i) => i < ps.Length ? Word(ps[i], p.ParameterType) : Expression.Default(p.ParameterType));
        Expression call = Expression.Invoke(Expression.Constant(d), args);
        if (to.ReturnType == typeof(void)) call = Expression.Block(typeof(void), call);
        else call = from.ReturnType == typeof(void) ? Expression.Block(call, Expression.Default(to.ReturnType)) : Word(call, to.ReturnType);
        return Expression.Lambda<T>(call, ps).Compile();
    }

    /// An integer or pointer value as another integer or pointer type (through its 64 bits).
    static Expression Word(Expression e, Type t)
    {
        if (e.Type == t) return e;
        var bits = e.Type == typeof(long) ? e : Expression.Convert(e, typeof(long));
        return Expression.Convert(bits, t);
    }

    /// A delegate of type T that throws EntryPointNotFoundException when called.
    internal static T Missing<T>(nint address) where T : Delegate
    {
        var invoke = typeof(T).GetMethod("Invoke")!;
        var ps = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
        var ex = Expression.New(typeof(EntryPointNotFoundException).GetConstructor([typeof(string)])!,
            Expression.Constant($"No native function at 0x{address:X}"));
        return Expression.Lambda<T>(Expression.Throw(ex, invoke.ReturnType), ps).Compile();
    }
}

public interface INativeDetour : IDisposable
{
    public static INativeDetour CreateAndApply<T>(nint from, T to, out T original) where T : Delegate
    {
        ArgumentNullException.ThrowIfNull(to);
        lock (NativeFunctions.Lock)
        {
            original = NativeFunctions.Get<T>(from) ?? NativeFunctions.Missing<T>(from);
            var d = new NativeDetour(from, to);
            if (!NativeFunctions.Detours.TryGetValue(from, out var list)) NativeFunctions.Detours[from] = list = new();
            list.Add(d);
            return d;
        }
    }
}

internal sealed class NativeDetour : INativeDetour
{
    private readonly nint _from;
    internal Delegate To { get; }

    internal NativeDetour(nint from, Delegate to) { _from = from; To = to; }

    public void Dispose()
    {
        lock (NativeFunctions.Lock)
            if (NativeFunctions.Detours.TryGetValue(_from, out var list)) list.Remove(this);
    }
}
