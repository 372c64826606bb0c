/*
 * Harmony patches. A prefix stops helper orbs from being destroyed, and two PlayerAvatar.Update
 * postfixes apply remote wing display and local wing flapping after the game's own update.
 */
using HarmonyLib;
using Photon.Pun;

namespace HostToolkit;

/// <summary>零重力球（World.cs 给没装模组的玩家放的"无人机"）不会被撞碎，只有关掉全局零重力时才收走。</summary>
[HarmonyPatch]
internal static class DronePatches
{
    /// <summary>
    /// A Harmony prefix that returns false skips the original, so DestroyPhysGrabObject never runs
    /// for a helper orb.
    /// </summary>
    [HarmonyPatch(typeof(PhysGrabObject), nameof(PhysGrabObject.DestroyPhysGrabObject)), HarmonyPrefix]
    static bool KeepOrb(PhysGrabObject __instance) => !World.IsHelperOrb(__instance);
}

/// <summary>别的玩家在 hm.me 里开了翅膀常显：房客这边也给他显示（房主那边由 Self.RemoteTick 负责）。</summary>
[HarmonyPatch]
internal static class WingPatches
{
    [HarmonyPatch(typeof(PlayerAvatar), "Update"), HarmonyPostfix]
    static void RemoteWings(PlayerAvatar __instance)
    {
        // Runs only on non-host clients and only for other players' avatars.
        if (!__instance || __instance.isLocal || !Net.InRoom || PhotonNetwork.IsMasterClient) return;
        var r = Sync.RemoteOf(__instance);
        if (r != null && r.Wings) __instance.OverrideTumbleWings(false, 0.25f);
    }
}

/// <summary>自己的翅膀按 Self.WingFlap 的速度扇动（在游戏自己的 Update 之后摆）。</summary>
[HarmonyPatch]
internal static class FlapPatches
{
    [HarmonyPatch(typeof(PlayerAvatar), "Update"), HarmonyPostfix]
    static void Flap(PlayerAvatar __instance)
    {
        // As a postfix, the flap rotation overrides whatever the game's Update set this frame.
        if (__instance && __instance.isLocal && Self.Wings) WingFx.Flap(__instance, Self.WingFlap);
    }
}
