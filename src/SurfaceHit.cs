/*
 * Value struct for a located surface: bone index, position, normal and skin flag.
 */
using UnityEngine;

namespace Dismemberment
{
    internal struct SurfaceHit
    {
        internal int Bone;
        internal Vector3 Position;
        internal Vector3 Normal;
        internal bool OnSkin;
    }
}
