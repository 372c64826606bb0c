/*
 * Draws the host menu's spawn, ESP and scene-object tabs with Unity IMGUI: spawning valuables,
 * items, token boxes or enemies; toggling, limiting and recoloring the ESP overlay; and listing
 * level objects with per-row and bulk actions. State that must survive between frames is kept in
 * static fields of this partial class: selections, filters, counts, scroll positions, the pending
 * confirm key and the cached object rows. Lists are filtered into an idx list of matching
 * positions. The chip and grid widgets work on positions in idx, which are mapped back to indices
 * into the full list. Actions go through Act with positions from Admin.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BepInEx;

namespace HostToolkit;

internal static partial class WatchdogMenu
{
    // 数量输入框：可点 − / +，+10
    static int Counter(int v, int min, int max)
    {
        // Draws its widgets into the caller's horizontal row, applies the clicks and clamps the
        // result. For example, v=15 with max 20 plus "+10" gives 25, which becomes 20, and "−" at
        // min 1 gives 0, which becomes 1.
        GUILayout.Label(Localizer.Translate("数量"), Theme.Body, GUILayout.MinWidth(36f), GUILayout.ExpandWidth(false));
        if (Btn("−", Theme.BtnS, 32f)) v--;
        // Built once on first draw from Theme.H2, and not rebuilt if the theme skin changes later.
        if (_num == null) _num = new GUIStyle(Theme.H2) { alignment = TextAnchor.MiddleCenter };
        GUILayout.Label(v.ToString(), _num, GUILayout.Width(36f), GUILayout.Height(30f));
        if (Btn("+", Theme.BtnS, 32f)) v++;
        if (Btn("+10", Theme.BtnGhost, 44f)) v += 10;
        return Mathf.Clamp(v, min, max);
    }

    // 刷怪卡，附在「生成」下面。
    static void SpawnEnemyCard()
    {
        CardBegin(Localizer.Translate("刷怪"));
        var setups = Admin.AllEnemySetups();
        // Each early return still calls CardEnd, so every CardBegin has a matching end.
        if (setups.Count == 0)
        {
            GUILayout.Label(Localizer.Translate("还没有读到怪物数据，进入一次关卡后就能刷"), Theme.Small);
            CardEnd();
            return;
        }
        if (!Admin.EnemySpawnAllowed())
        {
            GUILayout.Label(Localizer.Translate("场景还没加载完，稍后再刷怪"), Theme.Small);
            CardEnd();
            return;
        }

        GUILayout.BeginHorizontal();
        GUILayout.Label(Localizer.Translate("刷怪"), Theme.Body, GUILayout.MinWidth(40f), GUILayout.ExpandWidth(false));
        // The ?? "" hands TextField a string before the filter has ever been set.
        _enemyFilter = GUILayout.TextField(_enemyFilter ?? "", GUILayout.Width(180f));
        GUILayout.Label(Localizer.Translate("搜索"), Theme.Small);
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        var idx = new List<int>();
        // The factory maps setups in order, so names[i] labels setups[i] and a position in names
        // can index setups directly.
        var names = CachedNames(2, setups.Count, () => setups.Select(Admin.EnemySetupName).ToArray());
        // An empty filter keeps every name; otherwise it is a case-insensitive substring match, so
        // "ab" keeps both "Cab" and "ABC".
        for (int i = 0; i < names.Length; i++)
            if (string.IsNullOrEmpty(_enemyFilter)
                || names[i].IndexOf(_enemyFilter, StringComparison.OrdinalIgnoreCase) >= 0) idx.Add(i);
        if (idx.Count > 0)
        {
            // _enemyIdx indexes setups, and IndexOf turns it into a position in idx. If the filter
            // hides it, -1 becomes 0 and the first match shows as selected. Example: idx [2,5,9]
            // with _enemyIdx 5 gives cur 1, and clicking the third chip stores 9.
            int cur = Mathf.Max(0, idx.IndexOf(_enemyIdx));
            cur = Theme.Chips(cur, idx.Select(i => names[i]).ToArray(), ContentW - 30f);
            _enemyIdx = idx[Mathf.Clamp(cur, 0, idx.Count - 1)];
        }

        GUILayout.Space(4f);
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localizer.Translate("刷在"), Theme.Small, GUILayout.MinWidth(30f), GUILayout.ExpandWidth(false));
        // 0 means in front of the host player and 1 means a random level point.
        _enemyWhere = Theme.Chips(_enemyWhere, new[] { Localizer.Translate("我面前"), Localizer.Translate("地图随机") }, 220f, new[] { Theme.ChipGreen, Theme.ChipPurple });
        GUILayout.EndHorizontal();

        GUILayout.BeginHorizontal();
        // 刷几只
        _enemyCount = Counter(_enemyCount, 1, 20);
        GUILayout.Space(10f);
        // The button label and the spawn use the stored _enemyIdx, even when the current filter
        // matches nothing.
        if (Btn(Localizer.Format("刷出 {0}", names[_enemyIdx]), Theme.BtnPrimary, 200f))
        {
            var setup = setups[_enemyIdx];
            for (int q = 0; q < _enemyCount; q++)
            {
                // Random mode asks for a new level point for each copy. Otherwise every copy goes
                // to Admin.Scatter around a point 3 units ahead, with its index q and the total.
                Vector3 p = _enemyWhere == 1 ? Admin.RandomLevelPoint() : Admin.Scatter(Admin.MyFront(3f), q, _enemyCount);
                Act.SpawnEnemy(setup, p);
            }
            Toast(Localizer.Format("刷了 {0} 只 {1}", _enemyCount, names[_enemyIdx]));
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();

        CardEnd();
    }

    // 瓷砖网格：一行摆 N 个，按宽度均分，铺满整块面板。
    // 返回当前选中的在 idx（原始列表）里的位置。
    // 瓷砖统一钉死宽度、禁自动换行、裁边截断。
    static int ChipGrid(int cur, List<int> idx, string[] names, int cols)
    {
        // The cached styles are copies of Theme.Chip and ChipOn, so they are rebuilt whenever
        // Theme.Skin is swapped, or they would keep the old look.
        if (_gridOff == null || _gridSkin != Theme.Skin)
        {
            _gridSkin = Theme.Skin;
            _gridOff = new GUIStyle(Theme.Chip)   { clipping = TextClipping.Clip, wordWrap = false };
            _gridOn  = new GUIStyle(Theme.ChipOn) { clipping = TextClipping.Clip, wordWrap = false };
        }
        // Splits the panel width evenly and leaves 4 px of gap. For ContentW 850 and 4 columns:
        // floor(800/4) - 4 = 196 px per tile.
        float w = Mathf.Floor((ContentW - 50f) / cols) - 4f;
        // Each outer pass lays out one row of up to cols tiles. c is a position in idx and is
        // compared with cur, so the return value is a position, not a raw name index.
        for (int i = 0; i < idx.Count; i += cols)
        {
            GUILayout.BeginHorizontal();
            for (int c = i; c < i + cols && c < idx.Count; c++)
            {
                // A click only updates cur; the highlight for this pass uses the value from before
                // the click.
                if (GUILayout.Button(names[idx[c]], c == cur ? _gridOn : _gridOff, GUILayout.Width(w)))
                    cur = c;
            }
            GUILayout.FlexibleSpace();
            GUILayout.EndHorizontal();
        }
        return cur;
    }

    #region 物品
    static void TabSpawn()
    {
        CardBegin(Localizer.Translate("选择物品"));
        GUILayout.BeginHorizontal();
        // The kinds are 0 valuables, 1 weapons/items, 2 token boxes and 3 enemies.
        int nk = Theme.Chips(_spawnKind, new[] { Localizer.Translate("贵重物品"), Localizer.Translate("武器 / 道具"), Localizer.Translate("代币箱"), Localizer.Translate("怪物") }, 460f);
        // Indices and scroll belong to one kind's list, so switching kind resets them.
        if (nk != _spawnKind) { _spawnKind = nk; _spawnIdx = 0; _gridScroll = Vector2.zero; }
        GUILayout.FlexibleSpace();
        if (_spawnKind != 3)
        {
            GUILayout.Label(Localizer.Translate("搜索"), Theme.Small);
            _filter = GUILayout.TextField(_filter ?? "", GUILayout.Width(200f));
        }
        GUILayout.EndHorizontal();
        // The enemy kind closes this card and hands off to SpawnEnemyCard, which opens its own
        // card.
        if (_spawnKind == 3)
        {
            CardEnd();
            SpawnEnemyCard();
            return;
        }

        if (_spawnKind == 2) GUILayout.Label(Localizer.Translate("提交到提交点后，结算时每人都会拿到对应的化妆品代币"), Theme.Small);

        // A position in names must match the list used at spawn time: ValuablePrefabs, TokenSetups
        // or Items.
        var names = SpawnNames(_spawnKind);
        var idx = new List<int>();
        for (int i = 0; i < names.Length; i++)
            if (string.IsNullOrEmpty(_filter)
                || names[i].IndexOf(_filter, StringComparison.OrdinalIgnoreCase) >= 0) idx.Add(i);
        if (idx.Count == 0)
        {
            // Zero names means the level data is not loaded yet; otherwise only the filter
            // excluded everything.
            GUILayout.Label(names.Length == 0 ? Localizer.Translate("进入关卡后才能生成") : Localizer.Translate("没有匹配的物品"), Theme.Small);
            CardEnd();
            return;
        }
        int cur = Mathf.Max(0, idx.IndexOf(_spawnIdx));
        _gridScroll = GUILayout.BeginScrollView(_gridScroll, GUILayout.Height(230f));
        cur = ChipGrid(cur, idx, names, 4);
        GUILayout.EndScrollView();
        _spawnIdx = idx[Mathf.Clamp(cur, 0, idx.Count - 1)];
        CardEnd();

        CardBegin(Localizer.Translate("生成位置"));
        // Dests returns labels with a parallel list of position functions. The clamp keeps a saved
        // choice in range if the list got shorter.
        var dests = Dests(out var positionFns, needPos: false, ground: true);
        _spawnDest = Mathf.Clamp(_spawnDest, 0, dests.Count - 1);
        _spawnDest = Theme.Chips(_spawnDest, dests.ToArray(), ContentW - 30f);

        GUILayout.BeginHorizontal();
        // 生成数量
        _spawnCount = Counter(_spawnCount, 1, 50);
        GUILayout.Space(10f);
        if (Btn(Localizer.Format("生成 {0}", names[_spawnIdx]), Theme.BtnPrimary, 220f))
        {
            // The destination is computed once per click and raised 0.3 units. Each copy is then
            // spread from it by Scatter.
            Vector3 at = positionFns[_spawnDest]() + Vector3.up * 0.3f;
            for (int q = 0; q < _spawnCount; q++)
            {
                Vector3 p = Admin.Scatter(at, q, _spawnCount);
                // Kind 1 falls to the last branch; tokens pass their setup's rarity cast to int.
                if (_spawnKind == 0) Act.SpawnValuable(Admin.ValuablePrefabs()[_spawnIdx], p);
                else if (_spawnKind == 2) Act.SpawnToken((int)Admin.TokenSetups()[_spawnIdx].rarity, p);
                else Act.SpawnItem(Admin.Items()[_spawnIdx], p);
            }
            Toast(Localizer.Format("生成了 {0} 个 {1}", _spawnCount, names[_spawnIdx]));
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        CardEnd();
    }
    #endregion

    #region 透视
    static void TabEsp()
    {
        CardBegin(Localizer.Translate("透视"));
        bool on = Plugin.EspOn.Value;
        // The callback writes the config entry only when the switch changes.
        SwitchRow(Localizer.Translate("总开关"), Localizer.Translate("关掉后所有透视都不显示"), on, v => Plugin.EspOn.Value = v);
        CardEnd();

        CardBegin(Localizer.Translate("显示内容"));
        for (int i = 0; i < VisualEsp.KindNames.Length; i++)
        {
            int idx = i;
            GUILayout.BeginHorizontal(Theme.Row);
            // 画的是实色小圆点——看得出当前类型用的什么颜色。
            Color prev = GUI.color;
            GUI.color = VisualEsp.KindColors[i];
            // The rect is reserved in every event so the layout matches across events, but it is
            // painted only on Repaint. The offset 10 centers the 10 px dot in the 30 px row:
            // (30-10)/2.
            Rect dot = GUILayoutUtility.GetRect(10f, 10f, GUILayout.Width(10f), GUILayout.Height(30f));
            if (Event.current.type == EventType.Repaint)
                GUI.DrawTexture(new Rect(dot.x, dot.y + 10f, 10f, 10f), Theme.Knob);
            GUI.color = prev;
            GUILayout.Space(6f);
            GUILayout.Label(Localizer.Translate(VisualEsp.KindNames[i]), Theme.Body);
            GUILayout.FlexibleSpace();
            bool nv = Theme.Switch(Plugin.EspKinds[idx].Value);
            // Writes only on a change, so the config entry is not set every frame.
            if (nv != Plugin.EspKinds[idx].Value) Plugin.EspKinds[idx].Value = nv;
            GUILayout.EndHorizontal();
        }
        CardEnd();

        CardBegin(Localizer.Translate("距离"));
        GUILayout.BeginHorizontal();
        GUILayout.Label(Localizer.Format("最远 {0} 米", Mathf.RoundToInt(Plugin.EspDistance.Value)), Theme.Body, GUILayout.MinWidth(100f), GUILayout.ExpandWidth(false));
        // The slider covers 10–300 m and its value is written back each frame.
        Plugin.EspDistance.Value = GUILayout.HorizontalSlider(Plugin.EspDistance.Value, 10f, 300f);
        GUILayout.EndHorizontal();
        GUILayout.Label(Localizer.Translate("提交点和卡车不受距离限制"), Theme.Small);
        CardEnd();

        EspColorCard();
    }

    // 透视颜色——方块会被饰品和布景盖住，看不清哪个是哪个，挨个改颜色分得出来
    static void EspColorCard()
    {
        // Draws one row per ESP color: a solid swatch, the name, the hex value and an edit toggle.
        // An expanded row shows RGB sliders and a reset button.
        CardBegin(Localizer.Translate("颜色"), Localizer.Translate("点色块修改，红绿蓝各拖一下"));
        for (int k = 0; k < VisualEsp.ColorNames.Length; k++)
        {
            int i = k;
            Color c = VisualEsp.ColorAt(i);
            GUILayout.BeginHorizontal(Theme.Row);
            // 圆点要实心——描边在青绿底上跟名字一个颜色，看不出是哪个
            Color prev = GUI.color;
            GUI.color = c;
            Rect dot = GUILayoutUtility.GetRect(22, 22, GUILayout.Width(22), GUILayout.Height(30));
            // A 22 px dot in a 30 px row needs a 4 px offset to be centered: (30-22)/2.
            if (Event.current.type == EventType.Repaint) GUI.DrawTexture(new Rect(dot.x, dot.y + 4f, 22, 22), Theme.Knob);
            GUI.color = prev;
            GUILayout.Space(6f);
            GUILayout.Label(Localizer.Translate(VisualEsp.ColorNames[i]), Theme.Body);
            GUILayout.FlexibleSpace();
            GUILayout.Label("#" + VisualEsp.ColorHex(c), Theme.Small);
            // _colEdit holds the one expanded row, or -1 for none. Clicking the open row closes
            // it, and clicking another row moves the expansion there.
            if (Btn(_colEdit == i ? Localizer.Translate("收起") : Localizer.Translate("修改"), Theme.BtnS, 70f)) _colEdit = _colEdit == i ? -1 : i;
            GUILayout.EndHorizontal();

            if (_colEdit == i)
            {
                GUILayout.BeginVertical(Theme.Row);
                float r = ColorSlider("R", c.r), g = ColorSlider("G", c.g), b = ColorSlider("B", c.b);
                // The 0.001 tolerance stops SetColor being called on frames where the sliders did
                // not move. The new Color has alpha 1.
                if (Mathf.Abs(r - c.r) > 0.001f || Mathf.Abs(g - c.g) > 0.001f || Mathf.Abs(b - c.b) > 0.001f)
                    VisualEsp.SetColor(i, new Color(r, g, b));
                GUILayout.BeginHorizontal();
                // Resets this color to the entry at the same index in DefaultColors.
                if (Btn(Localizer.Translate("恢复默认"), Theme.BtnGhost, 90f)) VisualEsp.SetColor(i, VisualEsp.DefaultColors[i]);
                GUILayout.EndHorizontal();
                GUILayout.EndVertical();
            }
        }
        CardEnd();
    }

    static float ColorSlider(string name, float v)
    {
        GUILayout.BeginHorizontal();
        GUILayout.Label(name, Theme.Body, GUILayout.Width(WdRow));
        v = GUILayout.HorizontalSlider(v, 0f, 1f);
        // Shows the 0–1 value on a 0–255 scale, so 0.5 gives 127.5, which rounds to 128.
        GUILayout.Label(Mathf.RoundToInt(v * 255f).ToString(), Theme.Small, GUILayout.Width(36f));
        GUILayout.EndHorizontal();
        return v;
    }
    #endregion

    #region 场景
    // 按类别收集场景里的东西，算出离我的距离，按搜索过滤后由近到远排好
    static void BuildObjRows()
    {
        var list = new List<ObjRow>();
        // With no local player object, distances are measured from the world origin.
        Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
        if (_objKind == 0)
        {
            foreach (var v in Admin.LevelValuables())
                list.Add(new ObjRow
                {
                    Name = Names.ValuableOf(v.gameObject.name),
                    Info = "$" + Mathf.RoundToInt(v.dollarValueCurrent),
                    Pgo = v.physGrabObject,
                    Pos = v.transform.position
                });
        }
        else if (_objKind == 1)
        {
            foreach (var it in Admin.LevelItems())
                list.Add(new ObjRow { Name = Names.Item(it), Info = "", Pgo = it.physGrabObject, Pos = it.transform.position });
        }
        else
        {
            foreach (var e in Admin.LevelEnemies())
            {
                // Enemies without a CenterTransform fall back to their root transform for
                // position.
                Transform t = e.Enemy.CenterTransform ? e.Enemy.CenterTransform : e.Enemy.transform;
                list.Add(new ObjRow
                {
                    Name = Names.Enemy(e),
                    Info = e.Enemy.HasHealth ? e.Enemy.Health.healthCurrent + "HP" : "",
                    Enemy = e,
                    Pos = t.position
                });
            }
        }
        // Distances are computed before filtering. The filter then matches names only, and the
        // sort puts the nearest first.
        foreach (var r in list) r.Dist = Vector3.Distance(me, r.Pos);
        if (!string.IsNullOrEmpty(_objFilter))
            list = list.Where(r => r.Name.IndexOf(_objFilter, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        _objRows = list.OrderBy(r => r.Dist).ToList();
    }

    // 批量操作先点一下再确认，范围选大了不会一下造成事故
    static bool Confirm(string key, string text, GUIStyle style, float w)
    {
        // The first click arms the key for 3 unscaled seconds and returns false. A second click in
        // that window returns true and disarms it. Arming another key replaces this one. Example:
        // a click at t=10 arms until 13; a click at 12 confirms; a click at 14 arms again.
        bool ask = _confirmKey == key && Time.unscaledTime < _confirmUntil;
        if (!Btn(ask ? Localizer.Translate("再点一次确认") : text, ask ? Theme.BtnDanger : style, w)) return false;
        if (ask) { _confirmKey = null; return true; }
        _confirmKey = key;
        _confirmUntil = Time.unscaledTime + 3f;
        return false;
    }

    static void TabObjects()
    {
        // 0.5秒一扫，缓存直到下次
        if (Event.current.type == EventType.Layout)
            if (Time.unscaledTime >= _objRowsT || _objRowsKind != _objKind || _objRowsFilter != _objFilter)
            {
                _objRowsT = Time.unscaledTime + 0.5f;
                _objRowsKind = _objKind;
                _objRowsFilter = _objFilter;
                BuildObjRows();
            }
        var rows = _objRows;

        CardBegin(Localizer.Translate("类别"));
        GUILayout.BeginHorizontal();
        int nk = Theme.Chips(_objKind, new[] { Localizer.Translate("贵重物品"), Localizer.Translate("武器 / 道具"), Localizer.Translate("怪物") }, 330f);
        // A new kind or filter reaches _objRows only at the next Layout rebuild.
        if (nk != _objKind) _objKind = nk;
        GUILayout.FlexibleSpace();
        GUILayout.Label(Localizer.Translate("搜索"), Theme.Small);
        _objFilter = GUILayout.TextField(_objFilter ?? "", GUILayout.Width(180f));
        GUILayout.EndHorizontal();

        bool enemy = _objKind == 2;
        Vector3? truck = Admin.TruckPos();
        // 批量操作
        GUILayout.BeginHorizontal();
        if (Btn(Localizer.Translate("全部拉到我面前"), Theme.BtnPrimary, 130f))
        {
            // Each row gets its own index, so Scatter can spread the whole batch around one point
            // 2 units ahead.
            Vector3 at = Admin.MyFront(2f) + Vector3.up * 0.3f;
            int i = 0;
            foreach (var r in rows)
                if (enemy) Act.MoveEnemy(r.Enemy, Admin.Scatter(at, i++, rows.Count));
                else Act.MoveObject(r.Pgo, Admin.Scatter(at, i++, rows.Count));
            Toast(Localizer.Format("拉过来 {0} 个", rows.Count));
        }
        if (!enemy)
        {
            // With no truck position, the click does nothing.
            if (Btn(Localizer.Translate("全部送到卡车"), Theme.BtnS, 120f) && truck != null)
            {
                int i = 0;
                foreach (var r in rows) Act.MoveObject(r.Pgo, Admin.Scatter(truck.Value + Vector3.up * 0.5f, i++, rows.Count));
                Toast(Localizer.Format("送到卡车 {0} 个", rows.Count));
            }
            // The key includes the kind, so arming destroy on valuables does not let one click
            // confirm it on items.
            if (Confirm("obj-all-" + _objKind, Localizer.Translate("全部摧毁"), Theme.BtnDanger, 110f))
            {
                foreach (var r in rows) Act.DestroyObject(r.Pgo);
                Toast(Localizer.Format("摧毁了 {0} 个", rows.Count));
            }
        }
        else
        {
            // Kill needs no confirmation; as the note below says, killed enemies come back.
            if (Btn(Localizer.Translate("全部杀死"), Theme.BtnDanger, 100f)) foreach (var r in rows) Act.KillEnemy(r.Enemy);
            if (Confirm("enemy-all", Localizer.Translate("全部删除"), Theme.BtnDanger, 100f))
            {
                foreach (var r in rows) Act.RemoveEnemy(r.Enemy);
                Toast(Localizer.Format("删除了 {0} 只怪（本关不会再出现）", rows.Count));
            }
        }
        GUILayout.FlexibleSpace();
        GUILayout.EndHorizontal();
        GUILayout.Label(Localizer.Translate("批量操作只作用于当前搜索结果。删除的怪本关不会再刷新；杀死的怪过一会儿会复活。"), Theme.Small);
        CardEnd();

        CardBegin(Localizer.Translate("列表"),
            Localizer.Format("共 {0} 个，按距离排序", rows.Count)
            + (rows.Count > MaxObjRows ? Localizer.Format("，只显示最近的 {0} 个", MaxObjRows) : ""));
        if (rows.Count == 0)
            GUILayout.Label(SemiFunc.LevelGenDone() ? Localizer.Translate("没有找到") : Localizer.Translate("进入关卡后可用"), Theme.Small);
        // Only the nearest MaxObjRows rows are drawn, but bulk actions cover every row.
        int shown = Mathf.Min(rows.Count, MaxObjRows);
        for (int i = 0; i < shown; i++)
        {
            var r = rows[i];
            GUILayout.BeginHorizontal(Theme.Row);
            GUILayout.Label(r.Name, Theme.Body, GUILayout.MinWidth(170f), GUILayout.ExpandWidth(false));
            GUILayout.Label(r.Info, Theme.Small, GUILayout.MinWidth(70f), GUILayout.ExpandWidth(false));
            GUILayout.Label(Mathf.RoundToInt(r.Dist) + "m", Theme.Small, GUILayout.MinWidth(44f), GUILayout.ExpandWidth(false));
            GUILayout.FlexibleSpace();

            bool valid = enemy ? r.Enemy != null : r.Pgo != null;
            bool was = GUI.enabled;
            // Disables this row's buttons when its target reference is null; the prior GUI.enabled
            // is restored after the row.
            GUI.enabled = was && valid;
            if (Btn(Localizer.Translate("拉过来"), Theme.BtnS, 66f))
            {
                if (enemy) Act.MoveEnemy(r.Enemy, Admin.MyFront(3f));
                else Act.MoveObject(r.Pgo, Admin.MyFront(1.5f) + Vector3.up * 0.3f);
            }
            // Teleports 0.5 units above the row's position as cached at the last rebuild.
            if (Btn(Localizer.Translate("我过去"), Theme.BtnGhost, 66f) && Admin.Me)
                Act.Teleport(Admin.Me, r.Pos + Vector3.up * 0.5f);
            if (!enemy)
            {
                if (Btn(Localizer.Translate("送卡车"), Theme.BtnGhost, 66f) && truck != null)
                    Act.MoveObject(r.Pgo, truck.Value + Vector3.up * 0.5f);
                if (Btn(Localizer.Translate("摧毁"), Theme.BtnDanger, HeadH)) Act.DestroyObject(r.Pgo);
            }
            else
            {
                if (Btn(Localizer.Translate("杀死"), Theme.BtnDanger, HeadH)) Act.KillEnemy(r.Enemy);
                if (Btn(Localizer.Translate("删除"), Theme.BtnDanger, HeadH)) Act.RemoveEnemy(r.Enemy);
            }
            GUI.enabled = was;
            GUILayout.EndHorizontal();
        }
        CardEnd();
    }
    #endregion
}
