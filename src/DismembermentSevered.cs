using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Marker component: this body has been severed already, so a second
    /// report for the same body is skipped.
    /// </summary>
    internal sealed class DismembermentSevered : MonoBehaviour { }
}
