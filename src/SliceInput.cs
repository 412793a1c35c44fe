using UnityEngine;

namespace Dismemberment
{
    internal sealed class SliceInput
    {
        // One source mesh with its resolved skin and its point-group indexing.
        internal MeshData Data;
        internal Matrix4x4[] Skin;            // resolved (bone_i.localToWorld * bindpose_i), loose renderer
        internal Matrix4x4[] BoneRest;        // bone_i.parent.localToWorld * bindpose_i, reference frame
        /// <summary>
        /// Check for -1 before indexing BoneBody with the result.
        /// </summary>
        internal int[] BoneGroup;             // source bone index -> point group, -1 unused
        internal int[] BoneBody;              // point group -> body index

        // Cutting plane, in the reference frame, normal normalised.
        internal Vector3 Point;
        internal Vector3 Normal;
        internal bool Caps;

        // Segment indices; -1 when unset.
        internal int SegA = -1;
        /// <summary>
        /// A -1 must be tested before either is used as an index.
        /// </summary>
        internal int SegB = -1;

        // Cap parameterisation, metres. One "metre" is one reference-frame unit.
        internal float CapUvMetres;
        // Ragdoll mode: rest positions per body, and the mapping between source bones and
        // final point groups.
        internal Vector3[] BodyRest;           // source bone -> rest position in its body's frame
        /// <summary>
        /// BodyGroup and BodyBone map in opposite directions, between source bones and final point
        /// groups.
        /// </summary>
        internal int[] BodyGroup;              // source bone -> final point group
        internal int[] BodyBone;               // final point group -> source bone it was born from
        internal float Size;
    }
}
