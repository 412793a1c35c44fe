// The stand-in game session's world: ground, network, prefabs built from one humanoid rig, the local player, the plugin.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using BepInEx.Bootstrap;
using Unity.Collections;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Example
{
    /// <summary>
    /// Builds the scene once, in order: game singletons on one object, a ground slab, inactive
    /// prefab templates registered with ZNetScene, the local player with its camera, then the
    /// plugin.
    /// </summary>
    public sealed class World
    {
        // Bone, parent, offset from the parent, and whether a ragdoll gives it a body.
        private static readonly (string Bone, string Parent, Vector3 Offset, bool Body)[] Rig =
        {
            ("Hips", null, new Vector3(0f, 1.0f, 0f), true),
            ("Spine", "Hips", new Vector3(0f, 0.15f, 0f), false),
            ("Spine1", "Spine", new Vector3(0f, 0.2f, 0f), true),
            ("Neck", "Spine1", new Vector3(0f, 0.25f, 0f), false),
            ("Head", "Neck", new Vector3(0f, 0.1f, 0f), true),
            ("LeftArm", "Spine1", new Vector3(-0.2f, 0.2f, 0f), true),
            ("LeftForeArm", "LeftArm", new Vector3(-0.3f, 0f, 0f), true),
            ("LeftHand", "LeftForeArm", new Vector3(-0.25f, 0f, 0f), false),
            ("RightArm", "Spine1", new Vector3(0.2f, 0.2f, 0f), true),
            ("RightForeArm", "RightArm", new Vector3(0.3f, 0f, 0f), true),
            ("RightHand", "RightForeArm", new Vector3(0.25f, 0f, 0f), false),
            ("LeftUpLeg", "Hips", new Vector3(-0.12f, -0.05f, 0f), true),
            ("LeftLeg", "LeftUpLeg", new Vector3(0f, -0.45f, 0f), true),
            ("RightUpLeg", "Hips", new Vector3(0.12f, -0.05f, 0f), true),
            ("RightLeg", "RightUpLeg", new Vector3(0f, -0.45f, 0f), true),
        };

        /// <summary>
        /// Owner id for ZDOs that should belong to another peer, used by Session's peer spawns and
        /// AddPeerPlayer.
        /// </summary>
        public const long PeerSession = 2L;

        public readonly Terminal Console;
        public readonly Player Player;
        public readonly Camera Camera;
        private readonly Transform prefabRoot;

        public World(bool bloodPack)
        {
            // ZNetScene must exist before any prefab is built, since Creature, Ragdoll and Sword
            // add to ZNetScene.instance.m_prefabs.
            var main = new GameObject("_GameMain");
            main.AddComponent<ZNet>();
            main.AddComponent<ZNetScene>();
            main.AddComponent<Game>();
            main.AddComponent<Hud>();
            Console = main.AddComponent<global::Console>();

            var ground = new GameObject("Ground");
            ground.layer = LayerMask.NameToLayer("terrain");
            var box = ground.AddComponent<BoxCollider>();
            box.size = new Vector3(400f, 1f, 400f);
            // With height 1 and centre -0.5, the slab's top face lies at y = 0.
            box.center = new Vector3(0f, -0.5f, 0f);

            // Templates under this inactive holder stay inactive, while Instantiate copies made
            // without a parent come out active.
            var prefabs = new GameObject("Prefabs");
            prefabs.SetActive(false);
            prefabRoot = prefabs.transform;
            // Ragdolls come first because each creature's death effect refers to one; Draugr
            // meshes stay CPU-readable, Troll meshes do not, and Charred_Melee has no ragdoll.
            GameObject draugrRagdoll = Ragdoll("Draugr_ragdoll", true);
            GameObject trollRagdoll = Ragdoll("Troll_ragdoll", false);
            Creature("Draugr", "$enemy_draugr", draugrRagdoll, true);
            Creature("Troll", "$enemy_troll", trollRagdoll, false);
            Creature("Charred_Melee", "$enemy_charred_melee", null, true);
            Sword();
            // Keys are the display names without their leading '$'.
            Localization.instance.m_translations["enemy_draugr"] = "Draugr";
            Localization.instance.m_translations["enemy_troll"] = "Troll";
            Localization.instance.m_translations["enemy_charred_melee"] = "Charred Warrior";

            Player = MakePlayer();
            Camera = Player.GetComponentInChildren<Camera>();

            // The blood pack is registered before the plugin loads so it already exists then; the
            // frame afterwards runs the plugin's Start.
            if (bloodPack)
                BloodPack.Register();
            Chainloader.LoadPlugins(typeof(Dismemberment.Plugin).Assembly);
            UnityHost.RunFrame();
        }

        public GameObject Prefab(string name)
        {
            return ZNetScene.instance.GetPrefab(name);
        }

        // ---- the rig ------------------------------------------------------------------------

        private static Dictionary<string, Transform> Bones(Transform armature)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (var b in Rig)
            {
                var go = new GameObject(b.Bone);
                // Each Rig entry follows its parent, so bones already holds the parent when a
                // child looks it up; Hips hangs off the armature.
                go.transform.SetParent(b.Parent == null ? armature : bones[b.Parent], false);
                go.transform.localPosition = b.Offset;
                bones[b.Bone] = go.transform;
            }
            return bones;
        }

        // A "Visual" child with a box per bone, each skinned to its bone.
        private static Transform Visual(Transform root, bool readable, out Dictionary<string, Transform> bones)
        {
            var visual = new GameObject("Visual");
            visual.transform.SetParent(root, false);
            var armature = new GameObject("Armature");
            armature.transform.SetParent(visual.transform, false);
            bones = Bones(armature.transform);

            var body = new GameObject("Body");
            body.transform.SetParent(visual.transform, false);
            var skin = body.AddComponent<SkinnedMeshRenderer>();
            var boneArray = new Transform[Rig.Length];
            // The array follows Rig order, so a bone's skin index equals its Rig index, which
            // SkinMesh writes as the weight's boneIndex.
            for (int i = 0; i < Rig.Length; i++)
                boneArray[i] = bones[Rig[i].Bone];
            skin.bones = boneArray;
            skin.rootBone = bones["Hips"];
            skin.sharedMesh = SkinMesh(root.name, boneArray, body.transform, readable);
            skin.sharedMaterials = new[] { new Material(Shader.Find("Standard")) { name = root.name + "_mat" } };
            skin.localBounds = skin.sharedMesh.bounds;

            var lod = visual.AddComponent<LODGroup>();
            // One LOD level holding the skin, culled below 10% of screen height.
            lod.SetLODs(new[] { new LOD(0.1f, new Renderer[] { skin }) });
            return visual.transform;
        }

        private static Mesh SkinMesh(string name, Transform[] bones, Transform space, bool readable)
        {
            var vertices = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var triangles = new List<int>();
            var counts = new List<byte>();
            var weights = new List<BoneWeight1>();
            for (int b = 0; b < bones.Length; b++)
            {
                Transform bone = bones[b];
                Vector3 start = space.InverseTransformPoint(bone.position);
                // A box spans a bone to its first child; a leaf gets 0.15 m more along the line
                // from its parent. E.g. Neck at height 1.6 and Head at 1.7 give Head a box from
                // 1.7 to 1.85.
                Vector3 end = bone.childCount > 0
                    ? space.InverseTransformPoint(bone.GetChild(0).position)
                    : start + (start - space.InverseTransformPoint(bone.parent.position)).normalized * 0.15f;
                // Hips, Spine and Spine1 get half-widths of 0.16 m; every other bone gets 0.06 m.
                float thick = bone.name.StartsWith("Spine", StringComparison.Ordinal) || bone.name == "Hips" ? 0.16f : 0.06f;
                AddBox(start, end, thick, b, vertices, normals, uvs, triangles, counts, weights);
            }
            var mesh = new Mesh { name = name + "_body" };
            mesh.SetVertices(vertices);
            mesh.SetNormals(normals);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(triangles, 0);
            var bindposes = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++)
                bindposes[i] = bones[i].worldToLocalMatrix * space.localToWorldMatrix;
            mesh.bindposes = bindposes;
            // counts has one entry per vertex (always 1) and weights is the flat list they index,
            // the layout SetBoneWeights takes.
            var perVertex = new NativeArray<byte>(counts.ToArray(), Allocator.Temp);
            var all = new NativeArray<BoneWeight1>(weights.ToArray(), Allocator.Temp);
            mesh.SetBoneWeights(perVertex, all);
            mesh.RecalculateBounds();
            // UploadMeshData(true) drops the CPU copy, so script can no longer read these meshes'
            // vertices.
            if (!readable)
                mesh.UploadMeshData(true);
            return mesh;
        }

        // A box around the segment start-end: 6 faces of 4 vertices, all on one bone.
        private static void AddBox(Vector3 start, Vector3 end, float thick, int bone, List<Vector3> vertices, List<Vector3> normals,
            List<Vector2> uvs, List<int> triangles, List<byte> counts, List<BoneWeight1> weights)
        {
            Vector3 axis = (end - start).normalized;
            // For a nearly vertical segment, forward replaces up as reference so the cross product
            // cannot collapse to zero.
            Vector3 side = Vector3.Cross(axis, Mathf.Abs(axis.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
            Vector3 up = Vector3.Cross(side, axis).normalized;
            Vector3 centre = (start + end) * 0.5f;
            // Half extents: half the segment length plus 0.02 m along it, so neighbouring boxes
            // overlap, and thick on both other axes.
            Vector3[] half = { axis * ((end - start).magnitude * 0.5f + 0.02f), side * thick, up * thick };
            for (int f = 0; f < 6; f++)
            {
                // f / 2 picks the face's axis (0 segment, 1 side, 2 up) and f % 2 its sign; e.g. f
                // = 3 is the -side face.
                Vector3 n = half[f / 2] * (f % 2 == 0 ? 1f : -1f);
                Vector3 a = half[(f / 2 + 1) % 3], c = half[(f / 2 + 2) % 3];
                // Swapping the in-face axes on negative faces keeps each face's triangle normal
                // along n, outward under Unity's clockwise front faces.
                if (f % 2 == 1)
                    (a, c) = (c, a);
                int first = vertices.Count;
                Vector3[] corners = { n - a - c, n + a - c, n + a + c, n - a + c };
                for (int k = 0; k < 4; k++)
                {
                    vertices.Add(centre + corners[k]);
                    normals.Add(n.normalized);
                    // Corners 0 to 3 get UVs (0,0), (1,0), (1,1), (0,1).
                    uvs.Add(new Vector2(k == 1 || k == 2 ? 1f : 0f, k >= 2 ? 1f : 0f));
                    counts.Add(1);
                    weights.Add(new BoneWeight1 { boneIndex = bone, weight = 1f });
                }
                triangles.AddRange(new[] { first, first + 2, first + 1, first, first + 3, first + 2 });
            }
        }

        // ---- prefabs ------------------------------------------------------------------------

        // A character's root: network view, capsule and the skinned rig.
        private static GameObject Body(string name, Transform parent, bool readable, out Dictionary<string, Transform> bones)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);
            root.layer = LayerMask.NameToLayer("character");
            root.AddComponent<ZNetView>();
            var capsule = root.AddComponent<CapsuleCollider>();
            // The capsule spans y = 0 to 2 with radius 0.4, standing on the root's origin.
            capsule.center = new Vector3(0f, 1f, 0f);
            capsule.height = 2f;
            capsule.radius = 0.4f;
            Visual(root.transform, readable, out bones);
            return root;
        }

        private GameObject Creature(string name, string displayName, GameObject ragdoll, bool readable)
        {
            GameObject root = Body(name, prefabRoot, readable, out _);
            root.AddComponent<CharacterDrop>();
            var character = root.AddComponent<Character>();
            character.m_name = displayName;
            // With no ragdoll the character's death effects are left as they are.
            if (ragdoll != null)
                character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll } };
            ZNetScene.instance.m_prefabs.Add(root);
            return root;
        }

        private GameObject Ragdoll(string name, bool readable)
        {
            var root = new GameObject(name);
            root.transform.SetParent(prefabRoot, false);
            root.AddComponent<ZNetView>();
            Visual(root.transform, readable, out Dictionary<string, Transform> bones);
            // Only bones marked Body get physics, in Rig order, so a parent's Rigidbody exists
            // before a child searches for it.
            foreach (var b in Rig)
            {
                if (!b.Body)
                    continue;
                Transform bone = bones[b.Bone];
                bone.gameObject.layer = LayerMask.NameToLayer("Default");
                var body = bone.gameObject.AddComponent<Rigidbody>();
                // Hips and Spine1 are the heavy core: 10 kg and radius 0.16, against 3 kg and 0.07
                // for the rest.
                body.mass = b.Bone == "Hips" || b.Bone == "Spine1" ? 10f : 3f;
                var capsule = bone.gameObject.AddComponent<CapsuleCollider>();
                Transform child = bone.childCount > 0 ? bone.GetChild(0) : null;
                // E.g. LeftForeArm's child sits at (-0.25, 0, 0): length 0.25, height 0.25 + 2 ×
                // 0.07 = 0.39, centre (-0.125, 0, 0); a leaf gets length 0.2 and centre zero.
                float length = child != null ? child.localPosition.magnitude : 0.2f;
                capsule.radius = b.Bone == "Hips" || b.Bone == "Spine1" ? 0.16f : 0.07f;
                capsule.height = length + capsule.radius * 2f;
                capsule.center = child != null ? child.localPosition * 0.5f : Vector3.zero;
                // Direction 1 is Y and 0 is X: X only when the child lies more sideways than up or
                // down, as along the arms.
                capsule.direction = child == null || Mathf.Abs(child.localPosition.y) > Mathf.Abs(child.localPosition.x) ? 1 : 0;
                // The root Hips gets no joint; the walk up skips bodiless bones, so Head joins
                // Spine1 past Neck, and Spine1 joins Hips past Spine.
                if (b.Parent != null)
                {
                    Transform parent = bone.parent;
                    while (parent.GetComponent<Rigidbody>() == null)
                        parent = parent.parent;
                    bone.gameObject.AddComponent<CharacterJoint>().connectedBody = parent.GetComponent<Rigidbody>();
                }
            }
            root.AddComponent<global::Ragdoll>();
            ZNetScene.instance.m_prefabs.Add(root);
            return root;
        }

        // A blade whose trail joints run from the grip to the tip.
        private void Sword()
        {
            var sword = new GameObject("SwordIron");
            sword.transform.SetParent(prefabRoot, false);
            var trail = sword.AddComponent<MeleeWeaponTrail>();
            trail._base = new GameObject("_base").transform;
            trail._base.SetParent(sword.transform, false);
            trail._tip = new GameObject("_tip").transform;
            trail._tip.SetParent(sword.transform, false);
            // The trail runs from _base at the sword's origin to _tip 0.9 m along its local X.
            trail._tip.localPosition = new Vector3(0.9f, 0f, 0f);
            ZNetScene.instance.m_prefabs.Add(sword);
        }

        private Player MakePlayer()
        {
            Player player = PlayerBody("Player");
            var eye = new GameObject("Camera");
            eye.transform.SetParent(player.transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            eye.AddComponent<Camera>();
            // The camera, 1.6 m above the feet, is a child of this player, which becomes
            // Player.m_localPlayer.
            global::Player.m_localPlayer = player;
            return player;
        }

        // Another peer's player, from the same rig, standing at the point; its ZDO is owned by that peer.
        public Player AddPeerPlayer(Vector3 at)
        {
            Player peer = PlayerBody("PeerPlayer");
            peer.m_playerName = "Peer";
            peer.transform.position = at;
            // Left at the scene root rather than under Prefabs, so it is active at once.
            peer.GetComponent<ZNetView>().GetZDO().SetOwner(PeerSession);
            return peer;
        }

        private static Player PlayerBody(string name)
        {
            GameObject root = Body(name, null, true, out Dictionary<string, Transform> bones);
            var vis = root.AddComponent<VisEquipment>();
            // The bone map lets VisEquipment use the rig's hand bones.
            vis.m_rightHand = bones["RightHand"];
            vis.m_leftHand = bones["LeftHand"];
            root.AddComponent<ZSyncAnimation>();
            return root.AddComponent<Player>();
        }
    }
}
