/*
 * Each mod user's skill keys become an int of held and enabled flags plus one-shot edge bits. Tick
 * either sends these to the host or, on the host, feeds them into its own FunState. The host keeps
 * one FunState per sid, and HostTick steps each live state every frame: floating weapon bodies,
 * push, repel, void domain and pull. SendFx then broadcasts a compact visual record, which FxApply
 * stores per sid and LateVisual draws on every mod user. Spawned bodies are tracked in _bodies and
 * FunTag.Views, so both sides can exclude them from targeting and turn their colliders into
 * triggers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace HostToolkit
{
    /// <summary>7.娱乐。作用对象是装有本 mod 的人：本地玩家（房主自己）走 FunState.Local 由房主直接跑状态机，其余玩家
    /// 经 Act.SendFun 把持续意图发给房主。观感（无量空处/无下限/神罗天征）由房主经 funfx 广播。</summary>
    internal static class Fun
    {
        // ====== 上行 flags ======
        internal const int FAct = 1, FPull = 2, FRepel = 4, FGuns = 8, FMelee = 16, FThrow = 32;
        /// <summary>
        /// Bits 64–512 report which features the sender has switched on in config, and the host
        /// gates each effect on them. FAct and FPull carry keys held this frame, and
        /// FWantRepel/FWantVoid carry the local toggles.
        /// </summary>
        internal const int FOnPull = 64, FOnPush = 128, FOnRepel = 256, FOnVoid = 512;
        internal const int FWantRepel = 1024, FWantVoid = 2048;   // 无下限/无量空处开关：本地切换后的状态

        // ====== 上行边沿 ======
        internal const int EAct = 1, EPush = 2, EVoid = 4, ERepel = 8;

        // ====== 配置 ======
        internal static ConfigEntry<KeyCode> KeyAct, KeyPull, KeyPush, KeyRepel, KeyVoid, KeySwap, KeyDrill;
        /// <summary>
        /// The On* switches are read every Tick and sent as flags. Turning one off on the host side
        /// tears that effect down on the next Step.
        /// </summary>
        internal static ConfigEntry<bool> OnGuns, OnMelee, OnThrow, OnPull, OnPush, OnRepel, OnVoid, OnSwap, OnDrill;
        internal static ConfigEntry<float> DrillR;
        internal static ConfigEntry<int> GunKind;
        internal static ConfigEntry<string> MeleeName, ThrowName;
        internal const int GunMax = 9;
        internal static ConfigEntry<float> RepelR, VoidR;
        /// <summary>
        /// One-shot key presses gather here as E* bits until the next send (client) or Apply
        /// (host). It is then cleared, so each press is delivered once even if several frames pass
        /// before a packet goes out.
        /// </summary>
        private static int _edgeAcc;
        /// <summary>
        /// Local toggle state for repel and void, flipped by their keys. It is forced off when the
        /// config switch is off or the player cannot act.
        /// </summary>
        private static bool _repelLocal, _voidLocal;
        /// <summary>
        /// Unscaled time before which a non-dirty resend is held back. It also anchors the
        /// keep-alive timer.
        /// </summary>
        private static float _nextSend = 0f;
        // 万象天引挑目标：本地用 Watchdog.Pick（准星），房主侧取客户端上行的目标。
        internal static WdCand PullTarget;
        /// <summary>
        /// Whether the pull key is held this frame. PullSelect uses the same value to freeze the
        /// chosen target.
        /// </summary>
        internal static bool PullHeldLocal;
        internal static WdCand SwapTarget;
        /// <summary>
        /// Previous frame's held state for the fire and pull keys. It lets a key already held keep
        /// working after the menu opens, but not start a new hold.
        /// </summary>
        private static bool _actPrev, _pullPrev;
        private static float _nextGhostApply;
        /// <summary>
        /// Extrapolation velocity for the state being stepped. Step sets it, Drive adds it to every
        /// body velocity, and Step zeroes it again before returning.
        /// </summary>
        private static Vector3 _extrapVel;
        private static List<Item> _meleeItems;
        private static List<Item> _grenadeItems;
        private static float _ghostAt;

        /// <summary>
        /// Host-only table of per-player skill state keyed by sid. The host's own entry is marked
        /// Local, and remote entries expire after 3 s without a packet.
        /// </summary>
        private static readonly Dictionary<string, FunState> _states = new();
        /// <summary>
        /// Every body spawned here. IsBody checks it so bodies are skipped as pull/swap candidates,
        /// push and repel targets, and thrown-grenade hit targets.
        /// </summary>
        private static readonly HashSet<PhysGrabObject> _bodies = new();
        /// <summary>
        /// Client-side expiry time per sid, refreshed for 2 s each time a funfx record says that
        /// sid has bodies.
        /// </summary>
        private static readonly Dictionary<string, float> _bodySids = new();
        /// <summary>
        /// Starts at -1 so the first computed flags always differ and count as dirty.
        /// </summary>
        private static int _lastSentFlags = -1;
        /// <summary>
        /// Extra pick candidates (items, hinges, token boxes, other players) rebuilt by
        /// RefreshItemCands. _itemMap indexes the same entries by key.
        /// </summary>
        private static readonly List<WdCand> _itemCands = new();
        private static readonly Dictionary<string, WdCand> _itemMap = new();
        private static readonly List<InputKey> _blockInteract = new() { InputKey.Interact };
        private static readonly RaycastHit[] _hits = new RaycastHit[16];
        /// <summary>
        /// Colliders switched to trigger for each ghosted object, kept so exactly those can be
        /// switched back.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, List<Collider>> _ghosted = new();
        /// <summary>
        /// Next time SetGhost may rescan an object's children for newly enabled colliders.
        /// </summary>
        private static readonly Dictionary<PhysGrabObject, float> _ghostScan = new();
        /// <summary>
        /// Client copy of the host's ghost ViewID list, trusted only while _ghostAt is under 1.5 s
        /// old.
        /// </summary>
        private static int[] _ghostIds = new int[0];
        /// <summary>
        /// Per-hinge cooldown end times for HingeOpen.
        /// </summary>
        private static readonly Dictionary<PhysGrabHinge, float> _hingeCd = new();
        /// <summary>
        /// Visual state per sid, filled by FxApply and drawn and aged out by LateVisual.
        /// </summary>
        private static readonly Dictionary<string, FxSlot> _slots = new();

        internal static void Init(ConfigFile cfg)
        {
            KeyAct = cfg.Bind("7.娱乐", "附身武器发射键", KeyCode.E, "按一下出一个，按住全部一起");
            KeyPull = cfg.Bind("7.娱乐", "万象天引（按住）", KeyCode.Z, "按住把准星指的目标吸到面前");
            KeyPush = cfg.Bind("7.娱乐", "神罗天征", KeyCode.X, "以自身为中心向外爆发");
            KeyRepel = cfg.Bind("7.娱乐", "无下限", KeyCode.J, "按一下开，再按一下关");
            KeyVoid = cfg.Bind("7.娱乐", "无量空处", KeyCode.K, "原地展开领域，再按一次收起");
            KeySwap = cfg.Bind("7.娱乐", "天手力", KeyCode.R, "按一下和准星指着的目标交换位置");
            // A stored swap key of F is rewritten to R when the config loads.
            if (KeySwap.Value == KeyCode.F) KeySwap.Value = KeyCode.R;
            OnSwap = cfg.Bind("7.娱乐", "启用天手力", false, "");
            KeyDrill = cfg.Bind("7.娱乐", "准星传送", KeyCode.Mouse2, "按一下传到准星指着的地方");
            OnDrill = cfg.Bind("7.娱乐", "启用准星传送", false, "");
            DrillR = cfg.Bind("7.娱乐", "准星传送距离", 40f, new ConfigDescription("米", new AcceptableValueRange<float>(5f, 100f)));
            OnGuns = cfg.Bind("7.娱乐", "远程武器附身", false, "");
            OnMelee = cfg.Bind("7.娱乐", "近战武器附身", false, "");
            OnThrow = cfg.Bind("7.娱乐", "投掷物附身", false, "");
            OnPull = cfg.Bind("7.娱乐", "启用万象天引", false, "");
            OnPush = cfg.Bind("7.娱乐", "启用神罗天征", false, "");
            OnRepel = cfg.Bind("7.娱乐", "启用无下限", false, "");
            OnVoid = cfg.Bind("7.娱乐", "启用无量空处", false, "");
            // The index is clamped again with GunMax wherever it is sent or applied.
            GunKind = cfg.Bind("7.娱乐", "附身的远程武器", 0, new ConfigDescription("Fire.Names 里的编号", new AcceptableValueRange<int>(0, GunMax)));
            MeleeName = cfg.Bind("7.娱乐", "附身的近战武器", "", "道具名，空 = 第一把");
            ThrowName = cfg.Bind("7.娱乐", "附身的投掷物", "", "道具名，空 = 第一个");
            RepelR = cfg.Bind("7.娱乐", "无下限半径", 3f, new ConfigDescription("米", new AcceptableValueRange<float>(1f, 10f)));
            VoidR = cfg.Bind("7.娱乐", "无量空处半径", 10f, new ConfigDescription("米", new AcceptableValueRange<float>(3f, 20f)));
        }

        internal static void ResetDefaults()
        {
            KeyAct.Value = (KeyCode)KeyAct.DefaultValue;
            KeyPull.Value = (KeyCode)KeyPull.DefaultValue;
            KeyPush.Value = (KeyCode)KeyPush.DefaultValue;
            KeyRepel.Value = (KeyCode)KeyRepel.DefaultValue;
            KeyVoid.Value = (KeyCode)KeyVoid.DefaultValue;
            KeySwap.Value = (KeyCode)KeySwap.DefaultValue;
            KeyDrill.Value = (KeyCode)KeyDrill.DefaultValue;
            DrillR.Value = (float)DrillR.DefaultValue;
            foreach (var c in new[] { OnGuns, OnMelee, OnThrow, OnPull, OnPush, OnRepel, OnVoid, OnSwap, OnDrill }) c.Value = false;
            GunKind.Value = 0;
            MeleeName.Value = "";
            ThrowName.Value = "";
            RepelR.Value = 3f;
            VoidR.Value = 10f;
        }

        /// <summary>
        /// True for a live player who currently has bodies, judged from host state or from the
        /// client's funfx expiry table.
        /// </summary>
        internal static bool IsOwnerSafe(PlayerAvatar p) => p && HasBodies(Net.SidOf(p));
        // 附身体的真相是房主算出来的 FunState.Guns/Melee/Throw，不是玩家自称。
        // _bodySids 仅供客户端：由房主广播的 funfx 刷新。
        private static bool HasBodies(string sid)
        {
            if (string.IsNullOrEmpty(sid)) return false;
            if (_states.TryGetValue(sid, out var s) && (s.Guns.Count > 0 || s.Melee.Count > 0 || s.Throw.Count > 0)) return true;
            // The host has no entry for a client and clients have no _states, so this branch
            // covers the client side until the 2 s expiry.
            return _bodySids.TryGetValue(sid, out var t) && Time.time < t;
        }
        internal static bool ShouldBlockHurt(PlayerAvatar src, PlayerAvatar victim)
        {
            // Self-damage, and damage with a missing source or victim, is never blocked here.
            if (!src || !victim || src == victim) return false;
            string sv = Net.SidOf(src);
            // Hurt is blocked only when the attacker has bodies out and Net.CanTarget forbids that
            // victim. E.g. a body owner hitting a player ranked above them is cancelled.
            return HasBodies(sv) && !Net.CanTarget(sv, Net.SidOf(victim));
        }
        internal static bool IsBody(PhysGrabObject p) => p && _bodies.Contains(p);
        // 娱乐这几把键在菜单、捕获改键和打字时不算数。
        internal static bool Typing() => Ui.Open || Keys.Capturing != null || Keys.Typing();

        // 只在关卡/竞技场/商店/大厅且关卡生成完毕时才跑状态机。
        private static bool InPlay => SemiFunc.LevelGenDone() &&
            (SemiFunc.RunIsLevel() || SemiFunc.RunIsArena() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby());
        /// <summary>
        /// Shared 0.5 s timer for RefreshItemCands, used by PullSelect, SwapSelect and
        /// FindCandByKey.
        /// </summary>
        private static float _nextItems;

        // ====== 驱动（Plugin.Update）：本地读写 + 上行 ======
        internal static void Tick()
        {
            // Client-side ghost sync and extrapolation run first every frame, whether or not the
            // local player can act.
            ApplyClientGhost();
            ExtrapolateBodies();
            var pc = PlayerController.instance;
            bool canPlay = pc && InPlay;
            // own means this player may use skills at all. When false, pending edges and toggles
            // are dropped in the else branch.
            bool own = Net.OwnerCanAct && canPlay;
            int flags = 0;
            if (own)
            {
                // The menu is handled separately below, so an open menu still lets held keys
                // continue.
                bool typing = Keys.Capturing != null || Keys.Typing();
                bool menu = Ui.Open;
                if (!typing)
                {
                    // 附身键是持续意图（按住 = 整圈持续发射）；EAct 只记这一帧刚按下。
                    if (OnGuns.Value || OnMelee.Value || OnThrow.Value)
                    {
                        // 菜单开着时只允许延续已按住的状态，不新起。
                        if (Held(KeyAct) && (!menu || _actPrev)) flags |= FAct;
                        // 禁用游戏的交互键，免得和发射键冲突。
                        if (!menu)
                        {
                            // Only the frame of the press sets EAct. Holding is carried separately
                            // by FAct.
                            if (Down(KeyAct)) _edgeAcc |= EAct;
                            // Renewed each frame while a body feature is on, so the fire key also
                            // stops triggering the game's Interact action.
                            if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _blockInteract);
                        }
                    }
                    // The pull hold follows the same rule: an open menu may continue a hold but
                    // not start one.
                    if (OnPull.Value && Held(KeyPull) && (!menu || _pullPrev)) flags |= FPull;
                    if (!menu)
                    {
                        // Repel and void are toggles. If the feature switch is off, a press only
                        // shows a hint toast and the toggle stays unchanged.
                        if (Down(KeyRepel))
                        {
                            if (!OnRepel.Value) Ui.Toast(L.T("先在 自身 → 娱乐 里打开这个技能的开关"));
                            else { _repelLocal = !_repelLocal; Ui.Toast(L.T("无下限") + "  " + (_repelLocal ? Theme.C(L.T("开"), Theme.Ok) : Theme.C(L.T("关"), Theme.Grey))); }
                        }
                        if (Down(KeyVoid))
                        {
                            if (!OnVoid.Value) Ui.Toast(L.T("先在 自身 → 娱乐 里打开这个技能的开关"));
                            else { _voidLocal = !_voidLocal; Ui.Toast(L.T("无量空处") + "  " + (_voidLocal ? Theme.C(L.T("开"), Theme.Ok) : Theme.C(L.T("关"), Theme.Grey))); }
                        }
                        // Push is a single edge and has no toggle.
                        if (Down(KeyPush))
                        {
                            if (!OnPush.Value) Ui.Toast(L.T("先在 自身 → 娱乐 里打开这个技能的开关"));
                            else _edgeAcc |= EPush;
                        }
                    }
                }
                // Turning a feature off in config also drops its toggle, so re-enabling it later
                // does not resume the effect.
                if (!OnRepel.Value) _repelLocal = false;
                if (!OnVoid.Value) _voidLocal = false;
                if (_repelLocal) flags |= FWantRepel;
                if (_voidLocal) flags |= FWantVoid;
                // Feature-enabled bits go out every frame, even with no key held, so the host
                // knows which bodies to keep spawned.
                if (OnGuns.Value) flags |= FGuns;
                if (OnMelee.Value) flags |= FMelee;
                if (OnThrow.Value) flags |= FThrow;
                if (OnPull.Value) flags |= FOnPull;
                if (OnPush.Value) flags |= FOnPush;
                if (OnRepel.Value) flags |= FOnRepel;
                if (OnVoid.Value) flags |= FOnVoid;
            }
            else { _edgeAcc = 0; _repelLocal = false; _voidLocal = false; }
            // Recorded after the flags are final, so the next frame's menu checks see this frame's
            // held state.
            _actPrev = (flags & FAct) != 0; _pullPrev = (flags & FPull) != 0;
            // 视角射线：房主和房客走同一套 Watchdog.AimRay()，没有就发零点射线。
            Ray ray = default;
            // When the player cannot act or has no aim ray, a zero-origin forward ray is sent
            // instead, so the packet always has a valid direction.
            bool haveRay = own && Watchdog.AimRay(out ray);
            if (!haveRay) ray = new Ray(Vector3.zero, Vector3.forward);
            // held is copied out so UI code can read whether the pull is active locally.
            bool held = (flags & FPull) != 0; PullHeldLocal = held;
            // The pull target is picked locally on every machine and sent as a key. The host
            // resolves it with FindCandByKey.
            if (own && OnPull.Value) PullSelect(haveRay, ray, held);
            else PullTarget = null;

            // 天手力：按一下交换准星指着的那个目标和自己的位置。
            if (own && OnSwap.Value)
            {
                SwapSelect(haveRay, ray);
                // SwapSelect runs every frame so the swap uses whatever is under the crosshair at
                // the moment of the press.
                if (!Ui.Open && Keys.Capturing == null && !Keys.Typing() && Down(KeySwap)) DoSwap();
            }
            else SwapTarget = null;

            // 准星传送：落点是本地射线打中的地面。
            if (canPlay && OnDrill.Value && !Ui.Open && Keys.Capturing == null && !Keys.Typing() && Down(KeyDrill)) Drill();

            // An empty key means no pull target. The host stores it as PullKey and only locks onto
            // a non-empty one.
            string pullKey = PullTarget != null ? PullTarget.Key : "";
            string meleeName = MeleeName.Value, throwName = ThrowName.Value;
            string sid = Net.MySid;
            // Without a sid nothing is sent or applied, and the flags computed above are
            // discarded.
            if (string.IsNullOrEmpty(sid)) return;
            // 客户端：变化立即发，否则每 20ms 续一次（房主侧有 3s 超时）。
            bool anyOn = flags != 0;
            // dirty forces an immediate send and is also passed on to Act.SendFun.
            bool dirty = flags != _lastSentFlags || _edgeAcc != 0;
            // 发包把自己的身体坐标和速度一起带上，房主侧用来外推。
            Vector3 selfPos = pc ? pc.transform.position + Vector3.up * 0.9f : Vector3.zero;
            Vector3 selfVel = pc && pc.rb ? pc.rb.linearVelocity : Vector3.zero;
            if (!Watchdog.IsHost)
            {
                // Sends when dirty, every 20 ms while any flag is set, or as a keep-alive when
                // idle. E.g. after an idle send at t=10 _nextSend is 10.02, so the next idle send
                // comes at t≥11.52, inside the host's 3 s timeout.
                if (dirty || (anyOn && Time.unscaledTime >= _nextSend) || Time.unscaledTime >= _nextSend + 1.5f)
                {
                    _nextSend = Time.unscaledTime + 0.02f;
                    _lastSentFlags = flags;
                    Act.SendFun(flags, ray.origin, ray.direction, _edgeAcc,
                        RepelR.Value, VoidR.Value, Mathf.Clamp(GunKind.Value, 0, GunMax), pullKey, meleeName, throwName, selfPos, selfVel, dirty);
                    // Edges are cleared only after a packet actually goes out, so presses between
                    // sends are never lost.
                    _edgeAcc = 0;
                }
                return;
            }
            // 房主：直接把自己当成一个 local 状态机。
            var s = StateFor(sid, true);
            s.Local = true;
            Apply(s, flags, ray.origin, ray.direction, _edgeAcc, RepelR.Value, VoidR.Value, Mathf.Clamp(GunKind.Value, 0, GunMax), pullKey, meleeName, throwName);
            _edgeAcc = 0;
        }

        // 房客侧：给附身体放宽外推，免得广播间隔里位置被裁平。
        private static void ExtrapolateBodies()
        {
            // Clients only. FunTag.Views is replaced by each funfx record, so it always holds the
            // host's current body views.
            if (Watchdog.IsHost || FunTag.Views.Count == 0) return;
            foreach (int v in FunTag.Views)
            {
                var view = PhotonView.Find(v);
                var p = view ? view.GetComponent<PhysGrabObject>() : null;
                if (p && p.photonTransformView) p.photonTransformView.OverrideExtrapolate(0.25f, 0.3f);
            }
        }

        /// <summary>
        /// KeyCode.None means unbound and never reads as held or pressed.
        /// </summary>
        private static bool Held(ConfigEntry<KeyCode> k) => k.Value != KeyCode.None && Input.GetKey(k.Value);
        private static bool Down(ConfigEntry<KeyCode> k) => k.Value != KeyCode.None && Input.GetKeyDown(k.Value);

        private static void PullSelect(bool haveRay, Ray ray, bool held)
        {
            // While held with a target, the choice is frozen, so moving the crosshair mid-pull
            // does not switch targets.
            if (held && PullTarget != null) return;   // 按住时冻结目标
            PullTarget = null;
            if (!haveRay) return;
            Watchdog.EnsureCands();
            if (Time.time >= _nextItems) { _nextItems = Time.time + 0.5f; RefreshItemCands(); }
            // A fresh list each call merges Watchdog's candidates with the extra items, hinges and
            // players from RefreshItemCands.
            var pool = new List<WdCand>(Watchdog.AllCands()); pool.AddRange(_itemCands);
            PullTarget = Watchdog.Pick(pool, ray);
        }

        // ---------- 天手力（按一下交换位置） ----------
        // 准星指着的目标会拿去和自己的位置对调。选目标和万象天引同一套候选池。
        private static void SwapSelect(bool haveRay, Ray ray)
        {
            // Cleared first, so no ray or no hit leaves SwapTarget null and DoSwap shows its
            // no-target toast.
            SwapTarget = null;
            if (!haveRay) return;
            Watchdog.EnsureCands();
            if (Time.time >= _nextItems) { _nextItems = Time.time + 0.5f; RefreshItemCands(); }
            var pool = new List<WdCand>(Watchdog.AllCands()); pool.AddRange(_itemCands);
            SwapTarget = Watchdog.Pick(pool, ray);
        }

        // ---------- 准星传送（按一下） ----------
        private static void Drill()
        {
            var me = PlayerAvatar.instance;
            // Dead players cannot drill, and the aim ray is taken again here rather than reused
            // from Tick.
            if (!me || me.deadSet || !Watchdog.AimRay(out var ray)) return;
            // Repeats the config range, so an edited value outside 5–100 m is still bounded.
            float maxD = Mathf.Clamp(DrillR.Value, 5f, 100f);
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            Vector3 hitPt;
            // A thin ray is tried first. If it misses, a 0.3 m sphere cast catches hits the ray
            // slipped past. Either hit is moved off the surface along its normal.
            if (Physics.Raycast(ray.origin, ray.direction, out var h, maxD, mask, QueryTriggerInteraction.Ignore))
                hitPt = h.point + h.normal * 0.5f;
            else if (Physics.SphereCast(ray.origin, 0.3f, ray.direction, out h, maxD, mask, QueryTriggerInteraction.Ignore))
                hitPt = h.point + h.normal * 0.6f;
            else { Ui.Toast(L.T("准星传送：准星没指到地方")); return; }
            // 防卡进地/半空：往下打一条找地面，没打中（悬崖外/半空）就不传
            if (!Physics.Raycast(hitPt + Vector3.up * 2f, Vector3.down, out var dn, 6f, mask, QueryTriggerInteraction.Ignore))
            { Ui.Toast(L.T("准星传送：下面是空的，没有传送")); return; }
            // The ground probe starts 2 m above the hit and reaches 6 m down, so ground must lie
            // within 4 m below it. The landing point is 0.3 m above that ground.
            hitPt = dn.point + Vector3.up * 0.3f;
            Admin.TeleportSelf(hitPt);
        }

        // 把自己和挑中的目标交换位置：房主本地执行，房客把请求发给房主。
        private static void DoSwap()
        {
            var me = PlayerAvatar.instance;
            var c = SwapTarget;
            // A dead player or no current target shows a toast and does nothing.
            if (!me || me.deadSet || c == null) { Ui.Toast(L.T("天手力：准星没有指着目标")); return; }
            string name = string.IsNullOrEmpty(c.Name) ? L.T("目标") : c.Name;
            // In single player, or on the master client, the swap runs here. Otherwise only the
            // target key and own position are sent. The success toast shows in both cases without
            // waiting for the host.
            if (!Net.Multiplayer || PhotonNetwork.IsMasterClient)
            {
                SwapWith(me, Net.MySid, c, me.transform.position);
                Ui.Toast(L.T("天手力") + "  " + L.F("已和 {0} 交换位置", name));
            }
            else
            {
                Act.SendSwap(c.Key, me.transform.position);
                Ui.Toast(L.T("天手力") + "  " + L.F("已和 {0} 交换位置", name));
            }
        }

        // 房主侧执行（本地按键和房客请求都走这里）。
        internal static void SwapWith(PlayerAvatar me, string actorSid, WdCand c, Vector3 myPos)
        {
            // Each case stores the target's position in other before moving the target to myPos,
            // and the caller is moved to other afterwards. Any early return leaves both where they
            // were.
            if (!me || c == null) return;
            Vector3 other;
            switch (c.Kind)
            {
                case WdKind.Enemy:
                    if (!c.Enemy || !c.Enemy.Enemy) return;
                    var er = c.Enemy.Enemy.HasRigidbody ? c.Enemy.Enemy.Rigidbody : null;
                    if (!er || !er.rb || !er.physGrabObject) return;
                    var pgoE = er.physGrabObject;
                    other = pgoE.transform.position;
                    // The enemy is loosened for 0.5 s before teleporting, so its follow logic does
                    // not snap it back.
                    EnemyLoose(pgoE, 0.5f);
                    pgoE.Teleport(myPos, pgoE.transform.rotation);
                    break;
                case WdKind.Player:
                    var vp = c.Player;
                    // Players must be alive, not the caller, and targetable by the caller's sid
                    // under Net.CanTarget.
                    if (!vp || vp == me || vp.deadSet || !Net.CanTarget(actorSid, Net.SidOf(vp))) return;
                    other = vp.transform.position;
                    Admin.Teleport(vp, myPos);
                    break;
                case WdKind.Valuable:
                    var pgoV = c.Val ? c.Val.physGrabObject : null;
                    if (!pgoV) return;
                    other = pgoV.transform.position;
                    // Valuables are made indestructible for 0.3 s, covering the teleport.
                    pgoV.OverrideIndestructible(0.3f);
                    pgoV.Teleport(myPos, pgoV.transform.rotation);
                    break;
                case WdKind.Prop:
                    var pgoR = c.Prop;
                    if (!pgoR) return;
                    other = pgoR.transform.position;
                    pgoR.Teleport(myPos, pgoR.transform.rotation);
                    break;
                case WdKind.Item:
                    var pgoI = c.Item ? c.Item.physGrabObject : null;
                    if (!pgoI) return;
                    var eqI = c.Item.GetComponent<ItemEquippable>();
                    if (eqI && eqI.isEquipped) return;   // 装备中的道具不搬家
                    other = pgoI.transform.position;
                    pgoI.Teleport(myPos, pgoI.transform.rotation);
                    break;
                default:
                    return;
            }
            // 自己在本地就走 TeleportSelf，否则走 Teleport。
            if (me.isLocal) Admin.TeleportSelf(other);
            else Admin.Teleport(me, other);
        }

        /// <summary>
        /// Keys with an i: or q: prefix, and p: keys added by RefreshItemCands, resolve from
        /// _itemMap. Everything else goes through Watchdog.
        /// </summary>
        internal static WdCand FindCandByKey(string key)
        {
            if (string.IsNullOrEmpty(key)) return null;
            // The same 0.5 s refresh applies here, so on the host a remote client's item key may
            // resolve up to 0.5 s late.
            if (Time.time >= _nextItems) { _nextItems = Time.time + 0.5f; RefreshItemCands(); }
            if (_itemMap.TryGetValue(key, out var c)) return c;
            if (key.StartsWith("i:") || key.StartsWith("q:")) return null;   // 道具/门/代币箱只在本表里找
            Watchdog.EnsureCands();
            // Keys not found locally are mapped by Watchdog.ResolveKey before the lookup.
            return Watchdog.FindCand(Watchdog.ResolveKey(key));
        }

        // 补充候选：道具、门/箱盖、代币箱，以及 Watchdog 候选池里没有的其他玩家。身上装备着的道具不算。
        private static void RefreshItemCands()
        {
            // Both collections are rebuilt from scratch, so destroyed or newly equipped items drop
            // out on the next refresh.
            _itemCands.Clear(); _itemMap.Clear();
            foreach (var ia in UnityEngine.Object.FindObjectsByType<ItemAttributes>(FindObjectsSortMode.None))
            {
                // Carts, helper orbs and this module's own bodies are never offered as targets.
                if (!ia || !ia.gameObject.activeInHierarchy || !ia.physGrabObject
                    || ia.GetComponent<PhysGrabCart>() || World.IsHelperOrb(ia.physGrabObject) || IsBody(ia.physGrabObject)) continue;
                var eq = ia.GetComponent<ItemEquippable>();
                if (eq && eq.isEquipped) continue;
                // Keys use the object's network id, so host and clients name the same object with
                // the same key.
                string key = "i:" + Watchdog.NetId(ia);
                var c = new WdCand { Key = key, Kind = WdKind.Item, Name = ia.item ? Names.ItemOf(ia.item) : "?", Item = ia };
                _itemCands.Add(c); _itemMap[key] = c;
            }
            foreach (var hin in UnityEngine.Object.FindObjectsByType<PhysGrabHinge>(FindObjectsSortMode.None))
            {
                if (!hin || hin.dead || !hin.gameObject.activeInHierarchy) continue;
                var p = hin.GetComponent<PhysGrabObject>();
                if (!p || !p.rb) continue;
                string key = "q:" + Watchdog.NetId(hin);
                var c = new WdCand { Key = key, Kind = WdKind.Prop, Name = L.T("门或箱盖"), Prop = p };
                _itemCands.Add(c); _itemMap[key] = c;
            }
            foreach (var cw in UnityEngine.Object.FindObjectsByType<CosmeticWorldObject>(FindObjectsSortMode.None))
            {
                var p = cw ? cw.physGrabObject : null;
                if (!p || !p.rb || !cw.gameObject.activeInHierarchy) continue;
                string key = "q:" + Watchdog.NetId(cw);
                var c = new WdCand { Key = key, Kind = WdKind.Prop, Name = L.T("代币箱"), Prop = p };
                _itemCands.Add(c); _itemMap[key] = c;
            }
            // Other living players are added as p: candidates only when Watchdog does not already
            // list that key.
            foreach (var pa in Admin.Players())
            {
                if (!pa || pa.isLocal || pa.deadSet) continue;
                string s = Net.SidOf(pa); if (string.IsNullOrEmpty(s)) continue;
                string key = "p:" + s;
                if (Watchdog.FindCand(key) != null) continue;
                var c = new WdCand { Key = key, Kind = WdKind.Player, Name = pa.playerName, Player = pa };
                _itemCands.Add(c); _itemMap[key] = c;
            }
        }

        // ====== 房主侧：收房客上行 ======
        internal static void OnRemote(string actor, object[] a)
        {
            // Host only. A packet with fewer than 10 elements, or any wrong type in slots 0–6, is
            // dropped without effect.
            if (!Watchdog.IsHost || a.Length < 10) return;
            if (a[0] is not int flags || a[1] is not Vector3 o || a[2] is not Vector3 d || a[3] is not int edges
                || a[4] is not float rr || a[5] is not float vr || a[6] is not int gk) return;
            string pk = a[7] as string ?? "";
            // An over-long pull key becomes empty, and over-long weapon names fall back to the
            // first item in PickItem.
            if (pk.Length > 24) pk = "";
            string mn = a[8] as string ?? "", tn = a[9] as string ?? "";
            if (mn.Length > 64) mn = "";
            if (tn.Length > 64) tn = "";
            // a[10]（位置）、a[11]（速度）是可选后缀 —— 旧包没有，保留旧行为。
            var s = StateFor(actor, true);
            s.Local = false;
            // Sane turns NaN or coordinates beyond 10000 into zero, and zero is treated as no
            // position.
            Vector3 pos = a.Length > 10 && a[10] is Vector3 gp ? Sane(gp) : Vector3.zero;
            // Seconds since the last accepted position from this client, used for the
            // finite-difference fallback.
            float dt = Time.time - s.OpAt;
            // 房客上行了速度就直接用（只取水平分量），否则按两包位置差估算。
            if (a.Length > 11 && a[11] is Vector3 rvel)
            {
                // The reported velocity keeps only its horizontal part, capped at 30 m/s.
                Vector3 rv = Sane(rvel); rv.y = 0f;
                s.OpVel = Vector3.ClampMagnitude(rv, 30f);
            }
            else if (pos != Vector3.zero && s.OpPos != Vector3.zero && dt > 0.005f && dt < 0.5f)
            {
                // Without a reported velocity: e.g. moving 0.5 m in 0.1 s gives 5 m/s, blended
                // halfway with the previous estimate. This only runs for 5–500 ms gaps, and speeds
                // of 30 m/s or more are ignored.
                Vector3 vv = (pos - s.OpPos) / dt; vv.y = 0f;
                if (vv.magnitude < 30f) s.OpVel = Vector3.Lerp(s.OpVel, vv, 0.5f);
            }
            else if (dt >= 0.5f) s.OpVel = Vector3.zero;
            // OpAt only advances on a usable position. Step uses it to age the extrapolation.
            if (pos != Vector3.zero) { s.OpPos = pos; s.OpAt = Time.time; }
            int before = s.Flags;
            Apply(s, flags, Sane(o), Sane(d), edges, rr, vr, gk, pk, mn, tn);
            // Only changes are logged, not every 20 ms packet.
            if (flags != before || edges != 0) Plugin.Log.LogInfo("[Fun] 收到 " + actor + " flags=" + flags + " edges=" + edges);
        }

        private static Vector3 Sane(Vector3 v)
            => float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || Mathf.Abs(v.x) > 10000f || Mathf.Abs(v.y) > 10000f || Mathf.Abs(v.z) > 10000f
                ? Vector3.zero : v;

        private static FunState StateFor(string sid, bool create)
        {
            if (_states.TryGetValue(sid, out var s)) return s;
            if (!create) return null;
            s = new FunState { Sid = sid };
            _states[sid] = s;
            return s;
        }

        /// <summary>
        /// LastPkt resets the 3 s timeout. A near-zero direction keeps the previous AimD. Radii and
        /// gun kind are clamped to the config ranges whatever the client sent.
        /// </summary>
        private static void Apply(FunState s, int flags, Vector3 o, Vector3 d, int edges, float rr, float vr, int gk, string pk, string mn, string tn)
        {
            s.LastPkt = Time.time;
            s.Flags = flags;
            s.AimO = o;
            if (d.sqrMagnitude > 0.0001f) s.AimD = d.normalized;
            s.RepelR = Mathf.Clamp(rr, 1f, 10f);
            s.VoidR = Mathf.Clamp(vr, 3f, 20f);
            s.GunKind = Mathf.Clamp(gk, 0, GunMax);
            s.MeleeName = mn;   // 空串 = 第一把；配置被房客改成不存在的名字也会落到第一把
            s.ThrowName = tn;
            s.PullKey = pk;
            // Edges are ORed, so several packets arriving between two HostTicks keep every press
            // until Step consumes them.
            s.Edges |= edges;
        }

        private static PlayerAvatar AvatarOf(FunState s)
        {
            // The avatar lookup by sid is cached for 0.5 s. A destroyed cached avatar forces a new
            // lookup.
            if (s.Av && Time.time < s.AvAt) return s.Av;
            s.AvAt = Time.time + 0.5f;
            s.Av = Admin.Players().FirstOrDefault(p => Net.SidOf(p) == s.Sid);
            return s.Av;
        }

        private static List<PhysGrabObject> _pgos = new();
        private static float _nextPgos;
        /// <summary>
        /// Scans the scene at most every 0.5 s for push, repel and void. The cached list can hold
        /// destroyed objects, which ObjectOk rejects.
        /// </summary>
        private static IEnumerable<PhysGrabObject> AllPgos()
        {
            if (Time.time >= _nextPgos)
            {
                _nextPgos = Time.time + 0.5f;
                _pgos = UnityEngine.Object.FindObjectsByType<PhysGrabObject>(FindObjectsSortMode.None).ToList();
            }
            return _pgos;
        }

        /// <summary>
        /// Void uses this to leave weapon items unfrozen inside the domain.
        /// </summary>
        private static bool IsWeaponItem(PhysGrabObject p)
        {
            var attr = p.GetComponent<ItemAttributes>();
            if (!attr || !attr.item) return false;
            switch (attr.item.itemType)
            {
                case SemiFunc.itemType.grenade:
                case SemiFunc.itemType.melee:
                case SemiFunc.itemType.gun:
                case SemiFunc.itemType.mine:
                case (SemiFunc.itemType)15:
                    return true;
            }
            return false;
        }

        // ====== 房主侧：每帧驱动 ======
        internal static void HostTick()
        {
            // Host only, and nothing happens until at least one state exists.
            if (!Watchdog.IsHost) return;
            if (_states.Count == 0) return;
            // Every 60 frames, destroyed bodies are dropped from _bodies and their ghost records
            // are forgotten.
            if (Time.frameCount % 60 == 0)
            {
                // 定期清掉已销毁的附身体和残影记录。
                _bodies.RemoveWhere(p => !p);
                foreach (var p in _ghosted.Keys.Where(p => !p).ToList()) GhostForget(p);
            }
            bool level = InPlay;
            // Iterates a copy, because timed-out or demoted states are removed inside the loop.
            foreach (var s in _states.Values.ToList())
            {
                // Only remote states can time out. The host's own state is refreshed directly by
                // Tick.
                bool timedOut = !s.Local && Time.time - s.LastPkt > 3f;
                // Anyone below CoOwner loses their state, unless it is the host's own local
                // state while the host can still act.
                bool dead = Net.RoleOf(s.Sid) < Role.CoOwner && (!s.Local || !Net.OwnerCanAct);
                // 不在关卡里只拆除、不删除 s：下一个活跃帧再重建。包超时或失去资格才真删。
                if (timedOut || dead || !level)
                {
                    // Outside a level a live state is torn down once and kept. Live becomes false,
                    // so later out-of-level frames skip the teardown.
                    if (s.Live || timedOut || dead) { Teardown(s); s.Live = false; }
                    s.Edges = 0;
                    if (timedOut || dead) { _states.Remove(s.Sid); }
                    continue;
                }
                s.Live = true;
                var av = AvatarOf(s);
                // With no avatar or a dead one, edges are discarded, so a press made while dead
                // does not fire after respawn.
                if (!av || av.deadSet) s.Edges = 0;
                else Step(s, av);
            }
        }

        // 整轮重置：造的东西和广播状态全部清空。
        internal static void ResetAll()
        {
            // Clears host state, client mirrors and all effect objects, and sets _lastSentFlags
            // back to -1 so the next Tick resends.
            _states.Clear();
            _bodies.Clear();
            _ghosted.Clear(); _ghostScan.Clear();
            _hingeCd.Clear();
            _bodySids.Clear();
            _ghostIds = new int[0];
            FunTag.Views.Clear();
            foreach (var f in _slots.Values) FxDestroy(f);
            _slots.Clear();
            _edgeAcc = 0; _repelLocal = false; _voidLocal = false; _lastSentFlags = -1;
            PullTarget = null;
        }

        // 撤掉所有造出来的东西并收起各项效果。
        private static void Teardown(FunState s)
        {
            // Destroys all three body lists, stops void and pull, and force-sends an all-off
            // record so clients drop the visuals.
            DestroyBodies(s.Guns); DestroyBodies(s.Melee); DestroyBodies(s.Throw);
            s.RepelOn = false;
            if (s.VoidOn) { VoidStop(s); s.VoidOn = false; }
            if (s.PullLock.Length > 0) PullRelease(s);
            s.Edges = 0;
            s.PushUntil = 0f;
            SendFx(s, true);
        }

        private static void Step(FunState s, PlayerAvatar av)
        {
            int fl = s.Flags;
            // Chest height. Local uses the controller position. Remote states use the client's
            // reported position if it is within 8 m (64 = 8²). _extrapVel is capped at 12 m/s and
            // fades linearly over 0.25 s of packet age: 10 m/s reported 0.1 s ago gives 6 m/s.
            Vector3 pos = av.transform.position + Vector3.up * 0.9f;
            if (s.Local && PlayerController.instance)
                pos = PlayerController.instance.transform.position + Vector3.up * 0.9f;
            else if (!s.Local && s.OpPos != Vector3.zero)
            {
                // 房客上报的位置离本人 8m 以内才采用。
                if ((s.OpPos - pos).sqrMagnitude < 64f) pos = s.OpPos;
            }
            // 远程房客按上行速度外推，随包龄衰减。
            _extrapVel = !s.Local
                ? Vector3.ClampMagnitude(s.OpVel, 12f) * Mathf.Clamp01(1f - (Time.time - s.OpAt) / 0.25f)
                : Vector3.zero;

            bool pressed = (fl & FAct) != 0;
            bool fireEdge = (s.Edges & EAct) != 0;
            // ActHeldT restarts on the first held frame and grows while held. Hold mode starts
            // after 0.3 s, so a 0.2 s tap fires only through its edge.
            if (pressed) { if (!s.ActWasHeld) s.ActHeldT = 0f; s.ActHeldT += Time.deltaTime; }
            s.HoldMode = pressed && s.ActHeldT > 0.3f;
            // releaseEdge is true on the one frame the key goes up. MeleeTick receives it.
            bool releaseEdge = s.ActWasHeld && !pressed;   // 本帧松手
            s.ActWasHeld = pressed;
            // 三种附身互斥：远程优先，其次近战，最后投掷物。
            bool guns = (fl & FGuns) != 0;
            // Only one body type is active at a time. The others get on=false and destroy their
            // bodies that same frame.
            bool melee = !guns && (fl & FMelee) != 0;
            bool thrown = !guns && !melee && (fl & FThrow) != 0;
            BodiesTick(s, av, pos, guns, fireEdge, s.HoldMode);
            MeleeTick(s, av, pos, melee, fireEdge, s.HoldMode, releaseEdge);
            ThrowTick(s, av, pos, thrown, fireEdge, s.HoldMode);

            // A push needs both the enabled bit and this frame's edge. It starts at the current
            // chest position and lasts 3 s.
            if ((fl & FOnPush) != 0 && (s.Edges & EPush) != 0)
            {
                Plugin.Log.LogInfo("[Fun] 神罗天征 " + s.Sid);
                // PushSeq goes into the SendFx signature, so a second push during the first still
                // changes it and resends.
                s.PushSeq++; s.PushStart = Time.time; s.PushUntil = Time.time + 3f; s.PushC = pos; s.PushBurst = true;
            }
            // Switching push off cuts any running push short.
            if ((fl & FOnPush) == 0) s.PushUntil = 0f;
            if (Time.time < s.PushUntil) PushTick(s, av);

            // 无下限：本人开关（FWantRepel）且功能已启用。
            bool repel = (fl & FOnRepel) != 0 && (fl & FWantRepel) != 0;
            // Logs only on transitions.
            if (repel != s.RepelOn) Plugin.Log.LogInfo("[Fun] 无下限 " + (repel ? "开" : "关") + " " + s.Sid);
            s.RepelOn = repel;
            if (s.RepelOn) RepelTick(s, av, pos);

            // The center and radius are locked when the domain opens, so moving or changing the
            // radius has no effect until it is toggled off and on.
            bool voidOn = (fl & FOnVoid) != 0 && (fl & FWantVoid) != 0;
            if (voidOn && !s.VoidOn)
            {
                s.VoidOn = true; s.VoidC = pos; s.VoidRadius = s.VoidR;
                Plugin.Log.LogInfo("[Fun] 无量空处 开 " + s.Sid + " 半径=" + s.VoidR);
            }
            else if (!voidOn && s.VoidOn) { VoidStop(s); s.VoidOn = false; }
            if (s.VoidOn) VoidTick(s, av);

            if ((fl & FOnPull) != 0 && (fl & FPull) != 0)
            {
                // The lock is taken from PullKey once, when the hold starts. An empty key leaves
                // the lock empty and PullTick is not called.
                if (s.PullLock.Length == 0) s.PullLock = s.PullKey ?? "";
                if (s.PullLock.Length > 0) PullTick(s, av);
            }
            else if (s.PullLock.Length > 0) PullRelease(s);

            s.Edges = 0;   // 边沿单帧有效，消费完必须清
            // _extrapVel is read inside Drive. Clearing it here keeps the next state's extrapolation from
            // leaking into Drive calls for another player.
            _extrapVel = Vector3.zero;
            // Runs every Step. SendFx itself throttles the sends.
            SendFx(s, false);
        }

        // 视线射线命中的最近静态点（墙/地面）；没命中就退回固定射程。
        private static Vector3 AimPoint(FunState s, float maxDist, Vector3 from)
        {
            // Returns a point 0.3 m short of the first wall, but never closer than 1.5 m. E.g. a
            // wall at 10 m gives 9.7 m; a wall at 1 m gives 1.5 m.
            int mask = SemiFunc.LayerMaskGetVisionObstruct();
            float hitDist = maxDist;
            if (Physics.Raycast(from, s.AimD, out var hit, maxDist, mask, QueryTriggerInteraction.Ignore))
                hitDist = hit.distance;
            return from + s.AimD * Mathf.Max(hitDist - 0.3f, 1.5f);
        }
        private static Vector3 AimPoint(FunState s, float maxDist) => AimPoint(s, maxDist, s.AimO);

        // ---------- 附身体生命周期 ----------

        private static FunBody Spawn(Item item, Vector3 pos, int kind)
        {
            // A null or invalid prefab returns null. Callers either retry next frame or keep the
            // old entry.
            if (item == null || item.prefab == null || !item.prefab.IsValid()) return null;
            // Multiplayer spawns go through Photon as room objects so every client sees them.
            // Single player uses a plain Unity Instantiate.
            GameObject go = SemiFunc.IsMultiplayer()
                ? PhotonNetwork.InstantiateRoomObject(item.prefab.ResourcePath, pos, Quaternion.identity)
                : UnityEngine.Object.Instantiate(item.prefab.Prefab, pos, Quaternion.identity);
            var pgo = go ? go.GetComponent<PhysGrabObject>() : null;
            if (!pgo) return null;
            var b = new FunBody { Pgo = pgo, Pv = go.GetComponent<PhotonView>(), Kind = kind, Item = item,
                Battery = go.GetComponent<ItemBattery>(), Melee = go.GetComponent<ItemMelee>(),
                Duck = go.GetComponent<ItemRubberDuck>() != null,
                Gun = go.GetComponent<ItemGun>(),
                Revolver = go.GetComponent<ItemGunRevolver>() };
            // 枪口：枪取 gunMuzzle，法杖取发射点；记下相对本体的朝向。
            var gun = go.GetComponentInChildren<ItemGun>();
            if (gun && gun.gunMuzzle) b.Muzzle = gun.gunMuzzle;
            else if (go.GetComponent<ItemStaffZeroGravity>()) b.Muzzle = go.GetComponent<ItemStaffZeroGravity>().projectileSpawnPoint;
            else if (go.GetComponent<ItemStaffVoid>()) b.Muzzle = go.GetComponent<ItemStaffVoid>().projectileSpawnPoint;
            else if (go.GetComponent<ItemStaffTorque>()) b.Muzzle = go.GetComponent<ItemStaffTorque>().projectileSpawnPoint;
            // The muzzle's rotation relative to the body, stored so BodiesTick can turn the whole
            // body until the muzzle faces the target.
            if (b.Muzzle) b.MuzzleLocal = Quaternion.Inverse(pgo.transform.rotation) * b.Muzzle.rotation;
            _bodies.Add(pgo);
            // Registering the view id lets clients recognise and extrapolate this body.
            if (b.Pv) FunTag.Views.Add(b.Pv.ViewID);
            return b;
        }

        private static void DestroyBodies(List<FunBody> list)
        {
            foreach (var b in list)
            {
                // Entries whose object is already gone are skipped. Destroy errors are swallowed,
                // and the list is emptied in every case.
                if (!b.Pgo) continue;
                _bodies.Remove(b.Pgo);
                GhostForget(b.Pgo);
                if (b.Pv) FunTag.Views.Remove(b.Pv.ViewID);
                try { if (SemiFunc.IsMultiplayer()) PhotonNetwork.Destroy(b.Pgo.gameObject); else UnityEngine.Object.Destroy(b.Pgo.gameObject); }
                catch { }
            }
            list.Clear();
        }

        // ---------- 残影：附身体 Collider → isTrigger ----------
        // 附身体的 Collider 在房主侧改成 isTrigger，身体之间、身体和玩家之间不会互相顶撞；
        // 房客侧按房主广播的 ViewID 表同步，表过期就恢复。
        private static void GhostForget(PhysGrabObject p)
        {
            _ghosted.Remove(p);
            _ghostScan.Remove(p);
        }

        private static void SetGhost(PhysGrabObject p, bool ghost)
        {
            // Ghosting switches an object's solid colliders to triggers. Unghosting switches back
            // only those it recorded.
            if (!p) return;
            if (ghost)
            {
                if (!_ghosted.TryGetValue(p, out var list))
                {
                    list = new List<Collider>();
                    _ghosted[p] = list;
                    _ghostScan[p] = 0f;
                }
                // Recorded colliders are forced back to trigger on every call, in case anything
                // reset them.
                foreach (var c in list) if (c && !c.isTrigger) c.isTrigger = true;
                // A full child scan runs at most every 0.12 s per object, picking up colliders
                // enabled after the first scan.
                if (_ghostScan.TryGetValue(p, out var next) && Time.time < next) return;
                _ghostScan[p] = Time.time + 0.12f;
                foreach (var c in p.GetComponentsInChildren<Collider>(true))
                {
                    // Only colliders that were solid and enabled are recorded, so restoring never
                    // changes a collider that started as a trigger.
                    if (c && !c.isTrigger && c.enabled) { c.isTrigger = true; list.Add(c); }
                }
                return;
            }
            if (_ghosted.TryGetValue(p, out var had))
                foreach (var c in had) if (c) c.isTrigger = false;
            GhostForget(p);
        }

        /// <summary>
        /// Only objects that are still bodies and have a PhotonView are reported to clients.
        /// </summary>
        private static int[] GhostList()
        {
            var ids = new List<int>();
            foreach (var p in _ghosted.Keys)
                if (p && _bodies.Contains(p) && p.photonView) ids.Add(p.photonView.ViewID);
            return ids.ToArray();
        }

        private static void ApplyClientGhost()
        {
            // Clients only, at most every 0.1 s.
            if (Watchdog.IsHost || Time.time < _nextGhostApply) return;
            _nextGhostApply = Time.time + 0.1f;
            // The host list is trusted for 1.5 s after the last funfx. After that every ghosted
            // object is restored.
            bool fresh = Time.time - _ghostAt < 1.5f;
            var keep = new HashSet<PhysGrabObject>();
            if (fresh)
            {
                foreach (int id in _ghostIds)
                {
                    var view = PhotonView.Find(id);
                    var p = view ? view.GetComponent<PhysGrabObject>() : null;
                    if (p) { keep.Add(p); SetGhost(p, true); }
                }
            }
            // Objects absent from the current list are restored, and destroyed ones are forgotten.
            foreach (var p in _ghosted.Keys.ToList())
            {
                if (!p) GhostForget(p);
                else if (!keep.Contains(p)) SetGhost(p, false);
            }
        }

        // 附身体不可抓、可选不可摧毁，有人抓着就强制松手；电池保持满电。
        private static void Untouchable(FunBody b, bool indestructible, bool ghost = true)
        {
            // Grabbing is blocked for 0.3 s and renewed every frame the body is driven.
            var p = b.Pgo;
            SetGhost(p, ghost);
            p.OverrideGrabDisable(0.3f);
            if (indestructible && p.impactDetector) p.impactDetector.destroyDisable = true;
            // Anyone already holding the body is made to let go. Multiplayer uses the override
            // release; single player releases directly.
            if (p.playerGrabbing.Count > 0)
            {
                foreach (var g in p.playerGrabbing.ToList())
                {
                    if (!g) continue;
                    if (SemiFunc.IsMultiplayer()) g.OverrideGrabRelease(p.photonView.ViewID, 0.5f);
                    else g.ReleaseObject(p.photonView.ViewID, 0.1f);
                }
            }
            // Checked every 10th frame: a battery under 90 is refilled to 100.
            if (b.Battery && b.Battery.batteryLife < 90f && Time.frameCount % 10 == 0) b.Battery.SetBatteryLife(100);
        }

        // 用速度把物体推向目标点；离得太远（>30m）直接传送。
        private static void Drive(PhysGrabObject p, Vector3 goal, Quaternion? rot, float gain = 14f, float max = 30f)
        {
            // Gravity-off and tracker overrides last 0.2 s and 0.5 s, so they lapse soon after
            // Drive stops being called.
            p.OverrideZeroGravity(0.2f);
            p.NetworkTrackerOverride(0.5f);
            var rb = p.rb;
            if (!rb || rb.isKinematic) return;
            Vector3 delta = goal - rb.position;
            // 900 = 30², so a target more than 30 m away is reached by teleport.
            if (delta.sqrMagnitude > 900f)
            {
                p.Teleport(goal, rot ?? rb.rotation);
                return;
            }
            // Velocity is proportional to distance, then capped. E.g. 1 m off at gain 14 gives 14
            // m/s; 3 m off gives 42, capped to 30. The remote player's extrapolated velocity is
            // added on top.
            rb.linearVelocity = Vector3.ClampMagnitude(delta * gain, max) + _extrapVel;
            if (rot.HasValue)
            {
                rb.angularVelocity = Vector3.zero;
                // The rotation is eased by a frame-rate independent fraction. At 60 fps
                // 1-exp(-14/60) is about 0.21 of the remaining angle per frame.
                rb.MoveRotation(Quaternion.Slerp(rb.rotation, rot.Value, 1f - Mathf.Exp(-14f * Time.deltaTime)));
            }
        }

        private static Vector3 FlatRight(FunState s)
        {
            Vector3 f = Vector3.ProjectOnPlane(s.AimD, Vector3.up);
            // Looking straight up or down has no horizontal part, so world forward is used
            // instead.
            if (f.sqrMagnitude < 0.01f) f = Vector3.forward;
            return Vector3.Cross(Vector3.up, f.normalized);
        }

        // 身体两侧的栏位：偶数在左、奇数在右，往上逐层排。
        private static Vector3 SideSlot(FunState s, Vector3 pos, int i, int perSide)
        {
            // Even indices sit on the left, odd on the right, 1.3 m out and 0.25 m ahead. With
            // perSide 3 rows rise 0.62 m from -0.3: i=0 left at -0.3, i=3 right at 0.32, i=5 right
            // at 0.94.
            float side = i % 2 == 0 ? -1f : 1f;
            int row = i / 2;
            float step = perSide <= 3 ? 0.62f : 0.4f;
            float height = -0.3f + step * row;
            Vector3 fwd = Vector3.ProjectOnPlane(s.AimD, Vector3.up).normalized;
            return pos + FlatRight(s) * side * 1.3f + Vector3.up * height + fwd * 0.25f;
        }

        // ---------- 远程武器附身 ----------
        private static void BodiesTick(FunState s, PlayerAvatar av, Vector3 pos, bool on, bool tap, bool hold)
        {
            if (!on)
            {
                if (s.Guns.Count > 0) DestroyBodies(s.Guns);
                return;
            }
            // Changing the gun kind destroys all guns so they respawn as the new kind.
            if (s.Guns.Count > 0 && s.Guns[0].Kind != s.GunKind) DestroyBodies(s.Guns);
            // Kinds with no item get a null item and become virtual slots.
            Item item = Fire.IsStaff(s.GunKind) || s.GunKind < 10 ? Fire.FindItem(s.GunKind) : null;
            for (int i = 0; i < 6; i++)
            {
                FunBody b = i < s.Guns.Count ? s.Guns[i] : null;
                Vector3 slot = SideSlot(s, pos, i, 3);
                // A destroyed real body is respawned once RespawnAt has passed. If the spawn fails
                // the old entry stays, so the next frame tries again.
                if (b != null && !b.Pgo && b.Item != null)
                {
                    _bodies.RemoveWhere(p => !p);
                    if (Time.time >= b.RespawnAt) s.Guns[i] = Spawn(b.Item, slot, s.GunKind) ?? b;
                }
                else if (b == null)
                {
                    // 没有对应道具的武器只占一个虚栏位，从栏位直接发射。
                    var nb = item != null ? Spawn(item, slot, s.GunKind) : new FunBody { Kind = s.GunKind };
                    if (nb != null) s.Guns.Add(nb);
                }
            }
            // Aim is measured from the chest, not the eye, out to 80 m.
            Vector3 aim = AimPoint(s, 80f, pos);
            foreach (var b in s.Guns) if (b.Pgo) Untouchable(b, true, true);
            for (int i = 0; i < s.Guns.Count; i++)
            {
                var b = s.Guns[i];
                Vector3 slot = SideSlot(s, pos, i, 3);
                Vector3 dir = (aim - slot).normalized;
                if (!b.Pgo) continue;
                Quaternion look = Quaternion.LookRotation(dir == Vector3.zero ? s.AimD : dir);
                // Multiplying by the inverse muzzle offset turns the body so its muzzle, not its
                // root, points along dir.
                Drive(b.Pgo, slot, look * Quaternion.Inverse(b.MuzzleLocal), 14f, 30f);
            }
            if (s.Guns.Count == 0) return;
            // A tap fires one random ready body. Hold mode tries all of them, and GunFire's own
            // readiness check limits the rate.
            if (tap)
            {
                var ready = new List<FunBody>();
                foreach (var b in s.Guns) if (GunReady(b)) ready.Add(b);
                if (ready.Count > 0) GunFire(s, av, ready[UnityEngine.Random.Range(0, ready.Count)], aim);
            }
            else if (hold)
            {
                foreach (var b in s.Guns) GunFire(s, av, b, aim);
            }
        }

        /// <summary>
        /// Kinds 0–6 fire through the real ItemGun. Higher kinds fire through Fire.FireAt on the
        /// Cooldown timer.
        /// </summary>
        private static bool IsGunKind(FunBody b) => b.Kind <= 6;
        private static bool Vanilla(FunBody b) => b.Pgo && b.Gun && IsGunKind(b);
        /// <summary>
        /// A real gun is ready when its state is Idle, and for a revolver also the revolver state.
        /// </summary>
        private static bool GunReady(FunBody b) => IsGunKind(b)
            ? Vanilla(b) && b.Gun.stateCurrent == ItemGun.State.Idle && (!b.Revolver || b.Revolver.currentState == ItemGunRevolver.State.Idle)
            : Time.time >= b.NextFire;

        /// <summary>
        /// Seconds between shots for the Fire.FireAt kinds.
        /// </summary>
        private static float Cooldown(int kind)
        {
            if (Fire.IsStaff(kind)) return 0.6f;
            if (kind == 10) return 0.8f;
            if (kind == 6 || kind == 11) return 0.35f;
            return 0.15f;
        }

        private static void GunFire(FunState s, PlayerAvatar av, FunBody b, Vector3 aim)
        {
            if (IsGunKind(b))
            {
                var gun = b.Gun;
                if (GunReady(b))
                {
                    // Marking the owner as the last grabber, with a 3 s grab timer, attributes the
                    // shot to that player.
                    b.Pgo.lastPlayerGrabbing = av;
                    b.Pgo.grabbedTimer = 3f;
                    var laser = b.Pgo.GetComponent<ItemGunLaser>();
                    if (laser && laser.semiLaser && laser.semiLaser.hurtCollider)
                        laser.semiLaser.hurtCollider.playerCausingHurtOverride = av;
                    gun.Shoot();
                }
                return;
            }
            if (Time.time < b.NextFire) return;
            b.NextFire = Time.time + Cooldown(b.Kind);
            int idx = s.Guns.IndexOf(b);
            // Shots start at the muzzle when the body exists. Otherwise they start at the slot
            // computed from the avatar.
            Vector3 from = b.Pgo && b.Muzzle ? b.Muzzle.position : SideSlot(s, av.transform.position + Vector3.up * 0.9f, Mathf.Max(0, idx), 3);
            Vector3 dir = (aim - from).normalized;
            if (dir == Vector3.zero) dir = s.AimD;
            // The muzzle offset is subtracted so Fire.FireAt's own forward offset puts the shot at
            // the muzzle.
            Fire.FireAt(b.Kind, from - Fire.MuzzleOffset(dir), dir, av, false);
        }

        /// <summary>
        /// The list is cached once it is non-empty. An empty result is retried on the next call.
        /// </summary>
        internal static List<Item> MeleeItems()
        {
            if (_meleeItems == null || _meleeItems.Count == 0)
                _meleeItems = Admin.Items().Where(it => it.itemType == SemiFunc.itemType.melee).ToList();
            return _meleeItems;
        }

        /// <summary>
        /// An exact item-name match wins. Otherwise the first entry is used, so an empty or unknown
        /// name picks the first item.
        /// </summary>
        private static Item PickItem(List<Item> list, string cur)
        {
            if (list.Count == 0) return null;
            foreach (var it in list) if (it.name == cur) return it;
            return list[0];
        }

        // ---------- 近战武器附身 ----------
        private static void MeleeTick(FunState s, PlayerAvatar av, Vector3 pos, bool on, bool tap, bool hold, bool release)
        {
            if (!on)
            {
                if (s.Melee.Count > 0) DestroyBodies(s.Melee);
                return;
            }
            Item item = PickItem(MeleeItems(), s.MeleeName);
            if (item == null) return;
            // Selecting a different item rebuilds all melee bodies.
            if (s.Melee.Count > 0 && s.Melee[0].Item != item) DestroyBodies(s.Melee);
            // Fills up to six, stopping at the first failed spawn.
            while (s.Melee.Count < 6)
            {
                var nb = Spawn(item, SideSlot(s, pos, s.Melee.Count, 3), 0);
                if (nb == null) break;
                s.Melee.Add(nb);
            }
            for (int i = 0; i < s.Melee.Count; i++)
            {
                var b = s.Melee[i];
                if (b.Pgo) continue;
                // A destroyed melee body is replaced from its Item as soon as RespawnAt has
                // passed.
                if (b.Item != null && Time.time >= b.RespawnAt)
                {
                    var nb = Spawn(b.Item, SideSlot(s, pos, i, 3), 0);
                    if (nb != null) s.Melee[i] = nb;
                }
                else if (b.RespawnAt == 0f) b.RespawnAt = Time.time + 1f;
            }
            // Melee aims at most 10 m out from the eye.
            Vector3 aim = AimPoint(s, 10f);
            if (tap)
            {
                // A tap launches the first idle body in round-robin order. E.g. with six bodies,
                // MeleeNext=4 and body 4 busy, body 5 launches and MeleeNext wraps to 0.
                for (int i = 0; i < s.Melee.Count; i++)
                {
                    var b = s.Melee[(s.MeleeNext + i) % s.Melee.Count];
                    if (b.Pgo && b.Phase == 0)
                    {
                        b.Phase = 1; b.PhaseT = 0f; b.Hold = false;
                        s.MeleeNext = (s.MeleeNext + i + 1) % s.Melee.Count;
                        break;
                    }
                }
            }
            // Hold mode launches every idle body and marks it Hold, so it stays out until release.
            if (hold)
            {
                foreach (var b in s.Melee)
                    if (b.Pgo && b.Phase == 0) { b.Phase = 1; b.PhaseT = 0f; b.Hold = true; }
            }
            // Phase：0 待在栏位 · 1 冲向准星并挥舞 · 2 回栏位
            for (int i = 0; i < s.Melee.Count; i++)
            {
                var b = s.Melee[i];
                if (!b.Pgo) continue;
                // An attacking body keeps solid colliders so it can hit things. Resting and
                // returning bodies are ghosted.
                Untouchable(b, true, b.Phase != 1);
                Vector3 slot = SideSlot(s, pos, i, 3);
                // The resting pose points along the aim, pitched 90° about the local X axis.
                Quaternion rest = Quaternion.LookRotation(s.AimD) * Quaternion.Euler(90f, 0f, 0f);
                if (b.Phase == 0)
                {
                    Drive(b.Pgo, slot, rest, 14f, 30f);
                    continue;
                }
                b.PhaseT += Time.deltaTime;
                if (b.Phase == 1)
                {
                    Vector3 to = aim - b.Pgo.rb.position;
                    // The body counts as arrived within 1.2 m or after 1.2 s. It then circles the
                    // aim point on a 0.9 m radius instead of heading straight at it.
                    bool near = to.magnitude < 1.2f || b.PhaseT > 1.2f;
                    float t = Time.time * 14f + i;
                    // The orbit angle advances about 14 radians per second (57 is degrees per
                    // radian), and index i staggers the bodies around the circle.
                    Vector3 orbit = aim + Quaternion.AngleAxis(t * 57f, s.AimD) * Vector3.up * 0.9f;
                    Drive(b.Pgo, near ? orbit : aim, null, 14f, near ? 40f : 30f);
                    if (b.Pgo.rb && !b.Pgo.rb.isKinematic)
                        b.Pgo.rb.angularVelocity = (Quaternion.AngleAxis(90f, Vector3.up) * s.AimD).normalized * 22f;
                    if (b.Melee && Time.time >= b.NextSwing)
                    {
                        // ForceSwing is triggered every 0.12 s, with the hurt collider credited to
                        // the owner.
                        b.NextSwing = Time.time + 0.12f;
                        var hc = b.Melee.GetComponentInChildren<HurtCollider>(true);
                        if (hc) hc.playerCausingHurtOverride = av;
                        b.Melee.ForceSwing(0.3f);
                    }
                    // A tapped body returns after 1.4 s. A held body returns once the key is no
                    // longer held.
                    bool back = !b.Hold && b.PhaseT > 1.4f;
                    if (b.Hold && !hold && !s.ActWasHeld) back = true;
                    if (back) { b.Phase = 2; b.PhaseT = 0f; }
                }
                else
                {
                    Drive(b.Pgo, slot, rest, 12f, 28f);
                    // The return ends within 0.6 m of the slot. After 3 s the body is teleported
                    // there instead.
                    if ((b.Pgo.rb.position - slot).magnitude < 0.6f || b.PhaseT > 3f)
                    {
                        if (b.PhaseT > 3f) b.Pgo.Teleport(slot, rest);
                        b.Phase = 0;
                        b.Hold = false;
                    }
                }
            }
        }

        /// <summary>
        /// Throwables are grenade-type items plus any item whose prefab has a rubber duck. The list
        /// is cached once non-empty.
        /// </summary>
        internal static List<Item> GrenadeItems()
        {
            if (_grenadeItems == null || _grenadeItems.Count == 0)
                _grenadeItems = Admin.Items().Where(it => it.itemType == SemiFunc.itemType.grenade
                    || (it.prefab != null && it.prefab.Prefab && it.prefab.Prefab.GetComponent<ItemRubberDuck>())).ToList();
            return _grenadeItems;
        }

        // ---------- 投掷物附身 ----------
        // Phase：0 绕身旋转 · 1 飞行 · 2 已引爆 · 3 回位
        private static void ThrowTick(FunState s, PlayerAvatar av, Vector3 pos, bool on, bool tap, bool hold)
        {
            if (!on)
            {
                if (s.Throw.Count > 0) DestroyBodies(s.Throw);
                return;
            }
            Item item = PickItem(GrenadeItems(), s.ThrowName);
            if (item == null) return;
            if (s.Throw.Count > 0 && s.Throw[0].Item != item) DestroyBodies(s.Throw);
            // Six slots 60° apart on a 1.3 m ring around the chest. The ring turns at 0.9 rad/s
            // with the negative sign.
            Vector3 center = pos;
            float spin = -Time.time * 0.9f;
            for (int i = 0; i < 6; i++)
            {
                float ang = spin - i * Mathf.PI / 3f;
                Vector3 slot = center + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.3f;
                FunBody b = i < s.Throw.Count ? s.Throw[i] : null;
                if (b == null)
                {
                    var nb = Spawn(item, slot, 0);
                    // Initial filling stops at the first failed spawn. A lost body is replaced at
                    // its slot right away.
                    if (nb == null) break;
                    s.Throw.Add(nb);
                }
                else if (!b.Pgo)
                {
                    var nb = Spawn(b.Item, slot, 0);
                    if (nb != null) s.Throw[i] = nb;
                }
                else
                {
                    // Orbiting and returning bodies are ghosted and not marked indestructible.
                    // Bodies in flight keep solid colliders.
                    Untouchable(b, false, b.Phase == 0 || b.Phase == 3);
                    if (b.Phase == 0)
                    {
                        Drive(b.Pgo, slot, null, 14f, 30f);
                        if (b.Pgo.rb && !b.Pgo.rb.isKinematic) b.Pgo.rb.angularVelocity = Vector3.zero;
                    }
                    else if (b.Phase == 3)
                    {
                        b.PhaseT += Time.deltaTime;
                        Drive(b.Pgo, slot, null, 10f, 25f);
                        // 0.5 is a squared distance, so the return ends within about 0.71 m, or by
                        // teleport after 3 s.
                        if ((b.Pgo.rb.position - slot).sqrMagnitude < 0.5f || b.PhaseT > 3f)
                        {
                            if (b.PhaseT > 3f) b.Pgo.Teleport(slot, Quaternion.identity);
                            b.Phase = 0;
                        }
                    }
                }
            }
            Vector3 aim = AimPoint(s, 80f, pos);
            // A tap launches one body. Hold mode launches another every 0.3 s.
            if (tap) ThrowLaunch(s, av, aim, center);
            else if (hold && Time.time >= s.NextHoldFire)
            {
                s.NextHoldFire = Time.time + 0.3f;
                ThrowLaunch(s, av, aim, center);
            }
            int mask = SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Default", "PhysGrabObject", "Player", "Enemy");
            foreach (var b in s.Throw)
            {
                if (!b.Pgo || b.Phase != 1) continue;
                b.PhaseT += Time.deltaTime;
                var rb = b.Pgo.rb;
                if (!rb) continue;
                // Ducks fly on their own physics and only return to orbit after 4 s.
                if (b.Duck)
                {
                    if (b.PhaseT > 4f) { b.Phase = 3; b.PhaseT = 0f; }
                    continue;
                }
                b.Pgo.OverrideZeroGravity(0.2f);
                // Other throwables fly in a straight line at 30 m/s with gravity off. Each frame a
                // sphere is swept one frame of travel plus 0.45 m ahead (60 fps: 0.5 + 0.45 = 0.95
                // m).
                rb.linearVelocity = b.Dir * 30f;
                float dist = 30f * Time.deltaTime + 0.45f;
                int n = Physics.SphereCastNonAlloc(rb.position, 0.25f, b.Dir, _hits, dist, mask, QueryTriggerInteraction.Ignore);
                bool hit = false;
                for (int i = 0; i < n && !hit; i++)
                {
                    var col = _hits[i].collider;
                    if (!col || col.transform.IsChildOf(b.Pgo.transform)) continue;
                    var pgo = col.GetComponentInParent<PhysGrabObject>();
                    // Other bodies and helper orbs never stop a throw.
                    if (pgo && (IsBody(pgo) || World.IsHelperOrb(pgo))) continue;
                    var pa = col.GetComponentInParent<PlayerAvatar>();
                    var pcHit = col.GetComponentInParent<PlayerController>();
                    // 刚出手时不炸到自己
                    bool self = (pa && pa == av) || (pcHit && av.isLocal)
                        || (pgo && pgo.GetComponent<PlayerTumble>() && av.tumble && pgo.GetComponent<PlayerTumble>() == av.tumble);
                    // Hits on the owner's own avatar, controller or tumble body are ignored for
                    // the first 1.5 s of flight.
                    if (!self || b.PhaseT >= 1.5f) hit = true;
                }
                if (hit) Detonate(b);
            }
        }

        // 挑朝向最接近视线方向的那个待命投掷物发射。
        private static bool ThrowLaunch(FunState s, PlayerAvatar av, Vector3 aim, Vector3 center)
        {
            // Picks the idle body whose horizontal offset best matches the aim, needing a dot
            // above 0.8. With six slots 60° apart the nearest is at most 30° off (cos 30° ≈ 0.87),
            // so it qualifies whenever it is idle.
            Vector3 fwd = Vector3.ProjectOnPlane(s.AimD, Vector3.up);
            fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
            FunBody best = null;
            float bestDot = 0.8f;
            foreach (var b in s.Throw)
            {
                if (!b.Pgo || b.Phase != 0 || !b.Pgo.rb) continue;
                Vector3 off = b.Pgo.rb.position - center;
                off.y = 0f;
                if (off.sqrMagnitude < 0.01f) continue;
                float dot = Vector3.Dot(off.normalized, fwd);
                if (dot > bestDot) { bestDot = dot; best = b; }
            }
            if (best == null) return false;
            Vector3 dir = (aim - best.Pgo.rb.position).normalized;
            // If the aim point lies well off the view (dot below 0.3), the plain view direction is
            // used.
            if (dir == Vector3.zero || Vector3.Dot(dir, s.AimD) < 0.3f) dir = s.AimD;
            best.Dir = dir;
            best.Phase = 1;
            best.PhaseT = 0f;
            // Ghosting is removed at launch so the thrown body collides from the start.
            SetGhost(best.Pgo, false);
            if (best.Duck)
            {
                var duck = best.Pgo.GetComponent<ItemRubberDuck>();
                var hc = duck ? duck.GetComponentInChildren<HurtCollider>(true) : null;
                if (hc) hc.playerCausingHurtOverride = av;
                if (best.Pgo.rb && !best.Pgo.rb.isKinematic)
                {
                    // A duck is thrown at 18 m/s with a random tumble, credited to the owner, and
                    // quacks.
                    best.Pgo.rb.linearVelocity = dir * 18f;
                    best.Pgo.rb.angularVelocity = UnityEngine.Random.insideUnitSphere * 6f;
                }
                if (duck) duck.Quack();
                return true;
            }
            var grenade = best.Pgo.GetComponent<ItemGrenade>();
            // Grenades record the owner as activator, and the toggle is switched on.
            if (grenade) grenade.SetActivator(av);
            var toggle = best.Pgo.GetComponent<ItemToggle>();
            if (toggle) toggle.ToggleItem(true, -1);
            return true;
        }

        private static void Detonate(FunBody b)
        {
            // Only grenades detonate. Any other body that hits something keeps its phase.
            var g = b.Pgo.GetComponent<ItemGrenade>();
            if (!g) return;
            b.Phase = 2;
            try
            {
                // Multiplayer sends the end RPC to everyone. Single player calls the non-public
                // method by reflection with a default PhotonMessageInfo.
                if (SemiFunc.IsMultiplayer() && b.Pv) b.Pv.RPC("TickEndRPC", RpcTarget.All);
                else typeof(ItemGrenade).GetMethod("TickEndRPC", BindingFlags.Instance | BindingFlags.NonPublic)?.Invoke(g, new object[] { default(PhotonMessageInfo) });
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 引爆投掷物出错: " + e.Message);
            }
        }

        // ---------- 受力判定 ----------
        private static bool VictimOk(FunState s, PlayerAvatar p)
        {
            // A victim must be alive, have a sid, and not be the skill's owner.
            if (!p || p.deadSet) return false;
            string sid = Net.SidOf(p);
            return !string.IsNullOrEmpty(sid) && sid != s.Sid;
        }

        private static bool ObjectOk(PhysGrabObject p, PlayerAvatar owner)
        {
            // Bodies, helper orbs, player tumble bodies, carts and anything the owner is holding
            // are never moved by push, repel or void.
            if (!p || !p.rb || IsBody(p) || World.IsHelperOrb(p) || p.GetComponent<PlayerTumble>() || p.GetComponent<PhysGrabCart>()) return false;
            foreach (var g in p.playerGrabbing)
                if (g && g.playerAvatar == owner) return false;
            return true;
        }

        private static void KnockPlayer(PlayerAvatar p, Vector3 vel)
        {
            if (!p || !p.tumble) return;
            // The player is tumbled for 0.6 s and the tumble body's velocity moves 60% toward vel.
            p.tumble.OverrideTumbleHold(0.6f);
            if (!p.tumble.isTumbling) p.tumble.TumbleSet(true, false, false);
            var pgo = p.tumble.physGrabObject;
            if (pgo && pgo.rb && !pgo.rb.isKinematic)
                pgo.rb.linearVelocity = Vector3.Lerp(pgo.rb.linearVelocity, vel, 0.6f);
        }

        // 敌人先晕/松开跟随，物理推力才推得动。
        private static void EnemyLoose(PhysGrabObject p, float time)
        {
            if (!p || !p.isEnemy) return;
            var er = p.GetComponent<EnemyRigidbody>();
            if (!er || !er.enemy) return;
            var en = er.enemy;
            // Unspawned or dead enemies are left alone. Others are stunned when they support it,
            // or else lose position and rotation following, and lose no-gravity in both cases.
            if ((en.EnemyParent && !en.EnemyParent.Spawned) || (en.HasHealth && en.Health.dead)) return;
            if (en.HasStateStunned) en.StateStunned.Set(time);
            else
            {
                er.DisableFollowPosition(time, er.stunResetSpeed);
                er.DisableFollowRotation(time, er.stunResetSpeed);
            }
            er.DisableNoGravity(time);
        }

        private static void HingeOpen(PhysGrabObject p)
        {
            var h = p.GetComponent<PhysGrabHinge>();
            if (!h || h.broken || h.dead) return;
            // Each call keeps the hinge from closing for 1 s. An open impulse is sent only to a
            // closed hinge, at most every 0.4 s per hinge.
            h.closeDisableTimer = 1f;
            if (!h.closed) return;
            if (_hingeCd.TryGetValue(h, out var cd) && Time.time < cd) return;
            // The cooldown map is wiped once it passes 300 entries.
            if (_hingeCd.Count > 300) _hingeCd.Clear();
            _hingeCd[h] = Time.time + 0.4f;
            h.OpenImpulse();
        }

        private static void PushObject(PhysGrabObject p, Vector3 dir, float accel)
        {
            EnemyLoose(p, 0.6f);
            HingeOpen(p);
            // The velocity change is scaled by deltaTime, so accel acts as m/s² while the push
            // runs.
            p.rb.AddForce(dir * accel * Time.deltaTime, ForceMode.VelocityChange);
        }

        // ---------- 神罗天征 ----------
        private static void PushTick(FunState s, PlayerAvatar av)
        {
            // Radius 6 m around PushC, the point where the push started, not the player's current
            // position.
            float r = 6f;
            bool burst = s.PushBurst;
            // The burst flag is consumed on the first tick of a push.
            s.PushBurst = false;
            foreach (var p in AllPgos())
            {
                if (!ObjectOk(p, av)) continue;
                Vector3 off = p.rb.position - s.PushC;
                float dist = off.magnitude;
                if (dist > r || dist < 0.05f) continue;
                // The outward direction is tilted upward by a quarter before normalising.
                Vector3 dir = (off.normalized + Vector3.up * 0.25f).normalized;
                if (burst)
                {
                    EnemyLoose(p, 1.5f);
                    HingeOpen(p);
                    // The burst adds 18 minus distance in m/s: 16 at 2 m, 13 at 5 m.
                    p.rb.AddForce(dir * (18f - dist), ForceMode.VelocityChange);
                }
                // Continuous push is 30 m/s² at the center, falling to 12 at the 6 m edge.
                PushObject(p, dir, 30f * (1f - dist / r * 0.6f));
            }
            foreach (var pa in Admin.Players())
            {
                if (!VictimOk(s, pa)) continue;
                Vector3 off = pa.transform.position + Vector3.up * 0.9f - s.PushC;
                // Players in range are knocked at 16 m/s at most every 0.12 s.
                if (off.magnitude <= r && Time.time >= s.NextPush)
                    KnockPlayer(pa, (off.normalized + Vector3.up * 0.3f).normalized * 16f);
            }
            if (Time.time >= s.NextPush) s.NextPush = Time.time + 0.12f;
        }

        // ---------- 无下限 ----------
        private static void RepelTick(FunState s, PlayerAvatar av, Vector3 pos)
        {
            // Unlike push, repel follows the owner's current chest position every frame.
            float r = s.RepelR;
            foreach (var p in AllPgos())
            {
                if (!ObjectOk(p, av) || p.rb.isKinematic) continue;
                Vector3 off = p.rb.position - pos;
                float dist = off.magnitude;
                if (dist > r) continue;
                // An object at the very center is pushed along the aim.
                Vector3 dir = off.sqrMagnitude < 0.01f ? s.AimD : off.normalized;
                EnemyLoose(p, 0.6f);
                HingeOpen(p);
                p.rb.linearVelocity = Vector3.Lerp(p.rb.linearVelocity, dir * 10f + Vector3.up * 0.5f, 0.6f);
                // A quarter of the overlap is removed each frame. E.g. radius 3 with an object at
                // 1 m moves it 0.5 m outward.
                p.rb.position += dir * (r - dist) * 0.25f;
            }
            // Players are knocked at 9 m/s, at most every 0.1 s.
            if (Time.time < s.NextRepel) return;
            s.NextRepel = Time.time + 0.1f;
            foreach (var pa in Admin.Players())
            {
                if (!VictimOk(s, pa)) continue;
                Vector3 off = pa.transform.position + Vector3.up * 0.9f - pos;
                if (off.magnitude < r) KnockPlayer(pa, off.normalized * 9f);
            }
        }

        // ---------- 无量空处 ----------
        private static void VoidTick(FunState s, PlayerAvatar av)
        {
            float r = s.VoidRadius;
            Vector3 c = s.VoidC;
            // Enemies are rescanned every 0.1 s. Objects and players are handled below.
            if (Time.time >= s.NextVoidEnemy)
            {
                s.NextVoidEnemy = Time.time + 0.1f;
                VoidEnemyScan(s, c, r);
            }
            foreach (var p in AllPgos())
            {
                if (!ObjectOk(p, av) || IsWeaponItem(p) || p.isEnemy) continue;
                Vector3 off = p.rb.position - c;
                float dist = off.magnitude;
                // Objects inside are kept kinematic. In the 1.5 m ring outside they are pushed out
                // at 5 m/s unless already leaving at 3 m/s or more.
                if (dist <= r) p.OverrideKinematic(0.2f);
                else if (dist < r + 1.5f && !p.rb.isKinematic)
                {
                    Vector3 dir = off.normalized;
                    if (Vector3.Dot(p.rb.linearVelocity, dir) < 3f) p.rb.linearVelocity = dir * 5f;
                }
            }
            if (Time.time < s.NextVoid) return;
            s.NextVoid = Time.time + 0.12f;
            foreach (var pa in Admin.Players())
            {
                if (!VictimOk(s, pa) || !pa.tumble) continue;
                string sid = Net.SidOf(pa);
                Vector3 body = pa.transform.position + Vector3.up * 0.9f;
                float dist = (body - c).magnitude;
                if (dist <= r)
                {
                    // 领域内的玩家钉在进入时的位置
                    if (!s.VoidPins.TryGetValue(sid, out var pin))
                    {
                        // Each player's pin is recorded once, on entry: the tumble body position
                        // if tumbling, otherwise 0.3 m above their feet.
                        pin = pa.isTumbling && pa.tumble.physGrabObject ? pa.tumble.physGrabObject.transform.position : pa.transform.position + Vector3.up * 0.3f;
                        s.VoidPins[sid] = pin;
                    }
                    pa.tumble.OverrideTumbleHold(1f);
                    if (!pa.tumble.isTumbling) pa.tumble.TumbleSet(true, false, false);
                    var pgo = pa.tumble.physGrabObject;
                    if (pgo)
                    {
                        // A pinned player drifting more than about 0.71 m (0.5 squared) is
                        // teleported back.
                        if ((pgo.transform.position - pin).sqrMagnitude > 0.5f) Admin.Teleport(pa, pin);
                        pgo.OverrideKinematic(0.3f);
                    }
                    // Remote mod users get a freeze command. The local player sets a freeze flag
                    // that lasts 0.6 s past the last tick. Players without the mod get only the
                    // tumble and pin.
                    if (!pa.isLocal && Net.HasMod(Net.PlayerOf(pa))) Net.SendCmd(Net.PlayerOf(pa), "wdf", true);
                    else if (pa.isLocal)
                    {
                        Net.LocalWdFreeze = true;
                        Net.LocalWdFreezeUntil = Time.time + 0.6f;
                    }
                }
                else if (dist < r + 1.5f) KnockPlayer(pa, (body - c).normalized * 10f);
            }
        }

        private static void VoidEnemyHold(FunState s, Enemy en)
        {
            // On first capture, enabled AI behaviours are paused and each hurt collider's
            // playerLogic is saved and switched off.
            if (!s.VoidEnemies.TryGetValue(en, out var vf))
            {
                vf = new VoidFrozen();
                s.VoidEnemies[en] = vf;
                foreach (var bh in en.GetComponents<Behaviour>())
                {
                    if (bh.enabled && Watchdog.IsAi(bh)) { bh.enabled = false; vf.Paused.Add(bh); }
                }
                foreach (var hc in en.GetComponentsInChildren<HurtCollider>(true))
                {
                    if (vf.Hurt.ContainsKey(hc)) continue;
                    vf.Hurt[hc] = hc.playerLogic;
                    hc.playerLogic = false;
                }
            }
            // These short timers are renewed by every 0.1 s scan, so they lapse shortly after
            // scanning stops.
            en.Freeze(0.6f);
            if (en.HasNavMeshAgent) en.NavMeshAgent.Stop(0.6f);
            if (en.HasVision) en.Vision.DisableVision(0.35f);
            en.DisableChase(0.35f);
        }

        private static void VoidEnemyRelease(Enemy en, VoidFrozen vf)
        {
            // Only the recorded behaviours and hurt flags are restored, and the freeze timer is
            // cleared.
            foreach (var bh in vf.Paused) if (bh) bh.enabled = true;
            foreach (var kv in vf.Hurt) if (kv.Key) kv.Key.playerLogic = kv.Value;
            if (en) en.FreezeTimer = 0f;
        }

        private static void VoidEnemyScan(FunState s, Vector3 c, float r)
        {
            var inside = new HashSet<Enemy>();
            foreach (var ep in Watchdog.SpawnedEnemies())
            {
                if (!ep || !ep.Enemy) continue;
                var en = ep.Enemy;
                if (en.HasHealth && en.Health.dead) continue;
                float dist = (Watchdog.BodyOf(en).position - c).magnitude;
                // 已冻住的敌人多给 0.8m 余量，免得在边缘来回抖
                if (dist <= r || (s.VoidEnemies.ContainsKey(en) && dist <= r + 0.8f))
                {
                    inside.Add(en);
                    VoidEnemyHold(s, en);
                    // The enemy's spawned timer is paused for 2 s on each scan.
                    ep.SpawnedTimerPause(2f);
                }
            }
            foreach (var kv in s.VoidEnemies.ToList())
            {
                // Destroyed enemies and those now outside are released and removed.
                if (!kv.Key || !inside.Contains(kv.Key))
                {
                    VoidEnemyRelease(kv.Key, kv.Value);
                    s.VoidEnemies.Remove(kv.Key);
                }
            }
        }

        private static void VoidStop(FunState s)
        {
            // Releases pinned players and every frozen enemy.
            ReleasePins(s);
            foreach (var kv in s.VoidEnemies.ToList()) VoidEnemyRelease(kv.Key, kv.Value);
            s.VoidEnemies.Clear();
        }

        private static void ReleasePins(FunState s)
        {
            foreach (var sid in s.VoidPins.Keys.ToList())
            {
                // Tumble is released only for players still found by sid. Pins for players who
                // left are simply dropped.
                var pa = Net.PlayerBySid(sid) != null ? Admin.Players().FirstOrDefault(x => Net.SidOf(x) == sid) : null;
                if (pa && pa.tumble)
                {
                    pa.tumble.tumbleOverrideTimer = 0f;
                    pa.tumble.TumbleSet(false, false, false);
                }
            }
            s.VoidPins.Clear();
        }

        // ---------- 万象天引 ----------
        private static void PullTick(FunState s, PlayerAvatar av)
        {
            // The target is resolved by key every frame, so a destroyed target just stops being
            // pulled.
            var c = FindCandByKey(s.PullLock);
            if (c == null) return;
            // The target is pulled to 1 m ahead of the eye, 0.15 m below it.
            Vector3 goal = s.AimO + s.AimD * 1f - Vector3.up * 0.15f;
            switch (c.Kind)
            {
                case WdKind.Enemy:
                    if (!c.Enemy || !c.Enemy.Enemy) return;
                    var er = c.Enemy.Enemy.HasRigidbody ? c.Enemy.Enemy.Rigidbody : null;
                    if (!er || !er.rb) return;
                    EnemyLoose(er.physGrabObject, 0.5f);
                    er.DeactivateCustomGravity(0.2f);
                    er.OverrideFollowPositionGravityDisable(0.2f);
                    Watchdog.PsiPush(er.rb, goal, er.physGrabObject);
                    return;
                case WdKind.Player:
                    var pa = c.Player;
                    // A player is pulled only if a valid victim, and is held in tumble for 1 s,
                    // renewed every frame.
                    if (!VictimOk(s, pa) || !pa.tumble) return;
                    pa.tumble.OverrideTumbleHold(1f);
                    if (!pa.tumble.isTumbling) pa.tumble.TumbleSet(true, false, false);
                    if (pa.tumble.physGrabObject && pa.tumble.physGrabObject.rb)
                        Watchdog.PsiPush(pa.tumble.physGrabObject.rb, goal, pa.tumble.physGrabObject);
                    return;
                case WdKind.Valuable:
                    var pv = c.Val ? c.Val.physGrabObject : null;
                    if (!pv || !pv.rb) return;
                    pv.OverrideIndestructible(0.3f);
                    Watchdog.PsiPush(pv.rb, goal, pv);
                    return;
                case WdKind.Prop:
                    var pp = c.Prop;
                    if (!pp || !pp.rb) return;
                    HingeOpen(pp);
                    Watchdog.PsiPush(pp.rb, goal, pp);
                    return;
                case WdKind.Item:
                    var pi = c.Item ? c.Item.physGrabObject : null;
                    if (!pi || !pi.rb) return;
                    var eq = c.Item.GetComponent<ItemEquippable>();
                    // An equipped item is never pulled.
                    if (eq && eq.isEquipped) return;
                    Watchdog.PsiPush(pi.rb, goal, pi);
                    return;
                default:
                    return;
            }
        }

        private static void PullRelease(FunState s)
        {
            // The lock is cleared before the target check, so the pull ends even if the target is
            // gone.
            var c = FindCandByKey(s.PullLock);
            s.PullLock = "";
            if (c == null) return;
            if (c.Kind == WdKind.Enemy && c.Enemy && c.Enemy.Enemy)
            {
                var en = c.Enemy.Enemy;
                if (en.HasRigidbody && en.Rigidbody.rb)
                {
                    // A released enemy stops dead and stays loose for 1 s. A released player
                    // leaves tumble.
                    en.Rigidbody.rb.linearVelocity = Vector3.zero;
                    EnemyLoose(en.Rigidbody.physGrabObject, 1f);
                }
            }
            else if (c.Kind == WdKind.Player && c.Player && c.Player.tumble)
            {
                c.Player.tumble.tumbleOverrideTimer = 0f;
                c.Player.tumble.TumbleSet(false, false, false);
            }
        }

        // ---------- 观感广播 ----------
        // 状态变化立即发，否则 0.4s 续一次；全关之后再发一次收尾。
        private static void SendFx(FunState s, bool force)
        {
            bool push = Time.time < s.PushUntil;
            bool repel = s.RepelOn;
            bool bodies = s.Guns.Count > 0 || s.Melee.Count > 0 || s.Throw.Count > 0;
            bool anyOn = s.VoidOn || push || repel || bodies;
            // When nothing is on and the last record was already off, nothing is sent. This gives
            // exactly one all-off record after everything stops, unless forced.
            if (!force && !anyOn && !s.FxWasOn) return;
            int[] ghosts = GhostList();
            // The signature packs the flags into bits 0–3 and PushSeq from bit 4, then folds in
            // each ghost id with *31, wrapping in C#'s default unchecked arithmetic.
            int sig = (s.VoidOn ? 1 : 0) | (repel ? 2 : 0) | (bodies ? 4 : 0) | (push ? 8 : 0) | s.PushSeq << 4;
            foreach (int id in ghosts) sig = sig * 31 + id;
            // A record goes out when the signature changes, or every 0.4 s while anything is on.
            if (!force && sig == s.FxSig && Time.time < s.NextFx) return;
            s.NextFx = Time.time + 0.4f;
            s.FxSig = sig;
            s.FxWasOn = anyOn;
            var av = AvatarOf(s);
            Vector3 pos = av ? av.transform.position + Vector3.up * 0.9f : Vector3.zero;
            if (s.Local && PlayerController.instance) pos = PlayerController.instance.transform.position + Vector3.up * 0.9f;
            // FxApply reads these by index: 0–2 void, 3–5 repel and owner position, 6 push age or
            // -1, 7 push center, 8 sid, 9 body view ids, 10 has-bodies, 11 ghost ids.
            object[] data =
            {
                s.VoidOn, s.VoidC, s.VoidRadius, repel, pos, s.RepelR,
                push ? Time.time - s.PushStart : -1f, s.PushC, s.Sid, TagList(), bodies, ghosts
            };
            // The host applies its own record directly. It goes only to other players running the
            // mod.
            FxApply(data);
            foreach (var pl in PhotonNetwork.PlayerListOthers)
                if (Net.HasMod(pl)) Net.SendCmd(pl, "funfx", data);
        }

        private static int[] TagList() => FunTag.Views.ToArray();

        internal static void FxApply(object[] d)
        {
            // Fewer than 9 elements are ignored. A sid seen for the first time gets a new slot.
            if (d == null || d.Length < 9) return;
            string sid = d[8] as string ?? "";
            if (!_slots.TryGetValue(sid, out var f))
            {
                f = new FxSlot { Sid = sid };
                _slots[sid] = f;
            }
            f.At = Time.time;
            f.VoidOn = (bool)d[0];
            f.VoidC = (Vector3)d[1];
            f.VoidR = (float)d[2];
            f.RepelOn = (bool)d[3];
            f.Pos = (Vector3)d[4];
            f.RepelR = (float)d[5];
            f.PushC = (Vector3)d[7];
            float pushAge = (float)d[6];
            // The push age becomes a local start time, changed only if it moves by more than 0.3
            // s. E.g. age 0.4 at t=10 gives 9.6; age 0.8 at t=10.4 also gives 9.6, so the
            // animation does not restart.
            if (pushAge >= 0f)
            {
                float t0 = Time.time - pushAge;
                if (Mathf.Abs(t0 - f.PushT0) > 0.3f) f.PushT0 = t0;
            }
            // Only clients take the ghost list, and its timestamp starts the 1.5 s freshness
            // window.
            if (!Watchdog.IsHost && d.Length > 11 && d[11] is int[] ghosts)
            {
                _ghostIds = ghosts;
                _ghostAt = Time.time;
            }
            if (d.Length > 10 && d[10] is bool hasBodies)
            {
                if (hasBodies) _bodySids[sid] = Time.time + 2f;
                else _bodySids.Remove(sid);
            }
            // Clients replace the whole body-view set with the host's list.
            if (d.Length > 9 && d[9] is int[] tags && !Watchdog.IsHost)
            {
                FunTag.Views.Clear();
                foreach (int v in tags) FunTag.Views.Add(v);
            }
        }

        private static Material MakeMat(Color c, bool zwrite, bool alwaysOnTop = false)
        {
            // The blend values are Unity's SrcAlpha (5) and OneMinusSrcAlpha (10), i.e. standard
            // alpha blending. Culling is off. Depth-writing materials go in queue 2000, the others
            // in 3000.
            var sh = Shader.Find("Hidden/Internal-Colored") ?? Shader.Find("Sprites/Default");
            if (!sh) return null;
            var m = new Material(sh) { hideFlags = HideFlags.HideAndDontSave };
            m.SetInt("_SrcBlend", 5);
            m.SetInt("_DstBlend", 10);
            m.SetInt("_Cull", 0);
            m.SetInt("_ZWrite", zwrite ? 1 : 0);
            if (alwaysOnTop && m.HasProperty("_ZTest")) m.SetInt("_ZTest", 0);
            m.color = c;
            m.renderQueue = zwrite ? 2000 : 3000;
            return m;
        }

        private static GameObject MakeSphere(Material m)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            // The primitive's collider is removed so effect spheres never touch physics. The
            // sphere starts hidden and inactive.
            if (col) UnityEngine.Object.Destroy(col);
            go.hideFlags = HideFlags.HideAndDontSave;
            if (m) go.GetComponent<Renderer>().material = m;
            go.GetComponent<Renderer>().shadowCastingMode = ShadowCastingMode.Off;
            go.GetComponent<Renderer>().receiveShadows = false;
            go.SetActive(false);
            return go;
        }

        /// <summary>
        /// Smoothstep: k=0.25 gives 0.156, k=0.5 gives 0.5.
        /// </summary>
        private static float Ease(float k) => k * k * (3f - 2f * k);

        /// <summary>
        /// The local player's own slot uses the controller position. Others use the cached avatar's
        /// visual position, falling back to the position in the record.
        /// </summary>
        private static Vector3 FxOwnerPos(FxSlot f)
        {
            if (f.Sid == Net.MySid && PlayerController.instance)
                return PlayerController.instance.transform.position + Vector3.up * 0.9f;
            if (Time.time >= f.AvAt)
            {
                f.AvAt = Time.time + 0.5f;
                f.Av = Admin.Players().FirstOrDefault(p => Net.SidOf(p) == f.Sid);
            }
            if (f.Av)
            {
                var vis = f.Av.playerAvatarVisuals;
                return (vis ? vis.visualPosition : f.Av.transform.position) + Vector3.up * 0.9f;
            }
            return f.Pos;
        }

        internal static void LateVisual()
        {
            if (_slots.Count == 0) return;
            float dt = Time.deltaTime;
            List<string> dead = null;
            foreach (var kv in _slots)
            {
                var f = kv.Value;
                // A slot is fresh for 1.5 s after its last record. Void fades in or out over 0.4 s
                // and repel over 0.25 s.
                bool fresh = Time.time - f.At < 1.5f;
                f.VoidK = Mathf.MoveTowards(f.VoidK, fresh && f.VoidOn ? 1f : 0f, dt / 0.4f);
                f.RepelK = Mathf.MoveTowards(f.RepelK, fresh && f.RepelOn ? 1f : 0f, dt / 0.25f);
                FxVoid(f);
                FxRepel(f, dt);
                FxPush(f);
                // A slot is destroyed once it is stale, both effects have faded, and any push is
                // over 1.2 s old.
                if (!fresh && f.VoidK <= 0f && f.RepelK <= 0f && Time.time - f.PushT0 > 1.2f)
                    (dead ??= new List<string>()).Add(kv.Key);
            }
            if (dead == null) return;
            foreach (var k in dead)
            {
                FxDestroy(_slots[k]);
                _slots.Remove(k);
            }
        }

        internal static void UnloadFx()
        {
            foreach (var f in _slots.Values) FxDestroy(f);
            _slots.Clear();
        }

        private static void FxDestroy(FxSlot f)
        {
            if (f.GVoid) UnityEngine.Object.Destroy(f.GVoid);
            if (f.GRepel) UnityEngine.Object.Destroy(f.GRepel);
            if (f.GPush) UnityEngine.Object.Destroy(f.GPush);
            if (f.MVoid) UnityEngine.Object.Destroy(f.MVoid);
            if (f.MRepel) UnityEngine.Object.Destroy(f.MRepel);
            if (f.MPush) UnityEngine.Object.Destroy(f.MPush);
        }

        private static void FxVoid(FxSlot f)
        {
            if (f.VoidK <= 0.001f)
            {
                if (f.GVoid) f.GVoid.SetActive(false);
                return;
            }
            if (!f.GVoid)
            {
                f.MVoid = MakeMat(Color.black, true, false);
                f.GVoid = MakeSphere(f.MVoid);
            }
            float k = Ease(f.VoidK);
            f.GVoid.transform.position = f.VoidC;
            // The scale is a diameter: VoidR 10 fully eased gives a 20 m sphere. Its alpha rises
            // with the same eased k.
            f.GVoid.transform.localScale = Vector3.one * (f.VoidR * 2f * k);
            if (f.MVoid) f.MVoid.color = new Color(0f, 0f, 0f, k);
            f.GVoid.SetActive(true);
        }

        private static void FxRepel(FxSlot f, float dt)
        {
            if (f.RepelK <= 0.001f)
            {
                if (f.GRepel) f.GRepel.SetActive(false);
                f.HavePos = false;
                return;
            }
            if (!f.GRepel)
            {
                f.MRepel = MakeMat(new Color(0.45f, 0.75f, 1f, 0.12f), false, false);
                f.GRepel = MakeSphere(f.MRepel);
            }
            Vector3 target = FxOwnerPos(f);
            // The local player's own bubble snaps to them. Others follow with 1-exp(-25·dt), about
            // 0.34 of the gap per frame at 60 fps.
            if (!f.HavePos || f.Sid == Net.MySid) { f.RepelCur = target; f.HavePos = true; }
            else f.RepelCur = Vector3.Lerp(f.RepelCur, target, 1f - Mathf.Exp(-25f * dt));
            float k = Ease(f.RepelK);
            // The size pulses by ±1.5% and the alpha wobbles around 0.11, both scaled by k.
            float pulse = 1f + 0.015f * Mathf.Sin(Time.time * 3f);
            f.GRepel.transform.position = f.RepelCur;
            f.GRepel.transform.localScale = Vector3.one * (f.RepelR * 2f * k * pulse);
            if (f.MRepel) f.MRepel.color = new Color(0.45f, 0.75f, 1f, (0.11f + 0.03f * Mathf.Sin(Time.time * 2.2f)) * k);
            f.GRepel.SetActive(true);
        }

        private static void FxPush(FxSlot f)
        {
            float age = Time.time - f.PushT0;
            // The push shockwave is drawn for 0.9 s from its synced start time.
            if (age < 0f || age > 0.9f)
            {
                if (f.GPush) f.GPush.SetActive(false);
                return;
            }
            if (!f.GPush)
            {
                f.MPush = MakeMat(new Color(1f, 1f, 1f, 0.35f), false, false);
                f.GPush = MakeSphere(f.MPush);
            }
            float t = age / 0.9f;
            // Ease-out cubic growth from scale 0.5 to 12: at t=0.5 it reaches 0.875 of the way,
            // about 10.6. The alpha fades as (1-t)².
            float grow = 1f - (1f - t) * (1f - t) * (1f - t);
            f.GPush.transform.position = f.PushC;
            f.GPush.transform.localScale = Vector3.one * Mathf.Lerp(0.5f, 12f, grow);
            if (f.MPush) f.MPush.color = new Color(1f, 1f, 1f, 0.38f * (1f - t) * (1f - t));
            f.GPush.SetActive(true);
        }

        internal static void DrawVoidOverlay()
        {
            // Draws only during the Repaint event.
            if (Event.current.type != EventType.Repaint || _slots.Count == 0) return;
            var cam = Esp.GameCam();
            if (!cam) return;
            float alpha = 0f;
            foreach (var f in _slots.Values)
            {
                if (f.VoidK <= 0.001f) continue;
                float k = Ease(f.VoidK);
                float dist = (cam.transform.position - f.VoidC).magnitude;
                float r = f.VoidR * k;
            }
            if (alpha <= 0.01f) return;
            // The GUI colour and matrix are saved and restored around the full-screen draw, so
            // later OnGUI drawing is unaffected.
            Color oldColor = GUI.color;
            Matrix4x4 oldMatrix = GUI.matrix;
            GUI.matrix = Matrix4x4.identity;
            GUI.color = new Color(0f, 0f, 0f, alpha);
            GUI.DrawTexture(new Rect(0f, 0f, Screen.width, Screen.height), Texture2D.whiteTexture);
            GUI.color = oldColor;
            GUI.matrix = oldMatrix;
        }

        /// <summary>
        /// Per-sid visual record on every mod user. The networked fields come from FxApply, and the
        /// fade values, smoothed position and effect objects are owned locally.
        /// </summary>
        private sealed class FxSlot
        {
            public float At;
            public bool VoidOn;
            public Vector3 VoidC;
            public float VoidR;
            public bool RepelOn;
            public Vector3 Pos;
            public float RepelR;
            public Vector3 PushC;
            /// <summary>
            /// Fade factors from 0 to 1, moved by LateVisual. Effects are hidden at 0.001 or below.
            /// </summary>
            public float VoidK;
            public float RepelK;
            public Vector3 RepelCur;
            public bool HavePos;
            public PlayerAvatar Av;
            public float AvAt;
            public GameObject GVoid;
            public GameObject GRepel;
            public GameObject GPush;
            public Material MVoid;
            public Material MRepel;
            public Material MPush;
            public string Sid = "";
            /// <summary>
            /// Starts far in the past so no push shockwave is drawn until one arrives.
            /// </summary>
            public float PushT0 = -100f;
        }
    }

    /// <summary>附身武器的 PhotonView id（主机下发，非主机据此识别）</summary>
    internal static class FunTag { public static readonly HashSet<int> Views = new HashSet<int>(); }
}
