using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    // What the ragdoll is MADE OF, read from the prefab before anything else touches it: every
    // node, its rest pose, its parent; and the bodies, their rest positions, their joints, with the
    // root and the head and the axis that runs between them picked from the joint graph.
    //
    // A value computed once from the prefab is right BECAUSE the prefab has not moved yet, which is
    // why it is safe to read the prefab and unsafe to read the model a tick later.
    internal sealed class RestRig
    {
        internal string Name;
        internal Transform PrefabRoot;
        internal int[] BodyNode;
        internal Vector3[] BodyRest;
        internal int[] BodyParent;
        internal int[] Spine;
        internal float Size;

        internal readonly List<Transform> Nodes = new List<Transform>();
        internal readonly List<Matrix4x4> Rest = new List<Matrix4x4>();
        internal readonly List<int> Parent = new List<int>();

        internal int RootBody = -1;
        internal int HeadBody = -1;

        static readonly Dictionary<GameObject, RestRig> Cache = new Dictionary<GameObject, RestRig>();
        static readonly HashSet<GameObject> Failed = new HashSet<GameObject>();

        internal static RestRig For(GameObject ragdollPrefab)
        {
            // A null prefab is not recorded as failed.
            if (ragdollPrefab == null)
            {
                return null;
            }
            RestRig cached;
            if (Cache.TryGetValue(ragdollPrefab, out cached))
            {
                return cached;
            }
            if (Failed.Contains(ragdollPrefab))
            {
                return null;
            }
            try
            {
                cached = Build(ragdollPrefab);
            }
            catch (Exception ex)
            {
                // Keyed by prefab name, so each name logs at most once.
                Plugin.LogOnce("restrig-" + ragdollPrefab.name,
                               "Dismemberment: reading ragdoll '" + ragdollPrefab.name + "' threw (" + ex.Message + "); " +
                               "it gets joint severs only.");
                cached = null;
            }
            if (cached == null)
            {
                // A prefab that cannot be read is remembered, so Build is not retried on every
                // call until ClearCache.
                Failed.Add(ragdollPrefab);
                return null;
            }
            Cache[ragdollPrefab] = cached;
            return cached;
        }

        // Called when Valheim's own objects are destroyed underneath us. Transforms die with the
        // Game scene; a rig holding one would read destroyed objects afterwards.
        internal static void ClearCache()
        {
            Cache.Clear();
            Failed.Clear();
        }

        static RestRig Build(GameObject prefab)
        {
            RestRig rig = new RestRig { Name = prefab.name, PrefabRoot = prefab.transform };

            // ---- the node tree, as a prefab-ROOT basis -------------------------------------
            Matrix4x4 toRoot = prefab.transform.worldToLocalMatrix;
            // Nodes, Rest and Parent are filled in step, so one index names the same node in all
            // three.
            Walk(rig, prefab.transform, -1, toRoot);

            Dictionary<Transform, int> nodeOf = new Dictionary<Transform, int>();
            for (int i = 0; i < rig.Nodes.Count; i++)
            {
                nodeOf[rig.Nodes[i]] = i;
            }

            // ---- the body graph ------------------------------------------------------------
            Rigidbody[] bodies = prefab.GetComponentsInChildren<Rigidbody>(true);
            int count = bodies.Length;
            // Fewer than three bodies yields no rig, and the prefab is recorded as failed.
            if (count < 3)
            {
                return null;
            }
            rig.BodyNode = new int[count];
            rig.BodyRest = new Vector3[count];
            rig.BodyParent = new int[count];
            Dictionary<Rigidbody, int> bodyOf = new Dictionary<Rigidbody, int>();

            for (int b = 0; b < count; b++)
            {
                bodyOf[bodies[b]] = b;
                int nodeIndex;
                if (!nodeOf.TryGetValue(bodies[b].transform, out nodeIndex))
                {
                    // BodyNode indexes Nodes, so every body must sit in the walked tree.
                    return null;
                }
                rig.BodyNode[b] = nodeIndex;
                // Where the BODY is, which is its collider's centre, not its pivot. A pelvis whose
                // joint is at its bottom and whose mass is not is exactly the kind of body where the
                // two disagree, and the severed piece must hang from where the real one placed it.
                rig.BodyRest[b] = rig.Rest[nodeIndex].MultiplyPoint3x4(ColliderCentre(bodies[b].gameObject));
            }

            for (int b = 0; b < count; b++)
            {
                rig.BodyParent[b] = -1;
                Joint joint = bodies[b].GetComponent<Joint>();
                int parentBody;
                // Only a joint connected to another body of this prefab gives a parent. A joint to
                // the world, or to an outside body, leaves -1 and makes the body a root candidate.
                // Only the first Joint on the body is read.
                if (joint != null && joint.connectedBody != null && bodyOf.TryGetValue(joint.connectedBody, out parentBody))
                {
                    rig.BodyParent[b] = parentBody;
                }
            }

            // ---- the root: the active parentless body nearest the prefab root ----------------
            float best = float.MaxValue;
            for (int b = 0; b < count; b++)
            {
                // Bodies under an inactive object never become the root.
                if (rig.BodyParent[b] < 0 && ActiveChain(bodies[b].transform, prefab.transform))
                {
                    // This is the squared distance from the prefab root's origin, not a height.
                    // Ties keep the first body found.
                    float height = rig.BodyRest[b].sqrMagnitude;
                    if (height < best)
                    {
                        best = height;
                        rig.RootBody = b;
                    }
                }
            }
            if (rig.RootBody < 0)
            {
                return null;
            }

            // ---- the spine: root to the head, or else to the body furthest from the root -----
            // Among every body below the root, prefer anything named like a head; otherwise take
            // whichever body lies furthest from the root. Ties fall to the first one found.
            int head = -1;
            float bestReach = -1f;
            for (int b = 0; b < count; b++)
            {
                if (b == rig.RootBody || !Descends(rig, b, rig.RootBody))
                {
                    continue;
                }
                bool namedHead = bodies[b].name.IndexOf("head", StringComparison.OrdinalIgnoreCase) >= 0;
                // A head never loses to a chain that merely reaches further.
                float reach = (rig.BodyRest[b] - rig.BodyRest[rig.RootBody]).sqrMagnitude + (namedHead ? 1000000f : 0f);
                if (reach > bestReach)
                {
                    bestReach = reach;
                    head = b;
                }
            }
            if (head < 0)
            {
                return null;
            }
            rig.HeadBody = head;

            List<int> spine = new List<int>();
            for (int body = rig.HeadBody; body >= 0; body = rig.BodyParent[body])
            {
                spine.Add(body);
            }
            spine.Reverse();
            // Spine[0] is the root and the last entry is the head, with at least two entries.
            if (spine.Count < 2 || spine[0] != rig.RootBody)
            {
                return null;
            }
            rig.Spine = spine.ToArray();

            Bounds bounds = new Bounds(rig.BodyRest[rig.RootBody], Vector3.zero);
            for (int b = 0; b < count; b++)
            {
                bounds.Encapsulate(rig.BodyRest[b]);
            }
            // Size is the longest side of the box around the body centres, never below 0.3.
            // Centres spanning 1.8 by 0.5 by 0.4 give 1.8.
            rig.Size = Mathf.Max(0.3f, Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z)));
            return rig;
        }

        static Vector3 ColliderCentre(GameObject body)
        {
            Collider[] colliders = body.GetComponents<Collider>();
            Vector3 sum = Vector3.zero;
            int n = 0;
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null || collider.isTrigger)
                {
                    continue;
                }
                CapsuleCollider cap = collider as CapsuleCollider;
                BoxCollider box = collider as BoxCollider;
                SphereCollider sphere = collider as SphereCollider;
                MeshCollider mesh = collider as MeshCollider;
                if (cap != null)
                {
                    sum += cap.center;
                }
                else if (box != null)
                {
                    sum += box.center;
                }
                else if (sphere != null)
                {
                    sum += sphere.center;
                }
                else if (mesh != null && mesh.sharedMesh != null)
                {
                    sum += mesh.sharedMesh.bounds.center;
                }
                else
                {
                    continue;
                }
                n++;
            }
            // Trigger colliders are skipped. A body with no usable collider falls back to its
            // pivot.
            return n > 0 ? sum / n : Vector3.zero;
        }

        static void Walk(RestRig rig, Transform node, int parent, Matrix4x4 toRoot)
        {
            int index = rig.Nodes.Count;
            rig.Nodes.Add(node);
            // Each node's pose is stored relative to the prefab root, so the prefab's own world
            // placement drops out and the root node gets the identity.
            rig.Rest.Add(toRoot * node.localToWorldMatrix);
            rig.Parent.Add(parent);
            for (int c = 0; c < node.childCount; c++)
            {
                Walk(rig, node.GetChild(c), index, toRoot);
            }
        }

        static bool Descends(RestRig rig, int body, int ancestor)
        {
            for (int up = body; up >= 0; up = rig.BodyParent[up])
            {
                if (up == ancestor)
                {
                    return true;
                }
            }
            return false;
        }

        static bool ActiveChain(Transform t, Transform root)
        {
            while (t != null)
            {
                if (!t.gameObject.activeSelf)
                {
                    return false;
                }
                if (t == root)
                {
                    return true;
                }
                t = t.parent;
            }
            return true;
        }

        // ---- binding -----------------------------------------------------------------------

        // An instance's transform for every node this rig owns, in node order, by index-matching
        // under nodes who themselves matched. A child whose name differs is left null, and so is
        // everything below it.
        internal Transform[] Bind(Transform instanceRoot)
        {
            Transform[] result = new Transform[Nodes.Count];
            int cursor = 0;
            BindWalk(instanceRoot, PrefabRoot, result, ref cursor);
            return result;
        }

        void BindWalk(Transform instance, Transform prefab, Transform[] result, ref int cursor)
        {
            // The cursor advances even for a null instance. Every index in the result therefore
            // matches the same index in Nodes, which holds only because this walk and Walk both
            // visit the prefab depth-first in child order.
            result[cursor++] = instance;
            for (int c = 0; c < prefab.childCount; c++)
            {
                // The child at the same index must carry the same name. Extra instance children
                // are ignored.
                Transform inst = instance != null && c < instance.childCount ? instance.GetChild(c) : null;
                if (inst != null && inst.name != prefab.GetChild(c).name)
                {
                    inst = null;
                }
                BindWalk(inst, prefab.GetChild(c), result, ref cursor);
            }
        }

        // ---- queries used by the severing code ---------------------------------------------

        // Where a FLAT cut crosses the spine, and at what fraction along that segment. The spine
        // AXIS is straight line segments between bodies.
        //
        // Returns the segment and the fraction; a plane that crosses no segment returns false.
        internal bool CrossesSpine(Vector3 point, Vector3 normal, out int segment, out float t)
        {
            segment = -1;
            t = 0f;
            for (int i = 0; i + 1 < Spine.Length; i++)
            {
                float a = Vector3.Dot(normal, BodyRest[Spine[i]] - point);
                float b = Vector3.Dot(normal, BodyRest[Spine[i + 1]] - point);
                if ((a < 0f) != (b < 0f))
                {
                    segment = i;
                    // The fraction is where the plane's signed distance reaches zero. With a = 0.3
                    // and b = -0.1 it is 0.3 / 0.4 = 0.75. A point exactly on the plane counts as
                    // the non-negative side.
                    t = Mathf.Abs(a - b) > 1e-6f ? a / (a - b) : 0.5f;
                    return true;
                }
            }
            return false;
        }

        // Point and tangent at arc-length fraction s along the rest-pose spine.
        internal Vector3 SpinePoint(float s, out Vector3 tangent)
        {
            float total = SpineLength();
            float target = Mathf.Clamp01(s) * total;
            float walked = 0f;
            for (int i = 0; i + 1 < Spine.Length; i++)
            {
                Vector3 a = BodyRest[Spine[i]];
                Vector3 b = BodyRest[Spine[i + 1]];
                float segment = Vector3.Distance(a, b);
                // The last segment also takes any target that rounding pushed past the end. Its
                // fraction is clamped.
                if (walked + segment >= target || i + 2 == Spine.Length)
                {
                    // A zero-length segment yields its start point with an up tangent.
                    tangent = segment > 1e-5f ? (b - a) / segment : Vector3.up;
                    float t = segment > 1e-5f ? Mathf.Clamp01((target - walked) / segment) : 0f;
                    return Vector3.Lerp(a, b, t);
                }
                walked += segment;
            }
            // Only reached with a spine shorter than two entries, which Build never produces.
            tangent = Vector3.up;
            return BodyRest[Spine[0]];
        }

        internal float NearestSpineS(Vector3 p)
        {
            float total = SpineLength();
            if (total < 1e-5f)
            {
                return 0f;
            }
            float best = float.MaxValue;
            float bestS = 0f;
            float walked = 0f;
            for (int i = 0; i + 1 < Spine.Length; i++)
            {
                Vector3 a = BodyRest[Spine[i]];
                Vector3 ab = BodyRest[Spine[i + 1]] - a;
                float len = ab.magnitude;
                // The projection is clamped to the segment's ends.
                float t = len > 1e-5f ? Mathf.Clamp01(Vector3.Dot(p - a, ab) / (len * len)) : 0f;
                float d = (a + ab * t - p).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    // This is the same arc-length fraction SpinePoint takes, so SpinePoint of this
                    // value returns the nearest spine point.
                    bestS = (walked + t * len) / total;
                }
                walked += len;
            }
            return bestS;
        }

        // True when `body` is `top` or hangs below it in the joint graph.
        internal bool InSubtree(int body, int top)
        {
            for (int up = body; up >= 0; up = BodyParent[up])
            {
                if (up == top)
                {
                    return true;
                }
            }
            return false;
        }

        // Where the torso joint at Spine[spineIndex] sits along the rig's OWN arc length, in [0,1].
        // The answer is measured on the rig and never taken from the joint.
        internal float SpineArcS(int spineIndex)
        {
            float total = SpineLength();
            if (total < 1e-5f)
            {
                return 0f;
            }
            float walked = 0f;
            // With segments of 0.3 and 0.5, index 1 gives 0.3 / 0.8 = 0.375. Index 0 gives 0, and
            // any index at or past the last body gives 1.
            for (int i = 0; i < spineIndex && i + 1 < Spine.Length; i++)
            {
                walked += Vector3.Distance(BodyRest[Spine[i]], BodyRest[Spine[i + 1]]);
            }
            return walked / total;
        }

        internal float SpineLength()
        {
            float total = 0f;
            for (int i = 0; i + 1 < Spine.Length; i++)
            {
                total += Vector3.Distance(BodyRest[Spine[i]], BodyRest[Spine[i + 1]]);
            }
            return total;
        }
    }
}
