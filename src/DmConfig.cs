/*
 * Binds every setting of the mod to a BepInEx config file and turns the free-text list settings
 * into lookup structures that are read on every hit. Bind must run once before anything reads an
 * entry: it stores the file, creates each entry through Entry (which gives the settings window a
 * descending Order), runs Reparse, and then subscribes Reparse to changes of the eight list or
 * tint entries. Reparse rebuilds the creature pattern sets, the three skill sets and the tint
 * rules, then bumps ListsVersion. CreatureTiers compares that version per prefab and re-reads tier
 * and tint only when it moved.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using UnityEngine;

namespace Dismemberment
{
    internal static class DmConfig
    {
        /// <summary>
        /// The number prefix is part of the section name, and BepInEx keys saved values by section
        /// and key. Renaming a section therefore leaves values saved under the old name unread.
        /// </summary>
        private const string General = "1 - General";
        private const string Wounds = "2 - Wounds";
        private const string Dismember = "3 - Dismemberment";
        private const string Creatures = "4 - Creatures";
        private const string Weapons = "5 - Weapons";
        private const string Limbs = "6 - Severed Limbs";
        private const string Fx = "7 - Blood FX";
        private const string Carrying = "8 - Carrying";
        private const string Debug = "9 - Debug";

        /// <summary>
        /// Parsed into FullSet by Reparse; CreatureTiers.TierFor checks NeverSet before this set
        /// and CutsOnlySet after it.
        /// </summary>
        internal const string DefaultFullCreatures =
            "Greydwarf,Greydwarf_Shaman,Greyling,Greydwarf_Frozen,Greydwarf_Shaman_Frozen,"
            + "Draugr,Draugr_Elite,Draugr_Ranged,Draugr_sleeping,Draugr_Elite_sleeping,Draugr_Ranged_sleeping,"
            + "Goblin,GoblinArcher,GoblinShaman,GoblinBrute,GoblinDeepNorth,"
            + "Wolf,Wolf_cub,Boar,Boar_piggy,Deer,Deer_White,Neck,"
            + "Fenring,Fenring_Cultist,Ulv,"
            + "Charred_Melee,Charred_Archer,Charred_Twitcher,Charred_Mage,Asksvin,"
            + "Dverger,DvergerMage,DvergerMageFire,DvergerMageIce,DvergerMageSupport,DvergerAshlands,DvergerDeepNorth";

        internal const string DefaultCutsOnlyCreatures =
            "Troll,Troll_sleeping,Seeker,SeekerBrute,Lox,Lox_Calf,Moose,"
            + "Greydwarf_Elite,Bjorn,Bjorn_sleeping,Unbjorn,Morgen,Morgen_NonSleeping,"
            + "JotunWarrior,JotunWarriorDualWield";

        /// <summary>
        /// Entries with a * are patterns for PatternSet, not literal prefab names; this list is
        /// consulted first in CreatureTiers.TierFor, so a name here overrides both tier lists.
        /// </summary>
        internal const string DefaultNeverAffect =
            "*_Hildir*,GoblinBruteBros*,Skeleton*,Ghost*,Wraith,Abomination,Blob*,Leech*,Deathsquito,Tick,"
            + "Bat*,Surtling,Serpent*,Gjall,FallenValkyrie,Hare,Chicken,Hen,Volture,TrainingDummy,"
            + "BogWitchKvastur,Charred_*_Fader,Charred_Melee_Dyrnwyn,Charred_Twitcher_Summoned";

        /// <summary>
        /// Set by Bind before any Entry call; Entry dereferences it, so calling Entry earlier would
        /// throw.
        /// </summary>
        private static ConfigFile file;
        /// <summary>
        /// Running counter of declared entries. Entry reads and then increments it, so the first
        /// entry bound gets Order 1000, the second 999, and so on.
        /// </summary>
        private static int order;

        // General
        public static ConfigEntry<bool> Enabled;
        public static ConfigEntry<string> BloodTints;

        // Wounds
        public static ConfigEntry<bool> EnableWounds;
        public static ConfigEntry<float> DeepCutThreshold;
        public static ConfigEntry<int> MaxWoundsPerCreature;
        public static ConfigEntry<float> WoundSizeMultiplier;
        public static ConfigEntry<bool> PreciseSkinPlacement;
        public static ConfigEntry<float> WoundVisibleDistance;
        public static ConfigEntry<bool> KeepWoundsOnCorpse;

        public static ConfigEntry<bool> WoundsBleed;
        public static ConfigEntry<float> BleedRate;
        public static ConfigEntry<float> BleedSeconds;
        public static ConfigEntry<int> MaxBleedingWounds;
        public static ConfigEntry<float> DripStainSeconds;
        public static ConfigEntry<int> MaxDripStains;

        // Dismemberment
        public static ConfigEntry<bool> EnableDismemberment;
        public static ConfigEntry<float> DismemberThreshold;
        public static ConfigEntry<float> DismemberChance;
        public static ConfigEntry<bool> NeverDismemberTamed;
        public static ConfigEntry<float> SeverImpulse;
        public static ConfigEntry<int> GutsPerSever;
        public static ConfigEntry<float> StumpSpurtSeconds;
        public static ConfigEntry<bool> GroundPoolOnSever;

        public static ConfigEntry<bool> BodyCuts;
        public static ConfigEntry<float> BodyCutChance;
        public static ConfigEntry<float> BodyCutMaxTilt;
        public static ConfigEntry<float> BodyCutImpulse;
        public static ConfigEntry<bool> BodyCutCaps;
        public static ConfigEntry<int> GutsPerBodyCut;

        // Creatures
        public static ConfigEntry<string> FullCreatures;
        public static ConfigEntry<string> CutsOnlyCreatures;
        public static ConfigEntry<string> NeverAffect;

        // Weapons
        public static ConfigEntry<string> SlashSkills;
        public static ConfigEntry<string> BodyCutSkills;
        public static ConfigEntry<string> NeverWoundSkills;
        public static ConfigEntry<string> CreatureAttackersThatDismember;
        public static ConfigEntry<bool> CreatureSlashAttacksCut;

        // Severed limbs
        public static ConfigEntry<float> SeveredLimbLifetimeSeconds;
        public static ConfigEntry<int> MaxSeveredLimbs;
        public static ConfigEntry<float> LimbDespawnDistance;
        public static ConfigEntry<float> GutLifetimeSeconds;
        public static ConfigEntry<int> MaxGuts;

        // Blood FX
        public static ConfigEntry<bool> UseBloodPack;
        public static ConfigEntry<float> SplashScale;
        public static ConfigEntry<int> MaxActiveSplashes;
        public static ConfigEntry<float> GroundPoolLifetimeSeconds;
        public static ConfigEntry<int> MaxGroundPools;

        // Carrying
        public static ConfigEntry<bool> EnableCarrying;
        public static ConfigEntry<KeyboardShortcut> PickUpKey;
        public static ConfigEntry<float> ThrowSpeed;
        public static ConfigEntry<bool> CarryHeavyLimbsTwoHanded;

        // Debug
        public static ConfigEntry<bool> VerboseLogging;
        public static ConfigEntry<bool> LogSeverEvents;

        /// <summary>
        /// Call once per plugin load. The order of the Entry calls below is the order the settings
        /// window shows them in. Reparse is called only after every list entry exists, since it
        /// reads their Value.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            file = config;

            Enabled = Entry(General, "Enabled", true, "Master switch. Off = no wounds, no severs, nothing spawned.");
            BloodTints = Entry(General, "BloodTints",
                "Charred*=0.30,0.16,0.10;Draugr*=0.70,0.55,0.50",
                "Blood colour multipliers per creature: pattern=r,g,b separated by ';'. "
                + "Patterns are a prefab name, Prefix*, *Suffix or *contains* (case-insensitive). The first matching "
                + "pattern wins; unlisted creatures keep the pack's red.");

            EnableWounds = Entry(Wounds, "EnableWounds", true, "Cuts and deep cuts on creatures hit by slashing attacks.");
            // AcceptableValueRange makes BepInEx clamp the stored value into the range, so a file
            // value of 1.5 is read back as 1.
            DeepCutThreshold = Entry(Wounds, "DeepCutThreshold", 0.5f,
                "Health fraction AFTER the hit. Above it a hit leaves a cut; at or below it, a deep cut.",
                new AcceptableValueRange<float>(0f, 1f));
            // The lower bound of 1 means readers never see zero wounds per creature, even if the
            // file says 0.
            MaxWoundsPerCreature = Entry(Wounds, "MaxWoundsPerCreature", 8,
                "Wounds kept on one creature (and copied to its corpse). The oldest is reused once the cap is reached.",
                new AcceptableValueRange<int>(1, 24));
            WoundSizeMultiplier = Entry(Wounds, "WoundSizeMultiplier", 1f, "Scales every wound mark.",
                new AcceptableValueRange<float>(0.25f, 4f));
            PreciseSkinPlacement = Entry(Wounds, "PreciseSkinPlacement", true,
                "Bake readable creature meshes (at most once per creature per frame) to sit wounds exactly on the skin. "
                + "Off = estimate the skin from the bone and the ragdoll collider sizes.");
            WoundVisibleDistance = Entry(Wounds, "WoundVisibleDistance", 40f, "Metres from the camera. Hits farther away make no wound.",
                new AcceptableValueRange<float>(5f, 200f));
            KeepWoundsOnCorpse = Entry(Wounds, "KeepWoundsOnCorpse", true,
                "Copy a creature's wounds onto its ragdoll when it dies (same bones, same places).");

            WoundsBleed = Entry(Wounds, "WoundsBleed", true,
                "Wounds slowly drip blood that falls and settles on the ground, tapering off over BleedSeconds. "
                + "Deep cuts bleed faster.");
            BleedRate = Entry(Wounds, "BleedRate", 1f,
                "Drops per second multiplier. 1 = about 0.6 drops/s from a cut and 1.5 from a deep cut when fresh.",
                new AcceptableValueRange<float>(0f, 5f));
            BleedSeconds = Entry(Wounds, "BleedSeconds", 30f,
                "How long a cut keeps dripping; deep cuts bleed twice as long. The drip slows down over this time.",
                new AcceptableValueRange<float>(2f, 600f));
            // Unlike the wound cap above, this range starts at 0, so code reading it has to cope
            // with a cap of zero.
            MaxBleedingWounds = Entry(Wounds, "MaxBleedingWounds", 24,
                "Wounds dripping at once across the whole world. Past this the oldest stops dripping first.",
                new AcceptableValueRange<int>(0, 128));
            DripStainSeconds = Entry(Wounds, "DripStainSeconds", 900f,
                "Seconds a stain left by a landed drip stays (then it shrinks away). Drops landing on a recent "
                + "stain grow it into a small pool.",
                new AcceptableValueRange<float>(5f, 7200f));
            // Zero is in range here too, and the description gives it a meaning, so readers of
            // this value see 0 as a real setting.
            MaxDripStains = Entry(Wounds, "MaxDripStains", 200,
                "Drip stains in the world at once; past this the oldest is reused. 0 = drops leave no stain.",
                new AcceptableValueRange<int>(0, 2000));

            EnableDismemberment = Entry(Dismember, "EnableDismemberment", true,
                "Sever a limb or the head on a qualifying blow. A sever always kills the creature.");
            DismemberThreshold = Entry(Dismember, "DismemberThreshold", 0.15f,
                "Health fraction AFTER the hit below which a qualifying blow severs. Killing blows count (they are below it).",
                new AcceptableValueRange<float>(0f, 1f));
            DismemberChance = Entry(Dismember, "DismemberChance", 1f, "Chance (0-1) that a qualifying blow actually severs.",
                new AcceptableValueRange<float>(0f, 1f));
            NeverDismemberTamed = Entry(Dismember, "NeverDismemberTamed", true,
                "Tamed creatures still get cuts, but never a sever (and so never a forced death).");
            SeverImpulse = Entry(Dismember, "SeverImpulse", 3.5f, "Metres per second added to the severed limb along the blow.",
                new AcceptableValueRange<float>(0f, 15f));
            GutsPerSever = Entry(Dismember, "GutsPerSever", 2, "Flying gut chunks per sever (a head gets one more).",
                new AcceptableValueRange<int>(0, 8));
            StumpSpurtSeconds = Entry(Dismember, "StumpSpurtSeconds", 2.5f, "Seconds the stump keeps spurting. 0 = no spurt.",
                new AcceptableValueRange<float>(0f, 10f));
            GroundPoolOnSever = Entry(Dismember, "GroundPoolOnSever", true,
                "Spread a blood pool on the ground under a sever. Skipped automatically when Crimson Blood is loaded "
                + "(it already pools every kill).");

            BodyCuts = Entry(Dismember, "BodyCuts", true,
                "A severing blow from a BodyCutSkills weapon can cut the body in two along the line of the swing "
                + "(across the chest, the waist, a shoulder down to the hip...) instead of taking a limb or the head "
                + "at a joint. Needs a creature with a ragdoll; Charred keep joint severs.");
            BodyCutChance = Entry(Dismember, "BodyCutChance", 0.7f,
                "Share (0-1) of severing blows that cut across the body when they can; the rest take a limb or the head at a joint.",
                new AcceptableValueRange<float>(0f, 1f));
            BodyCutMaxTilt = Entry(Dismember, "BodyCutMaxTilt", 60f,
                "Steepest body cut, in degrees away from straight across the spine. Steeper swings are tilted back to this. 0 = always straight across.",
                new AcceptableValueRange<float>(0f, 75f));
            BodyCutImpulse = Entry(Dismember, "BodyCutImpulse", 2.5f,
                "Metres per second the severed part gets along the swing (plus a little off the cut).",
                new AcceptableValueRange<float>(0f, 15f));
            BodyCutCaps = Entry(Dismember, "BodyCutCaps", true, "Fill each cut face with flesh. Off = the halves are open shells.");
            GutsPerBodyCut = Entry(Dismember, "GutsPerBodyCut", 3, "Flying gut chunks per body cut (needs the blood bundle).",
                new AcceptableValueRange<int>(0, 10));

            // Text lists like this one are read per hit only through the parsed sets. Changing the
            // text takes effect through the SettingChanged subscription at the end of Bind.
            FullCreatures = Entry(Creatures, "FullCreatures", DefaultFullCreatures,
                "Creatures (prefab names or patterns, comma separated) that get wounds and can be dismembered. "
                + "A * matches any run of characters anywhere in a name (Troll*, *_Hildir*, Charred_*_Fader).");
            CutsOnlyCreatures = Entry(Creatures, "CutsOnlyCreatures", DefaultCutsOnlyCreatures,
                "Creatures that get cuts and deep cuts but are never dismembered.");
            NeverAffect = Entry(Creatures, "NeverAffect", DefaultNeverAffect,
                "Creatures this mod never touches. Wins over both lists above. Players and bosses are always skipped.");

            // Names are matched to Skills.SkillType case-insensitively by TryParseSkill; unknown
            // names are dropped with a warning.
            SlashSkills = Entry(Weapons, "SlashSkills", "Swords,Knives,Axes",
                "Player weapon skills (Skills.SkillType names) whose slashing hits cut and dismember.");
            BodyCutSkills = Entry(Weapons, "BodyCutSkills", "Swords,Axes",
                "Weapon skills whose severing blows can cut across the body (BodyCuts). Knives only take limbs.");
            NeverWoundSkills = Entry(Weapons, "NeverWoundSkills",
                "Clubs,Spears,Polearms,Bows,Crossbows,Unarmed,Pickaxes,ElementalMagic,BloodMagic",
                "Player weapon skills that never leave a wound. Any other skill wounds only when slash is its "
                + "largest physical damage.");
            CreatureAttackersThatDismember = Entry(Weapons, "CreatureAttackersThatDismember",
                "Wolf,Wolf_cub,Fenring,Fenring_Cultist,Ulv,Bjorn,Unbjorn,Asksvin",
                "Creatures whose natural weapons (claws, bites) can cut and dismember other creatures. Any physical damage counts.");
            // Not subscribed to OnListChanged: a plain bool needs no parsing and is read directly.
            CreatureSlashAttacksCut = Entry(Weapons, "CreatureSlashAttacksCut", true,
                "A creature's hit on another creature leaves a cut (never a sever) when slash is its largest physical damage.");

            SeveredLimbLifetimeSeconds = Entry(Limbs, "SeveredLimbLifetimeSeconds", 600f,
                "Real seconds a severed limb lies in the world before it shrinks away.",
                new AcceptableValueRange<float>(5f, 7200f));
            MaxSeveredLimbs = Entry(Limbs, "MaxSeveredLimbs", 12, "Severed limbs kept at once; the oldest goes first.",
                new AcceptableValueRange<int>(1, 64));
            LimbDespawnDistance = Entry(Limbs, "LimbDespawnDistance", 150f,
                "A severed limb farther than this from the camera is removed.", new AcceptableValueRange<float>(20f, 1000f));
            GutLifetimeSeconds = Entry(Limbs, "GutLifetimeSeconds", 30f,
                "Seconds a flying gut chunk stays before it shrinks away.", new AcceptableValueRange<float>(2f, 600f));
            MaxGuts = Entry(Limbs, "MaxGuts", 20, "Gut chunks kept at once; the oldest goes first.",
                new AcceptableValueRange<int>(0, 100));

            UseBloodPack = Entry(Fx, "UseBloodPack", true,
                "Use the blood bundle (bradatro_bloodfx_v1) when it is installed. Off = plain fallback visuals even if it exists.");
            SplashScale = Entry(Fx, "SplashScale", 1f, "Scales the sever blood burst and stump spurt.",
                new AcceptableValueRange<float>(0.1f, 4f));
            MaxActiveSplashes = Entry(Fx, "MaxActiveSplashes", 12, "Bursts and spurts playing at once; the oldest is recycled.",
                new AcceptableValueRange<int>(1, 64));
            GroundPoolLifetimeSeconds = Entry(Fx, "GroundPoolLifetimeSeconds", 120f,
                "Seconds a ground pool stays before fading out.", new AcceptableValueRange<float>(5f, 1800f));
            MaxGroundPools = Entry(Fx, "MaxGroundPools", 8, "Ground pools kept at once; the oldest is recycled.",
                new AcceptableValueRange<int>(1, 64));

            EnableCarrying = Entry(Carrying, "EnableCarrying", true,
                "A severed limb that has come to rest can be picked up (E on it, or PickUpKey), carried in the hand, "
                + "thrown (attack) and dropped (E on nothing, or R). Other players with the mod see it; the server "
                + "needs nothing.");
            // KeyboardShortcut is a BepInEx type that the config file stores as text; the default
            // binds the P key with no modifiers.
            PickUpKey = Entry(Carrying, "PickUpKey", new KeyboardShortcut(KeyCode.P),
                "Picks up the severed limb under the crosshair, like E. With anything else under the crosshair it "
                + "drops the limb you carry. The Dead Remain's own PickUpKey only acts on carcasses, so the two can "
                + "share a key.");
            ThrowSpeed = Entry(Carrying, "ThrowSpeed", 10f,
                "Metres per second a thrown limb of 1 kg leaves the hand (plus your own speed). Heavier limbs go "
                + "slower (divided by the square root of the mass); big two-handed parts at 60 %.",
                new AcceptableValueRange<float>(2f, 30f));
            CarryHeavyLimbsTwoHanded = Entry(Carrying, "CarryHeavyLimbsTwoHanded", true,
                "Limbs 1.1 m long or more (a fuling berserker's arm) are carried across both arms in front of the "
                + "chest. Off = always hanging from the right hand.");

            VerboseLogging = Entry(Debug, "VerboseLogging", false, "Extra log lines while testing.");
            LogSeverEvents = Entry(Debug, "LogSeverEvents", false,
                "One '[dm]' info line per wound, sever and ragdoll apply in LogOutput.log (for scripted tests).");

            // Fills the parsed sets from the values just bound, which may come from an existing
            // file rather than the defaults.
            Reparse();

            // Only these eight entries feed parsed structures. Each change rebuilds all of them at
            // once and bumps ListsVersion a single time.
            FullCreatures.SettingChanged += OnListChanged;
            CutsOnlyCreatures.SettingChanged += OnListChanged;
            NeverAffect.SettingChanged += OnListChanged;
            SlashSkills.SettingChanged += OnListChanged;
            BodyCutSkills.SettingChanged += OnListChanged;
            NeverWoundSkills.SettingChanged += OnListChanged;
            CreatureAttackersThatDismember.SettingChanged += OnListChanged;
            BloodTints.SettingChanged += OnListChanged;
        }

        /// <summary>
        /// Ignores sender and args: any one list change rebuilds every parsed set, which keeps them
        /// consistent with each other.
        /// </summary>
        private static void OnListChanged(object sender, EventArgs args)
        {
            Reparse();
        }

        // The creature-name lists, the tints and the skill sets are checked per hit (tier, tint,
        // skill set); nobody reads the config file then. They are re-read here, every
        // SettingChanged, and ListsVersion tells the per-creature caches that something changed.
        internal static void Reparse()
        {
            // The parses run in this order. An exception stops the rest, so later sets keep their
            // previous contents while earlier ones are already replaced.
            try
            {
                // Each PatternSet is replaced by a new instance, while the skill sets and
                // TintRules are readonly and cleared and refilled in place.
                FullSet = PatternSet.Parse(FullCreatures.Value);
                CutsOnlySet = PatternSet.Parse(CutsOnlyCreatures.Value);
                NeverSet = PatternSet.Parse(NeverAffect.Value);
                DismemberAttackerSet = PatternSet.Parse(CreatureAttackersThatDismember.Value);
                ParseSkills(SlashSkills.Value, SlashSkillSet, "SlashSkills");
                ParseSkills(BodyCutSkills.Value, BodyCutSkillSet, "BodyCutSkills");
                ParseSkills(NeverWoundSkills.Value, NeverWoundSkillSet, "NeverWoundSkills");
                ParseTints(BloodTints.Value);
            }
            catch (Exception e)
            {
                // LogOnce is keyed by a fixed string, so repeated failures in one session are
                // logged only once.
                Plugin.LogOnce("config-parse", "Dismemberment: could not parse a list setting (" + e.Message + ").");
            }
            // Incremented even after a failed parse. It starts at 1 and only increases, so it
            // never equals the -1 that CreatureTiers.Invalidate writes, and that guarantees a
            // re-read.
            ListsVersion++;
        }

        // Unknown skill names are skipped (and logged), so the rest of the list keeps working.
        private static void ParseSkills(string text, HashSet<Skills.SkillType> into, string key)
        {
            // Cleared first so names removed from the setting stop counting. An empty or null text
            // leaves the set empty.
            into.Clear();
            if (string.IsNullOrEmpty(text)) return;
            // Both ',' and ';' separate names. "Swords; knives,,Axes" yields three skills, because
            // blanks are trimmed and empty pieces skipped.
            foreach (string raw in text.Split(new[] { ',', ';' }))
            {
                string name = raw.Trim();
                if (name.Length == 0) continue;
                Skills.SkillType skill;
                // One bad name costs only itself: "Swords,Sowrds,Axes" keeps Swords and Axes and
                // logs a warning about "Sowrds".
                if (TryParseSkill(name, out skill)) into.Add(skill);
                else if (Plugin.Log != null) Plugin.Log.LogWarning("Dismemberment: " + key + " has an unknown skill '" + name + "' (ignored).");
            }
        }

        /// <summary>
        /// Wraps Enum.Parse, which throws on names it cannot resolve, into a bool result. On
        /// failure skill is left as 0.
        /// </summary>
        private static bool TryParseSkill(string name, out Skills.SkillType skill)
        {
            skill = 0;
            try
            {
                // The true argument makes the match case-insensitive, so "axes" resolves to Axes.
                // Enum.Parse also accepts a numeric string such as "1" as that underlying value.
                skill = (Skills.SkillType)Enum.Parse(typeof(Skills.SkillType), name, true);
                return true;
            }
            catch { return false; }
        }

        private static void ParseTints(string text)
        {
            // Rules are kept in the order written, and CreatureTiers takes the first rule whose
            // pattern matches, so earlier rules win.
            TintRules.Clear();
            if (string.IsNullOrEmpty(text)) return;
            // Rules are split only on ';' because each colour uses ',' between its components.
            foreach (string raw in text.Split(new[] { ';' }))
            {
                string rule = raw.Trim();
                if (rule.Length == 0) continue;
                int equals = rule.IndexOf('=');
                // An index of -1 means no '=' at all; 0 means an empty pattern. Both are rejected
                // with a warning.
                if (equals <= 0) { WarnTint(rule); continue; }
                string pattern = rule.Substring(0, equals).Trim();
                // For "Charred*=0.30,0.16,0.10", the pattern is "Charred*" and parts holds "0.30",
                // "0.16" and "0.10".
                string[] parts = rule.Substring(equals + 1).Split(new[] { ',' });
                float r, g, b;
                // At least three numbers are needed. A fourth part is ignored, so "X=1,1,1,0.5"
                // still gets full alpha. Components are not clamped, so values above 1 brighten
                // the tint.
                if (parts.Length < 3 || !TryFloat(parts[0], out r) || !TryFloat(parts[1], out g) || !TryFloat(parts[2], out b))
                {
                    WarnTint(rule);
                    continue;
                }
                // Alpha is fixed at 1 and the colour is stored as given. "Charred*=0.30,0.16,0.10"
                // becomes Color(0.30, 0.16, 0.10, 1).
                TintRules.Add(new KeyValuePair<PatternSet, Color>(PatternSet.Parse(pattern), new Color(r, g, b, 1f)));
            }
        }

        private static void WarnTint(string rule)
        {
            // Called before Plugin.Log may exist when Bind runs early, hence the null check rather
            // than a direct call.
            if (Plugin.Log != null) Plugin.Log.LogWarning("Dismemberment: BloodTints rule '" + rule + "' is not pattern=r,g,b (ignored).");
        }

        private static bool TryFloat(string text, out float value)
        {
            // Invariant culture makes '.' the decimal point whatever the system locale, which
            // matters because ',' already separates components. NumberStyles.Float accepts a sign
            // and an exponent such as 1e-1.
            return float.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        // Explicit Order values paint the settings window top to bottom in the order the entries are
        // declared here (which is also how the config file is laid out); declaration order alone is
        // not kept by the window's own sort.
        private static ConfigEntry<T> Entry<T>(string section, string key, T value, string description, AcceptableValueBase range = null)
        {
            // A null range binds the entry without limits. The attributes object travels as the
            // description's tag, where the settings window reads Order; with order at 3 this entry
            // gets Order 997.
            return file.Bind(section, key, value, new ConfigDescription(description, range,
                new ConfigurationManagerAttributes { Order = 1000 - order++ }));
        }

        /// <summary>
        /// Compared against each PrefabInfo's ListsVersion in CreatureTiers.Refresh; any mismatch
        /// recomputes tier and tint for that prefab.
        /// </summary>
        internal static int ListsVersion = 1;
        /// <summary>
        /// Created empty so lookups made before Bind find a set rather than null. Reparse swaps in
        /// a fresh instance on every change.
        /// </summary>
        internal static PatternSet FullSet = new PatternSet();
        internal static PatternSet CutsOnlySet = new PatternSet();
        internal static PatternSet NeverSet = new PatternSet();
        internal static PatternSet DismemberAttackerSet = new PatternSet();
        /// <summary>
        /// Readonly references that Reparse clears and refills, so a reference held elsewhere
        /// always sees the current contents.
        /// </summary>
        internal static readonly HashSet<Skills.SkillType> SlashSkillSet = new HashSet<Skills.SkillType>();
        internal static readonly HashSet<Skills.SkillType> BodyCutSkillSet = new HashSet<Skills.SkillType>();
        internal static readonly HashSet<Skills.SkillType> NeverWoundSkillSet = new HashSet<Skills.SkillType>();
        /// <summary>
        /// Ordered pattern-to-colour pairs; a list rather than a dictionary, because order decides
        /// which matching rule wins.
        /// </summary>
        internal static readonly List<KeyValuePair<PatternSet, Color>> TintRules = new List<KeyValuePair<PatternSet, Color>>();
    }
}
