/*
 * Harmony patches on Tameable that plug rodeo subdual, downed force-feeding, companion stances and
 * fattening display into vanilla interaction, hover text and item use. When a prefix handles the
 * action itself, it sets __result to true and returns false, which skips the vanilla method.
 * Otherwise it returns true and vanilla runs. Every patch first returns early when the instance is
 * null or destroyed or the mod is disabled.
 */
using System;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features;
using VikingHusbandry.Features.Commands;
using VikingHusbandry.Features.Rodeo;
using VikingHusbandry.Features.Trough;

namespace VikingHusbandry.Patches
{
    // Enable commands for Boars and handle taming interactions
    [HarmonyPatch(typeof(Tameable))]
    public static class TameablePatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Tameable __instance)
        {
            // The second test uses Unity's overloaded bool, which also catches components whose
            // object has been destroyed.
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
                return;

            // Check AllowBoarCommands
            if (ModConfig.AllowBoarCommands.Value && !__instance.m_commandable && __instance.name.StartsWith("Boar"))
            {
                // This changes only instances whose names start with Boar and that are not already
                // commandable, and it runs after vanilla Awake for each instance.
                __instance.m_commandable = true;
            }

        }

        [HarmonyPatch(nameof(Tameable.Interact))]
        [HarmonyPrefix]
        public static bool Interact_Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
                return true;

            // Hold interactions always go to vanilla.
            if (hold)
                return true;

            var character = __instance.GetComponent<Character>();
            if (character == null || !character)
                return true;

            var player = user as Player;
            var monsterAI = __instance.GetComponent<MonsterAI>();

            // Wild Animal: Right-click to tether
            if (!__instance.IsTamed())
            {
                if (ModConfig.EnableRodeoSubdual.Value)
                {
                    // Check if already downed
                    if (DownedTamingManager.IsDowned(character))
                    {
                        if (player != null)
                        {
                            // The message is shown only to players, but the interaction is
                            // consumed for any user.
                            player.Message(MessageHud.MessageType.TopLeft, "Exhausted. Use hotbar food (1-8).");
                        }
                        __result = true; // Consume interaction
                        return false;
                    }
                    
                    // Check if subdued (parried/timeout) - start tether
                    if (DownedTamingManager.CanBeSubdued(character))
                    {
                        if (player != null)
                        {
                            // Starting the rodeo needs a Player. A non-player user still has the
                            // interaction consumed, but no rodeo starts.
                            RodeoController.StartRodeo(player, character);
                        }
                        __result = true;
                        return false;
                    }
                }
                return true; // Let vanilla Tameable.Interact() or other mods handle taming start
            }

            // Tamed Animal: Right-click to cycle stance (the four stances in turn)
            if (alt)
                return true; // Let vanilla untame screen show

            // Cycling needs stances enabled, a player and a MonsterAI. If any of them is missing,
            // the call falls through to vanilla.
            if (ModConfig.EnableStances.Value && player != null && monsterAI != null)
            {
                CompanionStanceManager.CycleStance(character, player, monsterAI);
                __result = true;
                return false;
            }

            return true;
        }

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        public static void GetHoverText_Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
                return;

            var character = __instance.GetComponent<Character>();
            if (character == null || !character)
                return;

            // Resolves the name of the bound Use key for display in the hints below.
            var useKey = Localization.instance.Localize("$KEY_Use");

            // Show subdual progress or tether hints for wild animals
            if (!__instance.IsTamed())
            {
                if (ModConfig.EnableRodeoSubdual.Value)
                {
                    // Show if already downed (exhausted)
                    if (DownedTamingManager.IsDowned(character))
                    {
                        float downedRemaining = DownedTamingManager.GetDownedSecondsRemaining(character);
                        float tameRemaining = AIHelper.GetRemainingTime(__instance);
                        // Progress is the share of taming time already spent. For example,
                        // m_tamingTime 600 with 150 left gives 1 - 0.25 = 0.75, shown as 75%,
                        // while a result of 0 hides the suffix.
                        int tamePercent = Mathf.Clamp(Mathf.RoundToInt(((1f - (tameRemaining / __instance.m_tamingTime)) * 100f)), 0, 100);
                        string tameProgress = tamePercent > 0 ? $" (Tamed {tamePercent}%)" : "";
                        
                        // Downed seconds are rounded up, so 2.1 seconds left shows as 3s.
                        __result += $"\n<color=orange><b>Downed ({Mathf.CeilToInt(downedRemaining)}s)</b></color>{tameProgress} - [<color=yellow><b>1-8</b></color>] Feed to tame";
                    }
                    // Show subdual progress and tether hint
                    else
                    {
                        int subdualPercent = Mathf.Clamp(Mathf.RoundToInt(DownedTamingManager.GetSubdualProgress(character) * 100f), 0, 100);
	                    // The verb follows the creature kind, Leash for tether creatures and
	                    // Subdue otherwise, and both hints below reuse it.
	                    string action = RodeoController.IsTetherCreature(character) ? "Leash" : "Subdue";
                        
                        // A creature that can already be subdued gets the Use-key hint. Otherwise
                        // only progress above 0% earns a reminder of how to finish, and at 0%
                        // nothing is added.
                        if (DownedTamingManager.CanBeSubdued(character))
                        {
                            string progressPart = subdualPercent > 0 ? $" ({subdualPercent}%)" : "";
                            __result += $"\n[<color=yellow><b>{useKey}</b></color>] {action}{progressPart}";
                        }
                        else if (subdualPercent > 0)
                        {
                            __result += $"\n<color=yellow>[Subdual: {subdualPercent}% - Parry or Sneak to {action.ToLower()}]</color>";
                        }
                    }
                }
                // Wild creatures never reach the stance or fattening lines below.
                return;
            }

            // Show stance and fattening hints for tamed
            if (ModConfig.EnableStances.Value)
            {
                var stance = CompanionStanceManager.GetStance(character);
                var stanceName = CompanionStanceManager.GetStanceDisplayName(stance);
                __result += $"\n<color=#55ffff>[{stanceName}]</color>";
            }

            // Fattening: Show fat status when fed from trough
            if (ModConfig.EnableFattening.Value)
            {
                // GetFattenStatusText returns null when there are no feeds or the bonus is under
                // 2%, so the line is added only when there is something to show.
                var fattenStatus = FatteningManager.GetFattenStatusText(character);
                if (!string.IsNullOrEmpty(fattenStatus))
                {
                    __result += $"\n{fattenStatus}";
                }
            }
        }

        [HarmonyPatch("UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            // Force feeding runs only with rodeo subdual on and the creature currently downed. In
            // every other case vanilla feeding is kept.
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value || !ModConfig.EnableRodeoSubdual.Value)
                return true;

            var character = __instance.GetComponent<Character>();
            if (character == null || !character)
                return true;

            // Only handle feeding when downed state is active
            if (!DownedTamingManager.IsDowned(character))
                return true;

            var monsterAI = __instance.GetComponent<MonsterAI>();
            if (monsterAI == null || !monsterAI)
                return true;

            // If TryForceFeed declines, vanilla UseItem runs as usual.
            if (DownedTamingManager.TryForceFeed(user, item, __instance, monsterAI))
            {
                __result = true;
                return false; // Block vanilla UseItem; we handled interaction
            }
            
            return true;
        }
    }
}
