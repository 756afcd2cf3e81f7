using GameNetcodeStuff;
using HarmonyLib;

namespace LethalTubeTV
{
    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    internal static class LethalTubeTvCrouchPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !Plugin.BlockGameplayInput;
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    internal static class LethalTubeTvQuickMenuPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            return !Plugin.ShouldBlockQuickMenu();
        }
    }
}
