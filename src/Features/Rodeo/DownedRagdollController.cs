/*
 * Keeps a character's transform on a ragdoll's pelvis every frame and, once 0.8 seconds of Update
 * time have passed, makes every child rigidbody kinematic so the ragdoll stops moving for good.
 */
using UnityEngine;

namespace VikingHusbandry.Features.Rodeo;

public class DownedRagdollController : MonoBehaviour
{
    private Character _character;
    private Transform _pelvis;
    private Rigidbody[] _bodies;
    private float _timer;
    private bool _frozen;

    public void Setup(Character character)
    {
        this._character = character;
        // The pelvis lookup may find nothing, and Update then falls back to this object's own
        // position.
        this._pelvis = global::Utils.FindChild(this.transform, "Pelvis");
        this._bodies = this.GetComponentsInChildren<Rigidbody>();
    }

    private void Update()
    {
        if (this._character != null && this._character)
        {
            Vector3 pos = this._pelvis != null ? this._pelvis.position : this.transform.position;
            this._character.transform.position = pos;
        }

        if (this._frozen)
        {
            return;
        }

        this._timer += Time.deltaTime;
        // The timer starts at the first Update, not at Setup, and _frozen is never reset, so this
        // runs once.
        if (this._timer >= 0.8f)
        {
            // Ragdoll has collapsed on the ground. Freeze it into a static "knocked out" corpse rather than letting it passively twitch forever.
            this._frozen = true;
            if (this._bodies != null)
            {
                foreach (Rigidbody rb in this._bodies)
                {
                    if (rb != null)
                    {
                        rb.isKinematic = true;
                    }
                }
            }
        }
    }
}
