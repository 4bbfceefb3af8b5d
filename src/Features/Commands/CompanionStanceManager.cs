/*
 * Keeps each companion's stance in its networked ZDO under one hashed key and turns stance changes
 * into MonsterAI follow or patrol behaviour. CycleStance reads the stored stance, advances it,
 * writes it back, applies it to the AI, then shows the player a centre message. The aggressive and
 * passive variants steer the AI identically here; ShouldRetaliateOnly exposes the difference to
 * callers.
 */
using UnityEngine;
using VikingHusbandry.Features.Rodeo;

namespace VikingHusbandry.Features.Commands
{
    public static class CompanionStanceManager
    {
        /// <summary>
        /// Hashed once with the game's stable string hash, so every peer reads and writes the same
        /// ZDO key.
        /// </summary>
        private static readonly int s_stanceHash = "VH_Stance".GetStableHashCode();

        public static StanceType GetStance(Character character)
        {
            if (character == null) return StanceType.FollowAggressive;
            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return StanceType.FollowAggressive;

            // A missing character, a missing or invalid view, or an absent key all yield
            // FollowAggressive. Stored values outside 0 to 3 are clamped, so 7 reads as
            // StayPassive and -1 as FollowAggressive.
            int val = nview.GetZDO().GetInt(s_stanceHash, (int)StanceType.FollowAggressive);
            return (StanceType)Mathf.Clamp(val, 0, 3);
        }

        public static void SetStance(Character character, StanceType stance)
        {
            if (character == null) return;
            ZNetView nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            nview.GetZDO().Set(s_stanceHash, (int)stance);
        }

        public static StanceType CycleStance(Character character, Player player, MonsterAI monsterAI)
        {
            StanceType current = GetStance(character);
            // Wraps after the last stance: StayPassive (3) gives (3 + 1) % 4 = 0,
            // FollowAggressive.
            StanceType next = (StanceType)(((int)current + 1) % 4);

            SetStance(character, next);
            ApplyStanceToAI(character, monsterAI, player, next);
            ShowStanceNotification(character, player, next);

            return next;
        }

        public static void ApplyStanceToAI(Character character, MonsterAI monsterAI, Player player, StanceType stance)
        {
            if (monsterAI == null || character == null) return;

            ZNetView nview = character.GetComponent<ZNetView>();

            switch (stance)
            {
                case StanceType.FollowAggressive:
                case StanceType.FollowPassive:
                    monsterAI.ResetPatrolPoint();
                    monsterAI.SetFollowTarget(player != null ? player.gameObject : null);
                    // Only the owning peer writes the ZDO follow field, while the AI calls above
                    // run on every caller. An absent player stores an empty name.
                    if (nview != null && nview.IsOwner())
                    {
                        nview.GetZDO().Set(ZDOVars.s_follow, player != null ? player.GetPlayerName() : "");
                    }
                    break;

                case StanceType.StayGuard:
                case StanceType.StayPassive:
                    // Staying stances drop the follow target, set a patrol point, and blank the
                    // stored follow name on the owner.
                    monsterAI.SetFollowTarget(null);
                    monsterAI.SetPatrolPoint();
                    if (nview != null && nview.IsOwner())
                    {
                        nview.GetZDO().Set(ZDOVars.s_follow, "");
                    }
                    break;
            }
        }

        public static string GetStanceDisplayName(StanceType stance)
        {
            switch (stance)
            {
                case StanceType.FollowAggressive: return "Following (Aggressive)";
                case StanceType.FollowPassive: return "Following (Passive)";
                case StanceType.StayGuard: return "Staying (Guard)";
                case StanceType.StayPassive: return "Staying (Passive)";
                default: return "Following (Aggressive)";
            }
        }

        private static void ShowStanceNotification(Character character, Player player, StanceType stance)
        {
            if (player == null) return;
            string beastName = character.GetHoverName();
            string stanceName = GetStanceDisplayName(stance);

            player.Message(MessageHud.MessageType.Center, $"{beastName}: {stanceName}", 0, null);
        }

        public static bool ShouldRetaliateOnly(StanceType stance)
        {
            return stance == StanceType.FollowPassive || stance == StanceType.StayPassive;
        }
    }
}
