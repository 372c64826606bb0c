/*
 * Hooks the game's save, load, new-file, level-change, save-delete and exit paths and hands each
 * one to Saves. Saving and loading get a hook on each side, so Saves can tidy backups and check
 * the file before the game acts, then record the outcome after. The bool prefixes skip the game's
 * own method when they return false.
 */
using System;
using HarmonyLib;

namespace HostToolkit
{
    internal static class SavePatches
    {
        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveGame)), HarmonyPrefix]
        private static void SavePre(StatsManager __instance, string fileName) => Saves.BeforeSaveGame(__instance, fileName);

        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveGame)), HarmonyPostfix]
        private static void SavePost(StatsManager __instance, string fileName) => Saves.AfterSaveGame(__instance, fileName);

        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame)), HarmonyPrefix]
        private static void LoadPre(string fileName) => Saves.BeforeLoadGame(fileName);

        /// <summary>
        /// A finalizer runs even when LoadGame throws, so AfterLoadGame can pause auto-saving after
        /// a failed load; returning the same exception lets it propagate as before.
        /// </summary>
        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.LoadGame)), HarmonyFinalizer]
        private static Exception LoadFin(string fileName, Exception __exception)
        {
            Saves.AfterLoadGame(fileName, __exception);
            return __exception;
        }

        [HarmonyPatch(typeof(StatsManager), nameof(StatsManager.SaveFileCreate)), HarmonyPostfix]
        private static void CreatePost() => Saves.AfterCreate();

        /// <summary>全员阵亡换关时先交给 Saves.OnLevelFailed；它接手了就跳过原版换关。</summary>
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.ChangeLevel)), HarmonyPrefix]
        private static bool ChangePre(bool _levelFailed) => !_levelFailed || !Saves.OnLevelFailed();

        /// <summary>全员阵亡后不让游戏删掉存档。</summary>
        [HarmonyPatch(typeof(DataDirector), nameof(DataDirector.SaveDeleteCheck)), HarmonyPrefix]
        private static bool DeletePre() => !Saves.KeepOnDeath();

        /// <summary>离局前再存一次。</summary>
        [HarmonyPatch(typeof(RunManager), nameof(RunManager.LeaveToMainMenu)), HarmonyPrefix]
        private static void LeavePre() => Saves.AutoSave("leave");

        /// <summary>
        /// Quitting runs the same guarded auto-save as leaving to the menu, tagged "quit".
        /// </summary>
        [HarmonyPatch(typeof(RunManager), "OnApplicationQuit"), HarmonyPrefix]
        private static void QuitPre() => Saves.AutoSave("quit");
    }
}
