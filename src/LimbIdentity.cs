using System;
using System.Globalization;

namespace Dismemberment
{
    /// <summary>
    /// A severed limb's identity. SourceKey is the ZDOID, in text ("userID:id"), of the creature it was
    /// taken from, "" when unknown; Key is SourceKey + Bone. CreaturePrefab and Scale name and size a
    /// limb rebuilt from the identity alone. Flags holds things like whether it needs both hands. Text
    /// form "1|sourceKey|bone|ragdollPrefab|creaturePrefab|scale|flags": the version comes first, and an
    /// unknown Flags bit is ignored.
    /// </summary>
    internal sealed class LimbIdentity
    {
        internal string SourceKey = "";
        internal string Bone = "";
        internal string RagdollPrefab = "";
        internal string CreaturePrefab = "";
        internal float Scale = 1f;
        internal int Flags;

        private const string Version = "1";
        internal const int FlagTwoHanded = 1; // needs both hands to wield

        /// <summary>
        /// An unknown source gives "|" + Bone, which Matchable reports as false.
        /// </summary>
        internal string Key { get { return KeyOf(SourceKey, Bone); } }
        internal bool Matchable { get { return SourceKey.Length > 0; } }
        internal bool TwoHanded { get { return (Flags & FlagTwoHanded) != 0; } }

        internal static string SourceKeyOf(ZDOID id)
        {
            if (id.IsNone()) return "";
            // UserID 123 and ID 45 give "123:45".
            return id.UserID.ToString(CultureInfo.InvariantCulture) + ":" + id.ID.ToString(CultureInfo.InvariantCulture);
        }

        internal static string KeyOf(string sourceKey, string bone)
        {
            return sourceKey + "|" + bone;
        }

        internal static LimbIdentity Of(SeveredLimb limb, bool twoHanded)
        {
            return new LimbIdentity
            {
                SourceKey = limb.SourceKey ?? "",
                Bone = limb.Bone ?? "",
                RagdollPrefab = limb.RagdollPrefab ?? "",
                CreaturePrefab = limb.CreaturePrefab ?? "",
                Scale = limb.Scale,
                Flags = twoHanded ? FlagTwoHanded : 0,
            };
        }

        internal string Format()
        {
            // Parse splits on '|', so no field may hold one. Scale 1.25 gives "1.25" and 1 gives
            // "1", as in "1|123:45|LeftArm|r|Wolf|1.25|1".
            return Version + "|" + SourceKey + "|" + Bone + "|" + RagdollPrefab + "|" + CreaturePrefab + "|" + Scale.ToString("0.###", CultureInfo.InvariantCulture) + "|" + Flags.ToString(CultureInfo.InvariantCulture);
        }

        internal static LimbIdentity Parse(string text)
        {
            if (String.IsNullOrEmpty(text)) return null;
            string[] fields = text.Split('|');
            // Fewer than 7 fields, another version, or an empty bone gives null. Extra fields are
            // ignored, and an empty SourceKey passes.
            if (fields.Length < 7 || fields[0] != Version || fields[2].Length == 0) return null;

            var id = new LimbIdentity
            {
                SourceKey = fields[1],
                Bone = fields[2],
                RagdollPrefab = fields[3],
                CreaturePrefab = fields[4],
            };
            float scale;
            // An unreadable scale, or one outside 0.01 to 100, keeps 1.
            if (Single.TryParse(fields[5], NumberStyles.Float, CultureInfo.InvariantCulture, out scale) && scale > 0.01f && scale < 100f) id.Scale = scale;
            int flags;
            // Unreadable flags stay 0. Unknown bits are kept but nothing reads them.
            if (Int32.TryParse(fields[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out flags)) id.Flags = flags;
            return id;
        }

        /// <summary>SourceKeyOf's inverse. False for "".</summary>
        internal static bool TryParseSource(string sourceKey, out ZDOID id)
        {
            id = ZDOID.None;
            if (String.IsNullOrEmpty(sourceKey)) return false;
            int split = sourceKey.IndexOf(':');
            // This rejects text with no colon and text starting with one.
            if (split <= 0) return false;
            long userId;
            if (!Int64.TryParse(sourceKey.Substring(0, split), NumberStyles.Integer, CultureInfo.InvariantCulture, out userId)) return false;
            uint objectId;
            if (!UInt32.TryParse(sourceKey.Substring(split + 1), NumberStyles.Integer, CultureInfo.InvariantCulture, out objectId)) return false;
            try { id = new ZDOID(userId, objectId); return true; }
            catch (Exception) { return false; }
        }
    }
}
