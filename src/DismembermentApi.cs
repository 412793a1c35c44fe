/*
 * Public static queries for other code: whether wounds from a hit on a target are handled here,
 * whether the local player is carrying a limb, and whether a target was severed. Each call returns
 * false instead of throwing.
 */
using UnityEngine;

namespace Dismemberment
{
    public static class DismembermentApi
    {
        public const int ApiVersion = 2;

        public static bool OwnsWoundsFor(Character target, HitData hit)
        {
            try
            {
                // A null Enabled entry counts as disabled, so EnableWounds is read only once
                // Enabled exists.
                if (DmConfig.Enabled == null || !DmConfig.Enabled.Value || !DmConfig.EnableWounds.Value)
                    return false;
                if (target == null || hit == null)
                    return false;
                if (target.IsPlayer() || target.IsBoss())
                    return false;
                PrefabInfo info = CreatureTiers.InfoFor(target);
                // Creatures with no tier are excluded even when the hit itself would qualify.
                if (CreatureTiers.TierOf(target, info) == CreatureTier.None)
                    return false;
                return WoundGate.Classify(hit, target) != GateResult.None;
            }
            catch (System.Exception) { return false; }
        }

        public static bool IsLocalPlayerCarrying()
        {
            try { return LimbCarry.IsCarrying; } catch (System.Exception) { return false; }
        }

        public static bool WasSevered(Character target)
        {
            try { return target != null && SeverPlanner.WasSevered(target); } catch (System.Exception) { return false; }
        }
    }
}
