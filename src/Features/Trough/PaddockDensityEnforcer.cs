using UnityEngine;

namespace VikingHusbandry.Features.Trough
{
    /// <summary>
    /// Paddock density enforcement.
    /// Counts creatures of a prefab within a horizontal distance of a point
    /// and compares the count against a herd limit.
    /// </summary>
    public static class PaddockDensityEnforcer
    {
        /// <summary>
        /// Count instances of a prefab within horizontal range using distance exclusion.
        /// </summary>
        public static int GetNrOfInstancesHorizontal(GameObject prefab, Vector3 center, float maxRange, bool procreationOnly)
        {
            if (prefab == null) return 0;

            // Instance names carry the (Clone) suffix
            string prefabName = prefab.name + "(Clone)";
            // Matching is by exact name, so renamed instances are not counted.
            int count = 0;
            // Squared distances avoid a square root. For example, a range of 10 gives 100, so a
            // creature at dx 6, dz 8 (100) is still counted because the boundary is inclusive.
            float maxRangeSq = maxRange * maxRange;

            // Iterate all BaseAI instances (the standard creature iteration pattern)
            var allInstances = BaseAI.BaseAIInstances;
            if (allInstances != null)
            {
                foreach (var baseAI in allInstances)
                {
                    if (baseAI == null) continue;
                    var go = baseAI.gameObject;
                    if (go == null) continue;

                    // Fast string comparison first (avoid GetComponent on wrong prefabs)
                    if (go.name != prefabName) continue;

                    // Horizontal distance check
                    if (maxRange > 0f)
                    {
                        // Only positive ranges filter. A zero or negative range counts every
                        // matching instance loaded. Height (y) is ignored.
                        Vector3 p = baseAI.transform.position;
                        float dx = p.x - center.x;
                        float dz = p.z - center.z;
                        if (dx * dx + dz * dz > maxRangeSq) continue;
                    }

                    // Optionally count only creatures ready to procreate
                    if (procreationOnly)
                    {
                        var procComponent = baseAI.GetComponent<Procreation>();
                        if (procComponent == null || !procComponent.ReadyForProcreation())
                            continue;
                    }

                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Check if a paddock is overcrowded (>= max population within range).
        /// </summary>
        public static bool IsPaddockOvercrowded(
            GameObject myPrefab,
            GameObject offspringPrefab,
            Vector3 position,
            float range,
            int maxCreatures)
        {
            if (myPrefab == null) return false;

            // A positive configured PaddockRadius overrides the caller's range.
            float effectiveRange = VikingHusbandry.Configuration.ModConfig.PaddockRadius.Value > 0
                ? VikingHusbandry.Configuration.ModConfig.PaddockRadius.Value
                : range;

            // Count adults
            int herdCount = GetNrOfInstancesHorizontal(myPrefab, position, effectiveRange, false);

            // Count offspring too
            if (offspringPrefab != null && offspringPrefab != myPrefab)
            {
                // Skipped when the offspring prefab is the adult prefab, which would otherwise be
                // counted twice.
                herdCount += GetNrOfInstancesHorizontal(offspringPrefab, position, effectiveRange, false);
            }

            // A maxCreatures of zero or less always reports overcrowded.
            return herdCount >= maxCreatures;
        }
    }
}
