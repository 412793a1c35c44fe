/*
 * Holds per-prefab state: tier, tint, its bone rows from BoneTable with version stamps, and its
 * resolved ragdoll rig data.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment
{
    internal sealed class PrefabInfo
    {
        internal string Name;
        internal CreatureTier Tier;
        internal string RagdollName = "";
        internal bool Tinted;
        internal Color Tint = Color.white;
        internal int ListsVersion = -1;

        // Rows this prefab resolves with, and the live creature's scale.
        internal List<BoneRow> Rows;
        /// <summary>
        /// Starts at -1, which BoneTable.Version (starting at 1, only incremented) never equals, so
        /// a fresh entry always reads as stale.
        /// </summary>
        internal int RowsVersion = -1;
        internal float CreatureScale = 1f;

        // Ragdoll rig state.
        internal bool RagdollResolved;
        internal bool HasRagdoll;
        internal GameObject RagdollPrefab;
        internal bool CorpseRigDiffers;
        internal Dictionary<string, Collider> RagdollColliders;
        internal readonly Dictionary<string, float> RadiusByBone = new Dictionary<string, float>(StringComparer.Ordinal);
    }
}
