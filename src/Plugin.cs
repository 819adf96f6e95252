/*
 * Stops sentries in sniper fire mode from holding or firing at a target while they have no usable
 * ammo. A Harmony prefix on the detection update skips the game's detection for such a sentry and
 * wipes its cached target fields. A postfix on WantToFire can only turn a true result into false,
 * and only for snipers lacking ammo or a valid target. When reading game state throws, both
 * patches log through one shared once-per-session flag. A sentry known to be a sniper then fails
 * closed, while any other sentry keeps the game's behaviour.
 */
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

namespace SelroTra.SentryAmmoGuard;

internal static class PluginInfo
{
    internal const string Guid = "SelroTra.SentryAmmoGuard";
    internal const string Name = "SentryAmmoGuard";
    internal const string Version = "1.0.0";
}

/// <summary>
/// As built by ForDetection, the two flags are always opposite: run detection, or skip it and clear
/// the target.
/// </summary>
internal readonly struct DetectionDecision
{
    internal DetectionDecision(bool runVanillaDetection, bool clearCachedTarget)
    {
        RunVanillaDetection = runVanillaDetection;
        ClearCachedTarget = clearCachedTarget;
    }

    internal bool RunVanillaDetection { get; }
    internal bool ClearCachedTarget { get; }
}

internal static class SentryAmmoPolicy
{
    /// <summary>
    /// Sniper with ammo 0 gives run=false, clear=true. A non-sniper gives run=true, clear=false
    /// whatever its ammo.
    /// </summary>
    internal static DetectionDecision ForDetection(bool isSniperSentry, float ammo)
    {
        bool holdDetection = isSniperSentry && !HasUsableAmmo(ammo);
        return new DetectionDecision(!holdDetection, holdDetection);
    }

    internal static bool ShouldAllowFire(bool isSniperSentry, float ammo, bool hasValidTarget)
    {
        return !isSniperSentry || (HasUsableAmmo(ammo) && hasValidTarget);
    }

    internal static bool HasUsableAmmo(float ammo)
    {
        // NaN, infinities, zero and negatives all count as empty, so the NaN the prefix passes for
        // an unresolved sentry is never usable ammo.
        return float.IsFinite(ammo) && ammo > 0.0f;
    }

    /// <summary>
    /// Snipers get false here (no detection, no firing after a failure); non-snipers keep the
    /// game's behaviour.
    /// </summary>
    internal static bool ShouldRunDetectionAfterStateReadError(bool isSniperSentry)
    {
        return !isSniperSentry;
    }

    internal static bool ShouldAllowFireAfterStateReadError(bool isSniperSentry)
    {
        return !isSniperSentry;
    }
}

internal static class SentryTargetingAccess
{
    internal static bool IsSniper(SentryGunInstance? sentry)
    {
        // Unresolvable sentries count as non-snipers, so the guard leaves them alone.
        if (sentry == null || sentry.m_firing == null)
        {
            return false;
        }

        var bullets = sentry.m_firing.TryCast<SentryGunInstance_Firing_Bullets>();
        return bullets != null && bullets.m_fireMode == eWeaponFireMode.SingleBullet_Sniper;
    }

    internal static bool ClearCachedTarget(SentryGunInstance_Detection? detection)
    {
        if (detection == null)
        {
            return false;
        }

        // Returns true only when something was actually cleared, so the prefix's info log fires
        // once per drop to empty rather than every update.
        bool hasCachedTarget = detection.HasTarget || detection.Target != null || detection.TargetAimTrans != null || detection.TargetIsTagged;
        if (!hasCachedTarget)
        {
            return false;
        }

        detection.Target = null;
        detection.HasTarget = false;
        detection.TargetIsTagged = false;
        detection.TargetAimTrans = null;
        return true;
    }

    internal static bool HasValidTarget(SentryGunInstance? sentry)
    {
        if (sentry == null || sentry.m_detection == null)
        {
            return false;
        }

        var detection = sentry.m_detection.TryCast<SentryGunInstance_Detection>();
        // A valid target needs both the flag and a non-null target object.
        return detection != null && detection.HasTarget && detection.Target != null;
    }
}

[HarmonyPatch(typeof(SentryGunInstance_Detection), nameof(SentryGunInstance_Detection.UpdateDetection))]
internal static class SniperSentryDetectionPatch
{
    /// <summary>
    /// Shared with the fire patch, so only the first state-read error of either patch is logged.
    /// </summary>
    private static bool _reportedError;

    [HarmonyPrefix]
    private static bool Prefix(SentryGunInstance_Detection __instance)
    {
        // Declared outside the try so the catch knows whether sniper classification succeeded
        // before the failure.
        bool classifiedAsSniper = false;

        try
        {
            var sentry = __instance?.m_core?.TryCast<SentryGunInstance>();
            classifiedAsSniper = SentryTargetingAccess.IsSniper(sentry);
            // A null sentry passes NaN, but IsSniper(null) is already false, so detection still
            // runs.
            var decision = SentryAmmoPolicy.ForDetection(classifiedAsSniper, sentry == null ? float.NaN : sentry.Ammo);

            if (decision.ClearCachedTarget && SentryTargetingAccess.ClearCachedTarget(__instance))
            {
                Plugin.Logger?.LogInfo("[SentryAmmoGuard] Sniper Sentry target cleared at zero ammo; detection is paused until ammo is restored.");
            }

            // Returning false makes Harmony skip the original UpdateDetection.
            return decision.RunVanillaDetection;
        }
        catch (System.Exception error)
        {
            ReportError(error);

            if (classifiedAsSniper)
            {
                try
                {
                    SentryTargetingAccess.ClearCachedTarget(__instance);
                }
                catch
                {
                }
            }

            return SentryAmmoPolicy.ShouldRunDetectionAfterStateReadError(classifiedAsSniper);
        }
    }

    internal static void ReportError(System.Exception error)
    {
        if (_reportedError)
        {
            return;
        }

        _reportedError = true;
        Plugin.Logger?.LogError("Sentry guard could not read current game state; a classified sniper uses the fail-closed path. " + error);
    }
}

[HarmonyPatch(typeof(SentryGunInstance), nameof(SentryGunInstance.WantToFire))]
internal static class SniperSentryFireGuardPatch
{
    [HarmonyPostfix]
    private static void Postfix(SentryGunInstance __instance, ref bool __result)
    {
        // A false result is never raised to true.
        if (!__result)
        {
            return;
        }

        bool classifiedAsSniper = false;

        try
        {
            classifiedAsSniper = SentryTargetingAccess.IsSniper(__instance);
            if (!classifiedAsSniper)
            {
                return;
            }

            __result = SentryAmmoPolicy.ShouldAllowFire(
                classifiedAsSniper,
                __instance.Ammo,
                SentryTargetingAccess.HasValidTarget(__instance));
        }
        catch (System.Exception error)
        {
            SniperSentryDetectionPatch.ReportError(error);
            // If IsSniper itself threw, classifiedAsSniper is still false and the result stays
            // true; a classified sniper is forced to false.
            __result = SentryAmmoPolicy.ShouldAllowFireAfterStateReadError(classifiedAsSniper) && __result;
        }
    }
}

[BepInPlugin(PluginInfo.Guid, PluginInfo.Name, PluginInfo.Version)]
public sealed class Plugin : BasePlugin
{
    /// <summary>
    /// Null until Load runs, which is why the patches call it with ?.
    /// </summary>
    internal static ManualLogSource Logger = null!;

    public override void Load()
    {
        Logger = Log;

        var harmony = new Harmony(PluginInfo.Guid);
        // Applies every HarmonyPatch-attributed class in this assembly, including both patches
        // above.
        harmony.PatchAll();

        Logger.LogInfo($"{PluginInfo.Name} {PluginInfo.Version} loaded; SentryGunSemi targeting is gated by live sentry ammo and valid target state.");
    }
}
