// Stand-in for the IL2CPP interop base type of the game's wrapped objects.
namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        // A checked cast: null when the object is not a T.
        public T? TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}
