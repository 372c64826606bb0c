/*
 * Represents one selectable target in the scene and gives its world position and an axis-aligned
 * box around it. Pos picks the point by Kind and falls back to Vector3.zero when the referenced
 * object is missing. Box builds on Pos: players and heads get fixed sizes, other kinds get the
 * union of their mesh renderers' bounds. Renderers are gathered once per instance and reused on
 * later calls.
 */
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using Photon.Voice.PUN;
using Photon.Voice.Unity;
using Steamworks;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using Newtonsoft.Json;
using ExitGames.Client.Photon;

namespace HostToolkit;

// A pickable target: enemy, player, death head, item, prop or valuable.
internal sealed class WdCand
{
    public string Key; public WdKind Kind; public string Name;
    public EnemyParent Enemy; public PlayerAvatar Player; public ValuableObject Val; public ItemAttributes Item; public PhysGrabObject Prop;
    public float Dist;

    private Renderer[] _rends;

    public Vector3 Pos()
    {
        switch (Kind)
        {
            case WdKind.Enemy: return Enemy && Enemy.Enemy ? Enemy.Enemy.CenterTransform.position : Vector3.zero;
            // A tumbling player with a tumble object reports that object's position; otherwise the
            // avatar origin is raised 0.9 units.
            case WdKind.Player: return Player ? (Player.isTumbling && Player.tumble ? Player.tumble.transform.position : Player.transform.position + Vector3.up * 0.9f) : Vector3.zero;
            case WdKind.Head: return Player && Player.playerDeathHead ? Player.playerDeathHead.transform.position : Vector3.zero;
            case WdKind.Item: return Item ? Item.transform.position : Vector3.zero;
            case WdKind.Prop: return Prop ? Prop.transform.position : Vector3.zero;
            default: return Val ? Val.transform.position : Vector3.zero;
        }
    }

    /// <summary>
    /// Includes inactive children, so renderers hidden at the first call are still cached; only
    /// mesh and skinned mesh renderers count.
    /// </summary>
    private static Renderer[] Meshes(Component c)
    {
        var list = new List<Renderer>();
        foreach (var r in c.GetComponentsInChildren<Renderer>(true))
            if (r is MeshRenderer || r is SkinnedMeshRenderer) list.Add(r);
        return list.ToArray();
    }

    // box = union of the meshes' bounds (renderers are collected on the first call).
    public Bounds Box()
    {
        var p = Pos();
        if (Kind == WdKind.Player) return new Bounds(p, new Vector3(0.9f, 1.9f, 0.9f));
        if (Kind == WdKind.Head) return new Bounds(p, Vector3.one * 0.7f);
        Component c = Kind == WdKind.Enemy ? (Component)Enemy : (Kind == WdKind.Item ? Item : (Kind == WdKind.Prop ? (Component)Prop : Val));
        // A missing component gives a unit box centred on Pos.
        if (!c) return new Bounds(p, Vector3.one);
        // The cache is never refreshed, so renderers added to the object later are not included.
        _rends ??= Meshes(c);
        bool any = false; Bounds b = new Bounds(p, Vector3.zero);
        foreach (var r in _rends)
        {
            // Hidden renderers are skipped on every call, and the first visible one seeds the box,
            // so the empty start bounds at p is never merged in.
            if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            if (!any) { b = r.bounds; any = true; }
            else b.Encapsulate(r.bounds);
        }
        if (!any) return new Bounds(p, Vector3.one * (Kind == WdKind.Enemy ? 1.4f : 0.6f));
        // Enemy boxes are capped so stray meshes don't blow them up.
        if (Kind == WdKind.Enemy) b.size = Vector3.Min(b.size, Vector3.one * 6f);
        return b;
    }
}
