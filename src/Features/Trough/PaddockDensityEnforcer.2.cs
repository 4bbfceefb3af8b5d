/*
 * Counts live AI creatures of one prefab near a point and uses that count to decide whether a pen
 * is too full for more breeding. The overcrowding check adds up the parent prefab and the
 * offspring prefab within a radius, and the PaddockRadius setting overrides that radius when it is
 * positive.
 */
using System.Collections.Generic;
using VikingHusbandry.Configuration;
using UnityEngine;

namespace VikingHusbandry.Features.Trough
{
    public static class PaddockDensityEnforcer
    {
        public static int GetNrOfInstancesHorizontal(GameObject prefab, Vector3 center, float maxRange, bool procreationOnly)
        {
            if (prefab == null)
            {
                return 0;
            }
            // Unity appends "(Clone)" to the names of spawned objects, so instances are matched by
            // that exact name. An instance that has been renamed isn't counted.
            string cloneName = prefab.name + "(Clone)";
            int count = 0;
            float maxRangeSq = maxRange * maxRange;

            List<BaseAI> instances = BaseAI.BaseAIInstances;
            if (instances != null)
            {
                foreach (BaseAI ai in instances)
                {
                    if (ai == null || ai.gameObject == null || ai.gameObject.name != cloneName)
                    {
                        continue;
                    }
                    // Distance uses only x and z, so height differences don't exclude a creature.
                    // A range of zero or less turns the distance filter off. With range 10, dx 6
                    // and dz 8 give 100, which is not above 100, so that creature counts.
                    if (maxRange > 0f)
                    {
                        Vector3 pos = ai.transform.position;
                        float dx = pos.x - center.x;
                        float dz = pos.z - center.z;
                        if (dx * dx + dz * dz > maxRangeSq)
                        {
                            continue;
                        }
                    }
                    if (procreationOnly)
                    {
                        Procreation proc = ai.GetComponent<Procreation>();
                        if (proc == null || !proc.ReadyForProcreation())
                        {
                            continue;
                        }
                    }
                    count++;
                }
            }
            return count;
        }

        public static bool IsPaddockOvercrowded(GameObject myPrefab, GameObject offspringPrefab, Vector3 position, float range, int maxCreatures)
        {
            if (myPrefab == null)
            {
                return false;
            }

            float effectiveRange = ModConfig.PaddockRadius.Value > 0f ? ModConfig.PaddockRadius.Value : range;
            int count = GetNrOfInstancesHorizontal(myPrefab, position, effectiveRange, false);
            // The offspring count is skipped when the offspring is the same prefab, so such a
            // species isn't counted twice.
            if (offspringPrefab != null && offspringPrefab != myPrefab)
            {
                count += GetNrOfInstancesHorizontal(offspringPrefab, position, effectiveRange, false);
            }
            // Reaching the limit already counts as overcrowded: with 4 allowed, 3 adults plus 1
            // offspring gives 4 and returns true.
            return count >= maxCreatures;
        }
    }
}
