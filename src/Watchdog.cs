/*
 * Targets enemies, other players and valuables under the crosshair, lets the user lock one, and
 * applies per-target effects such as freezing, blinding, steering, psi holding and price changes.
 * Tick refreshes a candidate list every 0.4 s, ray-picks the hovered one and routes key presses.
 * The toggles live in WdState objects held in _states, keyed by strings like "e:<id>", "p:<sid>"
 * and "v:<id>". On the host, TickStates, LateTick and LockTick turn those toggles into game
 * effects, and Release undoes every effect that was applied. A non-host operator keeps only local
 * states and mirrors them to the master client through two Photon events. The host checks the
 * sender's role and clamps every number before copying the values into its own states.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.AI;

namespace HostToolkit
{
    /// <summary>
    /// 看门狗：准星对准怪物 / 玩家 / 贵重物品，按快捷键锁定，弹出对应的操作菜单。
    ///
    /// 菜单页：
    ///   怪物   冻结 · 致盲 · 无敌 · 方向控制(方向键) · 视角控制(WASD，U退出) · 念力控制 · 驯化 · 锁定目标
    ///   玩家   冻结 · 念力控制 · 死掉 / 复活 / 治疗 · 月亮痕迹 · 强制举镜 · 翻车向前抛 · 向上漂移 · 压在地上 · 尖啸者锁定（每条都能单独取消）
    ///   贵重物品 冻结 · 念力控制 · 价格 · 销毁 · 传送
    /// </summary>
    internal static class Watchdog
    {
        // ====== 配置 ======
        internal static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Lock hotkey: the first press selects the hovered target; a later press cancels psi
        /// control, closes the list or unlocks, whichever comes first in HandleKey.
        /// </summary>
        internal static ConfigEntry<KeyCode> Key;
        /// <summary>
        /// Maximum aim distance in metres used by Pick and UpdateHover; candidates whose centre
        /// lies up to 6 m beyond it are still tested against their box, but the box entry point
        /// must be within it.
        /// </summary>
        internal static ConfigEntry<float> Range;
        /// <summary>
        /// Hotkey for the list of targets with features on; HandleKey ignores it when it equals the
        /// lock key, so the two cannot share a key.
        /// </summary>
        internal static ConfigEntry<KeyCode> ListKey;

        // ====== 面板状态 ======
        internal static WdCand Hover;        // 准星指着的目标（未锁定时）
        /// <summary>
        /// Null means no menu is open; LockedState looks this key up in _states, which is why
        /// Select creates the state before storing the key.
        /// </summary>
        internal static string Locked;       // 已锁定目标的 Key
        /// <summary>
        /// Menu page index; reset to 0 by Unlock, OpenList, GoPage's caller and by Select when a
        /// different target gets locked.
        /// </summary>
        internal static int Page;            // 当前页
        /// <summary>
        /// Scroll offset inside the current page or list; every page change, unlock and list close
        /// sets it back to 0.
        /// </summary>
        internal static int Scroll;
        internal static bool ListOpen;       // 已启用清单是否打开
        internal static string ListTarget;   // 清单里点开详情的那一行
        /// <summary>
        /// One state per target key that was opened locally or synced remotely; it outlives the
        /// menu and is removed only by TickStates, ClientRemoteTick, ClearAll or Tick once nothing
        /// it applied is still in effect.
        /// </summary>
        static readonly Dictionary<string, WdState> _states = new Dictionary<string, WdState>();
        /// <summary>
        /// Key to candidate, kept across refreshes so the same WdCand object is reused while its
        /// key and kind stay the same; keys not seen in the latest RefreshCands are dropped.
        /// </summary>
        static readonly Dictionary<string, WdCand> _candMap = new Dictionary<string, WdCand>();
        /// <summary>
        /// Rebuilt from scratch on every refresh; this is the list that hover picking, ResolveKey
        /// and EnemyCands walk.
        /// </summary>
        static readonly List<WdCand> _cands = new List<WdCand>();
        /// <summary>
        /// Time.time at which the next 0.4 s candidate refresh is due; EnsureCands and Tick both
        /// move it forward.
        /// </summary>
        static float _nextCands;
        static bool _claimHeld;      // 这次按键已经被看门狗接手了，松键之前不再当成游戏里的操作
        // 视角控制某一时刻只能占一个目标
        static string _viewKey;

        // ====== 远程同步 ======
        internal const string RemoteMinVersion = "1.0.12";   // 主机至少要这个版本才能处理远程操作
        /// <summary>
        /// Photon event code for the reliable toggle message from an operator to the host: key,
        /// flag bits, lock key, psi distance, price, original price.
        /// </summary>
        internal const byte EvSync = 149;
        /// <summary>
        /// Event code for the unreliable input message: key, aim origin, aim direction, move
        /// vector, boost flag, psi distance.
        /// </summary>
        internal const byte EvInput = 150;
        /// <summary>
        /// Bit flags packed by FlagsOf and unpacked by ApplyRemoteSync; a single freeze bit stands
        /// for enemy, player and valuable freeze, and the receiver chooses the field by the
        /// target's kind.
        /// </summary>
        const int FFreeze = 1;
        const int FBlind = 2;
        const int FInv = 4;
        const int FTame = 8;
        const int FCtrlDir = 16;
        const int FCtrlView = 32;
        const int FPsi = 64;
        /// <summary>
        /// Only valuables read this bit; ApplyRemoteSync ignores it for enemies and players.
        /// </summary>
        const int FPrice = 128;

        // 面板 / 方向控制 / 念力控制开着时屏蔽的游戏按键
        static readonly List<InputKey> _panelBlock = new List<InputKey> { InputKey.Grab, InputKey.Rotate, InputKey.Interact, InputKey.Push, InputKey.Pull, InputKey.Inventory1, InputKey.Inventory2, InputKey.Inventory3 };
        /// <summary>
        /// Blocked for 0.1 s each frame while any locally owned direction or view control runs, so
        /// driving keys do not also grab or interact.
        /// </summary>
        static readonly List<InputKey> _interact = new List<InputKey> { InputKey.Interact, InputKey.Grab };
        /// <summary>
        /// Blocked while this machine holds a target with psi control, so the game's grab, push and
        /// pull stay off during the hold.
        /// </summary>
        static readonly List<InputKey> _psiBlock = new List<InputKey> { InputKey.Push, InputKey.Pull, InputKey.Grab };

        // 致盲时要打断的追击状态
        static readonly EnemyState[] _chaseStates = { EnemyState.ChaseBegin, EnemyState.Chase, EnemyState.ChaseSlow };
        /// <summary>
        /// Shared non-allocating hit buffer for PsiGoal's obstruction raycast; one query reports at
        /// most 32 hits.
        /// </summary>
        static readonly RaycastHit[] _psiHits = new RaycastHit[32];

        // =============================== init / 配置 ===============================

        internal static void Init(ConfigFile cfg)
        {
            // Usable checks that Enabled is not null, so calls made before Init simply report the
            // feature as unusable.
            Enabled = cfg.Bind("6.看门狗", "启用", true, "准星对准怪物、玩家、贵重物品时显示快捷键提示，仅房主（主机）可用");
            Key = cfg.Bind("6.看门狗", "锁定快捷键", KeyCode.F, "按下后锁定准星指着的目标，再按一次取消");
            // BepInEx clamps this entry to 5–100 m through the acceptable range.
            Range = cfg.Bind("6.看门狗", "识别距离", 40f, new ConfigDescription("米", new AcceptableValueRange<float>(5f, 100f)));
            ListKey = cfg.Bind("6.看门狗", "已启用列表快捷键", KeyCode.Y, "按下后呼出菜单，列出哪些目标开着功能，并可取消");
        }

        /// <summary>
        /// Puts every entry back to its bound default; DefaultValue is boxed, hence the casts to
        /// each entry's type.
        /// </summary>
        internal static void ResetDefaults()
        {
            Enabled.Value = (bool)Enabled.DefaultValue;
            Key.Value = (KeyCode)Key.DefaultValue;
            Range.Value = (float)Range.DefaultValue;
            ListKey.Value = (KeyCode)ListKey.DefaultValue;
        }

        // =============================== 可用性 ===============================

        internal static bool IsHost { get { return !Net.Multiplayer || PhotonNetwork.IsMasterClient; } }

        /// <summary>
        /// Tick clears hover, lock and list as soon as this turns false, and Claims stops reserving
        /// keys.
        /// </summary>
        internal static bool Usable
        {
            get { return Enabled != null && Enabled.Value && Net.OwnerCanAct && PlayerController.instance && SemiFunc.LevelGenDone(); }
        }

        // 是不是房客操作员：联机里自己不是主机
        internal static bool RemoteOperator { get { return Net.Multiplayer && !PhotonNetwork.IsMasterClient; } }

        // 语义化版本号比较（x.y.z · 缺的位按 0 算）
        internal static bool VersionAtLeast(string v, string min)
        {
            // A missing version counts as too old here; RemoteSupported handles unknown host
            // versions before calling this.
            if (string.IsNullOrEmpty(v)) return false;
            // Compares only the first three dot-separated parts, and a part that fails to parse
            // counts as 0. Example: "1.0.12" against "1.0.9" gives 1=1, 0=0, 12>9, so true; "1.0"
            // against "1.0.12" gives a third part of 0<12, so false.
            var a = v.Trim().Split('.');
            var b = min.Split('.');
            for (var i = 0; i < 3; i++)
            {
                int x = 0, y = 0;
                if (i < a.Length) int.TryParse(a[i], out x);
                if (i < b.Length) int.TryParse(b[i], out y);
                if (x != y) return x > y;
            }
            // All three parts equal means the versions are equal, which counts as at least the
            // minimum.
            return true;
        }

        /// <summary>
        /// Unscaled-time gate that keeps input events at no more than 15 per second.
        /// </summary>
        static float _nextRemoteInput;      // 远程操作员发给主机的输入限频
        /// <summary>
        /// Unscaled time before which no new "host too old" toast is shown; each toast pushes it 30
        /// s forward.
        /// </summary>
        static float _nextVerToast;          // 主机不支持时的提示限频

        // 主机版本未知时按支持处理
        internal static bool RemoteSupported
        {
            // The host and single player are always supported, and an empty host version also
            // passes, so only a known older host version blocks remote sync.
            get
            {
                if (!RemoteOperator) return true;
                var v = Net.HostModVersion;
                if (string.IsNullOrEmpty(v)) return true;
                return VersionAtLeast(v, RemoteMinVersion);
            }
        }

        /// <summary>
        /// Null whenever RemoteSupported is true; otherwise a localized reason that includes the
        /// host version.
        /// </summary>
        internal static string RemoteBlockReason
        {
            get
            {
                if (RemoteSupported) return null;
                var v = Net.HostModVersion;
                return L.F("主机版本太旧（{0}）", string.IsNullOrEmpty(v) ? L.T("未知") : v);
            }
        }

        /// <summary>
        /// Also false while the main Ui is open, so the main menu hides the panel without clearing
        /// Locked or ListOpen.
        /// </summary>
        internal static bool PanelOpen { get { return (Locked != null || ListOpen) && Usable && !Ui.Open; } }

        /// <summary>这个按键是不是被看门狗占用 —— 用来让游戏里依赖这个键的操作别跟着弹出来。</summary>
        internal static bool Claims(KeyCode k)
        {
            // Usable already requires Enabled.Value, so the second test adds nothing once Usable
            // passes.
            if (!Usable || !Enabled.Value) return false;
            // The list key stays claimed while the list is open or while the press that opened it
            // is still held.
            if (ListKey.Value == k && (ListOpen || _claimHeld)) return true;
            // The lock key counts as taken while anything is hovered, locked, listed or under psi
            // control, or while a handled press is still held. This covers the frames after a
            // press, when Hover is already null because Locked is set.
            return Key.Value == k && (Hover != null || Locked != null || _claimHeld || PsiRunning || ListOpen);
        }

        /// <summary>
        /// Null both when nothing is locked and when the locked key's state has been removed.
        /// </summary>
        internal static WdState LockedState { get { WdState s; return Locked != null && _states.TryGetValue(Locked, out s) ? s : null; } }
        internal static WdKind LockedKind { get { var s = LockedState; return s != null ? s.Kind : WdKind.None; } }

        // =============================== 每帧 ===============================

        static int _plFrame;
        /// <summary>
        /// Admin.Players() is evaluated at most once per frame and every caller gets the same list
        /// instance.
        /// </summary>
        static List<PlayerAvatar> _plCache;

        internal static List<PlayerAvatar> Players()
        {
            if (_plFrame != Time.frameCount) { _plFrame = Time.frameCount; _plCache = Admin.Players(); }
            return _plCache;
        }

        /// <summary>按 steamID 找玩家。</summary>
        internal static PlayerAvatar PlayerBySid(string sid)
        {
            // Matches either Net.SidOf or the avatar's raw steamID, so keys built from either form
            // resolve.
            if (string.IsNullOrEmpty(sid)) return null;
            foreach (var p in Players()) if (Net.SidOf(p) == sid || p.steamID == sid) return p;
            return null;
        }

        /// <summary>
        /// Compares Unity instance IDs, which are local to this machine, unlike the NetId-based
        /// keys.
        /// </summary>
        internal static EnemyParent EnemyById(int id)
        {
            foreach (var e in SpawnedEnemies()) if (e.GetInstanceID() == id) return e;
            return null;
        }

        // 目标的 ID 用两边都一样的 PhotonView ID，没有就退回 InstanceID
        internal static int NetId(Component c)
        {
            // Uses the PhotonView ViewID when there is one with a non-zero ID, since it is the
            // same on every machine. Otherwise it falls back to the local instance ID, or 0 for a
            // missing component; ResolveKey tries both forms.
            var pv = c ? c.GetComponent<PhotonView>() : null;
            return pv && pv.ViewID != 0 ? pv.ViewID : (c ? c.GetInstanceID() : 0);
        }

        internal static EnemyParent EnemyByKey(string key)
        {
            // Expects "e:<NetId>"; a wrong prefix or a non-numeric suffix returns null, and every
            // call is a linear scan.
            if (key == null || !key.StartsWith("e:")) return null;
            int id;
            if (!int.TryParse(key.Substring(2), out id)) return null;
            foreach (var e in SpawnedEnemies())
                if (e && NetId(e) == id) return e;
            return null;
        }

        // 主机用 Esp 的表，房客自己扫场景
        static List<ValuableObject> Valuables()
        {
            var list = new List<ValuableObject>();
            // The host reuses Esp's list; a client scans the scene with FindObjectsByType on every
            // call and keeps only active objects that have a grab object.
            if (IsHost)
            {
                foreach (var v in Esp.ValuableList()) if (v && v.physGrabObject != null) list.Add(v);
                return list;
            }
            foreach (var v in UnityEngine.Object.FindObjectsByType<ValuableObject>(FindObjectsSortMode.None))
                if (v && v.physGrabObject != null && v.gameObject.activeInHierarchy) list.Add(v);
            return list;
        }

        internal static ValuableObject ValuableByKey(string key)
        {
            // Same key format as enemies with a "v:" prefix; the lookup is a linear scan over
            // Valuables().
            if (key == null || !key.StartsWith("v:")) return null;
            int id;
            if (!int.TryParse(key.Substring(2), out id)) return null;
            foreach (var v in Valuables())
                if (v && NetId(v) == id) return v;
            return null;
        }

        internal static WdCand FindCand(string key)
        {
            // Only candidates from the latest refresh are found, so a key for a target that has
            // left the scene returns null.
            WdCand c; return key != null && _candMap.TryGetValue(key, out c) ? c : null;
        }

        internal static WdState GetState(WdCand c)
        {
            WdState s;
            // States are created lazily from a candidate. A valuable's Price starts at its current
            // dollar value, so the price editor opens on the real figure.
            if (!_states.TryGetValue(c.Key, out s))
            {
                s = new WdState { Key = c.Key, Kind = c.Kind, Name = c.Name, Enemy = c.Enemy, Val = c.Val };
                if (c.Kind == WdKind.Valuable && c.Val) s.Price = c.Val.dollarValueCurrent;
                _states[c.Key] = s;
            }
            // Kind and Name are rewritten on every call, so a player key whose candidate became a
            // head after death updates the existing state.
            s.Kind = c.Kind;
            s.Name = c.Name;
            return s;
        }

        internal static void Select(string key)
        {
            // 从「已启用列表」点菜单对应的目标是常见操作，清单要一起收掉
            ListOpen = false;
            ListTarget = null;
            // An unknown key changes nothing beyond closing the list; lock and page keep their
            // values.
            var c = FindCand(key);
            if (c == null) return;
            GetState(c);
            // Page and scroll reset only when switching to a different target, so reselecting the
            // same one keeps the menu position.
            if (Locked != key) { Page = 0; Scroll = 0; }
            Locked = key;
        }

        // 已启用列表
        internal static void OpenList()
        {
            // The list and a locked menu are exclusive; opening the list drops the lock first.
            Unlock();
            ListOpen = true;
            ListTarget = null;
            Page = 0;
            Scroll = 0;
        }

        /// <summary>
        /// Page is left as is; only the list-specific fields are cleared.
        /// </summary>
        internal static void CloseList() { ListOpen = false; ListTarget = null; Scroll = 0; }

        /// <summary>
        /// Only the menu selection is cleared; the state and its features stay in _states and keep
        /// ticking.
        /// </summary>
        internal static void Unlock()
        {
            Locked = null;
            Page = 0;
            Scroll = 0;
        }

        /// <summary>
        /// Every page change starts that page scrolled to the top.
        /// </summary>
        internal static void GoPage(int p) { Page = p; Scroll = 0; }

        // 房间里有没有别的操作员（每秒查一次）
        static float _opsAt;
        /// <summary>
        /// Result of the last operator scan, reused until one second of unscaled time has passed.
        /// </summary>
        static bool _opsCache;

        static bool OperatorsPresent()
        {
            // Uses unscaled time so the one-second cache still expires when game time is paused or
            // slowed.
            if (Time.unscaledTime - _opsAt < 1.0f) return _opsCache;
            _opsAt = Time.unscaledTime;
            _opsCache = false;
            // A remote player counts as an operator when their role ranks at or above CoOwner; the
            // local player is never counted.
            if (Net.InRoom)
                foreach (var p in PhotonNetwork.PlayerList)
                    if (p != null && !p.IsLocal && (int)Net.RoleOf(Net.SidOf(p)) >= (int)Role.CoOwner)
                    { _opsCache = true; break; }
            return _opsCache;
        }

        /// <summary>
        /// Also gates LateTick and LockTick, so no movement is applied before level generation
        /// finishes or without a local controller.
        /// </summary>
        static bool HostReady { get { return IsHost && PlayerController.instance && SemiFunc.LevelGenDone(); } }

        internal static void Tick()
        {
            bool usable = Usable;
            // Consulted only when this machine cannot use the panel. In that case a ready host
            // keeps ticking in multiplayer while another operator is present, so remotely driven
            // states still run.
            bool track = usable ? IsHost : HostReady && Net.Multiplayer && OperatorsPresent();
            if (!usable)
            {
                // Local selection cannot survive losing usability; the states themselves are
                // handled below.
                Hover = null;
                Locked = null;
                ListOpen = false;
                // With nothing to track, ClearAll releases every applied effect and empties all
                // tables.
                if (!track)
                {
                    if (_states.Count > 0) ClearAll();
                    return;
                }
                // 本机不能操作时，只保留房客推上来的状态
                foreach (var s in _states.Values.ToList())
                    if (s.Remote == null) { Release(s); _states.Remove(s.Key); }
            }

            // Candidates refresh every 0.4 s even when the panel is unusable, so ResolveKey and
            // remote sync can still find targets.
            if (Time.time >= _nextCands)
            {
                _nextCands = Time.time + 0.4f;
                RefreshCands();
            }

            if (usable)
            {
                // With the main UI, a key capture or text input active, hovering and hotkeys are
                // suppressed and the list is closed.
                bool uiBusy = Ui.Open || Keys.Capturing != null || Keys.Typing();
                UpdateHover(uiBusy);
                HandleKey(uiBusy);
                if (uiBusy && ListOpen) CloseList();
                // Read before the list takes its click: the list is open only while nothing is
                // locked, so a target it selects gets the panel's input from the next frame.
                var s = LockedState;
                // The list consumes its clicks here, and the game keys in _panelBlock are disabled
                // for 0.1 s, renewed each frame the list stays open.
                if (ListOpen && !uiBusy) { Ui.WatchdogListInput(); if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _panelBlock); }

                if (s != null && !uiBusy)
                {
                    // The locked target's menu reads its input, and the same game keys are
                    // blocked, but only while the UI is not busy.
                    Ui.WatchdogPanelInput(s);
                    if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _panelBlock);
                }
            }
            // Only the host turns toggles into effects and runs queued heals; a client only
            // mirrors its toggles to the host.
            if (IsHost) { TickStates(); TickHeals(); }
            else ClientRemoteTick();
        }

        static void ClearAll()
        {
            // An operator client sends a final all-zero sync for each state with a feature on, so
            // the host turns the effects off as well, then releases locally.
            foreach (var s in _states.Values.ToList())
            {
                if (RemoteOperator && s.AnyFeature)
                {
                    int m = MasterActor();
                    // Same payload layout as SendRemote, with flags 0 and an empty lock key.
                    if (m != 0) PhotonNetwork.RaiseEvent(EvSync,
                        new object[] { s.Key, 0, "", s.PsiDist, s.Price, s.OrigPrice },
                        new RaiseEventOptions { TargetActors = new[] { m } }, ExitGames.Client.Photon.SendOptions.SendReliable);
                }
                Release(s);
            }
            _states.Clear();
            _candMap.Clear();
            _cands.Clear();
            _viewKey = null;
            _claimHeld = false;
        }

        // =============================== 候选目标 ===============================

        static void RefreshCands()
        {
            // Collects every key seen in this pass; _candMap entries missing from it are removed
            // at the end.
            var alive = new HashSet<string>();
            _cands.Clear();

            // Enemies without a health component are always listed; enemies with health are
            // skipped once dead.
            foreach (var e in SpawnedEnemies())
                if (!e.Enemy.HasHealth || !e.Enemy.Health.dead)
                    Add(alive, "e:" + NetId(e).ToString(), WdKind.Enemy, Names.Enemy(e), e, null, null);

            foreach (var p in Players())
            {
                // The local player and players without a resolvable sid are never candidates.
                if (!p || p.isLocal) continue;
                var sid = Net.SidOf(p);
                if (string.IsNullOrEmpty(sid)) continue;
                // 死掉的玩家只在还有头的时候列为亡魂
                if (p.deadSet)
                {
                    // A dead player is listed as a Head under the same "p:" key only while the
                    // death head exists, so a state can carry over from the living player.
                    if (p.playerDeathHead) Add(alive, "p:" + sid, WdKind.Head, p.playerName, null, p, null);
                    continue;
                }
                // Living players are filtered by Net.CanTarget for the local sid; dead heads skip
                // this permission check.
                if (!Net.CanTarget(Net.MySid, sid)) continue;
                Add(alive, "p:" + sid, WdKind.Player, p.playerName, null, p, null);
            }

            // Valuables must have a grab object and be active; the display name comes from the
            // game object name.
            foreach (var v in Valuables())
                if (v && v.physGrabObject && v.gameObject.activeInHierarchy)
                    Add(alive, "v:" + NetId(v).ToString(), WdKind.Valuable, Names.ValuableOf(v.gameObject.name), null, null, v);

            // The key list is copied before removal because _candMap cannot change while it is
            // being enumerated.
            foreach (var k in _candMap.Keys.Where(k => !alive.Contains(k)).ToList()) _candMap.Remove(k);
        }

        // 当前场上已生成的怪物。主机直接用 Admin 的表；房客用场景里已生成的。
        internal static List<EnemyParent> SpawnedEnemies()
        {
            // The host uses Admin's list; a client keeps only scene enemies that have an Enemy
            // component, are spawned and are active.
            if (IsHost) return Admin.LevelEnemies();
            var list = new List<EnemyParent>();
            foreach (var e in UnityEngine.Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
                if (e && e.Enemy && e.Spawned && e.gameObject.activeInHierarchy) list.Add(e);
            return list;
        }

        static void Add(HashSet<string> alive, string key, WdKind kind, string name, EnemyParent ep, PlayerAvatar p, ValuableObject vo)
        {
            alive.Add(key);
            WdCand c;
            // A new WdCand replaces the old one when the kind changed, for example player to head.
            // Otherwise the same object is updated in place.
            if (!_candMap.TryGetValue(key, out c) || c.Kind != kind) { c = new WdCand { Key = key }; _candMap[key] = c; }
            c.Kind = kind; c.Name = name; c.Enemy = ep; c.Player = p; c.Val = vo;
            _cands.Add(c);
        }

        // 准星射线：优先第三人称的准星，其次镜头正前方
        internal static bool AimRay(out Ray ray)
        {
            // Third-person aim is tried first, then the game camera's forward ray; false only when
            // neither exists.
            if (ThirdPerson.AimRay(out ray)) return true;
            var cam = Esp.GameCam();
            if (!cam) { ray = default(Ray); return false; }
            ray = new Ray(cam.transform.position, cam.transform.forward);
            return true;
        }

        // 远程操作员 2 秒内发来过准星就用他的，否则用自己的
        static bool AimRay(WdState s, out Ray ray)
        {
            // The operator's aim is used only if input arrived within 2 s and the direction is not
            // near zero. After that the host's own crosshair drives the target.
            if (s != null && s.Remote != null && Time.time - s.RAt < 2f && s.RAimD.sqrMagnitude > 0.01f)
            {
                ray = new Ray(s.RAimO, s.RAimD.normalized);
                return true;
            }
            return AimRay(out ray);
        }

        // 候选列表过期或为空时立刻刷新一次
        internal static void EnsureCands()
        {
            // Also refreshes immediately when the list is empty, which covers the first use before
            // Tick has run.
            if (Time.time >= _nextCands || _cands.Count == 0) { _nextCands = Time.time + 0.4f; RefreshCands(); }
        }

        internal static IEnumerable<WdCand> AllCands() { return _cands; }

        /// <summary>
        /// Scores each candidate by where the ray enters its box, grown by 0.2 m plus 1.2 % of the
        /// distance. A target 20 m away gets 0.44 m of extra margin on each side.
        /// </summary>
        internal static WdCand Pick(List<WdCand> list, Ray ray)
        {
            float maxD = Range.Value;
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            float best = float.MaxValue;
            WdCand bestC = null;
            foreach (var c in list)
            {
                // Heads are listed but can never be picked here.
                if (c.Kind == WdKind.Head) continue; // 亡魂不参与
                var to = c.Pos() - ray.origin;
                float dist = to.magnitude;
                // Quick rejects: the centre is beyond range plus 6 m, or it is more than 3 m away
                // and more than about 53° off the ray (dot below 0.6).
                if (dist > maxD + 6f) continue;
                if (dist > 3f && Vector3.Dot(to / dist, ray.direction) < 0.6f) continue;
                var b = c.Box();
                b.Expand(0.2f + dist * 0.012f);
                float tt;
                // A ray origin inside the box counts as distance 0, so a target the viewer stands
                // inside wins.
                if (b.Contains(ray.origin)) tt = 0f;
                else if (!b.IntersectRay(ray, out tt)) continue;
                // The nearest box entry wins; entries beyond Range, or no nearer than the current
                // best, are skipped.
                if (tt > maxD || tt >= best) continue;
                RaycastHit h;
                // A vision-obstructing hit up to 0.25 m short of the box entry means a wall is in
                // between; entries within 0.5 m skip this test.
                if (tt > 0.5f && Physics.Raycast(ray.origin, ray.direction, out h, tt - 0.25f, mask, QueryTriggerInteraction.Ignore)) continue;
                // The hit distance is stored on the candidate for display.
                c.Dist = tt;
                best = tt;
                bestC = c;
            }
            return bestC;
        }

        static void UpdateHover(bool uiBusy)
        {
            // Same scoring as Pick, except heads are not excluded. Hover stays null while the UI
            // is busy, something is locked, the list is open or there is no aim ray.
            Hover = null;
            Ray ray;
            if (uiBusy || Locked != null || ListOpen || !AimRay(out ray)) return;
            float maxD = Range.Value;
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            float best = float.MaxValue;
            foreach (var c in _cands)
            {
                var to = c.Pos() - ray.origin;
                float dist = to.magnitude;
                if (dist > maxD + 6f) continue;
                if (dist > 3f && Vector3.Dot(to / dist, ray.direction) < 0.6f) continue;
                var b = c.Box();
                b.Expand(0.2f + dist * 0.012f);
                float tt;
                if (b.Contains(ray.origin)) tt = 0f;
                else if (!b.IntersectRay(ray, out tt)) continue;
                if (tt > maxD || tt >= best) continue;
                RaycastHit h;
                if (tt > 0.5f && Physics.Raycast(ray.origin, ray.direction, out h, tt - 0.25f, mask, QueryTriggerInteraction.Ignore)) continue;
                c.Dist = tt;
                best = tt;
                Hover = c;
            }
        }

        static void HandleKey(bool uiBusy)
        {
            // 已启用列表快捷键
            var lk = ListKey.Value;
            // The list key is ignored when it equals the lock key or the UI is busy; a handled
            // press marks the key as claimed until release.
            if (lk != KeyCode.None && !uiBusy && Input.GetKeyDown(lk) && lk != Key.Value)
            {
                _claimHeld = true;
                if (ListOpen) { CloseList(); return; }
                // 念力控制开着时不打开清单
                if (PsiActive() == null) OpenList();
                return;
            }

            var k = Key.Value;
            // With the lock key unset or the UI busy, any claim is dropped at once.
            if (k == KeyCode.None || uiBusy) { _claimHeld = false; return; }
            // A claim lasts only while the key is held; the first frame it is up clears it.
            if (!Input.GetKey(k)) _claimHeld = false;
            if (!Input.GetKeyDown(k)) return;

            // 念力控制开着时再按一次就是取消，并回到它的菜单
            var psi = PsiActive();
            // Each press does exactly one thing, in priority order: stop psi, close the list,
            // unlock, lock the hovered target.
            if (psi != null)
            {
                _claimHeld = true;
                var key = psi.Key;
                PsiStop(psi);
                // Stopping psi unlocked the menu, so selecting the key reopens that target's menu.
                Select(key);
                return;
            }
            if (ListOpen) { _claimHeld = true; CloseList(); return; }
            // 已经锁定了就取消
            if (Locked != null) { _claimHeld = true; Unlock(); return; }
            if (Hover != null) { _claimHeld = true; Select(Hover.Key); }
        }

        // =============================== 状态维护 ===============================

        static bool Gone(WdState s)
        {
            // An enemy is gone when destroyed, missing its Enemy or dead. A valuable is gone when
            // destroyed, without a grab object or inactive. Players and heads are gone when no
            // player matches the sid, or the player is dead with no head left.
            switch (s.Kind)
            {
                case WdKind.Enemy: return !s.Enemy || !s.Enemy.Enemy || (s.Enemy.Enemy.HasHealth && s.Enemy.Enemy.Health.dead);
                case WdKind.Valuable: return !s.Val || !s.Val.physGrabObject || !s.Val.gameObject.activeInHierarchy;
                default:
                    // The two-character "p:" prefix is stripped to get the sid.
                    var p = PlayerBySid(s.Key.Substring(2));
                    return !p || (p.deadSet && !p.playerDeathHead);
            }
        }

        static void TickStates()
        {
            // Both flags count only locally owned states, so a remote operator's driving never
            // blocks the host's own keys.
            bool anyCtrlDir = false, anyPsi = false;
            foreach (var s in _states.Values.ToList())
            {
                // Gone targets are released before removal, so no applied effect is left behind.
                if (Gone(s))
                {
                    Release(s);
                    _states.Remove(s.Key);
                    if (Locked == s.Key) Unlock();
                    continue;
                }
                // 远程来源已离开或不再是操作员就收掉
                if (s.Remote != null && (!Net.Multiplayer || Net.PlayerBySid(s.Remote) == null
                    || Net.RoleOf(s.Remote) < Role.CoOwner)) { Release(s); _states.Remove(s.Key); continue; }
                // 远程输入超时就停掉方向 / 视角 / 念力
                if (s.Remote != null && (s.CtrlDir || s.CtrlView || s.Psi) && Time.time - s.RAt > 2.5f) { s.CtrlDir = s.CtrlView = s.Psi = false; }
                // Each kind has its own tick; direction and view control both count toward
                // blocking the interact keys.
                if (s.Kind == WdKind.Enemy) { EnemyTick(s); if (s.Remote == null) anyCtrlDir = anyCtrlDir || s.CtrlDir || s.CtrlView; }
                else if (s.Kind == WdKind.Valuable) ValuableTick(s);
                else PlayerTick(s);
                // Any locally owned psi hold blocks grab, push and pull below.
                if (s.Remote == null && s.Psi) anyPsi = true;

                // A state is dropped only when every toggle is off and nothing it applied is still
                // in effect. That covers price, freezes, hurt overrides, paused AI, agent speed
                // and driving. The valuable protection window must also have ended, and the state
                // must not be the open menu.
                if (!s.AnyFeature && s.InvUntil < Time.time && !s.PriceApplied && !s.VFrozenApplied && !s.PFrozenApplied && !s.HurtOff && s.Paused.Count == 0 && !s.SpeedMod && !s.Driving && Locked != s.Key)
                    _states.Remove(s.Key);
            }
            // The 0.1 s block is renewed every tick, so it lifts about 0.1 s after the last local
            // control ends.
            if (anyCtrlDir && InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _interact);
            if (anyPsi && InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _psiBlock);
        }

        /// <summary>
        /// Compact text of every synced field, used by ClientRemoteTick to detect changes. Freeze
        /// alone with no lock, PsiDist 7 and prices 0 gives "1000000000|-|70|0|0".
        /// </summary>
        static string SigOf(WdState s)
        {
            return (s.Freeze ? "1" : "0") + (s.Blind ? "1" : "0") + (s.Invincible ? "1" : "0") + (s.Tame ? "1" : "0")
                + (s.CtrlDir ? "1" : "0") + (s.CtrlView ? "1" : "0") + (s.Psi ? "1" : "0") + (s.PFreeze ? "1" : "0") + (s.VFreeze ? "1" : "0")
                + (s.PriceOn ? "1" : "0") + "|" + (s.Lock ?? "-") + "|" + Mathf.RoundToInt(s.PsiDist * 10).ToString()
                + "|" + Mathf.RoundToInt(s.Price).ToString() + "|" + Mathf.RoundToInt(s.OrigPrice).ToString();
        }

        /// <summary>
        /// Any of the three freeze fields sets the single freeze bit. Blind plus Tame gives 2|8 =
        /// 10.
        /// </summary>
        static int FlagsOf(WdState s)
        {
            int f = 0;
            if (s.Freeze || s.PFreeze || s.VFreeze) f |= FFreeze;
            if (s.Blind) f |= FBlind;
            if (s.Invincible) f |= FInv;
            if (s.Tame) f |= FTame;
            if (s.CtrlDir) f |= FCtrlDir;
            if (s.CtrlView) f |= FCtrlView;
            if (s.Psi) f |= FPsi;
            if (s.PriceOn) f |= FPrice;
            return f;
        }

        /// <summary>
        /// 0 when no master client is known; senders skip sending in that case.
        /// </summary>
        static int MasterActor()
        {
            var m = PhotonNetwork.MasterClient;
            return m != null ? m.ActorNumber : 0;
        }

        // 房客把开关状态发给房主
        static void SendRemote(WdState s)
        {
            // Sent reliably to the master client only; the host ignores it unless it comes from an
            // operator.
            int m = MasterActor();
            if (m == 0) return;
            PhotonNetwork.RaiseEvent(EvSync,
                new object[] { s.Key, FlagsOf(s), s.Lock ?? "", s.PsiDist, s.Price, s.OrigPrice },
                new RaiseEventOptions { TargetActors = new[] { m } }, ExitGames.Client.Photon.SendOptions.SendReliable);
        }

        // 方向 / 视角 / 念力开着时把准星和方向输入发给房主（不可靠发送）
        static void SendRemoteInput(WdState s, Ray ray, Vector3 move, bool boost)
        {
            // Sent unreliably because a fresh copy follows up to 15 times per second while any
            // control is on.
            int m = MasterActor();
            if (m == 0) return;
            PhotonNetwork.RaiseEvent(EvInput,
                new object[] { s.Key, ray.origin, ray.direction, move, boost, s.PsiDist },
                new RaiseEventOptions { TargetActors = new[] { m } }, ExitGames.Client.Photon.SendOptions.SendUnreliable);
        }

        // 房客每帧：同步开关状态，有方向 / 视角 / 念力开关时把准星 + 方向输入发给房主。
        static void ClientRemoteTick()
        {
            // Only a non-master client in multiplayer runs this. If the host's version is known to
            // be too old, nothing is synced and a toast repeats every 30 s.
            if (!RemoteOperator) return;
            if (!RemoteSupported)
            {
                if (Time.unscaledTime >= _nextVerToast)
                {
                    _nextVerToast = Time.unscaledTime + 30f;
                    Ui.Toast(RemoteBlockReason + L.T("：看门狗的远程功能不会生效，请让主机更新到最新版本"));
                }
                return;
            }
            bool anyInput = false;
            foreach (var cand in _states.Values.ToList())
            {
                var s = cand;
                // A client drops gone targets without Release, since the effects themselves run on
                // the host.
                if (Gone(s)) { _states.Remove(s.Key); if (Locked == s.Key) Unlock(); continue; }
                // 所有开关都关了、而且房主已经收到了这个状态 → 本地也收掉
                if (!s.AnyFeature && s.RSig != null && SigOf(s) == s.RSig && Locked != s.Key && ListTarget != s.Key)
                {
                    _states.Remove(s.Key);
                    continue;
                }
                // 状态变了立刻送、没变就按 2 秒一次兜底
                var sig = SigOf(s);
                // A change is sent at most once per 0.1 s, and an unchanged state is resent every
                // 2 s. Each send refreshes the host's remote timestamp.
                if ((sig != s.RSig && Time.unscaledTime > s.RSyncAt + 0.1f) || Time.unscaledTime > s.RSyncAt + 2f)
                { s.RSig = sig; s.RSyncAt = Time.unscaledTime; SendRemote(s); }
                // 视角控制的镜头在本机推
                if (s.CtrlView && s.Kind == WdKind.Enemy && s.Enemy && s.Enemy.Enemy && s.Enemy.Spawned)
                { ViewCamera(s, s.Enemy.Enemy); ViewKeys(s); }
                // The mouse wheel adjusts the psi distance locally by 12 % of the current
                // distance, clamped to 0.5–3 m, within 1.5–45 m. At 10 m one notch gives 11.2 m;
                // at 2 m the step is 0.5, giving 2.5.
                if (s.Psi)
                {
                    float sc = Input.mouseScrollDelta.y;
                    if (Mathf.Abs(sc) > 0.01f) { float st = Mathf.Clamp(s.PsiDist * 0.12f, 0.5f, 3f); s.PsiDist = Mathf.Clamp(s.PsiDist + Mathf.Sign(sc) * st, 1.5f, 45f); }
                    if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _psiBlock);
                }
                if (s.CtrlDir || s.CtrlView || s.Psi) anyInput = true;
            }
            // Input goes out at most 15 times per second, and only while some state needs aim or
            // movement.
            if (!anyInput || Time.unscaledTime < _nextRemoteInput) return;
            Ray ray;
            if (!AimRay(out ray)) return;
            _nextRemoteInput = Time.unscaledTime + 1f / 15f;
            // Arrow keys or keypad 8/2/4/6, relative to the camera's flattened forward, for
            // direction control.
            var move = ReadDir(Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.Keypad8),
                Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.Keypad2),
                Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.Keypad4),
                Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.Keypad6));
            // 方向控制用方向键、视角控制用 WASD
            var viewMove = ReadDir(Input.GetKey(KeyCode.W), Input.GetKey(KeyCode.S),
                Input.GetKey(KeyCode.A), Input.GetKey(KeyCode.D));
            // Either shift key doubles the host-side driving speed.
            bool boost = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            // Every controlled state gets the same aim ray; direction control gets the arrow
            // vector, and view and psi get the WASD vector.
            foreach (WdState s in _states.Values)
                if (s.CtrlDir || s.CtrlView || s.Psi)
                    SendRemoteInput(s, ray, s.CtrlDir ? move : viewMove, boost);
        }

        // =============================== 远程开关的同步收发 ===============================

        // 本机玩家被看门狗冻结或念力托住时的处理
        internal static void LocalEffectTick()
        {
            // Runs for this machine's own avatar. It reads the watchdog freeze and psi deadlines
            // and the psi target position kept in Net.
            var me = PlayerAvatar.instance;
            bool fr = Net.LocalWdFreeze && Time.time < Net.LocalWdFreezeUntil;
            bool pu = Time.time < Net.LocalWdPsiUntil;
            // Does nothing unless one of the two is active and the avatar is alive with a tumble
            // component.
            if (!(fr || pu) || !me || me.deadSet || !me.tumble) return;
            var tb = me.tumble;
            // Keeps the avatar tumbling; both effects move the tumble physics object instead of
            // the walking body.
            tb.OverrideTumbleHold(1f);
            if (!tb.isTumbling) tb.TumbleSet(true, false, false);
            var po = tb.physGrabObject;
            if (!po || !po.rb) return;
            if (pu)
            {
                // Psi takes priority over freeze: gravity is lifted and velocity is steered like
                // PsiPush; freeze only holds the object kinematic.
                po.OverrideZeroGravity(0.2f);
                var rb = po.rb;
                if (!rb.isKinematic)
                {
                    // Desired speed is six times the offset, capped at 25 m/s. A target 2 m away
                    // asks for 12 m/s, and the cap applies beyond about 4.17 m.
                    var want = Vector3.ClampMagnitude((Net.LocalWdPsiPos - rb.position) * 6f, 25f);
                    rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, want, 1f - Mathf.Exp(-14f * Time.deltaTime));
                    rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 1f - Mathf.Exp(-10f * Time.deltaTime));
                }
            }
            else po.OverrideKinematic(0.3f);
        }

        // 房客信上的目标键 → 本机表里的条目（按 steamID / PhotonView ID / InstanceID 对一下）
        internal static string ResolveKey(string key)
        {
            // Keys from an operator can carry IDs that differ here. A known key or an empty one is
            // returned unchanged.
            if (string.IsNullOrEmpty(key) || _candMap.ContainsKey(key)) return key;
            // An empty candidate list forces one refresh before matching.
            if (_cands.Count == 0) { RefreshCands(); if (_candMap.ContainsKey(key)) return key; }
            // Keys shorter than three characters cannot hold a prefix and an ID, so they pass
            // through unchanged.
            if (key.Length < 3) return key;
            var pre = key.Substring(0, 2);
            var id = key.Substring(2);
            foreach (var c in _cands)
            {
                // Players match by sid or raw steamID; enemies and valuables match by NetId or
                // instance ID.
                if (pre == "p:")
                {
                    if (c.Kind != WdKind.Player && c.Kind != WdKind.Head) continue;
                    var p = c.Player;
                    if (p && (Net.SidOf(p) == id || p.steamID == id)) return c.Key;
                }
                else if (pre == "e:")
                {
                    if (c.Kind != WdKind.Enemy || !c.Enemy) continue;
                    if (NetId(c.Enemy).ToString() == id || c.Enemy.GetInstanceID().ToString() == id) return c.Key;
                }
                else if (pre == "v:" && c.Kind == WdKind.Valuable && c.Val)
                {
                    if (NetId(c.Val).ToString() == id || c.Val.GetInstanceID().ToString() == id) return c.Key;
                }
            }
            return key;
        }

        // 房客送来的数字一律检查（NaN / 巨值不要）
        static bool Finite(Vector3 v)
        {
            // Rejects NaN, infinities and any component whose magnitude reaches 10000.
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z)
                && Mathf.Abs(v.x) < 10000f && Mathf.Abs(v.y) < 10000f && Mathf.Abs(v.z) < 10000f;
        }

        static float Num(object o, float def, float min, float max)
        {
            // Non-float or non-finite values give the default; others are clamped. Num(100f, 7f,
            // 1.5f, 45f) returns 45.
            if (!(o is float)) return def;
            float v = (float)o;
            if (float.IsNaN(v) || float.IsInfinity(v)) return def;
            return Mathf.Clamp(v, min, max);
        }

        internal static void OnRemoteEvent(ExitGames.Client.Photon.EventData ev)
        {
            // Only the host acts on these events, and only inside a room.
            if (!IsHost || !Net.InRoom) return;
            var from = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender);
            if (from == null || from.IsLocal) return;
            // 发送者的 steamID 要和他的玩家对得上，且是操作员
            var sid = Net.SidOf(from);
            var av = Net.AvatarOf(from);
            // The sid comes from the player, falling back to the avatar's steamID; a mismatch
            // between the two rejects the event.
            if (string.IsNullOrEmpty(sid) && av) sid = av.steamID;
            if (string.IsNullOrEmpty(sid) || (av && !string.IsNullOrEmpty(av.steamID) && av.steamID != sid)) return;
            // The sender must rank at or above CoOwner.
            if (Net.RoleOf(sid) < Role.CoOwner) return;

            var a = ev.CustomData as object[];
            // Shape checks before anything is read: 2–8 elements and a string key of at most 24
            // characters.
            if (a == null || a.Length < 2 || a.Length > 8 || !(a[0] is string) || ((string)a[0]).Length > 24) return;
            var key = ResolveKey((string)a[0]);
            if (ev.Code == EvSync) ApplyRemoteSync(sid, key, a);
            else if (ev.Code == EvInput) ApplyRemoteInput(sid, key, a);
        }

        static void ApplyRemoteSync(string actor, string key, object[] a)
        {
            // Unknown targets are ignored, so a sync for a key with no candidate creates nothing.
            var c = FindCand(key);
            if (c == null) return;
            // 玩家目标要有权限
            if (c.Kind == WdKind.Player && !Net.CanTarget(actor, key.Substring(2))) return;
            // A non-int flags value counts as all off.
            int flags = a[1] is int ? (int)a[1] : 0;
            var lockKey = a.Length > 2 ? a[2] as string : null;
            // A lock key naming a player the sender may not target is dropped.
            if (!string.IsNullOrEmpty(lockKey)) lockKey = ResolveKey(lockKey);
            if (lockKey != null && lockKey.StartsWith("p:") && !Net.CanTarget(actor, lockKey.Substring(2))) lockKey = null;
            // NaN / ±Infinity 不合法 —— 一律钳成中性值
            float psiDist = a.Length > 3 ? Num(a[3], 7f, 1.5f, 45f) : 7f;
            float price = a.Length > 4 ? Num(a[4], 0f, 0f, 1000000f) : 0f;
            float origPrice = a.Length > 5 ? Num(a[5], 0f, 0f, 1000000f) : 0f;
            if (lockKey != null && lockKey.Length > 24) lockKey = null;
            if (flags == 0 && string.IsNullOrEmpty(lockKey) && !_states.ContainsKey(key)) return; // 全关 → 不认空包
            var s = GetState(c);
            bool oldPsi = s.Psi;
            // The state now belongs to this sender; a local toggle through SetPsi or SetControl
            // takes ownership back.
            s.Remote = actor;
            s.RAt = Time.time;
            bool fz = (flags & FFreeze) != 0;
            // The shared freeze bit goes to the field that matches the target's kind, and the
            // other two are cleared.
            s.Freeze = c.Kind == WdKind.Enemy && fz;
            s.PFreeze = (c.Kind == WdKind.Player || c.Kind == WdKind.Head) && fz;
            s.VFreeze = c.Kind == WdKind.Valuable && fz;
            s.Blind = (flags & FBlind) != 0;
            s.Invincible = (flags & FInv) != 0;
            s.Tame = (flags & FTame) != 0;
            s.CtrlDir = (flags & FCtrlDir) != 0;
            s.CtrlView = (flags & FCtrlView) != 0;
            s.Psi = (flags & FPsi) != 0;
            s.Lock = string.IsNullOrEmpty(lockKey) ? null : lockKey;
            if (s.Psi)
            {
                // Clamped again to the same 1.5–45 m range the client uses.
                s.PsiDist = Mathf.Clamp(psiDist, 1.5f, 45f);
                // Starting psi stops every other psi hold, keeping at most one psi target across
                // all states.
                if (!oldPsi) foreach (var x in _states.Values.ToList()) if (x != s && x.Psi) PsiStop(x);
            }
            if (s.CtrlView)
            {
                // View control is exclusive; every other state loses it and this key claims
                // _viewKey.
                foreach (var x in _states.Values) if (x != s) x.CtrlView = false;
                _viewKey = s.Key;
            }
            if (s.Kind == WdKind.Valuable)
            {
                bool pon = (flags & FPrice) != 0;
                // The original price is captured only on the off-to-on transition, from the
                // payload if positive, else the current value. Price is clamped to at least 100.
                if (pon && !s.PriceOn) s.OrigPrice = origPrice > 0 ? origPrice : (s.Val ? s.Val.dollarValueCurrent : 0f);
                s.PriceOn = pon;
                if (pon) s.Price = Mathf.Clamp(price, 100f, 1000000f);
            }
        }

        static void ApplyRemoteInput(string actor, string key, object[] a)
        {
            WdState s;
            // Input applies only to a state whose Remote equals the sender, so one operator cannot
            // drive another's target.
            if (!_states.TryGetValue(key, out s) || s.Remote != actor) return;
            if (a[1] is Vector3 && a[2] is Vector3)
            {
                var o = (Vector3)a[1];
                var d = (Vector3)a[2];
                // NaN / Infinity / 巨大值不要
                if (Finite(o) && Finite(d)) { s.RAimO = o; s.RAimD = d; }
            }
            if (a.Length > 3 && a[3] is Vector3)
            {
                var mv = (Vector3)a[3];
                if (Finite(mv))
                    // 超过单位长度的先收到单位长度
                    s.RMove = mv.sqrMagnitude > 1.01f ? mv.normalized : mv;
            }
            // Missing or mistyped fields keep the previous value.
            if (a.Length > 4 && a[4] is bool) s.RBoost = (bool)a[4];
            if (a.Length > 5) s.PsiDist = Num(a[5], s.PsiDist, 1.5f, 45f);
            // The timestamp keeps remote aim valid for 2 s and remote controls alive for 2.5 s.
            s.RAt = Time.time;
        }

        // 统一收场
        static void Release(WdState s)
        {
            // A client only clears its local control flags and view claim; the host owns every
            // effect.
            if (!IsHost) { s.Psi = s.CtrlDir = s.CtrlView = false; if (_viewKey == s.Key) _viewKey = null; return; }
            // Host order: stop psi, re-enable paused AI, reset the agent speed, restore hurt
            // colliders and the original price. Then unfreeze the valuable, unfreeze the player,
            // end driving and drop view control.
            PsiStop(s);
            Unpossess(s);
            if (s.Kind == WdKind.Enemy && s.Enemy && s.Enemy.Enemy) ReleaseAgent(s, s.Enemy.Enemy);
            RestoreHurt(s);
            // Restores the price captured when the price toggle was turned on.
            if (s.PriceApplied && s.Val) SetPrice(s.Val, s.OrigPrice);
            s.PriceApplied = false;
            s.PriceOn = false;
            if (s.VFrozenApplied && s.Val && s.Val.physGrabObject)
            {
                s.Val.physGrabObject.OverrideKinematic(0f);
                s.Val.physGrabObject.OverrideGrabDisable(0f);
            }
            s.VFrozenApplied = false;
            if (s.PFrozenApplied)
            {
                var p = PlayerBySid(s.Key.Substring(2));
                // A frozen player leaves tumble only if none of Admin's tumble-based effect sets
                // holds their sid.
                if (p && p.tumble && !(Admin.TumbleLoop.Contains(s.Key.Substring(2)) || Admin.PinFront.Contains(s.Key.Substring(2))
                    || Admin.FxTranq.Contains(s.Key.Substring(2)) || Admin.FxRoll.Contains(s.Key.Substring(2)) || Admin.FxZap.Contains(s.Key.Substring(2))))
                { p.tumble.tumbleOverrideTimer = 0f; p.tumble.TumbleSet(false, false, false); }
            }
            s.PFrozenApplied = false;
            s.PFreeze = false;
            if (s.Driving && s.Enemy && s.Enemy.Enemy) EndDrive(s, s.Enemy.Enemy);
            s.CtrlView = false;
            if (_viewKey == s.Key) _viewKey = null;
        }

        // =============================== 怪物控制 ===============================

        static void EnemyTick(WdState s)
        {
            // Called from TickStates after Gone has passed, so the enemy component exists.
            var ep = s.Enemy;
            var en = ep.Enemy;

            // 无敌：血量不满就补满
            if (s.Invincible && en.HasHealth && !en.Health.dead && en.Health.healthCurrent < en.Health.health && Time.time >= s.NextHeal)
            {
                s.NextHeal = Time.time + 0.5f;
                en.Health.healthCurrent = en.Health.health;
            }

            if (en.HasHealth && en.Health.dead)
            {
                // 死了就全部收场
                Release(s);
                // Release leaves the toggle fields set, so they are cleared here to keep them from
                // being applied again.
                s.Freeze = s.Blind = s.CtrlDir = s.Tame = false;
                s.Lock = null;
                if (Locked == s.Key) Unlock();
                return;
            }

            // 不需要接管或被冻结时把 AI 还回去
            if (s.Paused.Count > 0 && (!TakesOver(s) || s.Freeze)) Unpossess(s);
            // Agent speed returns to default once neither lock nor tame still uses the modified
            // agent.
            if (s.SpeedMod && s.Lock == null && !s.Tame) ReleaseAgent(s, en);

            if (!ep.Spawned) return;

            // With no enemy toggle on, per AnyEnemy, only the hurt colliders are restored.
            if (!s.AnyEnemy) { RestoreHurt(s); return; }

            // Heavier calls run on a 0.2 s cadence shared through NextSlow.
            bool pace = Time.time >= s.NextSlow;
            if (pace)
            {
                s.NextSlow = Time.time + 0.2f;
                ep.SpawnedTimerPause(2f);  // 生命期计时保持暂停
                if (s.Driving && !s.CtrlDir && !s.CtrlView && !s.Tame && s.Lock == null) EndDrive(s, en);
            }

            // Takeover means AI components are disabled while direction, view, psi or tame is on
            // and freeze is off.
            bool takeOver = TakesOver(s) && !s.Freeze;
            if (takeOver) Possess(s, en);
            else if (s.Paused.Count > 0) Unpossess(s);

            PlayerAvatar target = null;
            EnemyParent lockedEnemy = null;
            // The lock target is resolved every tick; a dead, disabled or missing target clears
            // the lock.
            if (s.Lock != null)
            {
                if (s.Lock.StartsWith("p:"))
                {
                    target = PlayerBySid(s.Lock.Substring(2));
                    if (!target || target.deadSet || target.isDisabled) { s.Lock = null; target = null; }
                }
                else
                {
                    lockedEnemy = EnemyByKey(s.Lock);
                    if (!lockedEnemy || !lockedEnemy.Enemy || (lockedEnemy.Enemy.HasHealth && lockedEnemy.Enemy.Health.dead))
                    { s.Lock = null; lockedEnemy = null; }
                }
            }
            bool driving = s.CtrlDir || s.CtrlView;
            // View control is dropped when another target owns _viewKey.
            if (s.CtrlView && !ViewAllowed(s)) s.CtrlView = false;

            // Freeze overrides every other toggle: a 0.6 s freeze and agent stop, renewed every
            // 0.2 s.
            if (s.Freeze)
            {
                if (pace) { en.Freeze(0.6f); if (en.HasNavMeshAgent) en.NavMeshAgent.Stop(0.6f); }
                if (s.Blind && pace) Blind(en);
                // While frozen, the enemy stops hurting players only if blind is also on.
                ApplyHurt(s, s.Blind);
                return;
            }

            // Driving or psi blinds the enemy every frame and keeps its hurt colliders off
            // players.
            if (driving || s.Psi)
            {
                Blind(en);
                if (s.CtrlView && s.Remote == null) ViewKeys(s);
                ApplyHurt(s, false);
                return;
            }

            // A locked player is force-chased each pace tick, and melee hits only that player
            // within 3.4 m.
            if (target)
            {
                if (pace) ForceChase(en, target);
                Melee(s, en, 3.4f, only: target);
            }
            else if (lockedEnemy)
            {
                var lp = lockedEnemy.Enemy.transform.position;
                // A locked enemy within 2.8 m takes 35 damage every 0.8 s, pushed away from the
                // attacker with a slight lift.
                if ((lp - BodyOf(en).position).sqrMagnitude < 2.8f * 2.8f && Time.time >= s.NextHit)
                {
                    s.NextHit = Time.time + 0.8f;
                    if (lockedEnemy.Enemy.HasHealth) lockedEnemy.Enemy.Health.Hurt(35, (lp - BodyOf(en).position).normalized + Vector3.up * 0.2f);
                }
            }
            else if (s.Tame) { if (pace) Blind(en); }
            else if (s.Blind && pace) Blind(en);

            // Hurt colliders stay active only while chasing a locked player.
            if (pace) ApplyHurt(s, target != null);
        }

        // 判断组件是不是怪物 AI：EnemyState* 里除了 Stunned / Spawn / Despawn 都算，
        // 其它 Enemy* 组件要带嵌套的 State 类型（动画、头、视觉、音效除外）
        internal static bool IsAi(Behaviour b)
        {
            // Excludes the Enemy and EnemyParent components themselves.
            if (!b) return false;
            if (b is Enemy || b is EnemyParent) return false;
            var t = b.GetType();
            var n = t.Name;
            // "EnemyStateChase" counts as AI, but "EnemyStateStunned", "EnemyStateSpawn" and
            // "EnemyStateDespawn" do not.
            if (n.StartsWith("EnemyState")) return n != "EnemyStateStunned" && n != "EnemyStateSpawn" && n != "EnemyStateDespawn";
            if (!n.StartsWith("Enemy") || n.EndsWith("Anim") || n.Contains("Head") || n.Contains("Visual") || n.Contains("Audio")) return false;
            // Other Enemy* behaviours count only if they declare a nested type named State, public
            // or not.
            return t.GetNestedType("State", BindingFlags.Public | BindingFlags.NonPublic) != null;
        }

        static void Possess(WdState s, Enemy en)
        {
            // Once anything is paused, no more components are collected until Unpossess clears the
            // list.
            if (s.Paused.Count > 0) return;
            foreach (var b in en.GetComponents<Behaviour>())
                if (b.enabled && IsAi(b)) { b.enabled = false; s.Paused.Add(b); }
        }

        static void Unpossess(WdState s)
        {
            // Components destroyed in the meantime are skipped.
            foreach (var b in s.Paused) if (b) b.enabled = true;
            s.Paused.Clear();
            s.HoldSet = false;
        }

        // 需要接管 AI 的开关
        static bool TakesOver(WdState s) { return s.CtrlDir || s.CtrlView || s.Psi || s.Tame; }

        // 同一时刻只有一个目标能占用视角控制
        static bool ViewAllowed(WdState s) { return _viewKey == null || _viewKey == s.Key; }

        /// <summary>
        /// Suppression lasts 0.35 s, and callers renew it. Any chase state is switched back to
        /// roaming.
        /// </summary>
        static void Blind(Enemy en)
        {
            if (en.HasVision) en.Vision.DisableVision(0.35f);
            en.DisableChase(0.35f);
            if (Array.IndexOf(_chaseStates, en.CurrentState) >= 0) en.CurrentState = EnemyState.Roaming;
        }

        // 让怪物去追某个玩家：视觉触发置满 + 目标写进 TargetPlayer，再切到追击状态
        static void ForceChase(Enemy en, PlayerAvatar p)
        {
            // Needs the player's PhotonView, since the enemy's tables are keyed by its view ID.
            if (!p || !p.photonView) return;
            en.DisableChaseTimer = 0f;
            int id = p.photonView.ViewID;
            if (en.HasVision)
            {
                en.Vision.DisableTimer = 0f;
                // Marks that player as seen and raises the trigger count to at least the
                // threshold, so vision treats them as spotted.
                en.Vision.VisionTriggered[id] = true;
                int jumpStart;
                en.Vision.VisionsTriggered[id] = Mathf.Max(en.Vision.VisionsTriggered.TryGetValue(id, out jumpStart) ? jumpStart : 0, en.Vision.VisionsToTrigger);
            }
            en.TargetPlayerAvatar = p;
            en.TargetPlayerViewID = id;
            if (en.HasStateChaseBegin) en.StateChaseBegin.TargetPlayer = p;
            // The chase state is entered only from states other than chase, chase-begin, stunned,
            // spawn and despawn.
            var st = en.CurrentState;
            // 已经在追、眩晕、生成或消失中就不切状态
            if (st != EnemyState.Chase && st != EnemyState.ChaseBegin && st != EnemyState.Stunned && st != EnemyState.Spawn && st != EnemyState.Despawn)
                en.CurrentState = en.HasStateChaseBegin ? EnemyState.ChaseBegin : (en.HasStateChase ? EnemyState.Chase : st);
        }

        // 60 米内最近的其他玩家，没有就房主自己
        static PlayerAvatar AttackTarget(Vector3 from)
        {
            // Nearest living, enabled, non-local player within 60 m.
            PlayerAvatar best = null;
            float bestD = 60f * 60f;
            foreach (var p in Players())
                if (p && !p.deadSet && !p.isDisabled && !p.isLocal)
                {
                    var dd = (p.transform.position - from).sqrMagnitude;
                    if (dd < bestD) { bestD = dd; best = p; }
                }
            if (best) return best;
            // With no such player, falls back to the local avatar if it is alive and enabled.
            var me = Admin.Me;
            if (!me || me.deadSet || me.isDisabled) return null;
            return me;
        }

        // max 米内最近的玩家
        static PlayerAvatar NearestPlayer(Vector3 from, float max)
        {
            // Unlike AttackTarget, the local player is included and there is no fallback.
            PlayerAvatar best = null;
            float bestD = max * max;
            foreach (var p in Players())
                if (p && !p.deadSet && !p.isDisabled)
                {
                    var dd = (p.transform.position - from).sqrMagnitude;
                    if (dd < bestD) { bestD = dd; best = p; }
                }
            return best;
        }

        // =============================== 方向控制 / 视角控制 ===============================

        // 相对镜头水平朝向的前后左右
        static Vector3 ReadDir(bool f, bool b, bool l, bool r)
        {
            // Movement is relative to the camera's flattened forward; a near-vertical view falls
            // back to world forward.
            var cam = Esp.GameCam();
            Vector3 fwd = cam ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) : Vector3.forward;
            if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
            fwd.Normalize();
            // Cross(up, forward) gives the camera's right side on the horizontal plane.
            Vector3 rt = Vector3.Cross(Vector3.up, fwd);
            Vector3 want = Vector3.zero;
            if (f) want += fwd;
            if (b) want -= fwd;
            if (r) want += rt;
            if (l) want -= rt;
            // Opposite keys cancel to zero; diagonals are normalized, so forward plus right gives
            // about 0.707 on each axis.
            return want.sqrMagnitude > 0.01f ? want.normalized : Vector3.zero;
        }

        // 怪物移速，限制在 2~6
        static float EnemySpeed(Enemy en)
        {
            // Example: an agent speed of 8 gives 6, and no agent gives 3.
            return Mathf.Clamp(en.HasNavMeshAgent && en.NavMeshAgent.Agent ? en.NavMeshAgent.Agent.speed : 3f, 2f, 6f);
        }

        // 脚下的地面高度 —— NavMesh / 射线；拿不到就按原地高度
        static float GroundY(Vector3 p, float fallback)
        {
            // A NavMesh point within 1.2 m and within 1.5 m of the current height is tried first,
            // then a 3 m ray down from 0.8 m above, then the current height.
            NavMeshHit h;
            if (NavMesh.SamplePosition(p, out h, 1.2f, NavMesh.AllAreas) && Mathf.Abs(h.position.y - fallback) < 1.5f)
                return h.position.y;
            RaycastHit hit;
            if (Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out hit, 3f, SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
                return hit.point.y;
            return fallback;
        }

        // 直接按方向挪动怪物（贴地、不离身体太远），身体和跟随目标一起转向
        static void MoveDir(Enemy en, Vector3 dir, float speed)
        {
            // The agent is disabled for 0.3 s so it does not pull the enemy back while its
            // transform is moved directly.
            if (en.HasNavMeshAgent) en.NavMeshAgent.Disable(0.3f);
            var body = BodyOf(en);
            var cur = en.transform.position;
            var next = cur + dir * speed * Time.deltaTime;
            // Each step snaps to the ground under the next point.
            next.y = GroundY(next, cur.y);
            var lead = next - body.position;
            lead.y = 0f;
            // Keeps the next point within 0.9 m horizontally of the physics body. If the body lags
            // 1.5 m behind, the step is placed 0.9 m from it.
            if (lead.magnitude > 0.9f) next = new Vector3(body.position.x, next.y, body.position.z) + lead.normalized * 0.9f;
            // Vertical change for this step, used to lift the follow target and the body on
            // slopes.
            float climb = next.y - cur.y;
            en.transform.position = next;
            var q = Quaternion.LookRotation(dir, Vector3.up);
            en.transform.rotation = Quaternion.Slerp(en.transform.rotation, q, 1f - Mathf.Exp(-10f * Time.deltaTime));
            if (en.HasRigidbody)
            {
                var r = en.Rigidbody;
                r.IdleSet(0f);
                if (r.followTarget)
                {
                    float fy = r.followTarget.position.y;
                    // A follow target outside the enemy's hierarchy must be lifted by hand; a
                    // child already moves with the transform.
                    if (!r.followTarget.IsChildOf(en.transform)) fy += climb;
                    r.followTarget.position = new Vector3(next.x, fy, next.z);
                    r.OverrideFollowPositionGravityDisable(0.15f);
                    // 上坡时身体落后就往上托一把
                    if (r.rb && !r.rb.isKinematic && climb > 0.05f && r.rb.position.y < fy + r.yOffset - 0.1f)
                    {
                        // Upward speed is at least min(4, 2 + climb × 10). A 0.1 m climb gives 3
                        // m/s.
                        var v = r.rb.linearVelocity;
                        v.y = Mathf.Max(v.y, Mathf.Min(4f, 2f + climb * 10f));
                        r.rb.linearVelocity = v;
                    }
                    r.followTarget.rotation = Quaternion.Slerp(r.followTarget.rotation, q, 1f - Mathf.Exp(-10f * Time.deltaTime));
                }
                // For 0.2 s, following uses at least 4 × 1.8 = 7.2 m/s and a lerp of at least 50.
                r.overrideFollowPositionTimer = 0.2f;
                r.overrideFollowPositionSpeed = Mathf.Max(r.positionSpeedChase, 4f) * 1.8f;
                r.overrideFollowPositionLerp = Mathf.Max(r.positionSpeedLerpChase, 50f);
                r.OverrideFollowRotation(0.2f, Mathf.Max(r.rotationSpeedChase, 3f) * 1.5f);
            }
            // Keeps the chase timer running so the enemy behaves as if chasing.
            en.SetChaseTimer();
        }

        // 近战：够得着的玩家扣血并撞翻（only 不为空时只打这一个）
        static void Melee(WdState s, Enemy en, float reach, PlayerAvatar only = null)
        {
            // The first player in reach takes 20 damage and is knocked 6 m/s sideways and 2 m/s
            // up; the next hit waits 0.9 s.
            if (Time.time < s.NextHit) return;
            var from = BodyOf(en).position;
            foreach (var p in Players())
            {
                if (!p || p.deadSet || p.isDisabled || !p.playerHealth) continue;
                if (only && p != only) continue;
                if ((p.transform.position - from).sqrMagnitude > reach * reach) continue;
                s.NextHit = Time.time + 0.9f;
                var push = p.transform.position - from;
                push.y = 0f;
                push = push.sqrMagnitude > 0.01f ? push.normalized : en.transform.forward;
                p.playerHealth.Hurt(20, true, -1, false);
                // Without a tumble component the player is only hurt, and the loop stops there.
                if (!p.tumble) break;
                p.tumble.TumbleRequest(true, false);
                p.tumble.TumbleForce(push * 6f + Vector3.up * 2f);
                return;
            }
        }

        // 原地把身体朝向目标方向（不动）
        static void FaceDir(Enemy en, Vector3 dir)
        {
            // Only the horizontal part counts; near-zero directions leave the rotation unchanged.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) return;
            var q = Quaternion.LookRotation(dir.normalized, Vector3.up);
            // Smoothing factor 1 − e^(−9·dt); at 60 fps about 0.14 per frame.
            float k = 1f - Mathf.Exp(-9f * Time.deltaTime);
            en.transform.rotation = Quaternion.Slerp(en.transform.rotation, q, k);
            if (en.HasRigidbody)
            {
                var r = en.Rigidbody;
                if (r.followTarget) r.followTarget.rotation = Quaternion.Slerp(r.followTarget.rotation, q, k);
                r.OverrideFollowRotation(0.2f, Mathf.Max(r.rotationSpeedChase, 3f) * 1.5f);
            }
        }

        // 朝行进方向看，没在走就朝目标看
        static void FaceTravel(Enemy en, Vector3 goal)
        {
            // Faces the agent's velocity when it exceeds 0.5 m/s, otherwise the goal.
            var v = en.NavMeshAgent.Agent ? en.NavMeshAgent.Agent.velocity : Vector3.zero;
            v.y = 0f;
            var fwd = v.sqrMagnitude > 0.25f ? v : (goal - BodyOf(en).position);
            FaceDir(en, fwd);
        }

        // 用 NavMeshAgent 走到 goal（速度 × speedMul）
        static void AgentGoto(WdState s, Enemy en, Vector3 goal, float speedMul)
        {
            // Direct driving ends first so the agent is warped back under the body. SpeedMod marks
            // the speed change for ReleaseAgent.
            if (s.Driving) EndDrive(s, en);
            var ag = en.NavMeshAgent;
            ag.Enable();
            ag.Stop(0f);
            s.SpeedMod = true;
            // Example: a default speed of 3.5 at 1.3× gives 4.55; slower agents are raised to 2.5
            // first.
            ag.UpdateAgent(Mathf.Max(ag.DefaultSpeed, 2.5f) * speedMul, Mathf.Max(ag.DefaultAcceleration, 8f) * 1.5f);
            ag.SetDestination(goal);
            FaceTravel(en, goal);
            if (en.HasRigidbody) en.Rigidbody.IdleSet(0f);
            en.SetChaseTimer();
        }

        // 用 NavMesh.CalculatePath 绕障碍物，然后逐段直线走过去，0.35 秒重算一次路径
        static void Steer(WdState s, Enemy en, Vector3 goal, float speed)
        {
            // The path is recomputed every 0.35 s, or at once when the goal moved more than 1 m.
            s.Driving = true;
            var body = BodyOf(en).position;
            if (Time.time >= s.NextPath || (goal - s.PathGoal).sqrMagnitude > 1f)
            {
                s.NextPath = Time.time + 0.35f;
                s.PathGoal = goal;
                var p = new NavMeshPath();
                NavMeshHit a, b;
                if (NavMesh.SamplePosition(body, out a, 3f, NavMesh.AllAreas) && NavMesh.SamplePosition(goal, out b, 4f, NavMesh.AllAreas)
                    && NavMesh.CalculatePath(a.position, b.position, NavMesh.AllAreas, p) && p.corners.Length > 0)
                {
                    s.Corners = p.corners;
                    // Corner 0 is the start point, so walking begins at corner 1 when there is
                    // one.
                    s.CornerIdx = Mathf.Min(1, s.Corners.Length - 1);
                }
                else s.Corners = null;
            }
            // Corners within 0.5 m horizontally are skipped; without a path the enemy heads
            // straight for the goal.
            var target = goal;
            if (s.Corners != null && s.Corners.Length > 0)
            {
                while (s.CornerIdx < s.Corners.Length - 1 && Flat(s.Corners[s.CornerIdx] - body).sqrMagnitude < 0.5f * 0.5f) s.CornerIdx++;
                target = s.Corners[Mathf.Min(s.CornerIdx, s.Corners.Length - 1)];
            }
            var dir = Flat(target - body);
            if (dir.sqrMagnitude > 0.01f) MoveDir(en, dir.normalized, speed);
        }

        static void NavMeshAgentGuard(Enemy en)
        {
            // Re-enables the agent but holds it still for 0.25 s.
            en.NavMeshAgent.Enable();
            en.NavMeshAgent.Stop(0.25f);
        }

        static Vector3 Flat(Vector3 v) { v.y = 0f; return v; }

        // U 退出视角控制
        static void ViewKeys(WdState s)
        {
            // Claims _viewKey on every call; U drops view control and ViewStarted, so the camera
            // re-aims on the next start.
            _viewKey = s.Key;
            if (Input.GetKeyDown(KeyCode.U)) { s.CtrlView = false; s.ViewStarted = false; _viewKey = null; Ui.Toast(L.T("已退出视角控制")); }
        }

        // 优先用刚体本体；拿不到就用 transform
        internal static Transform BodyOf(Enemy en)
        {
            // The rigidbody's transform tracks the visible body; the Enemy transform is only a
            // fallback.
            return en.HasRigidbody && en.Rigidbody ? en.Rigidbody.transform : en.transform;
        }

        internal static void LateTick()
        {
            // Per-frame movement runs on the host only; psi valuables and players are handled
            // before enemies.
            if (_states.Count == 0 || !HostReady) return;
            foreach (WdState s in _states.Values)
            {
                if (s.Psi && s.Kind == WdKind.Valuable) { PsiDriveValuable(s); continue; }
                if (s.Psi && s.Kind == WdKind.Player) { PsiDrivePlayer(s); continue; }
                if (s.Kind != WdKind.Enemy || !s.Enemy || !s.Enemy.Enemy) continue;
                var en = s.Enemy.Enemy;
                // A live enemy is spawned, not dead and not frozen.
                bool live = s.Enemy.Spawned && (!en.HasHealth || !en.Health.dead) && !s.Freeze;
                if (s.Psi && live) { PsiDrive(s, en); continue; }
                // Without a takeover toggle on a live enemy with an agent, view start, driving and
                // psi are all reset.
                if (!(TakesOver(s) && live && en.HasNavMeshAgent)) { s.ViewStarted = false; if (s.Driving) EndDrive(s, en); if (s.Psi) PsiStop(s); continue; }
                // Direct control has priority over lock, and lock over tame.
                if (s.CtrlDir || s.CtrlView) { DriveAgent(s, en); if (s.CtrlView && s.Remote == null) { ViewCamera(s, en); } }  // 远程操作员的镜头在他自己那边推
                else if (s.Lock != null) LockDrive(s, en);
                else if (s.Tame) TameDrive(s, en);
            }
        }

        // 锁定目标的实时位置，读不到返回 false
        static bool LockGoal(WdState s, out Vector3 goal, out float stop)
        {
            // Players stop at 1.6 m and enemies at 2 m; a missing or dead target returns false.
            goal = Vector3.zero;
            stop = 1.6f;
            if (s.Lock == null) return false;
            if (s.Lock.StartsWith("p:"))
            {
                var p = PlayerBySid(s.Lock.Substring(2));
                if (!p || p.deadSet) return false;
                goal = p.transform.position;
                stop = 1.6f;
                return true;
            }
            var en = EnemyByKey(s.Lock);
            if (!en || !en.Enemy) return false;
            goal = en.Enemy.transform.position;
            stop = 2f;  // 怪物 2 米就停（玩家是 1.6）
            return true;
        }

        // 跟到目标身前 stop 米
        static void LockDrive(WdState s, Enemy en)
        {
            Vector3 goal;
            float stop;
            if (!LockGoal(s, out goal, out stop)) return;
            // Beyond the stop distance the agent walks at 1.3×; inside it the enemy stands still
            // facing the target.
            if (Flat(goal - BodyOf(en).position).sqrMagnitude > stop * stop) { AgentGoto(s, en, goal, 1.3f); return; }
            // 到了就原地站着，面朝目标
            HoldStill(en, goal);
        }

        // 锁定了目标但没被接管的怪物持续走向目标
        internal static void LockTick()
        {
            // Locked enemies that are neither taken over nor frozen are pushed toward the lock
            // target whenever this runs.
            if (_states.Count == 0 || !HostReady) return;
            foreach (WdState s in _states.Values)
            {
                if (s.Kind != WdKind.Enemy || s.Lock == null || !s.Enemy || !s.Enemy.Enemy || TakesOver(s) || s.Freeze) continue;
                var en = s.Enemy.Enemy;
                if (!en.HasNavMeshAgent || !s.Enemy.Spawned || (en.HasHealth && en.Health.dead)) continue;
                Vector3 goal;
                float stop;
                if (LockGoal(s, out goal, out stop)) AgentGoto(s, en, goal, 1.3f);
            }
        }

        // NavMeshAgent 的速度恢复默认、清空路径
        static void ReleaseAgent(WdState s, Enemy en)
        {
            // SpeedMod is cleared even when the enemy has no agent.
            s.SpeedMod = false;
            if (!en || !en.HasNavMeshAgent) return;
            var ag = en.NavMeshAgent;
            ag.UpdateAgent(ag.DefaultSpeed, ag.DefaultAcceleration);
            ag.ResetPath();
            ag.Stop(0f);
        }

        // =============================== 锁定（持续状态）===============================

        // 驯化：跟着操作的人走，5 米内就停下面朝他
        static void TameDrive(WdState s, Enemy en)
        {
            // Follows the remote operator if there is one, otherwise the host's own avatar.
            var p = s.Remote != null ? PlayerBySid(s.Remote) : Admin.Me;
            if (!p) p = Admin.Me;  // 远程操作员不在就回到房主
            if (!p) return;
            var goal = p.transform.position;
            // Stops within 5 m of the followed player, otherwise walks at 1.2×.
            if (Flat(goal - BodyOf(en).position).sqrMagnitude > 5f * 5f) { AgentGoto(s, en, goal, 1.2f); return; }
            HoldStill(en, goal);
        }

        // 停在原地，身子朝向 faceAt
        static void HoldStill(Enemy en, Vector3 faceAt)
        {
            // The path is cleared and the agent held for 0.2 s while the body turns toward the
            // point.
            var ag = en.NavMeshAgent;
            ag.Enable();
            ag.ResetPath();
            ag.Stop(0.2f);
            FaceDir(en, faceAt - BodyOf(en).position);
        }

        // 念力控制的目标点：准星方向 PsiDist 处，被挡住就停在障碍前
        static bool PsiGoal(WdState s, Transform self, out Vector3 goal)
        {
            // Needs an aim ray; local wheel input is read only for locally owned states, since
            // remote ones send their distance.
            goal = Vector3.zero;
            Ray ray;
            if (!AimRay(s, out ray)) return false;
            if (s.Remote == null)
            {
                float sc = Input.mouseScrollDelta.y;
                if (Mathf.Abs(sc) > 0.01f)
                {
                    // 滚轮远近：每格移动当前距离的 12%（0.5~3 米）
                    float step = Mathf.Clamp(s.PsiDist * 0.12f, 0.5f, 3f);
                    s.PsiDist = Mathf.Clamp(s.PsiDist + Mathf.Sign(sc) * step, 1.5f, 45f);
                }
            }
            float dist = s.PsiDist;
            goal = ray.origin + ray.direction * dist;
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            // The obstruction raycast runs up to the psi distance, ignoring triggers.
            int nHits = Physics.RaycastNonAlloc(ray, _psiHits, dist, mask, QueryTriggerInteraction.Ignore);
            float nearest = float.MaxValue;
            // 目标自己、操作者和玩家的碰撞体都不当成障碍
            var skip = s.Remote != null ? PlayerBySid(s.Remote) : Admin.Me;
            if (!skip) skip = Admin.Me;
            for (int i = 0; i < nHits; i++)
            {
                RaycastHit h = _psiHits[i];
                if (!h.collider) continue;
                var ht = h.collider.transform;
                if (self && (ht == self || ht.IsChildOf(self))) continue;
                // When the target has a parent, its whole root hierarchy is skipped as well.
                if (self && self.parent && ht.IsChildOf(self.root)) continue;
                if (skip && (ht.IsChildOf(skip.transform) || (skip.tumble && ht.IsChildOf(skip.tumble.transform)))) continue;
                // Colliders on any player never count as obstacles.
                if (h.collider.GetComponentInParent<PlayerController>() || h.collider.GetComponentInParent<PlayerAvatar>()) continue;
                if (h.distance < nearest) nearest = h.distance;
            }
            // Stops 0.6 m short of the nearest obstacle but at least 0.5 m from the origin. With
            // an obstacle at 5 m and a distance of 10, the goal sits at 4.4 m.
            if (nearest < dist) goal = ray.origin + ray.direction * Mathf.Max(0.5f, nearest - 0.6f);
            return true;
        }

        // 把刚体的速度朝目标方向推去（随距离放慢 · 有速度上限）
        internal static void PsiPush(Rigidbody rb, Vector3 goal, PhysGrabObject pgo)
        {
            // Kinematic bodies are left alone, since setting their velocity has no effect.
            if (!rb || rb.isKinematic) return;
            if (pgo) pgo.OverrideZeroGravity(0.2f);
            var want = Vector3.ClampMagnitude((goal - rb.position) * 6f, 25f);
            // The blend factor 1 − e^(−14·dt) is about 0.21 per frame at 60 fps, so the speed
            // converges within a few frames.
            rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, want, 1f - Mathf.Exp(-14f * Time.deltaTime));
            rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 1f - Mathf.Exp(-10f * Time.deltaTime));
        }

        // 念力推怪物
        static void PsiDrive(WdState s, Enemy en)
        {
            // The agent is disabled for 0.3 s, renewed every frame, so it does not pull the body
            // back.
            if (en.HasNavMeshAgent) en.NavMeshAgent.Disable(0.3f);
            var r = en.HasRigidbody ? en.Rigidbody : null;
            if (!r || !r.rb) return;
            s.Driving = true;
            Vector3 goal;
            // The parent, when there is one, is passed as the self object, so the enemy's own
            // colliders are not obstacles.
            if (!PsiGoal(s, en.transform.parent ? en.transform.parent : en.transform, out goal)) return;
            r.DeactivateFollowTargetPhysics(0.2f);
            r.DeactivateCustomGravity(0.2f);
            r.OverrideFollowPositionGravityDisable(0.2f);
            if (r.followTarget) r.followTarget.position = r.rb.position;  // 跟随目标贴住刚体，免得被拉回去
            PsiPush(r.rb, goal, r.physGrabObject);
            // The Enemy transform follows the pushed rigidbody, less its vertical offset.
            en.transform.position = r.rb.position - new Vector3(0f, r.yOffset, 0f);
            en.SetChaseTimer();
        }

        // 念力推贵重物品
        static void PsiDriveValuable(WdState s)
        {
            // Valuables without a grab object or rigidbody are skipped.
            var pgo = s.Val ? s.Val.physGrabObject : null;
            if (!pgo || !pgo.rb) return;
            Vector3 goal;
            if (!PsiGoal(s, pgo.transform, out goal)) return;
            pgo.OverrideIndestructible(0.3f);  // 托着时不会摔坏
            PsiPush(pgo.rb, goal, pgo);
        }

        // 念力托玩家：保持翻滚；别人就把目标位置发给他本人，本机玩家直接推
        static void PsiDrivePlayer(WdState s)
        {
            // For a remote player, the goal is sent to that player every 0.06 s and the frame
            // ends. Otherwise the host pushes the tumble rigidbody directly while the player is
            // tumbling.
            var p = PlayerBySid(s.Key.Substring(2));
            if (!p || p.deadSet || !p.tumble) return;
            p.tumble.OverrideTumbleHold(1f);
            // Tumbling is re-requested at most every 0.2 s.
            if (!p.tumble.isTumbling && Time.time >= s.PsiNextTumble) { s.PsiNextTumble = Time.time + 0.2f; p.tumble.TumbleSet(true, false, false); }
            Vector3 goal;
            if (PsiGoal(s, p.tumble.transform, out goal) && !p.isLocal && Time.time >= s.NextPsiSend)
            { s.NextPsiSend = Time.time + 0.06f; Net.SendCmd(Net.PlayerOf(p), "wdp", goal); return; }

            var pgo = p.tumble.physGrabObject;
            if (!pgo || !pgo.rb || !p.isTumbling) return;
            if (PsiGoal(s, p.tumble.transform, out goal)) PsiPush(pgo.rb, goal, pgo);
        }

        // 关掉念力并收场
        internal static void PsiStop(WdState s)
        {
            // Does nothing when psi is already off; a client only clears the flag.
            if (!s.Psi) return;
            s.Psi = false;
            if (!IsHost) return;
            if (s.Kind == WdKind.Enemy && s.Enemy && s.Enemy.Enemy)
            {
                var en = s.Enemy.Enemy;
                // 速度清零，不然松手时会顺势飞出去
                if (en.HasRigidbody && en.Rigidbody.rb)
                {
                    en.Rigidbody.rb.linearVelocity = Vector3.zero;
                    if (en.Rigidbody.followTarget) en.Rigidbody.followTarget.position = en.Rigidbody.rb.position;
                }
                EndDrive(s, en);
            }
            else if (s.Kind == WdKind.Valuable && s.Val && s.Val.physGrabObject)
                s.Val.physGrabObject.OverrideZeroGravity(0f);
            else if (s.Kind == WdKind.Player)
            {
                // 没被冻结、也没有别的常驻翻滚效果时，把玩家放回去
                var p = PlayerBySid(s.Key.Substring(2));
                var sid = s.Key.Substring(2);
                // The player leaves tumble only if no Admin tumble effect holds their sid and
                // player freeze is off.
                if (p && p.tumble && !(Admin.TumbleLoop.Contains(sid) || Admin.PinFront.Contains(sid)
                    || Admin.FxTranq.Contains(sid) || Admin.FxRoll.Contains(sid) || Admin.FxZap.Contains(sid) || s.PFreeze))
                { p.tumble.tumbleOverrideTimer = 0f; p.tumble.TumbleSet(false, false, false); }
            }
        }

        static WdState PsiActive()
        {
            // Returns the first psi state; SetPsi and ApplyRemoteSync keep at most one running.
            foreach (var s in _states.Values) if (s.Psi) return s;
            return null;
        }

        // 给看门狗快捷键的「再按一次就取消」用
        internal static bool PsiRunning { get { return PsiActive() != null; } }
        /// <summary>
        /// Null when no psi hold is running.
        /// </summary>
        internal static string PsiName { get { var s = PsiActive(); return s != null ? s.Name : null; } }
        internal static float PsiDistance { get { var s = PsiActive(); return s != null ? s.PsiDist : 0f; } }

        // 念力开关：打开时其它念力全部关掉，并收起菜单
        internal static void SetPsi(WdState s, bool on)
        {
            // A local toggle takes the state back from any remote operator.
            if (s.Remote != null) s.Remote = null;
            if (!on) { PsiStop(s); return; }

            foreach (var x in _states.Values.ToList()) if (x != s && x.Psi) PsiStop(x);
            ListOpen = false;
            s.CtrlDir = false;
            s.CtrlView = false;
            s.PFreeze = false;
            s.VFreeze = false;
            s.Psi = true;
            // The initial distance runs from the aim origin to the target, clamped to 2–20 m. A
            // target 30 m away starts at 20.
            s.PsiDist = Mathf.Clamp(Vector3.Distance(AimRayOrigin(), PsiPos(s)), 2f, 20f);
            // The menu closes, so the next lock-key press cancels psi.
            Unlock();
            Ui.Toast(L.T("念力控制：目标跟着准星飘，滚轮调前后，按锁定键取消"));
        }

        /// <summary>
        /// Zero when there is no aim ray, which makes the start distance the target's distance from
        /// the origin.
        /// </summary>
        static Vector3 AimRayOrigin() { Ray r; return AimRay(out r) ? r.origin : Vector3.zero; }

        static Vector3 PsiPos(WdState s)
        {
            // Zero when the key has no current candidate.
            var c = FindCand(s.Key);
            return c != null ? c.Pos() : Vector3.zero;
        }

        // 方向控制用方向键、视角控制用 WASD，相对镜头移动；远程操作员用他发来的输入
        static void DriveAgent(WdState s, Enemy en)
        {
            // A remote operator's last move vector and boost are used; a local user's keys are
            // read directly.
            Vector3 want;
            bool boost;
            if (s.Remote != null)
            {
                want = s.RMove;
                boost = s.RBoost;
            }
            else
            {
                bool f, b, l, r;
                if (s.CtrlDir)
                {
                    f = Input.GetKey(KeyCode.UpArrow) || Input.GetKey(KeyCode.Keypad8);
                    b = Input.GetKey(KeyCode.DownArrow) || Input.GetKey(KeyCode.Keypad2);
                    l = Input.GetKey(KeyCode.LeftArrow) || Input.GetKey(KeyCode.Keypad4);
                    r = Input.GetKey(KeyCode.RightArrow) || Input.GetKey(KeyCode.Keypad6);
                }
                else
                {
                    f = Input.GetKey(KeyCode.W);
                    b = Input.GetKey(KeyCode.S);
                    l = Input.GetKey(KeyCode.A);
                    r = Input.GetKey(KeyCode.D);
                }
                want = ReadDir(f, b, l, r);
                boost = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            }
            // Smoothing rate 12 eases the movement in and out.
            s.MoveVel = Vector3.Lerp(s.MoveVel, want, 1f - Mathf.Exp(-12f * Time.deltaTime));
            // Once both the raw input and the smoothed velocity are near zero, the state stops
            // driving and the agent is restored.
            if (want.sqrMagnitude < 0.01f && s.MoveVel.sqrMagnitude < 0.02f)
            {
                s.MoveVel = Vector3.zero;
                if (s.Driving) EndDrive(s, en);
                return;
            }
            var mdir = s.MoveVel.sqrMagnitude > 0.01f ? s.MoveVel.normalized : want;
            if (mdir.sqrMagnitude < 0.01f) return;
            // Example: a default speed of 3 with boost gives 6, and a smoothed magnitude of 0.5
            // scales it to 6 × 0.65 = 3.9.
            float speed = Mathf.Max(en.HasNavMeshAgent ? en.NavMeshAgent.DefaultSpeed : 3f, 2.5f) * (boost ? 2f : 1f);
            s.Driving = true;
            MoveDir(en, mdir, speed * Mathf.Clamp01(s.MoveVel.magnitude + 0.15f));
        }

        // 结束直接移动：把 NavMeshAgent 挪回身体当前位置
        internal static void EndDrive(WdState s, Enemy en)
        {
            // The agent is warped to the body so it does not snap the enemy back to where driving
            // began.
            s.Driving = false;
            if (!en || !en.HasNavMeshAgent) return;
            var ag = en.NavMeshAgent;
            ag.Enable();
            ag.Warp(BodyOf(en).position, true);
            ag.ResetPath();
        }

        // 把镜头放到怪物眼睛的位置，刚开始时视线对准它的朝向
        static void ViewCamera(WdState s, Enemy en)
        {
            var body = BodyOf(en);
            // The eye sits 0.9 m above the vision transform, or above the centre plus 0.3 m, and
            // 0.2 m ahead of the body.
            var eye = (en.HasVision && en.Vision.VisionTransform ? en.Vision.VisionTransform.position : en.CenterTransform.position + Vector3.up * 0.3f) + Vector3.up * 0.9f;
            var fwd = Vector3.ProjectOnPlane(body.forward, Vector3.up);
            if (fwd.sqrMagnitude > 0.01f) eye += fwd.normalized * 0.2f;

            // On the first frame the player's aim is turned to the enemy's facing.
            if (!s.ViewStarted)
            {
                s.ViewStarted = true;
                s.EyeSmooth = eye;
                if (fwd.sqrMagnitude > 0.01f && CameraAim.Instance) CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(fwd.normalized, Vector3.up), true);
            }
            // The camera position is smoothed toward the eye with rate 14.
            s.EyeSmooth = Vector3.Lerp(s.EyeSmooth, eye, 1f - Mathf.Exp(-14f * Time.deltaTime));
            if (CameraPosition.instance) CameraPosition.instance.OverridePosition(s.EyeSmooth, 0.1f);
            // The player's own movement is disabled for 0.1 s, renewed each frame.
            if (InputManager.instance) InputManager.instance.DisableMovement(0.1f);
        }

        // 恢复怪物伤害碰撞体原来的设置
        static void RestoreHurt(WdState s)
        {
            // Colliders destroyed since are skipped.
            foreach (var kv in s.Hurt) if (kv.Key) kv.Key.playerLogic = kv.Value;
            s.Hurt.Clear();
            s.HurtOff = false;
        }

        static void ApplyHurt(WdState s, bool allow)
        {
            // Colliders stop hurting players while blind, tame or any control is on, unless allow
            // is set. The original flag is recorded once per collider, so restore uses the first
            // value.
            if (allow || !(s.Blind || s.Tame || s.CtrlDir || s.CtrlView)) { if (s.HurtOff) RestoreHurt(s); return; }
            foreach (var h in s.Enemy.GetComponentsInChildren<HurtCollider>(true))
            {
                if (!s.Hurt.ContainsKey(h)) s.Hurt[h] = h.playerLogic;
                h.playerLogic = false;
            }
            s.HurtOff = true;
        }

        // =============================== 对外（被其它文件调用）===============================

        internal static bool IsInvincible(EnemyHealth h)
        {
            // Null health is never invincible.
            if (!h) return false;
            foreach (var s in _states.Values)
                if (s.Invincible && s.Kind == WdKind.Enemy && s.Enemy && s.Enemy.Enemy && s.Enemy.Enemy.Health == h) return true;
            return false;
        }

        internal static void KillEnemy(WdState s)
        {
            if (s.Enemy) Act.KillEnemy(s.Enemy);
        }

        internal static void TeleportEnemy(WdState s, Vector3 pos)
        {
            if (!s.Enemy) return;
            Act.MoveEnemy(s.Enemy, pos);
            // Clears the stored path so Steer computes a fresh one from the new position.
            s.Corners = null;
        }

        internal static void SetControl(WdState s, bool dir, bool on)
        {
            if (s.Remote != null) s.Remote = null;  // 本机点的开关 —— 去掉远程来源
            // Turning off only clears the flag; the ticks undo the effects.
            if (!on) { if (dir) s.CtrlDir = false; else s.CtrlView = false; return; }
            // Direction control stops psi and clears view control.
            if (dir) { PsiStop(s); s.CtrlDir = true; s.CtrlView = false; }
            else
            {
                // View control is exclusive across all states and stops this target's psi.
                foreach (var x in _states.Values) x.CtrlView = false;
                PsiStop(s);  // 念力控制和视角控制冲突
                s.CtrlView = true;
                s.ViewStarted = false;
                s.CtrlDir = false;
                _viewKey = s.Key;
                Ui.Toast(L.T("视角控制：WASD 移动，U 退出"));
            }
        }

        // =============================== 玩家 ===============================

        // 冻结（翻滚住）
        static void PlayerTick(WdState s)
        {
            // Runs on the host at a 0.12 s cadence while player freeze is on.
            var p = PlayerBySid(s.Key.Substring(2));
            if (!p) return;
            // With freeze off, release runs unless psi now holds the player; then only the applied
            // mark is cleared, so psi keeps the tumble.
            if (!s.PFreeze) { if (s.PFrozenApplied) { if (s.Psi) s.PFrozenApplied = false; else Release(s); } return; }
            if (Time.time < s.NextSlow) return;
            s.NextSlow = Time.time + 0.12f;
            if (p.deadSet || !p.tumble) return;

            if (!s.PFrozenApplied)
            {
                // 记下冻结位置
                s.PFrozenApplied = true;
                // The freeze point is the tumble object's position if already tumbling, otherwise
                // 0.3 m above the player's feet.
                s.FreezePos = p.isTumbling && p.tumble.physGrabObject ? p.tumble.physGrabObject.transform.position : p.transform.position + Vector3.up * 0.3f;
            }
            p.tumble.OverrideTumbleHold(1f);
            if (!p.tumble.isTumbling) p.tumble.TumbleSet(true, false, false);

            // 离开冻结位置太远就拉回来
            var piv = p.tumble.physGrabObject;
            if (piv)
            {
                // A player who drifts more than 0.7 m is teleported back, and the tumble object is
                // held kinematic.
                if ((piv.transform.position - s.FreezePos).sqrMagnitude > 0.7f * 0.7f) Admin.Teleport(p, s.FreezePos);
                piv.OverrideKinematic(0.3f);
            }

            // 每 0.25 秒通知本人一次
            if (!p.isLocal && Time.time >= s.NextFreezeSend) { s.NextFreezeSend = Time.time + 0.25f; Net.SendCmd(Net.PlayerOf(p), "wdf", true); }
        }

        // =============================== 玩家快捷动作 ===============================

        internal static void Kill(PlayerAvatar p) { Act.Kill(p); }

        // 复活，并排队补血
        internal static void Revive(PlayerAvatar p)
        {
            // After the revive, heals are queued for up to 6 s.
            Act.Revive(p);
            QueueHeal(Net.SidOf(p));
        }

        internal static void QueueHeal(string sid)
        {
            // Requeuing the same sid resets its 6 s window.
            if (!string.IsNullOrEmpty(sid)) _heals[sid] = Time.time + 6f;
        }

        internal static void Heal(PlayerAvatar p) { Act.Heal(p); }

        /// <summary>
        /// Sid to the deadline until which heals keep being retried.
        /// </summary>
        static readonly Dictionary<string, float> _heals = new Dictionary<string, float>();
        static float _nextHeal;

        static void TickHeals()
        {
            // Runs every 0.3 s. An entry is dropped once the player is gone, the deadline has
            // passed or health is full; dead players are waited on.
            if (_heals.Count == 0 || Time.time < _nextHeal) return;
            _nextHeal = Time.time + 0.3f;
            foreach (var sid in _heals.Keys.ToList())
            {
                var p = PlayerBySid(sid);
                if (!p || Time.time > _heals[sid]) { _heals.Remove(sid); continue; }
                if (p.deadSet || !p.playerHealth) continue;
                Admin.HealFull(p);
                if (p.playerHealth.health >= p.playerHealth.maxHealth) _heals.Remove(sid);
            }
        }

        /// <summary>
        /// The 0–4 index is mapped through PunishIdx to a Sync flag.
        /// </summary>
        internal static bool PunishOn(PlayerAvatar p, int i) { return Sync.Has(PunishIdx[i], Net.SidOf(p)); }
        internal static void SetPunish(PlayerAvatar p, int i, bool on) { Act.SetFlag(PunishIdx[i], p, on); }

        // 管理面板与看门狗共用的映射：面板里的 0~4 就是这个顺序
        internal static readonly int[] PunishIdx = { Sync.MoonHit, Sync.MoonRoll, Sync.FxRoll, Sync.FxUp, Sync.FxPin };
        /// <summary>
        /// Parallel to PunishIdx; the labels go through L.T when shown.
        /// </summary>
        internal static readonly string[] PunishNames = { "月亮痕迹", "强制举镜", "翻车向前抛", "向上漂移", "压在地上" };

        static void ValuableTick(WdState s)
        {
            var v = s.Val;
            var pgo = v.physGrabObject;
            // Within the post-teleport window the valuable cannot break.
            bool inv = Time.time < s.InvUntil;
            // 冻结或传送后的保护期内不会摔坏
            if (s.VFreeze || inv) pgo.OverrideIndestructible(0.3f);
            // Freeze holds the object kinematic and ungrabbable for 0.3 s, renewed each tick;
            // turning freeze off releases both once.
            if (s.VFreeze)
            {
                s.VFrozenApplied = true;
                pgo.OverrideKinematic(0.3f);
                pgo.OverrideGrabDisable(0.3f);
            }
            else if (s.VFrozenApplied)
            {
                s.VFrozenApplied = false;
                pgo.OverrideKinematic(0f);
                pgo.OverrideGrabDisable(0f);
            }
            if (s.PriceOn)
            {
                // 价格被改回去了就再设一次
                if (!s.PriceApplied) s.PriceApplied = true;
                // The price is applied again if the current value drifts by more than 0.5, at most
                // every 0.15 s.
                if (Mathf.Abs(v.dollarValueCurrent - s.Price) > 0.5f && Time.time >= s.NextSlow)
                {
                    s.NextSlow = Time.time + 0.15f;
                    SetPrice(v, s.Price);
                }
            }
            else if (s.PriceApplied)
            {
                // Turning price off restores the captured original price once.
                s.PriceApplied = false;
                SetPrice(v, s.OrigPrice);
            }
        }

        // 改价要同时改原值（Original）和现值（Current），联机时同步给其他人
        static void SetPrice(ValuableObject vo, float price)
        {
            // Sets both the original and current values, and in multiplayer tells the others
            // through the object's PhotonView RPC.
            vo.dollarValueOriginal = price;
            vo.dollarValueCurrent = price;
            vo.dollarValueSet = true;
            if (SemiFunc.IsMultiplayer())
            {
                var pv = vo.GetComponent<PhotonView>();
                if (pv) pv.RPC("DollarValueSetRPC", RpcTarget.Others, price);
            }
        }

        // UI 侧的价格按钮用
        internal static void SetPriceUi(WdState s, float price)
        {
            // The original price is captured only on the off-to-on transition. The price is
            // clamped to 100–1 000 000, so 50 becomes 100.
            if (!s.PriceOn && s.Val) s.OrigPrice = s.Val.dollarValueCurrent;
            s.PriceOn = true;
            s.Price = Mathf.Clamp(price, 100f, 1000000f);
        }

        internal static void RestorePrice(WdState s)
        {
            // Clears the flag so ValuableTick restores the original; Price shows the current value
            // in the editor.
            s.PriceOn = false;
            if (s.Val) s.Price = s.Val.dollarValueCurrent;
        }

        internal static void DestroyValuable(WdState s)
        {
            if (s.Val && s.Val.physGrabObject) Act.DestroyObject(s.Val.physGrabObject);
        }

        internal static void TeleportValuable(WdState s, Vector3 pos)
        {
            if (!s.Val || !s.Val.physGrabObject) return;
            // The valuable cannot break for 3 s after the move.
            Act.MoveObject(s.Val.physGrabObject, pos);
            // 传送后 3 秒内不会摔坏
            s.InvUntil = Time.time + 3f;
            s.Val.physGrabObject.OverrideIndestructible(3f);
        }

        // 物体半高：只看网格渲染器，限制在 0.15~1 米
        static float HalfHeight(ValuableObject vo)
        {
            // Uses half of the tallest mesh bounds, between 0.15 and 1 m. A 0.6 m tall mesh gives
            // 0.3.
            float y = 0.15f;
            foreach (var r in vo.GetComponentsInChildren<Renderer>())
                if (r is MeshRenderer || r is SkinnedMeshRenderer) y = Mathf.Max(y, r.bounds.extents.y);
            return Mathf.Min(y, 1f);
        }

        // 推车车厢内的位置，物体不卡进车底
        static Vector3 CartInside(PhysGrabCart c, ValuableObject vo)
        {
            // Without an in-cart volume, the point is 1 m above the cart.
            if (!c.inCart) return c.transform.position + Vector3.up * 1f;
            var box = c.inCart.position;
            float half = Mathf.Abs(c.inCart.lossyScale.y) / 2f;
            float bottom = box.y - half;
            // With a box centred at y=1 and a y-scale of 0.8, the bottom is at 0.6. A half-height
            // of 0.3 gives 1.1, below the 1.3 limit.
            float top = Mathf.Min(bottom + HalfHeight(vo) + 0.2f, box.y + half - 0.1f);
            return new Vector3(box.x, Mathf.Max(top, bottom + 0.1f), box.z);
        }

        // 传送的去处：其他玩家（贵重物品不列）、卡车、推车、提交点
        static int _destFrame;
        static string _destKey;
        static List<WdDest> _destCache;

        internal static List<WdDest> Dests(WdState s)
        {
            // 同一帧同一目标只算一次
            string k = s.Key;
            // The list is built once per frame per target key and cached.
            if (_destFrame == Time.frameCount && _destKey == k) return _destCache;
            _destFrame = Time.frameCount; _destKey = k;
            var list = new List<WdDest>();
            bool val = s.Kind == WdKind.Valuable;
            // Other living players are listed only for enemies and players, not for valuables.
            if (!val)
            {
                foreach (var p in Players())
                {
                    if (p && !p.deadSet && !("p:" + Net.SidOf(p) == k))
                    { var pp = p; list.Add(new WdDest { Name = L.T("玩家") + " · " + p.playerName, Pos = () => pp ? Admin.FrontOf(pp, 1.5f) : Vector3.zero }); }
                }
            }
            var truck = Admin.TruckPos();
            // Valuables land 0.8 m higher; the truck position is captured when the list is built.
            if (truck.HasValue) { var tv = truck.Value + (val ? Vector3.up * 0.8f : Vector3.zero); list.Add(new WdDest { Name = L.T("卡车"), Pos = () => tv }); }
            // Carts are numbered from 1, and their positions are evaluated only when a destination
            // is chosen.
            int cartNo = 1; foreach (var c in Admin.Carts()) { var ck = c; var st = s; list.Add(new WdDest { Name = L.F("推车 {0}", cartNo++) + (val ? L.T("（车内）") : ""), Pos = () => val && st.Val ? CartInside(ck, st.Val) : Admin.CartSide(ck) }); }
            // A valuable is placed 0.7 m above the extraction area; others go in front of the
            // point.
            int pointNo = 1; foreach (var ep in Admin.Extractions()) { var ek = ep; list.Add(new WdDest { Name = L.F("提交点 {0}", pointNo++) + (val ? L.T("（点内）") : ""), Pos = () => val ? (ek.extractionArea ? ek.extractionArea.transform.position : ek.transform.position) + Vector3.up * 0.7f : Admin.ExtractionFront(ek) }); }
            _destCache = list;
            return list;
        }

        // =============================== 已启用列表 ===============================

        internal static WdCand CandOf(string key) { return FindCand(key); }

        static int _entFrame;
        static List<WdEntry> _entCache;

        internal static int EntryCount() { return Entries().Count; }

        // 每个开着功能的目标一行，每个功能一个可取消的标签（同一帧只算一次）
        internal static List<WdEntry> Entries()
        {
            // Built once per frame; player rows come from the player list below, not from _states.
            if (_entFrame == Time.frameCount) return _entCache;
            _entFrame = Time.frameCount;
            var list = new List<WdEntry>();
            foreach (var s in _states.Values)
            {
                if (s.Kind == WdKind.Player || s.Kind == WdKind.Head || Gone(s)) continue;
                var e = new WdEntry { Key = s.Key, Name = s.Name, Kind = s.Kind };
                var st = s;
                if (s.Kind == WdKind.Enemy)
                {
                    // Each chip's cancel only clears its flag; the ticks then undo the effect.
                    if (s.Freeze) e.Chips.Add(Chip(L.T("冻结"), () => st.Freeze = false));
                    if (s.Blind) e.Chips.Add(Chip(L.T("致盲"), () => st.Blind = false));
                    if (s.Invincible) e.Chips.Add(Chip(L.T("无敌"), () => st.Invincible = false));
                    if (s.CtrlDir) e.Chips.Add(Chip(L.T("方向控制"), () => st.CtrlDir = false));
                    if (s.CtrlView) e.Chips.Add(Chip(L.T("视角控制"), () => st.CtrlView = false));
                    if (s.Psi) e.Chips.Add(Chip(L.T("念力控制"), () => SetPsi(st, false)));
                    if (s.Tame) e.Chips.Add(Chip(L.T("驯化"), () => st.Tame = false));
                    if (s.Lock != null) e.Chips.Add(Chip(L.T("锁定") + " " + LockName(s.Lock), () => st.Lock = null));
                }
                else
                {
                    if (s.VFreeze) e.Chips.Add(Chip(L.T("冻结"), () => st.VFreeze = false));
                    if (s.Psi) e.Chips.Add(Chip(L.T("念力控制"), () => SetPsi(st, false)));
                    // The chip shows the enforced price rounded to whole dollars.
                    if (s.PriceOn) e.Chips.Add(Chip(L.T("价格") + " $" + Mathf.RoundToInt(s.Price), () => st.PriceOn = false));
                }
                if (e.Chips.Count > 0) list.Add(e);
            }
            // 玩家：冻结 / 念力加上惩罚开关和尖啸者锁定
            foreach (var p in Players())
            {
                // Every non-local player with a sid is checked, so punish flags show even without
                // a watchdog state.
                if (!p || p.isLocal) continue;
                var sid = Net.SidOf(p);
                if (string.IsNullOrEmpty(sid)) continue;
                var e = new WdEntry { Key = "p:" + sid, Name = p.playerName, Kind = WdKind.Player };
                PlayerAvatar pp = p;
                WdState ps;
                _states.TryGetValue(e.Key, out ps);
                bool dead = p.deadSet;
                // Dead players get no freeze or psi chip.
                if (!dead && ps != null && ps.PFreeze) e.Chips.Add(Chip(L.T("冻结"), () => ps.PFreeze = false));
                if (!dead && ps != null && ps.Psi) e.Chips.Add(Chip(L.T("念力控制"), () => SetPsi(ps, false)));
                for (int i = 0; i < PunishIdx.Length; i++)
                    if (PunishOn(p, i))
                    { int idx = i; e.Chips.Add(Chip(L.T(PunishNames[i]), () => SetPunish(pp, idx, false))); }
                if (Sync.Has(Sync.ScreamerSet, sid)) e.Chips.Add(Chip(L.T("尖啸者锁定"), () => Act.Screamer(pp, false)));
                // A player row appears only if it has at least one chip.
                if (e.Chips.Count > 0) list.Add(e);
            }
            _entCache = list;
            return list;
        }

        /// <summary>
        /// Pairs a label with the action that cancels the feature.
        /// </summary>
        static WdChip Chip(string label, Action a) { return new WdChip { Label = label, Cancel = a }; }

        internal static string LockName(string key)
        {
            // Returns "?" when the player or candidate cannot be found.
            if (key == null) return "";
            if (key.StartsWith("p:"))
            {
                var p = PlayerBySid(key.Substring(2));
                return p ? p.playerName : "?";
            }
            var c = FindCand(key);
            return c != null ? c.Name : "?";
        }

        internal static IEnumerable<WdCand> EnemyCands(string exceptKey)
        {
            // A lazy filter over _cands; it reflects whatever the list holds when it is
            // enumerated.
            return _cands.Where(c => c.Kind == WdKind.Enemy && c.Key != exceptKey);
        }

        // 一条的所有功能全部取消
        internal static void CancelAll(WdEntry e)
        {
            // Runs each chip's cancel in turn over a copy of the chip list.
            foreach (var ch in e.Chips.ToList()) ch.Cancel();
        }
    }
}
