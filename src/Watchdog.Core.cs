/*
 * Tracks what the crosshair points at among spawned enemies, other players (alive, or as a death
 * head) and valuables, lets the host lock one target into a control panel, and keeps each target's
 * effects applied every frame. Tick runs each frame. It rebuilds candidates every 0.4 s, picks the
 * hovered candidate with ray and box tests, handles the lock and list keys, and feeds panel input.
 * On the host it also advances every stored state. Candidates are keyed "e:", "p:" or "v:" plus an
 * id, and each key maps to at most one WdState in _states. GetState creates that state lazily and
 * TickStates drops it once nothing remains applied. LateTick and LockTick move enemies that are
 * driven, locked onto a target or tamed, and Release undoes everything a state applied.
 */
using BepInEx.Configuration;
using Photon.Pun;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.AI;

namespace HostToolkit;

/*
 * 准星看门狗：准星对准怪物、玩家或贵重物品时显示可用快捷键，
 * 按锁定键锁定目标；仅在确实有功能可用时显示。
 */
internal static partial class Watchdog
{
    /// <summary>
    /// Config entries stay null until Init binds them; Usable treats an unbound Enabled as off
    /// before reading any value.
    /// </summary>
    internal static ConfigEntry<bool> Enabled = null!;
    internal static ConfigEntry<KeyCode> Key = null!;
    internal static ConfigEntry<float> Range = null!;
    internal static ConfigEntry<KeyCode> ListKey = null!;
    /// <summary>
    /// Recomputed by UpdateHover each frame; stays null while a target is locked, the list is open
    /// or a UI is busy.
    /// </summary>
    internal static WdCand? Hover;
    /// <summary>
    /// Key of the target whose panel is open. Select sets it, Unlock clears it, and TickStates or
    /// EnemyTick clear it when the target disappears or dies.
    /// </summary>
    internal static string? Locked;
    /// <summary>
    /// Panel paging and scroll offset; both return to 0 when the panel switches to another target
    /// or the list opens.
    /// </summary>
    internal static int Page, Scroll;
    internal static bool ListOpen;
    internal static string? ListTarget;

    /// <summary>
    /// Effect state per target key. Entries outlive the candidate list, so effects keep running
    /// while a target is out of view until TickStates finds nothing left to undo.
    /// </summary>
    private static readonly Dictionary<string, WdState> _states = [];
    /// <summary>
    /// Candidates are reused across refreshes, so a WdCand object stays the same while its target
    /// exists with the same kind; keys not seen in a refresh are removed.
    /// </summary>
    private static readonly Dictionary<string, WdCand> _candMap = [];
    /// <summary>
    /// Candidates in the order of the last refresh; UpdateHover scans this list rather than the
    /// map.
    /// </summary>
    private static readonly List<WdCand> _cands = [];
    private static float _nextCands;
    /// <summary>
    /// Set when a watchdog key press was consumed, so Claims keeps reporting that key as taken
    /// until the lock key is released.
    /// </summary>
    private static bool _claimHeld;
    /// <summary>
    /// Key of the single enemy state allowed to hold view control; ViewAllowed rejects CtrlView on
    /// any other state.
    /// </summary>
    private static string? _viewKey;
    /// <summary>
    /// Player sid mapped to the Time.time until which TickHeals keeps topping that player up after
    /// Revive.
    /// </summary>
    private static readonly Dictionary<string, float> _heals = [];
    internal static readonly int[] PunishIdx = [];
    internal static readonly string[] PunishNames = [];

    private static readonly List<InputKey> _panelBlock = [];

    /// <summary>
    /// Game inputs disabled while an enemy is steered by keys, so the same keys don't also move or
    /// act for the local player.
    /// </summary>
    private static readonly List<InputKey> _interact =
    [
        InputKey.Walk, InputKey.Grab, InputKey.Sprint, InputKey.Heal, InputKey.LeanLeft, InputKey.LeanRight,
        InputKey.Slam, InputKey.Jump, InputKey.PocketAbility, InputKey.Crouch, InputKey.CrouchToggle
    ];

    private static readonly EnemyState[] _chaseStates = [];

    /// <summary>
    /// Binds the four settings under one section; the recognition range is limited to 5–100 metres
    /// and defaults to 40.
    /// </summary>
    internal static void Init(ConfigFile cfg)
    {
        Enabled = cfg.Bind("6.看门狗", "启用", true, "准星对准怪物、玩家、贵重物品时显示快捷键提示，仅房主（主机）可用");
        Key = cfg.Bind("6.看门狗", "锁定快捷键", KeyCode.F, "按下后锁定准星指着的目标，再按一次取消");
        Range = cfg.Bind("6.看门狗", "识别距离", 40f, new ConfigDescription("米", new AcceptableValueRange<float>(5f, 100f)));
        ListKey = cfg.Bind("6.看门狗", "已启用列表快捷键", KeyCode.Y, "按下后呼出菜单，列出哪些目标开着功能，并可取消");
    }

    /// <summary>
    /// Writes each entry's default back, casting DefaultValue to the entry's type.
    /// </summary>
    internal static void ResetDefaults()
    {
        Enabled.Value = (bool)Enabled.DefaultValue;
        Key.Value = (KeyCode)Key.DefaultValue;
        Range.Value = (float)Range.DefaultValue;
        ListKey.Value = (KeyCode)ListKey.DefaultValue;
    }

    /// <summary>
    /// True in single player or when this client is the Photon master client; only then are states
    /// ticked and enemies driven.
    /// </summary>
    internal static bool IsHost => !Net.Multiplayer || PhotonNetwork.IsMasterClient;

    internal static bool Usable =>
        Enabled != null && Enabled.Value && Net.OwnerCanAct && PlayerController.instance && SemiFunc.LevelGenDone();

    internal static bool Full => IsHost;

    /// <summary>
    /// The panel shows when a target is locked or the list is open, the feature is usable, and the
    /// separate watchdog menu is closed.
    /// </summary>
    internal static bool PanelOpen => (Locked != null || ListOpen) && Usable && !WatchdogMenu.Open;

    /// <summary>
    /// Lets other key handlers know that a key press belongs to the watchdog. The list key is
    /// claimed only while the list is open or a press is held. The lock key is also claimed while a
    /// target is hovered, locked or under psi control, so a caller can skip its own binding for the
    /// same key.
    /// </summary>
    internal static bool Claims(KeyCode k)
    {
        if (!Usable || !Enabled.Value) return false;
        if (ListKey.Value == k && (ListOpen || _claimHeld)) return true;
        return Key.Value == k && (Hover != null || Locked != null || _claimHeld || PsiRunning || ListOpen);
    }

    /// <summary>
    /// Null both when nothing is locked and when the locked key has no state yet.
    /// </summary>
    internal static WdState? LockedState => Locked != null && _states.TryGetValue(Locked, out var s) ? s : null;
    internal static WdKind LockedKind => LockedState?.Kind ?? WdKind.None;

    /// <summary>
    /// Per-frame cache of Admin.Players; every lookup within one frame shares a single list,
    /// refreshed when Time.frameCount changes.
    /// </summary>
    private static int _plFrame;
    private static List<PlayerAvatar> _plCache = [];

    internal static List<PlayerAvatar> Players()
    {
        if (_plFrame != Time.frameCount)
        {
            _plFrame = Time.frameCount;
            _plCache = Admin.Players();
        }
        return _plCache;
    }

    /// <summary>
    /// Linear search by sid; returns null when no player in this frame's list matches.
    /// </summary>
    internal static PlayerAvatar? PlayerBySid(string sid)
    {
        foreach (var p in Players())
            if (Net.SidOf(p) == sid) return p;
        return null;
    }

    /// <summary>
    /// Matches the Unity instance id, the same number that follows "e:" in candidate keys and in
    /// enemy Lock values.
    /// </summary>
    internal static EnemyParent? EnemyById(int id)
    {
        foreach (var p in Admin.LevelEnemies())
            if (p.GetInstanceID() == id) return p;
        return null;
    }

    internal static WdCand? FindCand(string? key) => key != null && _candMap.TryGetValue(key, out var c) ? c : null;

    /// <summary>
    /// Creates the state on first use, copying the target references and, for a valuable, its
    /// current dollar value as the starting Price. Later calls refresh only Kind and Name, so a
    /// player who died keeps the same state under kind Head.
    /// </summary>
    internal static WdState GetState(WdCand c)
    {
        if (!_states.TryGetValue(c.Key, out var s))
        {
            s = new WdState { Key = c.Key, Kind = c.Kind, Name = c.Name, Enemy = c.Enemy, Val = c.Val };
            if (c.Kind == WdKind.Valuable && c.Val) s.Price = c.Val!.dollarValueCurrent;
            _states[c.Key] = s;
        }
        s.Kind = c.Kind;
        s.Name = c.Name;
        return s;
    }

    /// <summary>
    /// Closes the list, then locks key if it is a current candidate. An unknown key leaves the lock
    /// unchanged. Page and scroll are reset only when the target changes, so selecting the same
    /// target again keeps its page.
    /// </summary>
    internal static void Select(string key)
    {
        ListOpen = false;
        ListTarget = null;
        var c = FindCand(key);
        if (c == null) return;
        GetState(c);
        if (Locked != key)
        {
            Page = 0;
            Scroll = 0;
        }
        Locked = key;
    }

    /// <summary>
    /// Unlocks first, so the list and a locked panel are never open together.
    /// </summary>
    internal static void OpenList()
    {
        Unlock();
        ListOpen = true;
        ListTarget = null;
        Page = 0;
        Scroll = 0;
    }

    /// <summary>
    /// Leaves Page untouched; only the scroll offset is reset.
    /// </summary>
    internal static void CloseList()
    {
        ListOpen = false;
        ListTarget = null;
        Scroll = 0;
    }

    internal static void Unlock()
    {
        Locked = null;
        Page = 0;
        Scroll = 0;
    }

    internal static void GoPage(int p)
    {
        Page = p;
        Scroll = 0;
    }

    /// <summary>
    /// Per-frame entry point. Hover must be computed before HandleKey reads it, and panel input
    /// runs after HandleKey has changed Locked or ListOpen in the same frame.
    /// </summary>
    internal static void Tick()
    {
        // When the feature becomes unusable, every applied effect is released so no enemy stays
        // possessed and no player stays frozen; hover, lock and list are cleared too.
        if (!Usable)
        {
            if (_states.Count > 0) ClearAll();
            Hover = null;
            Locked = null;
            ListOpen = false;
            return;
        }

        // Candidate rebuilding is throttled to once every 0.4 s; hover tests between refreshes use
        // the cached boxes and positions.
        if (Time.time >= _nextCands)
        {
            _nextCands = Time.time + 0.4f;
            RefreshCands();
        }

        // While the watchdog menu, key capture or typing is active, hover and keys are ignored and
        // an open list is closed.
        bool uiBusy = WatchdogMenu.Open || Keys.Capturing != null || Keys.Typing();
        UpdateHover(uiBusy);
        HandleKey(uiBusy);

        if (uiBusy && ListOpen) CloseList();
        if (ListOpen && !uiBusy)
        {
            WatchdogMenu.WatchdogListInput();
            // Control blocks last 0.1 s and are renewed every frame while the list or panel stays
            // open.
            if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _panelBlock);
        }

        var locked = LockedState;
        if (locked != null && !uiBusy)
        {
            WatchdogMenu.WatchdogPanelInput(locked);
            if (InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _panelBlock);
        }

        // Effects and timed heals advance only on the host.
        if (IsHost)
        {
            TickStates();
            TickHeals();
        }
    }

    /// <summary>
    /// Releases every state before forgetting it, so possessed AI, disabled hurt colliders, forced
    /// prices and frozen players are restored. It then drops all candidates and the key hold.
    /// </summary>
    private static void ClearAll()
    {
        foreach (var s in _states.Values.ToList()) Release(s);
        _states.Clear();
        _candMap.Clear();
        _cands.Clear();
        _viewKey = null;
        _claimHeld = false;
    }

    /// <summary>
    /// Keys seen in this pass are gathered in alive, and afterwards map entries whose key was not
    /// seen are removed. Dead enemies are skipped. A dead player appears only while its death head
    /// exists, as kind Head under the same "p:" key, and the local player and players without a sid
    /// are skipped.
    /// </summary>
    private static void RefreshCands()
    {
        var alive = new HashSet<string>();
        _cands.Clear();
        foreach (var ep in SpawnedEnemies())
        {
            if (ep.Enemy.HasHealth && ep.Enemy.Health.dead) continue;
            Add(alive, "e:" + ep.GetInstanceID(), WdKind.Enemy, Names.Enemy(ep), ep, null, null);
        }
        foreach (var p in Players())
        {
            if (!p || p.isLocal) continue;
            var sid = Net.SidOf(p);
            if (string.IsNullOrEmpty(sid)) continue;
            if (p.deadSet)
            {
                if (p.playerDeathHead) Add(alive, "p:" + sid, WdKind.Head, p.playerName, null, p, null);
            }
            else Add(alive, "p:" + sid, WdKind.Player, p.playerName, null, p, null);
        }
        foreach (var v in VisualEsp.ValuableList())
        {
            if (!v || !v.physGrabObject) continue;
            if (!v.gameObject.activeInHierarchy) continue;
            Add(alive, "v:" + v.GetInstanceID(), WdKind.Valuable, Names.ValuableOf(v.gameObject.name), null, null, v);
        }
        foreach (var k in _candMap.Keys.Where(k => !alive.Contains(k)).ToList()) _candMap.Remove(k);
    }

    /// <summary>
    /// The host uses the level's enemy list. A client scans the scene and keeps only active,
    /// spawned enemy parents that have an Enemy.
    /// </summary>
    private static List<EnemyParent> SpawnedEnemies()
    {
        if (IsHost) return Admin.LevelEnemies();
        var list = new List<EnemyParent>();
        foreach (var p in Object.FindObjectsByType<EnemyParent>(FindObjectsSortMode.None))
        {
            if (!p || !p.Enemy || !p.Spawned) continue;
            if (!p.gameObject.activeInHierarchy) continue;
            list.Add(p);
        }
        return list;
    }

    /// <summary>
    /// Reuses the candidate unless its kind changed: a player whose "p:sid" turns from Player to
    /// Head gets a fresh WdCand. All fields are overwritten on every pass.
    /// </summary>
    private static void Add(HashSet<string> alive, string key, WdKind kind, string name,
        EnemyParent? ep, PlayerAvatar? p, ValuableObject? vo)
    {
        alive.Add(key);
        if (!_candMap.TryGetValue(key, out var c) || c.Kind != kind)
        {
            c = new WdCand { Key = key };
            _candMap[key] = c;
        }
        c.Kind = kind;
        c.Name = name;
        c.Enemy = ep;
        c.Player = p;
        c.Val = vo;
        _cands.Add(c);
    }

    /// <summary>
    /// Prefers the third-person aim ray when available, otherwise shoots forward from the game
    /// camera; returns false only when neither exists.
    /// </summary>
    internal static bool AimRay(out Ray ray)
    {
        if (ThirdPerson.AimRay(out ray)) return true;
        var cam = VisualEsp.GameCam();
        if (!cam)
        {
            ray = default;
            return false;
        }
        ray = new Ray(cam.transform.position, cam.transform.forward);
        return true;
    }

    /// <summary>
    /// Picks the candidate whose padded bounds the aim ray enters first within Range, ignoring
    /// candidates behind vision-blocking geometry.
    /// </summary>
    private static void UpdateHover(bool uiBusy)
    {
        Hover = null;
        if (uiBusy || Locked != null || ListOpen || !AimRay(out var ray)) return;

        var range = Range.Value;
        var mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        var best = float.MaxValue;
        foreach (var c in _cands)
        {
            var to = c.Pos() - ray.origin;
            var distCenter = to.magnitude;
            // Cheap rejects before the box test: anything farther than Range plus 6 m, or more
            // than 3 m away and outside a cone of about 53 degrees around the aim (dot below 0.6).
            if (distCenter > range + 6f) continue;
            if (distCenter > 3f && Vector3.Dot(to / distCenter, ray.direction) < 0.6f) continue;

            var box = c.Box();
            // The padding grows with distance so far targets stay easy to hit: at 40 m the box
            // size grows by 0.2 + 40 × 0.012 = 0.68 m.
            box.Expand(0.2f + distCenter * 0.012f);
            float td;
            // Standing inside the box counts as a hit at distance 0, which wins over any other
            // candidate.
            if (box.Contains(ray.origin)) td = 0f;
            else if (!box.IntersectRay(ray, out td)) continue;
            if (td > range || td >= best) continue;
            // Past 0.5 m, an obstruction raycast stops 0.25 m short of the box entry, so geometry
            // just at the target's surface does not hide it.
            if (td > 0.5f && Physics.Raycast(ray.origin, ray.direction, out _, td - 0.25f, mask, QueryTriggerInteraction.Ignore))
                continue;

            c.Dist = td;
            best = td;
            Hover = c;
        }
    }

    /// <summary>
    /// The list key is handled first and ends the frame's key handling. The lock key then acts in
    /// priority order: stop psi and lock its target, close the list, unlock, or lock the hovered
    /// candidate.
    /// </summary>
    private static void HandleKey(bool uiBusy)
    {
        var listK = ListKey.Value;
        // The list key is ignored when it equals the lock key, so one press never does both. The
        // list does not open while psi control runs.
        if (listK != 0 && !uiBusy && Input.GetKeyDown(listK) && listK != Key.Value)
        {
            _claimHeld = true;
            if (ListOpen) CloseList();
            else if (PsiActive() == null) OpenList();
            return;
        }

        var k = Key.Value;
        if (k == 0 || uiBusy)
        {
            _claimHeld = false;
            return;
        }
        // The hold flag drops as soon as the lock key is up, even without a new press.
        if (!Input.GetKey(k)) _claimHeld = false;
        if (!Input.GetKeyDown(k)) return;

        // Pressing the lock key during psi control stops it and opens the panel for the same
        // target.
        var psi = PsiActive();
        if (psi != null)
        {
            _claimHeld = true;
            var key = psi.Key;
            PsiStop(psi);
            Select(key);
            return;
        }
        if (ListOpen)
        {
            _claimHeld = true;
            CloseList();
            return;
        }
        if (Locked != null)
        {
            _claimHeld = true;
            Unlock();
            return;
        }
        if (Hover != null)
        {
            _claimHeld = true;
            Select(Hover.Key);
        }
    }

    /// <summary>
    /// Iterates over a copy because states are removed inside the loop; needFast collects whether
    /// any enemy is steered by keys this frame.
    /// </summary>
    private static void TickStates()
    {
        var needFast = false;
        foreach (var s in _states.Values.ToList())
        {
            // Players and heads are checked through the sid after the two-character "p:" prefix.
            bool gone = s.Kind switch
            {
                WdKind.Enemy => !s.Enemy || !s.Enemy!.Enemy,
                WdKind.Valuable => !s.Val || !s.Val!.physGrabObject,
                _ => !PlayerBySid(s.Key[2..]),
            };
            if (gone)
            {
                Release(s);
                _states.Remove(s.Key);
                if (Locked == s.Key) Unlock();
                continue;
            }

            if (s.Kind == WdKind.Enemy) { EnemyTick(s); needFast |= s.CtrlDir || s.CtrlView; }
            else if (s.Kind == WdKind.Valuable) ValuableTick(s);
            else PlayerTick(s);

            // A state is dropped only when no feature flag is on, nothing applied is left to undo,
            // and it is not the locked target, so an open panel keeps its state.
            if (!s.AnyFeature && s.InvUntil < Time.time && !s.PriceApplied && !s.VFrozenApplied && !s.PFrozenApplied && !s.HurtOff
                && s.Paused.Count == 0 && !s.SpeedMod && !s.Driving && Locked != s.Key)
                _states.Remove(s.Key);
        }

        // Both blocks last 0.1 s and are renewed by each host tick while the condition holds.
        if (needFast && InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _interact);
        if (PsiRunning && InputManager.instance) InputManager.instance.DisableControlsSpecific(0.1f, _psiBlock);
    }

    /// <summary>
    /// Undoes everything a state applied: psi, possession, agent speed, hurt colliders, price,
    /// valuable freeze, player freeze, manual driving and view control. It clears PriceOn, PFreeze
    /// and CtrlView but leaves Freeze, Blind, Tame, Invincible and VFreeze as they are; EnemyTick
    /// clears the enemy flags itself after calling it.
    /// </summary>
    private static void Release(WdState s)
    {
        PsiStop(s);
        Unpossess(s);
        if (s.Kind == WdKind.Enemy && s.Enemy && s.Enemy!.Enemy)
            ReleaseAgent(s, s.Enemy!.Enemy);
        RestoreHurt(s);
        if (s.PriceApplied && s.Val) SetPrice(s.Val!, s.OrigPrice);
        s.PriceApplied = false;
        s.PriceOn = false;
        if (s.VFrozenApplied && s.Val && s.Val!.physGrabObject)
        {
            s.Val.physGrabObject.OverrideKinematic(0f);
            s.Val.physGrabObject.OverrideGrabDisable(0f);
        }
        s.VFrozenApplied = false;
        // The player's tumble is ended only when no Admin effect in the listed sets is also
        // keeping that sid tumbling.
        if (s.PFrozenApplied)
        {
            var p = PlayerBySid(s.Key[2..]);
            if (p && p.tumble)
            {
                var sid = s.Key[2..];
                if (!Admin.TumbleLoop.Contains(sid) && !Admin.PinFront.Contains(sid) && !Admin.FxTranq.Contains(sid) && !Admin.FxRoll.Contains(sid) && !Admin.FxZap.Contains(sid))
                {
                    p.tumble.tumbleOverrideTimer = 0f;
                    p.tumble.TumbleSet(false, false, false);
                }
            }
        }
        s.PFrozenApplied = false;
        s.PFreeze = false;
        if (s.Driving && s.Enemy && s.Enemy!.Enemy) EndDrive(s, s.Enemy!.Enemy);
        s.CtrlView = false;
        if (_viewKey == s.Key) _viewKey = null;
    }

    /// <summary>
    /// Host tick for one enemy state. It keeps the enemy healed, releases it on death, possesses or
    /// unpossesses its AI, resolves the lock target, then applies exactly one behaviour: freeze,
    /// manual or psi control, attacking a player, fighting an enemy, tame or blind. Slow work runs
    /// every 0.2 s.
    /// </summary>
    private static void EnemyTick(WdState s)
    {
        var ep = s.Enemy!;
        var en = ep.Enemy;

        // Invincibility heals back to full at most every 0.5 s rather than blocking damage.
        if (s.Invincible && en.HasHealth && !en.Health.dead
            && en.Health.healthCurrent < en.Health.health && Time.time >= s.NextHeal)
        {
            s.NextHeal = Time.time + 0.5f;
            en.Health.healthCurrent = en.Health.health;
        }

        // On death every effect is undone and the enemy flags are cleared, so a dead enemy's state
        // can be dropped by TickStates.
        if (en.HasHealth && en.Health.dead)
        {
            Release(s);
            s.Freeze = s.Blind = s.CtrlDir = s.Tame = false;
            s.Lock = null;
            if (Locked == s.Key) Unlock();
            return;
        }

        // Possession is dropped when no take-over mode is active or the enemy is frozen, so
        // freezing works on the enemy's own AI.
        if (s.Paused.Count > 0 && (!TakesOver(s) || s.Freeze)) Unpossess(s);
        // A nav agent whose speed was raised by AgentGoto is restored once neither a lock nor tame
        // needs it.
        if (s.SpeedMod && s.Lock == null && !s.Tame) ReleaseAgent(s, en);

        if (!ep.Spawned) return;

        if (!s.AnyEnemy)
        {
            RestoreHurt(s);
            return;
        }

        // The slow tick fires every 0.2 s. Timed effects below last longer than that, for example
        // a 0.35 s blind or a 0.6 s freeze, so they overlap without gaps.
        bool slow = Time.time >= s.NextSlow;
        if (slow)
        {
            s.NextSlow = Time.time + 0.2f;
            ep.SpawnedTimerPause(2f);
            // Manual steering is ended when no mode that moves the enemy remains.
            if (s.Driving && !s.CtrlDir && !s.CtrlView && !s.Tame && s.Lock == null) EndDrive(s, en);
        }

        bool attack = false;
        if (TakesOver(s) && !s.Freeze) Possess(s, en);
        else if (s.Paused.Count > 0) Unpossess(s);

        PlayerAvatar? target = null;
        EnemyParent? hostile = null;
        // A lock is either "p:" plus a player sid or an enemy instance id after the prefix. It is
        // cleared when the player is dead or disabled, or the enemy is missing or dead.
        if (s.Lock != null)
        {
            if (s.Lock.StartsWith("p:"))
            {
                target = PlayerBySid(s.Lock[2..]);
                if (!target || target!.deadSet || target.isDisabled) { s.Lock = null; target = null; }
            }
            else
            {
                hostile = EnemyById(int.Parse(s.Lock[2..]));
                if (!hostile || !hostile!.Enemy || (hostile.Enemy.HasHealth && hostile.Enemy.Health.dead))
                { s.Lock = null; hostile = null; }
            }
        }

        // Taken before CtrlView may be cleared below, so a view control that just lost its slot
        // still counts as moving for this frame.
        bool moving = s.CtrlDir || s.CtrlView;
        if (s.CtrlView && !ViewAllowed(s)) s.CtrlView = false;

        // Frozen enemies only receive freeze, stop and optional blind. Blind is passed as the
        // allow flag to ApplyHurt, so a frozen and blinded enemy keeps its hurt colliders.
        if (s.Freeze)
        {
            if (slow)
            {
                en.Freeze(0.6f);
                if (en.HasNavMeshAgent) en.NavMeshAgent.Stop(0.6f);
            }
            if (s.Blind & slow) Blind(en);
            ApplyHurt(s, s.Blind);
            return;
        }

        // Under manual or psi control the enemy is blinded every frame and its hurt colliders are
        // switched off.
        if (moving || s.Psi)
        {
            Blind(en);
            if (s.CtrlView) ViewKeys(s);
            ApplyHurt(s, false);
            return;
        }

        // Attacking a locked player refreshes the forced chase on slow ticks and tries a melee hit
        // each frame within 3.4 m.
        if (target)
        {
            attack = true;
            if (slow) ForceChase(en, target!);
            Melee(s, en, 3.4f, target);
        }
        else if (hostile)
        {
            var hostilePos = hostile!.Enemy.transform.position;
            // 7.84 is 2.8 squared: within 2.8 m the hostile enemy takes 35 damage at most every
            // 0.8 s, with the direction from this enemy toward it tilted slightly upward.
            if ((hostilePos - BodyOf(en).position).sqrMagnitude < 7.84f
                && Time.time >= s.NextHit)
            {
                s.NextHit = Time.time + 0.8f;
                if (hostile.Enemy.HasHealth)
                    hostile.Enemy.Health.Hurt(35, (hostilePos - BodyOf(en).position).normalized
                        + Vector3.up * 0.2f);
            }
        }
        else if (s.Tame)
        {
            if (slow) Blind(en);
        }
        else if (s.Blind & slow) Blind(en);
        // Passing attack as allow keeps hurt colliders active only while the enemy is attacking a
        // locked player.
        if (slow) ApplyHurt(s, attack);
    }

    /// <summary>
    /// Decides whether a component is AI logic that possession should switch off. It accepts
    /// EnemyState* components except stunned, spawn and despawn, or Enemy* components with a nested
    /// State type, excluding names containing Anim, Head, Visual or Audio. Enemy and EnemyParent
    /// themselves are never disabled.
    /// </summary>
    private static bool IsAi(Behaviour b)
    {
        if (!b || b is Enemy || b is EnemyParent) return false;
        var t = b.GetType();
        var n = t.Name;
        if (n.StartsWith("EnemyState"))
            return n != "EnemyStateStunned" && n != "EnemyStateSpawn" && n != "EnemyStateDespawn";
        if (!n.StartsWith("Enemy") || n.EndsWith("Anim") || n.Contains("Head") || n.Contains("Visual") || n.Contains("Audio"))
            return false;
        return t.GetNestedType("State", BindingFlags.Public | BindingFlags.NonPublic) != null;
    }

    /// <summary>
    /// Runs only once per possession; Paused records exactly which components it disabled so
    /// Unpossess enables only those again.
    /// </summary>
    private static void Possess(WdState s, Enemy en)
    {
        if (s.Paused.Count > 0) return;
        foreach (var b in en.GetComponents<Behaviour>())
        {
            if (!b.enabled || !IsAi(b)) continue;
            b.enabled = false;
            s.Paused.Add(b);
        }
    }

    private static void Unpossess(WdState s)
    {
        foreach (var b in s.Paused)
            if (b) b.enabled = true;
        s.Paused.Clear();
        s.HoldSet = false;
    }

    private static bool TakesOver(WdState s) => s.CtrlDir || s.CtrlView || s.Psi || s.Tame;
    private static bool ViewAllowed(WdState s) => _viewKey == null || _viewKey == s.Key;

    /// <summary>
    /// Each call lasts 0.35 s, longer than the 0.2 s slow tick that repeats it, so the blind never
    /// lapses between calls.
    /// </summary>
    private static void Blind(Enemy en)
    {
        if (en.HasVision) en.Vision.DisableVision(0.35f);
        en.DisableChase(0.35f);
        if (System.Array.IndexOf(_chaseStates, en.CurrentState) >= 0) en.CurrentState = EnemyState.Roaming;
    }

    /// <summary>
    /// Marks the player as seen by setting its vision trigger count to at least VisionsToTrigger,
    /// then points targeting at the player. The state is switched to ChaseBegin, or to Chase if
    /// there is no ChaseBegin, unless the enemy is already chasing, stunned, spawning or
    /// despawning.
    /// </summary>
    private static void ForceChase(Enemy en, PlayerAvatar p)
    {
        if (!p || !p.photonView) return;
        en.DisableChaseTimer = 0f;
        var vid = p.photonView.ViewID;
        if (en.HasVision)
        {
            en.Vision.DisableTimer = 0f;
            en.Vision.VisionTriggered[vid] = true;
            en.Vision.VisionsTriggered[vid] = Mathf.Max(en.Vision.VisionsTriggered.TryGetValue(vid, out var n) ? n : 0, en.Vision.VisionsToTrigger);
        }
        en.TargetPlayerAvatar = p;
        en.TargetPlayerViewID = vid;
        if (en.HasStateChaseBegin) en.StateChaseBegin.TargetPlayer = p;
        var cur = en.CurrentState;
        if (cur != EnemyState.Chase && cur != EnemyState.ChaseBegin && cur != EnemyState.Stunned
            && cur != EnemyState.Spawn && cur != EnemyState.Despawn)
            en.CurrentState = en.HasStateChaseBegin ? EnemyState.ChaseBegin : (en.HasStateChase ? EnemyState.Chase : cur);
    }

    private static PlayerAvatar? AttackTarget(Vector3 from)
    {
        PlayerAvatar? best = null;
        var bd = 60f * 60f;
        foreach (var p in Players())
        {
            if (!p || p.deadSet || p.isDisabled || p.isLocal) continue;
            var d = (p.transform.position - from).sqrMagnitude;
            if (d < bd)
            {
                bd = d;
                best = p;
            }
        }
        if (best) return best;
        var me = Admin.Me;
        return me && !me.deadSet && !me.isDisabled ? me : null;
    }

    private static PlayerAvatar? NearestPlayer(Vector3 from, float max)
    {
        PlayerAvatar? best = null;
        var bd = max * max;
        foreach (var p in Players())
        {
            if (!p || p.deadSet || p.isDisabled) continue;
            var d = (p.transform.position - from).sqrMagnitude;
            if (d < bd)
            {
                bd = d;
                best = p;
            }
        }
        return best;
    }

    /// <summary>
    /// Turns four key flags into a flat, camera-relative unit direction; opposite keys cancel, and
    /// no key gives Vector3.zero.
    /// </summary>
    private static Vector3 ReadDir(bool f, bool b, bool l, bool r)
    {
        var cam = VisualEsp.GameCam();
        var fwd = cam ? Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up) : Vector3.forward;
        if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.forward;
        fwd.Normalize();
        var right = Vector3.Cross(Vector3.up, fwd);
        var dir = Vector3.zero;
        if (f) dir += fwd;
        if (b) dir -= fwd;
        if (r) dir += right;
        if (l) dir -= right;
        return dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.zero;
    }

    private static float EnemySpeed(Enemy en)
    {
        return Mathf.Clamp(en.HasNavMeshAgent && en.NavMeshAgent.Agent ? en.NavMeshAgent.Agent.speed : 3f, 2f, 6f);
    }

    /// <summary>
    /// Prefers the navmesh height within 1.2 m when it lies within 1.5 m of fallback, then a 3 m
    /// downward ray from 0.8 m above, else keeps fallback.
    /// </summary>
    private static float GroundY(Vector3 p, float fallback)
    {
        if (NavMesh.SamplePosition(p, out var h, 1.2f, NavMesh.AllAreas) && Mathf.Abs(h.position.y - fallback) < 1.5f)
            return h.position.y;
        if (Physics.Raycast(p + Vector3.up * 0.8f, Vector3.down, out var rh, 3f,
                (int)SemiFunc.LayerMaskGetVisionObstruct(), QueryTriggerInteraction.Ignore))
            return rh.point.y;
        return fallback;
    }

    /// <summary>
    /// Moves the enemy transform directly while the nav agent is disabled for 0.3 s, and makes the
    /// rigidbody follow target track the move.
    /// </summary>
    private static void MoveDir(Enemy en, Vector3 dir, float speed)
    {
        if (en.HasNavMeshAgent) en.NavMeshAgent.Disable(0.3f);
        var body = BodyOf(en);
        var cur = en.transform.position;
        var next = cur + dir * speed * Time.deltaTime;
        next.y = GroundY(next, cur.y);
        var off = next - body.position;
        off.y = 0f;
        // Keeps the new position within 0.9 m horizontally of the physics body, so the transform
        // cannot run away when the body lags. If the body is 1.5 m behind, next is placed 0.9 m
        // from the body toward the move.
        if (off.magnitude > 0.9f) next = new Vector3(body.position.x, next.y, body.position.z) + off.normalized * 0.9f;
        var dy = next.y - cur.y;
        en.transform.position = next;
        var target = Quaternion.LookRotation(dir, Vector3.up);
        // 1 - exp(-10·dt) gives a frame-rate independent turn rate, about 0.15 of the remaining
        // angle per frame at 60 fps.
        en.transform.rotation = Quaternion.Slerp(en.transform.rotation, target, 1f - Mathf.Exp(-10f * Time.deltaTime));
        if (en.HasRigidbody)
        {
            var erb = en.Rigidbody;
            erb.IdleSet(0f);
            if (erb.followTarget)
            {
                var fy = erb.followTarget.position.y;
                // A follow target outside the enemy's hierarchy does not move with it, so the
                // height change is added by hand.
                if (!erb.followTarget.IsChildOf(en.transform)) fy += dy;
                erb.followTarget.position = new Vector3(next.x, fy, next.z);
                erb.OverrideFollowPositionGravityDisable(0.15f);
                // When climbing and the body sits below its follow target, upward speed is raised
                // to min(4, 2 + dy·10); a 0.1 m step gives 3 m/s.
                if (erb.rb && !erb.rb.isKinematic && dy > 0.05f && erb.rb.position.y < fy + erb.yOffset - 0.1f)
                {
                    var v = erb.rb.linearVelocity;
                    v.y = Mathf.Max(v.y, Mathf.Min(4f, 2f + dy * 10f));
                    erb.rb.linearVelocity = v;
                }
                erb.followTarget.rotation = Quaternion.Slerp(erb.followTarget.rotation, target, 1f - Mathf.Exp(-10f * Time.deltaTime));
            }
            // Follow overrides last 0.2 s at 1.8 times the chase speed, which is at least 4, so
            // the body keeps up with the moved transform.
            erb.overrideFollowPositionTimer = 0.2f;
            erb.overrideFollowPositionSpeed = Mathf.Max(erb.positionSpeedChase, 4f) * 1.8f;
            erb.overrideFollowPositionLerp = Mathf.Max(erb.positionSpeedLerpChase, 50f);
            erb.OverrideFollowRotation(0.2f, Mathf.Max(erb.rotationSpeedChase, 3f) * 1.5f);
        }
        en.SetChaseTimer();
    }

    /// <summary>
    /// Hits the first player within reach, or only the given player, for 20 damage and knocks them
    /// over with 6 m/s away plus 2 m/s up. At most one hit lands every 0.9 s.
    /// </summary>
    private static void Melee(WdState s, Enemy en, float reach, PlayerAvatar? only = null)
    {
        if (Time.time < s.NextHit) return;
        var p = BodyOf(en).position;
        foreach (var pl in Players())
        {
            if (!pl || pl.deadSet || pl.isDisabled || !pl.playerHealth) continue;
            if (only && pl != only) continue;
            if ((pl.transform.position - p).sqrMagnitude > reach * reach) continue;
            s.NextHit = Time.time + 0.9f;
            var d = pl.transform.position - p;
            d.y = 0f;
            d = d.sqrMagnitude > 0.01f ? d.normalized : en.transform.forward;
            pl.playerHealth.Hurt(20, true, -1, false);
            if (pl.tumble)
            {
                pl.tumble.TumbleRequest(true, false);
                pl.tumble.TumbleForce(d * 6f + Vector3.up * 2f);
            }
            break;
        }
    }

    private static void FaceDir(Enemy en, Vector3 dir)
    {
        dir.y = 0;
        if (dir.sqrMagnitude < 0.01f) return;
        var tgt = Quaternion.LookRotation(dir.normalized, Vector3.up);
        var t = 1f - Mathf.Exp(-9f * Time.deltaTime);
        en.transform.rotation = Quaternion.Slerp(en.transform.rotation, tgt, t);
        if (en.HasRigidbody)
        {
            var erb = en.Rigidbody;
            if (erb.followTarget) erb.followTarget.rotation = Quaternion.Slerp(erb.followTarget.rotation, tgt, t);
            erb.OverrideFollowRotation(0.2f, Mathf.Max(erb.rotationSpeedChase, 3f) * 1.5f);
        }
    }

    /// <summary>
    /// Faces the agent's velocity when it exceeds 0.5 m/s (0.25 squared); otherwise faces the goal.
    /// </summary>
    private static void FaceTravel(Enemy en, Vector3 goal)
    {
        var vel = en.NavMeshAgent.Agent ? en.NavMeshAgent.Agent.velocity : Vector3.zero;
        vel.y = 0f;
        var dir = vel.sqrMagnitude > 0.25f ? vel : goal - BodyOf(en).position;
        FaceDir(en, dir);
    }

    /// <summary>
    /// Hands movement back to the nav agent at raised speed and sets SpeedMod so ReleaseAgent later
    /// restores the defaults. With a default speed of 2 and multiplier 1.3, the speed is max(2,
    /// 2.5) × 1.3 = 3.25.
    /// </summary>
    private static void AgentGoto(WdState s, Enemy en, Vector3 goal, float speedMul)
    {
        if (s.Driving) EndDrive(s, en);
        var na = en.NavMeshAgent;
        na.Enable();
        na.Stop(0f);
        s.SpeedMod = true;
        na.UpdateAgent(Mathf.Max(na.DefaultSpeed, 2.5f) * speedMul, Mathf.Max(na.DefaultAcceleration, 8f) * 1.5f);
        na.SetDestination(goal);
        FaceTravel(en, goal);
        if (en.HasRigidbody) en.Rigidbody.IdleSet(0f);
        en.SetChaseTimer();
    }

    private static void Steer(WdState s, Enemy en, Vector3 goal, float speed)
    {
        s.Driving = true;
        var body = BodyOf(en).position;

        if (Time.time >= s.NextPath || (goal - s.PathGoal).sqrMagnitude > 1f)
        {
            s.NextPath = Time.time + 0.35f;
            s.PathGoal = goal;
            var path = new NavMeshPath();
            if (NavMesh.SamplePosition(body, out var src, 3f, NavMesh.AllAreas)
                && NavMesh.SamplePosition(goal, out var dst, 4f, NavMesh.AllAreas)
                && NavMesh.CalculatePath(src.position, dst.position, NavMesh.AllAreas, path)
                && path.corners.Length > 0)
            {
                s.Corners = path.corners;
                s.CornerIdx = Mathf.Min(1, s.Corners.Length - 1);
            }
            else s.Corners = null;
        }

        var target = goal;
        if (s.Corners is { Length: > 0 })
        {
            while (s.CornerIdx < s.Corners.Length - 1
                && Flat(s.Corners[s.CornerIdx] - body).sqrMagnitude < 0.25f)
                s.CornerIdx++;
            target = s.Corners[Mathf.Min(s.CornerIdx, s.Corners.Length - 1)];
        }

        var dir = Flat(target - body);
        if (dir.sqrMagnitude > 0.01f) MoveDir(en, dir.normalized, speed);
    }

    private static void NavMeshAgentGuard(Enemy en)
    {
        en.NavMeshAgent.Enable();
        en.NavMeshAgent.Stop(0.25f);
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0;
        return v;
    }

    /// <summary>
    /// Claims the single view slot each frame; pressing U ends view control and frees the slot.
    /// </summary>
    private static void ViewKeys(WdState s)
    {
        _viewKey = s.Key;
        if (Input.GetKeyDown(KeyCode.U))
        {
            s.CtrlView = false;
            s.ViewStarted = false;
            _viewKey = null;
            WatchdogMenu.Toast(Localizer.Translate("已退出视角控制"));
        }
    }

    /// <summary>
    /// The rigidbody's transform is the physical body position when one exists; distances and
    /// facing use it instead of the logical transform.
    /// </summary>
    private static Transform BodyOf(Enemy en) => en.HasRigidbody && en.Rigidbody ? en.Rigidbody.transform : en.transform;

    /// <summary>
    /// Host per-frame movement pass. Psi targets are floated, then each live, unfrozen enemy with a
    /// nav agent is driven by keys, pulled to its lock target or made to follow the host. Enemies
    /// not in a take-over mode have manual driving and psi ended.
    /// </summary>
    internal static void LateTick()
    {
        if (!Usable || !IsHost) return;
        foreach (var s in _states.Values)
        {
            if (s.Psi && s.Kind == WdKind.Valuable) PsiDriveValuable(s);
            else if (s.Psi && s.Kind == WdKind.Player) PsiDrivePlayer(s);
            else if (s.Kind == WdKind.Enemy && s.Enemy && s.Enemy!.Enemy)
            {
                var en = s.Enemy.Enemy;
                // An enemy counts as active only while spawned, alive and not frozen.
                bool active = s.Enemy.Spawned && (!en.HasHealth || !en.Health.dead) && !s.Freeze;
                if (s.Psi && active) PsiDrive(s, en);
                else if (!(TakesOver(s) && active && en.HasNavMeshAgent))
                {
                    s.ViewStarted = false;
                    if (s.Driving) EndDrive(s, en);
                    if (s.Psi) PsiStop(s);
                }
                else if (s.CtrlDir || s.CtrlView)
                {
                    DriveAgent(s, en);
                    if (s.CtrlView) ViewCamera(s, en);
                }
                else if (s.Lock != null) LockDrive(s, en);
                else if (s.Tame) TameDrive(s, en);
            }
        }
    }

    /// <summary>
    /// Resolves the lock to a world position and a stop distance: 1.6 m for players and 2 m for
    /// enemies.
    /// </summary>
    private static bool LockGoal(WdState s, out Vector3 goal, out float stop)
    {
        goal = Vector3.zero;
        stop = 1.6f;
        if (s.Lock == null) return false;
        if (s.Lock.StartsWith("p:"))
        {
            var p = PlayerBySid(s.Lock[2..]);
            if (!p || p!.deadSet) return false;
            goal = p.transform.position;
            stop = 1.6f;
            return true;
        }
        var ep = EnemyById(int.Parse(s.Lock[2..]));
        if (!ep || !ep!.Enemy) return false;
        goal = ep.Enemy.transform.position;
        stop = 2f;
        return true;
    }

    /// <summary>
    /// Walks toward the target while farther than the stop distance, otherwise stands and faces it.
    /// </summary>
    private static void LockDrive(WdState s, Enemy en)
    {
        if (!LockGoal(s, out var goal, out var stop)) return;
        if (Flat(goal - BodyOf(en).position).sqrMagnitude > stop * stop)
        {
            AgentGoto(s, en, goal, 1.3f);
            return;
        }
        HoldStill(en, goal);
    }

    /// <summary>
    /// Host pass that re-issues nav destinations for enemies that are locked onto a target but not
    /// taken over or frozen.
    /// </summary>
    internal static void LockTick()
    {
        if (!Usable || !IsHost) return;
        foreach (var s in _states.Values)
        {
            if (s.Kind != WdKind.Enemy || s.Lock == null || !s.Enemy || !s.Enemy!.Enemy || TakesOver(s) || s.Freeze) continue;
            var en = s.Enemy.Enemy;
            if (!en.HasNavMeshAgent || !s.Enemy.Spawned) continue;
            if (en.HasHealth && en.Health.dead) continue;
            if (LockGoal(s, out var goal, out _)) AgentGoto(s, en, goal, 1.3f);
        }
    }

    /// <summary>
    /// Restores the agent's default speed and acceleration and clears its path; SpeedMod is cleared
    /// even when the agent is missing.
    /// </summary>
    private static void ReleaseAgent(WdState s, Enemy en)
    {
        s.SpeedMod = false;
        if (!en || !en.HasNavMeshAgent) return;
        var na = en.NavMeshAgent;
        na.UpdateAgent(na.DefaultSpeed, na.DefaultAcceleration);
        na.ResetPath();
        na.Stop(0f);
    }

    /// <summary>
    /// Follows the local player via the nav agent while farther than 5 m (25 is 5 squared),
    /// otherwise stands and faces them.
    /// </summary>
    private static void TameDrive(WdState s, Enemy en)
    {
        var me = Admin.Me;
        if (!me) return;
        var pos = me.transform.position;
        if (Flat(pos - BodyOf(en).position).sqrMagnitude > 25f)
        {
            AgentGoto(s, en, pos, 1.2f);
            return;
        }
        HoldStill(en, pos);
    }

    private static void HoldStill(Enemy en, Vector3 faceAt)
    {
        var na = en.NavMeshAgent;
        na.Enable();
        na.ResetPath();
        na.Stop(0.2f);
        FaceDir(en, faceAt - BodyOf(en).position);
    }

    /// <summary>
    /// Direction control reads the arrow or numpad keys; view control reads WASD. The wanted
    /// direction is smoothed into MoveVel, and driving ends once both are near zero. Speed is the
    /// default agent speed, at least 2.5, doubled by Shift and scaled by the smoothed magnitude
    /// plus 0.15, so movement from rest starts at 15 percent.
    /// </summary>
    private static void DriveAgent(WdState s, Enemy en)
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
        var want = ReadDir(f, b, l, r);
        s.MoveVel = Vector3.Lerp(s.MoveVel, want, 1f - Mathf.Exp(-12f * Time.deltaTime));
        if (want.sqrMagnitude < 0.01f && s.MoveVel.sqrMagnitude < 0.02f)
        {
            s.MoveVel = Vector3.zero;
            if (s.Driving) EndDrive(s, en);
            return;
        }
        var dir = s.MoveVel.sqrMagnitude > 0.01f ? s.MoveVel.normalized : want;
        if (dir.sqrMagnitude < 0.01f) return;
        bool sprint = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
        var speed = Mathf.Max(en.HasNavMeshAgent ? en.NavMeshAgent.DefaultSpeed : 3f, 2.5f) * (sprint ? 2f : 1f);
        s.Driving = true;
        MoveDir(en, dir, speed * Mathf.Clamp01(s.MoveVel.magnitude + 0.15f));
    }

    /// <summary>
    /// Warps the nav agent to the body's current position so navigation resumes from where the
    /// enemy was moved by hand.
    /// </summary>
    internal static void EndDrive(WdState s, Enemy en)
    {
        s.Driving = false;
        if (!en || !en.HasNavMeshAgent) return;
        var na = en.NavMeshAgent;
        na.Enable();
        na.Warp(BodyOf(en).position, true);
        na.ResetPath();
    }

    /// <summary>
    /// Places the camera 0.9 m above the enemy's eyes and 0.2 m forward. On the first frame it
    /// snaps the aim to the enemy's facing, then smooths the position at rate 14 while local
    /// movement stays disabled.
    /// </summary>
    private static void ViewCamera(WdState s, Enemy en)
    {
        var body = BodyOf(en);
        var head = (en.HasVision && en.Vision.VisionTransform ? en.Vision.VisionTransform.position : en.CenterTransform.position + Vector3.up * 0.3f) + Vector3.up * 0.9f;
        var fwd = Vector3.ProjectOnPlane(body.forward, Vector3.up);
        if (fwd.sqrMagnitude > 0.01f) head += fwd.normalized * 0.2f;
        if (!s.ViewStarted)
        {
            s.ViewStarted = true;
            s.EyeSmooth = head;
            if (fwd.sqrMagnitude > 0.01f && CameraAim.Instance)
                CameraAim.Instance.SetPlayerAim(Quaternion.LookRotation(fwd.normalized, Vector3.up), true);
        }
        s.EyeSmooth = Vector3.Lerp(s.EyeSmooth, head, 1f - Mathf.Exp(-14f * Time.deltaTime));
        if (CameraPosition.instance) CameraPosition.instance.OverridePosition(s.EyeSmooth, 0.1f);
        if (InputManager.instance) InputManager.instance.DisableMovement(0.1f);
    }

    /// <summary>
    /// Writes back the playerLogic values saved by ApplyHurt and forgets them.
    /// </summary>
    private static void RestoreHurt(WdState s)
    {
        foreach (var v in s.Hurt)
            if (v.Key) v.Key!.playerLogic = v.Value;
        s.Hurt.Clear();
        s.HurtOff = false;
    }

    /// <summary>
    /// The original playerLogic is stored only the first time a collider is seen, so repeated calls
    /// never overwrite it with the false they set.
    /// </summary>
    private static void ApplyHurt(WdState s, bool allow)
    {
        if (allow || !(s.Blind || s.Tame || s.CtrlDir || s.CtrlView))
        {
            if (s.HurtOff) RestoreHurt(s);
            return;
        }
        foreach (var h in s.Enemy!.GetComponentsInChildren<HurtCollider>(true))
        {
            if (!s.Hurt.ContainsKey(h)) s.Hurt[h] = h.playerLogic;
            h.playerLogic = false;
        }
        s.HurtOff = true;
    }

    /// <summary>
    /// Reports whether any enemy state marked invincible owns this health component.
    /// </summary>
    internal static bool IsInvincible(EnemyHealth h)
    {
        if (!h) return false;
        foreach (var s in _states.Values)
            if (s.Invincible && s.Kind == WdKind.Enemy && s.Enemy && s.Enemy!.Enemy
                && s.Enemy.Enemy.Health == h) return true;
        return false;
    }

    internal static void KillEnemy(WdState s)
    {
        if (s.Enemy) Act.KillEnemy(s.Enemy!);
    }

    /// <summary>
    /// The cached path corners are cleared because they were computed from the old position.
    /// </summary>
    internal static void TeleportEnemy(WdState s, Vector3 pos)
    {
        if (!s.Enemy) return;
        Act.MoveEnemy(s.Enemy!, pos);
        s.Corners = null;
    }

    /// <summary>
    /// Direction and view control exclude each other and both stop psi. Turning view on clears
    /// CtrlView on every other state, so only one enemy owns the camera.
    /// </summary>
    internal static void SetControl(WdState s, bool dir, bool on)
    {
        if (!on)
        {
            if (dir) s.CtrlDir = false;
            else s.CtrlView = false;
            return;
        }
        if (dir)
        {
            if (s.Psi) PsiStop(s);
            s.CtrlDir = true;
            s.CtrlView = false;
            return;
        }
        foreach (var o in _states.Values) o.CtrlView = false;
        if (s.Psi) PsiStop(s);
        s.CtrlView = true;
        s.ViewStarted = false;
        s.CtrlDir = false;
        _viewKey = s.Key;
        WatchdogMenu.Toast(Localizer.Translate("视角控制：WASD 移动，U 退出"));
    }

    private static void PlayerTick(WdState s)
    {
        var p = PlayerBySid(s.Key[2..]);
        if (!p) return;

        if (!s.PFreeze)
        {
            // Turning player freeze off runs the full Release, which also ends every other applied
            // effect on this state. Psi started on the frozen player only drops the freeze mark.
            if (s.PFrozenApplied) { if (s.Psi) s.PFrozenApplied = false; else Release(s); }
            return;
        }

        // The freeze refreshes every 0.12 s, well inside the 1 s tumble hold and 0.3 s kinematic
        // override it renews.
        if (Time.time < s.NextSlow) return;
        s.NextSlow = Time.time + 0.12f;
        if (p.deadSet || !p.tumble) return;

        // The anchor is taken once when the freeze starts: the tumble object's position if already
        // tumbling, else 0.3 m above the player's feet.
        if (!s.PFrozenApplied)
        {
            s.PFrozenApplied = true;
            s.FreezePos = p.isTumbling && p.tumble.physGrabObject ? p.tumble.physGrabObject.transform.position : p.transform.position + Vector3.up * 0.3f;
        }
        p.tumble.OverrideTumbleHold(1f);
        if (!p.tumble.isTumbling) p.tumble.TumbleSet(true, false, false);
        var pgo = p.tumble.physGrabObject;
        if (pgo)
        {
            // A frozen player who drifts more than 0.7 m from the anchor is teleported back.
            if ((pgo.transform.position - s.FreezePos).sqrMagnitude > 0.7f * 0.7f)
                Admin.Teleport(p, s.FreezePos);
            pgo.OverrideKinematic(0.3f);
        }
    }

    internal static void Kill(PlayerAvatar p) => Act.Kill(p);

    /// <summary>
    /// Revive also opens a 6 s window in which TickHeals keeps healing the player.
    /// </summary>
    internal static void Revive(PlayerAvatar p)
    {
        Act.Revive(p);
        _heals[Net.SidOf(p)] = Time.time + 6f;
    }

    internal static void Heal(PlayerAvatar p) => Act.Heal(p);

    private static float _nextHeal;

    /// <summary>
    /// Runs every 0.3 s. A player leaves the list once at full health, once the window expires, or
    /// when they can no longer be found.
    /// </summary>
    private static void TickHeals()
    {
        if (_heals.Count == 0 || Time.time < _nextHeal) return;
        _nextHeal = Time.time + 0.3f;
        foreach (var sid in _heals.Keys.ToList())
        {
            var p = PlayerBySid(sid);
            if (!p || Time.time > _heals[sid]) { _heals.Remove(sid); continue; }
            if (p!.deadSet) continue;
            if (!p.playerHealth) continue;
            Admin.HealFull(p);
            if (p.playerHealth.health >= p.playerHealth.maxHealth) _heals.Remove(sid);
        }
    }

    internal static bool PunishOn(PlayerAvatar p, int i) =>
        Admin.Has(Admin.SetAt(PunishIdx[i]), p);

    internal static void SetPunish(PlayerAvatar p, int i, bool on) =>
        Act.SetFlag(PunishIdx[i], p, on);

    /// <summary>
    /// Valuables are made indestructible while frozen or within the InvUntil window. Freezing
    /// renews 0.3 s kinematic and grab-disable overrides each tick, and unfreezing zeroes them
    /// once.
    /// </summary>
    private static void ValuableTick(WdState s)
    {
        var vo = s.Val!;
        var pgo = vo.physGrabObject;
        var inv = Time.time < s.InvUntil;
        if (s.VFreeze || inv)
            pgo.OverrideIndestructible(0.3f);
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
        // A forced price is re-applied when the value drifts by more than 0.5, at most every 0.15
        // s; turning it off writes OrigPrice back.
        if (s.PriceOn)
        {
            if (!s.PriceApplied) s.PriceApplied = true;
            if (Mathf.Abs(vo.dollarValueCurrent - s.Price) > 0.5f && Time.time >= s.NextSlow)
            {
                s.NextSlow = Time.time + 0.15f;
                SetPrice(vo, s.Price);
            }
        }
        else if (s.PriceApplied)
        {
            s.PriceApplied = false;
            SetPrice(vo, s.OrigPrice);
        }
    }

    /// <summary>
    /// Sets both original and current value, and in multiplayer sends the same value to the other
    /// clients through the object's PhotonView.
    /// </summary>
    private static void SetPrice(ValuableObject vo, float price)
    {
        vo.dollarValueOriginal = price;
        vo.dollarValueCurrent = price;
        vo.dollarValueSet = true;
        if (SemiFunc.IsMultiplayer())
        {
            var pv = vo.GetComponent<PhotonView>();
            if (pv) pv.RPC("DollarValueSetRPC", RpcTarget.Others, price);
        }
    }

    /// <summary>
    /// OrigPrice is captured only when the price override starts, so later edits keep the first
    /// original. The price is limited to 100–1,000,000.
    /// </summary>
    internal static void SetPriceUi(WdState s, float price)
    {
        if (!s.PriceOn && s.Val) s.OrigPrice = s.Val!.dollarValueCurrent;
        s.PriceOn = true;
        s.Price = Mathf.Clamp(price, 100f, 1000000f);
    }

    /// <summary>
    /// Turning the override off lets the next ValuableTick write OrigPrice back.
    /// </summary>
    internal static void RestorePrice(WdState s)
    {
        s.PriceOn = false;
        if (s.Val) s.Price = s.Val!.dollarValueCurrent;
    }

    internal static void DestroyValuable(WdState s)
    {
        if (s.Val && s.Val!.physGrabObject) Act.DestroyObject(s.Val!.physGrabObject);
    }

    internal static void TeleportValuable(WdState s, Vector3 pos)
    {
        if (!s.Val || !s.Val!.physGrabObject) return;
        Act.MoveObject(s.Val.physGrabObject, pos);
        s.InvUntil = Time.time + 3f;
        s.Val.physGrabObject.OverrideIndestructible(3f);
    }

    /// <summary>
    /// Uses the largest half height among mesh renderers, kept between 0.15 and 1.
    /// </summary>
    private static float HalfHeight(ValuableObject vo)
    {
        var extents = 0.15f;
        foreach (var r in vo.GetComponentsInChildren<Renderer>())
            if (r is MeshRenderer or SkinnedMeshRenderer)
                extents = Mathf.Max(extents, r.bounds.extents.y);
        return Mathf.Min(extents, 1f);
    }

    /// <summary>
    /// Treats the inCart transform's position as the top of a volume as tall as its y scale. With y
    /// 1.0, scale 0.6 and a half height of 0.25, the bottom is 0.7 and the rest height is min(1.15,
    /// 1.2) = 1.15, never below 0.8.
    /// </summary>
    private static Vector3 CartInside(PhysGrabCart c, ValuableObject vo)
    {
        if (!c.inCart) return c.transform.position + Vector3.up;
        var t = c.inCart;
        var top = t.position.y;
        var half = Mathf.Abs(t.lossyScale.y) / 2f;
        var bottom = top - half;
        var rest = Mathf.Min(bottom + HalfHeight(vo) + 0.2f, top + half - 0.1f);
        return new Vector3(t.position.x, Mathf.Max(rest, bottom + 0.1f), t.position.z);
    }

    private static int _destFrame;
    private static string? _destKey;
    private static List<WdDest> _destCache = [];

    /// <summary>
    /// Builds destinations once per frame per state key: other living players (not for valuables),
    /// the truck, carts and extraction points. Positions are delegates evaluated when used, so they
    /// follow targets that move.
    /// </summary>
    internal static List<WdDest> Dests(WdState s)
    {
        var key = s.Key;
        if (_destFrame == Time.frameCount && _destKey == key) return _destCache;
        _destFrame = Time.frameCount;
        _destKey = key;
        var list = new List<WdDest>();
        bool val = s.Kind == WdKind.Valuable;
        if (!val)
        {
            foreach (var p in Players())
            {
                if (!p || p!.deadSet) continue;
                if ("p:" + Net.SidOf(p!) == key) continue;
                var pp = p;
                list.Add(new WdDest { Name = Localizer.Translate("玩家") + " · " + p!.playerName, Pos = () => pp ? Admin.FrontOf(pp!, 1.5f) : Vector3.zero });
            }
        }
        var tr = Admin.TruckPos();
        if (tr.HasValue)
        {
            // Valuables land 0.8 m above the truck point.
            var tv = tr.Value + (val ? Vector3.up * 0.8f : Vector3.zero);
            list.Add(new WdDest { Name = Localizer.Translate("卡车"), Pos = () => tv });
        }
        int ci = 1;
        foreach (var c in Admin.Carts())
        {
            var ck = c;
            var st = s;
            // Carts and extraction points are numbered from 1 in the order Admin returns them.
            list.Add(new WdDest { Name = Localizer.Format("推车 {0}", ci++) + (val ? Localizer.Translate("（车内）") : ""),
                Pos = () => val && st.Val ? CartInside(ck, st.Val!) : Admin.CartSide(ck) });
        }
        int xi = 1;
        foreach (var x in Admin.Extractions())
        {
            var ex = x;
            list.Add(new WdDest { Name = Localizer.Format("提交点 {0}", xi++) + (val ? Localizer.Translate("（点内）") : ""),
                Pos = () => val ? (ex.extractionArea ? ex.extractionArea!.transform.position : ex.transform.position) + Vector3.up * 0.7f
                    : Admin.ExtractionFront(ex) });
        }
        _destCache = list;
        return list;
    }

    internal static WdCand? CandOf(string key) => FindCand(key);
    internal static int EntryCount() => Entries().Count;

    private static int _entFrame;
    private static List<WdEntry> _entCache = [];
    /// <summary>
    /// Builds once per frame the list of targets with active features. Each chip's action only
    /// clears a flag, and the next tick undoes the effect. Players come from the live player list
    /// rather than _states, so punishments and screamer locks show even without a state.
    /// </summary>
    internal static List<WdEntry> Entries()
    {
        if (_entFrame == Time.frameCount) return _entCache;
        _entFrame = Time.frameCount;
        var list = new List<WdEntry>();
        foreach (var s in _states.Values)
        {
            if (s.Kind == WdKind.Player || s.Kind == WdKind.Head) continue;
            var e = new WdEntry { Key = s.Key, Name = s.Name, Kind = s.Kind };
            var st = s;
            if (s.Kind == WdKind.Enemy)
            {
                if (s.Freeze) e.Chips.Add(Chip(Localizer.Translate("冻结"), () => st.Freeze = false));
                if (s.Blind) e.Chips.Add(Chip(Localizer.Translate("致盲"), () => st.Blind = false));
                if (s.Invincible) e.Chips.Add(Chip(Localizer.Translate("无敌"), () => st.Invincible = false));
                if (s.CtrlDir) e.Chips.Add(Chip(Localizer.Translate("方向控制"), () => st.CtrlDir = false));
                if (s.CtrlView) e.Chips.Add(Chip(Localizer.Translate("视角控制"), () => st.CtrlView = false));
                if (s.Psi) e.Chips.Add(Chip(Localizer.Translate("念力控制"), () => SetPsi(st, false)));
                if (s.Tame) e.Chips.Add(Chip(Localizer.Translate("驯化"), () => st.Tame = false));
                if (s.Lock != null) e.Chips.Add(Chip(Localizer.Translate("锁定") + " " + LockName(s.Lock), () => st.Lock = null));
            }
            else
            {
                if (s.VFreeze) e.Chips.Add(Chip(Localizer.Translate("冻结"), () => st.VFreeze = false));
                if (s.Psi) e.Chips.Add(Chip(Localizer.Translate("念力控制"), () => SetPsi(st, false)));
                if (s.PriceOn) e.Chips.Add(Chip(Localizer.Translate("价格") + " $" + Mathf.RoundToInt(s.Price), () => st.PriceOn = false));
            }
            if (e.Chips.Count > 0) list.Add(e);
        }
        foreach (var p in Players())
        {
            if (!p || p!.isLocal) continue;
            var sid = Net.SidOf(p!);
            if (string.IsNullOrEmpty(sid)) continue;
            var e = new WdEntry { Key = "p:" + sid, Name = p!.playerName, Kind = WdKind.Player };
            var pp = p!;
            if (_states.TryGetValue(e.Key, out var ps) && ps.PFreeze)
                e.Chips.Add(Chip(Localizer.Translate("冻结"), () => ps.PFreeze = false));
            if (ps != null && ps.Psi) e.Chips.Add(Chip(Localizer.Translate("念力控制"), () => SetPsi(ps, false)));
            for (int i = 0; i < PunishIdx.Length; i++)
            {
                if (!PunishOn(p!, i)) continue;
                var idx = i;
                e.Chips.Add(Chip(Localizer.Translate(PunishNames[i]), () => SetPunish(pp, idx, false)));
            }
            if (Admin.HasScreamerSid(sid))
                e.Chips.Add(Chip(Localizer.Translate("尖啸者锁定"), () => Act.Screamer(pp, false)));
            if (e.Chips.Count > 0) list.Add(e);
        }
        _entCache = list;
        return list;
    }

    private static WdChip Chip(string label, System.Action a) => new() { Label = label, Cancel = a };

    /// <summary>
    /// Player locks resolve by sid; other locks use the current candidate's name, with "?" when the
    /// target is gone.
    /// </summary>
    internal static string LockName(string? key)
    {
        if (key == null) return "";
        if (key.StartsWith("p:"))
        {
            var p = PlayerBySid(key[2..]);
            return p ? p!.playerName : "?";
        }
        var c = FindCand(key);
        return c != null ? c.Name : "?";
    }

    /// <summary>
    /// Enemy candidates from the last refresh, excluding the given key so an enemy cannot pick
    /// itself as a lock target.
    /// </summary>
    internal static IEnumerable<WdCand> EnemyCands(string? exceptKey)
    {
        foreach (var c in _cands)
            if (c.Kind == WdKind.Enemy && c.Key != exceptKey) yield return c;
    }

    /// <summary>
    /// Runs every chip's cancel action; the list is copied before the actions run.
    /// </summary>
    internal static void CancelAll(WdEntry e)
    {
        foreach (var c in e.Chips.ToList()) c.Cancel();
    }
}
