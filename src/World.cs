/*
 * Runs three host effects on each Tick, each gated by its own Sync flag. Zero gravity lifts the
 * local player and overrides gravity on a cached scan of grab objects. Once a second it also sends
 * a "zg" command to peers that have the mod. Each peer without the mod gets a zero-gravity orb
 * item, spawned as a room object and kept hovering, switched on and charged above their avatar.
 * Item batteries are topped up on a separate timer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal static class World
{
    /// <summary>
    /// _pgos is a scene scan refreshed at most every 2 seconds (_pgoT), so newly spawned objects
    /// can wait up to 2 s for zero gravity; _nextZg and _nextZgCmd throttle overrides to every 0.2
    /// s and commands to once a second.
    /// </summary>
    private static List<PhysGrabObject> _pgos = new();
    private static float _nextZg, _nextZgCmd, _pgoT;

    public static void Tick()
    {
        ZeroGTick(PlayerController.instance);
        OrbTick();
        EnergyTick();
    }

    // Zero gravity for the local player and every grabbable object while flag 1 is on.
    private static void ZeroGTick(PlayerController pc)
    {
        if (!Sync.Get(Sync.ZeroG)) return;
        if (pc) pc.AntiGravity(0.3f);
        if (Time.time >= _nextZg)
        {
            _nextZg = Time.time + 0.2f;
            if (Time.time > _pgoT) { _pgoT = Time.time + 2f; _pgos = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).ToList(); }
            // The cache can hold objects destroyed since the scan, hence the null check.
            foreach (var p in _pgos) if (p) p.OverrideZeroGravity(0.5f);
        }
        if (Time.time >= _nextZgCmd && Net.InRoom)        // tell clients with the mod to apply zero-G too
        {
            _nextZgCmd = Time.time + 1f;
            foreach (var p in PhotonNetwork.PlayerListOthers) if (Net.HasMod(p)) Net.SendCmd(p, "zg", true);
        }
    }

    // ---- zero-G helper orbs for players without the mod ----


    // Cached ZeroGravity item (found by resource path).
    private static Item? _orbItem;

    /// <summary>
    /// False for a null object or one without a PhotonView; otherwise checks the view ID against
    /// the orbs this host spawned.
    /// </summary>
    public static bool IsHelperOrb(PhysGrabObject p) => p && p.photonView && OrbViews.Contains(p.photonView.ViewID);

    private static Item? OrbItem()
    {
        // A failed search leaves the cache empty, so it is retried on every call; spaces are
        // stripped and case ignored, so "Orb ZeroGravity" would match.
        if (!_orbItem)
            _orbItem = Admin.Items().FirstOrDefault(it =>
                it.prefab.ResourcePath.Replace(" ", "").IndexOf("OrbZeroGravity", StringComparison.OrdinalIgnoreCase) >= 0);
        return _orbItem;
    }

    /// <summary>
    /// Unlike ClearOrbs, drops all bookkeeping without destroying any networked orb.
    /// </summary>
    public static void Forget()
    {
        _orbs.Clear(); OrbViews.Clear(); _orbStarted.Clear(); _orbItem = null;
    }

    // Remove every spawned helper orb.
    public static void ClearOrbs()
    {
        foreach (var o in _orbs.Values) if (o)
            {
                // Only the master client in a room destroys; otherwise, or on an exception, the
                // orb is left but still forgotten below.
                try { if (PhotonNetwork.InRoom && PhotonNetwork.IsMasterClient) PhotonNetwork.Destroy(o.gameObject); }
                catch { }
            }
        _orbs.Clear(); OrbViews.Clear(); _orbStarted.Clear();
    }

    private static Vector3 OrbPos(PlayerAvatar a, ItemOrb? o)
    {
        // Height grows with the orb's radius: orbRadius 0.5 gives 1.75 + 0.15 = 1.9; with no orb r
        // is 1, giving 2.4; the clamp caps it at 2.55.
        var r = o ? Mathf.Max(0.3f, o.orbRadius) : 1f;
        return a.transform.position + Vector3.up * (1.75f + Mathf.Clamp(r - 0.35f, 0f, 0.8f));
    }

    private static void OrbTick()
    {
        // Only while a level is running and in a multiplayer session.
        if (!Sync.Get(Sync.ZeroG) || !SemiFunc.IsMultiplayer() || !Net.InRoom || !SemiFunc.RunIsLevel())
        {
            // Leaving any condition removes every tracked orb.
            if (_orbs.Count > 0) ClearOrbs();
            return;
        }
        if (Time.time >= _nextOrbScan)
        {
            _nextOrbScan = Time.time + 1f;
            var wanted = new HashSet<int>();
            foreach (var a in Admin.Players())
            {
                var owner = Net.PlayerOf(a);
                // Local, modded (they receive "zg" instead), dead or unmapped players get no orb
                // and, being absent from wanted, lose any existing one below.
                if (owner == null || owner.IsLocal || Net.HasMod(owner) || a.deadSet) continue;
                wanted.Add(owner.ActorNumber);
                if (!_orbs.TryGetValue(owner.ActorNumber, out var o) || !o)
                {
                    var prefab = OrbItem();
                    if (prefab)
                    {
                        var go = PhotonNetwork.InstantiateRoomObject(prefab.prefab.ResourcePath, OrbPos(a, null),
                            Quaternion.identity, 0);
                        o = go ? go.GetComponent<ItemOrb>() : null;
                        // A fresh orb is removed from _orbStarted so the switch-on loop runs for
                        // it, and its view ID is registered for IsHelperOrb.
                        if (o) { _orbs[owner.ActorNumber] = o; _orbStarted.Remove(owner.ActorNumber); var pv0 = go!.GetComponent<PhotonView>(); if (pv0) OrbViews.Add(pv0.ViewID); }
                    }
                }
            }
            // Keys are copied first because entries are removed inside the loop.
            foreach (var k in _orbs.Keys.ToList())
                if (!wanted.Contains(k))
                {
                    var o0 = _orbs[k];
                    if (o0) { var pv = o0.GetComponent<PhotonView>(); if (pv) OrbViews.Remove(pv.ViewID); }
                    if (o0) PhotonNetwork.Destroy(o0.gameObject);
                    _orbs.Remove(k); _orbStarted.Remove(k);
                }
        }
        foreach (var kv in _orbs)
        {
            var o = kv.Value;
            if (!o) continue;
            var plr = PhotonNetwork.CurrentRoom.GetPlayer(kv.Key);
            var a = plr != null ? Net.AvatarOf(plr) : null;
            if (!a) continue;
            try
            {
                var tg = o.GetComponent<ItemToggle>();
                if (tg && !_orbStarted.Contains(kv.Key))
                {
                    // Until toggleState reports on, ToggleItem is retried every 30th frame.
                    if (tg.toggleState) _orbStarted.Add(kv.Key);                 // effect is on
                    else if (Time.frameCount % 30 == 0) tg.ToggleItem(true);     // keep switching it on until it engages
                }
                var bat = o.GetComponent<ItemBattery>();
                // Charge is restored to 100 once it drops below 80, checked every 30th frame.
                if (bat && bat.batteryLife < 80f && Time.frameCount % 30 == 0) bat.SetBatteryLife(100);
                var pgo = o.GetComponent<PhysGrabObject>();
                if (!pgo || !pgo.rb) continue;
                pgo.OverrideZeroGravity(0.5f);
                var target = OrbPos(a, o);
                var d = target - pgo.rb.position;
                // More than 4 units away (squared distance 16) teleports; closer, velocity is 12
                // times the offset, e.g. 0.5 units gives 6 units/s, and spin is cancelled.
                if (d.sqrMagnitude > 16f) pgo.Teleport(target, Quaternion.identity);
                else { pgo.rb.linearVelocity = d * 12f; pgo.rb.angularVelocity = Vector3.zero; }
            }
            catch { }
        }
    }

    /// <summary>
    /// Maps actor number to that player's orb; OrbViews holds the same orbs' view IDs.
    /// </summary>
    private static readonly Dictionary<int, ItemOrb> _orbs = new();
    internal static readonly HashSet<int> OrbViews = new();
    private static readonly HashSet<int> _orbStarted = new();   // actors whose orb effect is already running
    private static float _nextOrbScan;

    // ---- keep item batteries charged ----
    private static float _nextEnergy;
    private static List<ItemBattery> _bats = new();
    private static float _batT;

    private static void EnergyTick()
    {
        // Runs at most every 0.3 s; the battery scan refreshes every 2 s.
        if (!Sync.Get(Sync.InfEnergy) || Time.time < _nextEnergy) return;
        _nextEnergy = Time.time + 0.3f;
        if (Time.time > _batT) { _batT = Time.time + 2f; _bats = UnityEngine.Object.FindObjectsByType<ItemBattery>(FindObjectsSortMode.None).ToList(); }
        // Batteries under 95 with item attributes are set to 100; a failing one doesn't stop the
        // rest.
        foreach (var b in _bats) if (b && b.itemAttributes && b.batteryLife < 95f) try { b.SetBatteryLife(100); } catch { }
    }
}
