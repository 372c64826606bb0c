/*
 * Draws four tabs of an IMGUI host panel: spawning objects at a chosen spot, switching and tuning
 * see-through overlay categories and their colours, listing level objects by distance with per-row
 * and batch actions, and general settings. Each method runs once per IMGUI event, so selections
 * live in static fields of the partial Ui class and are re-clamped on every pass. TabObjects
 * rebuilds its cached rows only during Layout events, so the Layout and Repaint passes of a frame
 * draw the same rows. Batch actions that can't be undone go through Confirm, a two-click guard
 * keyed by a string. Language and theme requests are queued in pending fields and applied later by
 * ApplyPending.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostToolkit;

internal static partial class Ui
{
    // ── 生成物品 ────────────────────────────────────────────────────────────
    private static void TabSpawn()
    {
        CardBegin(L.T("选择物品"), null);
        // 换一类时选择归零：旧下标在新清单里没有对应关系，否则会生成清单里没有的东西
        Ui.HBegin(null);
        // Chips returns the index of the chip now selected; kind 0 is valuables, 1 weapons and
        // items, 2 token boxes and 3 monsters.
        var sk = Theme.Chips(_spawnKind, new[] { L.T("贵重物品"), L.T("武器 / 道具"), L.T("代币箱"), L.T("怪物") }, ChipsW(460f));
        if (sk != _spawnKind) { _spawnKind = sk; _spawnIdx = 0; _gridScroll = Vector2.zero; }
        GUILayout.FlexibleSpace();
        // Monsters get their own card below, so the search box is hidden for kind 3.
        if (_spawnKind != 3)
        {
            GUILayout.Label(L.T("搜索"), Theme.Small);
            _filter = GUILayout.TextField(_filter ?? "",
                GUILayout.Width(FieldW(200f)));
        }
        Ui.HEnd();

        // The card is closed before SpawnEnemyCard opens its own, so cards never nest, and the
        // early return keeps kind 3 away from the name grid and the spawn button.
        if (_spawnKind == 3) { CardEnd(); SpawnEnemyCard(); return; }
        if (_spawnKind == 2)
            GUILayout.Label(L.T("提交到提交点后，结算时每人都会拿到对应的化妆品代币"), Theme.Small);

        // view holds indices into the full names array, not the names themselves, so _spawnIdx
        // stays valid for the spawn calls that index the full lists.
        var names = SpawnNames(_spawnKind);
        var view = new List<int>();
        // Case-insensitive substring match, and an empty filter keeps everything: for names
        // {"Vase","Clock"} and filter "cl", view is {1}.
        for (int i = 0; i < names.Length; i++)
            if (string.IsNullOrEmpty(_filter) ||
                names[i].IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0) view.Add(i);
        // Returning here guarantees view is non-empty for the indexing at the end of the grid.
        if (view.Count == 0)
        {
            GUILayout.Label(names.Length == 0 ? L.T("还没读到物品数据，进一次关卡后就有了")
                                             : L.T("没有匹配的物品"), Theme.Small);
            CardEnd(); return;
        }
        // IndexOf gives -1 when the current pick is filtered out, and Max turns that into the
        // first visible cell.
        int vi = Mathf.Max(0, view.IndexOf(_spawnIdx));

        _gridScroll = GUILayout.BeginScrollView(_gridScroll, GUILayout.Height(230f));
        if (_spawnKind == 1)
        {   // 按物品写明的归类分块，块里保持原来的顺序
            // Names and items share indices, so items[i] is the object behind names[i]; indices
            // past the items list have no group.
            var items = Admin.Items();
            // Items without a group sort last under key 99, and ThenBy keeps the original order
            // inside each group.
            view = view.OrderBy(i => i < items.Count ? Admin.SpawnGroup(items[i]) : 99)
                       .ThenBy(i => i).ToList();
            // Sorting moved the positions, so the grid position of the current pick is looked up
            // again.
            vi = Mathf.Max(0, view.IndexOf(_spawnIdx));
            // The last two arguments give each cell its group and the group titles used as block
            // headings.
            vi = ChipGrid(vi, view, names, 4,
                i => i < items.Count ? Admin.SpawnGroup(items[i]) : 4, Admin.SpawnGroupNames);
        }
        else if (_spawnKind == 0)
        {   // 贵重物品在格子下面显示价格
            var prefabs = Admin.ValuablePrefabs();
            // subs is as long as names; entries past the prefab count stay null, so those cells
            // show no price.
            var subs = new string[names.Length];
            for (int i = 0; i < names.Length && i < prefabs.Count; i++)
                subs[i] = Admin.ValuablePriceCached(prefabs[i]);
            vi = ChipGridSub(vi, view, names, subs, 4);
        }
        else vi = ChipGrid(vi, view, names, 4, null, null);
        GUILayout.EndScrollView();
        // vi is a position within view and is mapped back to an index in the full list; the clamp
        // guards against a grid result outside the view.
        _spawnIdx = view[Mathf.Clamp(vi, 0, view.Count - 1)];
        CardEnd();

        CardBegin(L.T("生成位置"), null);
        // Dests returns the destination labels and, through destPos, a matching list of functions
        // that compute each position when called.
        var dests = Dests(out var destPos, false, true);
        // The destination list can change between frames, so the stored choice is clamped before
        // use.
        _spawnDest = Mathf.Clamp(_spawnDest, 0, dests.Count - 1);
        _spawnDest = Theme.Chips(_spawnDest, dests.ToArray(), ContentW - 30f);
        Ui.HBegin(null);
        // The spawn count stays between 1 and 50.
        _spawnCount = Counter("spawn", _spawnCount, 1, 50, true);
        GUILayout.Space(10f);
        if (Btn(L.F("生成 {0}", names[_spawnIdx]), Theme.BtnPrimary, 220f))
        {
            // The destination is computed once per click and raised 0.3 units so spawned objects
            // do not start inside the floor.
            var p = destPos[_spawnDest]() + Vector3.up * 0.3f;
            for (int k = 0; k < _spawnCount; k++)
            {
                // Scatter is given the copy number and the total, so each of the copies gets its
                // own position around p.
                var at = Admin.Scatter(p, k, _spawnCount);
                // Each copy picks its source list by kind and indexes it with the full-list index;
                // kind 1 falls through to the item spawn.
                if (_spawnKind == 0) Act.SpawnValuable(Admin.ValuablePrefabs()[_spawnIdx], at);
                else if (_spawnKind == 2) Act.SpawnToken((int)Admin.TokenSetups()[_spawnIdx].rarity, at);
                else Act.SpawnItem(Admin.Items()[_spawnIdx], at);
            }
            Toast(L.F("生成了 {0} 个 {1}", _spawnCount, names[_spawnIdx]));
        }
        GUILayout.FlexibleSpace();
        Ui.HEnd();
        CardEnd();
    }

    // ── 透视设置 ─────────────────────────────────────────────────────────────
    private static void TabEsp()
    {
        // Masonry lays the cards out in two columns; each pair gives an estimated card height and
        // the callback that draws the card.
        Masonry(2, (130f, () =>
        {
            CardBegin(L.T("透视"), null);
            // The value is read before the row is drawn, and the callback writes the change
            // straight back to the config entry.
            bool on = Plugin.EspOn.Value;
            SwitchRow(L.T("总开关"), L.T("关掉后所有透视都不显示"), on, v => Plugin.EspOn.Value = v);
            CardEnd();
        }), (700f, () =>
        {
            CardBegin(L.T("显示内容"), L.T("每一类下面可以单独调整显示距离，默认 120 米"));
            for (int i = 0; i < Esp.KindNames.Length; i++)
            {
                int k = i;
                GUILayout.BeginVertical(Theme.Row);
                Ui.HBegin(null);
                // The swatch is drawn tinted with the category colour, and the previous GUI colour
                // is restored straight after.
                var prev = GUI.color; GUI.color = Esp.KindColors[i];
                var r = GUILayoutUtility.GetRect(10f, 10f, GUILayout.Width(10f), GUILayout.Height(30f));
                // GetRect reserves the space in every pass, but the texture is drawn only on
                // Repaint.
                if (Event.current.type == EventType.Repaint)
                    GUI.DrawTexture(new Rect(r.x, r.y + 10f, 10f, 10f), Theme.Knob);
                GUI.color = prev;
                GUILayout.Space(6f);
                GUILayout.Label(L.T(Esp.KindNames[i]), Theme.Body);
                GUILayout.FlexibleSpace();
                // The config entry is written only when the switch actually changed, not on every
                // frame.
                bool nv = Theme.Switch(Plugin.EspKinds[k].Value);
                if (nv != Plugin.EspKinds[k].Value) Plugin.EspKinds[k].Value = nv;
                Ui.HEnd();
                // Categories 4 and 5 have no range slider.
                if (k != 4 && k != 5)
                {
                    Ui.HBegin(null);
                    GUILayout.Space(16f);
                    GUILayout.Label(L.T("显示距离"), Theme.Small, GUILayout.Width(HeadH));
                    var dv = GUILayout.HorizontalSlider(Plugin.EspKindDistance[k].Value, 10f, 500f,
                        GUILayout.ExpandWidth(true));
                    // The slider runs from 10 to 500 and is rounded to whole metres; for example
                    // 123.6 is stored as 124.
                    Plugin.EspKindDistance[k].Value = Mathf.Round(dv);
                    GUILayout.Label(Mathf.RoundToInt(Plugin.EspKindDistance[k].Value) + " m",
                        Theme.Small, GUILayout.Width(52f));
                    // The reset value matches the 120 m default named in the card's hint.
                    if (Btn(L.T("默认"), Theme.BtnGhost, 52f))
                        Plugin.EspKindDistance[k].Value = 120f;
                    Ui.HEnd();
                }
                GUILayout.EndVertical();
            }
            CardEnd();
        }), (500f, () => EspColorCard()));
    }

    private static void EspColorCard()
    {
        CardBegin(L.T("颜色"), L.T("点色块修改，红绿蓝各拖一下"));
        // At most one colour editor is open at a time: _colEdit holds its index, or -1 when none
        // is open.
        for (int i = 0; i < Esp.ColorNames.Length; i++)
        {
            int k = i;
            var c = Esp.ColorAt(i);
            Ui.HBegin(Theme.Row);
            var prev = GUI.color; GUI.color = c;
            var rc = GUILayoutUtility.GetRect(22f, 22f, GUILayout.Width(22f), GUILayout.Height(30f));
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(rc.x, rc.y + 4f, 22f, 22f), Theme.Knob);
            GUI.color = prev;
            GUILayout.Space(6f);
            GUILayout.Label(L.T(Esp.ColorNames[i]), Theme.Body);
            GUILayout.FlexibleSpace();
            GUILayout.Label("#" + Esp.ColorHex(c), Theme.Small);
            // Clicking the open row closes it; clicking another row moves the editor there.
            if (Btn(i == _colEdit ? L.T("收起") : L.T("修改"), Theme.BtnS, 70f))
                _colEdit = _colEdit == i ? -1 : i;
            Ui.HEnd();
            if (_colEdit == i)
            {
                GUILayout.BeginVertical(Theme.Row);
                float r = ColorSlider("R", c.r);
                float g = ColorSlider("G", c.g);
                float b = ColorSlider("B", c.b);
                // The colour is written only when a channel moves by more than 0.001, so idle
                // frames don't rewrite it, and the new colour always has alpha 1.
                if (Mathf.Abs(r - c.r) > 0.001f || Mathf.Abs(g - c.g) > 0.001f || Mathf.Abs(b - c.b) > 0.001f)
                    Esp.SetColor(i, new Color(r, g, b));
                Ui.HBegin(null);
                // Resets only this colour, using the same index into DefaultColors.
                if (Btn(L.T("恢复默认"), Theme.BtnGhost, 90f)) Esp.SetColor(i, Esp.DefaultColors[i]);
                Ui.HEnd();
                GUILayout.EndVertical();
            }
        }
        CardEnd();
    }

    /// <summary>
    /// Draws one labelled 0–1 slider and returns the value, possibly changed.
    /// </summary>
    private static float ColorSlider(string name, float v)
    {
        Ui.HBegin(null);
        GUILayout.Label(name, Theme.Body, GUILayout.Width(WdRow));
        v = GUILayout.HorizontalSlider(v, 0f, 1f);
        // Shown on a 0–255 scale; for example 0.5 gives 127.5, which rounds to the even value 128.
        GUILayout.Label(Mathf.RoundToInt(v * 255f).ToString(), Theme.Small, GUILayout.Width(36f));
        Ui.HEnd();
        return v;
    }

    // ── 物品管理 ─────────────────────────────────────────────────────────────
    private static void BuildObjRows()
    {
        var rows = new List<ObjRow>();
        // Without a local player, distances are measured from the world origin.
        var myPos = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
        // Kind 0 lists valuables with their current dollar value; kind 1 lists carts and then
        // items; any other kind lists enemies.
        if (_objKind == 0)
            foreach (var v in Admin.LevelValuables())
                rows.Add(new ObjRow { Name = Names.ValuableOf(v.gameObject.name),
                    Info = "$" + Mathf.RoundToInt(v.dollarValueCurrent), Pgo = v.physGrabObject,
                    Pos = v.transform.position });
        else if (_objKind == 1)
        {
            // Carts are numbered from 1 in enumeration order, and a cart without a PhysGrabObject
            // does not use up a number.
            int n = 1;
            foreach (var c in Admin.Carts())
            {
                var pgo = c ? c.GetComponent<PhysGrabObject>() : null;
                if (pgo) rows.Add(new ObjRow { Name = L.F("推车 {0}", n++), Info = "",
                    Pgo = pgo, Pos = c.transform.position });
            }
            foreach (var it in Admin.LevelItems())
                rows.Add(new ObjRow { Name = Names.Item(it), Info = "",
                    Pgo = it.physGrabObject, Pos = it.transform.position });
        }
        else foreach (var e in Admin.LevelEnemies())
        {
            // Enemies are placed at their centre transform when it exists, otherwise at the root
            // transform.
            var p = e.Enemy.CenterTransform ? e.Enemy.CenterTransform : e.Enemy.transform;
            rows.Add(new ObjRow { Name = Names.Enemy(e),
                Info = e.Enemy.HasHealth ? e.Enemy.Health.healthCurrent + "HP" : "",
                Enemy = e, Pos = p.position });
        }
        // Distances are filled in before filtering, so every kept row already has one.
        foreach (var r in rows) r.Dist = Vector3.Distance(myPos, r.Pos);
        // The filter matches only the name, case-insensitively.
        if (!string.IsNullOrEmpty(_objFilter))
            rows = rows.Where(r => r.Name.IndexOf(_objFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        // Nearest first; the list is replaced as a whole, so the tab keeps drawing the previous
        // snapshot until the next rebuild.
        _objRows = rows.OrderBy(r => r.Dist).ToList();
    }

    /// <summary>两下才执行：第一下切换成「再点一次确认」，几秒后自动取消</summary>
    private static bool Confirm(string key, string text, GUIStyle style, float w)
    {
        // The button is armed only for the same key and only until the deadline, so arming a
        // different Confirm button disarms this one.
        bool arm = _confirmKey == key && Time.unscaledTime < _confirmUntil;
        if (!Btn(arm ? L.T("再点一次确认") : text, arm ? Theme.BtnDanger : style, w)) return false;
        // The second click inside the window clears the arm and is the only path that returns
        // true.
        if (arm) { _confirmKey = null; return true; }
        // The first click arms for 3 seconds of unscaled time, so pausing or time scale does not
        // stretch the window.
        _confirmKey = key; _confirmUntil = Time.unscaledTime + 3f; return false;
    }

    private static void TabObjects()
    {
        // Rows are rebuilt only on Layout, at most every 0.5 s or when the kind or filter changes,
        // because IMGUI needs the same controls in the Layout and Repaint passes.
        if (Event.current.type == EventType.Layout
            && (Time.unscaledTime >= _objRowsT || _objRowsKind != _objKind || _objRowsFilter != _objFilter))
        { _objRowsT = Time.unscaledTime + 0.5f; _objRowsKind = _objKind; _objRowsFilter = _objFilter; BuildObjRows(); }
        // The local copy makes every action in this pass work on the same snapshot.
        var rows = _objRows;

        CardBegin(L.T("类别"), null);
        Ui.HBegin(null);
        int nk = Theme.Chips(_objKind, new[] { L.T("贵重物品"), L.T("武器 / 道具"), L.T("怪物") }, ChipsW(330f));
        if (nk != _objKind) _objKind = nk;
        GUILayout.FlexibleSpace();
        GUILayout.Label(L.T("搜索"), Theme.Small);
        _objFilter = GUILayout.TextField(_objFilter ?? "",
            GUILayout.Width(FieldW(180f)));
        Ui.HEnd();

        bool isEnemy = _objKind == 2;
        // TruckPos can be null, and then the truck buttons do nothing.
        var tp = Admin.TruckPos();
        Ui.HBegin(null);
        if (Btn(L.T("全部拉到我面前"), Theme.BtnPrimary, 130f))
        {
            // Objects land 2 units in front of the player and 0.3 up, spread by Scatter over the
            // whole row count.
            var p = Admin.MyFront(2f) + Vector3.up * 0.3f;
            int k = 0;
            // Batch actions go through every filtered row, including rows past MaxObjRows that the
            // list does not show.
            foreach (var r in rows) { var at = Admin.Scatter(p, k++, rows.Count);
                if (isEnemy) Act.MoveEnemy(r.Enemy, at);
                else Act.MoveObject(r.Pgo, at); }
            Toast(L.F("拉过来 {0} 个", rows.Count));
        }
        if (!isEnemy)
        {
            // Btn is evaluated before the truck check, so a click without a truck is consumed and
            // has no effect.
            if (Btn(L.T("全部送到卡车"), Theme.BtnS, 120f) && tp.HasValue)
            {
                int k = 0;
                foreach (var r in rows) Act.MoveObject(r.Pgo, Admin.Scatter(tp.Value + Vector3.up * 0.5f, k++, rows.Count));
                Toast(L.F("送到卡车 {0} 个", rows.Count));
            }
            // The key includes the kind, so arming on valuables does not carry over to items.
            if (Confirm("obj-all-" + _objKind, L.T("全部摧毁"), Theme.BtnDanger, 110f))
            {
                foreach (var r in rows) Act.DestroyObject(r.Pgo);
                Toast(L.F("摧毁了 {0} 个", rows.Count));
            }
        }
        else
        {
            // Killing has no confirm step; removing, which the hint below calls permanent for the
            // level, does.
            if (Btn(L.T("全部杀死"), Theme.BtnDanger, 100f))
                foreach (var r in rows) Act.KillEnemy(r.Enemy);
            if (Confirm("enemy-all", L.T("全部删除"), Theme.BtnDanger, 100f))
            { foreach (var r in rows) Act.RemoveEnemy(r.Enemy);
              Toast(L.F("删除了 {0} 只怪（本关不会再出现）", rows.Count)); }
        }
        GUILayout.FlexibleSpace();
        Ui.HEnd();
        GUILayout.Label(L.T("批量操作只作用于当前搜索结果。删除的怪本关不会再刷新；杀死的怪过一会儿会复活。"), Theme.Small);
        CardEnd();

        CardBegin(L.T("列表"), L.F("共 {0} 个，按距离排序", rows.Count)
            + (rows.Count > MaxObjRows ? L.F("，只显示最近的 {0} 个", MaxObjRows) : ""));
        if (rows.Count == 0)
            GUILayout.Label(SemiFunc.LevelGenDone() ? L.T("没有找到") : L.T("进入关卡后可用"), Theme.Small);
        // Only the nearest MaxObjRows rows are drawn.
        int shown = Mathf.Min(rows.Count, MaxObjRows);
        {   // 行内是「名称 + 信息 + 距离」和四个小按钮，名字很长时按钮会排到屏幕外面。
            // 所以名字和信息两列限定宽度，距离跟在右边
            for (int i = 0; i < shown; i++)
            {
                var r = rows[i];
                Ui.HBegin(Theme.Row);
                GUILayout.Label(r.Name,    Theme.Body,  GUILayout.MinWidth(110f), GUILayout.MaxWidth(170f), GUILayout.ExpandWidth(false));
                GUILayout.Label(r.Info,    Theme.Small, GUILayout.MinWidth(50f),  GUILayout.MaxWidth(90f),  GUILayout.ExpandWidth(false));
                GUILayout.Label(Mathf.RoundToInt(r.Dist) + "m", Theme.Small, GUILayout.MinWidth(40f), GUILayout.ExpandWidth(false));
                GUILayout.FlexibleSpace();
                // UnityEngine.Object converts to false once destroyed, and a cached row can
                // outlive its object for up to 0.5 s.
                bool alive = isEnemy ? (bool)r.Enemy : (bool)r.Pgo;
                // Buttons of dead rows are disabled without overriding a disabled state set
                // further out.
                bool prev = GUI.enabled; GUI.enabled = prev && alive;
                if (Btn(L.T("拉过来"), Theme.BtnS, 66f))
                {
                    if (isEnemy) Act.MoveEnemy(r.Enemy, Admin.MyFront(3f));
                    else Act.MoveObject(r.Pgo, Admin.MyFront(1.5f) + Vector3.up * 0.3f);
                }
                // The player is checked only after the click, and the jump goes to the cached
                // position 0.5 units up.
                if (Btn(L.T("我过去"), Theme.BtnGhost, 66f) && Admin.Me)
                    Act.Teleport(Admin.Me, r.Pos + Vector3.up * 0.5f);
                if (!isEnemy)
                {
                    if (Btn(L.T("送卡车"), Theme.BtnGhost, 66f) && tp.HasValue)
                        Act.MoveObject(r.Pgo, tp.Value + Vector3.up * 0.5f);
                    if (Btn(L.T("摧毁"), Theme.BtnDanger, 56f)) Act.DestroyObject(r.Pgo);
                }
                else
                {
                    if (Btn(L.T("杀死"), Theme.BtnDanger, 56f)) Act.KillEnemy(r.Enemy);
                    if (Btn(L.T("删除"), Theme.BtnDanger, 56f)) Act.RemoveEnemy(r.Enemy);
                }
                GUI.enabled = prev;
                Ui.HEnd();
            }
        }
        CardEnd();
    }

    // ── 设置 ─────────────────────────────────────────────────────────────────
    private static void TabSettings()
    {
        Masonry(2, (250f, () =>
        {
            CardBegin(L.T("更新"), L.T("游戏启动时检查一次，不会自动下载或安装"));
            // The text follows the update checker's phase, and an unknown phase shows an empty
            // line.
            string line = Updater.State switch
            {
                Updater.Phase.Checking => Theme.C(L.T("正在检查更新…"), Theme.Sub),
                Updater.Phase.Available => Theme.C(L.F("发现新版本 {0}（你现在是 {1}）", Updater.Latest, "1.3.1"), Theme.Danger),
                Updater.Phase.UpToDate => Theme.C(L.F("已是最新版本（{0}）", "1.3.1"), Theme.Ok),
                Updater.Phase.Failed => Theme.C(L.T("没能连上模组主页，检查更新失败（不影响使用）"), Theme.Sub),
                _ => ""
            };
            GUILayout.Label(line, Theme.BodyWrap);
            Ui.HBegin(null);
            if (Btn(L.T("打开模组主页"), Theme.BtnPrimary, 150f))
                Updater.OpenPage();
            GUILayout.FlexibleSpace();
            Ui.HEnd();
            GUILayout.Label("https://thunderstore.io/c/repo/p/SampleAuthor/HostToolkit/", Theme.Small);
            CardEnd();
        }), (110f, () =>
        {
            CardBegin(L.T("声音"), null);
            SwitchRow(L.T("点击音效"), L.T("点按钮和开关时发出提示音，关掉就没有声音"), Plugin.Ui2Sound.Value,
                nv => Plugin.Ui2Sound.Value = nv);
            CardEnd();
        }), (200f, () =>
        {
            CardBegin(L.T("配置"), L.T("自身页的所有开关和数值、透视设置、界面缩放"));
            Ui.HBegin(null);
            if (Btn(L.T("保存配置"), Theme.BtnPrimary, 120f))
                Toast(Plugin.SaveAllConfig()
                    ? L.T("配置已保存，下次启动游戏会自动读取") : L.T("保存失败，详情看 BepInEx 日志"));
            if (Confirm("reset-cfg", L.T("恢复默认配置"), Theme.BtnS, 130f))
            {
                // 只换回默认，存盘由用户自己决定
                Plugin.ResetConfigDefaults();
                Toast(L.T("已恢复默认（还没保存，要保存请再点「保存配置」）"));
            }
            GUILayout.FlexibleSpace();
            Ui.HEnd();
            GUILayout.Label(L.T("不点保存的话，自身页的改动只在这次游戏里有效。"), Theme.Small);
            GUILayout.Label(L.T("配置文件：BepInEx\\config\\HostToolkit\\settings.txt"), Theme.Small);
            CardEnd();
        }), (260f, () =>
        {
            CardBegin(L.T("界面"), null);
            float scale = Plugin.UiScale.Value;
            Ui.HBegin(Theme.Row);
            GUILayout.Label(L.T("界面缩放"), Theme.Body, GUILayout.MinWidth(110f), GUILayout.ExpandWidth(false));
            // While dragging, the value under the mouse is shown; otherwise the scale currently in
            // effect.
            float shown = _scaleDrag > 0f ? _scaleDrag : TargetScale();
            var gr = GUILayoutUtility.GetRect(100f, 30f, GUILayout.ExpandWidth(true), GUILayout.Height(30f));
            var ev0 = Event.current;
            // A mouse-down inside the slider starts a drag, and a positive _scaleDrag marks the
            // drag; this check comes before the slider, which may consume the event.
            if (ev0.type == EventType.MouseDown && gr.Contains(ev0.mousePosition)) _scaleDrag = shown;
            float nv = GUI.HorizontalSlider(new Rect(gr.x, gr.y + 8f, gr.width, 14f), shown, 0.75f, 2f);
            // Snaps to steps of 0.05, for example 1.234 → round(24.68) = 25 → 1.25.
            if (_scaleDrag > 0f) _scaleDrag = Mathf.Round(nv * 20f) / 20f;   // 最终值走滑块自己的刻度
            GUILayout.Space(8f);
            // A stored scale of zero or less means automatic, which is shown as text unless a drag
            // is in progress.
            GUILayout.Label(scale <= 0f && _scaleDrag <= 0f ? L.T("自动") : shown.ToString("0.00"),
                Theme.Body, GUILayout.MinWidth(60f), GUILayout.ExpandWidth(false));
            bool auto = Btn(L.T("自动"), Theme.BtnGhost, 52f);
            Ui.HEnd();
            GUILayout.Label(L.T("拖动时先预览数值，松开鼠标后再平滑缩放"), Theme.Small);
            // At most one of three outcomes: the auto button, committing the drag on release, or a
            // change made without dragging, which is stored at once.
            if (auto)
            {
                // -1 ends any drag so the next pass shows the automatic scale.
                _scaleDrag = -1f;
                Plugin.UiScale.Value = 0f;   // 按显示器分辨率自动算
            }
            else if (_scaleDrag > 0f && ev0.rawType == EventType.MouseUp)
            {
                // rawType is checked because the slider may have consumed the mouse-up and marked
                // the event as used.
                Plugin.UiScale.Value = _scaleDrag;
                _scaleDrag = -1f;
            }
            else if (_scaleDrag <= 0f && Mathf.Abs(nv - shown) > 0.005f)
                Plugin.UiScale.Value = Mathf.Round(nv * 20f) / 20f;
            GUILayout.Space(6f);
            GUILayout.Label(L.T("语言"), Theme.H2);
            int nl = Theme.Chips(L.Lang, L.Names, ContentW - 30f);
            // The language is only queued here and takes effect in ApplyPending.
            if (nl != L.Lang) _pendingLang = nl;
            CardEnd();
        }), (230f, () => Theme2Section()), (700f, () =>
        {
            CardBegin(L.T("快捷键"), L.T("点按键框后按下新按键；Esc 取消，Backspace 清除"));
            KeyRow(L.T("打开 / 关闭菜单"), "menu", Plugin.MenuKey.Value);
            // A group heading is drawn whenever the group differs from the previous binding, so a
            // group appears as one block only if Keys.All keeps its bindings together.
            string gr = null;
            foreach (var b in Keys.All)
            {
                if (b.Group != gr) { gr = b.Group; GUILayout.Space(6f); GUILayout.Label(Theme.C(L.T(gr), Theme.Sub), Theme.Small); }
                KeyRow(L.T(b.Name), b.Id, b.Key.Value);
            }
            GUILayout.Space(4f);
            Ui.HBegin(null);
            // Clearing all bindings asks for confirmation; the toast notes that the menu key goes
            // back to F6.
            if (Confirm("reset-keys", L.T("清空全部快捷键"), Theme.BtnS, 150f))
            { Keys.ResetDefaults(); Toast(L.T("快捷键已清空（菜单键恢复为 F6）")); }
            GUILayout.FlexibleSpace();
            Ui.HEnd();
            GUILayout.Label(L.T("快捷键改完会自动写入 BepInEx 配置文件。自身页的快捷键只有房主能用。"), Theme.Small);
            CardEnd();
        }));
    }

    // 先记下请求，之后在 ApplyPending 里统一应用
    public static void RequestLang(int l) { if (l < 0) l = 0; if (l != L.Lang) _pendingLang = l; }

    /// <summary>
    /// The request is clamped to the palette range and queued only when it differs from the current
    /// theme.
    /// </summary>
    public static void RequestTheme(int t) { if (t != Theme.Current) _pendingTheme = Mathf.Clamp(t, 0, Theme.Palettes.Length - 1); }

    /// <summary>
    /// Each pending value is reset to -1 before it is applied, so a request runs once; the language
    /// is stored as its code, the theme is applied at once only when Active is false, and _pillY is
    /// reset to -1.
    /// </summary>
    private static void ApplyPending() { if (_pendingLang >= 0) { int l = _pendingLang; _pendingLang = -1; L.Set(l); Plugin.Language.Value = L.Codes[l]; } if (_pendingTheme >= 0) { int t = _pendingTheme; _pendingTheme = -1; Plugin.ThemeIndex.Value = t; if (!Active) Theme.Apply(t); _pillY = -1f; } }
}
