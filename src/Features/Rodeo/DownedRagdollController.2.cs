/*
 * Pins a character to a ragdoll it has been given, moving the character's transform to the
 * ragdoll's pelvis every frame. After 0.8 seconds it switches every rigidbody under the ragdoll to
 * kinematic so the pose stops changing. Setup has to run before Update does any real work, because
 * it caches the pelvis and the rigidbodies from this object's own hierarchy.
 */
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using VikingHusbandry.Utils;

namespace VikingHusbandry.Features.Rodeo
{
    public class DownedRagdollController : MonoBehaviour
    {
        private Character _character;
        private Transform _pelvis;
        private Rigidbody[] _bodies;

        private float _timer = 0f;
        private bool _frozen = false;

        public void Setup(Character character)
        {
            _character = character;
            _pelvis = global::Utils.FindChild(transform, "Pelvis", global::Utils.IterativeSearchType.DepthFirst);
            _bodies = GetComponentsInChildren<Rigidbody>();
        }

        void Update()
        {
            // The double negation uses Unity's bool conversion, so a character whose object has
            // been destroyed is skipped even though the reference is not null.
            if (_character != null && !!_character)
            {
                // Falls back to the ragdoll root when no child named "Pelvis" was found.
                Vector3 pos = _pelvis != null ? _pelvis.position : transform.position;
                _character.transform.position = pos;
            }

            if (_frozen) return;

            _timer += Time.deltaTime;
            if (_timer >= 0.8f)
            {
                // Set before the loop so the freeze runs once and every later frame returns early
                // at the check above.
                _frozen = true;
                if (_bodies != null)
                {
                    foreach (var r in _bodies)
                    {
                        if (r != null)
                        {
                            r.isKinematic = true;
                        }
                    }
                }
            }
        }
    }
}
