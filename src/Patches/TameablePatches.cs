/*
 * Hooks taming and tamed-creature interaction. Awake can make boars commandable. Use on an untamed
 * creature either warns that it is downed or starts a rodeo when it can be subdued, while Use on a
 * tamed one cycles its stance. Hover text shows downed time, taming progress, subdual progress or
 * the stance. Items used on a downed creature go to the force-feed logic first. Anything these
 * paths don't handle falls through to vanilla.
 */
using HarmonyLib;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features;
using VikingHusbandry.Features.Rodeo;
using VikingHusbandry.Features.Commands;

namespace VikingHusbandry.Patches
{
    [HarmonyPatch(typeof(Tameable))]
    public static class TameablePatches
    {
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Tameable __instance)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
            {
                return;
            }
            // Matching is by object name prefix, so any instance whose name starts with "Boar"
            // qualifies. Creatures that are already commandable are left unchanged.
            if (ModConfig.AllowBoarCommands.Value && !__instance.m_commandable && __instance.name.StartsWith("Boar"))
            {
                __instance.m_commandable = true;
            }
        }

        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool Interact_Prefix(Tameable __instance, Humanoid user, bool hold, bool alt, ref bool __result)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
            {
                return true;
            }
            if (hold)
            {
                return true;
            }

            Character character = __instance.GetComponent<Character>();
            if (character == null || !character)
            {
                return true;
            }

            Player player = user as Player;
            MonsterAI monsterAI = __instance.GetComponent<MonsterAI>();

            if (!__instance.IsTamed())
            {
                if (ModConfig.EnableRodeoSubdual.Value)
                {
                    // Use doesn't start a new rodeo on a downed creature. The player is told to
                    // feed it instead, and the vanilla interaction is skipped.
                    if (DownedTamingManager.IsDowned(character))
                    {
                        if (player != null)
                        {
                            player.Message(MessageHud.MessageType.TopLeft, "Exhausted. Use hotbar food (1-8).");
                        }
                        __result = true;
                        return false;
                    }
                    if (DownedTamingManager.CanBeSubdued(character))
                    {
                        // When the user isn't a Player, the interaction is still consumed but
                        // nothing starts.
                        if (player != null)
                        {
                            RodeoController.StartRodeo(player, character);
                        }
                        __result = true;
                        return false;
                    }
                }
                return true;
            }
            else
            {
                // Alt use on a tamed creature keeps its vanilla behavior; only plain Use cycles
                // the stance.
                if (alt)
                {
                    return true;
                }
                if (ModConfig.EnableStances.Value && player != null && monsterAI != null)
                {
                    CompanionStanceManager.CycleStance(character, player, monsterAI);
                    __result = true;
                    return false;
                }
            }

            return true;
        }

        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        public static void GetHoverText_Postfix(Tameable __instance, ref string __result)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value)
            {
                return;
            }
            Character character = __instance.GetComponent<Character>();
            if (character == null || !character)
            {
                return;
            }

            string useKey = Localization.instance.Localize("$KEY_Use");
            if (!__instance.IsTamed())
            {
                if (ModConfig.EnableRodeoSubdual.Value)
                {
                    if (DownedTamingManager.IsDowned(character))
                    {
                        float timeLeft = DownedTamingManager.GetDownedSecondsRemaining(character);
                        float remainingTamingTime = AIHelper.GetRemainingTime(__instance);
                        // Progress is the share of taming time already used: 1800 total with 450
                        // left gives 75. The clamp keeps it between 0 and 100, and 0 hides the
                        // text.
                        int tamedPercentage = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt((1f - remainingTamingTime / __instance.m_tamingTime) * 100f), 0, 100);
                        string progressText = tamedPercentage > 0 ? string.Format(" (Tamed {0}%)", tamedPercentage) : "";

                        __result += string.Format("\n<color=orange><b>Downed ({0}s)</b></color>{1} - [<color=yellow><b>1-8</b></color>] Feed to tame",
                            UnityEngine.Mathf.CeilToInt(timeLeft), progressText);
                    }
                    else
                    {
                        // Subdual progress is a fraction, so 0.456 becomes 46.
                        int pct = UnityEngine.Mathf.Clamp(UnityEngine.Mathf.RoundToInt(DownedTamingManager.GetSubdualProgress(character) * 100f), 0, 100);
                        // The label is "Leash" when the object name starts with Boar or the
                        // display name contains boar in any letter case. Otherwise it is "Subdue".
                        string actionName = character.name.StartsWith("Boar") || (character.m_name != null && character.m_name.ToLower().Contains("boar")) ? "Leash" : "Subdue";
                        if (DownedTamingManager.CanBeSubdued(character))
                        {
                            string progressText = pct > 0 ? string.Format(" ({0}%)", pct) : "";
                            __result += "\n[<color=yellow><b>" + useKey + "</b></color>] " + actionName + progressText;
                        }
                        else if (pct > 0)
                        {
                            __result += string.Format("\n<color=yellow>[Subdual: {0}% - Parry or Sneak to {1}]</color>", pct, actionName.ToLower());
                        }
                    }
                }
            }
            else
            {
                if (ModConfig.EnableStances.Value)
                {
                    StanceType stance = CompanionStanceManager.GetStance(character);
                    string stanceName = CompanionStanceManager.GetStanceDisplayName(stance);
                    __result += "\n<color=#55ffff>[" + stanceName + "]</color>";
                }
            }
        }

        [HarmonyPatch("UseItem")]
        [HarmonyPrefix]
        public static bool UseItem_Prefix(Tameable __instance, Humanoid user, ItemDrop.ItemData item, ref bool __result)
        {
            if (__instance == null || !__instance || !ModConfig.ModEnabled.Value || !ModConfig.EnableRodeoSubdual.Value)
            {
                return true;
            }
            Character character = __instance.GetComponent<Character>();
            // Force-feeding applies only to downed creatures that have a MonsterAI. Every other
            // item use goes to vanilla.
            if (character == null || !character || !DownedTamingManager.IsDowned(character))
            {
                return true;
            }
            MonsterAI monsterAI = __instance.GetComponent<MonsterAI>();
            if (monsterAI == null || !monsterAI)
            {
                return true;
            }

            // If the feed is accepted, vanilla UseItem is skipped. A rejected item still gets the
            // vanilla handling.
            if (DownedTamingManager.TryForceFeed(user, item, __instance, monsterAI))
            {
                __result = true;
                return false;
            }

            return true;
        }
    }
}
