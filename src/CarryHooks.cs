/*
 * Harmony prefixes tie a carried limb to the carrier's game calls. Two prefixes rewrite the
 * carrier animator's "statef" and "statei" values while LimbCarry reports a forced state. One
 * prefix hands the local player's attack to LimbCarry.OnAttack. Two more drop the carried limb
 * when the carrier equips a hand item or calls ShowHandItems. Each hook reads LimbCarry's static
 * state and catches its own exceptions, logging each failure once, so a fault leaves the game's
 * call to run as it would without the hook.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    internal static class CarryHooks
    {
        /// <summary>
        /// The hashes are computed once, so each animator call only compares two ints and does not
        /// hash the name again.
        /// </summary>
        internal static readonly int StatefHash = ZSyncAnimation.GetHash("statef");
        internal static readonly int StateiHash = ZSyncAnimation.GetHash("statei");

        /// <summary>
        /// Each target is patched separately, so a method missing from the game build turns off
        /// only that feature and the others still install.
        /// </summary>
        internal static void Install(Harmony harmony)
        {
            DmPatches.TryPatch(harmony, "carry stance",
                AccessTools.Method(typeof(ZSyncAnimation), "SetFloat",
                    new Type[] { typeof(int), typeof(float) }),
                prefix: new HarmonyMethod(typeof(CarryHooks), "SetFloatPrefix"),
                postfix: null);
            DmPatches.TryPatch(harmony, "carry stance int",
                AccessTools.Method(typeof(ZSyncAnimation), "SetInt",
                    new Type[] { typeof(int), typeof(int) }),
                prefix: new HarmonyMethod(typeof(CarryHooks), "SetIntPrefix"),
                postfix: null);
            DmPatches.TryPatch(harmony, "carry throw",
                AccessTools.Method(typeof(Humanoid), "StartAttack",
                    new Type[] { typeof(Character), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CarryHooks), "StartAttackPrefix"),
                postfix: null);
            DmPatches.TryPatch(harmony, "carry equip",
                AccessTools.Method(typeof(Humanoid), "EquipItem",
                    new Type[] { typeof(ItemDrop.ItemData), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CarryHooks), "EquipItemPrefix"),
                postfix: null);
            DmPatches.TryPatch(harmony, "carry show hands",
                AccessTools.Method(typeof(Humanoid), "ShowHandItems",
                    new Type[] { typeof(bool), typeof(bool) }),
                prefix: new HarmonyMethod(typeof(CarryHooks), "ShowHandItemsPrefix"),
                postfix: null);
        }

        // ---- the one-hand stance ---------------------------------------------------------
        //
        // While a limb is carried, the animator's "statef" and "statei" values of the carrier
        // are forced to the carry's state for as long as the carry lasts.

        private static void SetFloatPrefix(ZSyncAnimation __instance, int hash, ref float value)
        {
            try
            {
                // A negative ForcedState means no carry is forcing a stance. The hash test comes
                // before the carrier lookup, so unrelated parameters leave after two int checks.
                if (LimbCarry.ForcedState < 0 || hash != StatefHash)
                {
                    return;
                }

                // Animators of other characters keep their own values.
                if (!LimbCarry.IsCarrierAnimator(__instance))
                {
                    return;
                }

                // Rewriting the ref argument makes the original SetFloat store the forced value.
                // The prefix returns void, so the original always runs; a ForcedState of 3 arrives
                // as 3.0f.
                value = LimbCarry.ForcedState;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-setfloat", "Dismemberment: the carry stance hook threw (" + e.Message + ").");
            }
        }

        private static void SetIntPrefix(ZSyncAnimation __instance, int hash, ref int value)
        {
            try
            {
                if (LimbCarry.ForcedState < 0 || hash != StateiHash)
                {
                    return;
                }

                if (!LimbCarry.IsCarrierAnimator(__instance))
                {
                    return;
                }

                // This is the same rewrite for the integer parameter, with the carry's state
                // written unchanged.
                value = LimbCarry.ForcedState;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-setint", "Dismemberment: the carry stance hook threw (" + e.Message + ").");
            }
        }

        // ---- attacks ---------------------------------------------------------------------
        //
        // While the carry blocks attacks, the local player's attack call is handed to the
        // carry instead of the game's attack path.

        private static bool StartAttackPrefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            try
            {
                // Returning true lets the game's own attack run.
                if (!LimbCarry.BlocksAttacks)
                {
                    return true;
                }

                // Only the local player's attack is diverted, so other humanoids attack normally
                // even during a carry.
                if (__instance != Player.m_localPlayer)
                {
                    return true;
                }

                // Returning false skips the game's StartAttack, so the caller sees whatever
                // OnAttack reports.
                __result = LimbCarry.OnAttack(__instance, secondaryAttack);
                return false;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-attack", "Dismemberment: the carry attack hook threw (" + e.Message + ").");
                // On failure the game's attack runs, so a broken hook does not block the swing.
                return true;
            }
        }

        // ---- dropping the hand item on its own -------------------------------------------
        //
        // Equipping an item that goes in the hand is the cue to let go of the carried limb.

        private static void EquipItemPrefix(Humanoid __instance, ItemDrop.ItemData item)
        {
            try
            {
                if (!LimbCarry.IsCarrier(__instance))
                {
                    return;
                }

                // A null item, or one without shared data, is ignored and equipping goes on as
                // usual.
                if (item == null || item.m_shared == null)
                {
                    return;
                }

                if (!TakesAHand(item.m_shared.m_itemType))
                {
                    return;
                }

                // The limb is kept while the carrier is attacking or dodging. The equip itself
                // proceeds in every case, because a void prefix cannot skip the original.
                if (__instance.InAttack() || __instance.InDodge())
                {
                    return;
                }

                LimbCarry.Drop("equip");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-equip", "Dismemberment: the carry equip hook threw (" + e.Message + ").");
            }
        }

        // The item types that put something in a hand.
        private static bool TakesAHand(ItemDrop.ItemData.ItemType type)
        {
            // Any type not listed falls through to false, so equipping such an item keeps the limb
            // in hand.
            switch (type)
            {
                case ItemDrop.ItemData.ItemType.OneHandedWeapon:
                case ItemDrop.ItemData.ItemType.Bow:
                case ItemDrop.ItemData.ItemType.Shield:
                case ItemDrop.ItemData.ItemType.TwoHandedWeapon:
                case ItemDrop.ItemData.ItemType.Torch:
                case ItemDrop.ItemData.ItemType.Tool:
                case ItemDrop.ItemData.ItemType.Attach_Atgeir:
                case ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft:
                    return true;
            }

            return false;
        }

        private static void ShowHandItemsPrefix(Humanoid __instance)
        {
            try
            {
                // Any call on the carrier drops the limb, whatever its two bool arguments are, and
                // the call itself then runs unchanged.
                if (!LimbCarry.IsCarrier(__instance))
                {
                    return;
                }

                LimbCarry.Drop("show hands");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("carry-show", "Dismemberment: the carry hide-key hook threw (" + e.Message + ").");
            }
        }
    }
}
