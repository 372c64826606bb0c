/*
 * Harmony prefixes and postfixes that pass game events to the toolkit's Net, Admin, Self and Sync
 * code. A prefix that returns false makes Harmony skip the game method, so each bool prefix
 * returns the negation of "the toolkit handled or blocked this call". Many hooks are wrapped in
 * try/catch, so an exception in toolkit code either falls back to the game method (the prefix
 * returns true) or is dropped. Damage and death checks for other players run only when
 * SemiFunc.IsMasterClientOrSingleplayer is true, so non-host clients leave those outcomes to the
 * game.
 */
using System;
using Newtonsoft.Json;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Bootstrap;
using BepInEx.Logging;

namespace HostToolkit
{
    [HarmonyPatch]
    static class Patches
    {
        // 接管换房主的过程，并把房间内的权限情况保留下来 —— 详见 Net.KeepRoomOnMasterSwitch；
        // 处理出错时按原版处理
        [HarmonyPatch(typeof(NetworkManager), nameof(NetworkManager.OnMasterClientSwitched)), HarmonyPrefix]
        static bool MasterSwitched(Player _newMasterClient)
        {
            // When Net.KeepRoomOnMasterSwitch returns true it has handled the switch and the
            // game's OnMasterClientSwitched is skipped. A false result or an exception lets the
            // game method run.
            try { return !Net.KeepRoomOnMasterSwitch(_newMasterClient); }
            catch (Exception e) { Plugin.Log.LogError("[HostToolkit] 主机切换处理出错，按原版处理: " + e); return true; }
        }

        // 收到统计数据块的最后一块之后做标记
        [HarmonyPatch(typeof(PunManager), nameof(PunManager.ReceiveSyncData)), HarmonyPostfix]
        static void SyncDataPost(bool finalChunk)
        {
            // Chunks not flagged as final pass through untouched. Exceptions are dropped so the
            // sync itself is never disturbed.
            try { if (finalChunk) Net.MarkStatsSynced(); } catch { }
        }

        /// <summary>
        /// This is the shared gate for the three truck prefixes below. It returns true (block) only
        /// when Net.TruckLocked is set and this machine is master or single-player, and it shows
        /// the toast on every blocked attempt.
        /// </summary>
        static bool TruckBlocked()
        {
            if (!Net.TruckLocked || !SemiFunc.IsMasterClientOrSingleplayer()) return false;
            Ui.Toast(L.T("卡车已被房主锁定，暂时不能发车")); return true;
        }

        /// <summary>
        /// Each truck prefix returns the negation of TruckBlocked, so a blocked call skips
        /// GotoNextLevel, ShopCompleted or TruckScreenOpenStart completely.
        /// </summary>
        [HarmonyPatch(typeof(TruckScreenText), "GotoNextLevel"), HarmonyPrefix]
        static bool TruckGo() { return !TruckBlocked(); }
        [HarmonyPatch(typeof(TruckScreenText), "ShopCompleted"), HarmonyPrefix]
        static bool TruckShop() { return !TruckBlocked(); }
        [HarmonyPatch(typeof(TruckScreenOpen), "TruckScreenOpenStart"), HarmonyPrefix]
        static bool TruckLobby() { return !TruckBlocked(); }

        // ---- 无敌 ----

        // 主机上拦下对无敌玩家的扣血
        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.HurtOther)), HarmonyPrefix]
        static bool HurtOther(PlayerHealth __instance)
        {
            // On non-host clients damage always passes through here, because only the master or
            // single-player instance applies god mode to other players.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
            // A destroyed or missing health component or avatar is handed to the game instead of
            // reaching Net.SidOf.
            if (!(bool)__instance || !(bool)__instance.playerAvatar) return true;
            PlayerAvatar a = __instance.playerAvatar;
            // Damage is skipped when the avatar's id is in Admin.God or when Sync.RemoteGod
            // reports the avatar.
            return !(Admin.God.Contains(Net.SidOf(a)) || Sync.RemoteGod(a));
        }
        // 本机玩家的扣血入口
        [HarmonyPatch(typeof(PlayerHealth), nameof(PlayerHealth.Hurt)), HarmonyPrefix]
        static bool Hurt(PlayerHealth __instance)
        {
            // Only the local avatar is checked. Any other instance runs the game's Hurt unchanged.
            if (!(__instance && __instance.playerAvatar && __instance.playerAvatar.isLocal)) return true;
            // Any one of three sources makes the local player immune: the Admin.God set,
            // Net.LocalGod or Self.GodActive.
            return !(Admin.God.Contains(Net.SidOf(__instance.playerAvatar)) || Net.LocalGod || Self.GodActive);
        }

        [HarmonyPatch(typeof(PlayerController), "FixedUpdate"), HarmonyPostfix]
        static void PcFixed(PlayerController __instance)
        {
            try { Self.FixedTick(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug("self fixed: " + e.Message); }
        }
        // Update Prefix：在原版 Update 之前执行
        [HarmonyPatch(typeof(PlayerController), "Update"), HarmonyPrefix]
        static void PcUpdate(PlayerController __instance)
        {
            try { Self.UpdatePre(__instance); } catch { }
        }

        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.EnemySpawn)), HarmonyPrefix]
        static bool EnemySpawnPre(Enemy enemy, ref bool __result)
        {
            // When Admin.EnemySpawnPre returns false, the spawn is skipped but __result is set to
            // true, so callers still see a success. An exception leaves the game's spawn running.
            try { if (!Admin.EnemySpawnPre(enemy)) { __result = true; return false; } }
            catch { }
            return true;
        }
        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet)), HarmonyPrefix]
        static bool TumbleSetPre(PlayerTumble __instance, bool _isTumbling, bool _playerInput, bool _reset)
        {
            // When Self.BlockTumble returns true, TumbleSet is cancelled. An exception lets the
            // tumble happen.
            try { return !Self.BlockTumble(__instance, _isTumbling, _playerInput, _reset); }
            catch { return true; }
        }
        /// <summary>
        /// Harmony runs this postfix even when the prefix above skipped TumbleSet, so
        /// Self.OnTumbleSet also sees calls that were blocked.
        /// </summary>
        [HarmonyPatch(typeof(PlayerTumble), nameof(PlayerTumble.TumbleSet)), HarmonyPostfix]
        static void TumbleSetPost(PlayerTumble __instance, bool _isTumbling, bool _playerInput)
        {
            try { Self.OnTumbleSet(__instance, _isTumbling, _playerInput); }
            catch { }
        }

        [HarmonyPatch(typeof(PlayerAvatar), nameof(PlayerAvatar.PlayerDeath)), HarmonyPrefix]
        static bool Death(PlayerAvatar __instance)
        {
            // Admin.AllowDeath overrides every god-mode check below. A null avatar is left to the
            // game.
            if (Admin.AllowDeath || !(bool)__instance) return true;
            // Local self god mode is honoured on any machine, before the master-only check that
            // follows.
            if (__instance.isLocal && Self.GodActive) return false;
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return true;
            return !(Admin.God.Contains(Net.SidOf(__instance)) || Sync.RemoteGod(__instance));
        }

        // ---- 退出大厅 ----
        [HarmonyPatch(typeof(SteamLobbyManager), "LeaveLobby"), HarmonyPrefix]
        static bool LeaveLobbyPre(SteamLobbyManager __instance)
        {
            // When Net.BeforeLeaveLobby returns true, LeaveLobby is cancelled. On an exception the
            // lobby is left normally.
            try { return !Net.BeforeLeaveLobby(__instance); }
            catch (Exception e) { Plugin.Log.LogDebug("leave lobby: " + e.Message); return true; }
        }

        // ---- 珠宝收集 ----
        // 主机上执行的 ExtractRPC：处于收集状态时直接计入收集，跳过原版其余的判断
        [HarmonyPatch(typeof(CosmeticWorldObject), nameof(CosmeticWorldObject.ExtractRPC)), HarmonyPrefix]
        static bool TokenExtract(CosmeticWorldObject __instance, PhotonMessageInfo _info)
        {
            try {
                // Only the master-side RPC for an object that is currently in extraction is taken
                // over; every other case runs the game's ExtractRPC.
                if (!__instance || !SemiFunc.MasterOnlyRPC(_info) || !__instance.inExtraction) return true;
                // 联机态下没拿到归属时交给原版处理
                if (SemiFunc.IsMultiplayer() && string.IsNullOrEmpty(Net.OwnerSid)) return true;
                // The rarity is counted in both the UI and the round director, and the false
                // return then skips the rest of the game method.
                CosmeticWorldObjectUI.instance.Add(__instance.rarity);
                RoundDirector.instance.CosmeticWorldObjectExtracted(__instance.rarity);
                return false;
            } catch { return true; }
        }
    }
}
