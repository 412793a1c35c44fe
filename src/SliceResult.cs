using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// The cut mesh with tallies of what the slice did. CutCentre and CutRadius are in mesh space,
    /// not world space.
    /// </summary>
    internal sealed class SliceResult
    {
        internal Mesh Mesh;
        internal int SplitTriangles;     // partition across the plane
        internal int CapTriangles;       // synthesised faces on the cross-section
        internal int Loops;
        internal int Segments;
        internal int OpenDropped;        // segments dropped as chaining fallback for non-closed loops
        internal int Unseparated;        // segments unseparated due to loop crossing/energy constraints
        internal int BadVertices;        // triangles whose centroid fell inside the exact plane tolerance
        internal Vector3 CutCentre;      // where the two halves meet, in the mesh's own frame
        internal float CutRadius;        // limb thickness at that point, for placing the proof marker
        internal bool HasCut;
    }
}
