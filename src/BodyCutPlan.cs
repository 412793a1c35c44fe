/*
 * Plain value struct grouping a cut's Point, Normal, Swing, SpineS, Tilt and Source fields.
 */
using UnityEngine;

namespace Dismemberment
{
    internal struct BodyCutPlan
    {
        internal Vector3 Point;
        internal Vector3 Normal;
        internal Vector3 Swing;
        internal float SpineS;
        internal float Tilt;
        internal string Source;
    }
}
