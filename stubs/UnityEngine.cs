// Stand-in for UnityEngine: only the Transform that a sentry's detection aims at.
using Il2CppInterop.Runtime.InteropTypes;

namespace UnityEngine
{
    public class Transform : Il2CppObjectBase
    {
    }
}
