/*
 * Draws screen markers for level objects during the GUI repaint pass. Each enabled category is
 * gathered from Admin or Watchdog lists, given a display name cached by NameOf, and passed to
 * Mark. Mark filters by distance, projects the point through the main camera and paints an 8×8
 * square with a "name [distance m]" label. Colours live in KindColors, which LoadColors and
 * SetColor keep in step with the Plugin.EspColors config entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HostToolkit;

// ═══ 透视 ═══════════════════════════════════════════════════════════════════
// 每一类打开后，在屏幕上给范围内的每个东西画一个色块 + 「名字 [距离m]」。
// 提交点和卡车不受距离限制。代币箱跟着贵重物品的开关和距离，按稀有度上色。
// ═══════════════════════════════════════════════════════════════════════════
internal static class Esp
{
    // Plugin 按这个顺序绑定 2.透视 的开关和距离：下标 2 默认关，4、5 没有距离
    internal static readonly string[] KindNames = { "贵重物品", "怪物", "武器/物品", "玩家", "提交点", "卡车" };
    // 10 个颜色槽：前 6 个对应上面的类别，后 4 个是代币箱的稀有度
    internal static readonly string[] ColorNames = { "贵重物品", "怪物", "武器/物品", "玩家", "提交点", "卡车",
        "普通代币箱", "罕见代币箱", "稀有代币箱", "超稀有代币箱" };
    internal static readonly Color[] DefaultColors =
    {
        new Color(1f, 0.84f, 0f), new Color(1f, 0.25f, 0.25f), new Color(0f, 0.9f, 1f), new Color(0.35f, 1f, 0.35f),
        new Color(1f, 0.4f, 1f), new Color(1f, 0.6f, 0f),
        new Color(0.88f, 0.88f, 0.88f), new Color(0.6f, 0.8f, 0.2f), new Color(0.3f, 0.47f, 1f), new Color(0.7f, 0.4f, 1f)
    };
    /// <summary>
    /// Writable copy of DefaultColors, so user edits never overwrite the defaults that LoadColors
    /// falls back to.
    /// </summary>
    internal static readonly Color[] KindColors = (Color[])DefaultColors.Clone();

    /// <summary>
    /// Display names keyed by Unity instance ID, filled lazily by NameOf and emptied only by
    /// Invalidate.
    /// </summary>
    static readonly Dictionary<int, string> _names = new();
    static List<EnemyParent> _enemies = new();
    /// <summary>
    /// Unscaled time at which the enemy list is next refetched; zero forces a refetch on the next
    /// draw.
    /// </summary>
    static float _enemyT;
    static GUIStyle _st;

    internal static string ColorHex(Color c) => ColorUtility.ToHtmlStringRGB(c);

    internal static Color ColorAt(int i) => KindColors[i];

    internal static void SetColor(int i, Color c)
    {
        KindColors[i] = c;
        // Stores the colour as RRGGBB without '#', the form LoadColors reads back by prefixing
        // '#'.
        Plugin.EspColors[i].Value = ColorHex(c);
    }

    // 配置里存的是 RRGGBB，读不出来就用默认色
    internal static void LoadColors()
    {
        for (int i = 0; i < KindColors.Length; i++)
            KindColors[i] = ColorUtility.TryParseHtmlString("#" + Plugin.EspColors[i].Value, out var c) ? c : DefaultColors[i];
    }

    // 换语言后名字要重新取
    internal static void Invalidate()
    {
        _names.Clear();
        _enemyT = 0f;
    }

    internal static Camera GameCam() => Camera.main;

    internal static List<ValuableObject> ValuableList() => Admin.LevelValuables();

    internal static void Draw()
    {
        // Only the Repaint pass draws, so the layout and input passes of OnGUI skip all the list
        // walks.
        if (!Plugin.EspOn.Value || Event.current.type != EventType.Repaint) return;
        var cam = GameCam();
        if (!cam) return;
        _st ??= new GUIStyle(GUI.skin.label) { fontSize = 13 };
        if (Plugin.EspKinds[0].Value)
        {
            foreach (var v in ValuableList()) Mark(cam, 0, 0, v.transform.position, NameOf(v, 0));
            // Token boxes use the valuable toggle and distance (kind 0) but colour slot 6 plus
            // rarity, clamped so any rarity lands in 6–9; rarity 2 gives slot 8.
            foreach (var t in Admin.LevelTokenBoxes())
                Mark(cam, 0, 6 + Mathf.Clamp((int)t.rarity, 0, 3), t.transform.position, Admin.TokenName(t.rarity));
        }
        if (Plugin.EspKinds[1].Value)
        {
            // 怪物表一秒刷一次
            if (Time.unscaledTime >= _enemyT) { _enemyT = Time.unscaledTime + 1f; _enemies = Watchdog.SpawnedEnemies(); }
            foreach (var e in _enemies)
                if (e && e.Enemy)
                    Mark(cam, 1, 1, e.Enemy.CenterTransform ? e.Enemy.CenterTransform.position : e.Enemy.transform.position, NameOf(e, 1));
        }
        if (Plugin.EspKinds[2].Value)
            foreach (var it in Admin.LevelItems()) Mark(cam, 2, 2, it.transform.position, NameOf(it, 2));
        if (Plugin.EspKinds[3].Value)
            foreach (var p in Admin.Players())
            {
                if (p.isLocal) continue;
                // 死了的玩家标在他的死亡头颅上
                if (!p.deadSet) Mark(cam, 3, 3, p.transform.position + Vector3.up, p.playerName);
                else if (p.playerDeathHead) Mark(cam, 3, 3, p.playerDeathHead.transform.position, p.playerName + " · " + L.T("死亡头颅"));
            }
        if (Plugin.EspKinds[4].Value)
        {
            var eps = Admin.Extractions();
            // Extraction labels are numbered from 1 in list order.
            for (int i = 0; i < eps.Count; i++) Mark(cam, 4, 4, eps[i].transform.position, Admin.ExtractionLabel(i + 1, eps[i]));
        }
        // The truck is marked only when TruckPos yields a position.
        if (Plugin.EspKinds[5].Value && Admin.TruckPos() is Vector3 tp) Mark(cam, 5, 5, tp, L.T("卡车"));
    }

    static string NameOf(Component c, int k)
    {
        int id = c.GetInstanceID();
        if (!_names.TryGetValue(id, out var n))
            _names[id] = n = k == 0 ? Names.ValuableOf(c.gameObject.name) : k == 1 ? Names.Enemy((EnemyParent)c) : Names.Item(c);
        return n;
    }

    static void Mark(Camera cam, int k, int slot, Vector3 pos, string name)
    {
        float d = Vector3.Distance(cam.transform.position, pos);
        // Kinds 4 and 5 never read a distance setting, so extraction points and the truck show at
        // any range.
        if (k != 4 && k != 5 && d > Plugin.EspKindDistance[k].Value) return;
        var v = cam.WorldToViewportPoint(pos);
        // 在相机后面的不画；视口 y 朝上，GUI y 朝下
        if (v.z <= 0f) return;
        // Example: viewport (0.5, 0.25) on a 1920×1080 screen gives x = 960 and y = (1 − 0.25) ×
        // 1080 = 810.
        float x = v.x * Screen.width, y = (1f - v.y) * Screen.height;
        var c = KindColors[slot];
        // GUI.color is restored after the square so later GUI drawing is not tinted; the label is
        // coloured through the style's text colour instead.
        var prev = GUI.color; GUI.color = c;
        GUI.DrawTexture(new Rect(x - 4f, y - 4f, 8f, 8f), Texture2D.whiteTexture);
        GUI.color = prev;
        _st.normal.textColor = c;
        GUI.Label(new Rect(x + 7f, y - 10f, 400f, 22f), name + " [" + Mathf.RoundToInt(d) + "m]", _st);
    }
}
