/*
 * Plays a short synthesized click for the interface. Sound returns at once when the Ui2Sound
 * setting is off. Otherwise, on first use only, EnsureAudio builds a hidden AudioSource under the
 * plugin object with a generated clip, and each call plays that clip with PlayOneShot. A failed
 * setup is logged and not retried, and any exception while playing is swallowed.
 */
using System;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>给界面用的零碎效果：按键音合成一小段正弦衰减音。</summary>
    internal static class UiFx
    {
        static AudioSource _src;
        static bool _triedAudio;

        static void EnsureAudio()
        {
            // _triedAudio is set before any setup work, so even a skipped attempt is never
            // repeated; if no plugin instance exists yet, _src stays null and Sound plays nothing.
            if (_triedAudio) return;
            _triedAudio = true;
            try
            {
                if (!(bool)Plugin.Instance) return;
                var go = new GameObject("HostToolkit.Sfx");
                go.hideFlags = HideFlags.HideAndDontSave;
                go.transform.SetParent(Plugin.Instance.transform, false);
                _src = go.AddComponent<AudioSource>();
                _src.playOnAwake = false;
                // 0 makes the source fully 2D, so volume does not change with listener position.
                _src.spatialBlend = 0f;
                _src.volume = 0.32f;
                _src.ignoreListenerPause = true;
                _src.clip = ClickClip();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("[HostToolkit] 音效初始化失败：" + ex.Message);
                _src = null;
            }
        }

        // 55 ms 的极短滴答：频率从 1150 Hz 滑到 620 Hz，指数衰减，基频 + 二次谐波提供温度感
        static AudioClip ClickClip()
        {
            // 55 ms at 44100 Hz gives roughly 2425 mono samples.
            int n = Mathf.RoundToInt(44100 * 0.055f);
            float[] d = new float[n];
            for (int i = 0; i < n; i++)
            {
                float t = (float)i / 44100f;
                // At the clip's end, t = 0.055, so the envelope is e^-5.225, about 0.005; the
                // click fades almost to silence.
                float env = Mathf.Exp(-t * 95f);
                float f = Mathf.Lerp(1150f, 620f, t / 0.055f);
                d[i] = (Mathf.Sin(2f * Mathf.PI * f * t) * 0.7f
                      + Mathf.Sin(4f * Mathf.PI * f * t) * 0.3f) * env;
            }
            var clip = AudioClip.Create("HostToolkitClick", n, 1, 44100, false);
            clip.SetData(d, 0);
            return clip;
        }

        public static void Sound()
        {
            if (!Plugin.Ui2Sound.Value) return;
            try
            {
                EnsureAudio();
                // Unity's bool test on objects is false for null or destroyed sources and clips,
                // so a failed setup plays nothing.
                if (_src && _src.clip) _src.PlayOneShot(_src.clip);
            }
            catch { }
        }
    }
}
