/*
 * Defines the two wound tiers and a pre-hit health snapshot with a validity flag.
 */
using UnityEngine;
using BepInEx;

namespace Dismemberment
{
    internal enum WoundTier
    {
        Cut = 0,
        DeepCut = 1,
    }

    internal struct DamageState
    {
        internal float HealthBefore;
        internal bool Valid;
    }
}
