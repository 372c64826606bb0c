/*
 * Draws three tabs of an immediate-mode GUI: the local player's own options, the player list, and
 * punishments aimed at selected players. Each tab hands card delegates to Masonry or FullWidth,
 * and those delegates run again on every GUI pass. They read and write the toggles on Self, the
 * config entries and the network state directly, and leave the actual work to Act, Net and the
 * other classes they call. Each row's availability is rebuilt from the GUI.enabled value saved on
 * entry plus Net.OwnerCanAct, so one card's disabling never carries into the next card. Targets
 * come from PlayerPicker/SelectedAvatars, and destinations come from Dests as parallel label and
 * position-function lists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
internal static partial class Ui
{
    // Hex text being edited for each eye, and the colour that text was last taken from.
    static string _eyeHexL, _eyeHexR;
    /// <summary>
    /// The hex text has to persist between passes because GUILayout.TextField must be handed its
    /// own text back each frame. The sync colours let the drawing code notice when the colour was
    /// changed elsewhere, such as by a palette chip, and only then rebuild the text.
    /// </summary>
    static Color _eyeSyncL, _eyeSyncR;
    // ================================================================== 自己 ==================================================================

    static void TabSelf()
    {
        // full gates the owner-level rows. pe keeps whatever GUI.enabled the caller set, so rows
        // restore that value rather than forcing true.
        bool full = Net.OwnerCanAct;
        bool pe = GUI.enabled;
        // Without owner rights, a notice card lists the features that stay usable.
        if (!full) GUILayout.BeginVertical(Theme.CardS);
        if (!full) GUILayout.Label(Theme.C(L.T("所有人可用  "), Theme.Ok) + L.T("传送自己、无敌、无限体力、无限跳跃、无限抓取范围、外观。其余功能需要房主给房主权限。"), Theme.BodyWrap);
        if (!full) GUILayout.EndVertical();

        // 这些卡片互相独立，按三列瀑布排开。
        Masonry(3,
            (150f, SelfTeleport),
            (250f, delegate
            {
                CardBegin(L.T("状态"), L.T("这些开关只影响你自己"));
                // 状态列的前两条开关不依赖房主权限，不能跟后面的 GUI.enabled = full 绑在一起一刀切。
                GUI.enabled = pe;
                SelfRow(L.T("无敌"), L.T("不受伤害、不会死亡"), ref Self.God);
                SelfRow(L.T("无限体力"), L.T("冲刺体力一直是满的"), ref Self.Stamina);
                // Stiff and NoAggro need both the inherited enabled state and owner rights, unlike
                // the two rows above.
                GUI.enabled = pe && full;
                SelfRow(L.T("僵硬"), L.T("被打、被砸、被怪物打都会保持站立，不会被击倒"), ref Self.Stiff);
                SelfRow(L.T("怪物无视"), L.T("怪物看不见你、不追你"), ref Self.NoAggro);
                GUILayout.Space(4f);
                // SelfButtons 内部自己处理 full 禁用「复活自己」，这里恢复可用状态让本体两个钮不被外面这组吞掉
                GUI.enabled = pe;
                SelfButtons();
                CardEnd();
            }),
            (260f, delegate
            {
                CardBegin(L.T("飞行与跳跃"), null);
                GUI.enabled = pe && full;
                SelfRow(L.T("飞行穿墙"), L.T("WASD 移动，空格上升，Ctrl / C 下降，按住 Shift 加速"), ref Self.Fly);
                // The last SliderRow argument is the value its default button restores, as the FOV
                // card's note confirms; here fly speed resets to 10 within 2–60.
                Self.FlySpeed = SliderRow(L.T("飞行速度"), Self.FlySpeed, 2f, 60f, "{0:0.0}", 10f);
                GUI.enabled = pe;
                // Infinite jump is one of the features open to everyone, so only the inherited
                // state applies.
                SelfRow(L.T("无限跳跃"), L.T("空中也能一直跳"), ref Self.InfJump);
                GUI.enabled = pe && full;
                SelfRow(L.T("幽灵"), L.T("贵重物品、武器、怪物、玩家和所有攻击都穿过你的身体，只有地图照常挡着；快捷键 N，需要房主权限"), ref Self.Ghost);
                CardEnd();
            }),
            (400f, delegate
            {
                CardBegin(L.T("移动参数"), null);
                GUI.enabled = pe && full;
                GUILayout.Label(L.T("打开开关后下面的倍率才生效，关掉立即恢复原版"), Theme.Small);
                SelfRow(L.T("启用自定义速度"), L.T("移动 / 冲刺 / 蹲行 / 跳跃高度 / 翻滚冲刺"), ref Self.MoveCustom);
                Self.MoveMul = SliderRow(L.T("移动速度"), Self.MoveMul, 0.2f, 5f, "{0:0.0}x", 1f);
                Self.SprintMul = SliderRow(L.T("冲刺速度"), Self.SprintMul, 0.2f, 5f, "{0:0.0}x", 1f);
                Self.CrouchMul = SliderRow(L.T("蹲行速度"), Self.CrouchMul, 0.2f, 5f, "{0:0.0}x", 1f);
                Self.JumpMul = SliderRow(L.T("跳跃高度"), Self.JumpMul, 0.2f, 5f, "{0:0.0}x", 1f);
                Self.TumbleMul = SliderRow(L.T("翻滚速度"), Self.TumbleMul, 1f, 10f, "{0:0.0}x", 1f);
                HBegin();
                if (Btn(L.T("全部恢复默认"), Theme.BtnS, 130f)) Self.ResetMoveValues();
                GUILayout.FlexibleSpace();
                HEnd();
                // pe is restored before CardEnd so the next card starts from the caller's state.
                GUI.enabled = pe;
                CardEnd();
            }),
            (170f, delegate
            {
                CardBegin(L.T("抓取"), null);
                GUI.enabled = pe;
                SelfRow(L.T("无限抓取范围"), L.T("隔很远也能抓起东西"), ref Self.InfGrabRange);
                GUI.enabled = pe && full;
                SelfRow(L.T("无限抓取力量"), L.T("再重的东西也能轻松拎起来、转动"), ref Self.InfGrabStrength);
                GUI.enabled = pe;
                CardEnd();
            }),
            (380f, delegate
            {
                CardBegin(L.T("武器"), null);
                GUI.enabled = pe && full;
                SelfRow(L.T("无后座"), L.T("开枪时枪不会往后弹"), ref Self.NoRecoil);
                SelfRow(L.T("无抖动"), L.T("开枪不震屏，子弹不散射"), ref Self.NoShake);
                SelfRow(L.T("连发"), L.T("按住使用键一直开火"), ref Self.AutoFire);
                // SliderRow returns a float, so rounding keeps Bullets a whole count from 1 to 50;
                // a drag landing on 7.6 stores 8.
                Self.Bullets = Mathf.RoundToInt(SliderRow(L.T("每发子弹数"), Self.Bullets, 1f, 50f, "{0:0}", 1f));
                // The saved index is clamped into the name range before drawing, so a stale 9 with
                // four names shows chip 3 instead of reading past the end.
                Self.FireKind = Theme.Chips(Mathf.Clamp(Self.FireKind, 0, Fire.Names.Length - 1), L.TA(Fire.Names), ContentW - 30f);
                KeyRow(L.T("发射快捷键"), "fire", Plugin.FireKey.Value);
                GUI.enabled = pe;
                CardEnd();
            }),
            (230f, delegate
            {
                CardBegin(L.T("视野（FOV）"), null);
                GUI.enabled = pe;
                // The config value goes through a local because ref cannot bind to a property, and
                // it is written back right after the row. The third-person and zero-gravity
                // toggles use the same pattern.
                bool fov = Fov.On.Value;
                SelfRow(L.T("自定义视野"), L.T("打开后下面的数值才生效，关掉立即恢复原版"), ref fov);
                Fov.On.Value = fov;
                // The game's own default FOV is what the slider's default button returns to, and
                // it is also shown in the note below.
                float def = Fov.GameDefault();
                // Rounding stores whole degrees only, within 30–120.
                Fov.Value.Value = Mathf.Round(SliderRow(L.T("视野"), Fov.Value.Value, 30f, 120f, "{0:0}°", def));
                GUILayout.Label(L.F("游戏原版默认 {0}°，点「默认」会回到这个值", Mathf.RoundToInt(def)), Theme.Small);
                CardEnd();
            }),
            (Ui.SrW, delegate
            {
                CardBegin(L.T("第三人称"), null);
                GUI.enabled = pe;
                bool on = ThirdPerson.Enabled.Value;
                SelfRow(L.T("第三人称"), L.T("相机拉到角色身后，准星仍在屏幕正中，指哪抓哪打哪"), ref on);
                ThirdPerson.Enabled.Value = on;
                ThirdPerson.Distance.Value = SliderRow(L.T("缩放（相机距离）"), ThirdPerson.Distance.Value, 0.5f, 8f, "{0:0.00} m", 3f);
                ThirdPerson.Horizontal.Value = SliderRow(L.T("左右偏移"), ThirdPerson.Horizontal.Value, -2f, 2f, "{0:0.00} m", 0.55f);
                ThirdPerson.Vertical.Value = SliderRow(L.T("上下偏移"), ThirdPerson.Vertical.Value, -1.5f, 2f, "{0:0.00} m", 0.35f);
                KeyRow(L.T("切换快捷键"), "tp3", ThirdPerson.ToggleKey.Value);
                CardEnd();
            }),
            (360f, delegate
            {
                CardBegin(L.T("外观"), null);
                GUI.enabled = pe;
                SelfRow(L.T("彩虹变色"), L.T("身体颜色不断循环变化，所有人都能看到"), ref Self.Rainbow);
                Self.RainbowSpeed = SliderRow(L.T("变色速度"), Self.RainbowSpeed, 0.5f, 12f, L.T("{0:0.0}/秒"), 4f);
                SelfRow(L.T("翅膀常显"), L.T("翻滚翅膀一直显示，所有人都能看到（没装模组的人也行）"), ref Self.Wings);
                if (Self.Wings)
                {
                    string[] wingNames = new string[WingFx.Names.Length];      // 名称走 L.T，换语言即生效
                    for (int i = 0; i < wingNames.Length; i++) wingNames[i] = L.T(WingFx.Names[i]);
                    GUILayout.Label(Theme.C(L.T("翅膀颜色"), Theme.Sub), Theme.Small);
                    int wingPick = Theme.Chips(Mathf.Clamp(Self.WingColor, 0, wingNames.Length - 1), wingNames, ContentW - 30f);
                    // The wing colour is written only when the pick actually differs from the
                    // stored value.
                    if (wingPick != Self.WingColor) Self.WingColor = wingPick;
                    Self.WingSize = SliderRow(L.T("翅膀大小"), Self.WingSize, 0.3f, 3f, "{0:0.00}x", 1f);
                    Self.WingFlap = SliderRow(L.T("扇动速度"), Self.WingFlap, 0.2f, 4f, "{0:0.00}x", 1f);
                    SelfRow(L.T("翅膀声音"), L.T("翻滚时翅膀的呼呼声"), ref Self.WingSound);
                }
                SelfRow(L.T("自定义瞳孔"), L.T("打开后下面的瞳孔大小生效，所有人都能看到"), ref Self.PupilCustom);
                Self.PupilSize = SliderRow(L.T("瞳孔大小"), Self.PupilSize, 0.25f, 2.5f, "{0:0.00}x", 1f);
                SelfRow(L.T("眼睛变色"), L.T("预设颜色由游戏原版同步，没装模组的人也看得见；自定义颜色只有装了模组的人看得到"), ref Self.EyeOn);
                if (Self.EyeOn)
                {
                    // Chip 0 is "custom" and preset i sits at chip i+1, so EyePreset stores -1 for
                    // custom. For example, EyePreset 2 highlights chip 3, and picking chip 0
                    // stores -1.
                    string[] names = new string[Eyes.PresetNames.Length + 1];
                    names[0] = L.T("自定义");
                    for (int i = 0; i < Eyes.PresetNames.Length; i++) names[i + 1] = L.T(Eyes.PresetNames[i]);
                    Self.EyePreset = Theme.Chips(Mathf.Clamp(Self.EyePreset + 1, 0, names.Length - 1), names, ContentW - 30f) - 1;
                    // A preset goes through the game's own eye override, while custom colours
                    // below reach only modded players.
                    if (Self.EyePreset >= 0)
                        GUILayout.Label(Theme.C(L.T("这个颜色走游戏原版的眼睛覆盖，房间里的所有人都看得见。"), Theme.Ok), Theme.Small);
                    else
                    {
                        SelfRow(L.T("循环变色"), L.T("两眼的颜色不断循环"), ref Self.EyeCycle);
                        // While cycling is on, only its speed is shown; the fixed-colour pickers
                        // appear only when cycling is off.
                        if (Self.EyeCycle)
                            Self.EyeSpeed = SliderRow(L.T("循环速度"), Self.EyeSpeed, 0.05f, 2f, L.T("{0:0.00}/秒"), 0.3f);
                        else
                        {
                            string[] pal = new string[EyePaletteNames.Length];              // 名称走 i18n，换语言即生效
                            for (int i = 0; i < pal.Length; i++) pal[i] = L.T(EyePaletteNames[i]);
                            GUILayout.Label(Theme.C(L.T("左眼颜色"), Theme.Sub), Theme.Small);
                            // EyeNearest gives -1 for an off-palette colour, such as one typed as
                            // hex. The pl >= 0 guard keeps a negative result from indexing
                            // EyePaletteCols.
                            int pl = Theme.Chips(EyeNearest(Self.EyeColorL), pal, ContentW - 30f);
                            if (pl >= 0) Self.EyeColorL = EyePaletteCols[pl];
                            GUILayout.Label(Theme.C(L.T("右眼颜色"), Theme.Sub), Theme.Small);
                            int pr = Theme.Chips(EyeNearest(Self.EyeColorR), pal, ContentW - 30f);
                            if (pr >= 0) Self.EyeColorR = EyePaletteCols[pr];
                            GUILayout.Label(Theme.C(L.T("左眼 / 右眼颜色（RRGGBB）"), Theme.Sub), Theme.Small);
                            HBegin();
                            // The text is regenerated only on the first draw or when the colour no
                            // longer matches what the text was built from. Otherwise a half-typed
                            // value would be overwritten every frame.
                            if (_eyeHexL == null || Self.EyeColorL != _eyeSyncL) { _eyeHexL = ColorUtility.ToHtmlStringRGB(Self.EyeColorL); _eyeSyncL = Self.EyeColorL; }
                            if (_eyeHexR == null || Self.EyeColorR != _eyeSyncR) { _eyeHexR = ColorUtility.ToHtmlStringRGB(Self.EyeColorR); _eyeSyncR = Self.EyeColorR; }
                            string cl = _eyeHexL, cr = _eyeHexR;
                            // Both fields are capped at six characters, one RRGGBB value each.
                            string ncl = GUILayout.TextField(cl, 6, GUILayout.Width(Ui.FieldW(80f)));
                            string ncr = GUILayout.TextField(cr, 6, GUILayout.Width(Ui.FieldW(80f)));
                            // A colour is applied only when the text changed, is exactly six
                            // characters and parses. Recording the parsed colour as the sync value
                            // stops the next pass from reformatting the user's text.
                            if (ncl != cl && ncl.Length == 6 && ColorUtility.TryParseHtmlString("#" + ncl, out Color eyl)) { Self.EyeColorL = eyl; _eyeSyncL = eyl; }
                            if (ncr != cr && ncr.Length == 6 && ColorUtility.TryParseHtmlString("#" + ncr, out Color eyr)) { Self.EyeColorR = eyr; _eyeSyncR = eyr; }
                            // The typed text is kept even when it is incomplete or invalid, such
                            // as "FF0", so editing can continue. The colour simply stays at its
                            // last valid value.
                            _eyeHexL = ncl; _eyeHexR = ncr;
                            HEnd();
                        }
                        GUILayout.Label(Theme.C(L.T("自定义颜色只对装了模组的人生效；游戏的眼睛是一整块模型，多数情况下两只眼睛一起变色。"), Theme.Sub), Theme.Small);
                    }
                }
                HBegin();
                // Both the label and the style follow Soul.Active, so the same button starts and
                // ends the mode.
                if (Btn(Soul.Active ? L.T("结束灵魂出窍（O）") : L.T("灵魂出窍（O）"), Soul.Active ? Theme.BtnDanger : Theme.BtnS, 160f)) Soul.Toggle();
                GUILayout.FlexibleSpace();
                HEnd();
                Soul.Speed = SliderRow(L.T("灵魂飞行速度"), Soul.Speed, 1f, 60f, "{0:0} m/s", 12f);
                GUILayout.Label(Theme.C(L.T("本体留在原地，视角飞出去；按 L 把本体传送到灵魂的位置。"), Theme.Sub), Theme.Small);
                bool zg = ZgFx.On.Value;
                SelfRow(L.T("零重力法杖特效"), L.T("身上飘着蓝色的零重力特效，不会翻滚也不会漂浮，不影响任何东西"), ref zg);
                ZgFx.On.Value = zg;
                CardEnd();
            })
        );
    }

    /// <summary>离当前色板最近的一块色块下标；谁都不像就返回 -1</summary>
    static int EyeNearest(Color c)
    {
        // best starts at 0 and bd at the largest float. With an empty palette, the loop never runs
        // and the method returns -1.
        int best = 0;
        float bd = float.MaxValue;
        for (int i = 0; i < EyePaletteCols.Length; i++)
        {
            Color p = EyePaletteCols[i];
            // This is the squared RGB distance, with alpha ignored. Palette red (1,0,0) against
            // (0.95,0.02,0) gives 0.0025 + 0.0004 = 0.0029.
            float d = (p.r - c.r) * (p.r - c.r) + (p.g - c.g) * (p.g - c.g) + (p.b - c.b) * (p.b - c.b);
            if (d < bd) { bd = d; best = i; }
        }
        // The 0.01 cut-off on squared distance means a channel-wise distance of about 0.1. The
        // example above matches, while anything farther returns -1.
        return bd < 0.01f ? best : -1;
    }

    static void SelfButtons()
    {
        HBegin();
        // Healing needs only the inherited enabled state, while reviving also requires owner
        // rights. GUI.enabled is put back afterwards so the caller's later rows are unaffected.
        if (Btn(L.T("回满血"), Theme.BtnPrimary, 110f)) Act.Heal(Admin.Me);
        bool pe = GUI.enabled;
        GUI.enabled = pe && Net.OwnerCanAct;
        if (Btn(L.T("复活自己"), Theme.BtnS, 110f)) Act.Revive(Admin.Me);
        GUI.enabled = pe;
        GUILayout.FlexibleSpace();
        HEnd();
    }

    // ================================================================== 传送自己 ==================================================================

    static void SelfTeleport()
    {
        CardBegin(L.T("传送自己"), null);

        // Dests fills labels and fns in parallel, so index i of one always goes with index i of
        // the other.
        var labels = Dests(out var fns, true, false);
        // 第一行是「自己」，传送自己时用不上
        labels.RemoveAt(0); fns.RemoveAt(0);

        // When no destinations remain, only the hint is drawn and there is no button.
        if (labels.Count == 0) { GUILayout.Label(L.T("进入关卡后可用"), Theme.Small); }
        else
        {
            // The destination list can shrink between frames, so the stored pick is pulled back
            // into range before drawing.
            _selfDest = Mathf.Clamp(_selfDest, 0, labels.Count - 1);
            _selfDest = Theme.Chips(_selfDest, labels.ToArray(), ContentW - 30f);
            HBegin();
            // The position function is called only at click time, so the target reflects where the
            // destination is right now.
            if (Btn(L.T("传送过去"), Theme.BtnPrimary, 120f) && Admin.Me != null) Act.Teleport(Admin.Me, fns[_selfDest]());
            GUILayout.FlexibleSpace();
            HEnd();
        }
        CardEnd();
    }

    // ================================================================== 玩家 ==================================================================

    static void TabPlayers()
    {
        Masonry(2,
            (240f, delegate
            {
                CardBegin(L.T("批量传送"), null);
                PlayerPicker();
                GUILayout.Space(6f);
                GUILayout.Label(L.T("目的地"), Theme.Small);
                var labels = Dests(out var fns, true, false);
                // The clamp keeps _dest inside the list if destinations disappeared since the last
                // frame.
                _dest = Mathf.Clamp(_dest, 0, labels.Count - 1);
                _dest = Theme.Chips(_dest, labels.ToArray(), ContentW - 30f);
                HBegin();
                // The function itself is passed, not its result, so TeleportGroup can evaluate the
                // destination once for the whole group.
                if (Btn(L.T("传送选中玩家"), Theme.BtnPrimary, 130f)) TeleportGroup(SelectedAvatars(), fns[_dest]);
                if (Btn(L.T("传送全部玩家"), Theme.BtnS, 130f)) TeleportGroup(Targetable(), fns[_dest]);
                GUILayout.FlexibleSpace();
                HEnd();
                CardEnd();
            }),
            (120f, delegate
            {
                // The subtitle explains the chosen duration to the room owner; everyone else is
                // told that only the owner grants rights.
                CardBegin(L.T("授权时长"), Net.IsRoomOwner ? L.T("点「给共享」或「给房主权限」时使用这个时长") : L.T("只有开房间的房主能给权限"));
                _duration = Theme.Chips(_duration, L.TA(Store.DurationNames), ContentW - 30f);
                CardEnd();
            })
        );

        FullWidth(delegate
        {
            var list = Others();
            int noMod = 0;
            // Only players whose Photon player is known and who lack the mod are counted. An
            // avatar with no resolved player adds nothing.
            foreach (var p in list) { var pl = Net.PlayerOf(p); if (pl != null && !Net.HasMod(pl)) noMod++; }
            if (noMod > 0 && Net.Multiplayer)
                GUILayout.Label(Theme.C(L.F("{0} 名玩家没装本模组：房主退出时他们会掉线（原版只要主机一换就退回菜单）", noMod), Theme.Danger), Theme.Small);

            // The total adds one for the local player, who has no row in this list.
            CardBegin(L.T("玩家列表"), L.F("共 {0} 人（不含你自己的那一行）", list.Count + 1) + "   " + L.T("你的延迟") + " " + PingLabel(PhotonNetwork.GetPing()));
            if (list.Count == 0) GUILayout.Label(L.T("房间里还没有其他玩家"), Theme.Small);
            foreach (var p in list)
            {
                string sid = Net.SidOf(p);
                Player pl = Net.PlayerOf(p);
                Role role = Net.RoleOf(sid);
                // A player can be kicked, banned or pulled only if they are not the owner, have a
                // SteamID and pass Act.CanTarget. Granting needs the local player to own the room.
                bool targetable = role != Role.Owner && !string.IsNullOrEmpty(sid) && Act.CanTarget(p);
                bool grantable = Net.IsRoomOwner && role != Role.Owner && !string.IsNullOrEmpty(sid);
                bool modded = pl != null && Net.HasMod(pl);

                bool pe = GUI.enabled;
                GUILayout.BeginVertical(Theme.Row);

                HBegin();
                RoleBadge(role);
                GUILayout.Label(p.playerName + (Net.SidOf(p) == "76561190000000000" ? "  " + Ui.Rainbow(L.T("HostToolkit 作者"), Time.unscaledTime) : ""), Theme.Body, GUILayout.MinWidth(120f), GUILayout.ExpandWidth(false));
                GUILayout.Label(HpText(p), Theme.Body, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(false));
                GUILayout.Label(PingLabel(p.playerPing), Theme.Body, GUILayout.MinWidth(HeadH), GUILayout.ExpandWidth(false));
                if (pl != null && !modded)
                    Theme.BadgeL(L.T("未装模组"), new Color32(90, 96, 110, 255));
                else if (modded)
                {
                    string mv = Net.ModVerOf(pl);
                    Theme.BadgeL(string.IsNullOrEmpty(mv) ? L.T("已装模组") : "v" + mv,
                        mv == "1.3.1" ? Theme.Ok : Theme.Orange);
                }
                GUILayout.FlexibleSpace();
                HEnd();

                HBegin();
                // Revoking is enabled for any grantable player who holds a role. Granting below
                // additionally requires the target to run the mod.
                GUI.enabled = pe && grantable;
                if (role == Role.Shared || role == Role.CoOwner)
                {
                    if (Btn(role == Role.CoOwner ? L.T("撤销房主权限") : L.T("撤销共享"), Theme.BtnS, 96f)) Net.RevokeShared(sid);
                }
                GUI.enabled = pe && grantable && modded;
                // The last argument picks the role: 1 for shared and 2 for owner rights, matching
                // the button labels. Each grant button is hidden when the player already holds
                // that role.
                if (role != Role.Shared && Btn(L.T("给共享"), Theme.BtnPrimary, 72f)) Net.GrantShared(sid, p.playerName, _duration, 1);
                if (role != Role.CoOwner && Btn(L.T("给房主权限"), Theme.BtnPrimary, 96f)) Net.GrantShared(sid, p.playerName, _duration, 2);
                // For the player already chosen as heir, the transfer button becomes a cancel
                // button. Every other player gets a transfer button.
                if (Net.Multiplayer && Net.HeirSid == sid)
                {
                    if (Btn(L.T("取消转交"), Theme.BtnS, 84f)) Net.CancelTransfer();
                }
                else if (Btn(L.T("转交房间"), Theme.BtnPrimary, 84f)) Net.TransferRoom(sid, p.playerName);
                GUILayout.FlexibleSpace();
                // Kick and ban share the targetable gate, so the room owner's row never offers
                // them.
                GUI.enabled = pe && targetable;
                if (Btn(L.T("踢出"), Theme.BtnS, 56f)) Act.Kick(p);
                if (Btn(L.T("封禁"), Theme.BtnDanger, 56f)) Act.Ban(sid, p.playerName);
                GUI.enabled = pe;
                HEnd();

                string id = "SteamID " + sid;
                // Players with a role who also have an entry in RoomGrants get the role name and
                // expiry prepended. Without an entry, just the SteamID line is shown.
                if ((role == Role.Shared || role == Role.CoOwner) && Net.RoomGrants.TryGetValue(sid, out var gr))
                    id = (role == Role.CoOwner ? L.T("房主权限") : L.T("共享主机")) + " " + Store.ExpiryText(gr.Expiry) + "   ·   " + id;
                if (Net.Multiplayer && Net.HeirSid == sid) id = L.T("房主退出后接管") + "   ·   " + id;
                GUILayout.Label(id, Theme.Small);

                HBegin();
                GUILayout.FlexibleSpace();
                // Revive is offered only while the avatar is dead and Act.CanAid allows it.
                GUI.enabled = pe && p.deadSet && Act.CanAid(p);
                if (Btn(L.T("复活"), Theme.BtnPrimary, 70f)) Act.Revive(p);
                GUI.enabled = pe && targetable;
                if (Btn(L.T("拉到我面前"), Theme.BtnGhost, 96f)) Act.Teleport(p, Admin.MyFront(1.5f));
                GUI.enabled = pe;
                // Going to another player uses only the inherited state, so it works even for
                // players who are not targetable.
                if (Btn(L.T("我传过去"), Theme.BtnGhost, 86f) && Admin.Me != null) Act.Teleport(Admin.Me, Admin.FrontOf(p, 1.2f));
                HEnd();

                GUILayout.EndVertical();
            }
            CardEnd();
        });
    }

    /// <summary>把一组玩家传到同一个目的地，按序号在周围散开，免得叠在一起</summary>
    static void TeleportGroup(List<PlayerAvatar> list, PosFn fn)
    {
        // The destination is evaluated once, so every player in the group shares one centre.
        // Scatter then offsets each of them by index; three players get indices 0, 1 and 2 with a
        // count of 3.
        Vector3 center = fn();
        int i = 0;
        foreach (var p in list) Act.Teleport(p, Admin.Scatter(center, i++, list.Count));
    }

    // ================================================================== 惩罚 ==================================================================

    static void FlagRow(string title, string desc, HashSet<string> set)
    {
        // idx is the flag number that SetFlag and Sync.Has both use for this set.
        int idx = Admin.IndexOf(set);
        GUILayout.BeginVertical(Theme.Row);
        GUILayout.Label(title, Theme.BodyWrap);
        GUILayout.Label(desc, Theme.Small);
        HBegin();
        GUILayout.FlexibleSpace();
        // "On" and "off" apply only to the players chosen in the picker.
        if (Btn(L.T("开启"), Theme.BtnPrimary, HeadH)) foreach (var p in SelectedAvatars()) Act.SetFlag(idx, p, true);
        if (Btn(L.T("关闭"), Theme.BtnS, HeadH)) foreach (var p in SelectedAvatars()) Act.SetFlag(idx, p, false);
        // "All off" touches only targetable players who currently have the flag, so players
        // without it get no call.
        if (Btn(L.T("全部关"), Theme.BtnGhost, HeadH)) foreach (var p in Targetable()) if (Sync.Has(idx, Net.SidOf(p))) Act.SetFlag(idx, p, false);
        HEnd();
        // The current line lists every other player with the flag, including ones who can no
        // longer be targeted.
        ActiveLine(Others().Where(p => Sync.Has(idx, Net.SidOf(p))));
        GUILayout.EndVertical();
        HlMark(title, GUILayoutUtility.GetLastRect(), true);
    }

    static void ActiveLine(IEnumerable<PlayerAvatar> on)
    {
        // The names are joined with the Chinese list comma, and an empty result shows the "none"
        // text instead.
        string names = string.Join("、", on.Select(p => p.playerName));
        GUILayout.Label(string.IsNullOrEmpty(names) ? L.T("当前：无") : L.T("当前：") + Theme.C(names, Theme.Gold), Theme.Small);
    }

    static void TabPunish()
    {
        // The target picker is drawn once at full width, and every flag row below acts on its
        // selection through SelectedAvatars.
        FullWidth(delegate { CardBegin(L.T("目标"), null); PlayerPicker(); CardEnd(); });
        Masonry(2,
            (330f, delegate
            {
                CardBegin(L.T("循环惩罚"), null);
                FlagRow(L.T("虚空循环"), L.T("掉进虚空 → 传回卡车 → 再掉，一直循环"), Admin.VoidLoop);
                FlagRow(L.T("永久翻滚"), L.T("一直摔倒翻滚，站不起来"), Admin.TumbleLoop);
                FlagRow(L.T("自杀复活循环"), L.T("死亡 → 0.5 秒复活 → 0.5 秒再死，一直循环"), Admin.DeathLoop);
                FlagRow(L.T("锁在我面前翻滚"), L.T("一直把他传到你面前 1 米，并锁住翻滚站不起来"), Admin.PinFront);
                CardEnd();
            }),
            (380f, delegate
            {
                CardBegin(L.T("武器效果"), null);
                FlagRow(L.T("麻醉枪效果"), L.T("一直处于麻醉状态：瞳孔放大、倒地站不起来，直到关闭"), Admin.FxTranq);
                FlagRow(L.T("翻滚无人机效果"), L.T("一直被翻滚无人机带着滚，直到关闭"), Admin.FxRoll);
                FlagRow(L.T("电击枪效果"), L.T("一直被电击：抽搐、倒地站不起来，直到关闭"), Admin.FxZap);
                FlagRow(L.T("冲击枪效果"), L.T("一直被冲击弹开，直到关闭"), Admin.FxBlast);
                CardEnd();
            }),
            (130f, delegate
            {
                // The screamer has its own row because it goes through Act.Screamer rather than a
                // flag set, and it has no "all off" button.
                CardBegin(L.T("尖啸者锁定"), null);
                GUILayout.BeginVertical(Theme.Row);
                GUILayout.Label(L.T("尖啸者锁定"), Theme.BodyWrap);
                GUILayout.Label(L.T("在玩家面前 0.5 米放一只尖啸者一直贴着他；玩家死后尖啸者跟着死并删除，不会复活"), Theme.Small);
                HBegin();
                GUILayout.FlexibleSpace();
                if (Btn(L.T("开启"), Theme.BtnPrimary, HeadH)) foreach (var p in SelectedAvatars()) Act.Screamer(p, true);
                if (Btn(L.T("关闭"), Theme.BtnS, HeadH)) foreach (var p in SelectedAvatars()) Act.Screamer(p, false);
                HEnd();
                // Admin.HasScreamer serves directly as the filter, so the line shows whoever
                // currently has a screamer attached.
                ActiveLine(Others().Where(Admin.HasScreamer));
                GUILayout.EndVertical();
                CardEnd();
            })
        );
    }
}
}
