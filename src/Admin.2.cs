/*
 * Applies per-player admin effects and offers spawn, teleport and object-list helpers for the
 * host, with every effect keyed by the id string from Net.SidOf. SetFlag adds or removes a player
 * in one of the sets and does the one-off work needed when an effect is switched off, such as
 * releasing a tumble, sending them back to the truck or reviving them. Tick does all the ongoing
 * enforcement, and it runs only offline or on a master client whose role is at least Mod, and only
 * after level generation. Per-player timers and loop phases sit in dictionaries keyed by the same
 * id, and ResetAll clears them together with the sets.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit;

/// <summary>Host-only enforcement of every admin cheat (global lists keyed by SteamID, so off-screen players count too).</summary>
internal static class Admin
{
    /// <summary>
    /// Each set holds ids, not avatars. SetFlag and ResetAll write these sets, and each 0.1 s pass
    /// of Tick reads them to decide which effects to apply.
    /// </summary>
    public static readonly HashSet<string> VoidLoop = new HashSet<string>();
    public static readonly HashSet<string> TumbleLoop = new HashSet<string>();
    public static readonly HashSet<string> DeathLoop = new HashSet<string>();
    public static readonly HashSet<string> God = new HashSet<string>();
    public static readonly HashSet<string> NoAggro = new HashSet<string>();
    public static readonly HashSet<string> Stamina = new HashSet<string>();
    public static readonly HashSet<string> PinFront = new HashSet<string>();
    public static readonly HashSet<string> FxTranq = new HashSet<string>();
    public static readonly HashSet<string> FxRoll = new HashSet<string>();
    public static readonly HashSet<string> FxZap = new HashSet<string>();
    public static readonly HashSet<string> FxBlast = new HashSet<string>();
    /// <summary>
    /// Maps a pinned player's id to the id of the player they are dragged in front of. PinTick uses
    /// the local avatar instead when there is no entry or the entry equals Net.MySid.
    /// </summary>
    static readonly Dictionary<string, string> PinOwner = new Dictionary<string, string>();
    /// <summary>
    /// Entries stay in this list after KillScreamer until ScreamerTick destroys the enemy. An entry
    /// counts as active only while its DestroyAt is negative.
    /// </summary>
    static readonly List<Screamer> _screamers = new List<Screamer>();
    /// <summary>
    /// True only during Kill's PlayerDeath call. The finally block resets it, so an exception
    /// cannot leave it set.
    /// </summary>
    internal static bool AllowDeath;

    /// <summary>
    /// Maps a numeric index to a set. Indices 6 and 7, and any value not listed, fall through to
    /// PinFront; for example SetAt(6) and SetAt(42) both return PinFront. Index 7 is the screamer
    /// flag read through Sync in HasScreamer, and it has no set.
    /// </summary>
    public static HashSet<string> SetAt(int i) => i switch
    {
        0 => VoidLoop,
        1 => TumbleLoop,
        2 => DeathLoop,
        3 => God,
        4 => NoAggro,
        5 => Stamina,
        8 => FxTranq,
        9 => FxRoll,
        10 => FxZap,
        11 => FxBlast,
        _ => PinFront,
    };

    /// <summary>
    /// Reverse of SetAt. PinFront is found at 6, the first index that returns it, because 7 is
    /// skipped. A set that matches none of the indices gives -1.
    /// </summary>
    public static int IndexOf(HashSet<string> set)
    {
        for (var i = 0; i < 12; i++)
            if (i != 7 && ReferenceEquals(SetAt(i), set))
                return i;
        return -1;
    }

    /// <summary>保存的换关残留清掉，以每局默认重新生效。</summary>
    public static void ResetAll()
    {
        // Clears every set together with the owner map, loop states, heal timers, pending spawns
        // and redirect positions. Setting _cartsT to 0 makes the next Carts call rescan. Screamer
        // entries are dropped without destroying their enemies.
        VoidLoop.Clear(); TumbleLoop.Clear(); DeathLoop.Clear(); God.Clear(); NoAggro.Clear();
        Stamina.Clear(); PinFront.Clear(); FxTranq.Clear(); FxRoll.Clear(); FxZap.Clear(); FxBlast.Clear();
        PinOwner.Clear(); _voidSt.Clear(); _deathSt.Clear(); _healT.Clear(); _screamers.Clear();
        _pending.Clear(); _spawnAt.Clear(); _remoteNoAggro.Clear(); _cartsT = 0;
    }

    /// <summary>
    /// Returns an empty list when there is no GameDirector, and skips destroyed entries so callers
    /// can use every element.
    /// </summary>
    public static List<PlayerAvatar> Players()
    {
        var list = new List<PlayerAvatar>();
        if (!GameDirector.instance)
            return list;
        foreach (var p in GameDirector.instance.PlayerList)
            if (p)
                list.Add(p);
        return list;
    }
    public static PlayerAvatar Me => PlayerAvatar.instance;

    /// <summary>玩家视线方向水平前方的落脚点，前面有墙就停在墙前。</summary>
    public static Vector3 MyFront(float dist = 2f)
    {
        // Aims with the game camera when there is one, otherwise with the local avatar's
        // transform. Returns Vector3.zero when neither exists.
        var cam = VisualEsp.GameCam();
        var camT = cam ? cam.transform : Me ? Me.transform : null;
        if (!camT)
            return Vector3.zero;
        var f = camT.forward;
        // Flattens the look direction to the horizontal. When looking almost straight up or down
        // the flattened vector is near zero, so world forward is used instead.
        f.y = 0f;
        if (f.sqrMagnitude < 0.01f)
            f = Vector3.forward;
        f.Normalize();
        var start = Me ? Me.transform.position : camT.position;
        var want = start + f * dist;
        // Casts from 1 m above the feet against the Default layer only, ignoring triggers. A hit
        // pulls the point back 0.5 m from the wall, but never closer than 0.5 m. With dist 2: a
        // wall at 1.2 gives 0.7, and a wall at 0.6 gives 0.5.
        if (Physics.Raycast(start + Vector3.up * 1f, f, out var hit, dist, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore))
            want = start + f * Mathf.Max(0.5f, hit.distance - 0.5f);
        return want + Vector3.up * 0.2f;
    }

    /// <summary>指定角色脚下朝向前方（用于召唤尖啸者贴脸）。</summary>
    public static Vector3 FrontOf(PlayerAvatar a, float dist)
    {
        // Uses the body's facing rather than the camera, and casts no ray, so with a wall close in
        // front the point can land inside it. Same flattening fallback as MyFront.
        var f = a.transform.forward;
        f.y = 0f;
        if (f.sqrMagnitude < 0.01f)
            f = Vector3.forward;
        return a.transform.position + f.normalized * dist + Vector3.up * 0.2f;
    }

    /// <summary>
    /// Prefers the truck safety spawn point and falls back to the truck level path, lifted 0.3 m in
    /// either case. Null when neither exists; VoidTick and SetFlag then skip the teleport.
    /// </summary>
    public static Vector3? TruckPos()
    {
        if (TruckSafetySpawnPoint.instance)
            return TruckSafetySpawnPoint.instance.transform.position + Vector3.up * 0.3f;
        if (LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
            return LevelGenerator.Instance.LevelPathTruck.transform.position + Vector3.up * 0.3f;
        return null;
    }

    /// <summary>关卡里所有提取点（按索引排序，与游戏本身一致）。</summary>
    public static List<ExtractionPoint> Extractions()
    {
        // Keeps the order of RoundDirector's list and skips entries that have no ExtractionPoint
        // component.
        var list = new List<ExtractionPoint>();
        if (!RoundDirector.instance || RoundDirector.instance.extractionPointList == null)
            return list;
        foreach (var go in RoundDirector.instance.extractionPointList)
        {
            var ep = go ? go.GetComponent<ExtractionPoint>() : null;
            if (ep)
                list.Add(ep);
        }
        return list;
    }

    /// <summary>
    /// Collapses the point's state into 0 = not active, 1 = active, 2 = done. A null point is 0 and
    /// any unlisted state counts as 1.
    /// </summary>
    public static int ExtractionStatus(ExtractionPoint ep)
    {
        if (!ep)
            return 0;
        return ep.currentState switch
        {
            ExtractionPoint.State.Idle => 0,
            ExtractionPoint.State.Waiting => 0,
            ExtractionPoint.State.Active or ExtractionPoint.State.HaulGoalReached or ExtractionPoint.State.Charging => 1,
            ExtractionPoint.State.Complete or ExtractionPoint.State.Finished => 2,
            _ => 1,
        };
    }

    public static string ExtractionStatusName(ExtractionPoint ep)
    {
        return Localizer.Translate(ExtractionStatus(ep) switch { 2 => "已提交", 1 => "已激活", _ => "未激活" });
    }

    public static string ExtractionLabel(int n, ExtractionPoint ep) => Localizer.Format("提交点 {0}", n) + " " + ExtractionStatusName(ep);

    /// <summary>
    /// Allowed only while no other point is active (extractionPointActive), when this point's
    /// status is 0 and when it is not locked.
    /// </summary>
    public static bool CanActivateExtraction(ExtractionPoint ep)
    {
        return ep && RoundDirector.instance
            && !RoundDirector.instance.extractionPointActive
            && ExtractionStatus(ep) == 0
            && !ep.isLocked;
    }

    /// <summary>地图生成+寻路就绪后才能调 EnemyDirector.AddEnemy（否则必炸 NRE）。</summary>
    public static bool EnemySpawnAllowed()
    {
        // Any exception while reading these objects is treated as "not ready".
        try
        {
            return RunManager.instance && LevelGenerator.Instance
                && LevelGenerator.Instance.Generated
                && LevelGenerator.Instance.NavMeshReady
                && EnemyDirector.instance;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Cart list cache, refreshed by Carts.
    /// </summary>
    static List<PhysGrabCart> _carts = new List<PhysGrabCart>();
    static float _cartsT;
    public static List<PhysGrabCart> Carts()
    {
        // Rescans at most once per second on unscaled time. A destroyed cart in the cache forces
        // an immediate rescan, so the returned list holds only live carts.
        if (Time.unscaledTime >= _cartsT || _carts.Exists(c => !c))
        {
            _cartsT = Time.unscaledTime + 1f;
            _carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(FindObjectsSortMode.None).Where(c => c).ToList();
        }
        return _carts;
    }

    /// <summary>
    /// 1.5 m in front of the extraction point and 0.5 m up.
    /// </summary>
    public static Vector3 ExtractionFront(ExtractionPoint ep) => ep.transform.position + ep.transform.forward * 1.5f + Vector3.up * 0.5f;
    /// <summary>
    /// 1.3 m to the cart's right and 0.5 m up.
    /// </summary>
    public static Vector3 CartSide(PhysGrabCart c) => c.transform.position + c.transform.right * 1.3f + Vector3.up * 0.5f;

    /// <summary>
    /// 120 m below the truck position. Falls back to below the local avatar, then below the world
    /// origin.
    /// </summary>
    public static Vector3 VoidPos() => (TruckPos() ?? (Me ? Me.transform.position : Vector3.zero)) + Vector3.down * 120f;

    /// <summary>传送：倒地走 tumble 身体，否则整体 Spawn。</summary>
    public static void Teleport(PlayerAvatar a, Vector3 pos)
    {
        // Dead players are ignored. While tumbling, the body is driven by its PhysGrabObject, so
        // that object is moved; otherwise Spawn places the avatar with its current rotation.
        if (!a || a.deadSet)
            return;
        var rot = a.transform.rotation;
        if (a.isTumbling && a.tumble && a.tumble.physGrabObject)
            a.tumble.physGrabObject.Teleport(pos, rot);
        else
            a.Spawn(pos, rot, false);
    }

    /// <summary>自己传送走本地 PlayerController + PlayerTumble。</summary>
    public static void TeleportSelf(Vector3 pos)
    {
        // Writes the controller, its rigidbody, the avatar and its client and visual positions
        // together. Velocity is zeroed so no momentum is carried to the new spot.
        var a = PlayerAvatar.instance;
        var ctrl = PlayerController.instance;
        if (!a || a.deadSet || !ctrl)
            return;
        ctrl.transform.position = pos;
        if (ctrl.rb)
        {
            ctrl.rb.position = pos;
            ctrl.rb.linearVelocity = Vector3.zero;
        }
        a.transform.position = pos;
        a.clientPosition = pos;
        a.clientPositionCurrent = pos;
        if (a.playerAvatarVisuals)
            a.playerAvatarVisuals.visualPosition = pos;
        if (a.isTumbling && a.tumble && a.tumble.physGrabObject)
            a.tumble.physGrabObject.Teleport(pos, a.transform.rotation);
    }

    public static void Kill(PlayerAvatar a)
    {
        if (!a || a.deadSet)
            return;
        // Passes -1 to PlayerDeath, with AllowDeath raised only for the duration of the call.
        AllowDeath = true;
        try
        {
            a.PlayerDeath(-1);
        }
        finally
        {
            AllowDeath = false;
        }
    }

    /// <summary>头已触发就走 PlayerDeathHead.Revive，否则直接 Revive。</summary>
    public static void Revive(PlayerAvatar a)
    {
        // Needs a dead player with a death head. inExtractionPoint is set before either revive
        // path; the head path is taken once the head is triggered.
        if (!a || !a.deadSet || !a.playerDeathHead)
            return;
        a.playerDeathHead.inExtractionPoint = true;
        if (a.playerDeathHead.triggered)
            a.playerDeathHead.Revive();
        else
            a.Revive(false);
    }

    public static void HealFull(PlayerAvatar a)
    {
        if (!a || a.deadSet || !a.playerHealth)
            return;
        // Heals exactly the missing amount, for example max 100 and health 40 gives 60. Nothing is
        // called at full health.
        var d = a.playerHealth.maxHealth - a.playerHealth.health;
        if (d > 0)
            a.playerHealth.HealOther(d, true);
    }

    /// <summary>
    /// Adds or removes the player's id in the set, then does any follow-up work for that set. With
    /// no id, nothing happens.
    /// </summary>
    public static void SetFlag(HashSet<string> set, PlayerAvatar a, bool on, string byActor = null)
    {
        var sid = Net.SidOf(a);
        if (string.IsNullOrEmpty(sid))
            return;
        if (on)
            set.Add(sid);
        else
            set.Remove(sid);
        // Records who pinned the player: byActor when given, otherwise the local id.
        if (ReferenceEquals(set, PinFront))
        {
            if (on)
                PinOwner[sid] = string.IsNullOrEmpty(byActor) ? Net.MySid : byActor;
            else
                PinOwner.Remove(sid);
        }
        var p = Net.PlayerOf(a);
        // Both the on and off state are sent as "stam". For a remote player without the mod the id
        // stays in the set, but a toast is shown and the method returns.
        if (ReferenceEquals(set, Stamina))
        {
            Net.SendCmd(p, "stam", on);
            if (on && !a.isLocal && !Net.HasMod(p))
            {
                WatchdogMenu.Toast(Localizer.Format("{0} 没装本模组，无限体力对他无效", a.playerName));
                return;
            }
        }
        else if (ReferenceEquals(set, God))
            Net.SendCmd(p, "god", on);
        else if (ReferenceEquals(set, NoAggro) && !on)
        {
            // Switching NoAggro on needs nothing here because Tick adds the id to debugNoVision.
            // Switching it off removes the id at once.
            if (EnemyDirector.instance)
                EnemyDirector.instance.debugNoVision.Remove(sid);
        }
        else if ((ReferenceEquals(set, FxTranq) || ReferenceEquals(set, FxRoll) || ReferenceEquals(set, FxZap)) && !on)
        {
            // In multiplayer, switching tranq off sends a pupil-size RPC to all clients with false
            // as its first argument; FxTick sends the same RPC with true while tranq is on.
            if (ReferenceEquals(set, FxTranq) && SemiFunc.IsMultiplayer() && a.photonView)
                a.photonView.RPC("OverridePupilSizeActivateRPC", RpcTarget.All, false, 1f, 0, 1f, 1f, 5f, 0.5f, 0.1f);
            // The id has already been removed above, so FxHoldsTumble only sees the sets that
            // still hold the tumble. The player is released only if none of them does.
            if (a.tumble && !FxHoldsTumble(sid))
            {
                a.tumble.tumbleOverrideTimer = 0f;
                a.tumble.TumbleSet(false, false, false);
            }
        }
        else if ((ReferenceEquals(set, TumbleLoop) || ReferenceEquals(set, PinFront))
                 && !on && a.tumble && !FxHoldsTumble(sid))
        {
            a.tumble.tumbleOverrideTimer = 0f;
            a.tumble.TumbleSet(false, false, false);
        }
        else if (ReferenceEquals(set, VoidLoop) && !on)
        {
            // Drops the loop state, so a later VoidLoop starts again from phase 0, then sends the
            // player to the truck.
            _voidSt.Remove(sid);
            var tr = TruckPos();
            if (tr.HasValue)
                Teleport(a, tr.Value);
        }
        else if (ReferenceEquals(set, DeathLoop) && !on)
        {
            // Drops the state and revives, so the player ends alive even if the last DeathTick
            // killed them.
            _deathSt.Remove(sid);
            Revive(a);
        }
    }

    public static bool Has(HashSet<string> set, PlayerAvatar a) => set.Contains(Net.SidOf(a));

    /// <summary>
    /// Setups kept from the last AllEnemySetups build. They are fed back in as a source, so a setup
    /// found once stays listed when later scans miss it.
    /// </summary>
    static readonly List<EnemySetup> _knownSetups = new();

    /// <summary>
    /// Case-insensitive substring match on the asset name, returning the first hit in
    /// AllEnemySetups' sorted order.
    /// </summary>
    public static EnemySetup FindEnemySetup(string key)
    {
        foreach (var s in AllEnemySetups())
            if (s.name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0)
                return s;
        return null;
    }

    static List<EnemySetup> _setupCache;
    static EnemyDirector _setupDirector;
    static float _setupRetry;
    /// <summary>按 EnemyDirector 实例缓存；结果为空时 3 秒后再重找。</summary>
    public static List<EnemySetup> AllEnemySetups()
    {
        // The cache is reused while the director is the same instance, and either the list is
        // non-empty or the 3 s retry time has not yet passed.
        var director = EnemyDirector.instance;
        if (_setupCache != null && ReferenceEquals(_setupDirector, director))
        {
            if (_setupCache.Count > 0 || Time.unscaledTime < _setupRetry)
                return _setupCache;
        }
        var list = new List<EnemySetup>();
        // Sources: earlier results, the director's three difficulty lists, and every loaded
        // EnemySetup. If the Resources scan throws, the other sources are still used.
        IEnumerable<EnemySetup> src = _knownSetups.Where(s => (bool)s);
        if (director)
            src = src.Concat(director.enemiesDifficulty1).Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3);
        try
        {
            src = src.Concat(Resources.FindObjectsOfTypeAll<EnemySetup>());
        }
        catch
        {
        }
        var byKey = new Dictionary<string, EnemySetup>();
        var order = new List<string>();
        foreach (var s in src.ToList())
        {
            // Skips setups with no spawn objects or with any null or invalid prefab reference.
            if (!s || s.spawnObjects == null || s.spawnObjects.Count == 0 || s.spawnObjects.Any(p => p == null || !p.IsValid()))
                continue;
            // Removes duplicates by display name and keeps first-seen order. When two setups share
            // a name, the one with fewer spawn objects wins; for example 3 prefabs versus 1 keeps
            // the 1-prefab setup.
            var key = Names.EnemySetupOf(s);
            if (!byKey.TryGetValue(key, out var ex))
            {
                byKey[key] = s;
                order.Add(key);
            }
            else if (s.spawnObjects.Count < ex.spawnObjects.Count)
                byKey[key] = s;
        }
        foreach (var key in order)
            list.Add(byKey[key]);
        // The final order compares the same display names with current-culture rules.
        list.Sort((a, b) => string.Compare(Names.EnemySetupOf(a), Names.EnemySetupOf(b), StringComparison.CurrentCulture));
        _setupCache = list;
        _setupDirector = director;
        _setupRetry = Time.unscaledTime + 3f;
        _knownSetups.Clear();
        _knownSetups.AddRange(list);
        return list;
    }

    /// <summary>按坐标召唤的敌人 -> 落点。</summary>
    static readonly Dictionary<EnemyParent, Vector3> _spawnAt = new();

    /// <summary>按坐标召唤的敌人出生时传送到落点并跳过原出生逻辑，其余照常放行。</summary>
    public static bool EnemySpawnPre(Enemy enemy)
    {
        // Returns false to skip the normal spawn logic. The entry is removed, so only the first
        // spawn of an enemy placed by SpawnEnemy is redirected; any other enemy returns true.
        var ep = enemy ? enemy.EnemyParent : null;
        if (!ep || !_spawnAt.TryGetValue(ep, out var pos))
            return true;
        _spawnAt.Remove(ep);
        enemy.EnemyTeleported(pos);
        ep.firstSpawnPointUsed = true;
        return false;
    }

    /// <summary>
    /// Forces AllEnemySetups to rebuild on its next call. _knownSetups is kept, so earlier finds
    /// still take part.
    /// </summary>
    public static void ClearNameCache()
    {
        _setupCache = null;
    }

    /// <summary>
    /// Enemies spawned by SpawnEnemy that are still being held at their drop point.
    /// </summary>
    static readonly List<PendingSpawn> _pending = new();

    /// <summary>
    /// Walks backwards so RemoveAt does not skip the next entry. An entry is dropped when its enemy
    /// is gone or 15 s after the spawn (Until).
    /// </summary>
    static void PendingTick()
    {
        for (var i = _pending.Count - 1; i >= 0; i--)
        {
            var p = _pending[i];
            if (!p.Ep || Time.time > p.Until)
            {
                _pending.RemoveAt(i);
                continue;
            }
            // While not yet spawned, the despawn timer is capped at 0.2 s so the enemy comes in
            // almost at once.
            if (!p.Ep.Spawned)
            {
                p.Ep.DespawnedTimer = Mathf.Min(p.Ep.DespawnedTimer, 0.2f);
                continue;
            }
            // The first tick after spawning starts a 1.5 s hold. During the hold the enemy is
            // pulled back whenever it drifts more than 0.8 m from the drop point.
            if (p.HoldUntil < 0f)
                p.HoldUntil = Time.time + 1.5f;
            var e = p.Ep.Enemy;
            if (e && Vector3.Distance(e.transform.position, p.Pos) > 0.8f)
                e.EnemyTeleported(p.Pos);
            if (Time.time > p.HoldUntil)
                _pending.RemoveAt(i);
        }
    }

    public static string EnemySetupName(EnemySetup s) => Names.EnemySetupOf(s);

    /// <summary>尖啸者本体贴脸锁定一个玩家（真实联机玩家或机器人）。</summary>
    public static void ScreamerOn(PlayerAvatar a)
    {
        // Only one active screamer is allowed per target. Every prefab of the setup is spawned 0.5
        // m in front of the target, and each one becomes its own entry.
        var sid = Net.SidOf(a);
        if (!a || a.deadSet)
            return;
        if (_screamers.Any(s => s.Target == sid && s.DestroyAt < 0))
            return;
        var setup = FindEnemySetup("Upscream");
        if (!setup)
        {
            WatchdogMenu.Toast(Localizer.Translate("没找到尖啸者（Upscream）"));
            return;
        }
        foreach (var ep in SpawnEnemy(setup, FrontOf(a, 0.5f)))
            _screamers.Add(new Screamer { Target = sid, Enemy = ep });
        WatchdogMenu.Toast(Localizer.Format("尖啸者已锁定 {0}", a.playerName));
    }

    public static void ScreamerOff(PlayerAvatar a)
    {
        var sid = Net.SidOf(a);
        foreach (var s in _screamers)
            if (s.Target == sid && s.DestroyAt < 0)
                KillScreamer(s);
    }

    /// <summary>
    /// Reads the synced flag 7, while HasScreamerSid checks this host's own list.
    /// </summary>
    public static bool HasScreamer(PlayerAvatar a) => Sync.Has(7, Net.SidOf(a));
    public static bool HasScreamerSid(string sid) => _screamers.Any(s => s.Target == sid && s.DestroyAt < 0);
    /// <summary>
    /// Distinct is needed because one target can have several entries, one per spawned prefab.
    /// </summary>
    public static IEnumerable<string> ScreamerSids() => _screamers.Where(s => s.DestroyAt < 0).Select(s => s.Target).Distinct();

    /// <summary>先打死，2 秒后再销毁。</summary>
    static void KillScreamer(Screamer s)
    {
        // DestroyAt is set before the Hurt call, so the entry is retired even if the damage call
        // throws. ScreamerTick destroys the enemy 2 s later.
        s.DestroyAt = Time.time + 2f;
        try
        {
            if (s.Enemy && s.Enemy.Enemy && s.Enemy.Enemy.HasHealth)
                s.Enemy.Enemy.Health.Hurt(999999, Vector3.up);
        }
        catch
        {
        }
    }

    /// <summary>暂停出生计时、贴到目标面前、设为追击目标；目标没了就打死。</summary>
    static void ScreamerTick()
    {
        // Walks backwards so removals are safe. Entries whose enemy object is gone are simply
        // dropped.
        for (var i = _screamers.Count - 1; i >= 0; i--)
        {
            var s = _screamers[i];
            if (!s.Enemy)
            {
                _screamers.RemoveAt(i);
                continue;
            }
            if (s.DestroyAt >= 0)
            {
                if (Time.time >= s.DestroyAt)
                {
                    DestroyEnemy(s.Enemy);
                    _screamers.RemoveAt(i);
                }
                continue;
            }
            // The target is looked up by id on every pass. If the target is missing or dead, the
            // screamer is killed instead of chased.
            var target = SemiFunc.PlayerGetFromSteamID(s.Target);
            if (!target || target.deadSet)
            {
                KillScreamer(s);
                continue;
            }
            var ep = s.Enemy;
            // Pauses the spawn timer for 5 s on every frame, so the enemy does not despawn while
            // it is locked on.
            ep.SpawnedTimerPause(5f);
            var enemy = ep.Enemy;
            if (enemy)
            {
                var to = FrontOf(target, 0.5f);
                // 只在离目标太远时才传送，并限频
                if (Time.time >= s.NextTp && Vector3.Distance(enemy.transform.position, to) > 1f)
                {
                    // Teleports happen at most once every 0.15 s.
                    s.NextTp = Time.time + 0.15f;
                    enemy.EnemyTeleported(to);
                }
                try
                {
                    // Exceptions from SetChaseTarget are ignored, so one failing enemy does not
                    // stop the loop.
                    enemy.SetChaseTarget(target);
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Removes the enemy from the director's spawned list before destroying it. In multiplayer it
    /// is destroyed through Photon, otherwise locally.
    /// </summary>
    static void DestroyEnemy(EnemyParent ep)
    {
        if (!ep)
            return;
        if (EnemyDirector.instance)
            EnemyDirector.instance.enemiesSpawned.Remove(ep);
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.Destroy(ep.gameObject);
        else
            UnityEngine.Object.Destroy(ep.gameObject);
    }

    /// <summary>在指定坐标生成该 Setup 的全部预制体，并在出生后盯住落点一段时间。</summary>
    public static List<EnemyParent> SpawnEnemy(EnemySetup setup, Vector3 pos)
    {
        // Returns an empty list and shows a toast when EnemySpawnAllowed is false.
        var list = new List<EnemyParent>();
        if (!EnemySpawnAllowed())
        {
            WatchdogMenu.Toast(Localizer.Translate("场景还没加载完，稍后再刷怪"));
            return list;
        }
        foreach (var prefab in setup.spawnObjects)
        {
            // In multiplayer each prefab becomes a room object with instantiation data from
            // EnemyFloaterHalloweenState.SpawnData; offline it is a plain Instantiate.
            var go = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(prefab.ResourcePath, pos, Quaternion.identity, 0, EnemyFloaterHalloweenState.SpawnData(prefab))
                : UnityEngine.Object.Instantiate(prefab.Prefab, pos, Quaternion.identity);
            var ep = go ? go.GetComponent<EnemyParent>() : null;
            if (ep)
            {
                // Marks setup and first spawn point as done, moves the enemy to the drop point,
                // and registers it with both EnemySpawnPre (_spawnAt) and PendingTick (a 15 s
                // hold). Objects without an EnemyParent are left out of the result.
                ep.SetupDone = true;
                go.GetComponentInChildren<Enemy>()?.EnemyTeleported(pos);
                ep.firstSpawnPointUsed = true;
                _spawnAt[ep] = pos;
                list.Add(ep);
                _pending.Add(new PendingSpawn { Ep = ep, Pos = pos, Until = Time.time + 15f });
            }
        }
        return list;
    }

    /// <summary>随机常规关卡点（跳过卡车内部）作召唤落点，没有就用面前。</summary>
    public static Vector3 RandomLevelPoint()
    {
        // Removes points inside a truck room; points with no room are kept. Falls back to 3 m in
        // front of the local player when nothing is left.
        var pts = SemiFunc.LevelPointsGetAll();
        if (pts != null)
            pts = pts.Where(p => p && (!p.Room || !p.Room.Truck)).ToList();
        if (pts == null || pts.Count == 0)
            return MyFront(3f);
        return pts[UnityEngine.Random.Range(0, pts.Count)].transform.position;
    }

    /// <summary>
    /// Counts only enemies that are spawned, have health and are not dead.
    /// </summary>
    public static int KillAllEnemies()
    {
        var n = 0;
        if (!EnemyDirector.instance)
            return 0;
        // Walks a copy of the spawned list rather than the list itself.
        foreach (var ep in EnemyDirector.instance.enemiesSpawned.ToList())
        {
            if (ep && ep.Spawned && ep.Enemy && ep.Enemy.HasHealth && !ep.Enemy.Health.dead)
            {
                ep.Enemy.Health.Hurt(999999, Vector3.up);
                n++;
            }
        }
        return n;
    }

    /// <summary>
    /// Despawned enemies get a 0.5 s respawn timer. Screamer-owned enemies are left out.
    /// </summary>
    public static int ReviveEnemies()
    {
        var n = 0;
        if (!EnemyDirector.instance)
            return 0;
        foreach (var ep in EnemyDirector.instance.enemiesSpawned)
            if (ep && !ep.Spawned && !_screamers.Any(s => s.Enemy == ep))
            {
                ep.DespawnedTimerSet(0.5f, false);
                n++;
            }
        return n;
    }

    static List<PrefabRef> _valPrefabs;

    /// <summary>直接扫 RunManager.levels[*].ValuablePresets 各层池子去重。</summary>
    public static List<PrefabRef> ValuablePrefabs()
    {
        // Built on the first call and then reused.
        if (_valPrefabs != null)
            return _valPrefabs;
        _valPrefabs = new List<PrefabRef>();
        var seen = new HashSet<string>();
        if (!RunManager.instance)
            return _valPrefabs;
        foreach (var lv in RunManager.instance.levels)
        {
            if (!lv || lv.ValuablePresets == null)
                continue;
            foreach (var p in lv.ValuablePresets)
            {
                if (!p)
                    continue;
                // Walks every size pool of every preset on every level. Prefabs are de-duplicated
                // by PrefabName, so one prefab used by several levels appears once.
                foreach (var r in p.tiny.Concat(p.small).Concat(p.medium).Concat(p.big).Concat(p.wide).Concat(p.tall).Concat(p.veryTall))
                {
                    if (r != null && r.IsValid() && !string.IsNullOrEmpty(r.ResourcePath) && seen.Add(r.PrefabName))
                        _valPrefabs.Add(r);
                }
            }
        }
        // Sorted by display name with ordinal comparison.
        _valPrefabs.Sort((a, b) => string.Compare(ValuableName(a), ValuableName(b), StringComparison.Ordinal));
        return _valPrefabs;
    }

    public static string ValuableName(PrefabRef r) => Names.ValuableOf(r.PrefabName);

    static List<Item> _items;

    public static List<Item> Items()
    {
        // Rebuilt whenever the cached list is empty, so a call made before StatsManager exists is
        // retried later.
        if (_items != null && _items.Count > 0)
            return _items;
        _items = new List<Item>();
        if (!StatsManager.instance)
            return _items;
        foreach (var it in StatsManager.instance.itemDictionary.Values)
            if (it && !it.disabled && it.prefab != null && it.prefab.IsValid() && !string.IsNullOrEmpty(it.prefab.ResourcePath))
                _items.Add(it);
        _items.Sort((a, b) => string.Compare(ItemName(a), ItemName(b), StringComparison.Ordinal));
        return _items;
    }

    public static string ItemName(Item it) => Names.ItemOf(it);

    /// <summary>生成后设定价值（DollarValueSetLogic）。</summary>
    public static void SpawnValuable(PrefabRef r, Vector3 pos)
    {
        // Multiplayer spawns a room object, offline a local copy. DollarValueSetLogic then gives
        // the new valuable its value.
        var go = SemiFunc.IsMultiplayer()
            ? PhotonNetwork.InstantiateRoomObject(r.ResourcePath, pos, Quaternion.identity, 0, null)
            : UnityEngine.Object.Instantiate(r.Prefab, pos, Quaternion.identity);
        var o = go ? go.GetComponent<ValuableObject>() : null;
        if (o)
            o.DollarValueSetLogic();
    }

    public static void SpawnItem(Item it, Vector3 pos)
    {
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(it.prefab.ResourcePath, pos, Quaternion.identity, 0, null);
        else
            UnityEngine.Object.Instantiate(it.prefab.Prefab, pos, Quaternion.identity);
    }

    public static Vector3 Scatter(Vector3 c, int i, int n)
    {
        // Places item i of n on rings around c. A single item sits at c.
        if (n <= 1)
            return c;
        // The angle is i/n of a full turn. The radius grows 0.15 m for every 8 items, and the
        // height cycles 0.3, 0.55, 0.8. Example n=4, i=1: angle π/2, radius 0.4, height 0.55,
        // giving c + (0, 0.55, 0.4). For n=10, i=9: radius 0.55, height 0.3.
        var ang = i / (float)n * Mathf.PI * 2f;
        var rad = 0.4f + 0.15f * (i / 8);
        return c + new Vector3(Mathf.Cos(ang) * rad, 0.3f + 0.25f * (i % 3), Mathf.Sin(ang) * rad);
    }

    /// <summary>
    /// Next-run times for Tick's throttled sections, on scaled game time.
    /// </summary>
    static float _nextPin;
    static float _nextTick;
    static float _nextValuables;
    static float _valCacheT;
    static List<ValuableObject> _valCache = new();
    // 远端上报的 NoAggro 只在上报期间写进 debugNoVision
    static readonly HashSet<string> _remoteNoAggro = new HashSet<string>();

    /// <summary>
    /// Multiplayer clients that are not master, or whose role is below Mod, do nothing.
    /// </summary>
    public static void Tick()
    {
        if (SemiFunc.IsMultiplayer() && (!PhotonNetwork.IsMasterClient || Net.MyRole < Role.Mod))
            return;
        if (!SemiFunc.LevelGenDone())
            return;
        // World, pending spawns and screamers update every frame. Pinning runs at 20 Hz only while
        // someone is pinned, valuables at 4 Hz, and the per-player effects below at 10 Hz.
        World.Tick();
        PendingTick();
        ScreamerTick();
        if (PinFront.Count > 0 && Time.time >= _nextPin)
        {
            _nextPin = Time.time + 0.05f;
            PinTick();
        }
        if (Time.time >= _nextValuables)
        {
            _nextValuables = Time.time + 0.25f;
            ValuablesTick();
        }
        if (Time.time < _nextTick)
            return;
        _nextTick = Time.time + 0.1f;
        foreach (var a in Players())
        {
            var sid = Net.SidOf(a);
            if (string.IsNullOrEmpty(sid))
                continue;
            // A NoAggro flag reported by the player through Sync counts the same as the host's own
            // NoAggro set.
            var remoteNA = Sync.RemoteOf(a)?.NoAggro ?? false;
            if ((NoAggro.Contains(sid) || remoteNA) && EnemyDirector.instance && !EnemyDirector.instance.debugNoVision.Contains(sid))
                EnemyDirector.instance.debugNoVision.Add(sid);
            // Ids added because of a remote report are remembered. When the report stops, the id
            // is removed from debugNoVision, unless the host's own NoAggro still holds it.
            if (remoteNA)
                _remoteNoAggro.Add(sid);
            else if (_remoteNoAggro.Remove(sid) && !NoAggro.Contains(sid) && EnemyDirector.instance)
                EnemyDirector.instance.debugNoVision.Remove(sid);
            if (God.Contains(sid))
                GodTick(a, sid);
            if (TumbleLoop.Contains(sid) && !a.deadSet && a.tumble)
            {
                // Holds the tumble for 1 s on each 0.1 s pass, so the hold never runs out while
                // the flag is set.
                a.tumble.OverrideTumbleHold(1f);
                if (!a.tumble.isTumbling)
                    a.tumble.TumbleSet(true, false, false);
            }
            if (VoidLoop.Contains(sid))
                VoidTick(a, sid);
            if (DeathLoop.Contains(sid))
                DeathTick(a, sid);
            FxTick(a, sid);
        }
    }

    static readonly Dictionary<string, float> _fxT = new();

    /// <summary>
    /// Throttle per key: returns true and books the next time, or false if it is too early. With
    /// every = 0.2, a call at t=10.0 passes and calls before 10.2 fail. The letter prefix keeps
    /// each effect's timer separate for the same id.
    /// </summary>
    static bool FxDue(string key, float every)
    {
        if (_fxT.TryGetValue(key, out var t) && Time.time < t)
            return false;
        _fxT[key] = Time.time + every;
        return true;
    }

    /// <summary>
    /// The sets that keep a player tumbling. Releasing one effect checks this, so the tumble stays
    /// while any other of these is still on. FxBlast is not part of it.
    /// </summary>
    static bool FxHoldsTumble(string sid)
        => TumbleLoop.Contains(sid) || PinFront.Contains(sid) || FxTranq.Contains(sid) || FxRoll.Contains(sid) || FxZap.Contains(sid);

    static void FxTick(PlayerAvatar a, string sid)
    {
        var tranq = FxTranq.Contains(sid);
        var roll = FxRoll.Contains(sid);
        var zap = FxZap.Contains(sid);
        var blast = FxBlast.Contains(sid);
        // Returns when none of the four effects is set, the player is dead, or there is no tumble
        // component.
        if ((!tranq && !roll && !zap && !blast) || a.deadSet || !a.tumble)
            return;
        var tumble = a.tumble;
        if (tranq || roll || zap)
        {
            tumble.OverrideTumbleHold(1f);
            if (!tumble.isTumbling)
                tumble.TumbleSet(true, false, false);
        }
        if (tranq)
        {
            // A 0.4 s stun is reapplied on every 0.1 s pass, so it never lapses. The pupil RPC is
            // limited to once every 0.2 s per player.
            tumble.TumbleStunTime(0.4f);
            if (SemiFunc.IsMultiplayer() && a.photonView && FxDue("p" + sid, 0.2f))
                a.photonView.RPC("OverridePupilSizeActivateRPC", RpcTarget.All, true, 3f, 4, 1f, 1f, 5f, 0.5f, 0.35f);
        }
        if (roll && tumble.isTumbling)
        {
            var grabObj = tumble.physGrabObject;
            var rb = grabObj ? grabObj.rb : null;
            if (rb && !rb.isKinematic)
            {
                // Spins about the horizontal axis at right angles to the view, so the body rolls
                // in the direction the player faces.
                var spin = a.transform.forward;
                if (a.localCamera)
                    spin = a.localCamera.GetOverrideTransform().forward;
                spin.y = 0f;
                if (spin.sqrMagnitude < 0.01f)
                    spin = Vector3.forward;
                spin.Normalize();
                // Angular speed is 6·clamp(3/m, 1, 10)/m with mass floored at 0.1. For m = 1 this
                // gives 18, for m = 3 it gives 2, and for m = 0.2 it gives 6·10/0.2 = 300.
                var m = Mathf.Max(rb.mass, 0.1f);
                rb.angularVelocity = Vector3.Cross(Vector3.up, spin).normalized
                                     * 6f * Mathf.Clamp(3f / m, 1f, 10f) / m;
                tumble.OverrideDisableLookAtCamera(0.5f);
            }
        }
        if (zap)
        {
            tumble.TumbleStunTime(0.4f);
            // A random push and twist of strength 6 at most once every 0.5 s. The stun itself is
            // refreshed on every pass.
            if (FxDue("z" + sid, 0.5f))
            {
                tumble.TumbleForce(UnityEngine.Random.insideUnitSphere * 6f);
                tumble.TumbleTorque(UnityEngine.Random.onUnitSphere * 6f);
            }
        }
        if (blast && FxDue("b" + sid, 0.7f))
        {
            // Random direction tilted upward: y becomes |y|·0.5 + 0.3 before normalizing, so it is
            // always positive. For example (1, 0, 0) becomes (1, 0.3, 0), normalized.
            var up = UnityEngine.Random.onUnitSphere;
            up.y = Mathf.Abs(up.y) * 0.5f + 0.3f;
            up.Normalize();
            // Every 0.7 s: force 12 on a tumbling body, otherwise an impulse of 10 on the avatar.
            if (tumble.isTumbling)
                tumble.TumbleForce(up * 12f);
            else
                a.ForceImpulse(up * 10f);
        }
    }

    /// <summary>把被钉住的远端玩家摔倒并拖到操作者面前。</summary>
    static void PinTick()
    {
        // The local player is never pinned.
        var all = Players();
        foreach (var a in all)
        {
            if (a.isLocal || a.deadSet || !a.tumble)
                continue;
            var sid = Net.SidOf(a);
            if (string.IsNullOrEmpty(sid) || !PinFront.Contains(sid))
                continue;
            PlayerAvatar owner = null;
            // The owner recorded in PinOwner is found among current players. A player pinned to
            // themselves is skipped, and otherwise the local avatar is used.
            if (PinOwner.TryGetValue(sid, out var osid) && !string.IsNullOrEmpty(osid) && osid != Net.MySid)
                owner = all.FirstOrDefault(p => Net.SidOf(p) == osid);
            if (owner == a)
                continue;
            // 没有记到操作者时退回本机
            if (!owner)
                owner = Me;
            if (!owner || owner.deadSet)
                continue;
            // FrontOfAvatar already lifts a local owner's point by 0.2, so for the local owner the
            // target ends up 0.4 m up in total.
            var target = FrontOfAvatar(owner, 1f) + Vector3.up * 0.2f;
            a.tumble.OverrideTumbleHold(1f);
            if (!a.isTumbling)
            {
                // Starts the tumble and moves the avatar with Spawn if it is more than 0.6 m off
                // target.
                a.tumble.TumbleSet(true, false, false);
                if (Vector3.Distance(a.transform.position, target) > 0.6f)
                    a.Spawn(target, a.transform.rotation, false);
            }
            else
            {
                var po = a.tumble.physGrabObject;
                if (po)
                {
                    // While tumbling, the physics object is snapped back when more than 0.35 m
                    // off, and its velocity is cleared so it stays in place.
                    if (Vector3.Distance(po.transform.position, target) > 0.35f)
                        po.Teleport(target, po.transform.rotation);
                    if (po.rb && !po.rb.isKinematic)
                        po.rb.linearVelocity = Vector3.zero;
                }
            }
        }
    }

    /// <summary>任意角色脚下朝前的落点。远端用上报的视角四元数算水平前向。</summary>
    public static Vector3 FrontOfAvatar(PlayerAvatar av, float dist)
    {
        // Null gives Vector3.zero. The local player uses MyFront, with its wall raycast and lift.
        if (!av)
            return Vector3.zero;
        if (av.isLocal)
            return MyFront(dist);
        // Remote players are aimed with their reported camera rotation, falling back to the body's
        // facing and then world forward. No raycast and no lift are applied.
        var f = av.clientCameraRotation * Vector3.forward;
        f.y = 0f;
        if (f.sqrMagnitude < 0.01f)
        {
            f = av.transform.forward;
            f.y = 0f;
        }
        if (f.sqrMagnitude < 0.01f)
            f = Vector3.forward;
        f.Normalize();
        return av.transform.position + f * dist;
    }

    static float _objT;
    static List<ValuableObject> _objVal = new();
    static List<ItemAttributes> _objItem = new();

    /// <summary>场上的贵重物与物品清单。</summary>
    static void RefreshObjects()
    {
        // Rescans at most once per unscaled second. DestroyObject sets _objT to 0 to force the
        // next call to rescan.
        if (Time.unscaledTime < _objT)
            return;
        _objT = Time.unscaledTime + 1f;
        _objVal = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None)
            .Where(v => v && v.gameObject.activeInHierarchy && v.physGrabObject).ToList();
        // 推车和辅助球不算物品
        _objItem = UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None)
            .Where(i => i && i.gameObject.activeInHierarchy && i.physGrabObject
                        && !i.GetComponent<PhysGrabCart>() && !World.IsHelperOrb(i.physGrabObject)).ToList();
    }

    /// <summary>
    /// Destroyed objects are filtered out again because the cache can be up to a second old.
    /// </summary>
    public static List<ValuableObject> LevelValuables()
    {
        RefreshObjects();
        return _objVal.Where(v => v).ToList();
    }

    public static List<CosmeticWorldObject> LevelTokenBoxes()
    {
        if (!RoundDirector.instance || RoundDirector.instance.cosmeticWorldObjects == null)
            return new List<CosmeticWorldObject>();
        return RoundDirector.instance.cosmeticWorldObjects
            .Where(c => c && c.gameObject.activeInHierarchy && c.physGrabObject).ToList();
    }

    /// <summary>
    /// The rarity value is clamped to the name table; for example 7 gives the last name and -1
    /// gives the first.
    /// </summary>
    public static string TokenName(SemiFunc.Rarity r)
    {
        var i = Mathf.Clamp((int)r, 0, TokenNames.Length - 1);
        return Localizer.Translate(TokenNames[i]);
    }

    public static List<ValuableDirector.CosmeticWorldObjectSetup> TokenSetups()
    {
        if (!ValuableDirector.instance || ValuableDirector.instance.cosmeticWorldObjectSetups == null)
            return new List<ValuableDirector.CosmeticWorldObjectSetup>();
        return ValuableDirector.instance.cosmeticWorldObjectSetups
            .Where(s => s != null && s.prefab != null && s.prefab.IsValid() && !string.IsNullOrEmpty(s.prefab.ResourcePath)).ToList();
    }

    /// <summary>
    /// Uses the first valid setup whose rarity matches. With no match, nothing is spawned.
    /// </summary>
    public static void SpawnTokenBox(int rarity, Vector3 pos)
    {
        var setup = TokenSetups().FirstOrDefault(x => (int)x.rarity == rarity);
        if (setup == null)
            return;
        if (SemiFunc.IsMultiplayer())
            PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, pos, Quaternion.identity, 0, null);
        else
            UnityEngine.Object.Instantiate(setup.prefab.Prefab, pos, Quaternion.identity);
    }

    public static int GetMoney() => SemiFunc.StatGetRunCurrency();
    /// <summary>
    /// Negative amounts are stored as 0.
    /// </summary>
    public static void SetMoney(int amount) => SemiFunc.StatSetRunCurrency(Mathf.Max(0, amount));
    public static void AddToken(int rarity)
    {
        if (MetaManager.instance)
            MetaManager.instance.CosmeticTokenAdd((SemiFunc.Rarity)rarity);
    }
    public static void RemoveToken()
    {
        if (MetaManager.instance)
            MetaManager.instance.CosmeticTokenRemove();
    }
    /// <summary>
    /// Empties the whole token list and saves it, unlike RemoveToken, which goes through
    /// MetaManager's own method.
    /// </summary>
    public static void ClearAllTokens()
    {
        if (MetaManager.instance)
        {
            MetaManager.instance.cosmeticTokens.Clear();
            MetaManager.instance.Save();
        }
    }
    public static void UnlockAllCosmetics()
    {
        if (MetaManager.instance)
            MetaManager.instance.CosmeticUnlockAll();
    }
    /// <summary>
    /// Empties the unlock list directly and saves.
    /// </summary>
    public static void ResetCosmetics()
    {
        if (MetaManager.instance)
        {
            MetaManager.instance.cosmeticUnlocks.Clear();
            MetaManager.instance.Save();
        }
    }

    public static int GetTokenCount() => MetaManager.instance ? MetaManager.instance.cosmeticTokens.Count : 0;
    public static int GetUnlockedCount() => MetaManager.instance ? MetaManager.instance.cosmeticUnlocks.Count : 0;
    public static int GetTotalCosmeticsCount() => MetaManager.instance ? MetaManager.instance.cosmeticAssets.Count : 0;

    public static List<ItemAttributes> LevelItems()
    {
        RefreshObjects();
        return _objItem.Where(i => i).ToList();
    }

    public static List<EnemyParent> LevelEnemies()
    {
        if (!EnemyDirector.instance)
            return new List<EnemyParent>();
        return EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned && e.Enemy).ToList();
    }

    /// <summary>
    /// Also clears linear and angular velocity on non-kinematic bodies, so the object does not keep
    /// moving after the teleport.
    /// </summary>
    public static void MoveObject(PhysGrabObject p, Vector3 pos)
    {
        if (!p)
            return;
        p.Teleport(pos, p.transform.rotation);
        if (p.rb && !p.rb.isKinematic)
        {
            p.rb.linearVelocity = Vector3.zero;
            p.rb.angularVelocity = Vector3.zero;
        }
    }

    /// <summary>销毁关卡物体/物品，并让物体清单下次重新扫描。</summary>
    public static void DestroyObject(PhysGrabObject p)
    {
        // Also resets the object scan timer so lists do not keep showing the destroyed object.
        if (p)
        {
            p.DestroyPhysGrabObject();
            _objT = 0;
        }
    }

    public static void MoveEnemy(EnemyParent ep, Vector3 pos)
    {
        if (ep && ep.Enemy)
            ep.Enemy.EnemyTeleported(pos);
    }

    public static void KillEnemy(EnemyParent ep)
    {
        if (ep && ep.Enemy && ep.Enemy.HasHealth && !ep.Enemy.Health.dead)
            ep.Enemy.Health.Hurt(999999, Vector3.up);
    }

    /// <summary>
    /// Drops screamer entries for this enemy first, so ScreamerTick stops tracking it, then
    /// destroys it.
    /// </summary>
    public static void RemoveEnemy(EnemyParent ep)
    {
        _screamers.RemoveAll(s => s.Enemy == ep);
        DestroyEnemy(ep);
    }

    /// <summary>
    /// Next time a god-mode heal is allowed, per id.
    /// </summary>
    static readonly Dictionary<string, float> _healT = new();

    /// <summary>
    /// Dead god-mode players are revived unless a death or void loop also holds them, so the loops
    /// keep control.
    /// </summary>
    static void GodTick(PlayerAvatar a, string sid)
    {
        if (a.deadSet)
        {
            // 死了就扶起，除非正在死亡/虚空循环里
            if (!DeathLoop.Contains(sid) && !VoidLoop.Contains(sid))
                Revive(a);
            return;
        }
        if (a.playerHealth && a.playerHealth.health < a.playerHealth.maxHealth)
        {
            // Heals the full missing amount at most once every 0.5 s per player.
            if (!_healT.TryGetValue(sid, out var t) || Time.time >= t)
            {
                _healT[sid] = Time.time + 0.5f;
                a.playerHealth.HealOther(a.playerHealth.maxHealth - a.playerHealth.health, false);
            }
        }
    }

    static readonly Dictionary<string, LoopState> _voidSt = new();
    static readonly Dictionary<string, LoopState> _deathSt = new();

    /// <summary>在虚空和卡车之间往返：丢进虚空 2.5 秒后拉回卡车，1.5 秒后再丢下；死了就把头挪回卡车并扶起。</summary>
    static void VoidTick(PlayerAvatar a, string sid)
    {
        // Loop cycle: phase 0 sends to the void and waits 2.5 s, phase 1 sends to the truck and
        // waits 1.5 s. Starting at t=0: void at 0, truck at 2.5, void again at 4.
        if (!_voidSt.TryGetValue(sid, out var st))
            _voidSt[sid] = st = new LoopState();
        if (Time.time < st.Next)
            return;
        var tr = TruckPos();
        // Without a truck position nothing happens and Next is not moved, so the check repeats on
        // every pass.
        if (tr == null)
            return;
        if (a.deadSet)
        {
            // A dead player's head is moved 0.5 m above the truck, then revived. Phase 1 and a 2 s
            // wait follow, so the next step places them at the truck before the loop resumes.
            if (a.playerDeathHead && a.playerDeathHead.physGrabObject)
                a.playerDeathHead.physGrabObject.Teleport(tr.Value + Vector3.up * 0.5f, Quaternion.identity);
            Revive(a);
            st.Phase = 1;
            st.Next = Time.time + 2f;
            return;
        }
        if (st.Phase == 0)
        {
            Teleport(a, VoidPos());
            st.Phase = 1;
            st.Next = Time.time + 2.5f;
            return;
        }
        Teleport(a, tr.Value);
        st.Phase = 0;
        st.Next = Time.time + 1.5f;
    }

    /// <summary>每 0.5s：活着 -> 击杀，死亡 -> 扶起。</summary>
    static void DeathTick(PlayerAvatar a, string sid)
    {
        // Every 0.5 s it flips the player's state: alive players are killed, dead ones revived.
        if (!_deathSt.TryGetValue(sid, out var st))
            _deathSt[sid] = st = new LoopState();
        if (Time.time < st.Next)
            return;
        st.Next = Time.time + 0.5f;
        if (!a.deadSet)
            Kill(a);
        else
            Revive(a);
    }

    /// <summary>
    /// Does nothing unless at least one of the two synced flags is on.
    /// </summary>
    static void ValuablesTick()
    {
        if (!ValuablesWeightless && !ValuablesIndestructible)
            return;
        if (Time.time > _valCacheT)
        {
            // Refreshes the full valuable list every 2 s.
            _valCacheT = Time.time + 2f;
            _valCache = UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None).ToList();
        }
        foreach (var v in _valCache)
        {
            if (!v || !v.physGrabObject)
                continue;
            // Overrides last 0.5 s and are renewed every 0.25 s, so they stay in force without
            // gaps while the flag is on.
            if (ValuablesWeightless)
                v.physGrabObject.OverrideMass(0.25f, 0.5f);
            if (ValuablesIndestructible)
                v.physGrabObject.OverrideIndestructible(0.5f);
        }
    }

    /// <summary>
    /// Read from synced slots 4 and 8.
    /// </summary>
    public static bool ValuablesWeightless => Sync.Get(4);
    public static bool ValuablesIndestructible => Sync.Get(8);

    /// <summary>
    /// Per-id loop timer. Next is the earliest game time the loop may act again; Phase is used only
    /// by VoidTick.
    /// </summary>
    sealed class LoopState
    {
        public int Phase;
        public float Next;
    }

    /// <summary>
    /// One spawned enemy locked onto one target id. DestroyAt stays -1 while active; NextTp limits
    /// how often it is teleported.
    /// </summary>
    sealed class Screamer
    {
        public string Target;
        public EnemyParent Enemy;
        public float NextTp;
        public float DestroyAt = -1;
    }

    /// <summary>
    /// Indexed by rarity through TokenName's clamp.
    /// </summary>
    public static readonly string[] TokenNames = { "普通代币箱", "罕见代币箱", "稀有代币箱", "超稀有代币箱" };

    /// <summary>
    /// HoldUntil stays -1 until the enemy first shows as spawned. Until is the 15 s deadline for
    /// giving up.
    /// </summary>
    sealed class PendingSpawn
    {
        public EnemyParent Ep;
        public Vector3 Pos;
        public float Until;
        public float HoldUntil = -1f;
    }
}
