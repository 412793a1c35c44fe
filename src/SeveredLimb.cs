/*
 * Makes a severed limb in the world hoverable and usable. A plain Use press by the local player
 * goes to LimbCarry.PickUp. The hover prompt appears only while carrying is enabled. The display
 * name is built lazily from a word for the bone plus the creature's localized name, and creature
 * names are cached per prefab in a shared dictionary. The public fields hold physics, carry-pose
 * and identity values for other code, and SetIdentity clears the cached key and name so both
 * rebuild from the new identity.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    /// <summary>One severed limb lying in the world, which the local player can pick up.</summary>
    internal sealed class SeveredLimb : MonoBehaviour, Hoverable, Interactable
    {
        internal Collider Collider;
        internal Rigidbody Body;
        internal bool BoundsSettled;

        // Set on a limb recut by LimbProps.Rebuild, whose root carries the whole scale.
        internal bool Rebuilt;

        // Carry pose state.
        internal bool PoseStarted;
        internal Vector3 LastGrip;
        internal Vector3 GripVelocity;

        // The limb's identity; see LimbIdentity.
        internal string SourceKey = "";
        internal string Bone = "";
        internal string RagdollPrefab = "";

        // What the name is built from, and the size its body was scaled to.
        internal string CreaturePrefab = "";
        internal float Scale = 1f;
        internal float Mass = 1f;
        internal Vector3 Axis = Vector3.up;
        internal float Length = 0.3f;       // unscaled
        internal Vector3 HangDir = Vector3.down; // unit, unscaled, root local
        private string key;
        private string displayName;

        /// <summary>SourceKey + Bone.</summary>
        internal string Key { get { return key != null ? key : key = LimbIdentity.KeyOf(SourceKey, Bone); } }
        /// <summary>
        /// An empty SourceKey means the creature it came from is unknown.
        /// </summary>
        internal bool Matchable { get { return SourceKey.Length > 0; } }

        /// <summary>The scale the root carries: only a rebuilt limb carries its creature's scale there.</summary>
        internal float RootScale { get { return Rebuilt ? Scale : 1f; } }
        /// <summary>
        /// Example: Length 0.5 on a rebuilt limb with Scale 2 gives 1.0. That is under LimbCarry's
        /// 1.1 two-handed threshold, so it is carried in one hand. The same limb, if not rebuilt,
        /// reads 0.5.
        /// </summary>
        internal float WorldLength { get { return Length * RootScale; } }

        internal void SetIdentity(LimbIdentity id)
        {
            SourceKey = id.SourceKey;
            Bone = id.Bone;
            RagdollPrefab = id.RagdollPrefab;
            CreaturePrefab = id.CreaturePrefab;
            Scale = id.Scale;
            // Both caches are rebuilt on next read, so hover text follows the new identity.
            key = null;
            displayName = null;
        }

        /// <summary>The hover name, with the creature's localized name when its prefab is known. Lazy,
        /// because the identity may be set after the limb is made.</summary>
        internal string DisplayName
        {
            get
            {
                // Built once per limb and kept until SetIdentity clears it.
                if (displayName == null)
                {
                    string creature = CreatureName(CreaturePrefab);
                    displayName = "Severed " + LimbWord(Bone, CreaturePrefab) + (creature.Length > 0 ? " of " + creature : "");
                }
                return displayName;
            }
        }

        public string GetHoverText()
        {
            try
            {
                if (!LimbCarry.Enabled) return "";
                // The $KEY_Use token is localized to the bound key. When carrying is off, an empty
                // string shows no prompt at all.
                return Localize(DisplayName + "\n[<color=yellow><b>$KEY_Use</b></color>] Pick up");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("limb-hover", "Dismemberment: limb hover text threw (" + e.Message + ").");
                return "";
            }
        }

        public string GetHoverName()
        {
            try { return DisplayName; }
            catch (Exception) { return "Severed limb"; }
        }

        public float GetHoverOffset()
        {
            // A negative offset, passed through unchanged to the hover system.
            return HoverReachOffset;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a press picks up; a held Use is ignored so it cannot repeat the pick-up.
            if (hold) return false;
            try
            {
                var player = user as Player;
                if (player == null || player != Player.m_localPlayer) return false;
                // No reach gesture is played here, unlike the pick-up key path in LimbCarry.
                return LimbCarry.PickUp(player, this, false, "use");
            }
            catch (Exception e)
            {
                Plugin.LogOnce("limb-interact", "Dismemberment: picking up a limb threw (" + e.GetType().Name + ": " + e.Message + ").\n" + e.StackTrace);
                return false;
            }
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            // No item can be used on a limb.
            return false;
        }

        private static string Localize(string text)
        {
            // Before localization exists, the text is returned as is, with its $ tokens
            // unresolved.
            return Localization.instance != null ? Localization.instance.Localize(text) : text;
        }

        /// <summary>Creature display names, by prefab name.</summary>
        private static readonly Dictionary<string, string> CreatureNames =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static string CreatureName(string prefab)
        {
            if (String.IsNullOrEmpty(prefab)) return "";
            string known;
            // The lookup ignores case, so "wolf" and "Wolf" share one cache entry.
            if (CreatureNames.TryGetValue(prefab, out known)) return known;

            string name = prefab;
            // If the scene or prefab has no named Character, the prefab name itself is used and
            // cached.
            var original = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
            var character = original != null ? original.GetComponent<Character>() : null;
            if (character != null && !String.IsNullOrEmpty(character.m_name))
                name = Localize(character.m_name);
            CreatureNames[prefab] = name;
            return name;
        }

        /// <summary>The bone's own word: a neck is a head. A part that is none of the known ones reads
        /// as "limb".</summary>
        private static string LimbWord(string bone, string creature)
        {
            string part = (bone ?? "").ToLowerInvariant();
            // These checks run first, so "Wing_Arm" reads as "wing", not "arm".
            if (part.Contains("head") || part.Contains("neck"))
                return "head";
            if (part.Contains("wing")) return "wing";
            if (part.Contains("flipper")) return "flipper";
            if (part.Contains("tail")) return "tail";

            bool foreLimb = part.Contains("arm") || part.Contains("hand") || part.Contains("shoulder") || part.Contains("clavicle");
            bool hindLimb = part.Contains("leg") || part.Contains("thigh") || part.Contains("calf") || part.Contains("foot") || part.Contains("knee");
            if (!foreLimb && !hindLimb) return "limb";

            // Example: "FrontLeg_L" gives "foreleg", and "BackLeg_R" gives "hind leg", whatever
            // the creature. Only a part with no side word falls to the quadruped test.
            if (part.Contains("front")) return "foreleg";
            if (part.Contains("back") || part.Contains("hind")) return "hind leg";
            if (IsQuadruped(creature)) return foreLimb ? "foreleg" : "hind leg";
            return foreLimb ? "arm" : "leg";
        }

        /// <summary>
        /// The names are matched as prefixes, so any prefab starting with one of these counts.
        /// </summary>
        private static readonly string[] Quadrupeds = { "Wolf", "Boar", "Deer", "Lox", "Asksvin", "Bjorn", "Unbjorn", "Hare", "Moose", "Neck", "Seeker" };

        private static bool IsQuadruped(string creature)
        {
            if (String.IsNullOrEmpty(creature)) return false;
            for (int i = 0; i < Quadrupeds.Length; i++)
                if (creature.StartsWith(Quadrupeds[i], StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        private const float HoverReachOffset = -1.5f;
    }
}
