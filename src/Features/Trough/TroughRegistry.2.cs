/*
 * Keeps a static list of containers that are allowed to act as troughs, plus a networked flag per
 * container, stored in its ZDO under one hashed key, that says whether it currently is one.
 * Register admits only containers that pass IsValidChest. FindClosestTroughWithFood scans that
 * list, skips entries whose flag is off, and picks the nearest one holding matching items, which
 * ConsumeOneFromTrough then draws from one unit at a time. ToggleTrough flips the flag and updates
 * the container's TroughVisualizer right away instead of waiting for its periodic sync.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using VikingHusbandry.Configuration;

namespace VikingHusbandry.Features.Trough
{
    public static class TroughRegistry
    {
        // Hash key in Container ZDO data for storing trough status
        private static readonly int s_isTroughHash = "VH_IsTrough".GetStableHashCode();
        
        // Registered chests that can serve as troughs
        private static readonly List<Container> s_activeTroughs = new List<Container>();

        /// <summary>
        /// The checks run in order and the first failure returns false. A container is rejected if
        /// it has a wagon, is not under a Piece, or sits under a Character, Incinerator or Ship.
        /// After that the lowercased object name is tested, and any excluded word rejects it even
        /// if the name also contains "chest", so "chest_cart" fails.
        /// </summary>
        public static bool IsValidChest(Container container)
        {
            if (container == null) return false;
            
            // Strictly reject transport items: wagons, ships, karve, carts, boats
            if (container.m_wagon != null) return false;
            if (container.GetComponentInParent<Piece>() == null) return false;
            if (container.GetComponentInParent<Character>() != null) return false;
            if (container.GetComponentInParent<Incinerator>() != null) return false;
            if (container.GetComponentInParent<Ship>() != null) return false;
            
            string name = container.gameObject.name.ToLower();
            if (name.Contains("barrel") || name.Contains("wagon") || name.Contains("cart") || 
                name.Contains("ship") || name.Contains("karve"))
            {
                return false;
            }
            
            return name.Contains("chest");
        }

        /// <summary>
        /// Invalid chests and duplicates are ignored, so registering the same container twice keeps
        /// only one entry.
        /// </summary>
        public static void Register(Container container)
        {
            if (container != null && IsValidChest(container) && !s_activeTroughs.Contains(container))
            {
                s_activeTroughs.Add(container);
            }
        }

        /// <summary>
        /// Removing a container that was never registered does nothing.
        /// </summary>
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
            
            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return false;
            
            // A missing key reads as 0, so a chest that was never toggled counts as a plain chest.
            return znv.GetZDO().GetInt(s_isTroughHash, 0) == 1;
        }

        /// <summary>
        /// Writes the opposite of the current flag, so two calls restore the original state.
        /// Because force is false, the visualizer only acts when its cached state differs from the
        /// new value.
        /// </summary>
        public static void ToggleTrough(Container container, Player player)
        {
            if (container == null) return;
            
            ZNetView znv = container.GetComponent<ZNetView>();
            if (znv == null || !znv.IsValid()) return;
            
            int currentVal = IsTrough(container) ? 1 : 0;
            int newVal = currentVal == 1 ? 0 : 1;
            
            znv.GetZDO().Set(s_isTroughHash, newVal);
            
            // Update visual state immediately for both server & client local components
            var visualizer = TroughVisualizer.Get(container);
            if (visualizer != null)
            {
                visualizer.SetVisualState(newVal == 1, force: false);
            }
            
            if (player != null)
            {
                string msg = newVal == 1 ? "Feeding Trough" : "Standard Chest";
                player.Message(MessageHud.MessageType.TopLeft, msg, 0, null);
            }
        }

        /// <summary>
        /// Sums stack sizes, not entries: matching stacks of 5 and 3 give 8. Items match on the
        /// shared item name, and the break stops a stack from counting twice when consumeItems
        /// lists the same item more than once.
        /// </summary>
        public static int CountAcceptableFood(Container container, List<ItemDrop> consumeItems)
        {
            if (container == null || container.GetInventory() == null) return 0;
            
            int count = 0;
            var items = container.GetInventory().GetAllItems();
            foreach (var item in items)
            {
                if (item == null) continue;
                
                // If consumeItems is null or empty, count all items
                if (consumeItems == null || consumeItems.Count == 0)
                {
                    count += item.m_stack;
                    continue;
                }
                
                foreach (var required in consumeItems)
                {
                    if (required != null && required.m_itemData != null)
                    {
                        if (required.m_itemData.m_shared.m_name == item.m_shared.m_name)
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
            Container closest = null;
            // The search starts at maxRadius and uses dist >= closestDist, so a trough exactly at
            // maxRadius is never picked and, among equally distant troughs, the earlier one in the
            // list wins.
            float closestDist = maxRadius;
            
            // Clean up any destroyed or null chests from the registry
            s_activeTroughs.RemoveAll(c => c == null || c.gameObject == null);
            
            foreach (var container in s_activeTroughs)
            {
                if (container == null) continue;
                if (!IsTrough(container)) continue;
                
                float dist = Vector3.Distance(position, container.transform.position);
                if (dist > maxRadius) continue;
                if (dist >= closestDist) continue;
                
                // Distance is checked first, so inventories are scanned only for troughs closer
                // than the current best.
                int count = CountAcceptableFood(container, consumeItems);
                if (count > 0)
                {
                    closest = container;
                    closestDist = dist;
                }
            }
            
            return closest;
        }

        /// <summary>
        /// Takes one unit from the first item, in GetAllItems order, whose name matches any entry
        /// in consumeItems, and returns that item's data. It returns null when nothing matches or
        /// the container has no inventory.
        /// </summary>
        public static ItemDrop.ItemData ConsumeOneFromTrough(Container container, List<ItemDrop> consumeItems)
        {
            if (container == null || container.GetInventory() == null) return null;
            
            var inventory = container.GetInventory();
            var items = inventory.GetAllItems();
            
            foreach (var item in items)
            {
                if (item == null) continue;
                
                foreach (var required in consumeItems)
                {
                    if (required != null && required.m_itemData != null)
                    {
                        if (required.m_itemData.m_shared.m_name == item.m_shared.m_name)
                        {
                            // Subtracting exactly one unit of the target food
                            inventory.RemoveOneItem(item);
                            return item;
                        }
                    }
                }
            }
            
            return null;
        }
    }
}
