// The start: does the loader's part (create the plugin, call Load) and then the game's frames,
// one for each ammo value given after the fire mode.
using System.Globalization;
using SelroTra.SentryAmmoGuard;
using UnityEngine;

new Plugin().Load();

var sentry = new SentryGunInstance { m_firing = new SentryGunInstance_Firing_Bullets { m_fireMode = Enum.Parse<eWeaponFireMode>(args[0]) } };
var detection = new SentryGunInstance_Detection { m_core = sentry, InView = new Transform() };
sentry.m_detection = detection;

foreach (var ammo in args[1..])
{
    sentry.Ammo = float.Parse(ammo, CultureInfo.InvariantCulture);
    detection.UpdateDetection();
    Console.WriteLine($"ammo {ammo}: target held {detection.HasTarget}, fires {sentry.WantToFire()}");
}
