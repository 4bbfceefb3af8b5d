/*
 * Takes over creature AI for the mod's features: tethered or ridden beasts, downed creatures,
 * hungry tamed animals walking to troughs, and companion stances. UpdateAI_Prefix runs its checks
 * in a fixed order; the first one that matches handles the tick and skips vanilla, otherwise
 * vanilla runs. IsSleeping reports downed creatures as asleep. UpdateTarget_Postfix edits the
 * target vanilla has just chosen. Private BaseAI fields are read through cached field refs, with a
 * GetComponent fallback.
 */
using HarmonyLib;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features;
using VikingHusbandry.Features.Rodeo;
using VikingHusbandry.Features.Commands;
using VikingHusbandry.Features.Trough;
using UnityEngine;

namespace VikingHusbandry.Patches
{
    [HarmonyPatch(typeof(MonsterAI))]
    public static class MonsterAIPatches
    {
        private static readonly AccessTools.FieldRef<BaseAI, Character> s_characterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable> s_tamableRef = AccessTools.FieldRefAccess<BaseAI, Tameable>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> s_nviewRef = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

        /// <summary>
        /// Prefers the field ref. It uses GetComponent when the ref is missing or the field holds
        /// null or a destroyed object; the two getters below follow the same pattern.
        /// </summary>
        private static Character GetCharacter(MonsterAI ai)
        {
            if (ai == null || !ai) return null;
            if (s_characterRef != null) {
                Character character = s_characterRef(ai);
                if (character != null && character) return character;
            }
            return ai.GetComponent<Character>();
        }

        private static Tameable GetTameable(MonsterAI ai)
        {
            if (ai == null || !ai) return null;
            if (s_tamableRef != null) {
                Tameable tameable = s_tamableRef(ai);
                if (tameable != null && tameable) return tameable;
            }
            return ai.GetComponent<Tameable>();
        }

        private static ZNetView GetNView(MonsterAI ai)
        {
            if (ai == null || !ai) return null;
            if (s_nviewRef != null) {
                ZNetView view = s_nviewRef(ai);
                if (view != null && view) return view;
            }
            return ai.GetComponent<ZNetView>();
        }

        [HarmonyPatch("UpdateAI")]
        [HarmonyPrefix]
        public static bool UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }
            if (__instance == null || !__instance)
            {
                return true;
            }

            // 1. Wait for network initialization
            ZNetView nview = GetNView(__instance);
            if (nview == null || !nview.IsValid())
            {
                return true;
            }

            Character character = GetCharacter(__instance);
            if (character == null || !character)
            {
                return true;
            }

            // 2. Bull Rodeo: Mounted beast suppression
            if (RodeoController.IsBeastInTether(character))
            {
                __result = true;
                return false; // Suppress AI update while beast is inside a pen tether
            }

            if (RodeoController.IsBeastMounted(character))
            {
                // Halts any movement vanilla had already started before the tick is skipped.
                __instance.StopMoving();
                __result = true;
                return false; // Suppress AI update while beast is under the rider control
            }

            // 3. Downed state suppression
            DownedTamingManager.CheckDownedRecovery(character);
            if (DownedTamingManager.IsDowned(character))
            {
                __instance.StopMoving();
                Rigidbody rb = character.GetComponent<Rigidbody>();
                // Velocities are zeroed only on a non-kinematic body, because a kinematic
                // Rigidbody isn't moved by its velocity.
                if (rb != null && !rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }
                // The ragdoll is created once and kept while the creature is downed. The else
                // branch removes it on the first tick the creature is no longer downed.
                if (!DownedRagdollManager.HasRagdoll(character))
                {
                    DownedRagdollManager.CreateDownedRagdoll(character);
                }
                __result = true;
                return false; // Suppress AI loop while downed
            }
            else
            {
                if (DownedRagdollManager.HasRagdoll(character))
                {
                    DownedRagdollManager.RemoveDownedRagdoll(character);
                }
            }

            // 4. Feeding Trough Navigation priority
            Tameable tameable = GetTameable(__instance);
            // Only tamed, hungry creatures with a consume list look for troughs. This check comes
            // after the rodeo and downed checks, so those states take priority.
            if (ModConfig.EnableTroughs.Value && character.IsTamed() && tameable != null && tameable.IsHungry())
            {
                if (__instance.m_consumeItems != null && __instance.m_consumeItems.Count > 0)
                {
                    Container trough = TroughRegistry.FindClosestTroughWithFood(character.transform.position, __instance.m_consumeItems, ModConfig.ScentRadius.Value);
                    if (trough != null)
                    {
                        float distToTrough = Vector3.Distance(character.transform.position, trough.transform.position);
                        // The 2.5 threshold is above MoveTo's stop distance of 2, so an arriving
                        // creature stops inside eating range instead of hovering at the edge. At 3
                        // units away it walks; at 2.2 it eats.
                        if (distToTrough > 2.5f)
                        {
                            AIHelper.MoveTo(__instance, dt, trough.transform.position, 2f, false);
                            __result = true;
                            return false; // Eating priority active
                        }
                        else
                        {
                            __instance.StopMoving();
                            AIHelper.LookAt(__instance, trough.transform.position);
                            // One item is taken per tick while the creature stays hungry next to
                            // the trough. When this returns null, the tick is still skipped and
                            // the creature keeps standing there.
                            ItemDrop.ItemData food = TroughRegistry.ConsumeOneFromTrough(trough, __instance.m_consumeItems);
                            if (food != null)
                            {
                                var zAnim = character.GetZAnim();
                                if (zAnim != null)
                                {
                                    zAnim.SetTrigger("consume");
                                }
                                if (tameable.m_sootheEffect != null)
                                {
                                    tameable.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity, null, 1f, -1);
                                }
                                // After a successful bite, stamps the last-feeding time with the
                                // current network time.
                                AIHelper.ResetFeedingTimer(tameable);
                            }
                            __result = true;
                            return false; // Consume animation is active, skip tick
                        }
                    }
                }
            }

            return true;
        }

        [HarmonyPatch("IsSleeping")]
        [HarmonyPrefix]
        public static bool IsSleeping_Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!ModConfig.ModEnabled.Value)
            {
                return true;
            }
            if (__instance == null || !__instance)
            {
                return true;
            }
            Character character = GetCharacter(__instance);
            if (character != null && DownedTamingManager.IsDowned(character))
            {
                // A downed creature reports itself as sleeping, and the vanilla check is skipped.
                __result = true;
                return false;
            }
            return true;
        }

        [HarmonyPatch("UpdateTarget")]
        [HarmonyPostfix]
        public static void UpdateTarget_Postfix(MonsterAI __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableStances.Value)
            {
                return;
            }
            if (__instance == null || !__instance)
            {
                return;
            }

            Character character = GetCharacter(__instance);
            if (character == null || !character || !character.IsTamed())
            {
                return;
            }

            StanceType stance = CompanionStanceManager.GetStance(character);

            if (CompanionStanceManager.ShouldRetaliateOnly(stance))
            {
                // Aggressive Retaliate Only:
                // Clear targets unless he has been physically struck within the last 3 seconds.
                float timeSinceHurt = AIHelper.GetTimeSinceHurt(__instance);
                // Because AIHelper falls back to 999, a hurt timer that can't be read also clears
                // the target.
                if (timeSinceHurt > 3.0f)
                {
                    AIHelper.SetTargetCreature(__instance, null);
                    return;
                }
            }
            else if (stance == StanceType.StayGuard)
            {
                // Stay & Guard:
                // Keep companion within his assigned guard point guard radius.
                Vector3 patrolPoint;
                if (AIHelper.GetPatrolPoint(__instance, out patrolPoint))
                {
                    float dist = Vector3.Distance(character.transform.position, patrolPoint);
                    // Outside the leash radius, the target is dropped and the companion runs back
                    // to within 1 unit of the patrol point. Frame time is used because this
                    // postfix gets no dt. Inside the radius, vanilla targeting stands.
                    if (dist > ModConfig.GuardLeashRadius.Value)
                    {
                        AIHelper.SetTargetCreature(__instance, null);
                        AIHelper.MoveTo(__instance, Time.deltaTime, patrolPoint, 1.0f, true);
                    }
                }
            }
        }
    }
}
