/*
 * Places wound quads on a character's bones and builds the materials they draw with. The public
 * entry points each work out a world point and direction and then call AddAt. AddAt gets or
 * creates the character's WoundCarrier, asks SurfaceLocator for a spot on a bone, and hands that
 * spot to AddWound. AddWound sizes and orients the quad, recycles or creates it under a
 * per-creature cap, and poses it parented to the bone, keeping a bone-local copy of its pose so
 * CreateOnBone can redraw it on a corpse. EnsureMaterials builds the materials lazily from the
 * Blood FX bundle or from a code-drawn fallback, and rebuilds them when the source changes.
 * Carriers live in a list and an instance-ID map that Unregister and PruneRegistry keep in step.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    /// <summary>
    /// The wound mark system.
    /// </summary>
    internal static class WoundMarks
    {
        /// <summary>
        /// Sizes all six material arrays and bounds the bundle decal loop to BloodDecal_01 through
        /// BloodDecal_04.
        /// </summary>
        internal const int MaxVariants = 4;

        static Mesh quadMesh;
        static bool materialsBuilt;
        /// <summary>
        /// Remembers which source filled the active arrays, so EnsureMaterials rebuilds when the
        /// pack setting or bundle availability changes.
        /// </summary>
        static bool builtForPack;
        static bool materialsFromPack;
        /// <summary>
        /// Number of usable leading entries in CutMats, DeepMats and CoreMats. The fallback sets it
        /// to 1 because all its slots share one material.
        /// </summary>
        static int variantCount;
        static bool fallbackLogged;
        /// <summary>
        /// Bundle loading is attempted once, and again only if the loaded pack materials were
        /// destroyed.
        /// </summary>
        static bool packTried;
        /// <summary>
        /// Pack arrays are filled densely, so indices below this count hold the loaded sets.
        /// </summary>
        static int packVariants;
        static Material fallbackCut;
        static Material fallbackDeep;
        static Material fallbackCore;
        /// <summary>
        /// One shared property block, cleared before each use and then applied to a renderer.
        /// </summary>
        static MaterialPropertyBlock block;
        /// <summary>
        /// Counts only quads made through CreateOnBone.
        /// </summary>
        internal static int CorpseWoundsMade;

        /// <summary>
        /// True only when the last EnsureMaterials call chose bundle materials.
        /// </summary>
        internal static bool UsingPack { get { return materialsFromPack; } }

        // ---------------------------------------------------------------- public entry points

        internal static bool AddFromHit(Character character, PrefabInfo info, HitData hit, WoundTier tier, string path)
        {
            Vector3 point = HitPoint(character, hit);
            Vector3 dir = hit.m_dir;
            // A zero-length hit direction is replaced by the character's forward, so
            // SurfaceLocator and Orientation get a usable direction.
            if (dir.sqrMagnitude < 0.000001f) dir = character.transform.forward;
            return AddAt(character, info, point, dir, tier, path);
        }

        /// <summary>
        /// Returns false without adding anything when no carrier can be had (null character) or
        /// when SurfaceLocator finds no bone surface.
        /// </summary>
        internal static bool AddAt(Character character, PrefabInfo info, Vector3 point, Vector3 dir, WoundTier tier, string path)
        {
            WoundCarrier carrier = CarrierFor(character, info, true);
            if (carrier == null) return false;
            if (!SurfaceLocator.Locate(carrier, point, dir, out SurfaceHit surface)) return false;
            AddWound(carrier, surface, dir, tier);
            // BoneNames is indexed by the same bone index SurfaceLocator returned. The text says
            // "estimated" when the hit was not on the skin.
            if (Plugin.LogEvents)
                Plugin.Event("wound " + info.Name + " " + tier + " bone=" + carrier.BoneNames[surface.Bone] +
                             (surface.OnSkin ? " skin" : " estimated") + " path=" + path +
                             " count=" + carrier.Wounds.Count);
            return true;
        }

        internal static bool AddRandom(Character character, PrefabInfo info, WoundTier tier)
        {
            WoundCarrier carrier = CarrierFor(character, info, true);
            // A carrier with no bones cannot host a wound, so Random.Range is never called with an
            // empty range.
            if (carrier == null || carrier.Bones.Length == 0) return false;
            Transform bone = carrier.Bones[Random.Range(0, carrier.Bones.Length)];
            // Picks a point 0.4 units from a random bone's centre, then aims back at that centre,
            // so the locator searches inward toward the bone.
            Vector3 point = bone.position + Random.onUnitSphere * 0.4f;
            return AddAt(character, info, point, bone.position - point, tier, "command");
        }

        internal static bool AddFacingCamera(Character character, PrefabInfo info, WoundTier tier)
        {
            Camera camera = Utils.GetMainCamera();
            // Without a camera there is nothing to face, so the wound goes on a random bone
            // instead.
            if (camera == null) return AddRandom(character, info, tier);

            Vector3 cameraPos = camera.transform.position;
            Collider collider = character.GetComponent<Collider>();
            Vector3 center = character.GetCenterPoint();
            // Uses the collider point nearest the midpoint between camera and centre, which puts
            // the wound on the camera's side of the body.
            Vector3 point = collider != null
                ? collider.ClosestPoint(cameraPos + (center - cameraPos) * 0.5f)
                : center;
            // When the point ends up at the centre, as it does whenever there is no collider, it
            // is pushed toward the camera. For example, a radius of 0.5 gives 0.5 units and a
            // radius of 0.1 gives the 0.2 minimum.
            if ((point - center).sqrMagnitude < 0.000001f)
                point = center + (cameraPos - center).normalized * Mathf.Max(0.2f, character.GetRadius());
            return AddAt(character, info, point, (center - cameraPos).normalized, tier, "command");
        }

        /// <summary>
        /// Looks the carrier up by instance ID first. Passing create false makes this a pure lookup
        /// that returns null for characters never wounded.
        /// </summary>
        internal static WoundCarrier CarrierFor(Character character, PrefabInfo info, bool create)
        {
            if (character == null) return null;
            int id = character.GetInstanceID();
            // A destroyed carrier compares equal to null under Unity's equality, so a stale map
            // entry falls through to be replaced.
            if (CarrierByCharacter.TryGetValue(id, out WoundCarrier carrier) && carrier != null) return carrier;
            if (!create) return null;

            // Reuses a component already on the GameObject, so a character that dropped out of the
            // map does not get a second carrier.
            carrier = character.GetComponent<WoundCarrier>();
            if (carrier == null) carrier = character.gameObject.AddComponent<WoundCarrier>();
            if (carrier.Character == null) carrier.Character = character;
            // A null info falls back to CreatureTiers.InfoFor for this character.
            if (carrier.Info == null) carrier.Info = info != null ? info : CreatureTiers.InfoFor(character);
            if (!Carriers.Contains(carrier)) Carriers.Add(carrier);
            CarrierByCharacter[id] = carrier;
            // Builds the bone arrays now, so AddRandom can read Bones straight after this returns.
            SurfaceLocator.EnsureBones(carrier);
            return carrier;
        }

        internal static Vector3 HitPoint(Character character, HitData hit)
        {
            Vector3 point = hit.m_point;
            // A zero point counts as "no point", so a hit exactly at the world origin also lands
            // on the centre point.
            return point == Vector3.zero ? character.GetCenterPoint() : point;
        }

        internal static bool InView(Vector3 point)
        {
            Camera camera = Utils.GetMainCamera();
            if (camera == null) return false;
            float maxDist = DmConfig.WoundVisibleDistance.Value;
            // Compares squared distances; a visible distance of 20 allows a squared distance up to
            // 400.
            return (camera.transform.position - point).sqrMagnitude <= maxDist * maxDist;
        }

        internal static float CreatureScale(Character character)
        {
            float height = 1.8f;
            // If GetHeight throws, the 1.8 default applies and the scale comes out as 1.
            try { height = character.GetHeight(); } catch { }
            // Height relative to 1.8, clamped to 0.6 to 2.5. A height of 0.9 gives 0.5, raised to
            // 0.6; a height of 3.6 gives 2.0.
            return Mathf.Clamp(height / 1.8f, 0.6f, 2.5f);
        }

        // ---------------------------------------------------------------- wound creation

        static void AddWound(WoundCarrier carrier, SurfaceHit surface, Vector3 dir, WoundTier tier)
        {
            // Materials must exist first, because variantCount and the material arrays read below
            // come from EnsureMaterials.
            EnsureMaterials();
            Transform bone = carrier.Bones[surface.Bone];
            float cfg = DmConfig.WoundSizeMultiplier.Value;
            float scale = CreatureScale(carrier.Character);
            float length;
            float width;
            // A cut is long and thin at 35% width, while a deep cut is longer and wider at 55%. A
            // 0.2 cut on a creature of scale 2, with a multiplier of 1, ends at 0.4 by 0.14.
            if (tier == WoundTier.Cut)
            {
                length = Random.Range(0.16f, 0.24f);
                width = length * 0.35f;
            }
            else
            {
                length = Random.Range(0.26f, 0.38f);
                width = length * 0.55f;
            }
            length *= cfg * scale;
            width *= cfg * scale;

            Quaternion rot = Orientation(surface.Normal, dir);
            // Chooses among the variants actually loaded; Pose clamps the index again.
            int variant = variantCount > 0 ? Random.Range(0, variantCount) : 0;
            WoundQuad quad = NextQuad(carrier);
            Pose(quad, bone, surface.Position, rot, length, width, tier, variant, carrier.Info);
            // Pose does not know bone names, so the name is filled in here for saving.
            quad.BoneName = carrier.BoneNames[surface.Bone];
            // Passes 1 as the last argument, where corpse quads in CreateOnBone pass 0.6.
            WoundBleed.Attach(quad, tier, CreatureScale(carrier.Character), carrier.Info, 1f);
        }

        /// <summary>
        /// Builds a rotation whose local Z is the surface normal and whose local Y, the quad's long
        /// axis in Pose, runs along the hit direction on the surface.
        /// </summary>
        internal static Quaternion Orientation(Vector3 normal, Vector3 dir)
        {
            // Long axis across the surface, along the cut direction where the hit gave one.
            Vector3 along = Vector3.ProjectOnPlane(dir, normal);
            // Falls back to world up, then world right, when the direction runs parallel to the
            // normal and projects to nothing.
            if (along.sqrMagnitude < 0.000001f) along = Vector3.ProjectOnPlane(Vector3.up, normal);
            if (along.sqrMagnitude < 0.000001f) along = Vector3.ProjectOnPlane(Vector3.right, normal);
            Quaternion q = Quaternion.LookRotation(normal, along.normalized);
            // Adds a random twist of up to 20 degrees about the normal, and half the time a
            // half-turn, so repeated wounds do not line up.
            q = Quaternion.AngleAxis(Random.Range(-20f, 20f), normal) * q;
            if (Random.value < 0.5f) q = Quaternion.AngleAxis(180f, normal) * q;
            return q;
        }

        /// <summary>
        /// Returns the quad to use next and places it at the end of the carrier's list, so the list
        /// runs from oldest to newest.
        /// </summary>
        static WoundQuad NextQuad(WoundCarrier carrier)
        {
            // The configured cap is clamped to the range 1 to 24.
            int cap = Mathf.Clamp(DmConfig.MaxWoundsPerCreature.Value, 1, 24);
            List<WoundQuad> list = carrier.Wounds;
            // Drops entries whose GameObject was destroyed elsewhere before counting against the
            // cap.
            for (int i = list.Count - 1; i >= 0; i--)
                if (list[i] == null || list[i].Go == null) list.RemoveAt(i);
            // If the cap was lowered, the oldest surplus quads are destroyed.
            while (list.Count > cap)
            {
                if (list[0].Go != null) Object.Destroy(list[0].Go);
                list.RemoveAt(0);
            }
            WoundQuad quad;
            // At the cap the oldest quad is reused rather than a new one made. With a cap of 3 and
            // list A, B, C, A is reposed and the list becomes B, C, A.
            if (list.Count >= cap)
            {
                quad = list[0];
                list.RemoveAt(0);
            }
            else
            {
                quad = CreateQuad();
            }
            list.Add(quad);
            return quad;
        }

        /// <summary>
        /// Makes an outer quad plus a child core quad that shares the same mesh. The core starts
        /// inactive and only Pose turns it on, for deep cuts.
        /// </summary>
        static WoundQuad CreateQuad()
        {
            WoundQuad q = new WoundQuad();
            q.Go = new GameObject("Dismemberment_Wound");
            q.Go.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            q.Renderer = q.Go.AddComponent<MeshRenderer>();
            SetupRenderer(q.Renderer);

            q.Core = new GameObject("Dismemberment_WoundCore");
            q.Core.transform.SetParent(q.Go.transform, false);
            // Sits the core slightly along the quad's facing axis. Pose scales that axis so it is
            // roughly one world unit per local unit.
            q.Core.transform.localPosition = new Vector3(0f, 0f, 0.0015f);
            // The core covers 70% of the outer quad's length and width.
            q.Core.transform.localScale = new Vector3(0.7f, 0.7f, 1f);
            q.Core.AddComponent<MeshFilter>().sharedMesh = QuadMesh;
            q.CoreRenderer = q.Core.AddComponent<MeshRenderer>();
            SetupRenderer(q.CoreRenderer);
            q.Core.SetActive(false);
            return q;
        }

        static void SetupRenderer(MeshRenderer renderer)
        {
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.lightProbeUsage = LightProbeUsage.BlendProbes;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        }

        /// <summary>
        /// Parents the quad to the bone so it follows the bone's animation, then records the tier,
        /// size, variant, bone-local pose and material.
        /// </summary>
        internal static void Pose(WoundQuad quad, Transform bone, Vector3 position, Quaternion rotation,
            float length, float width, WoundTier tier, int variant, PrefabInfo info)
        {
            Transform t = quad.Go.transform;
            // The quad is parented first and then given a world pose, so the world position and
            // rotation passed in are kept under the new parent.
            t.SetParent(bone, false);
            t.position = position;
            t.rotation = rotation;
            float boneScale = AverageScale(bone);
            // Divides by the bone's average world scale so the world size matches the requested
            // length and width. On a bone of scale 0.01, a length of 0.2 becomes a local Y of 20.
            t.localScale = new Vector3(width / boneScale, length / boneScale, 1f / boneScale);
            // Copies the bone's layer so the quad is drawn and culled with the body.
            int layer = bone.gameObject.layer;
            quad.Go.layer = layer;
            quad.Core.layer = layer;

            // Clamps the variant into the loaded range; a variantCount of 0 clamps it to 0.
            variant = Mathf.Clamp(variant, 0, Mathf.Max(0, variantCount - 1));
            quad.Tier = tier;
            quad.Variant = variant;
            quad.Length = length;
            quad.Width = width;
            // Kept on the bone so the same quad can be redrawn onto a corpse bone that begins in a
            // different pose; see WoundRecord.
            Quaternion inverse = Quaternion.Inverse(bone.rotation);
            // The offset and rotation are expressed in the bone's rotation frame only, not divided
            // by its scale. CreateOnBone rebuilds them the same way with bone.position plus
            // bone.rotation times offset.
            quad.Offset = inverse * (position - bone.position);
            quad.Rotation = inverse * rotation;
            // Shared materials are not copied per quad; the per-renderer tint goes through
            // ApplyTint's property block instead.
            quad.Renderer.sharedMaterial = tier == WoundTier.Cut ? CutMats[variant] : DeepMats[variant];
            ApplyTint(quad.Renderer, info);

            bool deep = tier == WoundTier.DeepCut;
            // The core is toggled only when its state differs, so a recycled deep quad reposed as
            // a cut hides its core.
            if (quad.Core.activeSelf != deep) quad.Core.SetActive(deep);
            if (deep)
            {
                quad.CoreRenderer.sharedMaterial = CoreMats[variant];
                ApplyTint(quad.CoreRenderer, info);
            }
            if (!quad.Go.activeSelf) quad.Go.SetActive(true);
        }

        /// <summary>
        /// Puts one quad on a bone from its saved local pose.
        /// </summary>
        internal static void CreateOnBone(Transform bone, Vector3 offset, Quaternion localRotation,
            float length, float width, WoundTier tier, int variant, PrefabInfo info)
        {
            EnsureMaterials();
            WoundQuad quad = CreateQuad();
            // Converts the saved bone-local pose back to world space using the bone's current
            // pose, which reverses the step in Pose.
            Pose(quad, bone, bone.position + bone.rotation * offset, bone.rotation * localRotation,
                length, width, tier, variant, info);
            // This quad is not added to any carrier's Wounds list, so it is not capped and not
            // counted by WoundCount.
            WoundBleed.Attach(quad, tier, info != null ? info.CreatureScale : 1f, info, 0.6f);
            CorpseWoundsMade++;
        }

        /// <summary>
        /// Returns the mean of the absolute world-scale axes, for example 1 for (1, 1, -1). A
        /// near-zero mean returns 1 so Pose never divides by zero.
        /// </summary>
        internal static float AverageScale(Transform t)
        {
            Vector3 s = t.lossyScale;
            float avg = (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
            return avg > 0.000001f ? avg : 1f;
        }

        /// <summary>
        /// Sets the renderer's _Color override to the material's base colour times the creature
        /// tint, multiplied component by component.
        /// </summary>
        internal static void ApplyTint(Renderer renderer, PrefabInfo info)
        {
            if (block == null) block = new MaterialPropertyBlock();
            // Cleared on every call, so an untinted creature writes an empty block that removes a
            // tint left on a recycled quad.
            block.Clear();
            if (info != null && info.Tinted)
            {
                Material material = renderer.sharedMaterial;
                if (material != null) block.SetColor(ColorId, BaseColor(material) * info.Tint);
            }
            renderer.SetPropertyBlock(block);
        }

        /// <summary>
        /// Reads the colour from the material itself, which the property block does not change, and
        /// caches it per material.
        /// </summary>
        internal static Color BaseColor(Material material)
        {
            if (BaseColors.TryGetValue(material, out Color colour)) return colour;
            colour = material.HasProperty(ColorId) ? material.GetColor(ColorId) : Color.white;
            // Materials without _Color are cached as white, so the tint alone sets the colour.
            BaseColors[material] = colour;
            return colour;
        }

        // ---------------------------------------------------------------- meshes and materials

        internal static Mesh QuadMesh
        {
            get
            {
                // Built on first use, and built again if the mesh has been destroyed.
                if (quadMesh == null) quadMesh = BuildQuad("Dismemberment_Quad", 0f, 0f, 1f, 1f);
                return quadMesh;
            }
        }

        /// <summary>A flat 1x1 quad facing +Z. The u/v range is the part of the texture it maps.</summary>
        internal static Mesh BuildQuad(string name, float u0, float v0, float u1, float v1)
        {
            Mesh mesh = new Mesh { name = name };
            // Corners are ordered bottom-left, bottom-right, top-left, top-right, and the two
            // triangles 0-1-2 and 2-1-3 cover the square.
            mesh.vertices = new[]
            {
                new Vector3(-0.5f, -0.5f, 0f),
                new Vector3(0.5f, -0.5f, 0f),
                new Vector3(-0.5f, 0.5f, 0f),
                new Vector3(0.5f, 0.5f, 0f),
            };
            mesh.normals = new[] { Vector3.forward, Vector3.forward, Vector3.forward, Vector3.forward };
            // A tangent along +X with w of 1 gives normal-mapped shaders a consistent frame on the
            // flat quad.
            Vector4 tangent = new Vector4(1f, 0f, 0f, 1f);
            mesh.tangents = new[] { tangent, tangent, tangent, tangent };
            mesh.uv = new[]
            {
                new Vector2(u0, v0),
                new Vector2(u1, v0),
                new Vector2(u0, v1),
                new Vector2(u1, v1),
            };
            mesh.triangles = new[] { 0, 1, 2, 2, 1, 3 };
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Fills CutMats, DeepMats and CoreMats from the bundle when wanted and loadable, or else
        /// from the fallback.
        /// </summary>
        internal static void EnsureMaterials()
        {
            bool wantPack = DmConfig.UseBloodPack.Value && BloodFxBundle.Available;
            // Skips the rebuild only when the same source is still wanted and the first cut
            // material still exists. A destroyed material forces a rebuild.
            if (materialsBuilt && builtForPack == wantPack && CutMats[0] != null) return;
            materialsBuilt = true;
            builtForPack = wantPack;
            materialsFromPack = false;
            variantCount = 0;
            // Cached base colours belong to the old materials, so they are dropped before the
            // arrays may change.
            BaseColors.Clear();

            if (wantPack)
            {
                // Loads again only on the first try, or when a previous load succeeded but its
                // materials have since been destroyed.
                if (!packTried || (packVariants > 0 && PackCut[0] == null))
                {
                    packTried = true;
                    packVariants = 0;
                    try { BuildPackMaterials(); }
                    catch (System.Exception e)
                    {
                        // An exception part-way through resets the count, so any sets built before
                        // the failure are not used.
                        packVariants = 0;
                        Plugin.LogOnce("wound-materials", "Dismemberment: wound materials from the blood bundle failed (" + e.Message + ").");
                    }
                    if (packVariants == 0)
                        Plugin.LogOnce("wound-pack-empty", "Dismemberment: the blood bundle has no BloodDecal_0N_Static materials; wounds use the fallback look.");
                }
                if (packVariants > 0)
                {
                    // Copies every slot, but AddWound and Pose only pick indices below
                    // variantCount.
                    for (int i = 0; i < MaxVariants; i++)
                    {
                        CutMats[i] = PackCut[i];
                        DeepMats[i] = PackDeep[i];
                        CoreMats[i] = PackCore[i];
                    }
                    variantCount = packVariants;
                    materialsFromPack = true;
                    return;
                }
            }

            // The fallback materials are built once and then reused across rebuilds.
            if (fallbackCut == null || fallbackDeep == null || fallbackCore == null) BuildFallbackMaterials();
            for (int i = 0; i < MaxVariants; i++)
            {
                CutMats[i] = fallbackCut;
                DeepMats[i] = fallbackDeep;
                CoreMats[i] = fallbackCore;
            }
            variantCount = 1;
            // Logged at most once per session, and only once the plugin's logger exists.
            if (!fallbackLogged && Plugin.Log != null)
            {
                fallbackLogged = true;
                Plugin.Log.LogInfo("Dismemberment: wounds use the built-in look (" +
                    (DmConfig.UseBloodPack.Value ? "no blood bundle installed" : "blood bundle switched off in 7 - Blood FX") + ").");
            }
        }

        /// <summary>
        /// Base colour used when a bundle decal material has no _Color property.
        /// </summary>
        internal static readonly Color PackBaseline = new Color(0.44f, 0.33f, 0.33f, 0.98f);
        /// <summary>
        /// Applied component by component to the baseline; for example a red of 0.44 becomes 0.506.
        /// </summary>
        static readonly Color CutTint = new Color(1.15f, 0.95f, 0.95f, 1f);
        static readonly Color CoreColor = new Color(0.16f, 0.02f, 0.02f, 1f);

        /// <summary>
        /// Builds the cut, deep and core materials from the Blood FX bundle's decal materials.
        /// </summary>
        static void BuildPackMaterials()
        {
            // The shader is optional; core materials use the source material's shader when it is
            // missing.
            Shader shader = BloodFxBundle.Load<Shader>("BloodFX_PBR", Plugin.Log);
            for (int n = 1; n <= MaxVariants; n++)
            {
                string name = "BloodDecal_0" + n;
                Material source = BloodFxBundle.Load<Material>(name + "_Static", Plugin.Log);
                // Missing decal names are skipped and the next set takes the following free slot,
                // so a missing 02 puts 03 in slot 1.
                if (source == null) continue;
                Color baseline = source.HasProperty(ColorId) ? source.GetColor(ColorId) : PackBaseline;

                // Each material is a new copy, so PrepareDecal and SetColor never change the
                // bundle's own material.
                Material cut = new Material(source);
                cut.name = "Dismemberment_Cut_0" + n;
                PrepareDecal(cut);
                cut.SetColor(ColorId, Multiply(baseline, CutTint));

                Material deep = new Material(source);
                deep.name = "Dismemberment_Deep_0" + n;
                PrepareDecal(deep);
                // The deep material keeps the baseline alpha and scales its RGB by 0.75.
                deep.SetColor(ColorId, new Color(baseline.r * 0.75f, baseline.g * 0.75f, baseline.b * 0.75f, baseline.a));

                Material core = new Material(shader != null ? shader : source.shader);
                core.name = "Dismemberment_DeepCore_0" + n;
                // Copies the source's settings first, then swaps in the desaturated and normal
                // textures when present.
                core.CopyPropertiesFromMaterial(source);
                Texture2D albedo = BloodFxBundle.Load<Texture2D>(name + "_Desaturated", Plugin.Log);
                Texture2D normal = BloodFxBundle.Load<Texture2D>(name + "_Normal", Plugin.Log);
                if (albedo != null) core.SetTexture(MainTexId, albedo);
                if (normal != null && core.HasProperty(NormalMapId)) core.SetTexture(NormalMapId, normal);
                PrepareDecal(core);
                core.SetColor(ColorId, CoreColor);
                // The core's render queue is one above the deep material's, so it draws after the
                // quad beneath it.
                core.renderQueue = deep.renderQueue + 1;

                PackCut[packVariants] = cut;
                PackDeep[packVariants] = deep;
                PackCore[packVariants] = core;
                packVariants++;
            }
        }

        /// <summary>
        /// Zeroes _ViewDirMaskThreshold where the shader has it and turns off the _ISPROJECTOR and
        /// _ISSPRITESHEET keywords on the given material.
        /// </summary>
        internal static void PrepareDecal(Material material)
        {
            if (material.HasProperty(ViewDirMaskId)) material.SetFloat(ViewDirMaskId, 0f);
            material.DisableKeyword("_ISPROJECTOR");
            material.DisableKeyword("_ISSPRITESHEET");
        }

        static Color Multiply(Color a, Color b)
        {
            // Component-wise product, alpha included.
            return new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
        }

        static void BuildFallbackMaterials()
        {
            Shader shader = FallbackShader();
            Texture2D gash = GashTexture();
            fallbackCut = new Material(shader);
            fallbackCut.name = "Dismemberment_FallbackCut";
            fallbackCut.mainTexture = gash;
            fallbackCut.color = Color.white;
            fallbackDeep = new Material(shader);
            fallbackDeep.name = "Dismemberment_FallbackDeep";
            fallbackDeep.mainTexture = gash;
            fallbackDeep.color = new Color(0.85f, 0.72f, 0.72f, 1f);
            fallbackCore = new Material(shader);
            fallbackCore.name = "Dismemberment_FallbackCore";
            fallbackCore.mainTexture = gash;
            fallbackCore.color = new Color(0.62f, 0.16f, 0.14f, 1f);
            // The same ordering as the pack path: the core draws after the deep quad.
            fallbackCore.renderQueue = fallbackDeep.renderQueue + 1;
        }

        internal static Shader FallbackShader()
        {
            // The first shader found in this list wins.
            Shader shader = Shader.Find("Sprites/Default");
            if (shader == null) shader = Shader.Find("Unlit/Transparent");
            if (shader == null) shader = Shader.Find("Legacy Shaders/Particles/Alpha Blended");
            if (shader == null) shader = Shader.Find("Standard");
            return shader;
        }

        /// <summary>Code-drawn gash texture for the no-bundle path: dark red centre, fading edge.</summary>
        static Texture2D GashTexture()
        {
            // Tall and narrow, so the texture's long axis matches the quad's Y, which Pose makes
            // the wound length.
            const int width = 32;
            const int height = 128;
            Texture2D tex = new Texture2D(width, height, TextureFormat.RGBA32, false);
            tex.name = "Dismemberment_Gash";
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[width * height];
            for (int y = 0; y < height; y++)
            {
                // along is 0 at the middle row and near 1 at the top and bottom. halfWidth follows
                // 0.9 times (1 minus along squared): 0.9 at the middle, close to 0 at the ends.
                float along = Mathf.Abs((y + 0.5f) / height * 2f - 1f);
                float halfWidth = 0.9f * (1f - along * along);
                for (int x = 0; x < width; x++)
                {
                    float across = Mathf.Abs((x + 0.5f) / width * 2f - 1f);
                    // Alpha fades over 0.35 inside the edge. In the middle row, a column at across
                    // 0.7 gets (0.9 - 0.7) / 0.35 ≈ 0.57.
                    float alpha = halfWidth <= 0f ? 0f : Mathf.Clamp01((halfWidth - across) / 0.35f);
                    // mix is 1 along the centre line and 0 at the edge, so the second, darker
                    // colour fills the middle.
                    float mix = halfWidth <= 0f ? 0f : Mathf.Clamp01(1f - across / halfWidth);
                    Color pixel = Color.Lerp(new Color(0.66f, 0.06f, 0.05f), new Color(0.30f, 0.01f, 0.01f), mix);
                    pixel.a = alpha;
                    pixels[y * width + x] = pixel;
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps are generated, and the texture is made non-readable, which frees its
            // CPU-side copy.
            tex.Apply(false, true);
            return tex;
        }

        /// <summary>
        /// Removes the carrier from both registries. If its Character is already gone the map entry
        /// stays until PruneRegistry.
        /// </summary>
        internal static void Unregister(WoundCarrier carrier)
        {
            Carriers.Remove(carrier);
            if (carrier.Character != null) CarrierByCharacter.Remove(carrier.Character.GetInstanceID());
        }

        internal static List<WoundCarrier> AllCarriers { get { return Carriers; } }
        internal static int CarrierCount { get { return Carriers.Count; } }
        internal static int WoundCount
        {
            get
            {
                int count = 0;
                // Null carriers are skipped; only quads still in carriers' lists are counted, so
                // corpse quads are not.
                for (int i = 0; i < Carriers.Count; i++) if (Carriers[i] != null) count += Carriers[i].Wounds.Count;
                return count;
            }
        }

        // Destroyed carriers leave dead entries in the list and the map; prune both so the registry
        // stays bounded across a long session.
        internal static void PruneRegistry()
        {
            // Unity's null check also catches destroyed components.
            for (int i = Carriers.Count - 1; i >= 0; i--) if (Carriers[i] == null) Carriers.RemoveAt(i);
            if (CarrierByCharacter.Count == 0) return;
            // Keys are collected first because the dictionary cannot be changed while it is being
            // enumerated.
            DeadKeys.Clear();
            foreach (KeyValuePair<int, WoundCarrier> pair in CarrierByCharacter)
                if (pair.Value == null) DeadKeys.Add(pair.Key);
            for (int i = 0; i < DeadKeys.Count; i++) CarrierByCharacter.Remove(DeadKeys[i]);
        }

        internal static void ResetRegistry()
        {
            // Empties the registries only; no carriers or quads are destroyed.
            Carriers.Clear();
            CarrierByCharacter.Clear();
        }

        // ---------------------------------------------------------------- state

        internal static readonly int ColorId = Shader.PropertyToID("_Color");
        internal static readonly int OpacityId = Shader.PropertyToID("_Opacity");
        static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        static readonly int NormalMapId = Shader.PropertyToID("_NormalMap");
        static readonly int ViewDirMaskId = Shader.PropertyToID("_ViewDirMaskThreshold");
        /// <summary>
        /// The list and the map hold the same carriers; the map keys are character instance IDs.
        /// </summary>
        static readonly List<WoundCarrier> Carriers = new List<WoundCarrier>();
        static readonly Dictionary<int, WoundCarrier> CarrierByCharacter = new Dictionary<int, WoundCarrier>();
        static readonly List<int> DeadKeys = new List<int>();
        /// <summary>
        /// The active arrays that Pose draws from, filled by EnsureMaterials from either the pack
        /// arrays or the fallback.
        /// </summary>
        static readonly Material[] CutMats = new Material[MaxVariants];
        static readonly Material[] DeepMats = new Material[MaxVariants];
        static readonly Material[] CoreMats = new Material[MaxVariants];
        /// <summary>
        /// Loaded bundle sets, kept so that switching back to the pack does not load again.
        /// </summary>
        static readonly Material[] PackCut = new Material[MaxVariants];
        static readonly Material[] PackDeep = new Material[MaxVariants];
        static readonly Material[] PackCore = new Material[MaxVariants];
        /// <summary>
        /// Per-material base colours for ApplyTint, cleared whenever materials are rebuilt.
        /// </summary>
        static readonly Dictionary<Material, Color> BaseColors = new Dictionary<Material, Color>();
    }
}
