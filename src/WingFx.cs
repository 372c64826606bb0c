/*
 * Restyles the local player's wings. Apply is called repeatedly; once a second it rescans the
 * avatar for wing renderers, top wing transforms and wing audio, storing each one's original
 * colour, scale, rotation or volume the first time it is seen. It then sets the chosen colour,
 * size and sound on top of those originals. Flap rotates the same top transforms, and Reset writes
 * every original back and forgets the avatar; switching avatars calls Reset first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HostToolkit;

/// <summary>
/// 翅膀外观，只画在自己这边：给自己的翻滚翅膀换颜色、缩放、开关声音，扇动由 FlapPatches 按 Self.WingFlap 带。
/// 翅膀部件按名字找（名字里带 wing 的子物体），第一次碰到时记下原样，Reset 全部还原。
/// </summary>
internal static class WingFx
{
    // 顺序和 AiTools.cs set_wings 的英文名一致：original, pink, red, blue, green, purple, gold, cyan, rainbow
    internal static readonly string[] Names = { "原版", "粉", "红", "蓝", "绿", "紫", "金", "青", "彩虹" };
    /// <summary>
    /// Eight fixed colours for indices 0–7; the last name, rainbow, has no entry here and is
    /// computed in Apply.
    /// </summary>
    static readonly Color[] Cols = { Color.white, new(1f, 0.55f, 0.8f), new(1f, 0.2f, 0.2f), new(0.3f, 0.5f, 1f), new(0.3f, 1f, 0.4f), new(0.7f, 0.35f, 1f), new(1f, 0.8f, 0.2f), new(0.3f, 1f, 1f) };
    static PlayerAvatar _av;
    static float _scan, _phase;
    static readonly Dictionary<Renderer, Color> _col = new();
    static readonly Dictionary<Transform, (Vector3 Scale, Quaternion Rot)> _roots = new();
    static readonly Dictionary<AudioSource, float> _vol = new();

    static bool IsWing(Transform t) => t && t.name.IndexOf("wing", StringComparison.OrdinalIgnoreCase) >= 0;

    internal static void Apply(PlayerAvatar av, int colorIdx, float size, bool sound)
    {
        if (av != _av) { Reset(); _av = av; }
        if (!av) return;
        // 翅膀可能晚一点才生成，每秒补找一次
        if (Time.time >= _scan)
        {
            _scan = Time.time + 1f;
            foreach (var r in av.GetComponentsInChildren<Renderer>(true))
                if (IsWing(r.transform) && r.material && !_col.ContainsKey(r)) _col[r] = r.material.color;
            foreach (var t in av.GetComponentsInChildren<Transform>(true))
                if (IsWing(t) && !IsWing(t.parent) && !_roots.ContainsKey(t)) _roots[t] = (t.localScale, t.localRotation);
            foreach (var s in av.GetComponentsInChildren<AudioSource>(true))
                if (IsWing(s.transform) && !_vol.ContainsKey(s)) _vol[s] = s.volume;
        }
        // 0 原版 = 不改色；最后一个彩虹按时间转色相
        int last = Names.Length - 1;
        // Out-of-range indices fall back to the original colours, and rainbow cycles its hue once
        // every 4 seconds.
        Color? c = colorIdx <= 0 || colorIdx > last ? null : colorIdx == last ? Color.HSVToRGB(Time.time * 0.25f % 1f, 0.8f, 1f) : Cols[colorIdx];
        foreach (var kv in _col) if (kv.Key) kv.Key.material.color = c ?? kv.Value;
        // Size is a multiple of the original scale, limited to 0.3–3.
        foreach (var kv in _roots) if (kv.Key) kv.Key.localScale = kv.Value.Scale * Mathf.Clamp(size, 0.3f, 3f);
        foreach (var kv in _vol) if (kv.Key) kv.Key.volume = sound ? kv.Value : 0f;
    }

    // 翅膀根绕前后轴来回摆，左右对称；speed 1 约每秒 1.3 下
    internal static void Flap(PlayerAvatar av, float speed)
    {
        if (!av || av != _av) return;
        // The phase advances 8 × speed radians a second with speed clamped to 0.2–4, so speed 1
        // gives 8 / 2π ≈ 1.27 swings a second.
        _phase += Time.deltaTime * 8f * Mathf.Clamp(speed, 0.2f, 4f);
        foreach (var kv in _roots)
            if (kv.Key) kv.Key.localRotation = kv.Value.Rot * Quaternion.Euler(0f, 0f, Mathf.Sin(_phase) * 25f * (kv.Key.localPosition.x < 0f ? -1f : 1f));
    }

    internal static void Reset()
    {
        foreach (var kv in _col) if (kv.Key) kv.Key.material.color = kv.Value;
        foreach (var kv in _roots) if (kv.Key) { kv.Key.localScale = kv.Value.Scale; kv.Key.localRotation = kv.Value.Rot; }
        foreach (var kv in _vol) if (kv.Key) kv.Key.volume = kv.Value;
        _col.Clear(); _roots.Clear(); _vol.Clear();
        // Clearing _scan makes the next Apply rescan at once.
        _av = null; _scan = 0f;
    }
}
