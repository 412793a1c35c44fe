// Stand-in for Valheim's hits: HitData with its damage types and modifiers, and the skill types.
using UnityEngine;

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker;
    public Skills.SkillType m_skill;
    public HitType m_hitType;

    public enum HitType
    {
        Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact,
        Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean,
    }

    public enum DamageModifier
    {
        Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak, SlightlyResistant, SlightlyWeak,
    }

    public struct DamageModifiers
    {
        public DamageModifier m_blunt;
        public DamageModifier m_slash;
        public DamageModifier m_pierce;
        public DamageModifier m_chop;
        public DamageModifier m_pickaxe;
        public DamageModifier m_fire;
        public DamageModifier m_frost;
        public DamageModifier m_lightning;
        public DamageModifier m_poison;
        public DamageModifier m_spirit;
    }

    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_chop;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
        public float m_spirit;

        public float GetTotalPhysicalDamage()
        {
            return m_blunt + m_slash + m_pierce;
        }

        public float GetTotalDamage()
        {
            return m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
        }
    }

    public HitData Clone()
    {
        return (HitData)MemberwiseClone();
    }

    public void ApplyModifier(float multiplier)
    {
        m_damage.m_damage *= multiplier;
        m_damage.m_blunt *= multiplier;
        m_damage.m_slash *= multiplier;
        m_damage.m_pierce *= multiplier;
        m_damage.m_chop *= multiplier;
        m_damage.m_pickaxe *= multiplier;
        m_damage.m_fire *= multiplier;
        m_damage.m_frost *= multiplier;
        m_damage.m_lightning *= multiplier;
        m_damage.m_poison *= multiplier;
        m_damage.m_spirit *= multiplier;
    }

    // Each damage type is scaled by its modifier; the modifier of the largest type is the significant one.
    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        significantModifier = DamageModifier.Normal;
        float largest = 0f;
        Apply(ref m_damage.m_blunt, modifiers.m_blunt, ref significantModifier, ref largest);
        Apply(ref m_damage.m_slash, modifiers.m_slash, ref significantModifier, ref largest);
        Apply(ref m_damage.m_pierce, modifiers.m_pierce, ref significantModifier, ref largest);
        Apply(ref m_damage.m_chop, modifiers.m_chop, ref significantModifier, ref largest);
        Apply(ref m_damage.m_pickaxe, modifiers.m_pickaxe, ref significantModifier, ref largest);
        Apply(ref m_damage.m_fire, modifiers.m_fire, ref significantModifier, ref largest);
        Apply(ref m_damage.m_frost, modifiers.m_frost, ref significantModifier, ref largest);
        Apply(ref m_damage.m_lightning, modifiers.m_lightning, ref significantModifier, ref largest);
        Apply(ref m_damage.m_poison, modifiers.m_poison, ref significantModifier, ref largest);
        Apply(ref m_damage.m_spirit, modifiers.m_spirit, ref significantModifier, ref largest);
    }

    private static void Apply(ref float damage, DamageModifier mod, ref DamageModifier significant, ref float largest)
    {
        if (damage > largest)
        {
            largest = damage;
            significant = mod;
        }
        switch (mod)
        {
            case DamageModifier.Resistant: damage *= 0.5f; break;
            case DamageModifier.VeryResistant: damage *= 0.25f; break;
            case DamageModifier.SlightlyResistant: damage *= 0.75f; break;
            case DamageModifier.Weak: damage *= 1.5f; break;
            case DamageModifier.VeryWeak: damage *= 2f; break;
            case DamageModifier.SlightlyWeak: damage *= 1.25f; break;
            case DamageModifier.Immune:
            case DamageModifier.Ignore: damage = 0f; break;
        }
    }

    public float GetTotalDamage()
    {
        return m_damage.GetTotalDamage();
    }

    public Character GetAttacker()
    {
        GameObject go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(m_attacker) : null;
        return go != null ? go.GetComponent<Character>() : null;
    }
}

public class Skills
{
    public enum SkillType
    {
        None = 0, Swords = 1, Knives = 2, Clubs = 3, Polearms = 4, Spears = 5, Blocking = 6, Axes = 7, Bows = 8,
        ElementalMagic = 9, BloodMagic = 10, Unarmed = 11, Pickaxes = 12, WoodCutting = 13, Crossbows = 14,
        Jump = 100, Sneak = 101, Run = 102, Swim = 103, Fishing = 104, Cooking = 105, Farming = 106, Crafting = 107,
        Ride = 110, All = 999,
    }
}
