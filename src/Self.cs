using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

/// <summary>Game tweaks on YOUR OWN avatar — plus a few THE HOST sets on joined players.</summary>
internal static class Self
{
    public static bool God;
    public static bool Stamina;
    public static bool NoAggro;
    public static bool Fly;
    public static float FlySpeed = 10f;
    public static bool InfJump;
    public static bool Ghost;

    // — Movement aux (own avatar) —
    public static bool MoveCustom;        // override move/run speed + jump force
    public static float MoveMul = 1f, SprintMul = 1f, CrouchMul = 1f, JumpMul = 1f;
    public static bool ZeroG;             // no gravity (upright hover)
    public static float TumbleMul = 1f;   // 1 normal / up = stronger push when tumbling
    public static bool InfEnergy;         // refill the stamina bar every tick

    // — Gun — own gun + joined players' guns (host)
    public static bool NoRecoil;
    public static bool NoShake;
    public static bool AutoFire;          // hold to fire (your own gun)
    public static int Bullets = 1;        // 1–50 bullets per shot

    // — Cosmetics —
    public static bool Rainbow;           // cycle the trail through every trail colour
    public static float RainbowSpeed = 4f; // Hz; bigger = faster cycle
    public static bool PupilCustom; public static float PupilSize = 1f; // 0.25–2.5 eye-pupil size (own)
    public static bool Wings;             // flight wings (own)
    public static int WingColor;          // index into WingFx.Names
    public static float WingSize = 1f;    // size 0.3–3
    public static bool WingSound = true;  // flap sound
    public static float WingFlap = 1f;    // flap speed 0.2–4 (own)
    // — Eye colour (own) —
    public static bool EyeOn;
    public static int EyePreset = -1;     // -1 none, else index into Eyes.PresetNames
    public static bool EyeCycle;          // hue crawling through time
    public static float EyeSpeed = 0.3f;  // full HSV circles per second
    public static Color EyeColorL = new(0.45f, 0.55f, 1f), EyeColorR = new(0.45f, 0.55f, 1f);

    // — Held objects — YOUR grab only (own avatar).
    public static bool InfGrabRange;      // effectively infinite grab range
    public static bool InfGrabStrength;   // near-max grip (OverrideGrabStrength 30, 0.25s / frame)
    public static bool Stiff;             // can't be knocked over

    // — Weapons —
    public static int FireKind;           // index into Fire.Names

    // Save/load (so on/off and slider values survive a restart): one
    // "Name=value" per line under BepInEx/config/HostToolkit/settings.txt.
    private static string SettingsPath => Path.Combine(BepInEx.Paths.ConfigPath, "HostToolkit", "settings.txt");

    /// <summary>Settings back to their default values.</summary>
    public static void Defaults()
    {
        NoAggro = Stamina = God = InfJump = Ghost = false;
        MoveCustom = Fly = false;
        ResetMoveValues();
        ZeroG = InfEnergy = false;
        NoRecoil = NoShake = AutoFire = false;
        Bullets = 1;
        Rainbow = false;
        RainbowSpeed = 4f;
        PupilCustom = false; PupilSize = 1f;
        Wings = false; WingColor = 0; WingSize = 1f; WingSound = true;
        EyeOn = EyeCycle = false; EyePreset = -1; EyeSpeed = 0.3f;
        EyeColorL = EyeColorR = new Color(0.45f, 0.55f, 1f);
        InfGrabRange = InfGrabStrength = false;
        Stiff = false;
        FireKind = 0;
    }

    public static void ResetMoveValues()
    {
        FlySpeed = 10f;
        MoveMul = SprintMul = CrouchMul = JumpMul = TumbleMul = 1f;
    }

    private static IEnumerable<KeyValuePair<string, string>> Values()
    {
        // Numbers are written with the invariant culture because Load parses them the same way. A
        // comma-decimal "10,5" would fail that parse and load as the lower clamp.
        var ci = CultureInfo.InvariantCulture;
        yield return new("God", God.ToString());
        yield return new("Stamina", Stamina.ToString());
        yield return new("NoAggro", NoAggro.ToString());
        yield return new("Fly", Fly.ToString());
        yield return new("FlySpeed", FlySpeed.ToString(ci));
        yield return new("InfJump", InfJump.ToString());
        yield return new("Ghost", Ghost.ToString());
        yield return new("MoveCustom", MoveCustom.ToString());
        yield return new("MoveMul", MoveMul.ToString(ci));
        yield return new("SprintMul", SprintMul.ToString(ci));
        yield return new("CrouchMul", CrouchMul.ToString(ci));
        yield return new("JumpMul", JumpMul.ToString(ci));
        yield return new("TumbleMul", TumbleMul.ToString(ci));
        yield return new("ZeroG", ZeroG.ToString());
        yield return new("InfEnergy", InfEnergy.ToString());
        yield return new("NoRecoil", NoRecoil.ToString());
        yield return new("NoShake", NoShake.ToString());
        yield return new("AutoFire", AutoFire.ToString());
        yield return new("Bullets", Bullets.ToString(ci));
        yield return new("Rainbow", Rainbow.ToString());
        yield return new("RainbowSpeed", RainbowSpeed.ToString(ci));
        yield return new("PupilCustom", PupilCustom.ToString());
        yield return new("PupilSize", PupilSize.ToString(ci));
        yield return new("Wings", Wings.ToString());
        yield return new("WingColor", WingColor.ToString());
        yield return new("WingSize", WingSize.ToString(ci));
        yield return new("WingSound", WingSound.ToString());
        yield return new("WingFlap", WingFlap.ToString(ci));
        yield return new("EyeOn", EyeOn.ToString());
        yield return new("EyePreset", EyePreset.ToString());
        yield return new("EyeCycle", EyeCycle.ToString());
        yield return new("EyeSpeed", EyeSpeed.ToString(ci));
        // RGB only, six hex digits with no '#' and no alpha. Load accepts exactly six characters
        // and adds the '#' back.
        yield return new("EyeColorL", ColorUtility.ToHtmlStringRGB(EyeColorL));
        yield return new("EyeColorR", ColorUtility.ToHtmlStringRGB(EyeColorR));
        yield return new("InfGrabRange", InfGrabRange.ToString());
        yield return new("InfGrabStrength", InfGrabStrength.ToString());
        yield return new("Stiff", Stiff.ToString());
        yield return new("FireKind", FireKind.ToString(ci));
    }

    /// <summary>Persist current settings. Returns false if the write fails.</summary>
    public static bool Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllLines(SettingsPath, Values().Select(kv => kv.Key + "=" + kv.Value));
            return true;
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[HostToolkit] 保存配置失败: {ex.Message}");
            return false;
        }
    }

    /// <summary>Read settings back. A missing/corrupt file keeps defaults. Keys only overwrite
    /// when present in the file; unknown keys are ignored.</summary>
    public static void Load()
    {
        // Defaults first, so keys missing from the file get default values, not whatever the last
        // session left. If reading throws partway, the values already read stay.
        Defaults();
        try
        {
            if (!File.Exists(SettingsPath)) return;
            var ci = CultureInfo.InvariantCulture;
            foreach (var line in File.ReadAllLines(SettingsPath))
            {
                var eq = line.IndexOf('=');
                // Skips lines with no '=' and lines starting with '=', so an empty key never
                // reaches the switch.
                if (eq <= 0) continue;
                var key = line[..eq].Trim();
                var val = line[(eq + 1)..].Trim();
                // Both parses run on every line whatever the key. A failed parse leaves b false
                // and f 0, so an unreadable value turns a flag off and pushes a number to its
                // lower clamp, e.g. "FlySpeed=abc" loads as 2 and "Bullets=abc" as 1.
                _ = bool.TryParse(val, out var b);
                _ = float.TryParse(val, NumberStyles.Float, ci, out var f);
                switch (key)
                {
                    case "God": God = b; break;
                    case "Stamina": Stamina = b; break;
                    case "NoAggro": NoAggro = b; break;
                    case "Fly": Fly = b; break;
                    case "FlySpeed": FlySpeed = Mathf.Clamp(f, 2f, 60f); break;
                    case "InfJump": InfJump = b; break;
                    case "Ghost": Ghost = b; break;
                    case "MoveCustom": MoveCustom = b; break;
                    case "MoveMul": MoveMul = Mathf.Clamp(f, 0.2f, 5f); break;
                    case "SprintMul": SprintMul = Mathf.Clamp(f, 0.2f, 5f); break;
                    case "CrouchMul": CrouchMul = Mathf.Clamp(f, 0.2f, 5f); break;
                    case "JumpMul": JumpMul = Mathf.Clamp(f, 0.2f, 5f); break;
                    case "TumbleMul": TumbleMul = Mathf.Clamp(f, 1f, 10f); break;
                    case "ZeroG": ZeroG = b; break;
                    case "InfEnergy": InfEnergy = b; break;
                    case "NoRecoil": NoRecoil = b; break;
                    case "NoShake": NoShake = b; break;
                    case "AutoFire": AutoFire = b; break;
                    // Rounded, not truncated: "2.6" loads as 3, then kept within 1–50.
                    case "Bullets": Bullets = Mathf.Clamp(Mathf.RoundToInt(f), 1, 50); break;
                    case "Rainbow": Rainbow = b; break;
                    case "RainbowSpeed": RainbowSpeed = Mathf.Clamp(f, 0.5f, 12f); break;
                    case "PupilCustom": PupilCustom = b; break;
                    case "PupilSize": PupilSize = Mathf.Clamp(f, 0.25f, 2.5f); break;
                    case "Wings": Wings = b; break;
                    // (int) truncates toward zero, then the index is kept inside WingFx.Names.
                    case "WingColor": WingColor = Mathf.Clamp((int)f, 0, WingFx.Names.Length - 1); break;
                    case "WingSize": WingSize = Mathf.Clamp(f, 0.3f, 3f); break;
                    case "WingSound": WingSound = b; break;
                    case "WingFlap": WingFlap = Mathf.Clamp(f, 0.2f, 4f); break;
                    case "EyeOn": EyeOn = b; break;
                    // -1 stays valid here as "no preset".
                    case "EyePreset": EyePreset = Mathf.Clamp((int)f, -1, Eyes.PresetNames.Length - 1); break;
                    case "EyeCycle": EyeCycle = b; break;
                    case "EyeSpeed": EyeSpeed = Mathf.Clamp(f, 0.05f, 2f); break;
                    case "EyeColorL":
                        var hl = (val ?? "").Trim();
                        if (hl.Length == 6 && ColorUtility.TryParseHtmlString("#" + hl, out var cl)) EyeColorL = cl;
                        break;
                    case "EyeColorR":
                        var hr = (val ?? "").Trim();
                        if (hr.Length == 6 && ColorUtility.TryParseHtmlString("#" + hr, out var cr)) EyeColorR = cr;
                        break;
                    case "InfGrabRange": InfGrabRange = b; break;
                    case "InfGrabStrength": InfGrabStrength = b; break;
                    case "Stiff": Stiff = b; break;
                    case "FireKind": FireKind = Mathf.Clamp((int)f, 0, HostToolkit.Fire.Names.Length - 1); break;
                }
            }
        }
        catch (Exception ex)
        {
            Plugin.Log.LogError($"[HostToolkit] 读取配置失败: {ex.Message}");
        }
    }

    // — Movement: snapshotted base jump force so we can restore exactly —
    private static float _baseJump = -1f;

    // — Gun overrides: base values snapshotted first time we touch a gun —
    private sealed class GunOrig
    {
        public float Recoil, Shake, Impact, Spread, Cooldown;
        public int Bullets;
    }
    private struct GunCfg
    {
        public bool NoRecoil;
        public bool NoShake;
        public bool AutoFire;
        public int Bullets;
        public bool Local;
    }
    private static readonly Dictionary<ItemGun, GunOrig> _guns = new();
    private static List<ItemGun> _gunList = new();
    // Held-grab overrides, per grabber: original grabRange snapshots
    private static readonly Dictionary<PhysGrabber, float> _rangeOrig = new();
    // 0.25s grip boosts are self-reverting; re-applied each frame
    private static bool _wasActive, _godSet;
    private static bool _flyWas, _speedWas;
    private static PlayerController _pcRef;                     // per-session state resets on swap
    private static float _gunT;
    private static float _nextToggle;
    private static bool _rainbowWas;
    private static float _nextColor;
    private static int _colorStep;
    private static List<int> _colorOrder;
    const float InfRange = 3.4028235E+38f;                      // near-infinite
    const float InfStrength = 30f;

    public static bool Active => Net.OwnerCanAct;               // everything below needs this
    public static bool GodActive => God;

    // ---- Single entry point from Net.Update -------------------------------------

    /// <summary>Per-frame game work. When acting stops, releases exactly what we set.</summary>
    public static void Tick()
    {
        bool active = Active;                                   // local the player can act

        var me = PlayerAvatar.instance;
        // Only on the active-to-inactive edge, so Release runs once per switch-off, not every
        // frame while inactive.
        if (!active && _wasActive) Release(me);                 // turned off -> release exactly what we set
        _wasActive = active;

        GunTick(active);
        RainbowTick(true, me);
        GrabTick(active, me);
        AppearTick(true, me);                                   // eye-pupil size + wings (own)
        // Runs whether or not the local player can act; RemoteTick does its own host check.
        RemoteTick();                                           // host admin layer: held-grab effects on joined players

        var pc = PlayerController.instance;
        if (Stamina && pc && me) pc.EnergyCurrent = pc.EnergyStart;

        if (me && me.playerHealth)
        {
            // _godSet records that this code turned godMode on. When God goes off, godMode is
            // cleared only if we set it and Net.LocalGod is not also holding it.
            if (God) { me.playerHealth.godMode = true; _godSet = true; }
            else if (_godSet)
            {
                _godSet = false;
                if (!Net.LocalGod) me.playerHealth.godMode = false;   // only release OUR god
            }
        }

        // No Enemy Aggro (own) via the enemy director's no-vision list.
        if (!active || !me) return;
        string sid = Net.MySid;
        var ed = EnemyDirector.instance;
        if (ed != null && !string.IsNullOrEmpty(sid))
        {
            // Contains guards against adding twice. Removal is skipped while Admin.NoAggro holds
            // the same id, so switching off your own NoAggro leaves a host-set entry in place.
            bool pushed = ed.debugNoVision.Contains(sid);
            if (NoAggro && !pushed) ed.debugNoVision.Add(sid);
            else if (!NoAggro && pushed && !Admin.NoAggro.Contains(sid)) ed.debugNoVision.Remove(sid);
        }
    }

    /// <summary>Per-physics-step game work on the local player controller.</summary>
    public static void FixedTick(PlayerController pc)
    {
        // Only the local controller instance is touched.
        if (!pc || pc != PlayerController.instance) return;

        // A new controller (e.g. after a level reload) gets a fresh jump snapshot and no pending
        // restore, so the old base jump is never written onto it.
        if (_pcRef != pc)
        {
            _pcRef = pc;
            _baseJump = -1f;
            _flyWas = _speedWas = false;     // a fresh instance never inherits old overrides
        }

        bool active = Active;                                   // local the player can act
        var me = PlayerAvatar.instance;
        bool alive = me && !me.deadSet && !me.isDisabled;       // never fly while dead

        // Fly — rigidbody kinematic so no gravity/collision fights us.
        var rb = pc.rb;
        // Tumbling, death or switching Fly off all fall through to the else branch, which hands
        // physics back once.
        if (active && Fly && alive && rb && !me.isTumbling)
        {
            rb.useGravity = false;
            // Velocities are cleared only on the switch to kinematic. Once kinematic, the inner
            // block is skipped every later step.
            if (!rb.isKinematic) { rb.linearVelocity = Vector3.zero; rb.angularVelocity = Vector3.zero; rb.isKinematic = true; }   // clean end state for the simulation
            var dir = Vector3.zero;
            // With the menu or chat open the avatar still hovers but ignores movement keys.
            if (!Ui.Open && !ChatOpen())
            {
                var cam = Esp.GameCam();
                var f = cam ? cam.transform.forward : pc.transform.forward;
                var r = cam ? cam.transform.right : pc.transform.right;
                if (Input.GetKey(KeyCode.W)) dir += f;
                if (Input.GetKey(KeyCode.S)) dir -= f;
                if (Input.GetKey(KeyCode.D)) dir += r;
                if (Input.GetKey(KeyCode.A)) dir -= r;
                if (Input.GetKey(KeyCode.Space)) dir += Vector3.up;
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C)) dir -= Vector3.up;
            }
            // Skips a near-zero vector, e.g. W and S held together cancel out and normalizing
            // would be meaningless.
            if (dir.sqrMagnitude > 0.001f)
            {
                float boost = Input.GetKey(KeyCode.LeftShift) ? 2f : 1f;
                // Moves the transform directly because the body is kinematic. The direction is
                // normalized so diagonals are not faster. FlySpeed 10 with Shift gives 20 units/s,
                // 0.4 per step at a 0.02 s fixed step.
                pc.transform.position += dir.normalized * (FlySpeed * boost) * Time.fixedDeltaTime;
            }
            // feet down so grounded anims/friction behave while hovering
            if (pc.CollisionGrounded) pc.CollisionGrounded.Grounded = true;
            _flyWas = true;
        }
        else if (_flyWas)
        {
            _flyWas = false;
            if (rb) { rb.isKinematic = false; rb.useGravity = true; }
        }

        // Movement aux (own): speed / jump. Speeds are left alone while a speed or
        // time-scale override is running.
        if (active && MoveCustom)
        {
            // While the game's own speed or time-scale override runs, speeds are left to it; jump
            // force is still scaled.
            if (pc.overrideSpeedTimer <= 0f && pc.overrideTimeScaleTimer <= 0f)
            {
                // Always scaled from playerOriginal* so repeated steps never compound. The > 0
                // checks skip originals that are not set yet.
                if (pc.playerOriginalMoveSpeed > 0f) pc.MoveSpeed = pc.playerOriginalMoveSpeed * MoveMul;
                if (pc.playerOriginalSprintSpeed > 0f) pc.SprintSpeed = pc.playerOriginalSprintSpeed * SprintMul;
                if (pc.playerOriginalCrouchSpeed > 0f) pc.CrouchSpeed = pc.playerOriginalCrouchSpeed * CrouchMul;
            }
            // Snapshot once per controller, then always multiply from it. Base 10 with JumpMul 1.5
            // stays 15 each step instead of growing 15, 22.5, and so on.
            if (_baseJump < 0f) _baseJump = pc.JumpForce;          // (re)snapshot once per session
            pc.JumpForce = _baseJump * JumpMul;
            _speedWas = true;
        }
        else if (_speedWas)
        {
            _speedWas = false;
            RestoreSpeeds(pc);
        }
    }

    /// <summary>Put the move-speed / jump-force values back (skipped while a speed or
    /// time-scale override is running).</summary>
    private static void RestoreSpeeds(PlayerController pc)
    {
        if (!pc) return;
        if (pc.overrideSpeedTimer <= 0f && pc.overrideTimeScaleTimer <= 0f)
        {
            if (pc.playerOriginalMoveSpeed > 0f) pc.MoveSpeed = pc.playerOriginalMoveSpeed;
            if (pc.playerOriginalSprintSpeed > 0f) pc.SprintSpeed = pc.playerOriginalSprintSpeed;
            if (pc.playerOriginalCrouchSpeed > 0f) pc.CrouchSpeed = pc.playerOriginalCrouchSpeed;
        }
        // _baseJump is positive only after a snapshot was taken, so an untouched jump force is
        // never overwritten.
        if (_baseJump > 0f) pc.JumpForce = _baseJump;
    }

    // ---- Infinite jump, once per frame ------------------------------------------

    /// <summary>Runs from the PlayerController.Update hook: keeps an extra air jump and a tiny
    /// jump cooldown available while infinite jump is on.</summary>
    public static void UpdatePre(PlayerController pc)
    {
        if (!pc || pc != PlayerController.instance || !InfJump) return;
        // Refilled every frame, so at least one air jump is always available.
        if (pc.JumpExtraCurrent < 1) pc.JumpExtraCurrent = 1;   // "infinite" = effectively unlimited air jumps
        if (pc.JumpCooldown > 0.05f) pc.JumpCooldown = 0.05f;   // tiny cooldown so air jumps re-fire
    }

    // ---- Tumble-start hook -------------------------------------------------------

    /// <summary>Adds extra forward tumble force at the tumble start (own avatar).</summary>
    public static void OnTumbleSet(PlayerTumble t, bool tumbling, bool input)
    {
        // TumbleMul at or below 1.01 counts as normal and adds nothing.
        if (!Active || !MoveCustom || !tumbling || !input || TumbleMul <= 1.01f) return;
        if (!t || !t.playerAvatar || !t.playerAvatar.isLocal) return;
        var cam = Esp.GameCam();
        var f = cam ? cam.transform.forward : t.transform.forward;
        // Extra push along camera forward: TumbleMul 3 adds 6 × 2 = 12.
        t.tumbleForce += f * (6f * (TumbleMul - 1f));
    }

    private static bool ChatOpen()
    {
        try { return ChatManager.instance && ChatManager.instance.chatActive; }
        catch { return false; }
    }

    // ---- Weapons: gun mods, every gun --------------------------------------------------
    //
    //   own gun      — NoRecoil / NoShake / Bullets / AutoFire
    //   joined guns  — host admin layer gives the held gun the same fields.
    //   restored the moment nothing selects the gun / all options off.

    /// <summary>True when ANY gun-modification option is on.</summary>
    public static bool GunModsOn => NoRecoil || NoShake || AutoFire || Bullets > 1;

    /// <summary>The effective gun config for one gun: your own, or what the host
    /// pushed for the joined player holding it. False = no modifications apply right now.</summary>
    private static bool GunCfgFor(ItemGun g, bool active, out GunCfg c)
    {
        c = default;
        var pg = g.physGrabObject;
        // Guns stay stock until level generation has finished.
        if (!pg || !SemiFunc.LevelGenDone()) { return false; }   // stock guns until the level finishes generating
        if (pg.heldByLocalPlayer)
        {
            if (!active || !GunModsOn) return false;
            // Local marks your own gun; only that gun gets hold-to-fire below.
            c = new GunCfg { NoRecoil = NoRecoil, NoShake = NoShake, AutoFire = AutoFire, Bullets = Bullets, Local = true };
            return true;
        }
        // Guns held by joined players are changed only on the master client. The first grabber
        // with any option on decides the config.
        if (!SemiFunc.IsMasterClient() || pg.playerGrabbing == null) return false;   // host pushes; joined players skip
        foreach (var h in pg.playerGrabbing)
        {
            var r = h ? Sync.RemoteOf(h.playerAvatar) : null;
            if (r != null && (r.NoRecoil || r.NoShake || r.AutoFire || r.Bullets > 1))
            {
                c = new GunCfg { NoRecoil = r.NoRecoil, NoShake = r.NoShake, AutoFire = r.AutoFire, Bullets = r.Bullets };
                return true;
            }
        }
        return false;
    }

    private static void GunTick(bool active)
    {
        // While hosting in a room the scan keeps running even with your own mods off, so joined
        // players' guns get their settings.
        bool need = SemiFunc.LevelGenDone() && (active && GunModsOn || (SemiFunc.IsMasterClient() && Net.InRoom));
        if (!need && _guns.Count == 0) return;

        // The full scene search runs at most once a second, so a newly spawned gun can wait up to
        // 1 s for its mods.
        if (Time.time > _gunT)
        {
            _gunT = Time.time + 1f;
            // When nothing needs mods, only the guns already snapshotted are visited. GunCfgFor
            // then returns false for them and they are restored.
            _gunList = need ? UnityEngine.Object.FindObjectsByType<ItemGun>(FindObjectsSortMode.None).ToList()
                            : _guns.Keys.ToList();          // feature just turned off: only the touched guns, so the revert loop can catch them
        }

        foreach (var g in _gunList)
        {
            if (!g) continue;
            if (GunCfgFor(g, active, out var c))
            {
                // Stock values are captured on first touch only. Later changes always build from
                // these, never from already-modified fields.
                if (!_guns.TryGetValue(g, out var o))
                {
                    o = new GunOrig { Recoil = g.gunRecoilForce, Shake = g.cameraShakeMultiplier,
                                      Impact = g.cameraImpactMultiplier, Spread = g.gunRandomSpread,
                                      Cooldown = g.shootCooldown, Bullets = g.numberOfBullets };
                    _guns[g] = o;                       // stock baseline, first touch only
                }
                g.gunRecoilForce = c.NoRecoil ? 0f : o.Recoil;
                g.cameraShakeMultiplier = c.NoShake ? 0f : o.Shake;
                g.cameraImpactMultiplier = c.NoShake ? 0f : o.Impact;
                g.gunRandomSpread = c.NoShake ? 0f : o.Spread;
                // Stock count times Bullets, capped at 100. A stock count of 0 counts as 1. Stock
                // 1 × 50 gives 50; stock 3 × 50 gives 150, capped to 100.
                g.numberOfBullets = c.Bullets > 1 ? Mathf.Clamp(Mathf.Max(1, o.Bullets) * c.Bullets, 1, 100) : o.Bullets;   // stock count times Bullets, capped at 100
                // AutoFire cooldown is the stock cooldown capped at 0.06, but never below
                // bullets/250. Stock 0.3 with 10 bullets gives 0.06; with 50 bullets it gives 0.2.
                g.shootCooldown = c.AutoFire ? Mathf.Max(Mathf.Min(o.Cooldown, 0.06f), g.numberOfBullets / 250f) : o.Cooldown;   // AutoFire: short cooldown, longer for many bullets
                if (c.Local && c.AutoFire && !Ui.Open && SemiFunc.InputHold(InputKey.Tertiary) && g.stateCurrent == ItemGun.State.Idle)
                {
                    try   // your own gun only: hold = continuous fire
                    {
                        // Host or single player fires directly. A joined player instead flips the
                        // item toggle as the local avatar, at most once every 0.05 s.
                        if (SemiFunc.IsMasterClientOrSingleplayer()) g.Shoot();
                        else if (g.itemToggle && Time.time >= _nextToggle)
                        {
                            _nextToggle = Time.time + 0.05f;
                            g.itemToggle.ToggleItem(!g.itemToggle.toggleState, SemiFunc.PhotonViewIDPlayerAvatarLocal());
                        }
                    }
                    catch { }
                }
            }
            else if (_guns.TryGetValue(g, out var o)) { RestoreGun(g, o); _guns.Remove(g); }   // restore the moment nothing needs it
        }
        // Destroyed guns compare false and their snapshots are dropped. ToList copies the keys
        // first because the dictionary is changed while looping.
        foreach (var g in _guns.Keys.Where(k => !k).ToList()) _guns.Remove(g);   // gun destroyed -> drop its snapshot
    }

    private static void RestoreGun(ItemGun g, GunOrig o)
    {
        g.gunRecoilForce = o.Recoil;
        g.cameraShakeMultiplier = o.Shake; g.cameraImpactMultiplier = o.Impact; g.gunRandomSpread = o.Spread;
        g.shootCooldown = o.Cooldown; g.numberOfBullets = o.Bullets;
    }

    private static void RestoreAllGuns()
    {
        foreach (var kv in _guns) if (kv.Key) RestoreGun(kv.Key, kv.Value);
        _guns.Clear();
    }

    // ---- Cosmetics ---------------------------------------------------------------------

    /// <summary>Rainbow cycles every equipped colour slot through the colours in UI order
    /// (fallback = list order); when turned off, the equipped colours are set up again.</summary>
    private static void RainbowTick(bool active, PlayerAvatar me)
    {
        if (active && Rainbow && me && me.playerCosmetics && MetaManager.instance)
        {
            if (Time.unscaledTime < _nextColor) return;
            // Clamped here too, so any RainbowSpeed stays within 0.5–12 Hz: 4 Hz steps every 0.25
            // s. Unscaled time keeps cycling when time scale changes.
            _nextColor = Time.unscaledTime + 1f / Mathf.Clamp(RainbowSpeed, 0.5f, 12f);
            var mm = MetaManager.instance;
            // The colour order is built once and reused. It is rebuilt only if it came out empty.
            if (_colorOrder == null || _colorOrder.Count == 0)            // one-time: map colorsUIOrder onto indices (fallback = list order)
            {
                _colorOrder = new List<int>();
                if (mm.colorsUIOrder != null && mm.colors != null)
                    foreach (var sc in mm.colorsUIOrder) { int i = mm.colors.IndexOf(sc); if (i >= 0) _colorOrder.Add(i); }
                if (_colorOrder.Count == 0 && mm.colors != null)
                    for (int i = 0; i < mm.colors.Count; i++) _colorOrder.Add(i);
            }
            if (_colorOrder.Count == 0 || mm.colorsEquipped == null || mm.colorsEquipped.Length == 0) return;
            // Wraps around: with 10 colours, step 9 goes to 0.
            _colorStep = (_colorStep + 1) % _colorOrder.Count;
            // Every equipped slot gets the same colour index.
            var arr = Enumerable.Repeat(_colorOrder[_colorStep], mm.colorsEquipped.Length).ToArray();
            try { me.playerCosmetics.SetupColors(true, arr); _rainbowWas = true; } catch { }
        }
        else if (_rainbowWas)
        {
            _rainbowWas = false;
            // Passing null sets the equipped colours up again, once, when Rainbow turns off.
            try { if (me && me.playerCosmetics) me.playerCosmetics.SetupColors(true, null); } catch { }
        }
    }

    // ---- Held objects: infinite range + infinite strength ------------------------------

    private static void ApplyGrab(PhysGrabber g, bool range, bool strength)
    {
        if (!g) return;
        if (range)
        {
            // The range is snapshotted only when absent, so later frames never save the
            // already-raised range as the base.
            if (!_rangeOrig.ContainsKey(g)) _rangeOrig[g] = g.grabRange;
            // float.MaxValue.
            g.grabRange = InfRange;                         // near-infinite
        }
        else if (_rangeOrig.TryGetValue(g, out float base0))
        {
            g.grabRange = base0; _rangeOrig.Remove(g);      // restore the exact grabber base
        }
        // No undo is needed: the 0.25 s override lapses by itself once it is no longer renewed
        // each frame.
        if (strength) g.OverrideGrabStrength(InfStrength, 0.25f);   // re-applied while active; self-reverting when off
    }

    private static void GrabTick(bool active, PlayerAvatar me)
    {
        if (!me || !me.physGrabber) return;
        ApplyGrab(me.physGrabber, InfGrabRange, active && InfGrabStrength);
    }

    private static void RestoreGrabRanges()
    {
        foreach (var kv in _rangeOrig) { if (kv.Key) kv.Key.grabRange = kv.Value; }
        _rangeOrig.Clear();
    }

    private static void AppearTick(bool active, PlayerAvatar me)
    {
        if (!active || !me) return;
        // Eye size — scale 0.25–2.5, re-applied every frame while on; hold length 0.5s.
        if (PupilCustom && me.playerAvatarVisuals)
        {
            // Rounded to 0.05 steps so small slider moves don't flicker: 1.23 × 20 = 24.6, rounded
            // to 25, gives 1.25.
            float s = Mathf.Round(Mathf.Clamp(PupilSize, 0.25f, 2.5f) * 20f) / 20f;   // 0.05 steps; stops flicker
            me.OverridePupilSize(s, 100, 12f, 0.5f, 12f, 0.5f, 0.25f);
        }

        // Wings — only the host (or single player) overrides the game's tumble wings;
        // WingFx paints the cosmetic wings locally.
        if (Wings)
        {
            // Only the host or single player overrides the game's tumble wings; WingFx paints
            // locally for everyone.
            if (SemiFunc.IsMasterClientOrSingleplayer()) me.OverrideTumbleWings(false, 0.25f);
            WingFx.Apply(me, WingColor, WingSize, WingSound);
        }
        else WingFx.Reset();
    }

    /// <summary>Admin layer: the host applies held-grab range/strength and wings
    /// to joined players as set for each of them.</summary>
    private static void RemoteTick()
    {
        if (!Net.InRoom || !PhotonNetwork.IsMasterClient) return;
        foreach (var pa in Admin.Players())
        {
            if (!pa || pa.isLocal || !pa.physGrabber) continue;
            var r = Sync.RemoteOf(Net.PlayerOf(pa));
            bool range = r != null && r.GrabRange, strength = r != null && r.GrabStrength;
            // With both options off, ApplyGrab still runs once while a snapshot exists, to restore
            // the range. After that the key is gone and the player is skipped.
            if (range || strength || _rangeOrig.ContainsKey(pa.physGrabber)) ApplyGrab(pa.physGrabber, range, strength);
            if (r != null && r.Wings) pa.OverrideTumbleWings(false, 0.25f);
        }
    }

    // ---- Tumble block ------------------------------------------------------------------

    /// <summary>Block tumbling (stiff). Local avatar honors Active; joined avatars honor the
    /// host admin layer.</summary>
    public static bool BlockTumble(PlayerTumble t, bool tumbling, bool input, bool reset)
    {
        // Blocks only a tumble that is starting without input and without reset. True means block.
        if (!tumbling || input || reset || !t) return false;
        var pa = t.playerAvatar;
        if (!pa) return false;
        if (pa.isLocal) return Active && Stiff;
        if (!Net.InRoom || !PhotonNetwork.IsMasterClient) return false;
        var r = Sync.RemoteOf(Net.PlayerOf(pa));
        return r != null && r.Stiff;
    }

    /// <summary>Fully restore your own hp to max.</summary>
    public static void Heal()
    {
        var me = PlayerAvatar.instance;
        if (!me || !me.playerHealth || me.deadSet) return;
        // Heals only the missing amount, and nothing at full health.
        int d = me.playerHealth.maxHealth - me.playerHealth.health;
        if (d > 0) me.playerHealth.HealOther(d, true);
    }

    /// <summary>Revive your own dead avatar (same helper the host layer uses for others).</summary>
    public static void ReviveMe() => Admin.Revive(PlayerAvatar.instance);

    /// <summary>Hand back what we set (god, no-aggro entry, gun values) once acting stops.</summary>
    private static void Release(PlayerAvatar me)
    {
        // godMode stays on while Net.LocalGod holds it.
        if (me && me.playerHealth && !Net.LocalGod) me.playerHealth.godMode = false;
        string sid = Net.MySid;
        if (EnemyDirector.instance && !string.IsNullOrEmpty(sid) && !Admin.NoAggro.Contains(sid))
            EnemyDirector.instance.debugNoVision.Remove(sid);
        RestoreAllGuns();                                       // gun mods off → every touched gun back to stock
    }

    /// <summary>Clear transient state when the level/avatar resets; the next FixedTick
    /// re-snapshots the jump force for the new controller.</summary>
    public static void ResetAll()
    {
        // Release runs before the flags are cleared, so god, the no-aggro entry and guns are
        // handed back first.
        Release(PlayerAvatar.instance);
        _wasActive = false;
        _pcRef = null;
        _flyWas = _speedWas = false;
        _baseJump = -1f;
        _rainbowWas = false;
        // Grab-range snapshots are dropped here without being written back.
        _gunList.Clear(); _rangeOrig.Clear();
        GhostFx.Restore();
    }

    /// <summary>Plugin teardown: hand every game field back.</summary>
    public static void OnUnload()
    {
        var pc = PlayerController.instance;
        // Physics is only handed back if flying had made the body kinematic.
        if (_flyWas && pc && pc.rb) { pc.rb.isKinematic = false; pc.rb.useGravity = true; }
        if (_speedWas) RestoreSpeeds(pc);
        RestoreAllGuns(); RestoreGrabRanges();
    }
}
