/*
 * Blocks breeding when the surrounding pen already holds too many of the species, using
 * PaddockDensityEnforcer's horizontal count. The check runs only when both the mod and
 * AntiChuteHorizontalOnly are enabled.
 */
using HarmonyLib;
using VikingHusbandry.Configuration;
using VikingHusbandry.Features.Trough;

namespace VikingHusbandry.Patches
{
    [HarmonyPatch(typeof(Procreation))]
    public static class ProcreationPatches
    {
        [HarmonyPatch("Procreate")]
        [HarmonyPrefix]
        public static bool Procreate_Prefix(Procreation __instance)
        {
            if (!ModConfig.ModEnabled.Value || !ModConfig.AntiChuteHorizontalOnly.Value)
            {
                return true;
            }
            if (__instance == null || !__instance)
            {
                return true;
            }

            ZNetView nview = __instance.GetComponent<ZNetView>();
            if (nview == null || !nview.IsValid())
            {
                return true;
            }
            // An animal that is already pregnant is left to vanilla, so an ongoing pregnancy isn't
            // blocked.
            if (nview.GetZDO().GetLong(ZDOVars.s_pregnant, 0L) != 0L)
            {
                return true;
            }

            if (ZNetScene.instance == null)
            {
                return true;
            }
            // The prefab is resolved from the ZDO's prefab hash, so the density count matches
            // spawned copies of that prefab by name.
            int prefabHash = nview.GetZDO().GetPrefab();
            UnityEngine.GameObject myPrefab = ZNetScene.instance.GetPrefab(prefabHash);
            if (myPrefab == null)
            {
                return true;
            }

            if (PaddockDensityEnforcer.IsPaddockOvercrowded(myPrefab, __instance.m_offspring, __instance.transform.position, __instance.m_totalCheckRange, __instance.m_maxCreatures))
            {
                // Returning false skips vanilla Procreate for this call, so no pregnancy starts.
                return false;
            }

            return true;
        }
    }
}
