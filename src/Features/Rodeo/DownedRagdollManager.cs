/*
 * Puts a character into a lying-down pose and later restores it, with per-character state held in
 * a static dictionary keyed by Character. CreateDownedRagdoll makes the visual model active and
 * sets the animator's "sleeping" bool. RemoveDownedRagdoll first destroys any tracked ragdoll
 * object, moves the character to where that object lay and drops the entry. It then re-enables the
 * visuals and every child renderer and clears the same bool. HasRagdoll reports whether a live
 * ragdoll object is tracked, and FindRagdollPrefab looks up a ragdoll prefab from death effects or
 * from name patterns.
 */
using UnityEngine;
using System.Collections.Generic;

namespace VikingHusbandry.Features.Rodeo
{
    public static class DownedRagdollManager
    {
        private class DownedState
        {
            public GameObject RagdollObj { get; set; }
        }

        /// <summary>
        /// Keyed by Character reference; an entry counts as a ragdoll only while its RagdollObj is
        /// non-null, and a destroyed Unity object compares equal to null.
        /// </summary>
        private static readonly Dictionary<Character, DownedState> s_activeStates = new Dictionary<Character, DownedState>();

        public static bool HasRagdoll(Character character)
        {
            if (character == null) return false;
            // Both the entry and a live object are required, so an entry whose object was
            // destroyed returns false.
            return s_activeStates.TryGetValue(character, out var state) && state.RagdollObj != null;
        }

        public static void CreateDownedRagdoll(Character character)
        {
            // The second check uses Unity's bool conversion, which also rejects a Character whose
            // native object is destroyed while the C# reference remains.
            if (character == null || !character) return;

            // Ensure the main visual model is active
            GameObject visual = character.GetVisual();
            if (visual != null && !visual.activeSelf)
            {
                visual.SetActive(true);
            }

            // The child named "Visual" is activated separately from GetVisual's result, so both
            // are covered whether or not they are the same object.
            Transform visualTransform = character.transform.Find("Visual");
            if (visualTransform != null && !visualTransform.gameObject.activeSelf)
            {
                visualTransform.gameObject.SetActive(true);
            }

            // Set animator bool "sleeping" to true to play lying/laying-down pose
            var zanim = character.GetZAnim();
            if (zanim != null)
            {
                zanim.SetBool("sleeping", true);
            }
        }

        public static void RemoveDownedRagdoll(Character character)
        {
            if (character == null) return;

            // Destroy tracked ragdoll object if any
            if (s_activeStates.TryGetValue(character, out var state))
            {
                if (state.RagdollObj != null)
                {
                    // The position is read before Destroy so the character reappears where the
                    // ragdoll lay.
                    character.transform.position = state.RagdollObj.transform.position;
                    UnityEngine.Object.Destroy(state.RagdollObj);
                }
                // The entry is removed even when its object was already destroyed, so finished
                // characters do not stay in the dictionary.
                s_activeStates.Remove(character);
            }

            // Dictionary cleanup above runs even for a destroyed character; only the visual
            // restore below needs a live object.
            if (!character) return;

            // Restore character visual, animations and visibility
            GameObject visual = character.GetVisual();
            if (visual != null && !visual.activeSelf)
            {
                visual.SetActive(true);
            }

            Transform visualTransform = character.transform.Find("Visual");
            if (visualTransform != null && !visualTransform.gameObject.activeSelf)
            {
                visualTransform.gameObject.SetActive(true);
            }

            // Passing true includes renderers on inactive children, so anything hidden while
            // downed is re-enabled.
            foreach (var renderer in character.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }

            var zanim = character.GetZAnim();
            if (zanim != null)
            {
                zanim.SetBool("sleeping", false);
            }
        }

        /// <summary>
        /// Returns the first death-effect prefab that carries a Ragdoll component, else the first
        /// ZNetScene prefab matching a name pattern, else null. For an instance named "Boar(Clone)"
        /// the base name is "Boar", and the names tried in order are Boar_ragdoll, Boar_Ragdoll,
        /// Ragdoll_Boar and ragdoll_Boar.
        /// </summary>
        private static GameObject FindRagdollPrefab(Character character)
        {
            // 1. Check Character's death effects prefabs
            if (character.m_deathEffects != null && character.m_deathEffects.m_effectPrefabs != null)
            {
                foreach (var effect in character.m_deathEffects.m_effectPrefabs)
                {
                    if (effect.m_prefab != null && effect.m_prefab.GetComponent<Ragdoll>() != null)
                    {
                        return effect.m_prefab;
                    }
                }
            }

            // 2. Check prefab naming conventions in ZNetScene
            string prefabName = character.name.Replace("(Clone)", "").Trim();
            if (ZNetScene.instance != null)
            {
                // Standard name derivation: "Boar_ragdoll", "Wolf_ragdoll"
                GameObject found = ZNetScene.instance.GetPrefab(prefabName + "_ragdoll");
                if (found != null) return found;

                found = ZNetScene.instance.GetPrefab(prefabName + "_Ragdoll");
                if (found != null) return found;

                found = ZNetScene.instance.GetPrefab("Ragdoll_" + prefabName);
                if (found != null) return found;

                found = ZNetScene.instance.GetPrefab("ragdoll_" + prefabName);
                if (found != null) return found;
            }

            return null;
        }
    }
}
