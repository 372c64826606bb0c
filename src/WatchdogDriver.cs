/*
 * Drives the watchdog from a component with execution order 10001, so Unity runs its Update and
 * LateUpdate after lower-ordered scripts. Each tick's exception is logged at debug level, so one
 * failing frame doesn't stop later frames. A Harmony prefix lets EnemyHealth.Hurt run only while
 * Watchdog.IsInvincible returns false.
 */
using System;
using Photon.Pun;
using UnityEngine;
using HarmonyLib;

namespace HostToolkit;

[UnityEngine.DefaultExecutionOrder(10001)]
internal sealed class WatchdogDriver : UnityEngine.MonoBehaviour
{
    private void Update()
    {
        try { Watchdog.LockTick(); }
        catch (Exception e) { Plugin.Log!.LogDebug("[Watchdog] " + e.Message); }
    }

    private void LateUpdate()
    {
        try { Watchdog.LateTick(); }
        catch (Exception e) { Plugin.Log!.LogDebug("[Watchdog] " + e.Message); }
    }
}

[HarmonyPatch]
internal static class WatchdogPatches
{
    // Skips the hurt call while the enemy is marked invincible.
    [HarmonyPatch(typeof(EnemyHealth), nameof(EnemyHealth.Hurt)), HarmonyPrefix]
    private static bool HurtPre(EnemyHealth __instance) => !Watchdog.IsInvincible(__instance);
}
