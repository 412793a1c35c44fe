/*
 * These hooks decide, for each damaging hit on a non-player, non-boss creature, whether it makes a
 * sever, a wound mark or nothing. On the creature's owner, a prefix on ApplyDamage records health
 * and the postfix compares it after the hit; OnOwnerHit then tries SeverPlanner first and places a
 * wound only if no limb came off. When the local player hits a creature that another peer owns,
 * DamagePrefix predicts the outcome from a rescaled copy of the hit and places only wounds. Around
 * OnDeath, a prefix starts the sever and corpse-wound hand-off for the ragdoll, and a finalizer
 * clears the shared Current fields.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    // The owner-side postfix runs at high priority and before the blood companion mod, so
    // it classifies the hit before that mod's own handling of it.
    internal static class DamageHooks
    {
        internal static void Install(Harmony harmony)
        {
            // Priority and ordering are set on the HarmonyMethod passed to Patch, which is what
            // places this postfix among other mods' postfixes on the same method.
            HarmonyMethod applyPostfix = new HarmonyMethod(typeof(DamageHooks), "ApplyDamagePostfix");
            applyPostfix.priority = Priority.High;
            applyPostfix.before = new string[] { "bradatro.valheim.crimsonblood" };

            // ApplyDamage runs on the creature's owner. Damage is hooked separately for the
            // attacker's client, so a creature owned by another peer can still be wounded.
            DmPatches.TryPatch(harmony, "wounds+sever (owner)",
                AccessTools.Method(typeof(Character), "ApplyDamage",
                    new Type[] { typeof(HitData), typeof(bool), typeof(bool), typeof(HitData.DamageModifier) }),
                prefix: new HarmonyMethod(typeof(DamageHooks), "ApplyDamagePrefix"),
                postfix: applyPostfix);

            DmPatches.TryPatch(harmony, "wounds (attacker)",
                AccessTools.Method(typeof(Character), nameof(Character.Damage), new Type[] { typeof(HitData) }),
                prefix: new HarmonyMethod(typeof(DamageHooks), "DamagePrefix"),
                postfix: null);

            // The finalizer runs after OnDeath even when OnDeath throws, so the static Current
            // fields do not outlive this death call.
            DmPatches.TryPatch(harmony, "death hand-off",
                AccessTools.Method(typeof(Character), "OnDeath", Type.EmptyTypes),
                prefix: new HarmonyMethod(typeof(DamageHooks), "OnDeathPrefix"),
                postfix: null,
                finalizer: new HarmonyMethod(typeof(DamageHooks), "OnDeathFinalizer"));
        }

        // ---- owner side ------------------------------------------------------------------

        private static void ApplyDamagePrefix(Character __instance, out DamageState __state)
        {
            // The state starts invalid, so any early return or exception makes the postfix skip
            // the hit.
            __state = default(DamageState);
            try
            {
                if (!DmConfig.Enabled.Value)
                {
                    return;
                }

                if (__instance == null || __instance.IsPlayer())
                {
                    return;
                }

                __state.HealthBefore = __instance.GetHealth();
                // Only a living creature is tracked, so a hit on one already at 0 health is
                // skipped by the postfix.
                __state.Valid = __state.HealthBefore > 0f;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("apply-prefix", "Dismemberment: ApplyDamage prefix threw (" + e.Message + ").");
            }
        }

        [HarmonyBefore("bradatro.valheim.crimsonblood")]
        [HarmonyPriority(Priority.High)]
        private static void ApplyDamagePostfix(Character __instance, HitData hit, DamageState __state)
        {
            // Harmony passes the prefix's __state for this same call into the postfix.
            if (!__state.Valid)
            {
                return;
            }

            try
            {
                OnOwnerHit(__instance, hit, __state.HealthBefore);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("apply-postfix", "Dismemberment: owner hit threw (" + e.GetType().Name + ": " + e.Message + "); that hit made no wound.\n" + e.StackTrace);
            }
        }

        // Runs once per hit that actually reduced health, on the creature's owner.
        private static void OnOwnerHit(Character character, HitData hit, float healthBefore)
        {
            if (hit == null || character == null)
            {
                return;
            }

            // Ownership is checked again here. Non-owners are handled by DamagePrefix instead.
            ZNetView nview = Reflect.NView(character);
            if (nview == null || !nview.IsValid() || !nview.IsOwner())
            {
                return;
            }

            if (character.IsBoss())
            {
                return;
            }

            float health = character.GetHealth();
            // The small margin ignores float noise. With healthBefore 50, a health of 50 returns
            // here and 49.5 goes on. A NaN health also fails the comparison and returns.
            if (!(health < healthBefore - 0.0001f))
            {
                // Hits that did not lower health are dropped.
                return;
            }

            // A creature whose tier is None gets no marks and no severs.
            PrefabInfo info = CreatureTiers.InfoFor(character);
            CreatureTier tier = CreatureTiers.TierOf(character, info);
            if (tier == CreatureTier.None)
            {
                return;
            }

            GateResult gate = WoundGate.Classify(hit, character);
            if (gate == GateResult.None)
            {
                // No blood by design.
                return;
            }

            // A positive max is required before the division below.
            float max = character.GetMaxHealth();
            if (max <= 0f)
            {
                return;
            }

            // This is the remaining share of health: 30 of 120 gives 0.25, and a killing hit gives
            // 0 or less.
            float fraction = health / max;

            // A successful sever ends the hit, so a limb cut off by this hit does not also get a
            // wound mark from it.
            if (SeverPlanner.TryOwnerSever(character, hit, info, tier, gate, fraction))
            {
                return;
            }

            if (!DmConfig.EnableWounds.Value)
            {
                return;
            }

            // Killing hits leave a mark only when wounds are kept on corpses.
            if (fraction <= 0f && !DmConfig.KeepWoundsOnCorpse.Value)
            {
                return;
            }

            // A wound away from the camera is only removed again, so it is not placed at all.
            if (!WoundMarks.InView(WoundMarks.HitPoint(character, hit)))
            {
                return;
            }

            // A fraction above the threshold gives a plain cut, and a fraction at or below it
            // gives a deep cut. With a threshold of 0.3, a fraction of 0.25 gives DeepCut and 0.5
            // gives Cut.
            WoundTier wound = fraction > DmConfig.DeepCutThreshold.Value ? WoundTier.Cut : WoundTier.DeepCut;
            WoundMarks.AddFromHit(character, info, hit, wound, "owner");
        }

        // ---- attacker side ---------------------------------------------------------------

        // Runs on the local player's client for a hit on a creature another peer owns. The
        // wound is judged from a local copy of the hit, scaled the way the owner would.
        private static void DamagePrefix(Character __instance, HitData hit)
        {
            try
            {
                if (!DmConfig.Enabled.Value || !DmConfig.EnableWounds.Value)
                {
                    return;
                }

                if (hit == null || __instance == null || __instance.IsPlayer())
                {
                    return;
                }

                Player player = Player.m_localPlayer;
                // Only hits dealt by the local player are predicted here.
                if (player == null || hit.m_attacker != player.GetZDOID())
                {
                    return;
                }

                if (__instance.IsBoss())
                {
                    return;
                }

                ZNetView nview = Reflect.NView(__instance);

                // The owner returns here because its hits go through the ApplyDamage postfix, so
                // one client does not mark the same hit twice.
                if (nview == null || !nview.IsValid() || nview.IsOwner())
                {
                    return;
                }

                PrefabInfo info = CreatureTiers.InfoFor(__instance);
                CreatureTier tier = CreatureTiers.TierOf(__instance, info);
                if (tier == CreatureTier.None)
                {
                    return;
                }

                // The hit is cloned so the scaling below does not change the hit the game goes on
                // to apply.
                HitData scaled = hit.Clone();
                // Scaling runs in a fixed order. A staggering creature takes double damage, then
                // the creature's resistances apply, then the enemy difficulty scale when a game
                // exists, then the global player damage rate. The modifier returned by
                // ApplyResistance is not used.
                if (__instance.IsStaggering())
                {
                    scaled.ApplyModifier(2f);
                }

                HitData.DamageModifier unusedModifier;
                scaled.ApplyResistance(__instance.GetDamageModifiers(null), out unusedModifier);

                if (Game.instance != null)
                {
                    scaled.ApplyModifier(Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position));
                }

                scaled.ApplyModifier(Game.m_playerDamageRate);

                // Fire, poison and spirit are left out of the total.
                scaled.m_damage.m_fire = 0f;
                scaled.m_damage.m_poison = 0f;
                scaled.m_damage.m_spirit = 0f;

                // A total of 0.1 or less counts as no hit.
                float total = scaled.GetTotalDamage();
                if (total <= 0.1f)
                {
                    return;
                }

                GateResult gate = WoundGate.Classify(scaled, __instance);
                if (gate == GateResult.None)
                {
                    return;
                }

                float before = __instance.GetHealth();
                float max = __instance.GetMaxHealth();
                // Dead creatures are skipped, and a positive max also guards the division.
                if (before <= 0f || max <= 0f)
                {
                    return;
                }

                // This is the predicted remaining share: before 80, total 30 and max 100 give 0.5.
                float fraction = (before - total) / max;

                // A predicted sever needs a Full tier, a CutAndDismember gate, dismemberment
                // turned on and a fraction below the dismember threshold.
                if (tier == CreatureTier.Full && gate == GateResult.CutAndDismember
                    && DmConfig.EnableDismemberment.Value && fraction < DmConfig.DismemberThreshold.Value)
                {
                    if (!DmConfig.NeverDismemberTamed.Value || !__instance.IsTamed())
                    {
                        // A sever counts as certain only when the chance is 1 or more and some
                        // bone row accepts the slash damage. Any lower chance falls through to a
                        // graze.
                        if (DmConfig.DismemberChance.Value >= 1f && HasSeverableRow(info, scaled.m_damage.m_slash))
                        {
                            // A limb will come off this hit through the owner's copy, so the
                            // mark waits for whatever the owner's copy does.
                            return;
                        }

                        // Chance, or the swing was too weak: a graze runs wherever no limb broke.
                    }
                }

                if (fraction <= 0f && !DmConfig.KeepWoundsOnCorpse.Value)
                {
                    return;
                }

                // The hit point comes from the original hit, which the clone leaves unchanged.
                if (!WoundMarks.InView(WoundMarks.HitPoint(__instance, hit)))
                {
                    return;
                }

                // The cut rule is the same as on the owner, applied to the predicted fraction.
                WoundTier wound = fraction > DmConfig.DeepCutThreshold.Value ? WoundTier.Cut : WoundTier.DeepCut;
                WoundMarks.AddFromHit(__instance, info, hit, wound, "attacker");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("damage-prefix", "Dismemberment: attacker hit threw (" + e.GetType().Name + ": " + e.Message + ").");
            }
        }

        // True when some row of the creature's bone table accepts this much slash damage.
        private static bool HasSeverableRow(PrefabInfo info, float slash)
        {
            // A missing info, a missing row list or an empty list means no row can be cut.
            List<BoneRow> rows = info != null ? info.Rows : null;
            if (rows == null)
            {
                return false;
            }

            for (int i = 0; i < rows.Count; i++)
            {
                // The first match wins. Rows with MinDamage 40 and 25 and a slash of 30 return
                // true on the second row.
                if (rows[i].MinDamage <= slash)
                {
                    return true;
                }
            }

            return false;
        }

        // ---- death hand-off --------------------------------------------------------------

        private static void OnDeathPrefix(Character __instance)
        {
            // These fields are cleared before any check, so a creature that leaves early cannot
            // carry state from an earlier death into a ragdoll.
            SeverPlanner.Current = null;
            CorpseWounds.Current = null;

            try
            {
                if (!DmConfig.Enabled.Value || __instance == null || __instance.IsPlayer())
                {
                    return;
                }

                ZNetView nview = Reflect.NView(__instance);
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }

                // The death hand-off starts only on the owner of a non-player creature. The corpse
                // wound snapshot also needs both wound options on.
                SeverPlanner.BeginDeath(__instance);
                if (DmConfig.KeepWoundsOnCorpse.Value && DmConfig.EnableWounds.Value)
                {
                    CorpseWounds.SnapshotOnDeath(__instance);
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("death-prefix", "Dismemberment: OnDeath prefix threw (" + e.Message + ").");
            }
        }

        private static void OnDeathFinalizer()
        {
            SeverPlanner.Current = null;
            CorpseWounds.Current = null;
        }
    }
}
