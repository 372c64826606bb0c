/*
 * Holds the data objects the watchdog feature passes between target detection, per-target feature
 * state and its menus. WdCand describes one target under the crosshair and works out its centre
 * point and a world-space box from its kind. WdState carries one target's switched-on features
 * together with the timers, positions and saved values those features need from frame to frame.
 * WdEntry groups chips, each pairing a label with a cancel action, for the enabled-targets list.
 * WdDest pairs a destination name with a position that is only read when it is called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

// 看门狗：准星对准的怪物、玩家、死亡头颅、贵重物品，提示菜单，一键操作。

internal sealed class WdCand
{
    public string Key, Name;
    public WdKind Kind;
    public EnemyParent Enemy;
    public PlayerAvatar Player;
    public ValuableObject Val;
    public float Dist;

    private Renderer[] _rends;

    /// 目标中心点。
    public Vector3 Pos()
    {
        // Each branch returns Vector3.zero when its referenced object is missing or destroyed, so
        // callers always get a point instead of a null dereference.
        switch (Kind)
        {
            case WdKind.Enemy:
                return Enemy && Enemy.Enemy ? Enemy.Enemy.CenterTransform.position : Vector3.zero;
            case WdKind.Head:
                return (Player && Player.playerDeathHead) ? Player.playerDeathHead.transform.position : Vector3.zero;
            case WdKind.Player:
                if (!Player) return Vector3.zero;
                // A tumbling player is tracked through the tumble object's position; otherwise the
                // avatar's root position is raised by 0.9 to reach roughly mid-body.
                return Player.isTumbling && Player.tumble
                    ? Player.tumble.transform.position
                    : Player.transform.position + Vector3.up * 0.9f;
            default:
                return Val ? Val.transform.position : Vector3.zero;
        }
    }

    /// 目标身上的网格渲染器（含未激活的子物体）。
    private static Renderer[] Meshes(Component c)
    {
        // Passing true also collects renderers on inactive children, so objects that switch on
        // later are already in the list when Box checks visibility.
        var all = c.GetComponentsInChildren<Renderer>(true);
        var list = new List<Renderer>();
        foreach (var r in all) {
            // Only MeshRenderer and SkinnedMeshRenderer are kept, so other renderer types never
            // widen the box.
            if (r is MeshRenderer or SkinnedMeshRenderer) { list.Add(r); continue; }
        }
        return list.ToArray();
    }

    public Bounds Box()
    {
        // Players and heads get fixed-size boxes around Pos; enemies and valuables take the union
        // of their visible mesh renderers' bounds.
        var c = Pos();
        switch (Kind)
        {
            case WdKind.Player: return new Bounds(c, new Vector3(0.9f, 1.9f, 0.9f));
            case WdKind.Head: return new Bounds(c, Vector3.one * 0.7f);
        }
        Component anchor = Kind == WdKind.Enemy ? (Component)Enemy : Val;
        if (!anchor) return new Bounds(c, Vector3.one);
        // The renderer list is gathered once and cached on this candidate, so renderers added
        // under the anchor afterwards are never picked up.
        _rends ??= Meshes(anchor);
        bool any = false; var b = new Bounds(c, Vector3.zero);
        foreach (var r in _rends)
        {
            // Destroyed, disabled or inactive renderers are skipped on every call, so visibility
            // changes still reshape the box.
            if (!r || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            // The first visible renderer seeds the bounds, so the zero-size start box at the
            // centre point never drags the union toward it.
            if (!any) { b = r.bounds; any = true; } else b.Encapsulate(r.bounds);
        }
        // With no visible renderer, a fallback cube is used: 1.4 on each side for an enemy, 0.6
        // for a valuable.
        if (!any) return new Bounds(c, Vector3.one * (Kind == WdKind.Enemy ? 1.4f : 0.6f));
        // Enemy boxes are capped at 6 per axis with the centre kept; for example, a size of (2, 9,
        // 3) becomes (2, 6, 3).
        if (Kind == WdKind.Enemy) b.size = Vector3.Min(b.size, Vector3.one * 6f);
        return b;
    }
}

internal sealed class WdState
{
    public string Key, Name;
    public WdKind Kind;
    public EnemyParent Enemy;       // 怪物引用
    public ValuableObject Val;      // 贵重物品引用

    public bool Freeze, Blind, CtrlDir, CtrlView, Tame, Invincible;
    /// <summary>
    /// A non-null Lock counts as active, as does Psi; AnyFeature adds the player-freeze,
    /// valuable-freeze and price switches on top of AnyEnemy.
    /// </summary>
    public bool AnyEnemy => Freeze || Blind || CtrlDir || CtrlView || Tame || Invincible || Psi || Lock != null;
    public bool AnyFeature => AnyEnemy || PFreeze || VFreeze || PriceOn || Psi;
    public string Lock;             // Lock 为空不锁定，非空为锁定模式
    public float PsiDist = 7f;      // 意念控制时与目标保持的距离
    public Vector3 MoveVel;
    public Vector3 EyeSmooth;
    public bool Driving;

    public bool SpeedMod;           // 正在修改怪物速度
    public readonly List<UnityEngine.Behaviour> Paused = new(); // 手动禁用过的组件
    public bool Psi;                // 意念控制
    public float PsiNextTumble;
    public Vector3 Hold;            // 悬浮位置
    public bool HoldSet;            // 悬浮位置是否已记录
    public bool ViewStarted;
    public readonly Dictionary<HurtCollider, bool> Hurt = new();
    public bool HurtOff;
    public float NextHeal;          // 回血节流，不按帧补量
    public bool PFreeze, PFrozenApplied;
    public Vector3 FreezePos;
    public bool VFreeze, VFrozenApplied;
    public bool PriceOn, PriceApplied;
    public float Price;
    public float OrigPrice;
    public float InvUntil;
    public float NextSlow;
    public float NextHit;

    public float NextPath;
    public Vector3 PathGoal;
    public Vector3[] Corners;
    public int CornerIdx;
}

/// <summary>
/// One feature shown in the enabled list: its label, and the action that switches that feature off.
/// </summary>
internal sealed class WdChip { public string Label; public Action Cancel; }

internal sealed class WdEntry
{
    public string Key, Name;
    public WdKind Kind;
    public readonly List<WdChip> Chips = new();
}

// 传送的目的地选单。
internal sealed class WdDest
{
    public string Name;
    /// <summary>
    /// The position is a delegate, so a moving destination is read at the moment of use rather than
    /// when the menu was built.
    /// </summary>
    public Func<Vector3> Pos;
}
