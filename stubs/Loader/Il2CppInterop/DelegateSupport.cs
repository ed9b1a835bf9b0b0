// Stand-in for Il2CppInterop.Runtime.DelegateSupport: turns a managed delegate into one of the
// runtime's delegate classes (each of which wraps a managed delegate here).
namespace Il2CppInterop.Runtime;

public static class DelegateSupport
{
    public static T ConvertDelegate<T>(System.Delegate d) where T : Il2CppSystem.Delegate
        => d == null ? null : (T)Activator.CreateInstance(typeof(T), d);
}
