/*
 * Marks containers as feeding troughs through an integer flag in their networked ZDO and keeps a
 * static list of registered chests that can be searched for food. Register accepts only containers
 * that IsValidChest approves: placed building pieces named as chests and not attached to a wagon,
 * character, incinerator or ship. ToggleTrough flips the flag, updates any TroughVisualizer on the
 * container and messages the player. FindClosestTroughWithFood prunes destroyed entries, then
 * picks the nearest flagged container within a radius that holds matching food, and
 * ConsumeOneFromTrough removes one matching item.
 */
using System.Collections.Generic;
using UnityEngine;

namespace VikingHusbandry.Features.Trough
{
    public static class TroughRegistry
    {
        /// <summary>
        /// A stable hash gives the same ZDO key on every client; the value is 1 for a trough and 0,
        /// also the default when unset, for a chest.
        /// </summary>
        private static readonly int s_isTroughHash = "VH_IsTrough".GetStableHashCode();
        private static readonly List<Container> s_activeTroughs = new List<Container>();

        public static bool IsValidChest(Container container)
        {
            if (container == null) return false;
            if (container.m_wagon != null) return false;
            // Rejects anything that is not part of a placed piece, then anything under a
            // character, incinerator or ship.
            if (container.GetComponentInParent<Piece>() == null) return false;
            if (container.GetComponentInParent<Character>() != null) return false;
            if (container.GetComponentInParent<Incinerator>() != null) return false;
            if (container.GetComponentInParent<Ship>() != null) return false;

            // Name checks are case-insensitive and exclusions are tested first, so a name
            // containing both "cart" and "chest" is rejected; a name must contain "chest" to pass.
            string name = container.gameObject.name.ToLower();
            if (name.Contains("barrel") || name.Contains("wagon") || name.Contains("cart") || name.Contains("ship") || name.Contains("karve"))
            {
                return false;
            }

            return name.Contains("chest");
        }

        public static void Register(Container container)
        {
            // Duplicates are skipped by reference; List.Contains makes each registration linear in
            // the number already registered.
            if (container != null && IsValidChest(container) && !s_activeTroughs.Contains(container))
            {
                s_activeTroughs.Add(container);
            }
        }

        public static void Unregister(Container container)
        {
            if (container != null)
            {
                s_activeTroughs.Remove(container);
            }
        }

        public static bool IsTrough(Container container)
        {
            if (container == null) return false;
            ZNetView nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return false;
            // Reads the shared ZDO, so a flag set by any peer is seen here once it has
            // synchronised.
            return nview.GetZDO().GetInt(s_isTroughHash, 0) == 1;
        }

        public static void ToggleTrough(Container container, Player player)
        {
            if (container == null) return;
            ZNetView nview = container.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid()) return;

            int newState = IsTrough(container) ? 0 : 1;
            nview.GetZDO().Set(s_isTroughHash, newState);

            // Update visual state
            TroughVisualizer visualizer = TroughVisualizer.Get(container);
            if (visualizer != null)
            {
                visualizer.SetVisualState(newState == 1);
            }

            if (player != null)
            {
                string stateName = newState == 1 ? "Feeding Trough" : "Standard Chest";
                player.Message(MessageHud.MessageType.TopLeft, stateName, 0, null);
            }
        }

        public static int CountAcceptableFood(Container container, List<ItemDrop> consumeItems)
        {
            if (container == null || container.GetInventory() == null) return 0;

            int count = 0;
            var items = container.GetInventory().GetAllItems();
            for (int j = 0; j < items.Count; j++)
            {
                ItemDrop.ItemData item = items[j];
                if (item == null) continue;

                // A null or empty filter counts every stack; TroughVisualizer passes null to
                // measure total fill.
                if (consumeItems == null || consumeItems.Count == 0)
                {
                    count += item.m_stack;
                }
                else
                {
                    for (int i = 0; i < consumeItems.Count; i++)
                    {
                        ItemDrop consumeItem = consumeItems[i];
                        // Items match by shared name, so each stack of an accepted type adds its
                        // m_stack; break keeps a stack from being counted twice when the filter
                        // lists that item more than once.
                        if (consumeItem != null && consumeItem.m_itemData != null && consumeItem.m_itemData.m_shared.m_name == item.m_shared.m_name)
                        {
                            count += item.m_stack;
                            break;
                        }
                    }
                }
            }
            return count;
        }

        public static Container FindClosestTroughWithFood(Vector3 position, List<ItemDrop> consumeItems, float maxRadius)
        {
            Container bestTrough = null;
            // Starting at maxRadius means only a container strictly closer than maxRadius can be
            // chosen.
            float bestDist = maxRadius;

            // Destroyed Unity objects compare equal to null, so containers removed from the world
            // drop out before the scan.
            s_activeTroughs.RemoveAll(c => c == null || c.gameObject == null);

            for (int idx = 0; idx < s_activeTroughs.Count; idx++)
            {
                Container trough = s_activeTroughs[idx];
                if (trough == null || !IsTrough(trough)) continue;

                float dist = Vector3.Distance(position, trough.transform.position);
                // Distance is checked before food so the inventory scan runs only for containers
                // that would beat the current best.
                if (dist > maxRadius || dist >= bestDist) continue;

                if (CountAcceptableFood(trough, consumeItems) > 0)
                {
                    bestTrough = trough;
                    bestDist = dist;
                }
            }

            return bestTrough;
        }

        public static ItemDrop.ItemData ConsumeOneFromTrough(Container container, List<ItemDrop> consumeItems)
        {
            if (container == null || container.GetInventory() == null) return null;

            var items = container.GetInventory().GetAllItems();
            for (int j = 0; j < items.Count; j++)
            {
                ItemDrop.ItemData item = items[j];
                if (item == null) continue;

                // The first inventory item, in inventory order, that matches any filter entry
                // supplies the food.
                for (int i = 0; i < consumeItems.Count; i++)
                {
                    ItemDrop consumeItem = consumeItems[i];
                    if (consumeItem != null && consumeItem.m_itemData != null && consumeItem.m_itemData.m_shared.m_name == item.m_shared.m_name)
                    {
                        // The ItemData that was reduced is returned so the caller can read what
                        // was eaten.
                        container.GetInventory().RemoveOneItem(item);
                        return item;
                    }
                }
            }
            return null;
        }
    }
}
