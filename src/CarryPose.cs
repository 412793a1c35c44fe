using UnityEngine;

namespace Dismemberment
{
    // Grip-and-follow pose for a carried limb, layered on the same adopted copy. The limb runs
    // from the shoulder-end (grip, held in the hand) through the cut end (tip), so placement
    // keeps the hand at the grip and hangs what should lag or follow. Idle it settles along
    // gravity; at a run the player's velocity lifts the foot so it trails instead of dragging,
    // and a turn sweeps it through the motion arc. Two-handed, it is slung between both hands.
    internal static class CarryPose
    {
        /// <summary>
        /// The grip sits this fraction of the limb's length in from the far end. For a 1 m limb
        /// that is 0.08 m.
        /// </summary>
        const float GripInset = 0.08f;          // the point actually in the hand, inside the far end
        const float HangFollow = 10f;           // hang-direction response per second while moving
        const float VelocityFollow = 12f;       // smoothing of grip velocity (damps bob so the tail sways, not shakes)
        const float Trail = 0.05f;              // seconds of lag the foot shows per m/s of speed
        const float MaxTrail = 0.6f;            // cap so a sprint with a severed leg still reads
        const float Forward = 0.12f;            // leading lean while moving, so it swings into a turn

        // The hand the copy holds, from the live visuals, so the grip is measured where it shows.
        internal static Transform RightHand(Player player)
        {
            VisEquipment visuals = player != null ? player.GetVisEquipment() : null;
            return visuals != null ? visuals.m_rightHand : null;
        }

        // One-time grip pose: parent to the hand, marking the pose unstarted so grip velocity is
        // measured from here rather than from wherever the hand was before the carry began.
        internal static bool Attach(SeveredLimb limb, Player player)
        {
            Transform hand = RightHand(player);
            if (limb == null || hand == null)
                return false;
            limb.transform.SetParent(hand, true);
            limb.PoseStarted = false;
            return true;
        }

        /// <summary>
        /// Runs every frame after the hand has moved. The two-handed sling is placed fresh each
        /// frame, while the one-handed hang keeps smoothed state on the limb between frames.
        /// </summary>
        internal static void Apply(SeveredLimb limb, Player player, bool twoHanded, float dt)
        {
            VisEquipment visuals = player.GetVisEquipment();
            if (visuals == null || visuals.m_rightHand == null)
                return;
            Transform t = limb.transform;
            Transform body = player.transform;
            float length = limb.WorldLength;
            // A zero or near-zero axis cannot be normalized, so fall back to up rather than
            // orienting along NaN.
            Vector3 axis = limb.Axis.sqrMagnitude > 1e-6f ? limb.Axis.normalized : Vector3.up;

            if (twoHanded && visuals.m_leftHand != null)
            {
                // Slung across: between the hands, slightly in front, lying along the shoulders.
                Vector3 centre = (visuals.m_rightHand.position + visuals.m_leftHand.position) * 0.5f + body.forward * 0.1f;
                Quaternion sling = Orient(axis, body.right, Vector3.up);
                t.rotation = sling;
                // Steps back half the length along the slung axis, so the limb's midpoint, not its
                // origin, lands between the hands.
                t.position = centre - sling * axis * (length * 0.5f);
                return;
            }

            Vector3 grip = visuals.m_rightHand.position;
            // On the first frame there is no previous grip to difference against, so velocity
            // starts at zero and the limb hangs straight down.
            if (!limb.PoseStarted)
            {
                limb.PoseStarted = true;
                limb.LastGrip = grip;
                limb.GripVelocity = Vector3.zero;
                limb.HangDir = Vector3.down;
            }
            else if (dt > 0.0001f)
            {
                // Clamped to 20 m/s, so a teleport or frame hitch does not fling the tail. A 0.5 m
                // hand jump in 0.02 s reads as 25 m/s and is held to 20.
                Vector3 raw = Vector3.ClampMagnitude((grip - limb.LastGrip) / dt, 20f);
                // Exponential smoothing keeps the response independent of frame rate. At 60 fps
                // each frame moves about 18% of the way to the raw velocity.
                limb.GripVelocity = Vector3.Lerp(limb.GripVelocity, raw, 1f - Mathf.Exp(-VelocityFollow * dt));
                limb.LastGrip = grip;
            }

            // Where gravity and the player's motion want the limb to hang. Moving, the foot lags
            // by an amount tied to speed (a heavy limb at a sprint trails well behind) with a
            // slight lean into the motion, so the copy sweeps through turns.
            Vector3 target = Vector3.down - Vector3.ClampMagnitude(limb.GripVelocity * Trail, MaxTrail)
                             + body.forward * Forward;
            // Upward motion can cancel the down component. A near-zero target would normalize to
            // nothing, so it falls back to hanging straight down.
            if (target.sqrMagnitude < 1e-4f)
                target = Vector3.down;
            // With a negative dt the weight is 0 and the hang direction holds still.
            limb.HangDir = Vector3.Slerp(limb.HangDir, target.normalized, 1f - Mathf.Exp(-HangFollow * Mathf.Max(dt, 0f))).normalized;
            if (limb.HangDir.sqrMagnitude < 1e-4f)
                limb.HangDir = Vector3.down;

            // Aim the limb's axis along the hang line, grip end at the hand.
            Quaternion ori = Orient(-axis, limb.HangDir, body.forward);
            t.rotation = ori;
            // The limb's axis points back up the hang line toward the hand. Its origin therefore
            // sits 92% of the length below the grip, e.g. 0.92 m for a 1 m limb.
            t.position = grip + limb.HangDir * (length * (1f - GripInset));
        }

        // Rotation taking localDir onto worldDir, with worldHint turning the free spin about
        // worldDir (for an arm the thumb side; for a leg a neutral forward-ish aim).
        static Quaternion Orient(Vector3 localDir, Vector3 worldDir, Vector3 worldHint)
        {
            // The up reference must not be nearly parallel to localDir, or LookRotation has no
            // stable roll.
            Vector3 up = Mathf.Abs(Vector3.Dot(localDir, Vector3.up)) < 0.9f ? Vector3.up : Vector3.forward;
            Vector3 hint = Vector3.ProjectOnPlane(worldHint, worldDir);
            // The hint is degenerate when it lies along worldDir, so try forward and then right as
            // fallbacks.
            if (hint.sqrMagnitude < 1e-6f) hint = Vector3.ProjectOnPlane(Vector3.forward, worldDir);
            if (hint.sqrMagnitude < 1e-6f) hint = Vector3.ProjectOnPlane(Vector3.right, worldDir);
            Quaternion world = Quaternion.LookRotation(worldDir, hint);
            Quaternion local = Quaternion.LookRotation(localDir, up);
            // Undoes the limb's local frame, then applies the world frame, so localDir ends up on
            // worldDir.
            return world * Quaternion.Inverse(local);
        }
    }
}
