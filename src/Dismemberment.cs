/*
 * A BepInEx plugin boots the mod and drives it every frame. Awake sets the shared instance and
 * logger, binds config, loads the blood effects and the bone table, and then installs the Harmony
 * hooks and the commands; Start runs compatibility detection. Update ticks each effect system
 * while a ZNet instance exists and prunes stale bookkeeping on one-second and ten-second timers.
 * On the frame the world goes away, Update clears all per-world state once. LateUpdate re-places
 * carried limbs after the frame's updates, and the static helpers give the rest of the code
 * logging and a persistent parent transform.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    [BepInPlugin(Guid, Name, Version)]
    [BepInProcess("valheim.exe")]
    [BepInDependency("bradatro.valheim.crimsonblood", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.dismemberment";
        public const string Name = "Dismemberment";
        public const string Version = "0.3.0";

        internal static Plugin Instance;
        internal static BepInEx.Logging.ManualLogSource Log;

        /// <summary>
        /// This set lives for the whole process, so each key warns once even across worlds.
        /// </summary>
        private static readonly HashSet<string> LoggedOnce = new HashSet<string>();

        private Harmony harmony;
        private bool worldLoaded;
        private float nextShortPrune;
        private float nextLongPrune;

        private void Awake()
        {
            // Instance and Log are set first because the hook installers and their TryPatch calls
            // log through Plugin.Log.
            Instance = this;
            Log = Logger;

            DmConfig.Bind(Config);

            BloodFxBundle.Get(Logger);
            BoneTable.Load();

            harmony = new Harmony(Guid);
            DmPatches.Install(harmony);
            DmCommands.Register();

            Logger.LogInfo(Name + " " + Version + " loaded. Blood FX: " + BloodFxBundle.Status + ". Bone table: " + BoneTable.Summary() + ". Patches: " + DmPatches.Summary());
        }

        private void Start()
        {
            Compat.Detect();
        }

        private void OnDestroy()
        {
            try
            {
                if (harmony != null)
                {
                    // Only patches made under this plugin's id are removed.
                    harmony.UnpatchAll(Guid);
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning("Shutdown: " + e.Message);
            }

            // The static is left alone if it points to another instance.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        // One driver per frame for every effect.
        private void Update()
        {
            if (ZNet.instance == null)
            {
                // This runs once, on the change from loaded to unloaded. worldLoaded turns false,
                // so later frames without a world do nothing.
                if (worldLoaded)
                {
                    worldLoaded = false;
                    ResetWorldState();
                }

                return;
            }

            worldLoaded = true;

            try
            {
                // Tick order is fixed. An exception in one tick skips the ticks after it and the
                // prunes for this frame.
                BloodFx.Tick();
                LimbProps.Tick();
                LimbCarry.Tick();
                CarrySync.Tick();
                BodyCut.Tick();
                SwingTracker.Tick();
                CorpseWounds.Tick();
                WoundBleed.Tick();
                DripStains.Tick();

                float now = Time.time;

                // Both timers start at 0, so the first world frame prunes. After that, short
                // prunes run about every second and long prunes about every ten seconds.
                if (now >= nextShortPrune)
                {
                    nextShortPrune = now + 1f;
                    SeverPlanner.Prune(now);
                    CorpseWounds.Prune(now);
                }

                if (now >= nextLongPrune)
                {
                    nextLongPrune = now + 10f;
                    WoundMarks.PruneRegistry();
                    CreatureTiers.PruneInstances();
                }
            }
            catch (Exception e)
            {
                LogOnce("driver", "Dismemberment: effect driver threw (" + e.GetType().Name + ": " + e.Message + "); effects may stop updating.\n" + e.StackTrace);
            }
        }

        // Runs after every Update has run, which is where something parented to another
        // object has to be reset to follow it and not a frame late.
        private void LateUpdate()
        {
            // worldLoaded is false until Update has seen a world, and again from the frame the
            // world unloads.
            if (!worldLoaded)
            {
                return;
            }

            try
            {
                LimbCarry.LateTick();
                CarrySync.LateTick();
            }
            catch (Exception e)
            {
                LogOnce("late-driver", "Dismemberment: carried-limb driver threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
            }
        }

        // Called when the session leaves the world. The per-object bookkeeping of the old
        // world is dropped with it.
        internal static void ResetWorldState()
        {
            // A single try covers every clear, so a throw in one clear skips the clears after it.
            try
            {
                LimbCarry.Reset();
                CarrySync.Reset();
                SeverPlanner.Reset();
                CorpseWounds.Reset();
                WoundMarks.ResetRegistry();
                CreatureTiers.ResetInstances();
                BloodFx.ClearAll();
                LimbProps.ClearAll();
                WoundBleed.ClearAll();
                BodyCut.ClearAll();
                SwingTracker.ClearAll();
                RestRig.ClearCache();
                MeshData.ClearCache();
            }
            catch (Exception e)
            {
                LogOnce("reset", "Dismemberment: clearing world state threw: " + e.Message);
            }
        }

        // Parent for transient visuals that must survive the loss of a creature or corpse:
        // the plugin's own transform.
        internal static Transform PersistentRoot
        {
            get
            {
                // The instance is null before Awake and after OnDestroy has cleared it.
                if (Instance == null)
                {
                    return null;
                }

                return Instance.transform;
            }
        }

        internal static void LogOnce(string key, string message)
        {
            // Add returns false for a key already seen, so each key warns at most once. The key is
            // still used up even when Log is null.
            if (LoggedOnce.Add(key) && Log != null)
            {
                Log.LogWarning(message);
            }
        }

        internal static void Verbose(string message)
        {
            // The config entry is null until DmConfig.Bind has run, so early calls log nothing.
            if (Log != null && DmConfig.VerboseLogging != null && DmConfig.VerboseLogging.Value)
            {
                Log.LogInfo(message);
            }
        }

        internal static bool LogEvents { get { return DmConfig.LogSeverEvents != null && DmConfig.LogSeverEvents.Value; } }

        /// <summary>
        /// Unlike Verbose, this checks no setting and logs whenever a logger exists.
        /// </summary>
        internal static void Event(string message)
        {
            if (Log != null)
            {
                Log.LogInfo("[dm] " + message);
            }
        }
    }
}
