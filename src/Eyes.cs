// 眼睛预设/颜色同步（自身 + 跨用户）。
using System;
using System.Collections.Generic;
using System.Reflection;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>眼睛：同步（CustomProperties hm.ec="rrggbb,rrggbb"）+ 预设（EyeOverrideState）。</summary>
    internal static class Eyes
    {
        /// <summary>
        /// Custom-property key under which each client publishes its eye code, so every other
        /// client reads the same key in Tick.
        /// </summary>
        private const string Key = "hm.ec";
        private const BindingFlags Priv = BindingFlags.Instance | BindingFlags.NonPublic;
        /// <summary>
        /// Next unscaled-time moment for publishing the local code; Tick uses a 0.5 s spacing.
        /// </summary>
        private static float _nextProp;
        /// <summary>
        /// Next moment for the apply pass (0.2 s spacing); the preset check is also nested behind
        /// this gate.
        /// </summary>
        private static float _nextApply;
        /// <summary>
        /// Next moment for PresetTick (0.4 s spacing), tested only when the 0.2 s apply gate has
        /// opened.
        /// </summary>
        private static float _nextOverride;
        internal static readonly string[] PresetNames = { "红", "绿", "粉", "橙", "黑", "黄" };
        private static readonly Color[] PresetCols = {
            new Color(1f, 0f, 0f), new Color(0f, 1f, 0f), new Color(1f, 0f, 0.5f),
            new Color(1f, 0.4f, 0f), new Color(0f, 0f, 0f), new Color(0.98f, 1f, 0f) };
        /// <summary>
        /// Same index order as PresetNames and PresetCols, so one preset index selects a name, a
        /// colour and an override state.
        /// </summary>
        private static readonly PlayerHealth.EyeOverrideState[] PresetStates = {
            PlayerHealth.EyeOverrideState.Red, PlayerHealth.EyeOverrideState.Green,
            PlayerHealth.EyeOverrideState.Pink, PlayerHealth.EyeOverrideState.Orange,
            PlayerHealth.EyeOverrideState.Black, PlayerHealth.EyeOverrideState.Yellow };
        /// <summary>
        /// Each reflected field is null if the lookup fails; the FOverride and FLight uses below
        /// check for null, and FEye and FPupil are read with ?. inside a try.
        /// </summary>
        private static readonly FieldInfo FEye = typeof(PlayerHealth).GetField("eyeMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FPupil = typeof(PlayerHealth).GetField("pupilMaterial", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly FieldInfo FLight = typeof(PlayerHealth).GetField("eyeLight", BindingFlags.Instance | BindingFlags.Public);
        private static readonly FieldInfo FOverride = typeof(PlayerHealth).GetField("overrideEyeActive", BindingFlags.Instance | BindingFlags.NonPublic);
        private static readonly int OverlayColor = Shader.PropertyToID("_ColorOverlay"), OverlayAmount = Shader.PropertyToID("_ColorOverlayAmount");
        private static readonly int AlbedoColor = Shader.PropertyToID("_AlbedoColor"), EmissionColor = Shader.PropertyToID("_EmissionColor");
        /// <summary>
        /// Instance IDs of avatars whose eye light SetLight switched on, so that only those lights
        /// are switched off again.
        /// </summary>
        private static readonly HashSet<int> _lit = new HashSet<int>();
        /// <summary>
        /// Index of the preset last passed to EyeMaterialOverride, or -1 when none; PresetTick uses
        /// it to undo the preset only once.
        /// </summary>
        private static int _activePreset = -1;
        /// <summary>
        /// Renderer lists keyed by avatar instance ID, filled once per avatar by Collect and
        /// dropped when empty or when a destroyed renderer is found.
        /// </summary>
        private static readonly Dictionary<int, List<Renderer>> EyeCache = new Dictionary<int, List<Renderer>>();
        private static readonly Dictionary<int, List<Renderer>> PupilCache = new Dictionary<int, List<Renderer>>();
        /// <summary>
        /// Out-of-range indices are clamped: -1 gives the first colour and 9 gives the sixth.
        /// </summary>
        internal static Color PresetColor(int i) => PresetCols[Mathf.Clamp(i, 0, PresetCols.Length - 1)];

        internal static string Code()
        {
            // Returns an empty code when eyes are off or a preset is chosen, so a custom colour is
            // never published while a preset is active.
            if (!Self.EyeOn || Self.EyePreset >= 0) return "";
            Color l = Self.EyeColorL, r = Self.EyeColorR;
            if (Self.EyeCycle)
            {
                // Speed is clamped to 0.05–2 hues per second; at speed 0.5 and time 3 s, h =
                // Repeat(1.5, 1) = 0.5.
                float h = Mathf.Repeat(Time.unscaledTime * Mathf.Clamp(Self.EyeSpeed, 0.05f, 2f), 1f);
                l = Color.HSVToRGB(h, 0.75f, 1f);
                // The right eye sits opposite on the hue wheel: in that example h + 0.5 wraps to
                // hue 0.
                r = Color.HSVToRGB(Mathf.Repeat(h + 0.5f, 1f), 0.75f, 1f);
            }
            return ColorUtility.ToHtmlStringRGB(l) + "," + ColorUtility.ToHtmlStringRGB(r);
        }

        internal static void Tick()
        {
            bool inRoom = PhotonNetwork.InRoom;
            if (inRoom && PhotonNetwork.LocalPlayer != null && Time.unscaledTime >= _nextProp)
            {
                _nextProp = Time.unscaledTime + 0.5f;
                string code = Code();
                // A missing or non-string value counts as "", so the property is only sent when
                // the code really changes.
                string cur = PhotonNetwork.LocalPlayer.CustomProperties.TryGetValue(Key, out object v) ? v as string ?? "" : "";
                // An empty code is also published, so other clients see it and reset this avatar's
                // eyes.
                if (code != cur) PhotonNetwork.LocalPlayer.SetCustomProperties(new ExitGames.Client.Photon.Hashtable { { Key, code } });
            }
            if (Time.unscaledTime < _nextApply) return;
            // PresetTick runs only for the local avatar, inside the apply gate, so its real
            // spacing is a multiple of the 0.2 s apply interval.
            if (Time.unscaledTime >= _nextOverride) { _nextOverride = Time.unscaledTime + 0.4f; PresetTick(); }
            _nextApply = Time.unscaledTime + 0.2f;
            if (inRoom && PhotonNetwork.PlayerList != null)
            {
                foreach (Player pl in PhotonNetwork.PlayerList)
                {
                    PlayerAvatar av = Net.AvatarOf(pl);
                    // Each player is painted from their own published code; a player without the
                    // key gets "" and is reset.
                    if (av) Apply(av, pl.CustomProperties.TryGetValue(Key, out object v) ? v as string ?? "" : "");
                }
            }
            else if (PlayerAvatar.instance) Apply(PlayerAvatar.instance, Code());
        }

        private static void PresetTick()
        {
            PlayerAvatar av = PlayerAvatar.instance;
            if (!av || !av.playerHealth) return;
            // Presets only apply when eyes are on; the index is clamped into the preset table.
            int want = Self.EyeOn && Self.EyePreset >= 0 ? Mathf.Clamp(Self.EyePreset, 0, PresetStates.Length - 1) : -1;
            if (want < 0)
            {
                // Sends one more override for the previously active state, with other arguments,
                // then forgets it, so this branch runs only once after a preset is turned off.
                if (_activePreset >= 0) { try { av.playerHealth.EyeMaterialOverride(PresetStates[_activePreset], 0.05f, 9999); } catch { } _activePreset = -1; }
                return;
            }
            try { av.playerHealth.EyeMaterialOverride(PresetStates[want], 0.8f, 9999); _activePreset = want; } catch { }
        }

        private static void Collect(PlayerAvatar a, List<Renderer> eyes, List<Renderer> pupils)
        {
            foreach (Renderer r in a.GetComponentsInChildren<Renderer>(true))
            {
                // Matching uses the shared material's name and is case-sensitive.
                if (!r || r.sharedMaterial == null) continue;
                string n = r.sharedMaterial.name ?? "";
                // Pupil is checked first, so a material named with both "Pupil" and "Eye" counts
                // as a pupil; eye matches that contain Teeth, Mouth or Eyebrow are skipped.
                if (n.Contains("Pupil")) pupils.Add(r);
                else if (n.Contains("Eye") && !n.Contains("Teeth") && !n.Contains("Mouth") && !n.Contains("Eyebrow")) eyes.Add(r);
            }
        }

        // code 为 "" 或 "rrggbb,rrggbb"（多个眼睛渲染器时：x 不大于角色位置者用左色）
        internal static void Apply(PlayerAvatar a, string code)
        {
            if (!a) return;
            int id = a.GetInstanceID();
            bool on = !string.IsNullOrEmpty(code);
            Color l = Color.white, r = Color.white;
            if (on)
            {
                string[] p = code.Split(',');
                // "FF0000" alone gives both eyes red; a second part that fails to parse also
                // leaves the right eye equal to the left.
                if (p.Length >= 1 && ColorUtility.TryParseHtmlString("#" + p[0], out Color pl)) l = pl;
                r = l;
                if (p.Length >= 2 && ColorUtility.TryParseHtmlString("#" + p[1], out Color pr)) r = pr;
            }
            PlayerHealth ph = a.playerHealth;
            // While the game's own eye override is active, nothing is painted, so it is not fought
            // every tick.
            if (ph != null && FOverride != null && FOverride.GetValue(ph) is bool ov && ov) return;
            Material eyeSingle = null, pSingle = null;
            try { if (ph != null) { eyeSingle = FEye?.GetValue(ph) as Material; pSingle = FPupil?.GetValue(ph) as Material; } } catch { }
            // Without a single eye material, renderers are searched for by material name and
            // cached per avatar.
            if (eyeSingle == null)
            {
                if (!EyeCache.ContainsKey(id))
                {
                    var ce = new List<Renderer>(); var cp = new List<Renderer>();
                    try { Collect(a, ce, cp); } catch { }
                    EyeCache[id] = ce; PupilCache[id] = cp;
                }
                List<Renderer> eyes = EyeCache[id];
                // An empty list is removed, so Collect runs again on the next apply.
                if (eyes == null || eyes.Count == 0) EyeCache.Remove(id);
                else for (int i = 0; i < eyes.Count; i++)
                {
                    // A destroyed renderer drops the whole cache entry so it is rebuilt next time;
                    // the other renderers in it are skipped on this pass.
                    Renderer r0 = eyes[i]; if (!r0) { EyeCache.Remove(id); break; }
                    Color c = l;
                    // With several eye renderers, the side is picked by x in the avatar's local
                    // space.
                    if (eyes.Count > 1) c = a.transform.InverseTransformPoint(r0.transform.position).x <= 0f ? l : r;
                    try
                    {
                        // Renderer.material returns a per-renderer instance, so this avatar's
                        // colour does not reach shared materials.
                        Material m = r0.material; if (!m) continue;
                        m.SetColor(OverlayColor, on ? c : Color.white); m.SetFloat(OverlayAmount, on ? 1f : 0f);
                        // Albedo and emission are written only when on; turning off clears the
                        // overlay but leaves them as last set.
                        if (on) { m.SetColor(AlbedoColor, c); m.SetColor(EmissionColor, c); }
                    }
                    catch { }
                }
                if (PupilCache.TryGetValue(id, out List<Renderer> pl_pupils) && pl_pupils != null && eyeSingle == null)
                    for (int i = 0; i < pl_pupils.Count; i++)
                    {
                        Renderer rp = pl_pupils[i]; if (!rp) continue;
                        // Pupils take the right-eye colour when on and fall back to a black
                        // overlay with zero strength when off.
                        try { Material m = rp.material; if (m) { m.SetColor(OverlayColor, on ? r : Color.black); m.SetFloat(OverlayAmount, on ? 1f : 0f); } }
                        catch { }
                    }
            }
            else { SetMat(eyeSingle, on, l); SetMat(pSingle, on, r); }
            // The eye light always follows the left colour.
            SetLight(ph, id, on, l);
        }

        private static void SetMat(Material m, bool on, Color c)
        {
            if (!m) return;
            try { m.SetFloat(OverlayAmount, on ? 1f : 0f); m.SetColor(OverlayColor, on ? c : Color.white);
                if (on) { m.SetColor(AlbedoColor, c); m.SetColor(EmissionColor, c); } } catch { }
        }

        private static void SetLight(PlayerHealth ph, int id, bool on, Color c)
        {
            if (ph == null || FLight == null) return;
            try
            {
                Light el = FLight.GetValue(ph) as Light; if (!el) return;
                if (on)
                {
                    // Only lights this code switched on are recorded, so lights that were already
                    // active are never switched off here.
                    if (!el.gameObject.activeSelf) { el.gameObject.SetActive(true); _lit.Add(id); }
                    el.color = c; el.intensity = 3f;
                }
                else if (_lit.Remove(id) && el.gameObject.activeSelf) el.gameObject.SetActive(false);
            }
            catch { }
        }

        /// <summary>
        /// Clears all per-avatar state keyed by instance ID; lights recorded in _lit before this
        /// will not be switched off by SetLight afterwards.
        /// </summary>
        internal static void Reset() { EyeCache.Clear(); PupilCache.Clear(); _lit.Clear(); }
    }
}
