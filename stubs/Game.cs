// Plain stand-in for the game's sentry types, so that the plugin's patches have something to run on.
// The two patched methods are not inlined, else the JIT may inline them past Harmony's patch.
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

public enum eWeaponFireMode
{
    Auto,
    SingleBullet_Sniper,
}

public class SentryGunInstance_Firing_Bullets : Il2CppObjectBase
{
    public eWeaponFireMode m_fireMode;
}

public class SentryGunInstance : Il2CppObjectBase
{
    public Il2CppObjectBase? m_firing;
    public Il2CppObjectBase? m_detection;

    public float Ammo { get; set; }

    // The game's sentry wants to fire whenever its detection holds a target.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool WantToFire() => m_detection?.TryCast<SentryGunInstance_Detection>()?.HasTarget == true;
}

public class SentryGunInstance_Detection : Il2CppObjectBase
{
    public Il2CppObjectBase? m_core;
    public Transform? InView;
    public Il2CppObjectBase? Target;
    public Transform? TargetAimTrans;
    public bool HasTarget;
    public bool TargetIsTagged;

    // The game's detection locks on whatever is in view.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateDetection()
    {
        Target = InView;
        TargetAimTrans = InView;
        HasTarget = InView != null;
    }
}
