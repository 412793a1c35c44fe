/*
 * Reads and writes private fields of the game's Character, Ragdoll and Humanoid types through
 * Harmony field-ref delegates, each bound once when the class initializes. Every accessor first
 * returns a default for a destroyed or null object, then uses its delegate if binding worked. If
 * the delegate is missing or throws, it falls back: the view lookups use GetComponent, the LOD
 * group comes from the visual object, and the other fields give null, zero or false.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace Dismemberment;

internal static class Reflect
{
    // The game's private fields we need, bound once up front. A field that can't be
    // bound leaves its delegate null.
    private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = Make<Character, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Character, LODGroup> CharacterLodGroupRef = Make<Character, LODGroup>("m_lodGroup");
    private static readonly AccessTools.FieldRef<Ragdoll, Rigidbody[]> RagdollBodiesRef = Make<Ragdoll, Rigidbody[]>("m_bodies");
    private static readonly AccessTools.FieldRef<Ragdoll, ZNetView> RagdollNViewRef = Make<Ragdoll, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Humanoid, float> HumanoidUseItemTimeRef = Make<Humanoid, float>("m_useItemTime");

    /// <summary>
    /// A null return here makes each accessor skip its delegate and take its fallback path.
    /// </summary>
    private static AccessTools.FieldRef<TObject, TField> Make<TObject, TField>(string field) where TObject : class
    {
        try { return AccessTools.FieldRefAccess<TObject, TField>(field); }
        catch (Exception e)
        {
            Plugin.LogOnce("field-" + typeof(TObject).Name + "." + field,
                "Dismemberment: field " + typeof(TObject).Name + "." + field + " not found (" + e.Message + "); using a slower fallback.");
            return null;
        }
    }

    internal static ZNetView NView(Character character)
    {
        if (!character) return null;
        if (CharacterNViewRef != null)
        {
            // A bound field that holds null is returned as null here, with no GetComponent retry,
            // unlike the Ragdoll overload.
            try { return CharacterNViewRef(character); }
            catch { /* fall through to GetComponent */ }
        }
        return character.GetComponent<ZNetView>();
    }

    internal static LODGroup LodGroup(Character character)
    {
        if (!character) return null;
        if (CharacterLodGroupRef != null)
        {
            try { return CharacterLodGroupRef(character); }
            catch { /* fall through to the visual GameObject */ }
        }
        GameObject visual = character.GetVisual();
        return visual != null ? visual.GetComponent<LODGroup>() : null;
    }

    internal static ZNetView NView(Ragdoll ragdoll)
    {
        if (!ragdoll) return null;
        if (RagdollNViewRef != null)
        {
            try
            {
                ZNetView view = RagdollNViewRef(ragdoll);
                // A null field value still falls through to GetComponent, so a view attached only
                // as a component is still found.
                if (view != null) return view;
            }
            catch { /* fall through to GetComponent */ }
        }
        return ragdoll.GetComponent<ZNetView>();
    }

    internal static Rigidbody[] Bodies(Ragdoll ragdoll)
    {
        // Bodies has no component fallback, so callers must handle a null array.
        if (!ragdoll || RagdollBodiesRef == null) return null;
        try { return RagdollBodiesRef(ragdoll); }
        catch { return null; }
    }

    internal static float UseItemTime(Humanoid humanoid)
    {
        // Zero comes back both when the field can't be read and when it really is zero, so the two
        // cases look the same to callers.
        if (!humanoid || HumanoidUseItemTimeRef == null) return 0f;
        try { return HumanoidUseItemTimeRef(humanoid); }
        catch { return 0f; }
    }

    internal static bool SetBodies(Ragdoll ragdoll, Rigidbody[] bodies)
    {
        if (!ragdoll || RagdollBodiesRef == null) return false;
        // Assigning through the ref stores the array in the ragdoll's own field, and false means
        // nothing was stored.
        try { RagdollBodiesRef(ragdoll) = bodies; return true; }
        catch { return false; }
    }
}
