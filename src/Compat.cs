using System;
using System.Reflection;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>
    /// Soft dependencies on other mods, detected by plugin GUID and reached by reflection;
    /// nothing references another mod at compile time.
    /// - Crimson Blood draws hit blood and kill pools; this mod draws wounds and severs.
    /// - The Dead Remain: TieToCarcassOf hands each severed limb to the carcass, where it
    ///   stays until the carcass is down to bones. Builds without that API keep the
    ///   plugin's own lifetime rule.
    /// </summary>
    internal static class Compat
    {
        /// <summary>
        /// Must equal the other plugins' GUIDs exactly, because PluginInfos is keyed by GUID.
        /// </summary>
        public const string CrimsonBloodGuid = "bradatro.valheim.crimsonblood";
        public const string DeadRemainGuid = "bradatro.valheim.thedeadremain";

        // The three TheDeadRemain calls the plugin makes, resolved once in Detect.
        // Each can be missing independently on an older build.
        private static MethodInfo tieToCarcassOf;
        private static MethodInfo untie;
        private static MethodInfo isLocalPlayerDragging;

        public static bool CrimsonBloodLoaded { get; private set; }
        public static bool DeadRemainLoaded { get; private set; }

        // Whether TheDeadRemain can get a picked-up limb off its carcass cleanly.
        internal static bool CanUntie
        {
            get { return untie != null; }
        }

        public static void Detect()
        {
            try
            {
                // If listing throws, both flags keep their prior values (false on a first call)
                // and the mod runs on its own.
                CrimsonBloodLoaded = Chainloader.PluginInfos.ContainsKey(CrimsonBloodGuid);
                DeadRemainLoaded = Chainloader.PluginInfos.ContainsKey(DeadRemainGuid);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("compat", "Dismemberment: could not list loaded plugins (" + ex.Message + ").");
            }

            if (CrimsonBloodLoaded)
            {
                Plugin.Log.LogInfo("Dismemberment: Crimson Blood found; it draws hit blood and kill pools, " +
                                   "this mod draws wounds and severs.");
            }
            if (DeadRemainLoaded)
            {
                // Looked up by full type name, so a renamed namespace or class reads the same as
                // an older build.
                var api = AccessTools.TypeByName("TheDeadRemain.DeadRemainApi");
                if (api != null)
                {
                    // Matched on exact parameter types (GameObject, GameObject). The return type
                    // is not checked here; a non-bool result reads as false at the call site.
                    tieToCarcassOf = AccessTools.Method(api, "TieToCarcassOf", new[] { typeof(GameObject), typeof(GameObject) });
                }
                if (tieToCarcassOf != null)
                {
                    Plugin.Log.LogInfo("Dismemberment: The Dead Remain found; severed limbs stay with their carcass " +
                                       "until it is down to bones.");
                }
                else
                {
                    Plugin.Log.LogWarning("Dismemberment: The Dead Remain found but its TieToCarcassOf API is missing " +
                                          "(an older build); severed limbs keep Dismemberment's own lifetime " +
                                          "(6 - Severed Limbs).");
                }

                if (api != null)
                {
                    // Resolved whenever the API type exists, independently of TieToCarcassOf.
                    untie = api.GetMethod("Untie", BindingFlags.Public | BindingFlags.Static,
                                          null, new[] { typeof(GameObject) }, null);
                    isLocalPlayerDragging = api.GetMethod("IsLocalPlayerDragging",
                                                          BindingFlags.Public | BindingFlags.Static,
                                                          null, Type.EmptyTypes, null);
                    // Signature but not contract: drop a member that returns the wrong type.
                    if (untie != null && untie.ReturnType != typeof(bool)) { untie = null; }
                    if (isLocalPlayerDragging != null && isLocalPlayerDragging.ReturnType != typeof(bool))
                    {
                        isLocalPlayerDragging = null;
                    }
                }
                // Only logged when tying works, since otherwise this mod never hands a limb to a
                // carcass.
                if (tieToCarcassOf != null && untie == null)
                {
                    Plugin.Log.LogInfo("Dismemberment: The Dead Remain has no Untie API (an older build); a limb " +
                                       "picked up off a carcass is carried as an untied copy.");
                }
            }
        }

        // The argument arrays are reused instead of allocated per call, and cleared after each call.
        private static readonly object[] TieArgs = new object[2];
        /// <summary>
        /// Sharing these arrays keeps calls to one thread at a time. Clearing them stops the
        /// statics from holding the limb and carcass alive.
        /// </summary>
        private static readonly object[] UntieArgs = new object[1];

        /// <summary>TheDeadRemain's Untie: detaches a limb that is sitting on a dead
        /// creature. False with no remains and on a build without the API.</summary>
        internal static bool UntieFromDeadRemain(GameObject limb)
        {
            if (untie == null || limb == null) { return false; }
            try
            {
                UntieArgs[0] = limb;
                object result = untie.Invoke(null, UntieArgs);
                // A null or non-bool result counts as false.
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                // Invoke wraps the callee's exception in a TargetInvocationException; the inner
                // exception carries the real message.
                Exception inner = ex.InnerException ?? ex;
                Plugin.LogOnce("untie",
                               "Dismemberment: The Dead Remain's Untie threw (" + inner.Message + "); limbs " +
                               "taken off carcasses are carried as untied copies.");
                // Turned off for the rest of the session after one throw, so CanUntie becomes
                // false and the log line appears once.
                untie = null;
                return false;
            }
            finally
            {
                UntieArgs[0] = null;
            }
        }

        /// <summary>TheDeadRemain's IsLocalPlayerDragging (false without the API).</summary>
        internal static bool IsLocalPlayerDragging()
        {
            if (isLocalPlayerDragging == null) { return false; }
            try
            {
                object result = isLocalPlayerDragging.Invoke(null, null);
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                // Permanent: stop asking rather than paying a reflection exception,
                // and logging, on every carry hit forever.
                Plugin.LogOnce("is-dragging",
                               "Dismemberment: The Dead Remain's IsLocalPlayerDragging threw (" +
                               inner.Message + "); ignored from now on.");
                isLocalPlayerDragging = null;
                return false;
            }
        }

        /// <summary>
        /// True only when The Dead Remain accepted the limb. On false, the caller keeps the limb's
        /// own lifetime.
        /// </summary>
        internal static bool TryHandOffLimbToDeadRemain(GameObject limb, GameObject body)
        {
            if (tieToCarcassOf == null || limb == null || body == null) { return false; }
            try
            {
                TieArgs[0] = limb;
                TieArgs[1] = body;
                object result = tieToCarcassOf.Invoke(null, TieArgs);
                return result is bool && (bool)result;
            }
            catch (Exception ex)
            {
                Exception inner = ex.InnerException ?? ex;
                Plugin.LogOnce("tie-carcass",
                               "Dismemberment: handing a limb to The Dead Remain threw (" + inner.Message + "); " +
                               "limbs keep their own lifetime.");
                // Same rule as Untie: one throw turns the hand-off off for the session.
                tieToCarcassOf = null;
                return false;
            }
            finally
            {
                TieArgs[0] = null;
                TieArgs[1] = null;
            }
        }
    }
}
