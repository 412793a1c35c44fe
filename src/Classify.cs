/*
 * Declares the creature-tier and hit-gate result enums, where zero means none in both.
 */
using UnityEngine;

namespace Dismemberment
{
    internal enum CreatureTier
    {
        None = 0,
        CutsOnly = 1,
        Full = 2,
    }

    internal enum GateResult
    {
        None = 0,
        Cut = 1,
        CutAndDismember = 2,
    }
}
