using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    // Sits on the dedicated drip emitter and turns its collisions into ground stains.
    internal sealed class BleedDropRelay : MonoBehaviour
    {
        internal ParticleSystem System;
        internal float StainSize = 0.06f;
        // Scale of the bleeder, which caps how large its stains may grow.
        internal float CreatureScale = 1f;
        internal Color Tint = Color.white;

        /// <summary>
        /// One list shared by every relay; each GetCollisionEvents call refills it, so it is only
        /// read inside this callback.
        /// </summary>
        private static readonly List<ParticleCollisionEvent> Events = new List<ParticleCollisionEvent>();

        private void OnParticleCollision(GameObject other)
        {
            try
            {
                if (System == null)
                    return;
                int count = System.GetCollisionEvents(other, Events);
                for (int i = 0; i < count; i++)
                    DripStains.Add(Events[i].intersection, Events[i].normal, StainSize, CreatureScale, Tint);
            }
            catch (Exception ex)
            {
                // Caught here so a failing landing stays inside the particle callback; the message
                // is keyed so repeats share one log entry.
                Plugin.LogOnce("drip-collision", "Dismemberment: drip landing threw (" + ex.Message + "); drops leave no stain.");
            }
        }

    }
}
