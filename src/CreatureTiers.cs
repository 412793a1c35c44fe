using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment
{
    // Which creatures get what. The name lists, the blood tint, the bone rows and the death ragdoll
    // are resolved once per prefab and cached; each character instance remembers its prefab's record.
    // A hit on a name not yet seen is one lookup; every hit after reads this record.
    internal static class CreatureTiers
    {
        // Everything read per hit, resolved once per prefab.
        internal static PrefabInfo InfoFor(Character character)
        {
            if (character == null) return null;

            int instance = character.GetInstanceID();
            InstanceEntry entry;
            // A cached instance still runs Refresh, so a settings reload reaches creatures already
            // seen.
            if (ByInstance.TryGetValue(instance, out entry) && entry.Info != null)
            {
                Refresh(entry.Info);
                return entry.Info;
            }

            PrefabInfo info = Info(Utils.GetPrefabName(character.gameObject));
            // The character is kept beside its record so PruneInstances can tell when the object
            // is destroyed.
            ByInstance[instance] = new InstanceEntry { Character = character, Info = info };
            return info;
        }

        internal static PrefabInfo Info(string prefabName)
        {
            // A dictionary key cannot be null, so null is folded into the empty name.
            if (prefabName == null) prefabName = "";
            PrefabInfo info;
            if (!ByPrefab.TryGetValue(prefabName, out info))
            {
                info = new PrefabInfo
                {
                    Name = prefabName,
                    CorpseRigDiffers = DifferentCorpseRigs.Contains(prefabName)
                };
                ByPrefab[prefabName] = info;
            }
            Refresh(info);
            return info;
        }

        // The tier in force for one hit: players and bosses are never touched, whatever the lists say.
        internal static CreatureTier TierOf(Character character, PrefabInfo info)
        {
            if (character == null || info == null) return CreatureTier.None;
            // This check runs per hit, over the cached tier, so no list can put a player or boss
            // in a tier.
            if (character.IsPlayer() || character.IsBoss()) return CreatureTier.None;
            return info.Tier;
        }

        internal static CreatureTier TierFor(string prefabName)
        {
            // Order sets precedence. A name on several lists takes never over full, and full over
            // cuts-only.
            if (DmConfig.NeverSet.Matches(prefabName)) return CreatureTier.None;
            if (DmConfig.FullSet.Matches(prefabName)) return CreatureTier.Full;
            if (DmConfig.CutsOnlySet.Matches(prefabName)) return CreatureTier.CutsOnly;
            return CreatureTier.None;
        }

        // --------------------------------------------------------------------------

        private static void Refresh(PrefabInfo info)
        {
            // Tier and tint are recomputed only when the lists' version moves. Invalidate forces
            // that.
            if (info.ListsVersion != DmConfig.ListsVersion)
            {
                info.ListsVersion = DmConfig.ListsVersion;
                info.Tier = TierFor(info.Name);

                info.Tinted = false;
                info.Tint = Color.white;
                // The first matching tint rule wins. With none, the tint stays white and Tinted
                // stays false.
                for (int i = 0; i < DmConfig.TintRules.Count; i++)
                {
                    if (DmConfig.TintRules[i].Key.Matches(info.Name))
                    {
                        info.Tinted = true;
                        info.Tint = DmConfig.TintRules[i].Value;
                        break;
                    }
                }
            }

            if (info.RowsVersion != BoneTable.Version)
            {
                info.RowsVersion = BoneTable.Version;
                info.Rows = BoneTable.RowsFor(info.Name);
                // Per-bone radii depend on the rows, so they are dropped with them.
                info.RadiusByBone.Clear();
            }

            if (!info.RagdollResolved)
                ResolveRagdoll(info);
        }

        // The prefab's death effects name the corpse's ragdoll; and its capsule collider, the
        // creature's stature, which sizes the ragdolled skin shells across races.
        private static void ResolveRagdoll(PrefabInfo info)
        {
            // Returns before marking resolved, so the ragdoll is looked up again once a scene
            // exists.
            if (ZNetScene.instance == null || string.IsNullOrEmpty(info.Name)) return;
            // Marked before the try, so a prefab that throws is not re-read on every hit.
            info.RagdollResolved = true;

            try
            {
                GameObject prefab = ZNetScene.instance.GetPrefab(info.Name);

                CapsuleCollider capsule = prefab != null ? prefab.GetComponent<CapsuleCollider>() : null;
                if (capsule != null)
                {
                    // 1.8 is the reference stature; a creature's collider bounds stand roughly
                    // in proportion to its body.
                    info.CreatureScale = Mathf.Clamp(Mathf.Max(capsule.height, capsule.radius * 2f) / 1.8f, 0.6f, 2.5f);
                }

                Character character = prefab != null ? prefab.GetComponent<Character>() : null;
                if (character == null || character.m_deathEffects == null || character.m_deathEffects.m_effectPrefabs == null) return;

                foreach (EffectList.EffectData effect in character.m_deathEffects.m_effectPrefabs)
                {
                    if (effect == null || !effect.m_enabled || effect.m_prefab == null) continue;
                    // The first enabled death effect that carries a Ragdoll is taken as the
                    // corpse.
                    if (effect.m_prefab.GetComponent<Ragdoll>() == null) continue;

                    info.HasRagdoll = true;
                    info.RagdollPrefab = effect.m_prefab;
                    info.RagdollName = effect.m_prefab.name;
                    break;
                }
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("ragdoll-resolve-" + info.Name, "Dismemberment: could not read the death effects of " + info.Name + ": " + e.Message);
            }
        }

        internal static string PrefabNameOf(Character character)
        {
            PrefabInfo info = InfoFor(character);
            return info == null ? "" : info.Name;
        }

        // Diagnostics: how many prefabs the cache has seen.
        internal static int CachedPrefabCount { get { return ByPrefab.Count; } }

        // Drop instance slots whose creature no longer exists. Prefabs themselves are not pruned.
        internal static void PruneInstances()
        {
            if (ByInstance.Count == 0) return;
            DeadKeys.Clear();
            foreach (KeyValuePair<int, InstanceEntry> pair in ByInstance)
                if (pair.Value.Character == null) DeadKeys.Add(pair.Key);
            for (int i = 0; i < DeadKeys.Count; i++) ByInstance.Remove(DeadKeys[i]);
        }

        // A new game is a new ZNetScene: instance slots and resolved ragdolls from the last one are dropped.
        internal static void ResetInstances()
        {
            ByInstance.Clear();
            // Prefab records survive, with their tier, tint and rows. Only scene-bound ragdoll
            // data is cleared and resolved again.
            foreach (PrefabInfo info in ByPrefab.Values)
            {
                info.RagdollResolved = false;
                info.HasRagdoll = false;
                info.RagdollPrefab = null;
                info.RagdollName = "";
                info.RagdollColliders = null;
                info.RadiusByBone.Clear();
            }
        }

        // The lists or the bone table changed (a settings reload): every prefab re-reads them next hit.
        internal static void Invalidate()
        {
            foreach (PrefabInfo info in ByPrefab.Values)
            {
                // Marks every prefab stale. Refresh compares these fields with the current
                // versions on the next lookup.
                info.ListsVersion = -1;
                info.RowsVersion = -1;
            }
        }

        /// <summary>
        /// Case-insensitive, so prefab names differing only in case share one record.
        /// </summary>
        private static readonly Dictionary<string, PrefabInfo> ByPrefab = new Dictionary<string, PrefabInfo>(System.StringComparer.OrdinalIgnoreCase);
        private static readonly Dictionary<int, InstanceEntry> ByInstance = new Dictionary<int, InstanceEntry>();
        private static readonly List<int> DeadKeys = new List<int>();

        // Corpses whose death-effect ragdoll is not the one in the prefab's death effects.
        private static readonly HashSet<string> DifferentCorpseRigs = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase)
        {
            "Greydwarf", "Greydwarf_Elite", "Greyling", "Greydwarf_Frozen"
        };

        private struct InstanceEntry
        {
            internal Character Character;
            internal PrefabInfo Info;
        }
    }
}
