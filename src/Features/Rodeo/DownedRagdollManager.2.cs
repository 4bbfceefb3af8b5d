/*
 * Shows a creature lying down by spawning a local copy of its death ragdoll, and later undoes
 * this. CreateDownedRagdoll instantiates the ragdoll and removes its Ragdoll and ZNetView
 * components. It then hides the character's "Visual" child, reshapes and freezes the character's
 * capsule and rigidbody, and records the original values in a static dictionary keyed by
 * character. RemoveDownedRagdoll uses that record to restore the values, moves the character to
 * the ragdoll and destroys it. While an entry with a live ragdoll exists, further Create calls do
 * nothing, so a character has at most one ragdoll.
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
using System.Collections.Generic;
using UnityEngine;
using VikingHusbandry.Utils;

namespace VikingHusbandry.Features.Rodeo
{
    public static class DownedRagdollManager
    {
        /// <summary>
        /// Entries stay until RemoveDownedRagdoll removes them, and that is the only place they are
        /// removed.
        /// </summary>
        private static readonly Dictionary<Character, DownedState> s_activeStates = new Dictionary<Character, DownedState>();

        /// <summary>
        /// Collider and rigidbody settings captured before CreateDownedRagdoll changes them, so
        /// RemoveDownedRagdoll can put them back.
        /// </summary>
        private class DownedState
        {
            public GameObject RagdollObj;
            public Vector3 OriginalColCenter;
            public float OriginalColHeight;
            public float OriginalColRadius;
            public int OriginalColDirection;
            public RigidbodyConstraints OriginalConstraints;
        }

        public static bool HasRagdoll(Character character)
        {
            if (character == null) return false;
            // If the ragdoll object was destroyed, Unity's null check makes the entry count as
            // absent. Create then builds a new ragdoll and overwrites the old entry.
            return s_activeStates.TryGetValue(character, out DownedState state) && state.RagdollObj != null;
        }

        public static void CreateDownedRagdoll(Character character)
        {
            if (character == null || !character) return;
            if (HasRagdoll(character)) return;

            GameObject ragdollPrefab = FindRagdollPrefab(character);
            // When no ragdoll prefab is found, the character is left unchanged.
            if (ragdollPrefab == null) return;

            GameObject dynamicRagdoll = UnityEngine.Object.Instantiate(ragdollPrefab, character.transform.position, character.transform.rotation);
            dynamicRagdoll.transform.localScale = character.transform.localScale;

            foreach (Rigidbody r in dynamicRagdoll.GetComponentsInChildren<Rigidbody>())
            {
                // Kinematic bodies are skipped. The others start at rest so the copy does not fly
                // off with leftover motion.
                if (r != null && !r.isKinematic)
                {
                    r.linearVelocity = Vector3.zero;
                    r.angularVelocity = Vector3.zero;
                }
            }

            var ragdoll = dynamicRagdoll.GetComponent<Ragdoll>();
            if (ragdoll != null)
            {
                // Pending Invoke calls are cancelled before the Ragdoll component is destroyed, so
                // none of its scheduled behaviour runs on this copy.
                ragdoll.CancelInvoke();
                UnityEngine.Object.Destroy(ragdoll);
            }

            var ragNView = dynamicRagdoll.GetComponent<ZNetView>();
            if (ragNView != null)
            {
                // Without its ZNetView the copy stays a plain local object on this client.
                UnityEngine.Object.Destroy(ragNView);
            }

            Collider charCol = character.GetCollider();
            if (charCol != null)
            {
                foreach (Collider col in dynamicRagdoll.GetComponentsInChildren<Collider>())
                {
                    if (col != null)
                    {
                        // The character's capsule and the ragdoll overlap in the same place, so
                        // collisions between them are switched off to stop them pushing each other
                        // apart.
                        Physics.IgnoreCollision(charCol, col, true);
                    }
                }
            }

            // The same collider fetched again as a CapsuleCollider so its shape fields can be
            // saved and changed.
            CapsuleCollider charColCapsule = character.GetCollider();
            Rigidbody charRb = character.GetComponent<Rigidbody>();

            // The fallback values are only placeholders when there is no capsule. Restoring also
            // needs a capsule, so they are never applied.
            var state = new DownedState
            {
                RagdollObj = dynamicRagdoll,
                OriginalColCenter = charColCapsule != null ? charColCapsule.center : Vector3.zero,
                OriginalColHeight = charColCapsule != null ? charColCapsule.height : 0.8f,
                OriginalColRadius = charColCapsule != null ? charColCapsule.radius : 0.4f,
                OriginalColDirection = charColCapsule != null ? charColCapsule.direction : 1,
                OriginalConstraints = charRb != null ? charRb.constraints : RigidbodyConstraints.None
            };

            if (charColCapsule != null)
            {
                // Lays the hitbox flat: the capsule axis is turned to Z, 1.0 long with radius
                // 0.35, centred 0.22 above the origin.
                charColCapsule.direction = 2; // Z
                charColCapsule.center = new Vector3(0f, 0.22f, 0f);
                charColCapsule.height = 1.0f;
                charColCapsule.radius = 0.35f;
            }

            if (charRb != null)
            {
                if (!charRb.isKinematic)
                {
                    charRb.linearVelocity = Vector3.zero;
                    charRb.angularVelocity = Vector3.zero;
                }
                // FreezeAll keeps physics from moving the character while DownedRagdollController
                // sets its position each frame.
                charRb.constraints = RigidbodyConstraints.FreezeAll;
            }

            if (Player.m_localPlayer != null && Player.m_localPlayer.GetCollider() != null && charCol != null)
            {
                // Only the local player's collider is exempted, so that player can walk through
                // the downed body.
                Physics.IgnoreCollision(Player.m_localPlayer.GetCollider(), charCol, true);
            }

            LevelEffects origLevelEffects = character.GetComponentInChildren<LevelEffects>();
            LevelEffects ragdollLevelEffects = dynamicRagdoll.GetComponentInChildren<LevelEffects>();
            if (origLevelEffects != null && ragdollLevelEffects != null)
            {
                // Copies the creature's level colour shift onto the ragdoll so both look alike.
                // Reading renderer.material gives that renderer its own material instance.
                origLevelEffects.GetColorChanges(out float hue, out float saturation, out float value);
                if (ragdollLevelEffects.m_mainRender != null && ragdollLevelEffects.m_mainRender.material != null)
                {
                    ragdollLevelEffects.m_mainRender.material.SetFloat("_Hue", hue);
                    ragdollLevelEffects.m_mainRender.material.SetFloat("_Saturation", saturation);
                    ragdollLevelEffects.m_mainRender.material.SetFloat("_Value", value);
                }
            }

            Transform visual = character.transform.Find("Visual");
            if (visual != null)
            {
                // Only the visual child is hidden. The character object stays active, so its
                // collider and components keep working.
                visual.gameObject.SetActive(false);
            }

            // The controller gets the character after the ragdoll is set up. It then drags the
            // character along with the pelvis.
            var controller = dynamicRagdoll.AddComponent<DownedRagdollController>();
            controller.Setup(character);

            s_activeStates[character] = state;
        }

        /// <summary>
        /// With no stored entry, this only re-activates the "Visual" child.
        /// </summary>
        public static void RemoveDownedRagdoll(Character character)
        {
            if (character == null) return;

            if (s_activeStates.TryGetValue(character, out DownedState state))
            {
                if (state.RagdollObj != null)
                {
                    // Moves the character to the ragdoll root before it is destroyed, so the
                    // character stands up where the ragdoll lay.
                    character.transform.position = state.RagdollObj.transform.position;
                    UnityEngine.Object.Destroy(state.RagdollObj);
                }

                CapsuleCollider charCol = character.GetCollider();
                if (charCol != null)
                {
                    charCol.direction = state.OriginalColDirection;
                    charCol.center = state.OriginalColCenter;
                    charCol.height = state.OriginalColHeight;
                    charCol.radius = state.OriginalColRadius;
                }

                Rigidbody charRb = character.GetComponent<Rigidbody>();
                if (charRb != null)
                {
                    charRb.constraints = state.OriginalConstraints;
                }

                Collider col = character.GetCollider();
                if (Player.m_localPlayer != null && Player.m_localPlayer.GetCollider() != null && col != null)
                {
                    // Undoes the collision exemption made for the local player on creation.
                    Physics.IgnoreCollision(Player.m_localPlayer.GetCollider(), col, false);
                }

                s_activeStates.Remove(character);
            }

            // The explicit bool conversion skips a character whose Unity object is already
            // destroyed.
            if ((bool)character)
            {
                Transform visual = character.transform.Find("Visual");
                if (visual != null)
                {
                    visual.gameObject.SetActive(true);
                }
            }
        }

        /// <summary>
        /// Prefers the first death-effect prefab that carries a Ragdoll component. Otherwise it
        /// looks up "&lt;name&gt;_ragdoll" in ZNetScene, where "Boar(Clone)" becomes
        /// "Boar_ragdoll". Returns null if neither is found.
        /// </summary>
        private static GameObject FindRagdollPrefab(Character character)
        {
            if (character.m_deathEffects != null && character.m_deathEffects.m_effectPrefabs != null)
            {
                foreach (var eff in character.m_deathEffects.m_effectPrefabs)
                {
                    if (eff.m_prefab != null && eff.m_prefab.GetComponent<Ragdoll>() != null)
                    {
                        return eff.m_prefab;
                    }
                }
            }

            string baseName = character.name.Replace("(Clone)", "").Trim();
            if (ZNetScene.instance != null)
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(baseName + "_ragdoll");
                if (prefab != null)
                {
                    return prefab;
                }
            }

            return null;
        }
    }
}
