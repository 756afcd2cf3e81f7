/*
 * Loads the mod under BepInEx, applies every Harmony patch in the assembly, and routes several
 * game startup methods to one guarded runtime-creation call. The other patches read static flags
 * and hooks on Plugin to keep the boombox battery full, set its item weight, keep a pocketed
 * boombox playing, and let the mod veto crouching, the quick menu and the TV power toggle. The two
 * pocket patches share one set of boomboxes. PocketItem's prefix fills it, and StartMusic's prefix
 * consumes it during that same call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;
using Unity.Netcode;

namespace LethalTubeTV
{
    // Harmony patches are installed in Awake, but runtime object creation is
    // deferred to normal game lifecycle callbacks.
    [BepInPlugin("elnevex.lethaltubetv", "LethalTubeTV", "0.3.5")]
    public sealed class BootstrapPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static copies of the plugin's logger, config, folder and Harmony instance, so patch
        /// classes and other static code can reach them without holding the component. They are set
        /// in Awake and are null before it runs.
        /// </summary>
        internal static ManualLogSource SharedLog;
        internal static ConfigFile SharedConfig;
        internal static string SharedPluginDir;
        internal static Harmony SharedHarmony;

        private void Awake()
        {
            SharedLog = Logger;
            SharedConfig = Config;
            // GetDirectoryName can return null, for example for a root path; BepInEx's plugin
            // folder is used in that case.
            SharedPluginDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) ?? Paths.PluginPath;
            // Plugin keeps its own logger reference, so it is set here before any patch can call
            // into Plugin.
            Plugin.Log = Logger;

            SharedHarmony = new Harmony("elnevex.lethaltubetv");
            // PatchAll scans this assembly for every [HarmonyPatch] class, including the
            // lifecycle, boombox, crouch, TV and quick-menu patches below.
            SharedHarmony.PatchAll();

            Logger.LogInfo("LethalTubeTV 0.3.5 bootstrap loaded (target: Lethal Company v81).");
            Logger.LogInfo("Runtime creation is delayed until normal game lifecycle startup so the mod works in a clean BepInEx profile.");
        }

        /// <summary>
        /// Called from the lifecycle postfixes with a label naming the game method. It logs only
        /// when Plugin.EnsureCreated returns true. Any exception is caught and logged, so a failure
        /// here never propagates into the patched game method.
        /// </summary>
        internal static void EnsureRuntime(string source)
        {
            try
            {
                if (Plugin.EnsureCreated())
                {
                    if (SharedLog != null)
                    {
                        SharedLog.LogInfo("[Runtime] Bootstrapped from " + source + " at frame=" + Time.frameCount + ".");
                    }
                }
            }
            catch (Exception ex)
            {
                if (SharedLog != null)
                {
                    SharedLog.LogError("[Runtime] Bootstrap failed from " + source + ": " + ex);
                }
            }
        }

        /// <summary>
        /// The patches stay active after this component is destroyed, because SharedHarmony is
        /// static and nothing here unpatches it.
        /// </summary>
        private void OnDestroy()
        {
            if (Logger != null)
            {
                Logger.LogWarning("LethalTubeTV bootstrap component destroyed at frame=" + Time.frameCount + "; Harmony bootstrap remains installed.");
            }
        }
    }

    // Several lifecycle entry points delegate to the same EnsureRuntime() guard,
    // so whichever runs first creates the runtime.
    [HarmonyPatch]
    internal static class LethalTubeRuntimeBootstrapPatch
    {
        /// <summary>
        /// AccessTools.Method returns null when a method is not found. Only the targets that exist
        /// are yielded, so one missing method does not make the whole patch class fail.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            MethodInfo networkManagerStart = AccessTools.Method(typeof(GameNetworkManager), "Start");
            if (networkManagerStart != null)
            {
                yield return networkManagerStart;
            }

            MethodInfo startOfRoundAwake = AccessTools.Method(typeof(StartOfRound), "Awake");
            if (startOfRoundAwake != null)
            {
                yield return startOfRoundAwake;
            }

            MethodInfo connectClient = AccessTools.Method(typeof(PlayerControllerB), "ConnectClientToPlayerObject");
            if (connectClient != null)
            {
                yield return connectClient;
            }
        }

        [HarmonyPostfix]
        private static void Postfix(MethodBase __originalMethod)
        {
            // Harmony injects the patched method as __originalMethod, which gives log labels such
            // as StartOfRound.Awake.
            BootstrapPlugin.EnsureRuntime(__originalMethod == null ? "game lifecycle" : __originalMethod.DeclaringType?.Name + "." + __originalMethod.Name);
        }
    }

    // Keep the boombox battery full unless the vanilla boombox is in use.
    [HarmonyPatch(typeof(BoomboxItem), "Update")]
    internal static class LethalTubeTvBoomboxInfiniteBatteryPatch
    {
        [HarmonyPrefix]
        private static void Prefix(BoomboxItem __instance)
        {
            // Refilling both before and after Update means the vanilla Update sees a full battery,
            // and any drain it applies is undone before the next frame.
            if (!Plugin.UseVanillaBoombox) Refill(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            if (!Plugin.UseVanillaBoombox) Refill(__instance);
        }

        private static void Refill(BoomboxItem boombox)
        {
            // Boomboxes with no inserted battery are left alone.
            if (boombox != null && boombox.insertedBattery != null)
            {
                boombox.insertedBattery.charge = 1f;
                boombox.insertedBattery.empty = false;
            }
        }
    }

    // When a playing boombox is pocketed, skip the StartMusic(false) call that
    // would otherwise stop its music.
    [HarmonyPatch(typeof(BoomboxItem), nameof(BoomboxItem.StartMusic))]
    internal static class LethalTubeTvBoomboxPocketMusicPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(BoomboxItem __instance, bool startMusic)
        {
            // Only StartMusic(false) calls can be skipped; turning music on, a null instance, or
            // vanilla mode always runs the original.
            if (Plugin.UseVanillaBoombox || __instance == null || startMusic)
            {
                return true;
            }

            HashSet<BoomboxItem> pocketingInstances = LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes;
            // Remove both tests and consumes the entry, so at most one stop call is suppressed per
            // pocketing. Boomboxes not being pocketed while playing run the original stop.
            if (!pocketingInstances.Remove(__instance))
            {
                return true;
            }

            // Returning false from a Harmony prefix skips the original StartMusic, so the music
            // keeps playing.
            return false;
        }
    }

    [HarmonyPatch(typeof(BoomboxItem), nameof(BoomboxItem.PocketItem))]
    internal static class LethalTubeTvBoomboxPocketPatch
    {
        [HarmonyPrefix]
        private static void Prefix(BoomboxItem __instance)
        {
            // The entry is recorded before the original PocketItem runs, so it already exists when
            // the StartMusic prefix checks the set during that call.
            if (!Plugin.UseVanillaBoombox && __instance != null && __instance.isPlayingMusic)
            {
                LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes.Add(__instance);
            }
        }

        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            // The entry is removed after every PocketItem, even in vanilla mode. A boombox whose
            // stop call never arrived therefore does not stay in the set and swallow a later,
            // unrelated stop.
            if (__instance != null)
            {
                LethalTubeTvBoomboxPocketState.PocketingPlayingBoomboxes.Remove(__instance);
            }
        }
    }

    internal static class LethalTubeTvBoomboxPocketState
    {
        /// <summary>
        /// Shared by the two pocket patches; an entry lives only for the span of one PocketItem
        /// call.
        /// </summary>
        internal static readonly HashSet<BoomboxItem> PocketingPlayingBoomboxes = new HashSet<BoomboxItem>();
    }

    // Remove the boombox's carry weight unless the vanilla boombox is in use.
    [HarmonyPatch(typeof(BoomboxItem), "Start")]
    internal static class LethalTubeTvBoomboxZeroWeightPatch
    {
        [HarmonyPostfix]
        private static void Postfix(BoomboxItem __instance)
        {
            // Skipped when itemProperties is missing. The value is written again on each boombox's
            // Start, so boomboxes that spawn later also get it.
            if (!Plugin.UseVanillaBoombox && __instance != null && __instance.itemProperties != null)
            {
                __instance.itemProperties.weight = 1f;
            }
        }
    }

    [HarmonyPatch(typeof(PlayerControllerB), "Crouch_performed")]
    internal static class LethalTubeTvCrouchPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // Returning false cancels the game's crouch handler while Plugin.BlockGameplayInput is
            // set.
            return !Plugin.BlockGameplayInput;
        }
    }

    [HarmonyPatch(typeof(TVScript), "TurnTVOnOff")]
    internal static class LethalTubeTvPowerPatch
    {
        [HarmonyPrefix]
        private static bool Prefix(TVScript __instance, bool on)
        {
            // When Plugin handles the power change itself it returns true, and the vanilla
            // TurnTVOnOff is skipped; otherwise the game toggles the TV as usual.
            return !Plugin.TryHandleTvPowerOverride(__instance, on);
        }
    }

    [HarmonyPatch(typeof(QuickMenuManager), "OpenQuickMenu")]
    internal static class LethalTubeTvQuickMenuPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // The quick menu does not open while Plugin.ShouldBlockQuickMenu returns true.
            return !Plugin.ShouldBlockQuickMenu();
        }
    }
}
