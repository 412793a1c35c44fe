using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// One wound's placement, recorded in the wearer's bone space: the bone's name, where the quad sat,
    /// and how it faced and how big it was. The save is keyed by the bone's name rather than by an index.
    /// </summary>
    internal struct WoundRecord
    {
        /// <summary>
        /// Looked up by name on the ragdoll's bones when a corpse is dressed. A name the ragdoll
        /// lacks skips this wound.
        /// </summary>
        internal string Bone;
        internal Vector3 Offset;
        internal Quaternion Rotation;
        internal WoundTier Tier;
        internal int Variant;
        internal float Length;
        internal float Width;
    }
}
