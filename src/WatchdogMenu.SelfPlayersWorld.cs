/*
 * Draws the player-facing pages of the in-game admin window with Unity IMGUI: the self page, the
 * player list, punishments, player control, world settings and extraction points. Each Tab method
 * is called once per GUI pass. It rebuilds its rows from live state (Net, Admin, Sync, Self) and
 * sends every button press to Act or Net, so nothing here changes game objects directly. The code
 * saves GUI.enabled before gating any control and restores it afterwards, which keeps a window
 * that is already disabled disabled. SubMenu holds which sub-page is shown and resets the shared
 * scroll and confirmation state when that changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit;

internal static partial class WatchdogMenu
{
    /// <summary>
    /// Locks or unlocks the current room for new joiners. It sets the Photon room flag first and
    /// then mirrors the same value onto the Steam lobby when there is one. It returns without a
    /// toast when not in a room.
    /// </summary>
    internal static void SetRoomOpen(bool open)
    {
        if (!Net.InRoom)
        {
            return;
        }
        // Photon's IsOpen controls whether new players can join this room.
        PhotonNetwork.CurrentRoom.IsOpen = open;
        // 平台大厅列表只对创建方的大厅生效（房主不是大厅建的就没有），失败忽略。
        try
        {
            var lm = SteamLobbyManager.instance;
            // The lobby is touched only when it has a valid id and the local Steam account owns
            // it. Any exception from this block is swallowed, so the Photon change above and the
            // toast below still happen.
            if (lm && lm.currentLobby.Id.IsValid && lm.currentLobby.IsOwnedBy(Steamworks.SteamClient.SteamId))
            {
                lm.currentLobby.SetJoinable(open);
            }
        }
        catch
        {
        }
        Toast(open ? Localizer.Translate("房间已开放") : Localizer.Translate("房间已锁定，新玩家进不来"));
    }

    /// <summary>
    /// Draws the self page. Rows are drawn without authority only where the non-authority notice
    /// lists them: stamina, infinite jump, infinite grab range, third person and appearance. Every
    /// other row is drawn disabled unless Net.OwnerCanAct is true.
    /// </summary>
    private static void TabSelf()
    {
        var hasAuth = Net.OwnerCanAct;
        // Holds the caller's enabled state. Each toggle below is ANDed with it, so a window that
        // is already disabled never becomes clickable.
        var guiOn = GUI.enabled;

        if (!hasAuth)
        {
            GUILayout.BeginVertical(Theme.CardS);
            GUILayout.Label(Theme.Colorize(Localizer.Translate("所有人可用  ") , Theme.Ok) + Localizer.Translate("传送自己、无限体力、无限跳跃、无限抓取范围、外观。其余功能需要房主给房主权限。"), Theme.Body);
            GUILayout.EndVertical();
        }
        SelfTeleport();

        CardBegin(Localizer.Translate("状态"), Localizer.Translate("这些开关只影响你自己"));
        // From here on GUI.enabled flips between guiOn and guiOn && hasAuth. The row order decides
        // which group a control falls into, so a moved row can change its gating.
        GUI.enabled = guiOn && hasAuth;
        SelfRow(Localizer.Translate("无敌"), Localizer.Translate("不受伤害、不会死亡"), ref Self.God);
        GUI.enabled = guiOn;
        SelfRow(Localizer.Translate("无限体力"), Localizer.Translate("冲刺体力一直是满的"), ref Self.Stamina);
        GUI.enabled = guiOn && hasAuth;
        SelfRow(Localizer.Translate("怪物无视"), Localizer.Translate("怪物看不见你、不追你"), ref Self.NoAggro);
        SelfRow(Localizer.Translate("僵硬"), Localizer.Translate("被打、被砸、被怪物打都会保持站立，不会被击倒"), ref Self.Stiff);
        GUILayout.Space(4);
        SelfButtons();
        CardEnd();

        CardBegin(Localizer.Translate("飞行与跳跃"), null);
        SelfRow(Localizer.Translate("飞行穿墙"), Localizer.Translate("WASD 移动，空格上升，Ctrl / C 下降，按住 Shift 加速"), ref Self.Fly);
        // Fly speed stays in the authority group. Enabling resets to guiOn only at the
        // infinite-jump row that follows.
        Self.FlySpeed = SliderRow(Localizer.Translate("飞行速度"), Self.FlySpeed, 2f, 60f, "{0:0.0}", 10f);
        GUI.enabled = guiOn;
        SelfRow(Localizer.Translate("无限跳跃"), Localizer.Translate("空中也能一直跳"), ref Self.InfJump);
        GUI.enabled = guiOn && hasAuth;
        CardEnd();

        CardBegin(Localizer.Translate("移动参数"), Localizer.Translate("打开开关后下面的倍率才生效，关掉立即恢复原版"));
        SelfRow(Localizer.Translate("启用自定义速度"), Localizer.Translate("移动 / 冲刺 / 蹲行 / 跳跃高度 / 翻滚冲刺"), ref Self.MoveCustom);
        Self.MoveMul = SliderRow(Localizer.Translate("移动速度"), Self.MoveMul, 0.2f, 5f, "{0:0.0}x", 1f);
        Self.SprintMul = SliderRow(Localizer.Translate("冲刺速度"), Self.SprintMul, 0.2f, 5f, "{0:0.0}x", 1f);
        Self.CrouchMul = SliderRow(Localizer.Translate("蹲行速度"), Self.CrouchMul, 0.2f, 5f, "{0:0.0}x", 1f);
        Self.JumpMul = SliderRow(Localizer.Translate("跳跃高度"), Self.JumpMul, 0.2f, 5f, "{0:0.0}x", 1f);
        Self.TumbleMul = SliderRow(Localizer.Translate("翻滚速度"), Self.TumbleMul, 1f, 10f, "{0:0.0}x", 1f);
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("全部恢复默认"), Theme.BtnS, 130))
        {
            Self.ResetMoveValues();
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();

        CardBegin(Localizer.Translate("抓取"), Localizer.Translate("只改你自己的抓取"));
        GUI.enabled = guiOn;
        SelfRow(Localizer.Translate("无限抓取范围"), Localizer.Translate("隔很远也能抓起东西"), ref Self.InfGrabRange);
        GUI.enabled = guiOn && hasAuth;
        SelfRow(Localizer.Translate("无限抓取力量"), Localizer.Translate("再重的东西也能轻松拎起来、转动"), ref Self.InfGrabStrength);
        CardEnd();

        CardBegin(Localizer.Translate("武器"), Localizer.Translate("只改你手上正拿着的枪，松手后恢复"));
        SelfRow(Localizer.Translate("无后座"), Localizer.Translate("开枪时枪不会往后弹"), ref Self.NoRecoil);
        SelfRow(Localizer.Translate("无抖动"), Localizer.Translate("开枪不震屏，子弹不散射"), ref Self.NoShake);
        SelfRow(Localizer.Translate("连发"), Localizer.Translate("按住使用键一直开火"), ref Self.AutoFire);
        // SliderRow returns a float, so the bullet count is rounded to the nearest whole number.
        // For example, 12.6 becomes 13, within 1 to 50.
        Self.Bullets = Mathf.RoundToInt(SliderRow(Localizer.Translate("每发子弹数"), Self.Bullets, 1f, 50f, "{0:0}", 1f));
        CardEnd();

        CardBegin(Localizer.Translate("发射子弹"), Localizer.Translate("按快捷键从准星处发射所选武器的子弹，按住连发；只能选一种"));
        // The stored index is clamped to the range of Fire.Names before it reaches Chips, so an
        // out-of-range saved value cannot index past the list.
        Self.FireKind = Theme.Chips(Mathf.Clamp(Self.FireKind, 0, Fire.Names.Length - 1), Localizer.TranslateAll(Fire.Names), ContentW - 30);
        KeyRow(Localizer.Translate("发射快捷键"), "fire", Plugin.FireKey.Value);
        CardEnd();

        // Third person and appearance are open to everyone, so enabling goes back to the saved
        // state without the authority check.
        GUI.enabled = guiOn;
        CardBegin(Localizer.Translate("第三人称"), Localizer.Translate("所有玩家都能用。站着转视角人物不动，一移动才转向"));
        // ThirdPerson.Enabled.Value is a property and cannot be passed by ref, so it is copied
        // into a local, edited by SelfRow and written back.
        bool v = ThirdPerson.Enabled.Value;
        SelfRow(Localizer.Translate("第三人称"), Localizer.Translate("相机拉到角色身后，准星仍在屏幕正中，指哪抓哪打哪"), ref v);
        ThirdPerson.Enabled.Value = v;
        ThirdPerson.Distance.Value = SliderRow(Localizer.Translate("缩放（相机距离）"), ThirdPerson.Distance.Value, 0.5f, 8f, "{0:0.00} m", 3f);
        ThirdPerson.Horizontal.Value = SliderRow(Localizer.Translate("左右偏移"), ThirdPerson.Horizontal.Value, -2f, 2f, "{0:0.00} m", 0.55f);
        ThirdPerson.Vertical.Value = SliderRow(Localizer.Translate("上下偏移"), ThirdPerson.Vertical.Value, -1.5f, 2f, "{0:0.00} m", 0.35f);
        KeyRow(Localizer.Translate("切换快捷键"), "tp3", ThirdPerson.ToggleKey.Value);
        CardEnd();

        CardBegin(Localizer.Translate("外观"), null);
        SelfRow(Localizer.Translate("彩虹变色"), Localizer.Translate("身体颜色不断循环变化，所有人都能看到"), ref Self.Rainbow);
        Self.RainbowSpeed = SliderRow(Localizer.Translate("变色速度"), Self.RainbowSpeed, 0.5f, 12f, Localizer.Translate("{0:0.0}/秒"), 4f);
        SelfRow(Localizer.Translate("翅膀常显"), Localizer.Translate("翻滚翅膀一直显示，所有人都能看到（没装模组的人也行）"), ref Self.Wings);
        SelfRow(Localizer.Translate("自定义瞳孔"), Localizer.Translate("打开后下面的瞳孔大小生效，所有人都能看到"), ref Self.PupilCustom);
        Self.PupilSize = SliderRow(Localizer.Translate("瞳孔大小"), Self.PupilSize, 0.25f, 2.5f, "{0:0.00}x", 1f);
        CardEnd();
    }

    /// <summary>
    /// Draws a labelled horizontal slider with a value readout and a reset button, and returns the
    /// new value. The readout is formatted from the slider result before the button is checked. On
    /// the frame "default" is clicked, the label still shows the dragged value while def is
    /// returned. For example, with fmt "{0:0.0}x", a slider at 2.5 shows "2.5x". Clicking default
    /// with def 1 returns 1.
    /// </summary>
    private static float SliderRow(string title, float v, float min, float max, string fmt, float def)
    {
        GUILayout.BeginHorizontal(Theme.Row);
        GUILayout.Label(title, Theme.Body, GUILayout.MinWidth(110), GUILayout.ExpandWidth(false));
        var r = GUILayout.HorizontalSlider(v, min, max, GUILayout.ExpandWidth(true));
        GUILayout.Space(8);
        GUILayout.Label(string.Format(fmt, r), Theme.Body, GUILayout.MinWidth(60), GUILayout.ExpandWidth(false));
        if (Btn(Localizer.Translate("默认"), Theme.BtnGhost, 52))
        {
            r = def;
        }
        GUILayout.EndHorizontal();
        return r;
    }

    /// <summary>
    /// Heals or revives the local player through Act. Both buttons are drawn in whatever enabled
    /// state TabSelf left, which is the authority group.
    /// </summary>
    private static void SelfButtons()
    {
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("回满血"), Theme.BtnPrimary, 110))
        {
            Act.Heal(Admin.Me);
        }
        if (Btn(Localizer.Translate("复活自己"), Theme.BtnS, 110))
        {
            Act.Revive(Admin.Me);
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Lets the local player pick a destination and teleport there. Dests fills a name list and a
    /// parallel list of position functions.
    /// </summary>
    private static void SelfTeleport()
    {
        CardBegin(Localizer.Translate("传送自己"), null);
        var names = Dests(out var fns, true, false);
        // The first entry is dropped from both lists together so that names[i] still matches
        // fns[i].
        names.RemoveAt(0);
        fns.RemoveAt(0);
        // When no destinations remain after the removal, only a hint is shown and no chips are
        // drawn.
        if (names.Count == 0)
        {
            GUILayout.Label(Localizer.Translate("进入关卡后可用"), Theme.Small);
        }
        else
        {
            // The destination count can change between frames, so the remembered choice is clamped
            // before use. For example, if _selfDest was 4 and only 3 entries remain, it becomes 2.
            _selfDest = Mathf.Clamp(_selfDest, 0, names.Count - 1);
            _selfDest = Theme.Chips(_selfDest, names.ToArray(), ContentW - 30);
            GUILayout.BeginHorizontal();
            // Btn is evaluated first, so the button is always drawn. The teleport runs only when
            // Admin.Me also evaluates true. The position function is called at click time, which
            // reads the destination's current location.
            if (Btn(Localizer.Translate("传送过去"), Theme.BtnPrimary, 120) && Admin.Me)
            {
                Act.Teleport(Admin.Me, fns[_selfDest]());
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        CardEnd();
    }

    /// <summary>
    /// Draws the player management page: the grant-duration picker, a warning about players without
    /// the mod, one row per other player, and group teleport.
    /// </summary>
    private static void TabPlayers()
    {
        CardBegin(Localizer.Translate("授权时长"), Net.IsRoomOwner ? Localizer.Translate("点「给共享」或「给房主权限」时使用这个时长") : Localizer.Translate("只有开房间的房主能给权限"));
        _duration = Theme.Chips(_duration, Localizer.TranslateAll(Store.DurationNames), ContentW - 30);
        CardEnd();

        var list = Others();
        // Counts other players whose Net.PlayerOf entry is known and lacks the mod. Players with
        // no entry are not counted.
        int bare = 0;
        foreach (var p in list)
        {
            var pr = Net.PlayerOf(p);
            if (pr != null && !Net.HasMod(pr))
            {
                bare++;
            }
        }

        // The warning appears only in multiplayer and only when at least one such player exists.
        if (bare > 0 && Net.Multiplayer)
        {
            GUILayout.Label(Theme.Colorize(Localizer.Format("{0} 名玩家没装本模组：房主退出时他们会掉线（原版只要主机一换就退回菜单）", bare), Theme.Danger), Theme.Small);
        }

        // The shown total adds one to the list count for the local player.
        CardBegin(Localizer.Translate("玩家列表"), Localizer.Format("共 {0} 人（不含你自己的那一行）", list.Count + 1));
        if (list.Count == 0)
        {
            GUILayout.Label(Localizer.Translate("房间里还没有其他玩家"), Theme.Small);
        }
        foreach (var p in list)
        {
            var sid = Net.SidOf(p);
            var pl = Net.PlayerOf(p);
            var rl = Net.RoleOf(sid);
            GUILayout.BeginVertical(Theme.Row);
            GUILayout.BeginHorizontal();
            RoleBadge(rl);
            GUILayout.Label(p.playerName, Theme.Body, GUILayout.MinWidth(150), GUILayout.ExpandWidth(false));
            GUILayout.Label(HpText(p), Theme.Body, GUILayout.MinWidth(60), GUILayout.ExpandWidth(false));
            if (pl != null && !Net.HasMod(pl))
            {
                Theme.BadgeL(Localizer.Translate("未装模组"), new Color32(90, 96, 110, 255));
            }
            GUILayout.FlexibleSpace();
            // act gates kick, ban and pull-to-me. It requires a non-owner target with a SteamID
            // that Act.CanTarget accepts. grant gates the permission buttons and requires the
            // local player to be the room owner.
            bool act = rl != Role.Owner && !string.IsNullOrEmpty(sid) && Act.CanTarget(p);
            bool grant = Net.IsRoomOwner && rl != Role.Owner && !string.IsNullOrEmpty(sid);
            var guiOn = GUI.enabled;
            GUI.enabled = guiOn && grant;
            // The role test comes before Btn, so buttons that do not apply are not drawn at all
            // instead of being drawn disabled. Revoke appears only for Shared or CoOwner. Each
            // grant button is hidden when the player already has that role.
            if ((rl == Role.Shared || rl == Role.CoOwner)
                && Btn(rl == Role.CoOwner ? Localizer.Translate("撤销房主权限") : Localizer.Translate("撤销共享"), Theme.BtnS, 96))
            {
                Net.RevokeShared(sid);
            }
            if (rl != Role.Shared && Btn(Localizer.Translate("给共享"), Theme.BtnPrimary, 72))
            {
                // The last argument picks the grant level: 1 for shared and 2 for co-owner. Both
                // use the duration index chosen at the top of the page.
                Net.GrantShared(sid, p.playerName, _duration, 1);
            }
            if (rl != Role.CoOwner && Btn(Localizer.Translate("给房主权限"), Theme.BtnPrimary, 96))
            {
                Net.GrantShared(sid, p.playerName, _duration, 2);
            }
            GUI.enabled = guiOn && act;
            if (Btn(Localizer.Translate("踢出"), Theme.BtnS, HeadH)) { Act.Kick(p); }
            if (Btn(Localizer.Translate("封禁"), Theme.BtnDanger, HeadH)) { Act.Ban(sid, p.playerName); }
            GUI.enabled = guiOn;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            var grantLine = "SteamID " + sid;
            // The expiry text is prepended only when the player holds a grant role and a matching
            // entry exists in Net.RoomGrants. Otherwise the line shows only the SteamID.
            if ((rl == Role.Shared || rl == Role.CoOwner) && Net.RoomGrants.TryGetValue(sid, out var entry))
            {
                grantLine = (rl == Role.CoOwner ? Localizer.Translate("房主权限") : Localizer.Translate("共享主机")) + " " + Store.ExpiryText(entry.Expiry) + "   ·   " + grantLine;
            }
            GUILayout.Label(grantLine, Theme.Small);
            GUILayout.FlexibleSpace();
            GUI.enabled = guiOn && act;
            if (Btn(Localizer.Translate("拉到我面前"), Theme.BtnGhost, 96)) { Act.Teleport(p, Admin.MyFront(1.5f)); }
            GUI.enabled = guiOn;
            // Teleporting yourself to a player needs no authority over the target. It uses guiOn
            // alone and requires Admin.Me to be present.
            if (Btn(Localizer.Translate("我传过去"), Theme.BtnGhost, 86) && Admin.Me)
            {
                Act.Teleport(Admin.Me, Admin.FrontOf(p, 1.2f));
            }
            GUILayout.EndHorizontal();
            GUILayout.EndVertical();
        }
        CardEnd();

        CardBegin(Localizer.Translate("批量传送"), null);
        PlayerPicker();
        GUILayout.Space(6);
        GUILayout.Label(Localizer.Translate("目的地"), Theme.Small);
        // Here the full destination list is used without removing the first entry. _dest is
        // clamped because the count can change between frames.
        var names = Dests(out var fns, true, false);
        _dest = Mathf.Clamp(_dest, 0, names.Count - 1);
        _dest = Theme.Chips(_dest, names.ToArray(), ContentW - 30);
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("传送选中玩家"), Theme.BtnPrimary, 130)) { TeleportGroup(SelectedAvatars(), fns[_dest]); }
        if (Btn(Localizer.Translate("传送全部玩家"), Theme.BtnS, 130)) { TeleportGroup(Targetable(), fns[_dest]); }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();
    }

    /// <summary>
    /// Sends every avatar in the list to one destination. The destination is computed once, and
    /// each avatar gets a different Admin.Scatter slot from its index and the list size. For
    /// example, three avatars receive slots 0, 1 and 2 out of 3 around the same point.
    /// </summary>
    private static void TeleportGroup(List<PlayerAvatar> list, PosFn fn)
    {
        var p = fn();
        var k = 0;
        foreach (var x in list)
        {
            Act.Teleport(x, Admin.Scatter(p, k++, list.Count));
        }
    }

    // ================── 处罚 ──

    private static void FlagRow(string title, string desc, HashSet<string> set)
    {
        // The set is turned into a numeric flag index. That index is used by Act.SetFlag and
        // Sync.Has to name the same flag.
        var idx = Admin.IndexOf(set);
        GUILayout.BeginVertical(Theme.Row);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label(title, Theme.Body);
        GUILayout.Label(desc, Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        // Enable and disable apply only to the avatars selected in PlayerPicker. "All off" instead
        // scans every targetable player.
        if (Btn(Localizer.Translate("开启"), Theme.BtnPrimary, 64)) { foreach (var p in SelectedAvatars()) { Act.SetFlag(idx, p, true); } }
        if (Btn(Localizer.Translate("关闭"), Theme.BtnS, 64)) { foreach (var p in SelectedAvatars()) { Act.SetFlag(idx, p, false); } }
        if (Btn(Localizer.Translate("全部关"), Theme.BtnGhost, 64))
        {
            foreach (var p in Targetable())
            {
                // Only players whose SteamID currently has the flag get a disable call, so players
                // who do not have it are left alone.
                if (Sync.Has(idx, Net.SidOf(p)))
                {
                    Act.SetFlag(idx, p, false);
                }
            }
        }
        GUILayout.EndHorizontal();
        // The status line is built from Others() and Sync, not from the selection, so it shows
        // every other player who has the flag on.
        ActiveLine(Others().Where(p => Sync.Has(idx, Net.SidOf(p))));
        GUILayout.EndVertical();
    }

    /// <summary>
    /// Joins the names of the given avatars. An empty sequence gives an empty string, which shows
    /// the "none" label instead of a coloured list.
    /// </summary>
    private static void ActiveLine(IEnumerable<PlayerAvatar> on)
    {
        var s = string.Join("、", on.Select(p => p.playerName));
        GUILayout.Label(string.IsNullOrEmpty(s) ? Localizer.Translate("当前：无") : Localizer.Translate("当前：") + Theme.Colorize(s, Theme.Gold), Theme.Small);
    }

    /// <summary>
    /// Draws the punishment page: a target picker followed by flag rows. The screamer row is built
    /// by hand because it uses Act.Screamer and Admin.HasScreamer rather than a flag set.
    /// </summary>
    private static void TabPunish()
    {
        CardBegin(Localizer.Translate("目标"), null);
        PlayerPicker();
        CardEnd();

        CardBegin(Localizer.Translate("惩罚"), null);
        FlagRow(Localizer.Translate("虚空循环"), Localizer.Translate("掉进虚空 → 传回卡车 → 再掉，一直循环"), Admin.VoidLoop);
        FlagRow(Localizer.Translate("永久翻滚"), Localizer.Translate("一直摔倒翻滚，站不起来"), Admin.TumbleLoop);
        FlagRow(Localizer.Translate("麻醉枪效果"), Localizer.Translate("一直处于麻醉状态：瞳孔放大、倒地站不起来，直到关闭"), Admin.FxTranq);
        FlagRow(Localizer.Translate("翻滚无人机效果"), Localizer.Translate("一直被翻滚无人机带着滚，直到关闭"), Admin.FxRoll);
        FlagRow(Localizer.Translate("电击枪效果"), Localizer.Translate("一直被电击：抽搐、倒地站不起来，直到关闭"), Admin.FxZap);
        FlagRow(Localizer.Translate("冲击枪效果"), Localizer.Translate("一直被冲击弹开，直到关闭"), Admin.FxBlast);
        FlagRow(Localizer.Translate("自杀复活循环"), Localizer.Translate("死亡 → 0.5 秒复活 → 0.5 秒再死，一直循环"), Admin.DeathLoop);
        GUILayout.BeginVertical(Theme.Row);
        GUILayout.BeginHorizontal();
        GUILayout.BeginVertical();
        GUILayout.Label(Localizer.Translate("尖啸者锁定"), Theme.Body);
        GUILayout.Label(Localizer.Translate("在玩家面前 0.5 米放一只尖啸者一直贴着他；玩家死后尖啸者跟着死并删除，不会复活"), Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        if (Btn(Localizer.Translate("开启"), Theme.BtnPrimary, 64)) { foreach (var p in SelectedAvatars()) { Act.Screamer(p, true); } }
        if (Btn(Localizer.Translate("关闭"), Theme.BtnS, 64)) { foreach (var p in SelectedAvatars()) { Act.Screamer(p, false); } }
        // This row has no third "all off" button, and a fixed 70-pixel gap fills that space.
        GUILayout.Space(70);
        GUILayout.EndHorizontal();
        ActiveLine(Others().Where(Admin.HasScreamer));
        GUILayout.EndVertical();
        GUILayout.BeginVertical();
        FlagRow(Localizer.Translate("锁在我面前翻滚"), Localizer.Translate("一直把他传到你面前 1 米，并锁住翻滚站不起来"), Admin.PinFront);
        GUILayout.EndVertical();
        CardEnd();
    }

    /// <summary>
    /// Draws the control page. The first button row applies one-shot actions to the selected
    /// players and the second applies them to every targetable player. Ongoing effects below use
    /// the same FlagRow mechanism as the punishment page.
    /// </summary>
    private static void TabControl()
    {
        CardBegin(Localizer.Translate("目标"), null);
        PlayerPicker();
        CardEnd();

        CardBegin(Localizer.Translate("一次性操作"), null);
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("杀死"), Theme.BtnDanger, 100)) { foreach (var p in SelectedAvatars()) { Act.Kill(p); } }
        if (Btn(Localizer.Translate("复活"), Theme.BtnPrimary, 100)) { foreach (var p in SelectedAvatars()) { Act.Revive(p); } }
        if (Btn(Localizer.Translate("回满血"), Theme.BtnS, 100)) { foreach (var p in SelectedAvatars()) { Act.Heal(p); } }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("全部杀死"), Theme.BtnDanger, 100)) { foreach (var p in Targetable()) { Act.Kill(p); } }
        if (Btn(Localizer.Translate("全部复活"), Theme.BtnPrimary, 100)) { foreach (var p in Targetable()) { Act.Revive(p); } }
        if (Btn(Localizer.Translate("全部满血"), Theme.BtnS, 100)) { foreach (var p in Targetable()) { Act.Heal(p); } }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();

        CardBegin(Localizer.Translate("持续效果"), null);
        FlagRow(Localizer.Translate("无敌"), Localizer.Translate("主机端挡掉伤害并自动回血"), Admin.God);
        FlagRow(Localizer.Translate("怪物无视"), Localizer.Translate("怪物看不见、不追这个玩家"), Admin.NoAggro);
        FlagRow(Localizer.Translate("无限体力"), Localizer.Translate("对方也要装本模组才生效"), Admin.Stamina);
        CardEnd();
    }

    /// <summary>一行有提示的开关。</summary>
    private static void SwitchRow(string title, string desc, bool v, Action<bool> set)
    {
        GUILayout.BeginHorizontal(Theme.Row);
        GUILayout.BeginVertical();
        GUILayout.Label(title, Theme.Body);
        GUILayout.Label(desc, Theme.Small);
        GUILayout.EndVertical();
        GUILayout.FlexibleSpace();
        // set is invoked only when the switch value actually changes. Redrawing every frame
        // therefore does not repeat the action.
        var nv = Theme.Switch(v);
        if (nv != v)
        {
            set(nv);
        }
        GUILayout.EndHorizontal();
    }

    /// <summary>
    /// Draws the world page: truck and room locks, global toggles, extraction points, valuables and
    /// enemy actions.
    /// </summary>
    private static void TabWorld()
    {
        CardBegin(Localizer.Translate("卡车与房间"), null);
        SwitchRow(Localizer.Translate("锁定卡车"), Localizer.Translate("开启后谁都没法发车"), Net.TruckLocked, v => Act.TruckLock(v));
        // PhotonNetwork.CurrentRoom.IsOpen 是 false → 开关显示「开」（房间在锁）。
        var open = !Net.InRoom || PhotonNetwork.CurrentRoom.IsOpen;
        // The switch means "locked", so its value is the inverse of open and the callback inverts
        // it back when calling Act.RoomOpen. Outside a room, open is true and the switch shows
        // off.
        SwitchRow(Localizer.Translate("锁定房间"), Localizer.Translate("开启后新玩家进不来"), !open, v => Act.RoomOpen(!v));
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("强制发车"), Theme.BtnS, 110))
        {
            // A forced departure is refused with a toast while the truck lock is on, and no call
            // to Act is made.
            if (Net.TruckLocked)
            {
                Toast(Localizer.Translate("先关掉「锁定卡车」再强制发车"));
            }
            else
            {
                Act.NextLevel();
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();
        CardBegin(Localizer.Translate("全局"), Localizer.Translate("对房间里所有人和物体生效"));
        // The ids passed to GlobalRow in this method are 1, 2, 4 and 8, one distinct power of two
        // each.
        GlobalRow(Localizer.Translate("全局零重力"), Localizer.Translate("所有物体、怪物、玩家失重漂浮（没装模组的玩家头顶会出现零重力球，他们可以自己开关，球只有在你关掉全局零重力后才消失）"), 1);
        GlobalRow(Localizer.Translate("全局无限能量"), Localizer.Translate("所有武器和道具的电量一直是满的"), 2);
        CardEnd();
        WorldExtractionCard();
        CardBegin(Localizer.Translate("贵重物品"), null);
        GlobalRow(Localizer.Translate("全部无重量"), Localizer.Translate("所有贵重物品轻得像纸"), 4);
        GlobalRow(Localizer.Translate("全部无敌"), Localizer.Translate("摔不坏、撞不掉价"), 8);
        CardEnd();

        CardBegin(Localizer.Translate("怪物"), null);
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("秒杀全部怪物"), Theme.BtnDanger, 130)) { Act.KillAllEnemies(); }
        if (Btn(Localizer.Translate("复活全部怪物"), Theme.BtnS, 130)) { Act.ReviveEnemies(); }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();
    }

    /// <summary>
    /// Lists the current extraction points with a status and an activate button. Activation is
    /// enabled only when Admin.CanActivateExtraction allows it for that point.
    /// </summary>
    private static void WorldExtractionCard()
    {
        CardBegin(Localizer.Translate("提交点"), Localizer.Translate("远程激活，同一时间只能激活一个"));
        var list = Admin.Extractions();
        // With no extraction points, the card is closed before the early return so the layout
        // groups stay balanced.
        if (list.Count == 0)
        {
            GUILayout.Label(Localizer.Translate("进入关卡后可用"), Theme.Small);
            CardEnd();
            return;
        }
        for (var i = 0; i < list.Count; i++)
        {
            var p = list[i];
            var st = Admin.ExtractionStatus(p);
            GUILayout.BeginHorizontal(Theme.Row);
            // Points are numbered from 1 in the order Admin.Extractions returns them.
            var badgeTxt = Localizer.Format("提交点 {0}", i + 1);
            // Status 1 is coloured Ok, 2 Grey, and any other value Sub.
            var stTxt = "  " + Theme.Colorize(Admin.ExtractionStatusName(p), st switch
            {
                1 => Theme.Ok,
                2 => Theme.Grey,
                _ => Theme.Sub,
            });
            GUILayout.Label(badgeTxt + stTxt, Theme.Body);
            GUILayout.FlexibleSpace();
            var gui = GUI.enabled;
            GUI.enabled = gui && Admin.CanActivateExtraction(p);
            if (Btn(Localizer.Translate("激活"), Theme.BtnPrimary, 80)) { Act.ActivateExtraction(p); }
            GUI.enabled = gui;
            GUILayout.EndHorizontal();
        }
        CardEnd();
    }

    /// <summary>
    /// Draws sub-page chips and returns the chosen index. When the choice changes, both scroll
    /// positions and _confirmKey are cleared, so the new sub-page starts at the top with no pending
    /// confirmation carried over.
    /// </summary>
    private static int SubMenu(int cur, string[] names)
    {
        GUILayout.BeginVertical(Theme.CardS);
        var n = Theme.Chips(cur, Localizer.TranslateAll(names), ContentW - 30);
        GUILayout.EndVertical();
        if (n != cur)
        {
            _scroll = Vector2.zero;
            _gridScroll = Vector2.zero;
            _confirmKey = null;
        }
        return n;
    }

    private static void TabPlayersMenu()
    {
        _subPlayers = SubMenu(_subPlayers, PlayerSubs);
        // Index 1 shows control and 2 shows punishment. Any other value, including 0, falls back
        // to the player list.
        switch (_subPlayers)
        {
            case 1: TabControl(); break;
            case 2: TabPunish(); break;
            default: TabPlayers(); break;
        }
    }

    private static void TabWorldMenu()
    {
        _subWorld = SubMenu(_subWorld, WorldSubs);
        // Index 1 shows spawning, 2 objects and 3 levels. Any other value falls back to the world
        // page.
        switch (_subWorld)
        {
            case 1: TabSpawn(); break;
            case 2: TabObjects(); break;
            case 3: TabLevels(); break;
            default: TabWorld(); break;
        }
    }
}
