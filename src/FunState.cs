/*
 * Plain data holders for the skill module. FunBody is one spawned or virtual weapon with its phase
 * timers. FunState is one player's host-side skill state, rewritten by each packet and advanced by
 * Step. VoidFrozen remembers what the void domain switched off on an enemy so it can be put back.
 */
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal sealed class FunBody
{
    public PhysGrabObject Pgo;
    public PhotonView Pv;
    public Transform Muzzle;
    public int Kind;
    /// <summary>
    /// Phase meaning depends on the list: melee uses 0 rest, 1 attack, 2 return; throwables use 0
    /// orbit, 1 flight, 2 detonated, 3 return.
    /// </summary>
    public int Phase;
    public float PhaseT;
    public Vector3 Dir;                     // 枪口朝向
    /// <summary>
    /// Absolute Time.time stamps. Zero means already due.
    /// </summary>
    public float NextFire, RespawnAt, NextSwing;
    public bool Hold;
    public Quaternion MuzzleLocal = Quaternion.identity;
    public ItemMelee Melee;
    public ItemBattery Battery;
    public Item Item;                       // 所属物品
    public bool Duck;
    public ItemGun Gun;
    public ItemGunRevolver Revolver;        // 左轮
}

internal sealed class FunState
{
    public string Sid;
    public PlayerAvatar Av;
    public float AvAt;
    public bool Local;
    public float LastPkt;
    public int Flags;
    public Vector3 AimO, AimD = Vector3.forward;    // 视线起点 / 方向
    public int GunKind;
    /// <summary>
    /// E* bits ORed in by every packet and cleared at the end of each Step or when the state is
    /// inactive.
    /// </summary>
    public int Edges;
    public bool ActWasHeld;                        // 上一帧按住
    public float ActHeldT;
    public bool HoldMode;
    public float NextHoldFire;
    public int MeleeNext;
    public readonly List<FunBody> Guns = new List<FunBody>();
    public readonly List<FunBody> Melee = new List<FunBody>();
    public readonly List<FunBody> Throw = new List<FunBody>();
    public string MeleeName = "", ThrowName = "";
    public bool RepelOn, VoidOn;
    public float RepelR = 3f, VoidR = 10f;
    public Vector3 VoidC;
    public float VoidRadius;
    public float NextPush, NextRepel, NextVoid, NextVoidEnemy;
    public int PushSeq, FxSig;
    public bool Live;
    public float PushUntil, PushStart;
    public Vector3 PushC;
    public string PullKey = "";
    public string PullLock = "";
    public bool PushBurst;
    public readonly Dictionary<string, Vector3> VoidPins = new Dictionary<string, Vector3>();
    public readonly Dictionary<Enemy, VoidFrozen> VoidEnemies = new Dictionary<Enemy, VoidFrozen>();
    /// <summary>
    /// Last sane reported chest position and horizontal velocity of a remote player. Zero means
    /// none yet.
    /// </summary>
    public Vector3 OpPos, OpVel;                  // 操作中的末端世界位置 / 速度
    public float OpAt;                            // 上次算的时刻
    public float NextFx;
    public bool FxWasOn;
}

internal sealed class VoidFrozen
{
    public readonly List<Behaviour> Paused = new List<Behaviour>();
    /// <summary>
    /// Each hurt collider's original playerLogic, written back on release.
    /// </summary>
    public readonly Dictionary<HurtCollider, bool> Hurt = new Dictionary<HurtCollider, bool>();
}
