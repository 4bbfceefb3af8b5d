/*
 * Tracks a "downed" state and subdual progress for creatures in each character's ZDO, so the
 * values live in the networked object data. SetDowned stores an expiry as DateTime ticks based on
 * ZNet time, sets the sleeping flag and spawns a ragdoll. CheckDownedRecovery is called from the
 * getters; once the expiry has passed it clears all three values, removes the ragdoll and triggers
 * a stagger. Recovery is lazy and happens only when one of these methods is called for the
 * creature. TryForceFeed lets a player spend accepted food on a downed creature to cut its
 * remaining taming time, and tames it when that time reaches zero.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using System;
using UnityEngine;
using VikingHusbandry.Utils;

namespace VikingHusbandry.Features.Rodeo
{
    public static class DownedTamingManager
    {
        private static readonly int s_downedUntilHash = "VH_DownedUntil".GetStableHashCode();
        private static readonly int s_subdualProgressHash = "VH_Subdual".GetStableHashCode();
        private static readonly int s_sleepingAnimHash = "sleeping".GetStableHashCode();

        /// <summary>
        /// Harmony field reference to Character's m_nview, so the view can be read directly.
        /// </summary>
        private static readonly AccessTools.FieldRef<Character, ZNetView> s_charNViewRef = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");

        /// <summary>
        /// Falls back to GetComponent when the field reference is missing or holds a destroyed
        /// view.
        /// </summary>
        private static ZNetView GetNView(Character character)
        {
            if (character == null || !character) return null;
            if (s_charNViewRef != null)
            {
                ZNetView view = s_charNViewRef(character);
                if (view != null && view)
                {
                    return view;
                }
            }
            return character.GetComponent<ZNetView>();
        }

        public static float GetSubdualProgress(Character character)
        {
            if (character == null || !character) return 0f;
            // Recovery runs first, so an expired downed state has already reset progress to 0
            // before it is read.
            CheckDownedRecovery(character);

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return 0f;

            return nview.GetZDO().GetFloat(s_subdualProgressHash, 0f);
        }

        public static void SetSubdualProgress(Character character, float progress)
        {
            if (character == null || !character) return;

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return;

            // Progress is clamped to 0..1, so 1.3 is stored as 1.
            nview.GetZDO().Set(s_subdualProgressHash, Mathf.Clamp01(progress));
        }

        public static bool IsDowned(Character character)
        {
            CheckDownedRecovery(character);
            return GetDownedSecondsRemaining(character) > 0f;
        }

        public static float GetDownedSecondsRemaining(Character character)
        {
            if (character == null || !character || ZNet.instance == null) return 0f;
            CheckDownedRecovery(character);

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return 0f;

            // A stored value of 0 means "not downed".
            long ticks = nview.GetZDO().GetLong(s_downedUntilHash, 0L);
            if (ticks == 0L) return 0f;

            // Example: an expiry 30 seconds ahead returns 30. An expiry in the past gives a
            // negative span, which is clamped to 0.
            TimeSpan remaining = new DateTime(ticks) - ZNet.instance.GetTime();
            return Mathf.Max(0f, (float)remaining.TotalSeconds);
        }

        public static void SetDowned(Character character, float durationSeconds)
        {
            if (character == null || !character || ZNet.instance == null) return;

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return;

            // Example: with durationSeconds 20, the expiry is ZNet time plus 20 s, stored as
            // ticks. Calling again while downed moves the expiry, but no second ragdoll is made.
            DateTime downedUntil = ZNet.instance.GetTime().AddSeconds(durationSeconds);
            nview.GetZDO().Set(s_downedUntilHash, downedUntil.Ticks);
            nview.GetZDO().Set(ZDOVars.s_sleeping, true);

            DownedRagdollManager.CreateDownedRagdoll(character);
        }

        public static void CheckDownedRecovery(Character character)
        {
            if (character == null || !character || ZNet.instance == null) return;

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return;

            long ticks = nview.GetZDO().GetLong(s_downedUntilHash, 0L);
            if (ticks == 0L) return;

            DateTime now = ZNet.instance.GetTime();
            // At or after the expiry, the downed state is cleared. Before it, nothing changes.
            if (now.Ticks >= ticks)
            {
                nview.GetZDO().Set(s_downedUntilHash, 0L);
                nview.GetZDO().Set(s_subdualProgressHash, 0f);
                nview.GetZDO().Set(ZDOVars.s_sleeping, false);
                DownedRagdollManager.RemoveDownedRagdoll(character);

                ZSyncAnimation zanim = character.GetZAnim();
                if (zanim != null)
                {
                    zanim.SetTrigger("stagger");
                }
            }
        }

        /// <summary>
        /// Resets the same values as recovery, without checking the time and without the stagger
        /// trigger.
        /// </summary>
        public static void ClearDowned(Character character)
        {
            if (character == null || !character) return;

            ZNetView nview = GetNView(character);
            if (nview == null || !nview.IsValid()) return;

            nview.GetZDO().Set(s_downedUntilHash, 0L);
            nview.GetZDO().Set(s_subdualProgressHash, 0f);
            nview.GetZDO().Set(ZDOVars.s_sleeping, false);
            DownedRagdollManager.RemoveDownedRagdoll(character);
        }

        /// <summary>
        /// True only for untamed creatures that are not downed and are either staggering or have an
        /// AI that is not alerted.
        /// </summary>
        public static bool CanBeSubdued(Character character)
        {
            if (character == null || !character || character.IsTamed()) return false;
            CheckDownedRecovery(character);
            if (IsDowned(character)) return false;
            if (character.IsStaggering()) return true;

            BaseAI baseAI = character.GetBaseAI();
            if (baseAI != null && !baseAI.IsAlerted()) return true;

            return false;
        }

        public static bool TryForceFeed(Humanoid user, ItemDrop.ItemData item, Tameable tameable, MonsterAI monsterAI)
        {
            // Only a currently downed creature can be force-fed. Refused food returns false and
            // consumes nothing.
            if (user == null || item == null || tameable == null || monsterAI == null) return false;
            Character character = tameable.GetComponent<Character>();
            if (character == null || !character || !IsDowned(character)) return false;

            if (!IsAcceptableFood(monsterAI, item))
            {
                user.Message(MessageHud.MessageType.TopLeft, "Food refused.");
                return false;
            }

            float remaining = AIHelper.GetRemainingTime(tameable);
            float fedDuration = tameable.m_fedDuration > 0f ? tameable.m_fedDuration : 300f;
            // Example: remaining 700 s and fedDuration 300 s give ceil(2.33) = 3 items needed.
            // With a stack of 2, both are eaten and the remaining time drops by 600 s. The Max
            // makes at least one item count as needed. A fedDuration of zero or less is treated as
            // 300.
            int needed = Mathf.Max(1, Mathf.CeilToInt(remaining / fedDuration));
            int have = item.m_stack;
            int toConsume = Mathf.Min(needed, have);

            user.GetInventory().RemoveItem(item, toConsume);
            float progressDelta = toConsume * fedDuration;
            AIHelper.DecreaseRemainingTime(tameable, progressDelta);

            if (tameable.m_sootheEffect != null)
            {
                tameable.m_sootheEffect.Create(character.GetCenterPoint(), Quaternion.identity);
            }

            // Reaching zero tames the creature and clears the downed state, which also removes the
            // ragdoll.
            if (AIHelper.GetRemainingTime(tameable) <= 0f)
            {
                AIHelper.Tame(tameable, monsterAI);
                ClearDowned(character);
                user.Message(MessageHud.MessageType.TopLeft, $"{character.GetHoverName()} tamed!");

                if (tameable.m_tamedEffect != null)
                {
                    tameable.m_tamedEffect.Create(character.GetCenterPoint(), Quaternion.identity);
                }
            }
            else
            {
                // Progress shown against the full taming time: remaining 100 of 400 gives 75%.
                int percent = Mathf.RoundToInt((1f - AIHelper.GetRemainingTime(tameable) / tameable.m_tamingTime) * 100f);
                user.Message(MessageHud.MessageType.TopLeft, $"Tamed {percent}%");
            }

            return true;
        }

        /// <summary>
        /// Food matches by the shared item name, not by object reference.
        /// </summary>
        public static bool IsAcceptableFood(MonsterAI monsterAI, ItemDrop.ItemData item)
        {
            if (monsterAI == null || monsterAI.m_consumeItems == null || item == null) return false;

            foreach (ItemDrop acceptable in monsterAI.m_consumeItems)
            {
                if (acceptable != null && acceptable.m_itemData != null && acceptable.m_itemData.m_shared.m_name == item.m_shared.m_name)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
