/*
 * Harmony prefixes and postfixes that gate game methods on this toolkit's state: a prefix that
 * returns false skips the game's own method, and one that returns true lets it run. Damage and
 * death checks run on the host for players in the God set or flagged by Sync.RemoteGod, and on the
 * local player for self-god. Truck departure is blocked while Net.TruckLocked is set. Most other
 * hooks hand off to Net, Admin or Self, and when those throw, the game's method runs as usual.
 */
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit;

// 单机和主机身份才执行管理动作，联机客户端只显示自己的状态
[HarmonyPatch]
internal static class Patches
{
    [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnMasterClientSwitched))]
    [HarmonyPrefix]
    private static bool MasterSwitched(Player _newMasterClient)
    {
        // True from KeepRoomOnMasterSwitch skips the game's switch handler. On an exception the
        // prefix returns true, so the game handles the switch as usual.
        try { return !Net.KeepRoomOnMasterSwitch(_newMasterClient); }
        catch (System.Exception ex) { Plugin.Log.LogError("[HostToolkit] 主机切换处理出错，按原版处理: " + ex); return true; }
    }

    private static bool TruckBlocked()
    {
        // Blocks only when the lock is set and this client is host or single-player, so the lock
        // never stops a plain client here.
        if (!Net.TruckLocked || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
        WatchdogMenu.Toast(Localizer.Translate("卡车已被房主锁定，暂时不能发车"));
        return true;
    }
    /// <summary>
    /// The next-level, shop-completed and lobby-start paths all share TruckBlocked, so each way of
    /// leaving honours the lock and shows the toast.
    /// </summary>
    [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel"), HarmonyPrefix]
    private static bool TruckGo() => !TruckBlocked();
    [HarmonyPatch(typeof(TruckScreenText), nameof(TruckScreenText.ShopCompleted)), HarmonyPrefix]
    private static bool TruckShop() => !TruckBlocked();
    [HarmonyPatch(typeof(TruckScreenOpen), "TruckScreenOpenStart"), HarmonyPrefix]
    private static bool TruckLobby() => !TruckBlocked();

    // 无敌：主机侧拦下对受保护玩家的伤害
    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther))]
    [HarmonyPrefix]
    private static bool HurtOther(PlayerHealth __instance)
    {
        // Non-hosts always let HurtOther run, so only the host can cancel damage to other players.
        // The null guards let malformed instances through unchanged.
        if (!SemiFunc.IsMasterClientOrSingleplayer() || __instance == null || __instance.playerAvatar == null) return true;
        PlayerAvatar pa = __instance.playerAvatar;
        return !(Admin.God.Contains(Net.SidOf(pa)) || Sync.RemoteGod(pa));
    }

    [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt))]
    [HarmonyPrefix]
    private static bool Hurt(PlayerHealth __instance)
    {
        // Only the local avatar is guarded here, and there is no host check. Net.LocalGod or
        // Self.GodActive protects the local player even as a client.
        if (__instance == null || __instance.playerAvatar == null || !__instance.playerAvatar.isLocal) return true;
        return !(Admin.God.Contains(Net.SidOf(__instance.playerAvatar)) || Net.LocalGod || Self.GodActive);
    }

    // PlayerController 每个固定帧跑一次，比本地玩家表反射拿控制器更直接。
    [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPostfix]
    private static void PcFixed(PlayerController __instance)
    {
        // Runs every physics step, so only the message is logged, at debug level, to keep repeated
        // failures quiet.
        try { Self.FixedTick(__instance); } catch (System.Exception ex) { Plugin.Log.LogDebug("self fixed: " + ex.Message); }
    }

    [HarmonyPatch(typeof(PlayerController), "Update"), HarmonyPrefix]
    private static void PcUpdate(PlayerController __instance)
    {
        try { Self.UpdatePre(__instance); } catch { }
    }

    [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemySpawn)), HarmonyPrefix]
    private static bool EnemySpawnPre(Enemy enemy, ref bool __result)
    {
        // When Admin.EnemySpawnPre returns false, EnemySpawn is skipped but __result is forced to
        // true, so callers still see true.
        try { if (!Admin.EnemySpawnPre(enemy)) { __result = true; return false; } }
        catch { }
        return true;
    }
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet)), HarmonyPrefix]
    private static bool TumbleSetPre(PlayerTumble __instance, bool _isTumbling, bool _playerInput, bool _reset)
    {
        // An exception lets the tumble through instead of blocking it.
        try { return !Self.BlockTumble(__instance, _isTumbling, _playerInput, _reset); }
        catch { return true; }
    }
    [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet)), HarmonyPostfix]
    private static void TumbleSetPost(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
    {
        // Harmony runs postfixes even when the prefix cancels the call, so OnTumbleSet also sees
        // blocked tumbles.
        try { Self.OnTumbleSet(__instance, _isTumbling, _playerInput); } catch { }
    }

    [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath))]
    [HarmonyPrefix]
    private static bool Death(PlayerAvatar __instance)
    {
        // AllowDeath overrides everything. The local self-god check comes before the host check so
        // it works on clients, and the host then applies the God set and remote god to everyone.
        if (Admin.AllowDeath || __instance == null) return true;
        if (__instance.isLocal && Self.GodActive) return false;
        if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
        return !(Admin.God.Contains(Net.SidOf(__instance)) || Sync.RemoteGod(__instance));
    }

    [HarmonyPatch(typeof(SteamLobbyManager), nameof(SteamLobbyManager.LeaveLobby))]
    [HarmonyPrefix]
    private static bool LeaveLobbyPre(SteamLobbyManager __instance)
    {
        // True from BeforeLeaveLobby cancels leaving; an error falls back to the game's leave.
        try { return !Net.BeforeLeaveLobby(__instance); }
        catch (System.Exception ex)
        {
            Plugin.Log.LogDebug("leave lobby: " + ex.Message);
            return true;
        }
    }

    [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC))]
    [HarmonyPrefix]
    private static bool TokenExtract(CosmeticWorldObject __instance, PhotonMessageInfo _info)
    {
        try
        {
            // Only handles the host-only RPC for a token that is in extraction; everything else
            // goes to the game.
            if (__instance == null || !SemiFunc.MasterOnlyRPC(_info) || !__instance.inExtraction) return true;
            // In multiplayer, an empty OwnerSid hands the call back to the game.
            if (SemiFunc.IsMultiplayer() && string.IsNullOrEmpty(Net.OwnerSid)) return true;
            // Credits the rarity to the UI and RoundDirector directly, then skips the game's
            // ExtractRPC.
            CosmeticWorldObjectUI.instance.Add(__instance.rarity);
            RoundDirector.instance.CosmeticWorldObjectExtracted(__instance.rarity);
            return false;
        }
        catch { return true; }
    }
}
