// Stand-in for Il2CppInterop: there is no IL2CPP runtime here, so there is nothing to register.
namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        public static void RegisterTypeInIl2Cpp<T>() where T : class
        {
        }
    }
}
