/*
 * Gives every test one lazily created game session, shared for the whole run. Run feeds
 * console-style lines to that session and returns what they printed, by swapping Console.Out while
 * they execute. Spawned finds live objects by name, and Clean empties the world. GameTest calls
 * Clean before and after each test. Parallel runs are disabled because all tests share the static
 * session and swap the process-wide Console.Out.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Example;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dismemberment.Tests
{
    // One stand-in game session for the whole run: the plugin patches once per process.
    internal static class Game
    {
        /// <summary>
        /// A new Guid in "N" form gives each test process its own temp folder, so two runs never
        /// share config or log files.
        /// </summary>
        internal static readonly string Root = Path.Combine(Path.GetTempPath(), "dm-tests-" + Guid.NewGuid().ToString("N"));
        private static Session session;

        internal static Session Session
        {
            get
            {
                // The game root is set before the Session is constructed, so anything the session
                // resolves through Paths lands under Root. session is assigned before the Run
                // call, because Run reads Session and would otherwise re-enter this branch.
                if (session == null)
                {
                    Directory.CreateDirectory(Root);
                    Paths.SetGameRoot(Root);
                    session = new Session();
                    Run("set LogSeverEvents true");
                }
                return session;
            }
        }

        internal static Player Player
        {
            get { return Session.World.Player; }
        }

        // Runs lines as a user types them; returns what they printed.
        internal static string Run(params string[] lines)
        {
            // Session is fetched before output is redirected, so text printed during first-time
            // setup is not included in this call's result.
            Session s = Session;
            TextWriter old = System.Console.Out;
            var captured = new StringWriter();
            System.Console.SetOut(captured);
            // The lines run in order, and their output is concatenated into one string.
            try
            {
                foreach (string line in lines)
                    s.Run(line);
            }
            finally
            {
                // Restoring in finally keeps later tests and the runner printing normally even
                // when a line throws; in that case the captured text is discarded along with the
                // exception.
                System.Console.SetOut(old);
            }
            return captured.ToString();
        }

        /// <summary>
        /// Builds a player hit aimed at the target's centre and travelling along world forward,
        /// carrying only slash damage.
        /// </summary>
        internal static HitData SwordHit(Character target, float slash, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_hitType = HitData.HitType.PlayerHit, m_skill = skill, m_point = target.GetCenterPoint(), m_dir = Vector3.forward };
            hit.m_damage.m_slash = slash;
            return hit;
        }

        /// <summary>
        /// The match is a case-sensitive prefix, so "Draugr" also finds "Draugr_ragdoll". Inactive
        /// objects are skipped, and the first match in UnityHost's enumeration order wins. Returns
        /// null when nothing matches.
        /// </summary>
        internal static T Spawned<T>(string name) where T : Component
        {
            foreach (T c in UnityHost.Objects<T>())
                if (c.name.StartsWith(name, StringComparison.Ordinal) && c.gameObject.activeInHierarchy)
                    return c;
            return null;
        }

        // Leaves the world as a test found it: no creatures, corpses, limbs or blood.
        internal static void Clean()
        {
            Run("dm_drop", "dm_clear");
            // The loop walks a copy, so changes to the character list during it cannot break
            // enumeration. The player is kept.
            foreach (Character c in new List<Character>(Character.GetAllCharacters()))
                if (c != Player)
                    Object.Destroy(c.gameObject);
            // global:: selects the top-level Ragdoll type. Only active ragdolls are destroyed.
            foreach (global::Ragdoll r in UnityHost.Objects<global::Ragdoll>())
                if (r.gameObject.activeInHierarchy)
                    Object.Destroy(r.gameObject);
            // Advancing the session briefly lets the queued destroys complete before the test goes
            // on.
            Run("wait 0.1");
        }
    }

    /// <summary>
    /// xUnit builds a new instance for each test and disposes it afterwards, so the constructor and
    /// Dispose bracket every test with Clean.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected GameTest()
        {
            Game.Clean();
            // The camera is reset to look straight ahead, so commands that aim by crosshair start
            // from the same view in every test.
            Game.Session.World.Camera.transform.localRotation = Quaternion.identity;
        }

        public void Dispose()
        {
            Game.Clean();
        }
    }
}
