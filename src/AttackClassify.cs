/*
 * Classifies a hit as a cut, a cut with dismemberment, or nothing, and accepts only player and
 * enemy hit types. A player hit needs slash damage and is then decided by its skill. A creature
 * hit dismembers when a listed non-player attacker dealt physical damage. Otherwise it only cuts,
 * and only when the slash-attacks option is on and slash leads.
 */
namespace Dismemberment
{
    /// <summary>
    /// Decides what a hit does to its target: a cut, a cut and a severance, or nothing.
    /// </summary>
    internal static class WoundGate
    {
        internal static GateResult Classify(HitData hit, Character target)
        {
            if (hit == null) return GateResult.None;
            if (hit.m_hitType != HitData.HitType.PlayerHit && hit.m_hitType != HitData.HitType.EnemyHit)
                return GateResult.None;

            float slash = hit.m_damage.m_slash;
            float blunt = hit.m_damage.m_blunt;
            float pierce = hit.m_damage.m_pierce;
            // Ties favour slash: slash 10, blunt 10 and pierce 4 counts as dominant, but any slash
            // of zero does not.
            bool slashDominant = slash > 0f && slash >= blunt && slash >= pierce;

            if (hit.m_hitType == HitData.HitType.PlayerHit)
            {
                if (slash <= 0f) return GateResult.None;
                Skills.SkillType skill = hit.m_skill;
                // The never-wound set is checked before the slash set, so a skill listed in both
                // gives None.
                if (DmConfig.NeverWoundSkillSet.Contains(skill)) return GateResult.None;
                if (DmConfig.SlashSkillSet.Contains(skill)) return GateResult.CutAndDismember;
                return slashDominant ? GateResult.CutAndDismember : GateResult.None;
            }

            Character attacker = hit.GetAttacker();
            // Self-inflicted hits are excluded here.
            if (attacker != null &&
                attacker != target &&
                !attacker.IsPlayer() &&
                DmConfig.DismemberAttackerSet.Matches(CreatureTiers.PrefabNameOf(attacker)) &&
                hit.m_damage.GetTotalPhysicalDamage() > 0f)
                return GateResult.CutAndDismember;

            if (DmConfig.CreatureSlashAttacksCut.Value && slashDominant)
                return GateResult.Cut;

            return GateResult.None;
        }
    }
}
