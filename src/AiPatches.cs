/*
 * Attaches two Harmony postfixes. After StatsManager.SaveFileDelete runs, the deleted file name is
 * passed to Ai.OnSaveDeleted. After each PlayerVoiceChat.TransmitEnabledTick on the local player's
 * view, recorder transmission is switched back on while AiVoice.NeedTransmit holds, overriding
 * what the tick set.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace HostToolkit
{
    [HarmonyPatch]
    internal static class AiPatches
    {
        [HarmonyPatch(typeof(StatsManager), "SaveFileDelete")]
        [HarmonyPostfix]
        private static void SaveDeleted(string saveFileName) => Ai.OnSaveDeleted(saveFileName);

        [HarmonyPatch(typeof(PlayerVoiceChat), "TransmitEnabledTick")]
        [HarmonyPostfix]
        private static void ForceTransmit(PlayerVoiceChat __instance)
        {
            try
            {
                if (AiVoice.NeedTransmit && __instance.photonView && __instance.photonView.IsMine && __instance.recorder && !__instance.recorder.TransmitEnabled)
                    __instance.recorder.TransmitEnabled = true;
            }
            catch { }
        }
    }
}
