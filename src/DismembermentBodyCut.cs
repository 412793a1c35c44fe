/*
 * Component that holds the state of one cut body: its context, its rigidbodies, the sets of bodies
 * that make up each piece, and status flags. It owns the meshes in its list and destroys them when
 * it is destroyed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Dismemberment;

internal sealed class DismembermentBodyCut : MonoBehaviour
{
    internal BodyCut.Context Context;
    internal Rigidbody[] Bodies;
    /// <summary>
    /// Each set groups the bodies of one piece, for example to tell a body touching its own piece
    /// apart from the ground.
    /// </summary>
    internal HashSet<Rigidbody>[] Pieces;
    internal bool Carcass;
    internal float AppliedAt;
    internal bool Fresh;
    internal bool Stopped;
    internal bool Settled;
    private void OnDestroy()
    {
        // The meshes in this list belong to this component and go with it.
        for (int i = 0; i < Meshes.Count; i++)
            if (Meshes[i]) Destroy(Meshes[i]);
        Meshes.Clear();
    }
    internal readonly List<Mesh> Meshes = new List<Mesh>();
    internal readonly List<SkinnedMeshRenderer> Skins = new List<SkinnedMeshRenderer>();
    internal readonly HashSet<SkinnedMeshRenderer> Seen = new HashSet<SkinnedMeshRenderer>();
}
