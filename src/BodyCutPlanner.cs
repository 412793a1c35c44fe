using UnityEngine;

namespace Dismemberment
{
    // How a body cut is planned. The dice roll when the hit lands; several structures
    // hit per second, so the planning stays cheap.
    internal static class BodyCutPlanner
    {
        private const float LowestS = 0.12f;   // the haunch: the thigh can only be cut above it
        private const float HighestS = 0.92f;  // the neck: always a torso left
        /// <summary>
        /// Degrees between the cut normal and the spine above which a cut too close to the neck is
        /// moved down the spine.
        /// </summary>
        private const float SteepOnTorso = 30f;

        internal static bool TryPlan(Character character, PrefabInfo info, HitData hit, Vector3 point, out BodyCutPlan plan)
        {
            plan = default(BodyCutPlan);
            if (!DmConfig.BodyCuts.Value || info == null || !info.HasRagdoll || info.RagdollPrefab == null)
                return false;
            if (!DmConfig.BodyCutSkillSet.Contains(hit.m_skill))
                return false;

            // A listed attacker that is not a player is exempt. Players are never exempt.
            Character attacker = hit.GetAttacker();
            if (attacker != null && !attacker.IsPlayer()
                && DmConfig.DismemberAttackerSet.Matches(CreatureTiers.PrefabNameOf(attacker)))
                return false;

            float chance = DmConfig.BodyCutChance.Value;
            // A chance of 1 or more always cuts without rolling; 0 or less never cuts.
            if (chance <= 0f || (chance < 1f && Random.value >= chance))
                return false;

            RestRig rig = RestRig.For(info.RagdollPrefab);
            if (rig == null)
                return false;

            // The plane. With a tracked weapon swing, the cut follows the blade's line and
            // its travel. Without one, the blow's direction is tilted at random.
            Vector3 normal, swing;
            string source;
            SwingPlane(attacker, hit, out normal, out swing, out source);

            // Into the avatar's own root space, the frame every joint rests in.
            Transform root = character.transform;
            Quaternion toRoot = Quaternion.Inverse(root.rotation);
            // Clamped so a zero-scaled prefab root cannot divide by zero.
            float rootLocalScale = Mathf.Max(0.001f, info.RagdollPrefab.transform.localScale.x);
            // Worked example: a hit 1.2 units above the root, with root scale 1 and live scale 2,
            // lands 0.6 rest units up.
            Vector3 p = (toRoot * (point - root.position)) / (rootLocalScale * LiveScale(character, info));
            Vector3 n = toRoot * normal;
            // No usable swing: an empty axis rather than a rotated degenerate one.
            Vector3 s = swing.sqrMagnitude > 1e-6f ? (toRoot * swing).normalized : Vector3.zero;

            // The lowest spine fraction this cut may sit at, before the steep-cut lift in Fit
            // raises it.
            float lift = Random.Range(0.15f, 0.5f);

            // Fit the plane through the anatomy: the spine where the plane crosses it, or the
            // nearest point on it. One that stays off the torso entirely is no cut at all.
            if (!Fit(rig, p, n, lift, 0.3f, out plan))
                return false;
            plan.Swing = s;
            plan.Source = source;
            return true;
        }

        // The scale between the prefab and the living creature, including that of the
        // "Visual" child.
        private static float LiveScale(Character character, PrefabInfo info)
        {
            GameObject proto = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(info.Name) : null;
            if (proto == null)
                return 1f;
            float scale = character.transform.lossyScale.x / Mathf.Max(0.001f, proto.transform.localScale.x);
            Transform visual = character.transform.Find("Visual");
            Transform protoVisual = proto.transform.Find("Visual");
            if (visual != null && protoVisual != null)
                scale *= visual.localScale.x / Mathf.Max(0.001f, protoVisual.localScale.x);
            return Mathf.Clamp(scale, 0.25f, 4f);
        }

        // The cut plane: through the blade's line and the direction it travelled, so the
        // two halves are the sides of the blow. Without a tracked swing, the hit's direction,
        // flattened and tilted at random, decides it instead.
        private static void SwingPlane(Character attacker, HitData hit, out Vector3 normal, out Vector3 swing, out string source)
        {
            Vector3 motion, blade;
            if (attacker != null && SwingTracker.TryGet(attacker, out motion, out blade))
            {
                Vector3 cross = Vector3.Cross(motion, blade);
                // A blade parallel to its own motion gives no plane, and a near-still swing gives
                // no direction, so both fall through to the blow.
                if (cross.sqrMagnitude > 1e-8f && motion.sqrMagnitude > 1e-6f)
                {
                    normal = cross.normalized;
                    swing = motion.normalized;
                    source = "blade";
                    return;
                }
            }

            // Flattened to the horizontal. A straight-down hit flattens to nothing and ends up on
            // world forward below.
            Vector3 axis = Vector3.ProjectOnPlane(
                hit.m_dir.sqrMagnitude > 1e-6f ? hit.m_dir.normalized
                : (attacker != null ? attacker.transform.forward : Vector3.forward),
                Vector3.up);
            if (axis.sqrMagnitude < 1e-6f)
                axis = Vector3.forward;
            axis.Normalize();
            float tilt = Random.Range(-55f, 55f);
            // The normal starts as world up, a level cut, and leans up to 55 degrees either way
            // about the blow's horizontal axis.
            normal = Quaternion.AngleAxis(tilt, axis) * Vector3.up;
            // Which way the swing runs along the plane is a coin toss.
            swing = Vector3.Cross(normal, axis).normalized * (Random.value < 0.5f ? 1f : -1f);
            source = "blow";
        }

        internal static bool Fit(RestRig rig, Vector3 point, Vector3 normal, float lowest, float steepLift, out BodyCutPlan plan)
        {
            plan = default(BodyCutPlan);
            if (normal.sqrMagnitude < 1e-8f)
                return false;
            normal.Normalize();

            // Where the plane crosses the spine is the anatomy; where it does not, the
            // nearest point on the spine stands in. The lowest allowed position is lifted
            // further for steeply tilted cuts.
            float t;
            int seg;
            float along;
            Vector3 spineDir;
            if (rig.CrossesSpine(point, normal, out seg, out along))
            {
                float spineS = 0f;
                // Arc length from the first spine joint to the crossing. With segments of 0.4 and
                // 0.6 and a crossing halfway along segment 1, spineS is 0.7 of 1.0, so t is 0.7.
                for (int i = 0; i < seg; i++)
                    spineS += Vector3.Distance(rig.BodyRest[rig.Spine[i]], rig.BodyRest[rig.Spine[i + 1]]);
                spineS += along * Vector3.Distance(rig.BodyRest[rig.Spine[seg]], rig.BodyRest[rig.Spine[seg + 1]]);
                float spineLength = rig.SpineLength();
                // A spine of zero length has no arc, so the cut goes to its middle.
                t = spineLength > 1e-5f ? spineS / spineLength : 0.5f;
            }
            else
                t = rig.NearestSpineS(point);
            if (steepLift > 0f)
            {
                Vector3 d;
                rig.SpinePoint(Mathf.Clamp01(t), out d);
                // The normal's sign is not settled yet, so the angle is folded into 0..90 degrees.
                float tilt = Vector3.Angle(normal, d);
                if (tilt > 90f)
                    tilt = 180f - tilt;
                // With a steepLift of 0.3 and a tilt of 45 degrees, the lowest allowed position
                // rises by 0.15.
                lowest += steepLift * (tilt / 90f);
            }
            // The floor is applied first and the range last, so a floor above HighestS still ends
            // at 0.92.
            t = Mathf.Clamp(Mathf.Max(t, lowest), LowestS, HighestS);
            Vector3 mid = rig.SpinePoint(t, out spineDir);
            // From here the normal points up the spine, toward the head. The side test below
            // depends on this.
            if (Vector3.Dot(normal, spineDir) < 0f)
                normal = -normal;
            // A steep cut near the last spine joint is moved 0.04 below the neck's arc position.
            // This needs at least three spine joints.
            if (rig.Spine.Length >= 3 && Vector3.Angle(normal, spineDir) > SteepOnTorso)
            {
                float arcAtNeck = rig.SpineArcS(rig.Spine.Length - 2);
                if (t > arcAtNeck - 0.02f)
                {
                    t = Mathf.Max(LowestS, arcAtNeck - 0.04f);
                    mid = rig.SpinePoint(t, out spineDir);
                    if (Vector3.Dot(normal, spineDir) < 0f)
                        normal = -normal;
                }
            }

            // The tilt against the spine is capped so the split stays a cut across the body.
            float maxTilt = Mathf.Clamp(DmConfig.BodyCutMaxTilt.Value, 0f, 75f);
            float spineTilt = Vector3.Angle(normal, spineDir);
            if (spineTilt > maxTilt)
            {
                // Rotated by the excess angle only, so the result sits exactly at maxTilt.
                normal = Vector3.RotateTowards(normal, spineDir, (spineTilt - maxTilt) * Mathf.Deg2Rad, 0f).normalized;
                spineTilt = maxTilt;
            }

            // Reject a cut that does not leave the root body on one side and the head on
            // the other.
            Vector3 rootPos = rig.BodyRest[rig.RootBody];
            Vector3 headPos = rig.BodyRest[rig.HeadBody];
            // The root must be strictly behind the plane and the head strictly in front. A joint
            // lying on the plane rejects the cut.
            if (Vector3.Dot(normal, rootPos - mid) >= 0f || Vector3.Dot(normal, headPos - mid) <= 0f)
                return false;

            plan.Point = mid;
            plan.Normal = normal;
            plan.SpineS = t;
            plan.Tilt = spineTilt;
            return true;
        }

        // dm_cut's form: a wish instead of a hit's geometry - turn and slant
        // of a cut at that height along the spine.
        internal static bool Command(RestRig rig, float slant, float turn, float height, out BodyCutPlan plan)
        {
            Vector3 spineDir;
            // The slant is applied about forward first and the turn about up second, and only then
            // is the result mapped from up onto the spine. Fit clamps and flips the normal again.
            Vector3 mid = rig.SpinePoint(Mathf.Clamp(height, LowestS, HighestS), out spineDir);
            Vector3 normal = Quaternion.FromToRotation(Vector3.up, spineDir)
                * (Quaternion.AngleAxis(turn, Vector3.up)
                    * (Quaternion.AngleAxis(slant, Vector3.forward) * Vector3.up));
            if (!Fit(rig, mid, normal, LowestS, 0f, out plan))
                return false;
            // This is a zero vector when the normal is parallel to forward.
            plan.Swing = Vector3.Cross(plan.Normal, Vector3.forward).normalized;
            plan.Source = "command";
            return true;
        }
    }
}
