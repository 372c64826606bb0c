/*
 * Runs host-side admin features for a multiplayer session. Per-player toggles are kept as sets of
 * session ids from Net.SidOf. SetFlag changes a player's membership and does the one-time work of
 * switching a toggle on or off. Tick, which runs only on the master client or offline, then
 * enforces every active toggle on throttled timers: PinTick, FxTick, VoidTick, DeathTick, GodTick
 * and NoAggroTick repeat their effect on each player. The class also wraps game singletons to
 * list, spawn, move and destroy enemies, valuables, items and token boxes, to drive extraction
 * point states, and to edit money, upgrades and cosmetics. Scene scans and resource lookups are
 * cached and refreshed after short intervals.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace HostToolkit
{
    internal static class Admin
    {
        /// <summary>
        /// Each public set holds session ids, not avatars, so membership survives an avatar object
        /// being recreated. SetAt and IndexOf map these sets to the numeric indices used by Sync.
        /// </summary>
        public static readonly HashSet<string> VoidLoop = new();
        public static readonly HashSet<string> TumbleLoop = new();
        public static readonly HashSet<string> DeathLoop = new();
        public static readonly HashSet<string> God = new();
        public static readonly HashSet<string> NoAggro = new();
        public static readonly HashSet<string> Stamina = new();
        public static readonly HashSet<string> PinFront = new();
        public static readonly HashSet<string> FxTranq = new();
        public static readonly HashSet<string> FxRoll = new();
        public static readonly HashSet<string> FxZap = new();
        public static readonly HashSet<string> FxBlast = new();
        /// <summary>
        /// Maps a pinned player's sid to the sid of the player they are held in front of. SetFlag
        /// writes it and PinTick reads it. A missing entry, an empty owner, or the host's own sid
        /// all mean the player is held in front of the local player.
        /// </summary>
        private static readonly Dictionary<string, string> PinOwner = new();
        /// <summary>
        /// _naNow is rebuilt on every 0.1 s pass with the ids that enemies should ignore right now.
        /// _naApplied remembers which ids were pushed into debugNoVision, so that NoAggroTick can
        /// take out the ones that have dropped off.
        /// </summary>
        private static readonly HashSet<string> _naNow = new();
        private static readonly HashSet<string> _naApplied = new();
        private static float _nextPin;
        private static float _nextNa;
        /// <summary>
        /// Becomes true only while Kill calls PlayerDeath. It is reset in a finally block, so an
        /// exception thrown inside PlayerDeath cannot leave it set.
        /// </summary>
        internal static bool AllowDeath;

        /// <summary>
        /// Per-sid loop state for the void and death loops, plus the time of the next allowed heal
        /// for GodTick. SetFlag removes a player's entry when their loop is turned off, so turning
        /// it back on starts from a fresh state.
        /// </summary>
        private static readonly Dictionary<string, LoopState> _voidSt = new();
        private static readonly Dictionary<string, LoopState> _deathSt = new();
        private static readonly Dictionary<string, float> _healT = new();
        /// <summary>
        /// Gates the per-player pass in Tick to once every 0.1 s of game time.
        /// </summary>
        private static float _nextTick;
        /// <summary>
        /// Phase is used only by VoidTick: 0 means the next step drops the player into the void,
        /// and 1 means it brings them back to the truck. Next is the Time.time before which the
        /// loop does nothing. Because both start at zero, the first tick after creation acts
        /// immediately.
        /// </summary>
        private sealed class LoopState
        {
            public int Phase;
            public float Next;

            public LoopState()
            {
                Phase = 0;
                Next = 0f;
            }
        }
        /// <summary>
        /// _nextValuables limits ValuablesTick to once every 0.25 s. _valCacheT controls how often
        /// the scene is searched again for ValuableObjects (every 2 s).
        /// </summary>
        private static float _nextValuables;
        private static float _valCacheT;
        private static List<ValuableObject> _valCache = new();
        /// <summary>
        /// These flags are read from Sync's shared state, not from fields of this class.
        /// </summary>
        public static bool ValuablesWeightless => Sync.Get(Sync.ValWeightless);
        public static bool ValuablesIndestructible => Sync.Get(Sync.ValIndestructible);

        /// <summary>
        /// Any index not listed, including 6, 7 and anything out of range, returns PinFront. For
        /// example, SetAt(7) and SetAt(42) both give PinFront.
        /// </summary>
        public static HashSet<string> SetAt(int i)
        {
            switch (i)
            {
                case 0: return VoidLoop;
                case 1: return TumbleLoop;
                case 2: return DeathLoop;
                case 3: return God;
                case 4: return NoAggro;
                case 5: return Stamina;
                case 8: return FxTranq;
                case 9: return FxRoll;
                case 10: return FxZap;
                case 11: return FxBlast;
                default: return PinFront;
            }
        }

        /// <summary>
        /// Scans indices below Sync.SetCount, skips Sync.ScreamerSet, and compares sets by
        /// reference. Because SetAt falls back to PinFront, PinFront gets the first unlisted index
        /// that is not the screamer index. A set this class does not own returns -1.
        /// </summary>
        public static int IndexOf(HashSet<string> set)
        {
            for (int i = 0; i < Sync.SetCount; i++)
                if (i != Sync.ScreamerSet && SetAt(i) == set) return i;
            return -1;
        }

        /// <summary>
        /// Clears every toggle set, pin owners, loop and heal timers, screamer records and pending
        /// spawn redirects. Zeroing _cartsT makes the next Carts call search the scene again.
        /// </summary>
        public static void ResetAll()
        {
            VoidLoop.Clear(); TumbleLoop.Clear(); DeathLoop.Clear(); God.Clear(); NoAggro.Clear();
            Stamina.Clear(); PinFront.Clear();
            FxTranq.Clear(); FxRoll.Clear(); FxZap.Clear(); FxBlast.Clear();
            PinOwner.Clear();
            _voidSt.Clear(); _deathSt.Clear(); _healT.Clear(); _screamers.Clear();
            _pending.Clear(); _spawnAt.Clear();
            _naNow.Clear(); _naApplied.Clear();
            _cartsT = 0f;
        }

        /// <summary>
        /// Destroyed or null entries in PlayerList are dropped through Unity's bool conversion. The
        /// result is empty when there is no GameDirector.
        /// </summary>
        public static List<PlayerAvatar> Players()
        {
            var r = new List<PlayerAvatar>();
            if (!GameDirector.instance) return r;
            foreach (var p in GameDirector.instance.PlayerList)
                if (p) r.Add(p);
            return r;
        }

        public static PlayerAvatar Me => PlayerAvatar.instance;

        // 玩家前方一点处的落点
        public static UnityEngine.Vector3 MyFront(float dist = 2f)
        {
            var cam = Esp.GameCam();
            var tf = cam ? cam.transform : Me ? Me.transform : null;
            if (!tf) return UnityEngine.Vector3.zero;
            var f = tf.forward; f.y = 0;
            if (f.sqrMagnitude < 0.01f) f = UnityEngine.Vector3.forward;
            f.Normalize();
            var origin = Me ? Me.transform.position : tf.position;
            var p = origin + f * dist;
            if (UnityEngine.Physics.Raycast(origin + UnityEngine.Vector3.up,
                f, out var hit, dist, UnityEngine.LayerMask.GetMask("Default"),
                UnityEngine.QueryTriggerInteraction.Ignore))
                p = origin + f * UnityEngine.Mathf.Max(0.5f, hit.distance - 0.5f);
            return p + UnityEngine.Vector3.up * 0.2f;
        }

        // 玩家前方一点处的落点（按那个玩家自己的视线朝向，给整组传送用）
        public static UnityEngine.Vector3 FrontOf(PlayerAvatar a, float dist)
        {
            var f = a.transform.forward; f.y = 0;
            if (f.sqrMagnitude < 0.01f) f = UnityEngine.Vector3.forward;
            return a.transform.position + f.normalized * dist + UnityEngine.Vector3.up * 0.2f;
        }

        // 逃生点：安全出生点优先
        public static UnityEngine.Vector3? TruckPos()
        {
            if (TruckSafetySpawnPoint.instance)
                return TruckSafetySpawnPoint.instance.transform.position + UnityEngine.Vector3.up * 0.3f;
            if (LevelGenerator.Instance && LevelGenerator.Instance.LevelPathTruck)
                return LevelGenerator.Instance.LevelPathTruck.transform.position + UnityEngine.Vector3.up * 0.3f;
            return null;
        }

        // 本关提取点，顺序固定，索引跟着场景走
        public static List<ExtractionPoint> Extractions()
        {
            var r = new List<ExtractionPoint>();
            if (!RoundDirector.instance || RoundDirector.instance.extractionPointList == null) return r;
            foreach (var go in RoundDirector.instance.extractionPointList)
            {
                var ep = go ? go.GetComponent<ExtractionPoint>() : null;
                if (ep) r.Add(ep);
            }
            return r;
        }

        // 0 未激活 1 已激活 2 已完成
        public static int ExtractionStatus(ExtractionPoint ep)
        {
            if (!ep) return 0;
            switch (ep.currentState)
            {
                case ExtractionPoint.State.None:
                case ExtractionPoint.State.Idle:
                    return 0;
                case ExtractionPoint.State.Extracting:
                case ExtractionPoint.State.Complete:
                    return 2;
                default:
                    return 1;
            }
        }

        public static string ExtractionStatusName(ExtractionPoint ep)
        {
            int s = ExtractionStatus(ep);
            // L.T looks up the displayed text for the status key chosen here.
            return L.T(s == 2 ? "已提交" : s == 1 ? "已激活" : "未激活");
        }

        public static string ExtractionLabel(int n, ExtractionPoint ep)
            => L.F("提交点 {0}", n) + " " + ExtractionStatusName(ep);

        // 只在游戏自己允许的时机操作，没轮到的那个保持锁定
        public static bool CanActivateExtraction(ExtractionPoint ep)
            => ep && RoundDirector.instance && !RoundDirector.instance.extractionPointActive
               && ExtractionStatus(ep) == 0 && !ep.isLocked;

        /// <summary>
        /// The private StateSet method is looked up once when the type is set up. If the lookup
        /// finds nothing, EpSet returns false from then on and never throws.
        /// </summary>
        private static readonly System.Reflection.MethodInfo _epStateSet =
            typeof(ExtractionPoint).GetMethod("StateSet",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);

        /// <summary>
        /// Calls the game's private state setter through reflection. A failure is logged and
        /// reported as false, so callers can leave the round state alone.
        /// </summary>
        private static bool EpSet(ExtractionPoint ep, ExtractionPoint.State st)
        {
            if (!ep || _epStateSet == null) return false;
            try { _epStateSet.Invoke(ep, new object[] { st }); return true; }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 提取点状态切换失败: " + e.Message); }
            return false;
        }

        public static bool CanCloseExtraction(ExtractionPoint ep)
            => ep && ExtractionStatus(ep) == 1;

        public static bool CanFinishExtraction(ExtractionPoint ep)
            => ep && ExtractionStatus(ep) != 2 && !ep.isLocked;

        /// <summary>
        /// The round-wide active flag is cleared and the other points are unlocked only after the
        /// switch back to Idle worked, so a failed reflection call leaves RoundDirector unchanged.
        /// </summary>
        public static void CloseExtraction(int idx)
        {
            var list = Extractions();
            if (idx < 0 || idx >= list.Count || !CanCloseExtraction(list[idx])) return;
            if (!RoundDirector.instance) return;
            if (EpSet(list[idx], ExtractionPoint.State.Idle))
            {
                RoundDirector.instance.extractionPointActive = false;
                RoundDirector.instance.ExtractionPointsUnlock();
            }
        }

        /// <summary>
        /// The completed-all check runs before this point is moved to Extracting. EpSet's return
        /// value is not checked here.
        /// </summary>
        public static void FinishExtraction(int idx)
        {
            var list = Extractions();
            if (idx < 0 || idx >= list.Count || !CanFinishExtraction(list[idx])) return;
            if (!RoundDirector.instance) return;
            RoundDirector.instance.ExtractionCompletedAllCheck();
            EpSet(list[idx], ExtractionPoint.State.Extracting);
        }

        /// <summary>
        /// Any exception from these singletons while the scene is loading counts as not ready.
        /// </summary>
        public static bool EnemySpawnAllowed()
        {
            try
            {
                return RunManager.instance && LevelGenerator.Instance && LevelGenerator.Instance.Generated
                       && LevelGenerator.Instance.NavMeshReady && EnemyDirector.instance;
            }
            catch { return false; }
        }

        public static UnityEngine.Vector3 ExtractionFront(ExtractionPoint ep)
            => ep.transform.position + ep.transform.forward * 1.5f + UnityEngine.Vector3.up * 0.5f;

        public static UnityEngine.Vector3 CartSide(PhysGrabCart c)
            => c.transform.position + c.transform.right * 1.3f + UnityEngine.Vector3.up * 0.5f;

        // 落点放在逃生点正下方 120m 处，反复落下再拉回。
        public static UnityEngine.Vector3 VoidPos()
        {
            var t = TruckPos();
            return (t ?? (Me ? Me.transform.position : UnityEngine.Vector3.zero)) + UnityEngine.Vector3.down * 120f;
        }

        // 必须走 PhysGrabObject.Teleport，只改 transform.position 刚体不跟，碰一下就弹回来
        public static void Teleport(PlayerAvatar a, UnityEngine.Vector3 pos)
        {
            if (!a || a.deadSet) return;
            var rot = a.transform.rotation;
            if (a.isTumbling && a.tumble && a.tumble.physGrabObject)
                a.tumble.physGrabObject.Teleport(pos, rot);
            else
                a.Spawn(pos, rot, false);
        }

        // 自己走本地路径，不经 RPC
        public static void TeleportSelf(UnityEngine.Vector3 pos)
        {
            var a = PlayerAvatar.instance;
            var pc = PlayerController.instance;
            if (!a || a.deadSet || !pc) return;
            pc.transform.position = pos;
            if (pc.rb)
            {
                pc.rb.position = pos;
                pc.rb.linearVelocity = UnityEngine.Vector3.zero;
            }
            a.transform.position = pos;
            a.clientPosition = pos;
            a.clientPositionCurrent = pos;
            if (a.playerAvatarVisuals)
                a.playerAvatarVisuals.visualPosition = pos;
            if (a.isTumbling && a.tumble && a.tumble.physGrabObject)
                a.tumble.physGrabObject.Teleport(pos, a.transform.rotation);
        }

        /// <summary>
        /// Does nothing for a missing or already dead avatar.
        /// </summary>
        public static void Kill(PlayerAvatar a)
        {
            if (!a || a.deadSet) return;
            AllowDeath = true;
            try { a.PlayerDeath(-1); }
            finally { AllowDeath = false; }
        }

        /// <summary>
        /// Needs a death head, otherwise nothing happens. The head is marked as inside an
        /// extraction point before the revive. A triggered head uses the head's own Revive;
        /// otherwise the avatar's Revive(false) is called.
        /// </summary>
        public static void Revive(PlayerAvatar a)
        {
            if (!a || !a.deadSet || !a.playerDeathHead) return;
            a.playerDeathHead.inExtractionPoint = true;
            if (a.playerDeathHead.triggered)
                a.playerDeathHead.Revive();
            else
                a.Revive(false);
        }

        /// <summary>
        /// Heals exactly the missing amount, for example 100 max and 35 current heals 65. At full
        /// health it does nothing.
        /// </summary>
        public static void HealFull(PlayerAvatar a)
        {
            if (!a || a.deadSet || !a.playerHealth) return;
            int d = a.playerHealth.maxHealth - a.playerHealth.health;
            if (d > 0) a.playerHealth.HealOther(d, true);
        }

        /// <summary>
        /// Does nothing when the avatar has no sid. Only the first matching branch of the else-if
        /// chain runs. Turning a tumble-type toggle off releases the tumble only if FxHoldsTumble
        /// finds no other toggle still holding it. The check runs after the removal above, so the
        /// set being cleared does not count.
        /// </summary>
        public static void SetFlag(HashSet<string> set, PlayerAvatar a, bool on, string byActor = null)
        {
            string id = Net.SidOf(a);
            if (string.IsNullOrEmpty(id)) return;
            if (on) set.Add(id); else set.Remove(id);
            if (set == PinFront)
            {
                // If no actor is given, the local player becomes the owner.
                if (on) PinOwner[id] = string.IsNullOrEmpty(byActor) ? Net.MySid : byActor;
                else PinOwner.Remove(id);
            }
            var pl = Net.PlayerOf(a);
            if (set == Stamina)
            {
                // The stamina command is sent both on and off. The warning is shown only for a
                // remote player whose client lacks the mod.
                Net.SendCmd(pl, "stam", on);
                if (on && !a.isLocal && !Net.HasMod(pl))
                    Ui.Toast(L.F("{0} 没装本模组，无限体力对他无效", a.playerName));
            }
            else if (set == God)
            {
                Net.SendCmd(pl, "god", on);
            }
            else if (set == NoAggro && !on && EnemyDirector.instance)
            {
                // Removes the sid entry at once. Entries keyed by steamID are taken out later by
                // NoAggroTick once the player leaves _naNow.
                EnemyDirector.instance.debugNoVision.Remove(id);
            }
            else if ((set == FxTranq || set == FxRoll || set == FxZap) && !on)
            {
                // Sent to all clients only in multiplayer. It turns off the pupil override that
                // FxTick turns on for the tranq effect.
                if (set == FxTranq && SemiFunc.IsMultiplayer() && a.photonView)
                    a.photonView.RPC("OverridePupilSizeActivateRPC",
                        Photon.Pun.RpcTarget.All, false, 1f, 0, 1f, 1f, 5f, 0.5f, 0.1f);
                if (a.tumble && !FxHoldsTumble(id))
                {
                    a.tumble.tumbleOverrideTimer = 0;
                    a.tumble.TumbleSet(false, false, false);
                }
            }
            else if ((set == TumbleLoop || set == PinFront) && !on)
            {
                if (a.tumble && !FxHoldsTumble(id))
                {
                    a.tumble.tumbleOverrideTimer = 0;
                    a.tumble.TumbleSet(false, false, false);
                }
            }
            else if (set == VoidLoop && !on)
            {
                // Drops the loop state so a later re-enable starts in phase 0, then brings the
                // player back to the truck when a truck position is known.
                _voidSt.Remove(id);
                var tp = TruckPos();
                if (tp.HasValue) Teleport(a, tp.Value);
            }
            else if (set == DeathLoop && !on)
            {
                // 停掉循环时如果还倒着，就立刻复活，不然就是干尸
                _deathSt.Remove(id);
                Revive(a);
            }
        }

        public static bool Has(HashSet<string> set, PlayerAvatar a) => set.Contains(Net.SidOf(a));

        /// <summary>
        /// Returns the first setup whose object name contains key, ignoring case, searching in the
        /// sorted order of AllEnemySetups. Returns null when nothing matches.
        /// </summary>
        public static EnemySetup FindEnemySetup(string key)
        {
            foreach (var s in AllEnemySetups())
                if (((UnityEngine.Object)s).name.IndexOf(key,
                        StringComparison.OrdinalIgnoreCase) >= 0) return s;
            return null;
        }

        // 光靠 EnemyDirector.enemiesDifficulty 在局外拿不到 EnemySetup，这里另外从资源里收一份全集
        static readonly List<EnemySetup> _knownSetups = new();

        static List<EnemySetup> _setupCache;
        static EnemyDirector _setupDirector;
        static float _setupRetry;

        /// <summary>
        /// Returns the cached list while the EnemyDirector is unchanged and the list is non-empty.
        /// An empty list is reused only until the 3 s retry time, after which the scan runs again.
        /// Candidates are earlier results, the director's difficulty tables, and all loaded
        /// EnemySetup assets. Entries with any null or invalid spawn object are dropped. For setups
        /// with the same normalized name, the one with fewest spawn objects wins, and on a tie the
        /// first seen is kept. For example, copies with 3 and 1 spawn objects keep the one with 1.
        /// </summary>
        public static List<EnemySetup> AllEnemySetups()
        {
            var d = EnemyDirector.instance;
            // 局外拿到的是空表就别缓存，过一会再重扫一次
            if (_setupCache != null && _setupDirector == d && (_setupCache.Count > 0 || UnityEngine.Time.unscaledTime < _setupRetry))
                return _setupCache;
            var list = new List<EnemySetup>();
            IEnumerable<EnemySetup> src = _knownSetups.Where(s => (bool)(UnityEngine.Object)s);
            if ((bool)(UnityEngine.Object)d)
                src = src.Concat(d.enemiesDifficulty1).Concat(d.enemiesDifficulty2).Concat(d.enemiesDifficulty3);
            try { src = src.Concat(UnityEngine.Resources.FindObjectsOfTypeAll<EnemySetup>()); }
            catch { }
            // 同一种怪在资源里可能有好几份，按规范化名收拢、取生成条数最少的那份
            var best = new Dictionary<string, EnemySetup>();
            var keys = new List<string>();
            // The concatenated source is turned into a list before the loop, so the lazy Where and
            // Concat run only once.
            foreach (var s in src.ToList())
                if ((bool)(UnityEngine.Object)s && s.spawnObjects != null && s.spawnObjects.Count > 0
                    && !s.spawnObjects.Any(p => p == null || !p.IsValid()))
                {
                    string nm = Names.EnemySetupOf(s);
                    if (!best.TryGetValue(nm, out var cur)) { best[nm] = s; keys.Add(nm); }
                    else if (s.spawnObjects.Count < cur.spawnObjects.Count) best[nm] = s;
                }
            foreach (var nm in keys) list.Add(best[nm]);
            list.Sort((a, b) => string.Compare(Names.EnemySetupOf(a), Names.EnemySetupOf(b), StringComparison.CurrentCulture));
            _setupCache = list; _setupDirector = d; _setupRetry = UnityEngine.Time.unscaledTime + 3f;
            // The result is kept in _knownSetups, so setups found while a director existed still
            // appear after it is gone.
            _knownSetups.Clear(); _knownSetups.AddRange(list);
            return list;
        }

        // ---- 手动刷怪的落点 ----
        // 按实例记下要去的位置，出生归位那一下改道过去
        static readonly Dictionary<EnemyParent, UnityEngine.Vector3> _spawnAt = new();
        /// <summary>
        /// Spawn records that keep a new enemy at its chosen spot. Each record ends 1.5 s after the
        /// enemy becomes Spawned, or 15 s after it was created, whichever comes first.
        /// </summary>
        static readonly List<PendingSpawn> _pending = new();

        /// <summary>
        /// A HoldUntil of -1 means the enemy has not been seen as Spawned yet.
        /// </summary>
        sealed class PendingSpawn
        {
            public EnemyParent Ep;
            public UnityEngine.Vector3 Pos;
            public float Until, HoldUntil = -1f;
        }

        // 命中记下的落点就直接送过去，返回 false 跳过原本的归位
        public static bool EnemySpawnPre(Enemy enemy)
        {
            EnemyParent ep = enemy ? enemy.EnemyParent : null;
            if (!ep || !_spawnAt.TryGetValue(ep, out var pos)) return true;
            _spawnAt.Remove(ep);
            enemy.EnemyTeleported(pos);
            ep.firstSpawnPointUsed = true;
            return false;
        }

        /// <summary>
        /// Forces setups, valuable prefabs, items and prices to be rebuilt on next use.
        /// _knownSetups is kept.
        /// </summary>
        public static void ClearNameCache()
        {
            _setupCache = null; _valPrefabs = null; _items = null; _priceCache.Clear();
        }

        /// <summary>
        /// Walks backwards so that RemoveAt does not skip entries. While the enemy is despawned,
        /// its DespawnedTimer is capped at 0.2 so it appears soon. After that, it is pulled back
        /// whenever it drifts more than 0.8. For example, Spawned at t=10 means it is held until
        /// t=11.5.
        /// </summary>
        static void PendingTick()
        {
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                var p = _pending[i];
                if (!p.Ep || UnityEngine.Time.time > p.Until) { _pending.RemoveAt(i); continue; }
                if (!p.Ep.Spawned)
                {
                    p.Ep.DespawnedTimer = UnityEngine.Mathf.Min(p.Ep.DespawnedTimer, 0.2f);
                    continue;
                }
                // 从 Spawned 那刻开始计时
                if (p.HoldUntil < 0f) p.HoldUntil = UnityEngine.Time.time + 1.5f;
                var e = p.Ep.Enemy;
                if (e && UnityEngine.Vector3.Distance(e.transform.position, p.Pos) > 0.8f)
                    e.EnemyTeleported(p.Pos);
                if (UnityEngine.Time.time > p.HoldUntil) _pending.RemoveAt(i);
            }
        }

        static float _cartsT;
        static List<PhysGrabCart> _carts = new();
        /// <summary>
        /// Searches the scene again every second, or sooner if any cached cart has been destroyed.
        /// </summary>
        public static List<PhysGrabCart> Carts()
        {
            if (UnityEngine.Time.unscaledTime >= _cartsT || _carts.Exists(c => !c))
            {
                _cartsT = UnityEngine.Time.unscaledTime + 1f;
                _carts = UnityEngine.Object.FindObjectsByType<PhysGrabCart>(UnityEngine.FindObjectsSortMode.None)
                    .Where(c => (bool)c).ToList();
            }
            return _carts;
        }

        public static string EnemySetupName(EnemySetup s) => Names.EnemySetupOf(s);

        // ---------------- 尖啸者：一直追着某个玩家的标靶 ----------------
        sealed class Screamer
        {
            public string Target;
            public EnemyParent Enemy;
            public float NextTp, DestroyAt = -1f;
        }

        static readonly List<Screamer> _screamers = new();

        /// <summary>
        /// Allows at most one active screamer per target. Every EnemyParent created from the setup
        /// is recorded against the target's sid and placed 0.5 in front of them.
        /// </summary>
        public static void ScreamerOn(PlayerAvatar a)
        {
            string sid = Net.SidOf(a);
            if (!a || a.deadSet || _screamers.Any(s => s.Target == sid && s.DestroyAt < 0)) return;
            var setup = FindEnemySetup("Upscream");
            if (!setup) { Ui.Toast(L.T("没找到尖啸者（Upscream）")); return; }
            foreach (var ep in SpawnEnemy(setup, FrontOf(a, 0.5f)))
                _screamers.Add(new Screamer { Target = sid, Enemy = ep });
            Ui.Toast(L.F("尖啸者已锁定 {0}", a.playerName));
        }

        /// <summary>
        /// Only marks the target's active screamers as dying; ScreamerTick destroys them about 2 s
        /// later.
        /// </summary>
        public static void ScreamerOff(PlayerAvatar a)
        {
            string sid = Net.SidOf(a);
            foreach (var s in _screamers)
                if (s.Target == sid && s.DestroyAt < 0) KillScreamer(s);
        }

        /// <summary>
        /// HasScreamer reads Sync's shared set, while HasScreamerSid and ScreamerSids read this
        /// host's own records of active screamers.
        /// </summary>
        public static bool HasScreamer(PlayerAvatar a) => Sync.Has(Sync.ScreamerSet, Net.SidOf(a));
        public static bool HasScreamerSid(string sid) => _screamers.Any(s => s.Target == sid && s.DestroyAt < 0);
        public static IEnumerable<string> ScreamerSids() => _screamers.Where(s => s.DestroyAt < 0).Select(s => s.Target).Distinct();

        /// <summary>
        /// The destroy time is set before the damage, so the screamer is removed even if Hurt
        /// throws or the enemy has no health.
        /// </summary>
        static void KillScreamer(Screamer s)
        {
            s.DestroyAt = UnityEngine.Time.time + 2f;  // 先炸，给死亡状态跑一小会
            try
            {
                if (s.Enemy && s.Enemy.Enemy && s.Enemy.Enemy.HasHealth)
                    s.Enemy.Enemy.Health.Hurt(999999, UnityEngine.Vector3.up);
            }
            catch { }
        }

        /// <summary>
        /// Records whose enemy is gone are dropped at once. Dying ones are destroyed when their
        /// time comes. For an active screamer, a missing or dead target starts the kill. Otherwise
        /// the enemy's spawned timer is paused again every pass, it is moved to 0.5 in front of the
        /// target at most every 0.15 s when more than 1 away, and its chase target is set again.
        /// </summary>
        static void ScreamerTick()
        {
            for (int i = _screamers.Count - 1; i >= 0; i--)
            {
                var s = _screamers[i];
                if (!s.Enemy) { _screamers.RemoveAt(i); continue; }
                if (s.DestroyAt >= 0f)
                {
                    if (UnityEngine.Time.time >= s.DestroyAt)
                    {
                        DestroyEnemy(s.Enemy);
                        _screamers.RemoveAt(i);
                    }
                    continue;
                }
                var target = SemiFunc.PlayerGetFromSteamID(s.Target);
                if (!target || target.deadSet) { KillScreamer(s); continue; }
                s.Enemy.SpawnedTimerPause(5f);
                var e = s.Enemy.Enemy;
                if (!e) continue;
                var pos = FrontOf(target, 0.5f);
                if (UnityEngine.Time.time >= s.NextTp && UnityEngine.Vector3.Distance(e.transform.position, pos) > 1f)
                {
                    s.NextTp = UnityEngine.Time.time + 0.15f;
                    e.EnemyTeleported(pos);
                }
                try { e.SetChaseTarget(target); }
                catch { }
            }
        }

        // ---------------- 手动刷怪 / 刷物资 / 敌人状态 ----------------

        static void DestroyEnemy(EnemyParent ep)
        {
            if (!ep) return;
            if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(ep);
            if (SemiFunc.IsMultiplayer())
                Photon.Pun.PhotonNetwork.Destroy(ep.gameObject);
            else
                UnityEngine.Object.Destroy(ep.gameObject);
        }

        /// <summary>
        /// Creates one object per spawn object in the setup, as room objects in multiplayer. Each
        /// enemy is marked set up, placed at pos, and recorded in both _spawnAt and _pending, so
        /// that the game's first placement and early drift are redirected. Returns an empty list,
        /// after a toast, when the level is not ready.
        /// </summary>
        public static List<EnemyParent> SpawnEnemy(EnemySetup setup, UnityEngine.Vector3 pos)
        {
            var r = new List<EnemyParent>();
            if (!EnemySpawnAllowed()) { Ui.Toast(L.T("场景还没加载完，稍后再刷怪")); return r; }
            foreach (var pr in setup.spawnObjects)
            {
                var go = SemiFunc.IsMultiplayer()
                    ? Photon.Pun.PhotonNetwork.InstantiateRoomObject(pr.ResourcePath, pos, UnityEngine.Quaternion.identity, 0, EnemyFloaterHalloweenState.SpawnData(pr))
                    : UnityEngine.Object.Instantiate(pr.Prefab, pos, UnityEngine.Quaternion.identity);
                var ep = go ? go.GetComponent<EnemyParent>() : null;
                if (!ep) continue;
                ep.SetupDone = true;
                go.GetComponentInChildren<Enemy>()?.EnemyTeleported(pos);
                ep.firstSpawnPointUsed = true;
                _spawnAt[ep] = pos;
                r.Add(ep);
                _pending.Add(new PendingSpawn { Ep = ep, Pos = pos, Until = UnityEngine.Time.time + 15f });
            }
            return r;
        }

        // 关卡里随机一个不在卡车里的点，没有就落在自己前方
        public static UnityEngine.Vector3 RandomLevelPoint()
        {
            var pts = SemiFunc.LevelPointsGetAll();
            if (pts != null)
                pts = pts.Where(p => p && (!p.Room || !p.Room.Truck)).ToList();
            if (pts == null || pts.Count == 0) return MyFront(3f);
            return pts[UnityEngine.Random.Range(0, pts.Count)].transform.position;
        }

        // 尖啸者不算在内；活着的打死，已死或没上场的直接销毁
        public static int KillAllEnemies()
        {
            int n = 0;
            if (!EnemyDirector.instance) return 0;
            foreach (var ep in EnemyDirector.instance.enemiesSpawned.ToList())
            {
                if (!ep || _screamers.Any(s => s.Enemy == ep)) continue;
                if (ep.Spawned && ep.Enemy && ep.Enemy.HasHealth && !ep.Enemy.Health.dead)
                {
                    ep.Enemy.Health.Hurt(999999, UnityEngine.Vector3.up);
                    n++;
                }
                else if (!ep.Spawned || (ep.Enemy && ep.Enemy.HasHealth && ep.Enemy.Health.dead))
                {
                    DestroyEnemy(ep);
                    n++;
                }
            }
            return n;
        }

        /// <summary>
        /// Only despawned non-screamer enemies are counted. A 0.5 s despawn timer makes them come
        /// back soon. The loop runs directly over the list because nothing is removed from it.
        /// </summary>
        public static int ReviveEnemies()
        {
            int n = 0;
            if (!EnemyDirector.instance) return 0;
            foreach (var ep in EnemyDirector.instance.enemiesSpawned)
            {
                if (!ep || ep.Spawned || _screamers.Any(s => s.Enemy == ep)) continue;
                ep.DespawnedTimerSet(0.5f, false);
                n++;
            }
            return n;
        }

        // 本关 LevelValuables 可选的物资物体（去重、排序）
        static List<PrefabRef> _valPrefabs;
        /// <summary>
        /// A non-empty result is cached. An empty result, such as before RunManager exists, is
        /// rebuilt on the next call. Prefabs are deduplicated by PrefabName across every level and
        /// every size list. For example, the same vase in two levels appears once.
        /// </summary>
        public static List<PrefabRef> ValuablePrefabs()
        {
            if (_valPrefabs != null && _valPrefabs.Count > 0) return _valPrefabs;
            _valPrefabs = new List<PrefabRef>();
            var seen = new HashSet<string>();
            if (!RunManager.instance) return _valPrefabs;
            foreach (var lvl in RunManager.instance.levels)
            {
                if (!lvl || lvl.ValuablePresets == null) continue;
                foreach (var pre in lvl.ValuablePresets)
                {
                    if (!pre) continue;
                    foreach (var list in new[] { pre.tiny, pre.small, pre.medium, pre.big, pre.wide, pre.tall, pre.veryTall })
                        foreach (var r in list)
                            if (r != null && r.IsValid() && !string.IsNullOrEmpty(r.ResourcePath) && seen.Add(r.PrefabName))
                                _valPrefabs.Add(r);
                }
            }
            // 按显示名排序
            _valPrefabs.Sort((a, b) => string.Compare(ValuableName(a), ValuableName(b), StringComparison.Ordinal));
            return _valPrefabs;
        }

        public static string ValuableName(PrefabRef r) => Names.ValuableOf(r.PrefabName);

        // ---------------- 刷道具（全部可刷取物）：单个 / 复制 / 群刷 ----------------

        static IEnumerable<Item> ItemSource()
        {
            var sm = StatsManager.instance;
            if (sm.itemDictionary.Count > 0) return sm.itemDictionary.Values;
            if (UnityEngine.Time.unscaledTime < _itemsRetryAt) return System.Array.Empty<Item>();
            _itemsRetryAt = UnityEngine.Time.unscaledTime + 2f;
            try
            {
                return UnityEngine.Resources.LoadAll<Item>(sm.folderPath)
                    .Where(x => x && !string.IsNullOrEmpty(x.name))
                    .GroupBy(x => x.name).Select(g => g.First()).ToList();
            }
            catch { return System.Array.Empty<Item>(); }
        }

        // 只要有预制体就进列表
        static List<Item> _items;
        static float _itemsRetryAt;
        /// <summary>
        /// Kept only once non-empty, so an early empty result is retried. Disabled items and items
        /// without a valid resource path are left out.
        /// </summary>
        public static List<Item> Items()
        {
            if (_items != null && _items.Count > 0) return _items;
            _items = new List<Item>();
            if (!StatsManager.instance) return _items;
            foreach (var it in ItemSource())
                if (it && !it.disabled && it.prefab != null && it.prefab.IsValid()
                    && !string.IsNullOrEmpty(it.prefab.ResourcePath))
                    _items.Add(it);
            _items.Sort((a, b) => string.Compare(ItemName(a), ItemName(b), StringComparison.Ordinal));
            return _items;
        }

        public static string ItemName(Item it) => Names.ItemOf(it);

        /// <summary>
        /// Returns an index into SpawnGroupNames. A null item and any unlisted type fall into the
        /// last group, except one extra type value, which goes to group 0.
        /// </summary>
        public static int SpawnGroup(Item it)
        {
            if (!it) return 4;
            switch (it.itemType)
            {
                case SemiFunc.itemType.gun: return 0;
                case SemiFunc.itemType.melee: return 1;
                case SemiFunc.itemType.healthPack: return 2;
                case SemiFunc.itemType.item_upgrade:
                case SemiFunc.itemType.player_upgrade: return 3;
                case SemiFunc.itemType.power_crystal:
                case SemiFunc.itemType.grenade: return 4;
                default: return (int)it.itemType == 15 ? 0 : 4;
            }
        }

        public static readonly string[] SpawnGroupNames = { "远程武器", "近战", "医疗包", "升级道具", "道具" };

        // 直接读预制体上的 ValuableObject
        static readonly Dictionary<string, string> _priceCache = new();
        /// <summary>
        /// Results are cached per ResourcePath only when RunManager existed, no exception occurred
        /// and the path is non-empty, so a lookup made too early is retried. The bounds are
        /// rounded, for example valueMin 99.6 and valueMax 250.4 give "$100 ~ $250". A prefab
        /// without a value preset caches an empty string.
        /// </summary>
        public static string ValuablePrice(PrefabRef r)
        {
            if (r == null) return "";
            string key = r.ResourcePath ?? "";
            if (_priceCache.TryGetValue(key, out var cached)) return cached;
            string p = "";
            bool ok = false;
            try
            {
                ok = (bool)(UnityEngine.Object)RunManager.instance;
                if (ok)
                {
                    var go = r.Prefab;
                    var vo = go ? go.GetComponent<ValuableObject>() : null;
                    if (vo && vo.valuePreset)
                    {
                        int mn = UnityEngine.Mathf.RoundToInt(vo.valuePreset.valueMin);
                        int mx = UnityEngine.Mathf.RoundToInt(vo.valuePreset.valueMax);
                        p = "$" + mn + " ~ $" + mx;
                    }
                    else p = "";
                }
            }
            catch { ok = false; }
            if (ok && !string.IsNullOrEmpty(key)) _priceCache[key] = p;
            return p;
        }

        /// <summary>
        /// Never loads a prefab; returns an empty string until ValuablePrice has stored an entry.
        /// </summary>
        public static string ValuablePriceCached(PrefabRef r)
        {
            if (r == null) return "";
            return _priceCache.TryGetValue(r.ResourcePath ?? "", out var p) ? p : "";
        }

        // 生成后显式算一次价值
        public static void SpawnValuable(PrefabRef r, UnityEngine.Vector3 pos)
        {
            var go = SemiFunc.IsMultiplayer()
                ? Photon.Pun.PhotonNetwork.InstantiateRoomObject(r.ResourcePath, pos, UnityEngine.Quaternion.identity)
                : UnityEngine.Object.Instantiate(r.Prefab, pos, UnityEngine.Quaternion.identity);
            var vo = go ? go.GetComponent<ValuableObject>() : null;
            if (vo) vo.DollarValueSetLogic();
        }

        public static void SpawnItem(Item it, UnityEngine.Vector3 pos)
        {
            if (SemiFunc.IsMultiplayer())
                Photon.Pun.PhotonNetwork.InstantiateRoomObject(it.prefab.ResourcePath, pos, UnityEngine.Quaternion.identity);
            else
                UnityEngine.Object.Instantiate(it.prefab.Prefab, pos, UnityEngine.Quaternion.identity);
        }

        // 群刷时按下标拉开方位，避免叠在一点被物理弹飞
        public static UnityEngine.Vector3 Scatter(UnityEngine.Vector3 c, int i, int n)
        {
            if (n <= 1) return c;
            float ang = i / (float)n * UnityEngine.Mathf.PI * 2f;
            float rad = 0.4f + 0.15f * (i / 8);
            return c + new UnityEngine.Vector3(
                UnityEngine.Mathf.Cos(ang) * rad, 0.3f + 0.25f * (i % 3), UnityEngine.Mathf.Sin(ang) * rad);
        }

        /// <summary>
        /// Only the master client, or an offline game, enforces anything, and only after level
        /// generation. Pinning runs every 0.05 s and valuables every 0.25 s. The per-player toggles
        /// run every 0.1 s, and NoAggroTick runs at the end of that pass.
        /// </summary>
        public static void Tick()
        {
            if (Net.Multiplayer && !Photon.Pun.PhotonNetwork.IsMasterClient) return;
            if (!SemiFunc.LevelGenDone()) return;   // 场景没生成完就不动

            World.Tick();
            PendingTick();
            ScreamerTick();

            // 钉在前方：权威端维持
            if (PinFront.Count > 0 && UnityEngine.Time.time >= _nextPin)
            {
                _nextPin = UnityEngine.Time.time + 0.05f;
                PinTick();
            }

            if (UnityEngine.Time.time >= _nextValuables) { _nextValuables = UnityEngine.Time.time + 0.25f; ValuablesTick(); }
            if (UnityEngine.Time.time < _nextTick) return;
            _nextTick = UnityEngine.Time.time + 0.1f;

            _naNow.Clear();
            foreach (var p in Players())
            {
                string sid = Net.SidOf(p);
                if (string.IsNullOrEmpty(sid)) continue;

                // 名单用 steamID，没有就退回 sid
                bool lo = p.isLocal && Self.NoAggro;
                bool fromOther = Sync.RemoteOf(p)?.NoAggro == true;
                bool na = NoAggro.Contains(sid) || fromOther || lo;
                // debugNoVision is keyed by steamID, falling back to sid when a player has none.
                string id64 = string.IsNullOrEmpty(p.steamID) ? sid : p.steamID;

                if (na)
                {
                    _naNow.Add(id64);
                    if (EnemyDirector.instance && !EnemyDirector.instance.debugNoVision.Contains(id64))
                    {
                        EnemyDirector.instance.debugNoVision.Add(id64);
                        Plugin.Log.LogInfo("[HostToolkit] 怪物无视：" + p.playerName + " 已加入名单（" + id64 + "）");
                    }
                }

                if (God.Contains(sid)) GodTick(p, sid);
                // The tumble hold is renewed every pass, and the player is knocked over again if
                // they got up.
                if (TumbleLoop.Contains(sid) && !p.deadSet && p.tumble)
                {
                    p.tumble.OverrideTumbleHold(1f);
                    if (!p.tumble.isTumbling) p.tumble.TumbleSet(true, false, false);
                }
                if (VoidLoop.Contains(sid)) VoidTick(p, sid);
                if (DeathLoop.Contains(sid)) DeathTick(p, sid);
                FxTick(p, sid);
            }
            NoAggroTick();
        }

        // 每 0.3 秒盯着追过来的怪，掐掉追击。
        static void NoAggroTick()
        {
            var d = EnemyDirector.instance;
            if (!d) return;
            // 掉出名单的 id 从 debugNoVision 里还原
            if (_naApplied.Count > 0)
                foreach (var id in _naApplied.ToList())
                    if (!_naNow.Contains(id))
                    {
                        d.debugNoVision.Remove(id);
                        _naApplied.Remove(id);
                    }
            foreach (var id in _naNow) _naApplied.Add(id);
            if (_naNow.Count == 0 || UnityEngine.Time.time < _nextNa) return;
            _nextNa = UnityEngine.Time.time + 0.3f;
            foreach (var ep in d.enemiesSpawned)
            {
                if (!ep || !ep.Enemy) continue;
                var e = ep.Enemy;
                var pa = e.TargetPlayerAvatar;
                if (!pa) continue;
                string id64 = string.IsNullOrEmpty(pa.steamID) ? Net.SidOf(pa) : pa.steamID;
                if (!_naNow.Contains(id64)) continue;
                e.DisableChase(0.6f);
                if (e.HasVision && e.Vision)
                {
                    e.Vision.DisableTimer = 0.6f;
                    // 清掉视线里「已看到」状态，怪会漏空一拍再找下个目标：
                    // VisionTriggered 是 VisionID → bool 的字典，键是玩家的 photonView.ViewID
                    if (pa.photonView) e.Vision.VisionTriggered[pa.photonView.ViewID] = false;
                }
                // Clears both the object and the view id, so the enemy cannot pick the same player
                // up again through the id.
                e.TargetPlayerAvatar = null;
                e.TargetPlayerViewID = 0;
                var st = e.CurrentState;
                if (st == EnemyState.Chase || st == EnemyState.ChaseBegin || st == EnemyState.ChaseSlow || st == EnemyState.ChaseEnd)
                    e.CurrentState = EnemyState.Roaming;
            }
        }

        // ---------------- 玩家特效（沿用游戏自己的击倒 / 击飞 / 蓄力炸飞） ----------------

        static readonly Dictionary<string, float> _fxT = new();
        /// <summary>
        /// Per-key throttle: the first call for a key returns true, and later calls return true
        /// again only after every seconds have passed.
        /// </summary>
        static bool FxDue(string key, float every)
        {
            if (_fxT.TryGetValue(key, out var t) && UnityEngine.Time.time < t) return false;
            _fxT[key] = UnityEngine.Time.time + every;
            return true;
        }

        /// <summary>
        /// A player stays tumbling while any of these toggles is still on for them.
        /// </summary>
        static bool FxHoldsTumble(string sid)
            => TumbleLoop.Contains(sid) || PinFront.Contains(sid)
               || FxTranq.Contains(sid) || FxRoll.Contains(sid) || FxZap.Contains(sid);

        /// <summary>
        /// Runs only if at least one effect is on and the player is alive with a tumble component.
        /// The roll spin speed is 6·Clamp(3/m,1,10)/m, with m being the mass but at least 0.1. For
        /// example, mass 1 gives 18 rad/s, mass 3 gives 2, and mass 0.2 gives 300.
        /// </summary>
        static void FxTick(PlayerAvatar a, string sid)
        {
            bool tr = FxTranq.Contains(sid), rl = FxRoll.Contains(sid),
                 zp = FxZap.Contains(sid), op = FxBlast.Contains(sid);
            if ((!tr && !rl && !zp && !op) || a.deadSet || !a.tumble) return;
            var pt = a.tumble;
            // 击倒 / 击飞 / 电击：先把人钉成翻滚态
            if (tr || rl || zp)
            {
                pt.OverrideTumbleHold(1f);
                if (!pt.isTumbling) pt.TumbleSet(true, false, false);
            }
            // 击倒：反复打昏 + 两眼打转
            if (tr)
            {
                pt.TumbleStunTime(0.4f);
                // The pupil RPC goes out at most every 0.2 s per player, and only in multiplayer.
                if (SemiFunc.IsMultiplayer() && a.photonView && FxDue("p" + sid, 0.2f))
                    a.photonView.RPC("OverridePupilSizeActivateRPC",
                        Photon.Pun.RpcTarget.All, true, 3f, 4, 1f, 1f, 5f, 0.5f, 0.35f);
            }
            // 击飞：沿视线方向猛推身体绕水平轴的自转（Cross(up,视线)）
            if (rl && pt.isTumbling)
            {
                var body = pt.physGrabObject;
                var rb = body ? body.rb : null;
                if (rb && !rb.isKinematic)
                {
                    var f = a.transform.forward;
                    if (a.localCamera) f = a.localCamera.GetOverrideTransform().forward;
                    f.y = 0;
                    if (f.sqrMagnitude < 0.01f) f = UnityEngine.Vector3.forward;
                    f.Normalize();
                    float m = UnityEngine.Mathf.Max(rb.mass, 0.1f);
                    rb.angularVelocity = UnityEngine.Vector3.Cross(UnityEngine.Vector3.up, f).normalized
                        * 6f * UnityEngine.Mathf.Clamp(3f / m, 1f, 10f) / m;
                    pt.OverrideDisableLookAtCamera(0.5f);
                }
            }
            // 电击：TumbleForce / TumbleTorque 每 0.5 秒发一下
            if (zp)
            {
                pt.TumbleStunTime(0.4f);
                if (FxDue("z" + sid, 0.5f))
                {
                    pt.TumbleForce(UnityEngine.Random.insideUnitSphere * 6f);
                    pt.TumbleTorque(UnityEngine.Random.onUnitSphere * 6f);
                }
            }
            // 蓄力炸飞：每 0.7 秒随机方向猛推一下，翻滚中走 TumbleForce
            if (op && FxDue("b" + sid, 0.7f))
            {
                var d = UnityEngine.Random.onUnitSphere;
                // The vertical part is forced to between 0.3 and 0.8 before normalizing, so every
                // blast pushes upward.
                d.y = UnityEngine.Mathf.Abs(d.y) * 0.5f + 0.3f;
                d.Normalize();
                if (pt.isTumbling) pt.TumbleForce(d * 12f);
                else a.ForceImpulse(d * 10f);
            }
        }

        // ---------------- 钉在前方 ----------------

        static void PinTick()
        {
            var all = Players();
            foreach (var p in all)
            {
                string sid = Net.SidOf(p);
                if (p.isLocal || p.deadSet || !p.tumble || string.IsNullOrEmpty(sid) || !PinFront.Contains(sid))
                    continue;
                PlayerAvatar owner = null;
                if (PinOwner.TryGetValue(sid, out var osid) && !string.IsNullOrEmpty(osid) && osid != Net.MySid)
                    owner = all.FirstOrDefault(q => Net.SidOf(q) == osid);
                if (owner == p) continue;
                if (!owner) owner = Me;
                if (!owner || owner.deadSet) continue;
                // For the local owner, MyFront already adds 0.2, so the point ends up 0.4 above
                // the ground.
                var pos = FrontOfAvatar(owner, 1f) + UnityEngine.Vector3.up * 0.2f;
                p.tumble.OverrideTumbleHold(1f);
                if (!p.isTumbling)
                {
                    // 还没在翻滚：先接管成翻滚并落到前方
                    p.tumble.TumbleSet(true, false, false);
                    if (UnityEngine.Vector3.Distance(p.transform.position, pos) > 0.6f)
                        p.Spawn(pos, p.transform.rotation, false);
                }
                else
                {
                    var obj = p.tumble.physGrabObject;
                    if (!obj) continue;
                    if (UnityEngine.Vector3.Distance(obj.transform.position, pos) > 0.35f)
                        obj.Teleport(pos, obj.transform.rotation);
                    if (obj.rb && !obj.rb.isKinematic)
                        obj.rb.linearVelocity = UnityEngine.Vector3.zero;
                }
            }
        }

        /// <summary>
        /// A remote avatar's facing comes from its synced camera rotation. If that is near
        /// vertical, the body's facing is used, and then world forward. There is no raycast or
        /// height offset for remote avatars.
        /// </summary>
        public static UnityEngine.Vector3 FrontOfAvatar(PlayerAvatar av, float dist)
        {
            if (!av) return UnityEngine.Vector3.zero;
            if (av.isLocal) return MyFront(dist);
            var f = av.clientCameraRotation * UnityEngine.Vector3.forward;
            f.y = 0;
            if (f.sqrMagnitude < 0.01f) { f = av.transform.forward; f.y = 0; }
            if (f.sqrMagnitude < 0.01f) f = UnityEngine.Vector3.forward;
            f.Normalize();
            return av.transform.position + f * dist;
        }

        // ---------------- 场上物体 / 代币箱 / 升级 / 金钱 / 外观 ----------------

        static float _objT;
        static List<ValuableObject> _objVal = new();
        static List<ItemAttributes> _objItem = new();
        public static readonly string[] TokenNames = { "普通代币箱", "罕见代币箱", "稀有代币箱", "超稀有代币箱" };

        /// <summary>
        /// Searches again at most once per unscaled second. Inactive objects, objects without a
        /// PhysGrabObject, carts and helper orbs are left out of the item list.
        /// </summary>
        static void RefreshObjects()
        {
            if (UnityEngine.Time.unscaledTime < _objT) return;
            _objT = UnityEngine.Time.unscaledTime + 1f;
            _objVal = UnityEngine.Object.FindObjectsByType<ValuableObject>(UnityEngine.FindObjectsSortMode.None)
                .Where(v => v && v.gameObject.activeInHierarchy && v.physGrabObject).ToList();
            _objItem = UnityEngine.Object.FindObjectsByType<ItemAttributes>(UnityEngine.FindObjectsSortMode.None)
                .Where(i => i && i.gameObject.activeInHierarchy && i.physGrabObject
                            && !i.GetComponent<PhysGrabCart>() && !World.IsHelperOrb(i.physGrabObject)).ToList();
        }

        public static List<ValuableObject> LevelValuables()
        {
            RefreshObjects();
            return _objVal.Where(v => (bool)v).ToList();
        }

        /// <summary>
        /// Not cached; filtered from RoundDirector's list on every call.
        /// </summary>
        public static List<CosmeticWorldObject> LevelTokenBoxes()
        {
            var rd = RoundDirector.instance;
            if (!rd || rd.cosmeticWorldObjects == null) return new List<CosmeticWorldObject>();
            return rd.cosmeticWorldObjects
                .Where(c => c && c.gameObject.activeInHierarchy && c.physGrabObject).ToList();
        }

        /// <summary>
        /// Out-of-range rarities are clamped, so 7 maps to the last name and -1 maps to the first.
        /// </summary>
        public static string TokenName(SemiFunc.Rarity r)
        {
            int i = UnityEngine.Mathf.Clamp((int)r, 0, TokenNames.Length - 1);
            return L.T(TokenNames[i]);
        }

        public static List<ValuableDirector.CosmeticWorldObjectSetup> TokenSetups()
        {
            var vd = ValuableDirector.instance;
            if (!vd || vd.cosmeticWorldObjectSetups == null) return new List<ValuableDirector.CosmeticWorldObjectSetup>();
            return vd.cosmeticWorldObjectSetups
                .Where(s => s != null && s.prefab != null && s.prefab.IsValid() && !string.IsNullOrEmpty(s.prefab.ResourcePath))
                .ToList();
        }

        /// <summary>
        /// Uses the first valid setup with the requested rarity; if there is none, nothing is
        /// spawned.
        /// </summary>
        public static void SpawnTokenBox(int rarity, UnityEngine.Vector3 pos)
        {
            var setup = TokenSetups().FirstOrDefault(x => (int)x.rarity == rarity);
            if (setup == null) return;
            if (SemiFunc.IsMultiplayer())
                Photon.Pun.PhotonNetwork.InstantiateRoomObject(setup.prefab.ResourcePath, pos, UnityEngine.Quaternion.identity);
            else
                UnityEngine.Object.Instantiate(setup.prefab.Prefab, pos, UnityEngine.Quaternion.identity);
        }

        /// <summary>
        /// Does nothing unless the stats hold a "playerUpgrade"+shortName dictionary. In
        /// multiplayer, the tester upgrade RPC goes to every client and the master then pushes
        /// dictionary changes. Offline, the RPC method is called directly with default message
        /// info.
        /// </summary>
        public static void ApplyUpgrade(string sid, string shortName, int amount)
        {
            var pm = PunManager.instance;
            var sm = StatsManager.instance;
            if (!pm || !sm || string.IsNullOrEmpty(sid)
                || !sm.dictionaryOfDictionaries.ContainsKey("playerUpgrade" + shortName)) return;
            if (SemiFunc.IsMultiplayer())
            {
                pm.photonView.RPC("TesterUpgradeCommandRPC", Photon.Pun.RpcTarget.All, sid, shortName, amount);
                if (Photon.Pun.PhotonNetwork.IsMasterClient)
                {
                    try { pm.SyncAllDictionariesDelta(); }
                    catch { }
                }
            }
            else
                pm.TesterUpgradeCommandRPC(sid, shortName, amount, default(Photon.Pun.PhotonMessageInfo));
        }

        public static int GetMoney() => SemiFunc.StatGetRunCurrency();

        /// <summary>
        /// Negative amounts are stored as 0.
        /// </summary>
        public static void SetMoney(int amount) => SemiFunc.StatSetRunCurrency(UnityEngine.Mathf.Max(0, amount));

        public static void AddToken(int rarity)
        {
            if (MetaManager.instance) MetaManager.instance.CosmeticTokenAdd((SemiFunc.Rarity)rarity);
        }

        public static void RemoveToken()
        {
            if (MetaManager.instance) MetaManager.instance.CosmeticTokenRemove();
        }

        /// <summary>
        /// The clear is saved right away, as it is in ResetCosmetics.
        /// </summary>
        public static void ClearAllTokens()
        {
            if (!MetaManager.instance) return;
            MetaManager.instance.cosmeticTokens.Clear();
            MetaManager.instance.Save();
        }

        public static void UnlockAllCosmetics()
        {
            if (MetaManager.instance) MetaManager.instance.CosmeticUnlockAll();
        }

        public static void ResetCosmetics()
        {
            if (!MetaManager.instance) return;
            MetaManager.instance.cosmeticUnlocks.Clear();
            MetaManager.instance.Save();
        }

        public static int GetTokenCount() => MetaManager.instance ? MetaManager.instance.cosmeticTokens.Count : 0;

        public static int GetUnlockedCount() => MetaManager.instance ? MetaManager.instance.cosmeticUnlocks.Count : 0;

        public static int GetTotalCosmeticsCount() => MetaManager.instance ? MetaManager.instance.cosmeticAssets.Count : 0;

        public static List<ItemAttributes> LevelItems()
        {
            RefreshObjects();
            return _objItem.Where(i => (bool)i).ToList();
        }

        public static List<EnemyParent> LevelEnemies()
        {
            if (!EnemyDirector.instance) return new List<EnemyParent>();
            return EnemyDirector.instance.enemiesSpawned.Where(e => e && e.Spawned && e.Enemy).ToList();
        }

        public static void MoveObject(PhysGrabObject p, UnityEngine.Vector3 pos)
        {
            if (!p) return;
            p.Teleport(pos, p.transform.rotation);
            if (p.rb && !p.rb.isKinematic)
            {
                p.rb.linearVelocity = UnityEngine.Vector3.zero;
                p.rb.angularVelocity = UnityEngine.Vector3.zero;
            }
        }

        /// <summary>
        /// Zeroing _objT makes the next LevelValuables or LevelItems call search the scene again
        /// instead of returning the destroyed object.
        /// </summary>
        public static void DestroyObject(PhysGrabObject p)
        {
            if (!p) return;
            p.DestroyPhysGrabObject();
            _objT = 0f;
        }

        public static void MoveEnemy(EnemyParent ep, UnityEngine.Vector3 pos)
        {
            if (ep && ep.Enemy) ep.Enemy.EnemyTeleported(pos);
        }

        public static void KillEnemy(EnemyParent ep)
        {
            if (ep && ep.Enemy && ep.Enemy.HasHealth && !ep.Enemy.Health.dead)
                ep.Enemy.Health.Hurt(999999, UnityEngine.Vector3.up);
        }

        /// <summary>
        /// The screamer record is dropped first so that ScreamerTick does not try to destroy the
        /// enemy a second time.
        /// </summary>
        public static void RemoveEnemy(EnemyParent ep)
        {
            _screamers.RemoveAll(s => s.Enemy == ep);
            DestroyEnemy(ep);
        }

        /// <summary>
        /// A dead player is revived unless the death or void loop is handling them. A living
        /// player's full missing health is healed at most every 0.5 s.
        /// </summary>
        static void GodTick(PlayerAvatar a, string sid)
        {
            if (a.deadSet)
            {
                // 死亡循环 / 虚空循环自己管复活，这里不能把他们一起拉起来
                if (!DeathLoop.Contains(sid) && !VoidLoop.Contains(sid)) Revive(a);
                return;
            }
            if (a.playerHealth && a.playerHealth.health < a.playerHealth.maxHealth
                && (!_healT.TryGetValue(sid, out var t) || UnityEngine.Time.time >= t))
            {
                _healT[sid] = UnityEngine.Time.time + 0.5f;
                a.playerHealth.HealOther(a.playerHealth.maxHealth - a.playerHealth.health, false);
            }
        }

        /// <summary>
        /// Cycle: phase 0 sends the player into the void and waits 2.5 s; phase 1 brings them to
        /// the truck and waits 1.5 s. For example: void at t=0, truck at t=2.5, void again at t=4.
        /// A dead player's head is moved to the truck and revived, then the loop waits 2 s in phase
        /// 1. Without a truck position nothing happens.
        /// </summary>
        static void VoidTick(PlayerAvatar a, string sid)
        {
            if (!_voidSt.TryGetValue(sid, out var st))
                _voidSt[sid] = st = new LoopState();
            if (UnityEngine.Time.time < st.Next) return;

            var tp = TruckPos();
            if (tp == null) return;

            if (a.deadSet)
            {
                if (a.playerDeathHead && a.playerDeathHead.physGrabObject)
                    a.playerDeathHead.physGrabObject.Teleport(tp.Value + UnityEngine.Vector3.up * 0.5f,
                        UnityEngine.Quaternion.identity);
                Revive(a);
                st.Phase = 1;
                st.Next = UnityEngine.Time.time + 2f;
                return;
            }
            if (st.Phase == 0)
            {
                Teleport(a, VoidPos());
                st.Phase = 1;
                st.Next = UnityEngine.Time.time + 2.5f;
            }
            else
            {
                Teleport(a, tp.Value);
                st.Phase = 0;
                st.Next = UnityEngine.Time.time + 1.5f;
            }
        }

        /// <summary>
        /// Every 0.5 s a living player is killed and a dead one is revived, so each full cycle
        /// takes about one second.
        /// </summary>
        static void DeathTick(PlayerAvatar a, string sid)
        {
            if (!_deathSt.TryGetValue(sid, out var st))
                _deathSt[sid] = st = new LoopState();
            if (UnityEngine.Time.time < st.Next) return;
            st.Next = UnityEngine.Time.time + 0.5f;

            if (!a.deadSet) Kill(a);
            else Revive(a);
        }

        /// <summary>
        /// Each override lasts 0.5 s and is renewed every 0.25 s, so the effect wears off about
        /// half a second after both flags turn off. The ValuableObject list is searched again every
        /// 2 s.
        /// </summary>
        static void ValuablesTick()
        {
            if (!ValuablesWeightless && !ValuablesIndestructible) return;
            if (UnityEngine.Time.time > _valCacheT)
            {
                _valCacheT = UnityEngine.Time.time + 2f;
                _valCache = UnityEngine.Object.FindObjectsByType<ValuableObject>(
                    UnityEngine.FindObjectsSortMode.None).ToList();
            }
            foreach (var v in _valCache)
            {
                if (!v || !v.physGrabObject) continue;
                if (ValuablesWeightless) v.physGrabObject.OverrideMass(0.25f, 0.5f);
                if (ValuablesIndestructible) v.physGrabObject.OverrideIndestructible(0.5f);
            }
        }
    }
}
