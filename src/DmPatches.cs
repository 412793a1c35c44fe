/*
 * Hook installation and ragdoll tagging for severs. DmPatches installs the damage, ragdoll and
 * carry hook sets and records, by feature name, whether each patch went in, for the load summary.
 * RagdollHooks carries a pending sever onto the dead creature's ragdoll. The Setup postfix writes
 * the bone or cut, direction, point, seed, source prefab and a network-time stamp into the
 * ragdoll's ZDO. The Start postfix, on any peer, reads these keys back, judges whether the sever
 * is fresh, applies it and hands the result to corpse wounds, so a peer that did not see the death
 * can still apply the sever from the ZDO.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    internal static class DmPatches
    {
        public static void Install(Harmony harmony)
        {
            DamageHooks.Install(harmony);
            RagdollHooks.Install(harmony);
            CarryHooks.Install(harmony);
        }

        /// <summary>
        /// TryPatch returns whether the patch went in. A null target (method not found) and a
        /// Harmony error both mark the feature as failed and log a warning instead of throwing, so
        /// one bad hook does not stop the others.
        /// </summary>
        internal static bool TryPatch(Harmony harmony, string feature, MethodBase target,
            HarmonyMethod prefix, HarmonyMethod postfix, HarmonyMethod finalizer = null)
        {
            if (target == null)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Dismemberment: hook for '" + feature + "' not found in this Valheim build; that feature is off.");
                return false;
            }

            try
            {
                harmony.Patch(target, prefix: prefix, postfix: postfix, finalizer: finalizer);
                // Feature names are appended as given, so patching the same feature twice lists it
                // twice.
                Installed.Add(feature);
                return true;
            }
            catch (Exception e)
            {
                Failed.Add(feature);
                Plugin.Log.LogWarning("Dismemberment: could not patch " + target.DeclaringType + "." + target.Name + " for '" + feature + "': " + e.Message);
                return false;
            }
        }

        public static string Summary()
        {
            // With a and b installed and c failed, the result is "a, b (off: c)". With nothing
            // installed, the result starts with the bare " (off: ..." part.
            string kept = string.Join(", ", Installed.ToArray());
            if (Failed.Count > 0)
            {
                kept = kept + " (off: " + string.Join(", ", Failed.ToArray()) + ")";
            }

            return kept;
        }

        /// <summary>
        /// These lists are filled during Awake and kept for the life of the process.
        /// </summary>
        private static readonly List<string> Installed = new List<string>();
        private static readonly List<string> Failed = new List<string>();
    }

    // ---- Ragdoll.Setup / Ragdoll.Start ---------------------------------------------------

    internal static class RagdollHooks
    {
        /// <summary>
        /// These are stable string hashes, so every peer derives the same ZDO keys for the sever
        /// data.
        /// </summary>
        internal static readonly int KeyBone = "dm_bone".GetStableHashCode();
        internal static readonly int KeyLive = "dm_live".GetStableHashCode();
        internal static readonly int KeyDir = "dm_dir".GetStableHashCode();
        internal static readonly int KeyPoint = "dm_pt".GetStableHashCode();
        internal static readonly int KeySeed = "dm_seed".GetStableHashCode();
        internal static readonly int KeySource = "dm_src".GetStableHashCode();
        internal static readonly int KeyTime = "dm_t".GetStableHashCode();

        // How long after tagging a ragdoll still counts as freshly severed.
        private const double FreshMilliseconds = 4000.0;

        internal static void Install(Harmony harmony)
        {
            DmPatches.TryPatch(harmony, "ragdoll tag",
                AccessTools.Method(typeof(Ragdoll), "Setup", new Type[]
                {
                    typeof(Vector3), typeof(float), typeof(float), typeof(float), typeof(CharacterDrop), typeof(int), typeof(bool)
                }),
                prefix: null,
                postfix: new HarmonyMethod(typeof(RagdollHooks), nameof(SetupPostfix)));

            DmPatches.TryPatch(harmony, "ragdoll apply",
                AccessTools.Method(typeof(Ragdoll), "Start", Type.EmptyTypes),
                prefix: null,
                postfix: new HarmonyMethod(typeof(RagdollHooks), nameof(StartPostfix)));
        }

        // ---- Setup ----------------------------------------------------------------------

        private static void SetupPostfix(Ragdoll __instance)
        {
            try
            {
                // BindCurrent runs before the pending check, so corpse wounds attach even to a
                // ragdoll without a sever.
                CorpseWounds.BindCurrent(__instance);

                PendingSever pending = SeverPlanner.Current;
                if (pending == null || __instance == null)
                {
                    return;
                }

                ZNetView nview = Reflect.NView(__instance);
                // Without a valid ZDO there is nowhere to store the sever, and it is dropped.
                ZDO zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
                if (zdo == null)
                {
                    return;
                }

                // A body cut stores its tag through BodyCut. A limb sever stores the ragdoll and
                // live bone names, and StartPostfix tells the two apart by these entries.
                if (pending.Cut)
                {
                    BodyCut.Tag(zdo, pending);
                }
                else
                {
                    zdo.Set(KeyBone, pending.RagdollBone);
                    zdo.Set(KeyLive, pending.LiveBone);
                }
                zdo.Set(KeyDir, pending.Dir);
                zdo.Set(KeyPoint, pending.Point);
                zdo.Set(KeySeed, pending.Seed, false);
                zdo.Set(KeySource, pending.Prefab);

                // The stamp is in milliseconds of network time. With no ZNet it is 0, which
                // StartPostfix reads as unstamped.
                long now = ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : 0L;
                zdo.Set(KeyTime, now);

                // Current is cleared once it is used, so one pending sever tags only one ragdoll.
                SeverPlanner.Current = null;
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ragdoll-setup", "Dismemberment: tagging the ragdoll threw (" + e.Message + "); that sever shows no limb.");
            }
        }

        // ---- Start ----------------------------------------------------------------------

        private static void StartPostfix(Ragdoll __instance)
        {
            try
            {
                if (__instance == null || !DmConfig.Enabled.Value)
                {
                    return;
                }

                ZNetView nview = Reflect.NView(__instance);
                if (nview == null || !nview.IsValid())
                {
                    return;
                }

                ZDO zdo = nview.GetZDO();
                if (zdo == null)
                {
                    return;
                }

                // This runs on every peer that starts the ragdoll, owner or not.
                bool isOwner = nview.IsOwner();
                // An empty bone name means no limb sever was tagged.
                string bone = zdo.GetString(KeyBone, "");
                bool isCut = BodyCut.HasCut(zdo);

                bool wanted = DmConfig.KeepWoundsOnCorpse.Value && DmConfig.EnableWounds.Value;

                // A sever is applied only when one is tagged and dismemberment is on. When corpse
                // wounds are wanted, the wound-only work still continues.
                bool hasSever = (bone.Length > 0 || isCut) && DmConfig.EnableDismemberment.Value;
                if (!hasSever && !wanted)
                {
                    return;
                }

                RagdollBones bones = null;
                HashSet<Transform> removed = null;
                if (hasSever)
                {
                    bones = RagdollBones.Build(__instance.transform);

                    // The age of the sever is read off the ZDO against the tagging stamp.
                    long stamped = zdo.GetLong(KeyTime, 0L);
                    double agoMs = (ZNet.instance != null ? ZNet.instance.GetTimeSeconds() * 1000.0 : 0.0) - stamped;
                    // Fresh means stamped within 4 seconds of now, either way. A stamp of 10000
                    // with now at 12500 gives 2500 ms and is fresh; now at 15000 gives 5000 ms and
                    // is not. Without a stamp, only the owner treats the sever as fresh.
                    bool fresh = stamped > 0 ? (agoMs < FreshMilliseconds && agoMs > -FreshMilliseconds) : isOwner;

                    // Either path returns the transforms it removed, for corpse wounds to use.
                    // Without a sever, both bones and removed stay null.
                    removed = isCut
                        ? BodyCut.Apply(__instance, zdo, fresh)
                        : RagdollSever.ApplyToRagdoll(__instance, bones, zdo, bone, fresh);
                }

                if (wanted)
                {
                    CorpseWounds.OnRagdollStart(__instance, bones, removed, isOwner);
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("ragdoll-start", "Dismemberment: applying to a ragdoll threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
            }
        }

    }
}
