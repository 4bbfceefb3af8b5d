/*
 * Harmony patches connect the game's characters, containers, drops, growth, monster AI and
 * breeding to the mod's rodeo, trough, fattening and stance features, and most of them first check
 * the mod's config switches. The MonsterAI prefix can take over a creature's whole AI tick: it
 * checks tether, then mount, then the downed state, then trough seeking, and the first case that
 * applies skips the original update. Breeding uses a per-thread handoff. The Procreate prefix
 * records the mother. The SetTamed postfix captures any character tamed while that mother is set.
 * The Procreate postfix passes star level and stance to that newborn, and the finalizer clears
 * both fields. A growth transpiler calls InheritStanceOnGrowup right after the adult's level is
 * set, carrying the feed count and stance from young to adult.
 */
using System.Collections.Generic;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace VikingHusbandry.Patches
{
    // -------------------------------------------------------------------------
    // Rodeo cleanup on death or removal
    // -------------------------------------------------------------------------
    [HarmonyPatch]
    public static class CharacterDeathPatches
    {
        /// <summary>
        /// As a prefix, this hands the character to the rodeo controller before the original death
        /// logic runs. Death and destruction are hooked separately, so one character may reach the
        /// handler more than once.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDeath")]
        [HarmonyPrefix]
        public static void Character_OnDeath_Prefix(Character __instance)
        {
            Features.Rodeo.RodeoController.HandleCharacterRemovedOrDead(__instance);
        }

        /// <summary>
        /// Player deaths go to the same rodeo handler through their own patch on Player's OnDeath.
        /// </summary>
        [HarmonyPatch(typeof(Player), "OnDeath")]
        [HarmonyPrefix]
        public static void Player_OnDeath_Prefix(Player __instance)
        {
            Features.Rodeo.RodeoController.HandleCharacterRemovedOrDead(__instance);
        }

        /// <summary>
        /// Covers characters that are removed without dying, so the rodeo controller still gets a
        /// chance to release them.
        /// </summary>
        [HarmonyPatch(typeof(Character), "OnDestroy")]
        [HarmonyPrefix]
        public static void Character_OnDestroy_Prefix(Character __instance)
        {
            Features.Rodeo.RodeoController.HandleCharacterRemovedOrDead(__instance);
        }
    }

    // -------------------------------------------------------------------------
    // Trough Registry (Container & Chest interactions)
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Container))]
    public static class ContainerPatches
    {
        /// <summary>
        /// Runs after the container has set itself up, and registers player-built chests the
        /// registry accepts as trough candidates, attaching a visualizer to each one.
        /// </summary>
        [HarmonyPatch("Awake")]
        [HarmonyPostfix]
        public static void Awake_Postfix(Container __instance)
        {
            // The plain null test catches a missing reference, and Unity's overloaded bool also
            // catches an object that has been destroyed; the same pair appears throughout these
            // patches.
            if (__instance == null || !__instance)
            {
                return;
            }

            // GetComponentInParent searches this object and its parents, so only containers
            // somewhere under a Piece go on to registration.
            if (__instance.GetComponentInParent<Piece>() == null)
            {
                return;
            }

            if (Features.Trough.TroughRegistry.IsValidChest(__instance))
            {
                Features.Trough.TroughRegistry.Register(__instance);
                Features.Trough.TroughVisualizer.EnsureAttached(__instance);
            }
        }

        /// <summary>
        /// Runs after the original has updated the chest's open/closed visual, so a chest that is
        /// currently a trough has its chest renderers hidden again. Get may return null when no
        /// visualizer is found, which the null-conditional call absorbs.
        /// </summary>
        [HarmonyPatch("UpdateUseVisual")]
        [HarmonyPostfix]
        public static void UpdateUseVisual_Postfix(Container __instance)
        {
            if (__instance == null || !__instance)
            {
                return;
            }

            if (Features.Trough.TroughRegistry.IsTrough(__instance))
            {
                Features.Trough.TroughVisualizer.Get(__instance)?.EnsureChestRenderersHidden();
            }
        }

        /// <summary>
        /// Alt plus use toggles the trough state instead of opening the chest. Returning true lets
        /// the original Interact run; returning false with __result set to true skips it and
        /// reports the interaction as handled.
        /// </summary>
        [HarmonyPatch("Interact")]
        [HarmonyPrefix]
        public static bool Interact_Prefix(Container __instance, Humanoid character, bool hold, bool alt, ref bool __result)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableTroughs.Value)
            {
                return true;
            }

            if (__instance == null || !__instance)
            {
                return true;
            }

            // Hold interactions always pass through to the original, so only a single press can
            // toggle a trough.
            if (hold)
            {
                return true;
            }

            if (!Features.Trough.TroughRegistry.IsValidChest(__instance))
            {
                return true;
            }

            // The alt parameter is not consulted. Alt is read directly from input: either keyboard
            // Alt key, or the JoyAltKeys button while a gamepad is active.
            bool isAltDown = ZInput.GetKey(KeyCode.LeftAlt) || ZInput.GetKey(KeyCode.RightAlt) ||
                            (ZInput.IsGamepadActive() && ZInput.GetButton("JoyAltKeys"));

            if (isAltDown)
            {
                // A non-player interactor becomes null here and is passed to ToggleTrough as such.
                Player? player = character as Player;
                Features.Trough.TroughRegistry.ToggleTrough(__instance, player);
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Adds the trough controls to the hover prompt. It also runs through the same config and
        /// chest-validity checks as Interact, so the hint only appears where the toggle would work.
        /// </summary>
        [HarmonyPatch("GetHoverText")]
        [HarmonyPostfix]
        public static void GetHoverText_Postfix(Container __instance, ref string __result)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableTroughs.Value)
            {
                return;
            }

            if (__instance == null || !__instance)
            {
                return;
            }

            if (!Features.Trough.TroughRegistry.IsValidChest(__instance))
            {
                return;
            }

            string keyUse = Localization.instance.Localize("$KEY_Use");
            // On a gamepad the hint shows the LB label; otherwise it shows only the left-Alt
            // label, although Interact also accepts right Alt.
            string altKey = ZInput.IsGamepadActive() ? Localization.instance.Localize("$button_lb") : Localization.instance.Localize("$button_lalt");

            if (Features.Trough.TroughRegistry.IsTrough(__instance))
            {
                // The count comes from the registry's notion of acceptable food, with null passed
                // as the second argument.
                int foodCount = Features.Trough.TroughRegistry.CountAcceptableFood(__instance, null);
                string tooltip = string.Format("<color=green><b>Feeding Trough</b></color> ({0} items)", foodCount);
                string revert = $"[<color=yellow><b>{altKey}+{keyUse}</b></color>] Revert to Chest";
                // The result becomes three lines: the green trough title with its item count, the
                // original hover text, and the revert hint.
                __result = $"{tooltip}\n{__result}\n{revert}";
            }
            else
            {
                string convert = $"[<color=yellow><b>{altKey}+{keyUse}</b></color>] Convert to Feeding Trough";
                // For an ordinary chest the original text is kept and the convert hint is added as
                // a second line.
                __result = $"{__result}\n{convert}";
            }
        }
    }

    // -------------------------------------------------------------------------
    // Drop Rate Fattening
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(CharacterDrop))]
    public static class CharacterDropPatches
    {
        /// <summary>
        /// Works on the finished drop list, and only for a tamed Character on the same object. The
        /// list is passed on by ref, so ApplyDropBonus may change its entries or replace it
        /// outright.
        /// </summary>
        [HarmonyPatch("GenerateDropList")]
        [HarmonyPostfix]
        public static void GenerateDropList_Postfix(CharacterDrop __instance, ref List<KeyValuePair<GameObject, int>> __result)
        {
            if (__result == null || __instance == null)
            {
                return;
            }

            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableFattening.Value)
            {
                return;
            }

            Character character = __instance.GetComponent<Character>();
            if (character == null || !character || !character.IsTamed())
            {
                return;
            }

            float multiplier = Features.Trough.FatteningManager.GetDropMultiplier(character);
            // Multipliers within float noise of 1 count as no bonus: 1.0 or 1.0005 returns the
            // list unchanged, while 1.25 is applied.
            if (multiplier <= 1.001f)
            {
                return;
            }

            Features.Trough.FatteningManager.ApplyDropBonus(__instance, multiplier, ref __result);
        }
    }

    // -------------------------------------------------------------------------
    // Character Growup Stance Preservation
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Growup))]
    public static class GrowupPatches
    {
        /// <summary>
        /// Rewrites the growth method so InheritStanceOnGrowup runs right after the adult's
        /// SetLevel call. The instruction three before the call is taken as the adult local load
        /// and the one two before as the young local load. Copies of those loads push young and
        /// then adult, and the static call consumes both, so the stack is left as it was.
        /// </summary>
        [HarmonyPatch("GrowUpdate")]
        [HarmonyTranspiler]
        public static IEnumerable<CodeInstruction> GrowUpdate_Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            CodeMatcher matcher = new CodeMatcher(instructions);
            matcher.MatchStartForward(
                new CodeMatch(OpCodes.Callvirt, AccessTools.Method(typeof(Character), "SetLevel"))
            );

            // MatchStartForward stops at the first SetLevel callvirt, so only that call site is
            // patched. If there is none, the original IL is returned unchanged, with an error
            // logged.
            if (matcher.IsInvalid)
            {
                VikingHusbandryPlugin.Log.LogError("Failed to match Character.SetLevel in Growup.GrowUpdate transpiler");
                return instructions;
            }

            // Read the local variable loads ahead of SetLevel
            var ldLocAdult = matcher.Clone().Advance(-3).Instruction;
            // Clones are advanced so the main matcher stays on the SetLevel call.
            var ldLocYoung = matcher.Clone().Advance(-2).Instruction;

            // Both offsets must be local loads, or the copies below would push the wrong values;
            // on mismatch the method is left untouched.
            if (!ldLocAdult.IsLdloc(null) || !ldLocYoung.IsLdloc(null))
            {
                VikingHusbandryPlugin.Log.LogError($"Expected ldloc instructions before SetLevel in Growup.GrowUpdate, but found: adult={ldLocAdult.opcode}, young={ldLocYoung.opcode}");
                return instructions;
            }

            // Advance(1) inserts after the call, so the adult already has its level when the hook
            // runs. The new instructions copy only opcode and operand, not the labels or exception
            // blocks of the originals.
            matcher.Advance(1).Insert(
                new CodeInstruction(ldLocYoung.opcode, ldLocYoung.operand),
                new CodeInstruction(ldLocAdult.opcode, ldLocAdult.operand),
                new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(GrowupPatches), nameof(InheritStanceOnGrowup)))
            );
            return matcher.InstructionEnumeration();
        }

        /// <summary>
        /// Carries state from the young creature to its adult replacement. The feed count is copied
        /// before any config check, so it transfers even when the mod or stances are switched off;
        /// only the stance part is gated.
        /// </summary>
        public static void InheritStanceOnGrowup(Character young, Character adult)
        {
            if (young == null || adult == null)
            {
                return;
            }

            // Trough Fatten Inheritance
            int count = Features.Trough.FatteningManager.GetFeedCount(young);
            // A count of zero or less leaves the adult's stored feed count untouched, as does an
            // adult without a valid network view.
            if (count > 0)
            {
                ZNetView adultView = adult.GetComponent<ZNetView>();
                if (adultView != null && adultView.IsValid())
                {
                    adultView.GetZDO().Set(Features.Trough.FatteningManager.FeedCountHash, count);
                }
            }

            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableStances.Value)
            {
                return;
            }

            // Stance Inheritance
            var stance = Features.Commands.CompanionStanceManager.GetStance(young);
            
            // Apply to Custom Stance component
            Features.Commands.CompanionStanceManager.SetStance(adult, stance);

            // Apply to MonsterAI UI visuals/bounding leash boundaries
            var adultMonsterAI = adult.GetComponent<MonsterAI>();
            if (adultMonsterAI != null)
            {
                var youngMonsterAI = young.GetComponent<MonsterAI>();
                // The owner is the young creature's follow target, and only when that object
                // carries a Player; otherwise null is passed as the owner.
                GameObject? ownerObj = youngMonsterAI != null ? youngMonsterAI.GetFollowTarget() : null;
                Player? owner = ownerObj != null ? ownerObj.GetComponent<Player>() : null;
                Features.Commands.CompanionStanceManager.ApplyStanceToAI(adult, adultMonsterAI, owner, stance);
            }
        }
    }
    
    // -------------------------------------------------------------------------
    // Custom AI Helpers (Tethered Rodeo, Downed Knockout, Move Speed, Patrol Leash)
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(MonsterAI))]
    public static class MonsterAIPatches
    {
        /// <summary>
        /// Field accessors for BaseAI's private character, tameable and network view fields, looked
        /// up by name once when the class initializes. The getters below fall back to GetComponent
        /// when an accessor is null or yields nothing live.
        /// </summary>
        private static readonly AccessTools.FieldRef<BaseAI, Character> s_characterRef = AccessTools.FieldRefAccess<BaseAI, Character>("m_character");
        private static readonly AccessTools.FieldRef<BaseAI, Tameable?> s_tamableRef = AccessTools.FieldRefAccess<BaseAI, Tameable?>("m_tamable");
        private static readonly AccessTools.FieldRef<BaseAI, ZNetView> s_nviewRef = AccessTools.FieldRefAccess<BaseAI, ZNetView>("m_nview");

        /// <summary>
        /// Returns the AI's cached character if it is live, otherwise the Character on the same
        /// GameObject. For a destroyed or null AI it returns a suppressed null, which callers test
        /// for.
        /// </summary>
        private static Character GetCharacter(MonsterAI ai)
        {
            if (ai == null || !ai)
            {
                return null!;
            }
            if (s_characterRef != null)
            {
                Character character = s_characterRef.Invoke(ai);
                if (character != null && character)
                {
                    return character;
                }
            }
            return ai.GetComponent<Character>();
        }

        /// <summary>
        /// Same lookup order as GetCharacter, for the tameable.
        /// </summary>
        private static Tameable? GetTameable(MonsterAI ai)
        {
            if (ai == null || !ai)
            {
                return null;
            }
            if (s_tamableRef != null)
            {
                Tameable? tameable = s_tamableRef.Invoke(ai);
                if (tameable != null && tameable)
                {
                    return tameable;
                }
            }
            return ai.GetComponent<Tameable>();
        }

        /// <summary>
        /// Same lookup order as GetCharacter, for the network view.
        /// </summary>
        private static ZNetView GetNView(MonsterAI ai)
        {
            if (ai == null || !ai)
            {
                return null!;
            }
            if (s_nviewRef != null)
            {
                ZNetView nview = s_nviewRef.Invoke(ai);
                if (nview != null && nview)
                {
                    return nview;
                }
            }
            return ai.GetComponent<ZNetView>();
        }

        /// <summary>
        /// Can replace the whole MonsterAI tick. The checks run in a fixed order — tether, mount,
        /// downed, then trough feeding — and the first one that applies returns false with __result
        /// true, so the original UpdateAI is skipped. Any early bail-out returns true, leaving
        /// vanilla behaviour in place.
        /// </summary>
        [HarmonyPatch("UpdateAI")]
        [HarmonyPrefix]
        public static bool UpdateAI_Prefix(MonsterAI __instance, float dt, ref bool __result)
        {
            if (!Configuration.ModConfig.ModEnabled.Value)
            {
                return true;
            }

            if (__instance == null || !__instance)
            {
                return true;
            }

            // Without a valid network view the creature is left to the original AI, so none of the
            // overrides below run.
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

            // 1. Tethered Rodeo
            if (Features.Rodeo.RodeoController.IsBeastInTether(character))
            {
                __result = true;
                // A tethered beast gets no StopMoving call, unlike a mounted one; its AI simply
                // does not run.
                return false; // Completely skips AI for tethered beast
            }

            // 2. Rider Mounted Beast
            if (Features.Rodeo.RodeoController.IsBeastMounted(character))
            {
                __instance.StopMoving();
                __result = true;
                return false; // Skips AI state machine updates entirely
            }

            // 3. Downed / Knockout
            Features.Rodeo.DownedTamingManager.CheckDownedRecovery(character);
            if (Features.Rodeo.DownedTamingManager.IsDowned(character))
            {
                __instance.StopMoving();
                Rigidbody? rb = character.GetComponent<Rigidbody>();
                // Only a non-kinematic body has its velocities zeroed, which keeps a knocked-out
                // creature from drifting while its AI is suspended.
                if (rb != null && !rb.isKinematic)
                {
                    rb.linearVelocity = Vector3.zero;
                    rb.angularVelocity = Vector3.zero;
                }

                // Ensure animations remain asleep
                ZSyncAnimation zSyncAnim = character.GetZAnim();
                if (zSyncAnim != null)
                {
                    // The sleeping flag is set again on every downed tick, not once.
                    zSyncAnim.SetBool("sleeping", true);
                }
                
                // Clean up ragdoll clones since it is back to static knockout pose
                if (Features.Rodeo.DownedRagdollManager.HasRagdoll(character))
                {
                    // Ragdoll removal happens in both branches, so a ragdoll lasts at most until
                    // the next tick that reaches this point.
                    Features.Rodeo.DownedRagdollManager.RemoveDownedRagdoll(character);
                }

                __result = true;
                return false; // Completely skips AI until recovery timer elapses!
            }
            else
            {
                // Guard Clean-up: If the creature is no longer downed,
                // make sure to cleanup residual ragdoll components safely!
                if (Features.Rodeo.DownedRagdollManager.HasRagdoll(character))
                {
                    Features.Rodeo.DownedRagdollManager.RemoveDownedRagdoll(character);
                }
            }

            // 4. Trough Scent Foraging Auto-Seeking
            Tameable? tameable = GetTameable(__instance);
            // Trough seeking needs troughs enabled, a tamed and hungry creature with a Tameable,
            // and a non-empty consume list. The closest trough holding matching food is searched
            // within the configured scent radius.
            if (Configuration.ModConfig.EnableTroughs.Value && character.IsTamed() && 
                tameable != null && tameable.IsHungry() && __instance.m_consumeItems != null && __instance.m_consumeItems.Count > 0)
            {
                Container? trough = Features.Trough.TroughRegistry.FindClosestTroughWithFood(character.transform.position, __instance.m_consumeItems, Configuration.ModConfig.ScentRadius.Value);
                if (trough != null)
                {
                    // At 3 m the creature walks toward the trough, with 2 passed as MoveTo's
                    // distance argument; at 2.4 m it stops and faces the trough to eat.
                    if (Vector3.Distance(character.transform.position, trough.transform.position) > 2.5f)
                    {
                        Features.AIHelper.MoveTo(__instance, dt, trough.transform.position, 2f, false);
                        __result = true;
                        return false;
                    }
                    else
                    {
                        __instance.StopMoving();
                        Features.AIHelper.LookAt(__instance, trough.transform.position);
                        
                        // Each tick in range tries to take one matching item. On success it plays
                        // the consume trigger, spawns the soothe effect if one is set, resets the
                        // feeding timer and records a trough feed for fattening.
                        var itm = Features.Trough.TroughRegistry.ConsumeOneFromTrough(trough, __instance.m_consumeItems);
                        if (itm != null)
                        {
                            ZSyncAnimation? zSyncAnim = character.GetZAnim();
                            if (zSyncAnim != null)
                            {
                                zSyncAnim.SetTrigger("consume");
                            }

                            if (tameable.m_sootheEffect != null)
                            {
                                tameable.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity);
                            }
                            
                            Features.AIHelper.ResetFeedingTimer(tameable);
                            Features.Trough.FatteningManager.RecordTroughFeed(character);
                        }
                        // AI is skipped even when nothing could be consumed, so a hungry creature
                        // near a trough stays there for this tick.
                        __result = true;
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Downed creatures report as sleeping and the original check is skipped; for all others
        /// the original result stands.
        /// </summary>
        [HarmonyPatch("IsSleeping")]
        [HarmonyPrefix]
        public static bool IsSleeping_Prefix(MonsterAI __instance, ref bool __result)
        {
            if (!Configuration.ModConfig.ModEnabled.Value)
            {
                return true;
            }

            if (__instance == null || !__instance)
            {
                return true;
            }

            Character character = GetCharacter(__instance);
            if (character != null && Features.Rodeo.DownedTamingManager.IsDowned(character))
            {
                __result = true;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Runs after vanilla has chosen a target and trims it by stance, for tamed creatures only.
        /// Retaliate-only stances keep a target for 3 seconds after being hurt: hurt 2 s ago keeps
        /// it, 4 s ago clears it.
        /// </summary>
        [HarmonyPatch("UpdateTarget")]
        [HarmonyPostfix]
        public static void UpdateTarget_Postfix(MonsterAI __instance)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnableStances.Value)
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

            // Respect passive flags by resetting targets continuously
            var stance = Features.Commands.CompanionStanceManager.GetStance(character);
            if (Features.Commands.CompanionStanceManager.ShouldRetaliateOnly(stance))
            {
                // Retaliation only: retain target only immediately if just got hit
                if (Features.AIHelper.GetTimeSinceHurt(__instance) > 3f)
                {
                    Features.AIHelper.SetTargetCreature(__instance, null);
                }
            }
            else
            {
                // Leash Guard out on assault chase: If attacking an enemy and scurrying out
                // Check if stance is guard to ensure patrol bounds limits strictly
                if (stance == Features.Commands.StanceType.StayGuard)
                {
                    // The leash applies only to StayGuard creatures that have a patrol point. With
                    // a radius of 20, a creature 25 m from its post drops its target and heads
                    // back.
                    if (Features.AIHelper.GetPatrolPoint(__instance, out Vector3 patrolPos))
                    {
                        float dist = Vector3.Distance(character.transform.position, patrolPos);
                        if (dist > Configuration.ModConfig.GuardLeashRadius.Value)
                        {
                            // Abort assault & return to post
                            Features.AIHelper.SetTargetCreature(__instance, null);
                            // The postfix receives no delta time, so the frame's Time.deltaTime is
                            // passed to MoveTo instead.
                            Features.AIHelper.MoveTo(__instance, Time.deltaTime, patrolPos, 1f, true);
                        }
                    }
                }
            }
        }
    }
    
    // -------------------------------------------------------------------------
    // Breeding Diet & Remoteness Gates and Cross-Breed Inheritance
    // -------------------------------------------------------------------------
    [HarmonyPatch(typeof(Procreation))]
    public static class ProcreationPatches
    {
        /// <summary>
        /// Accessors for Procreation's private network view and character fields, looked up by name
        /// once.
        /// </summary>
        private static readonly AccessTools.FieldRef<Procreation, ZNetView> s_procreationNView = 
            AccessTools.FieldRefAccess<Procreation, ZNetView>("m_nview");

        private static readonly AccessTools.FieldRef<Procreation, Character> s_procreationChar = 
            AccessTools.FieldRefAccess<Procreation, Character>("m_character");

        /// <summary>
        /// ZDO key on the mother that holds the best partner level from MakePregnant until a birth
        /// reads it and resets it to 0.
        /// </summary>
        private static readonly int s_partnerLevelHash = "VH_PartnerLevel".GetStableHashCode();

        /// <summary>
        /// Each thread has its own copy. The Procreate prefix sets it, the postfix reads it and the
        /// finalizer clears it, so a tame outside Procreate does not see a stale mother.
        /// </summary>
        [System.ThreadStatic]
        internal static Procreation? s_activeMother = null;

        /// <summary>
        /// Set by the SetTamed postfix while a mother is active; if several characters are tamed in
        /// one Procreate call, the last one wins.
        /// </summary>
        [System.ThreadStatic]
        internal static Character? s_newbornOffspring = null;

        /// <summary>
        /// Caches whether the other star-level plugin is loaded, checked on first use. A null
        /// plugin table caches false for the rest of the session.
        /// </summary>
        private static bool? s_isStarLevelSystemInstalled;

        private static bool IsStarLevelSystemInstalled
        {
            get
            {
                if (!s_isStarLevelSystemInstalled.HasValue)
                {
                    s_isStarLevelSystemInstalled = BepInEx.Bootstrap.Chainloader.PluginInfos != null &&
                                                 BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("MidnightsFX.StarLevelSystem");
                }
                return s_isStarLevelSystemInstalled.Value;
            }
        }

        /// <summary>
        /// Records the highest-level eligible partner on the mother's ZDO when pregnancy starts. It
        /// is skipped when partner inheritance is off or the other star-level plugin is present.
        /// Partners must be alive, tamed, another instance of the same m_name, and within the
        /// partner range.
        /// </summary>
        [HarmonyPatch("MakePregnant")]
        [HarmonyPrefix]
        public static void MakePregnant_Prefix(Procreation __instance)
        {
            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.EnablePartnerStarInheritance.Value || IsStarLevelSystemInstalled)
            {
                return;
            }

            if (__instance == null)
            {
                return;
            }

            ZNetView nview = s_procreationNView.Invoke(__instance);
            if (nview == null || !nview.IsValid())
            {
                return;
            }

            Character character = s_procreationChar.Invoke(__instance);
            if (character == null)
            {
                return;
            }

            Vector3 pos = __instance.transform.position;
            // Comparing squared distances avoids square roots. With a range of 4, rangeSq is 16; a
            // partner offset by (3, 0, 3) has 18 and is excluded.
            float rangeSq = __instance.m_partnerCheckRange * __instance.m_partnerCheckRange;
            // The highest level among tamed, living, same-name partners, with a floor of 1. For
            // example, partners at 2 and 3 store 3.
            int bestPartnerLevel = 1;

            // Evaluate star levels of all eligible partners within range
            var allChars = Character.GetAllCharacters();
            for (int i = 0; i < allChars.Count; i++)
            {
                Character c = allChars[i];
                if (c == null || c == character || c.IsDead() || !c.IsTamed())
                {
                    continue;
                }

                // Verify same species
                if (c.m_name != character.m_name)
                {
                    continue;
                }

                Vector3 diff = c.transform.position - pos;
                // Height is ignored, so only horizontal distance counts toward the range.
                diff.y = 0f;
                if (diff.sqrMagnitude <= rangeSq)
                {
                    int level = c.GetLevel();
                    if (level > bestPartnerLevel)
                    {
                        bestPartnerLevel = level;
                    }
                }
            }

            // Only levels above 1 are written, so a scan that finds only level-1 partners leaves
            // any earlier stored value in place.
            if (bestPartnerLevel > 1)
            {
                nview.GetZDO().Set(s_partnerLevelHash, bestPartnerLevel);
            }
        }

        /// <summary>
        /// Prepares the newborn handoff and can block a birth in a crowded paddock. If an earlier
        /// prefix already cancelled the original, state is cleared and the call stays skipped. The
        /// mother is recorded before the anti-chute config check, so inheritance still works when
        /// that check is switched off.
        /// </summary>
        [HarmonyPatch("Procreate")]
        [HarmonyPrefix]
        public static bool Procreate_Prefix(Procreation __instance, bool __runOriginal)
        {
            if (!__runOriginal || __instance == null || !__instance)
            {
                s_activeMother = null;
                s_newbornOffspring = null;
                return false;
            }

            s_activeMother = __instance;
            s_newbornOffspring = null; // Reset newborn

            if (!Configuration.ModConfig.ModEnabled.Value || !Configuration.ModConfig.AntiChuteHorizontalOnly.Value)
            {
                return true;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return true;
            }

            // A non-zero pregnancy value means a pregnancy is already running, and the original is
            // left alone; the density gate applies only when no pregnancy is running.
            long pregnancyTime = nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L);
            if (pregnancyTime != 0L)
            {
                return true;
            }

            if (ZNetScene.instance == null)
            {
                return true;
            }

            // The parent's prefab is resolved from its ZDO hash, and the density check runs only
            // when that prefab is found.
            int prefabHash = nview.GetZDO().GetPrefab();
            GameObject parentPrefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (parentPrefab == null)
            {
                return true;
            }

            // Run paddock density limit checks around the parent
            bool isOvercrowded = Features.Trough.PaddockDensityEnforcer.IsPaddockOvercrowded(
                parentPrefab,
                __instance.m_offspring,
                __instance.transform.position,
                __instance.m_totalCheckRange,
                __instance.m_maxCreatures
            );

            if (isOvercrowded)
            {
                // Skipping the original here still runs the postfix and finalizer; with no newborn
                // captured, the postfix does nothing.
                return false; // Suppress auto-birth loop
            }

            return true;
        }

        [HarmonyPatch("Procreate")]
        [HarmonyPostfix]
        public static void Procreate_Postfix(Procreation __instance)
        {
            // Both fields are set only when a character was tamed during this Procreate call,
            // which is what marks it as the newborn.
            if (s_activeMother != null && s_newbornOffspring != null)
            {
                InheritParentStance(s_activeMother, s_newbornOffspring);
            }
        }

        [HarmonyPatch("Procreate")]
        [HarmonyFinalizer]
        public static void Procreate_Finalizer()
        {
            // A finalizer runs even when Procreate throws, so the per-thread fields are always
            // cleared afterwards.
            s_activeMother = null;
            s_newbornOffspring = null;
        }

        /// <summary>
        /// Passes star level and stance from mother to offspring. The star level is the mother's
        /// level or the stored partner level, chosen 50/50 and raised to m_minOffspringLevel:
        /// parent 1 with partner 3 gives 3 on a roll of 0.7 and 1 on a roll of 0.2. The stored
        /// partner level is reset to 0 even when the other plugin skips the level change. Stance is
        /// copied even if star inheritance is off.
        /// </summary>
        public static void InheritParentStance(Procreation mother, Character offspring)
        {
            if (mother == null || offspring == null || !Configuration.ModConfig.ModEnabled.Value)
            {
                return;
            }

            // The parent Character is found with GetComponent on the mother rather than through
            // the field accessor.
            Character parentChar = mother.GetComponent<Character>();
            if (parentChar == null || !parentChar)
            {
                return;
            }

            // 1. Inherit star levels if partner cross-breed
            if (Configuration.ModConfig.EnablePartnerStarInheritance.Value)
            {
                ZNetView nviewMother = s_procreationNView.Invoke(mother);
                if (nviewMother != null && nviewMother.IsValid())
                {
                    int partnerStars = nviewMother.GetZDO().GetInt(s_partnerLevelHash);
                    if (partnerStars > 1)
                    {
                        if (!IsStarLevelSystemInstalled)
                        {
                            int parentStars = parentChar.GetLevel();
                            int inheritedStars = UnityEngine.Random.value < 0.5f ? parentStars : partnerStars;
                            inheritedStars = Mathf.Max(mother.m_minOffspringLevel, inheritedStars);
                            offspring.SetLevel(inheritedStars);
                        }
                        nviewMother.GetZDO().Set(s_partnerLevelHash, 0);
                    }
                }
            }

            // 2. Inherit stance
            if (!Configuration.ModConfig.EnableStances.Value)
            {
                return;
            }

            var stance = Features.Commands.CompanionStanceManager.GetStance(parentChar);
            Features.Commands.CompanionStanceManager.SetStance(offspring, stance);

            var offspringAI = offspring.GetComponent<MonsterAI>();
            if (offspringAI != null)
            {
                var parentAI = parentChar.GetComponent<MonsterAI>();
                // The offspring's owner is taken from the parent's follow target, and only when
                // that is a Player.
                GameObject? ownerObj = parentAI != null ? parentAI.GetFollowTarget() : null;
                Player? owner = ownerObj != null ? ownerObj.GetComponent<Player>() : null;
                Features.Commands.CompanionStanceManager.ApplyStanceToAI(offspring, offspringAI, owner, stance);
            }
            else
            {
                var offspringBaseAI = offspring.GetComponent<BaseAI>();
                if (offspringBaseAI != null)
                {
                    // Offspring without MonsterAI but with a BaseAI get only their patrol point
                    // reset and set again, and only for the two stay stances.
                    if (stance == Features.Commands.StanceType.StayGuard || stance == Features.Commands.StanceType.StayPassive)
                    {
                        offspringBaseAI.ResetPatrolPoint();
                        offspringBaseAI.SetPatrolPoint();
                    }
                }
            }
        }
    }

    /// <summary>
    /// Links taming to breeding. Any character tamed on this thread while a Procreate call is in
    /// progress is taken as that call's newborn.
    /// </summary>
    [HarmonyPatch(typeof(Character), "SetTamed")]
    public static class CharacterSetTamedProcreationPatch
    {
        [HarmonyPostfix]
        public static void Postfix(Character __instance)
        {
            if (ProcreationPatches.s_activeMother != null)
            {
                ProcreationPatches.s_newbornOffspring = __instance;
            }
        }
    }

}
