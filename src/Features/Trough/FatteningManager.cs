using System;
using System.Collections.Generic;
using UnityEngine;
using VikingHusbandry.Configuration;

namespace VikingHusbandry.Features.Trough
{
    /// <summary>
    /// Fattening system: Feeding wild/tamed creatures from a Boar Trough increases the drop multiplier
    /// when they are slaughtered. Bacon, leather, and other resources respect the bonus.
    /// 
    /// Mechanics:
    /// - Feed count is tracked per creature instance via ZDO (persists through save/load and server sync)
    /// - The count grows toward MaxFattenBonus asymptotically with FatteningHalfLife feedings
    /// - At death, CharacterDrop.GenerateDropList() applies the multiplier to drop amounts
    /// </summary>
    public static class FatteningManager
    {
        /// <summary>
        /// A stable hash keeps the same ZDO key across processes and sessions, unlike
        /// string.GetHashCode.
        /// </summary>
        public static readonly int FeedCountHash = "VH_FeedCount".GetStableHashCode();

        /// <summary>
        /// Record a feed at the trough. Adds 1 feed to the creature's count.
        /// </summary>
        public static void RecordTroughFeed(Character character)
        {
            if (character == null || !ModConfig.ModEnabled.Value || !ModConfig.EnableFattening.Value) return;
            var nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int current = nview.GetZDO().GetInt(FeedCountHash, 0);
            // A missing key reads as 0, so the first feed stores 1.
            nview.GetZDO().Set(FeedCountHash, current + 1);
        }

        /// <summary>
        /// Get the current feed count for a creature.
        /// </summary>
        public static int GetFeedCount(Character character)
        {
            if (character == null) return 0;
            var nview = character.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return 0;
            return nview.GetZDO().GetInt(FeedCountHash, 0);
        }

        /// <summary>
        /// Compute the drop multiplier from feed count.
        /// Formula: bonusPercent = MaxBonus * (1 - e^(-feedCount / HalfLife))
        /// Returns 1.0 (no bonus) if disabled or no feeds.
        /// </summary>
        public static float GetDropMultiplier(Character character)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableFattening.Value) return 1f;

            int count = GetFeedCount(character);
            // Zero or negative counts yield no bonus without evaluating the formula.
            if (count <= 0) return 1f;

            float maxBonus = ModConfig.MaxFattenBonus.Value;
            float halfLife = ModConfig.FatteningHalfLife.Value;

            // Negative bonus is clamped to zero
            maxBonus = Mathf.Max(0f, maxBonus);

            // Asymptotic growth: bonus approaches maxBonus as count increases
            float bonus = maxBonus * (1f - Mathf.Exp(-count / Mathf.Max(1f, halfLife)));
            // halfLife is floored at 1 to avoid dividing by zero. For example, with maxBonus 0.5,
            // halfLife 10 and 10 feeds, bonus = 0.5 * (1 - e^-1) ≈ 0.316, giving a multiplier of
            // 1.316.
            return 1f + bonus;
        }

        /// <summary>
        /// Apply drop multiplier to the vanilla drop list.
        /// Multiplies amounts for guaranteed drops and adds/boosts chance-based entries.
        /// </summary>
        public static void ApplyDropBonus(CharacterDrop dropTable, float multiplier, ref List<KeyValuePair<GameObject, int>> result)
        {
            // Multipliers within 0.001 of 1 leave the list untouched.
            if (result == null || multiplier <= 1.001f) return;

            // 1) Amount boost for guaranteed/base layers already in vanilla drop list
            var boosted = new List<KeyValuePair<GameObject, int>>();
            var existing = new HashSet<GameObject>();

            for (int i = 0; i < result.Count; i++)
            {
                var kv = result[i];
                var prefab = kv.Key;
                var amount = kv.Value;

                // The prefab is recorded even when its amount is zero or less, so step 2 never
                // adds a second entry for it.
                if (prefab != null) existing.Add(prefab);
                if (prefab == null) continue;

                if (amount > 0)
                {
                    // Fractional amounts round up by chance. For example, 3 × 1.4 = 4.2 gives 4,
                    // with a 20% chance of 5. Positive amounts never drop below 1.
                    float scaled = amount * multiplier;
                    int newAmount = Mathf.FloorToInt(scaled);
                    float frac = scaled - newAmount;

                    if (frac > 0.001f && UnityEngine.Random.value < frac)
                        newAmount++;

                    boosted.Add(new KeyValuePair<GameObject, int>(prefab, Mathf.Max(1, newAmount)));
                }
                else
                {
                    // Zero or negative amounts pass through unchanged.
                    boosted.Add(kv);
                }
            }

            // 2) Add extra drops for fractional chance-based entries not in result yet
            if (dropTable != null && dropTable.m_drops != null)
            {
                var character = dropTable.GetComponent<Character>();
                foreach (var drop in dropTable.m_drops)
                {
                    if (drop.m_prefab == null) continue;
                    if (drop.m_chance >= 1f) continue;      // Guaranteed layer already handled in vanilla pass
                    if (existing.Contains(drop.m_prefab)) continue; // Already added by vanilla roll

                    float baseChance = Mathf.Clamp01(drop.m_chance);
                    float boostedChance = Mathf.Clamp01(baseChance * multiplier);
                    // This is the conditional chance that gives the boosted total after vanilla's
                    // failed roll. For example, base 0.25 × 1.5 = 0.375, so extra = 0.125 / 0.75 ≈
                    // 0.167, and 0.25 + 0.75 × 0.167 = 0.375.
                    float extraChance = (boostedChance - baseChance) / Mathf.Max(0.001f, (1f - baseChance));

                    if (UnityEngine.Random.value < extraChance)
                    {
                        int amount = UnityEngine.Random.Range(drop.m_amountMin, drop.m_amountMax + 1);
                        if (drop.m_levelMultiplier && character != null)
                        {
                            // Level scaling doubles per level above 1. For example, level 3 gives
                            // ×4.
                            int levelMultiplier = Mathf.Max(1, (int)Mathf.Pow(2f, character.GetLevel() - 1));
                            amount *= levelMultiplier;
                        }

                        if (amount > 0)
                        {
                            boosted.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
                            // Marking the prefab stops a duplicate m_drops entry from adding it
                            // again.
                            existing.Add(drop.m_prefab);
                        }
                    }
                }
            }

            // The caller's reference is replaced with the new list. The list passed in is not
            // modified.
            result = boosted;
        }

        /// <summary>
        /// Get a display string showing fattening progress when fed to a trough.
        /// </summary>
        public static string GetFattenStatusText(Character character)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.EnableFattening.Value || character == null)
                return null;

            int count = GetFeedCount(character);
            if (count <= 0) return null;

            float mult = GetDropMultiplier(character);
            float bonusPercent = (mult - 1f) * 100f;

            // Bonuses under 2% are hidden. For example, 1.015 gives 1.5% and shows nothing.
            if (bonusPercent < 2f) return null; // Don't clutter hover at tiny bonuses

            int displayBonus = Mathf.RoundToInt(bonusPercent);
            return $"<color=#e6c66e>[Fattened: +{displayBonus}% yield ({count} fed)]</color>";
        }
    }
}
