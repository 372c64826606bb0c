// Stand-in for the two HarmonyX-only members (Harmony.PatchAll(Type), Harmony.UnpatchSelf), handed on to Lib.Harmony 2.4.3.
using System;

namespace HarmonyLib
{
    public static partial class HarmonyXShim
    {
        public static void PatchAll(this Harmony h, Type t) => h.CreateClassProcessor(t).Patch();
        public static void UnpatchSelf(this Harmony h) => h.UnpatchAll(h.Id);
    }
}
