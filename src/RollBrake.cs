/*
 * Slows loose rigidbodies over time and finally puts them to sleep. Supported casts a short ray
 * down from a body's center of mass to see whether something other than its own piece holds it up.
 * Past FreeSeconds, Apply raises angular damping and brakes horizontal speed along a squared ramp
 * that ends at StopSeconds. It zeros and sleeps the body once it is supported and either still or
 * fully ramped, or once HardStopSeconds has passed. Rest resets damping to the resting values.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment;

internal static class RollBrake
{
    internal const float FreeSeconds = 2.5f;
    internal const float StopSeconds = 5.5f;
    internal const float HardStopSeconds = 20f;

    private const float MaxAngularDamping = 8f;
    private const float MaxLinearBrake = 2f;
    private static readonly RaycastHit[] Hits = new RaycastHit[8];
    private static int groundMask = -1;

    internal static int GroundMask
    {
        get
        {
            // The mask is built on first use and then cached, with -1 marking it as not yet built.
            if (groundMask == -1) groundMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            return groundMask;
        }
    }

    internal static bool Supported(Rigidbody body, HashSet<Rigidbody> samePiece)
    {
        if (!body || body.isKinematic) return true;
        // The body's own layer is added so that other bodies on that layer can count as support.
        int layerMask = GroundMask | (1 << body.gameObject.layer);
        Vector3 center = body.worldCenterOfMass;
        float reach = 0.35f;
        Collider collider = body.GetComponent<Collider>();
        // Example: a center 0.5 above the collider's bottom gives a reach of 0.5 + 0.15 = 0.65.
        if (collider && collider.enabled) reach = Mathf.Max(0.1f, center.y - collider.bounds.min.y) + 0.15f;

        int count = Physics.RaycastNonAlloc(center, Vector3.down, Hits, reach, layerMask, QueryTriggerInteraction.Ignore);
        for (int i = 0; i < count; i++)
        {
            Rigidbody other = Hits[i].rigidbody;
            if (other == body || (other && samePiece != null && samePiece.Contains(other))) continue; // own limb bumping, not the ground
            return true;
        }
        return false;
    }

    internal static bool Apply(Rigidbody body, float age, bool supported)
    {
        if (!body || body.isKinematic) return true;
        if (age < FreeSeconds) return false;

        // Example: at age 4, (4 - 2.5) / 3 = 0.5, which squares to 0.25, a quarter of the way from
        // the resting values to the maximums.
        float progress = Mathf.Clamp01((age - FreeSeconds) / (StopSeconds - FreeSeconds));
        progress *= progress;

        body.angularDamping = Mathf.Max(body.angularDamping, Mathf.Lerp(RestingAngularDamping, MaxAngularDamping, progress));
        if (supported)
        {
            Vector3 velocity = body.linearVelocity;
            // Exponential decay per frame keeps the braking independent of frame rate, and
            // vertical speed is left free so the body can fall.
            float drag = Mathf.Exp(-Mathf.Lerp(RestingLinearDamping, MaxLinearBrake, progress) * Time.deltaTime);
            velocity.x *= drag;
            velocity.z *= drag;
            body.linearVelocity = velocity;
        }

        bool still = body.linearVelocity.sqrMagnitude < 0.04f && body.angularVelocity.sqrMagnitude < 0.25f;
        // An unsupported body keeps moving until the hard stop, however far the ramp has gone.
        if (age < HardStopSeconds && (!supported || (progress < 1f && !still))) return false;

        body.linearVelocity = Vector3.zero;
        body.angularVelocity = Vector3.zero;
        body.Sleep();
        return true;
    }

    internal static void Rest(Rigidbody body)
    {
        if (!body) return;
        body.angularDamping = RestingAngularDamping;
        body.linearDamping = RestingLinearDamping;
    }

    internal const float RestingAngularDamping = 2f;
    internal const float RestingLinearDamping = 0.4f;
}
