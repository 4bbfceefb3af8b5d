/*
 * Turns eligible built chests into feeding troughs through Harmony patches on Container. Awake
 * registers valid chests and attaches the trough visual. Shift+Use switches a chest between chest
 * and trough, and the hover text shows the food count and the switch prompt. The toggle and the
 * prompt depend on the mod and trough settings; registration and the visual hook do not.
 */
using HarmonyLib;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features.Trough;
using UnityEngine;

namespace VikingHusbandry.Patches
{
    [HarmonyPatch(typeof(Container))]
    public static class ContainerPatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Container __instance)
        {
            // Both checks are needed: the first rules out a true null, and the second uses Unity's
            // overloaded bool to rule out a destroyed object. Only containers with a Piece on
            // themselves or a parent are considered.
            if (__instance != null && __instance && __instance.GetComponentInParent<Piece>() != null)
            {
                if (TroughRegistry.IsValidChest(__instance))
                {
                    TroughRegistry.Register(__instance);
                    TroughVisualizer.EnsureAttached(__instance);
                }
            }
        }

        [HarmonyPatch("UpdateUseVisual")]
        [HarmonyPostfix]
        public static void UpdateUseVisual_Postfix(Container __instance)
        {
            // Runs after the vanilla visual update, so the chest renderers are hidden again
            // whenever vanilla refreshes the chest's look.
            if (__instance != null && __instance && TroughRegistry.IsTrough(__instance))
            {
                TroughVisualizer viz = TroughVisualizer.Get(__instance);
                if (viz != null)
                {
                    viz.EnsureChestRenderersHidden();
                }
            }
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool Interact_Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableTroughs.Value)
            {
                return true;
            }
            // Hold interactions always go to vanilla unchanged.
            if (__instance == null || !__instance || hold)
            {
                return true;
            }
            if (!TroughRegistry.IsValidChest(__instance))
            {
                return true;
            }
            if (alt)
            {
                Player player = character as Player;
                TroughRegistry.ToggleTrough(__instance, player);
                // Setting __result to true and returning false reports the interaction as handled
                // and skips vanilla Interact, so Shift+Use toggles without opening the chest. A
                // plain Use still opens it.
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        public static void GetHoverText_Postfix(Container __instance, ref string __result)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableTroughs.Value)
            {
                return;
            }
            if (__instance == null || !__instance)
            {
                return;
            }
            if (!TroughRegistry.IsValidChest(__instance))
            {
                return;
            }

            string useKey = Localization.instance.Localize("$KEY_Use");
            if (TroughRegistry.IsTrough(__instance))
            {
                int count = TroughRegistry.CountAcceptableFood(__instance, null);
                string status = string.Format("<color=green><b>Feeding Trough</b></color> ({0} items)", count);
                string togglePrompt = "[<color=yellow><b>Shift+" + useKey + "</b></color>] Revert to Chest";
                // The trough status goes above the vanilla text and the toggle prompt goes below
                // it.
                __result = status + "\n" + __result + "\n" + togglePrompt;
            }
            else
            {
                string togglePrompt = "[<color=yellow><b>Shift+" + useKey + "</b></color>] Convert to Feeding Trough";
                __result = __result + "\n" + togglePrompt;
            }
        }
    }
}
