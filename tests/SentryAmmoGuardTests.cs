/*
 * Tests a plugin that makes sniper-mode sentries drop their target and hold fire while ammo is
 * empty, and leaves other sentries firing at zero ammo. The static constructor patches the Ammo
 * getter so that a test can make reads throw, then loads the plugin once and keeps its log lines.
 * Each test builds a linked sentry and detection pair, drives UpdateDetection and WantToFire, and
 * captures console output to check what the guard logs. The shared _ammoReadFails flag is set by
 * just one test, and only around its captured block.
 */
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;
using Xunit;

namespace SelroTra.SentryAmmoGuard.Tests;

// One class, so the tests run one at a time: they share the plugin's patches and standard output.
public class SentryAmmoGuardTests
{
    /// <summary>
    /// Lines the plugin wrote during its single Load; the first test expects exactly one.
    /// </summary>
    private static readonly string[] LoadOutput;
    /// <summary>
    /// Static because the Harmony prefix that reads it is itself static.
    /// </summary>
    private static bool _ammoReadFails;

    static SentryAmmoGuardTests()
    {
        // Makes reading Ammo throw on demand, as reading a gone game object does; patched before
        // anything that reads it is compiled.
        new Harmony("Tests").Patch(
            AccessTools.PropertyGetter(typeof(SentryGunInstance), nameof(SentryGunInstance.Ammo)),
            prefix: new HarmonyMethod(typeof(SentryAmmoGuardTests), nameof(FailAmmoRead)));
        // As the loader does, once per run.
        LoadOutput = Capture(() => new Plugin().Load());
    }

    /// <summary>
    /// A void prefix lets the real getter run unless it throws, so reads behave normally while the
    /// flag is off.
    /// </summary>
    private static void FailAmmoRead()
    {
        if (_ammoReadFails)
        {
            throw new InvalidOperationException("game object is gone");
        }
    }

    /// <summary>
    /// Console.Out is restored in finally so that a failing assertion inside frames cannot leave
    /// later tests writing into this buffer. Empty entries are dropped, so "a\nb\n" gives two
    /// lines, not three.
    /// </summary>
    private static string[] Capture(Action frames)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            frames();
        }
        finally
        {
            Console.SetOut(console);
        }

        return output.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }

    private static (SentryGunInstance, SentryGunInstance_Detection) Sentry(Il2CppObjectBase firing, float ammo)
    {
        var sentry = new SentryGunInstance { m_firing = firing, Ammo = ammo };
        var detection = new SentryGunInstance_Detection { m_core = sentry, InView = new Transform() };
        // The two objects are linked both ways, so code on either one can reach the other.
        sentry.m_detection = detection;
        return (sentry, detection);
    }

    private static Il2CppObjectBase Bullets(eWeaponFireMode mode) => new SentryGunInstance_Firing_Bullets { m_fireMode = mode };

    [Fact]
    public void LoadSetsTheLoggerAndLogsLoaded()
    {
        // That both patches are installed shows in every test below.
        Assert.NotNull(Plugin.Logger);
        Assert.StartsWith("[Info:SentryAmmoGuard] SentryAmmoGuard 1.0.0 loaded;", Assert.Single(LoadOutput));
    }

    [Fact]
    public void EmptySniperDropsItsTargetOnceAndHoldsFireUntilAmmoIsBack()
    {
        var (sentry, detection) = Sentry(Bullets(eWeaponFireMode.SingleBullet_Sniper), 12);
        detection.UpdateDetection();
        detection.TargetIsTagged = true;
        Assert.True(sentry.WantToFire());

        sentry.Ammo = 0;
        // Two updates on an empty sniper still give a single log line, so the clearing is logged
        // once, not on every frame.
        var log = Capture(() =>
        {
            detection.UpdateDetection();
            detection.UpdateDetection();
        });

        Assert.Contains("target cleared", Assert.Single(log));
        Assert.False(detection.HasTarget || detection.TargetIsTagged);
        Assert.Null(detection.Target);
        Assert.Null(detection.TargetAimTrans);
        Assert.False(sentry.WantToFire());

        // With ammo back, the next update acquires a target again.
        sentry.Ammo = 5;
        detection.UpdateDetection();
        Assert.True(detection.HasTarget);
        Assert.True(sentry.WantToFire());
    }

    [Fact]
    public void SniperWithAStaleTargetFlagButNoTargetIsVetoed()
    {
        var (sentry, detection) = Sentry(Bullets(eWeaponFireMode.SingleBullet_Sniper), 12);
        // HasTarget is set without an update, so Target stays unset, and the guard still vetoes
        // firing.
        detection.HasTarget = true;

        Assert.False(sentry.WantToFire());
    }

    [Fact]
    public void OtherSentriesDetectAndFireAtZeroAmmo()
    {
        // The plain object is not the bullets type, so it has no fire mode; like Auto, it counts
        // as a non-sniper.
        foreach (var firing in new[] { Bullets(eWeaponFireMode.Auto), new Il2CppObjectBase() })
        {
            var (sentry, detection) = Sentry(firing, 0);
            detection.UpdateDetection();

            Assert.True(detection.HasTarget);
            Assert.True(sentry.WantToFire());
        }
    }

    [Theory]
    [InlineData(-1f)]
    [InlineData(float.NaN)]
    [InlineData(float.PositiveInfinity)]
    public void AmmoThatIsNotAPositiveNumberCountsAsEmpty(float ammo)
    {
        // Positive infinity is rejected as well, not only negative and NaN amounts.
        Assert.False(SentryAmmoPolicy.HasUsableAmmo(ammo));
    }

    [Fact]
    public void StateReadErrorHoldsOnlySnipersAndOnlyTheFirstErrorIsLogged()
    {
        var (sniper, sniperDetection) = Sentry(Bullets(eWeaponFireMode.SingleBullet_Sniper), 12);
        var (other, otherDetection) = Sentry(Bullets(eWeaponFireMode.Auto), 12);
        sniperDetection.UpdateDetection();

        _ammoReadFails = true;
        string[] log;
        try
        {
            log = Capture(() =>
            {
                Assert.False(sniper.WantToFire());
                sniperDetection.UpdateDetection();
                otherDetection.UpdateDetection();
                Assert.True(other.WantToFire());
            });
        }
        finally
        {
            // Reset in finally so that a failed assertion cannot leave every later Ammo read
            // throwing.
            _ammoReadFails = false;
        }

        Assert.False(sniperDetection.HasTarget);
        Assert.True(otherDetection.HasTarget);
        // Only lines starting with a bracket are log entries. Several reads fail but only one
        // error line is written, which shows only the first is logged.
        Assert.StartsWith("[Error:SentryAmmoGuard] Sentry guard could not read current game state;", Assert.Single(log, line => line.StartsWith('[')));
    }
}
