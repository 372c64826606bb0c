using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.AI;

namespace HostToolkit;

// --- state --------------------------------------------------------------------

internal sealed class WdState
{
    public string Key;  // group key, e.g. "Player:Name"
    public WdKind Kind; public string Name;
    public EnemyParent Enemy; public ValuableObject Val;  // non-players
    public bool Freeze, Blind, CtrlDir, CtrlView, Tame, Invincible;
    public string Lock;  // null/"Head"/"Body" — per-group lock-on
    public Vector3 MoveVel;  // direct-drive velocity (applied in FixedUpdate)
    public Vector3 EyeSmooth;
    public bool Driving;      // own tumble suppressed while directional capture holds it
    public bool SpeedMod, Psi;
    /// <summary>
    /// Default reach of 7 units.
    /// </summary>
    public float PsiDist = 7f;
    public float PsiNextTumble;
    public Vector3 Hold;  // held point — for players the body, for valuables the position
    public bool HoldSet;
    public bool ViewStarted;  // telekinesis: shown the camera (once) to start the pull
    public float NextPsiSend, NextFreezeSend, NextHeal;
    public bool PFreeze;
    public bool PFrozenApplied;
    public Vector3 FreezePos;
    public bool VFreeze;
    public bool VFrozenApplied;
    public bool PriceOn, PriceApplied;
    public float Price, OrigPrice;
    public float InvUntil, NextSlow, NextHit;
    public float NextPath;
    public Vector3 PathGoal;
    public Vector3[] Corners;
    public int CornerIdx;
    /// <summary>
    /// Readonly, so these collections are never replaced; only their contents change.
    /// </summary>
    public readonly List<Behaviour> Paused = new();
    public readonly Dictionary<HurtCollider, bool> Hurt = new();
    public bool HurtOff;
    /// <summary>
    /// Setting a lock target alone counts as an active enemy feature.
    /// </summary>
    public bool AnyEnemy => Freeze || Blind || CtrlDir || CtrlView || Tame || Invincible || Psi || Lock != null;
    /// <summary>
    /// True when any toggle is set, including player and valuable freeze and a price override.
    /// </summary>
    public bool AnyFeature => AnyEnemy || PFreeze || VFreeze || PriceOn || Psi;
    public string Remote;
    public Vector3 RAimO, RAimD, RMove;
    public bool RBoost;
    public float RAt;
    public string RSig;          // last drawn snapshot, so a host change syncs at once
    public float RSyncAt;
}

internal sealed class WdChip
{
    public string Label;
    public Action Cancel;  // null → the chip cancels its whole row
}

internal sealed class WdEntry
{
    public string Key, Name;
    public WdKind Kind;
    /// <summary>
    /// Readonly list: chips are added and removed, never swapped as a whole.
    /// </summary>
    public readonly List<WdChip> Chips = new();
}

// Something to teleport to: markers, doors, the truck.
internal sealed class WdDest
{
    public string Name;
    /// <summary>
    /// A delegate, so the position is computed at each call and follows targets that move.
    /// </summary>
    public Func<Vector3> Pos;
}
