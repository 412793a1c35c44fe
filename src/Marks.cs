using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace Dismemberment
{
    /// <summary>
    /// One wound's quad with its core child, and where it sits on a bone, so it can be placed again
    /// on that bone.
    /// </summary>
    internal sealed class WoundQuad
    {
        internal GameObject Go;
        internal MeshRenderer Renderer;
        internal GameObject Core;
        internal MeshRenderer CoreRenderer;
        internal WoundTier Tier;
        internal int Variant;
        // Where the quad sits on its bone, kept in the bone's local space.
        internal string BoneName;
        internal Vector3 Offset;
        internal Quaternion Rotation;
        internal float Length;
        internal float Width;
    }

    /// <summary>
    /// One per character, created on first wound.
    /// </summary>
    internal sealed class WoundCarrier : MonoBehaviour
    {
        internal Character Character;
        internal PrefabInfo Info;
        internal bool BonesBuilt;
        internal Transform[] Bones;
        internal Transform[] SegmentEnds;
        internal string[] BoneNames;
        internal SkinnedMeshRenderer[] SkinOf;   // bone i -> the skin renderer bone i belongs to
        internal Dictionary<string, int> BoneIndex;
        internal bool SnapshotTaken;   // CorpseWounds already stored this carrier's wounds on the corpse
        internal readonly List<WoundQuad> Wounds = new List<WoundQuad>();

        /// <summary>
        /// Builds the bone tables on first use, then looks the name up; a null or unknown name
        /// gives -1.
        /// </summary>
        internal int IndexOf(string boneName)
        {
            SurfaceLocator.EnsureBones(this);
            return boneName != null && BoneIndex.TryGetValue(boneName, out int index) ? index : -1;
        }

        private void OnDestroy()
        {
            // Cleanup errors are caught and logged once under one key, so a failure here never
            // escapes OnDestroy.
            try
            {
                // The wounds are handed to CorpseWounds only when no snapshot was taken earlier.
                if (!SnapshotTaken) CorpseWounds.OnCarrierDestroyed(this);
                WoundMarks.Unregister(this);
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("carrier-destroy", "Dismemberment: wound carrier cleanup threw: " + e.Message);
            }
        }
    }
}
