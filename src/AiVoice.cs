/*
 * Adds push-to-talk speech input and spoken AI replies on top of the game's Photon Voice
 * microphone stream. A pre-processor attached to the local voice does two things to each outgoing
 * frame: it copies the frame into a capture buffer while recording, and it mixes queued reply
 * audio into it. When recording ends, the capture is sent for recognition, and the text is either
 * sent or added to the draft. Replies are cleaned, synthesized as a stream or in chunks, and
 * pushed to two places: a queue for the microphone mix and a ring buffer behind a looping local
 * AudioClip. Tick has to run every frame to rebind after the voice object changes, to poll the
 * talk key and to toggle the voice DSP around playback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using Photon.Voice;
using Photon.Voice.Unity;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// 语音双向：
    ///  - 输入：按住说话键录一段，上传给「语音转文字」接口得到文本
    ///  - 输出：把 AI 回复转成语音。播两份：① 通过 Photon Voice 的 LocalVoice 前处理器
    ///    混进麦克风输出，房间里的人都能听见；② 自己耳机听一份。
    /// 语音是可选的：没配语音识别接口就只做文字回复。
    /// </summary>
    internal sealed class AiVoiceProc : IProcessor<short>
    {
        private readonly int _rate;
        private readonly int _ch;
        /// <summary>
        /// The floors keep Mix and Feed from dividing by zero channels and give resampling a sane
        /// target rate.
        /// </summary>
        public AiVoiceProc(int rate, int channels)
        {
            _rate = Math.Max(8000, rate);
            _ch = Math.Max(1, channels);
        }
        /// <summary>
        /// Works on the frame in place and returns the same array, so whatever else the voice
        /// pipeline does still receives the frame even if capture or mixing throws and the catch
        /// swallows it.
        /// </summary>
        public short[] Process(short[] buf)
        {
            try
            {
                if (buf == null) return buf;
                if (AiVoice.Capturing) AiVoice.Feed(buf, _ch, _rate);
                AiVoice.Mix(buf, _ch, _rate);
            }
            catch { }
            return buf;
        }
        public void Dispose() { }
    }

    /// <summary>
    /// All state is static: one capture buffer, one outgoing segment queue and one local ring are
    /// shared by every caller, and _speakId serves as a cancellation counter for reply coroutines.
    /// </summary>
    internal static class AiVoice
    {
        /// <summary>
        /// Volatile because the voice pre-processor reads it while the key handling sets it.
        /// </summary>
        internal static volatile bool Capturing;  // 正在录
        private static readonly object Lock = new object();
        /// <summary>
        /// Mono samples at _capRate, guarded by Lock; Begin and End swap in a new list rather than
        /// clearing it.
        /// </summary>
        private static List<short> _cap = new List<short>();
        private static int _capRate = 48000;
        private static float _capStart;

        // 要混进游戏麦克风里播的段落队列，正在读的那段读完再取下一段。
        private static readonly object QLock = new object();
        private static readonly Queue<short[]> _voiceQ = new Queue<short[]>();
        /// <summary>
        /// The segment being mixed and the read position inside it. Mix reads them without taking
        /// QLock.
        /// </summary>
        private static short[] _cur;
        private static int _curPos;
        internal static bool HasAudio
        {
            get
            {
                // True while any audio is left in the mic segment, the mic queue or the local
                // ring; this drives DspTick and NeedTransmit.
                if (_cur != null) return true;
                lock (QLock) { if (_voiceQ.Count > 0) return true; }
                lock (RingLock) { if (_ringCount > 0) return true; }
                return false;
            }
        }

        /// <summary>
        /// The _forceUntil tail set by Begin, End and Push keeps transmission going for 0.3–0.5 s
        /// after activity stops.
        /// </summary>
        internal static bool Speaking { get { return HasAudio; } }
        /// <summary>录音、播放中或刚结束的一小段时间内需要保持发送</summary>
        internal static bool NeedTransmit { get { return Capturing || HasAudio || Time.unscaledTime < _forceUntil; } }

        // 自己耳机听的那份走单独的本地流，固定采样率；给别人的那份进麦克风流。
        private const int StreamRate = 24000;
        /// <summary>
        /// Ring of float samples at StreamRate that feeds the local clip. _ringRead is the oldest
        /// sample and _ringCount how many are unread, all guarded by RingLock.
        /// </summary>
        private static float[] _ring;
        private static int _ringRead;
        private static int _ringCount;
        private static int _ringCap;
        private static AudioClip _stream;
        private static LocalVoice _bound;
        private static AiVoiceProc _proc;
        private static AudioSource _src;
        private static readonly object RingLock = new object();
        internal static string Info = "";

        /// <summary>
        /// Each coroutine keeps the value it had at start; StopSpeaking increments it, so any
        /// coroutine holding an older nonzero id stops.
        /// </summary>
        private static int _speakId;
        private static float _forceUntil;
        private static AiFeedItem _listenFeed;
        /// <summary>
        /// A byte left over when a streamed chunk has an odd length; it becomes the low byte of the
        /// next sample.
        /// </summary>
        private static byte _byteCarry;
        private static bool _hasByteCarry;

        /// <summary>把麦克风帧收进录音缓冲，多声道混成单声道</summary>
        internal static void Feed(short[] buf, int ch, int rate)
        {
            // Multichannel frames are averaged into mono: stereo [100, 300] becomes 200. After
            // rate*32 samples (about 32 s) new frames are dropped.
            lock (Lock)
            {
                _capRate = rate;
                if (_cap.Count > rate * 32) return; // 按住太久就不录了
                if (ch == 1) { _cap.AddRange(buf); return; }
                for (int i = 0; i + ch <= buf.Length; i += ch)
                {
                    int s = 0;
                    for (int c = 0; c < ch; c++) s += buf[i + c];
                    _cap.Add((short)(s / ch));
                }
            }
        }

        /// <summary>把排队的语音混进发送的麦克风帧。</summary>
        internal static void Mix(short[] buf, int ch, int rate)
        {
            // Every output channel gets the same mono sample scaled by OutVol and added to the mic
            // signal, then clamped: 30000 + 5000 gives 32767. When a segment runs out partway
            // through a frame, the next one is dequeued, so segments play back to back with no
            // gap.
            float vol = Mathf.Clamp(Ai.S.OutVol, 0f, 3f);
            int frames = buf.Length / ch;
            short[] cur = _cur;
            int pos = _curPos;
            for (int i = 0; i < frames; i++)
            {
                if (cur == null || pos >= cur.Length)
                {
                    lock (QLock) cur = _voiceQ.Count > 0 ? _voiceQ.Dequeue() : null;
                    pos = 0;
                    if (cur == null) break;
                }
                int v = (int)(cur[pos++] * vol);
                for (int c = 0; c < ch; c++)
                {
                    int m = buf[i * ch + c] + v;
                    buf[i * ch + c] = (short)(m > 32767 ? 32767 : m < -32768 ? -32768 : m);
                }
            }
            // A segment that was used up exactly is released now, so HasAudio turns false without
            // waiting for the next frame.
            if (cur != null && pos >= cur.Length) { cur = null; pos = 0; }
            _cur = cur;
            _curPos = pos;
        }

        /// <summary>换关卡或进房间后绑定的东西会失效，每帧确认一次</summary>
        internal static void Tick()
        {
            // The order is bind first, so Begin can see _bound; then key handling; then DSP, so it
            // follows the current HasAudio state.
            try { BindVoice(); TickTalk(); DspTick(); }
            catch (Exception e) { Plugin.Log.LogDebug("AiVoice.Tick: " + e.Message); }
        }

        /// <summary>
        /// Rebinds only when the LocalVoice reference changes. Only LocalVoiceAudioShort is
        /// supported; any other voice type stays unbound, so Begin reports no stream and Push skips
        /// the mic queue.
        /// </summary>
        private static void BindVoice()
        {
            PlayerVoiceChat pv = PlayerVoiceChat.instance;
            LocalVoice v = pv ? pv.localVoice : null;
            if (ReferenceEquals(v, _bound)) return;
            Detach();
            var laf = v as LocalVoiceAudioShort;
            if (laf == null) return;
            _proc = new AiVoiceProc(v.Info.SamplingRate, Math.Max(1, v.Info.Channels));
            laf.AddPreProcessor(_proc);
            _bound = v;
        }

        /// <summary>卸载、或者本地流掉了的时候把处理器摘干净，免得换关卡后插到别的流上</summary>
        internal static void Detach()
        {
            // The processor is removed from the voice it was added to (_bound), not from the
            // current one, so the old stream is left clean.
            try
            {
                var laf = _bound as LocalVoiceAudioShort;
                if (laf != null && _proc != null) laf.RemoveProcessor(_proc);
            }
            catch { }
            _proc = null;
            _bound = null;
        }

        /// <summary>
        /// Detaches before clearing the queues, so the mixer is no longer attached to the voice
        /// stream when StopSpeaking clears the queues and resets the current segment.
        /// </summary>
        internal static void Unload()
        {
            Detach();
            Capturing = false;
            StopSpeaking();
            if (_stream) { UnityEngine.Object.Destroy(_stream); _stream = null; }
            if (_src) UnityEngine.Object.Destroy(_src.gameObject);
            _src = null;
        }

        // ---------------- 说话键 ----------------

        private static bool CanTalk(out string why)
        {
            // Local providers need no key; remote ones need a key. An empty why means voice input
            // is simply off, and Begin stays silent in that case.
            why = "";
            if (!Ai.S.Enabled || !Ai.S.VoiceIn) return false;
            var p = AiProviders.Find(Ai.S.Stt.Prov);
            if (p == null || (!p.Local && string.IsNullOrEmpty(AiProviders.KeyOf(p))))
            { why = L.T("还没有配置语音识别接口"); return false; }
            return true;
        }

        private static bool _talkHeld;
        /// <summary>
        /// Edge detection: recording starts only on the press transition and ends on release.
        /// Holding the key while a text field has focus counts as released.
        /// </summary>
        private static void TickTalk()
        {
            KeyCode k = Ai.KeyTalk;
            bool typing = Keys.Typing() || Ai.Typing || Keys.Capturing != null;
            bool held = k != KeyCode.None && Input.GetKey(k) && !typing;
            if (held && !_talkHeld)   { _talkHeld = true; if (!Busy && !Ai.Busy) Begin(); }
            if (!held && _talkHeld)   { _talkHeld = false; if (Capturing) End(); }
            // 忘了松手也别一直录满（30 秒）
            if (Capturing && Time.unscaledTime - _capStart > 30f) End();
        }

        /// <summary>正在识别，期间不开始新的录音。</summary>
        internal static bool Recognizing;
        /// <summary>
        /// Only recognition blocks a new recording here; Ai.Busy is checked separately by the
        /// callers.
        /// </summary>
        private static bool Busy { get { return Recognizing; } }

        internal static void ToggleManual()
        {
            if (Capturing) { End(); return; }
            if (!Recognizing && !Ai.Busy) Begin();
        }

        /// <summary>
        /// Speech already playing is stopped so it is not mixed into the recording. The capture
        /// list is presized for 6 s at 48 kHz.
        /// </summary>
        internal static void Begin()
        {
            string why; if (!CanTalk(out why)) { if (why.Length > 0 && Ai.S.VoiceIn) Ai.Push("text", why, L.T("到菜单「AI」页的「语音」里设置"), "sound", false, 4f, false); return; }
            if (_bound == null)
            {
                Ai.ShowError(L.T("现在没有可用的麦克风语音流（进入房间或关卡后才有）") + "\n" + L.T("语音识别需要游戏的麦克风在工作；单机模式里游戏不开语音。"));
                return;
            }
            StopSpeaking();
            lock (Lock) { _cap = new List<short>(48000 * 6); }
            _capStart = Time.unscaledTime;
            _forceUntil = Time.unscaledTime + 0.5f;
            Capturing = true;
            _listenFeed = Ai.Push("listen", L.T("在听…松开按键发送"), "", "sound", true, 0f, true);
        }

        /// <summary>
        /// Under Lock, takes the capture and replaces the list, so frames arriving later go into
        /// the fresh list. Anything shorter than 0.4 s is rejected: at 48000 Hz that is under 19200
        /// samples.
        /// </summary>
        internal static void End()
        {
            if (!Capturing) return;
            Capturing = false;
            _forceUntil = Time.unscaledTime + 0.3f;
            Ai.Drop(_listenFeed); _listenFeed = null;
            short[] pcm; int r;
            lock (Lock) { pcm = _cap.ToArray(); r = _capRate; _cap = new List<short>(); }
            if (pcm.Length < r * 0.4f) { Ai.Push("text", L.T("没听清，按住时间太短"), "", "sound", false, 3f, false); return; }
            // 整段几乎无声，多半是麦克风没选对或被静音，不要送去识别。
            int peak = 0;
            // Checking every 16th sample is enough to tell whether the clip is near silent. A peak
            // under 60 out of 32767 is treated as a muted or wrong microphone.
            for (int i = 0; i < pcm.Length; i += 16) peak = Math.Max(peak, Math.Abs((int)pcm[i]));
            if (peak < 60)
            {
                Ai.ShowError(L.T("录到的声音几乎是静音") + "\n" + L.T("检查游戏设置里的麦克风有没有选对、有没有被静音。"));
                return;
            }
            Plugin.Instance.StartCoroutine(Recognize(pcm, r));
        }

        /// <summary>
        /// Audio is resampled to 16 kHz mono WAV before upload. Recognizing is cleared before the
        /// result is checked, so a failure cannot leave talking blocked.
        /// </summary>
        private static IEnumerator Recognize(short[] pcm, int rate)
        {
            Recognizing = true;
            AiFeedItem f = Ai.Push("think", L.T("正在识别你说的话…"), "", "sound", true, 0f, true);
            byte[] wav = AiAudio.MakeWav(AiAudio.Resample(pcm, rate, 16000), 16000);
            var res = new AiAudioRes();
            yield return AiNet.Stt(res, wav);
            Ai.Drop(f);
            Recognizing = false;
            if (!res.Ok) { Ai.ShowError(res.Message); yield break; }
            if (string.IsNullOrWhiteSpace(res.Text)) { Ai.Push("text", L.T("没识别出内容，再说一次"), "", "sound", false, 3f, false); yield break; }
            if (Ai.S.AutoSend) Ai.Send(res.Text);
            else { Ai.Draft = (Ai.Draft + " " + res.Text).Trim(); Ai.OpenOverlay(); }
        }

        // ---------------- 说话 ----------------

        /// <summary>把回复整理成适合念的话：去掉链接、emoji 和 markdown 符号</summary>
        internal static string Clean(string t)
        {
            // Markdown links become their label through $1, and other markup characters are
            // deleted.
            t = Md.Replace(t ?? "", "$1");
            t = Emoji.Replace(t, "");
            t = t.Replace("\r", " ").Replace("\n", " ");
            while (t.Contains("  ")) t = t.Replace("  ", " ");
            t = t.Trim();
            if (t.Length > 280)
            {
                // Searches backward from index 270 over 60 characters (indices 211–270) for a
                // sentence end and cuts after it; if none is found, cut is -1 and the text is cut
                // hard at 280.
                int cut = t.LastIndexOfAny(new[] { '。', '！', '？', '.', '!', '?', '；', ';' }, 270, 60);
                t = t.Substring(0, cut > 40 ? cut + 1 : 280);
            }
            return t;
        }

        /// <summary>
        /// Uses the same provider and key rule as CanTalk, applied to the speech synthesis
        /// provider.
        /// </summary>
        private static bool Ready() { var p = AiProviders.Find(Ai.S.Tts.Prov); return p != null && (p.Local || !string.IsNullOrEmpty(AiProviders.KeyOf(p))); }

        /// <summary>念一段文字：先整理，停掉正在念的，再开始合成播放。</summary>
        internal static void Speak(string text)
        {
            // Text that cleans down to fewer than 2 characters is not spoken. StopSpeaking runs
            // before the coroutine starts, so the coroutine takes the newly incremented id.
            if (!Ai.S.TtsOn || !Ready()) return;
            string t = Clean(text);
            if (t.Length < 2) return;
            StopSpeaking();
            Plugin.Instance.StartCoroutine(SpeakAny(t, _speakId, true));
        }

        /// <summary>
        /// Uses the caller's id; passing 0 makes the coroutine impossible to cancel through
        /// StopSpeaking.
        /// </summary>
        internal static IEnumerator SpeakRoutine(string text, int id, bool report)
        {
            yield return SpeakAny(Clean(text), id, report);
        }

        private static IEnumerator SpeakAny(string text, int id, bool report)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            // A leftover odd byte from an earlier stream would shift every later sample by one
            // byte, so it is cleared first.
            _byteCarry = 0; _hasByteCarry = false;
            if (AiNet.CanStream())
            {
                var mix = new AiAudioRes();
                // Chunks that arrive after a stop are dropped here, so a cancelled stream cannot
                // refill the buffers.
                yield return AiNet.TtsStream(mix, text, delegate (byte[] d, int off, int count)
                {
                    if (id == 0 || id == _speakId) PushPcmBytes(d, off, count);
                });
                // Falls back to chunked synthesis only when the stream produced no bytes;
                // otherwise the reply would be heard twice.
                if (id != 0 && id != _speakId) yield break;
                if (mix.Ok && mix.Bytes > 0)
                {
                    Plugin.Log.LogInfo("[HostToolkit] AI 语音（流式）：首包 " + Mathf.RoundToInt(mix.FirstMs) + " ms，共 " + (mix.Bytes / 2f / StreamRate).ToString("0.0") + " 秒");
                    yield break;
                }
                // 流式若已推过 PCM 再挂会导致叠播；只在没出声时退回旧式分段
                if (mix.Bytes > 0)
                {
                    Plugin.Log.LogWarning("[HostToolkit] AI 语音流式中断：" + mix.Message);
                    yield break;
                }
                Plugin.Log.LogInfo("[HostToolkit] AI 语音流式不可用，改用普通合成：" + mix.Message);
            }
            yield return SpeakChunks(text, id, report);
        }

        /// <summary>
        /// Synthesis runs two parts ahead of playback. Parts are pushed strictly in order even if a
        /// later one finishes first, and each push starts the request for part i+2.
        /// </summary>
        private static IEnumerator SpeakChunks(string text, int id, bool report)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            List<string> parts = Split(text);
            var rs = new AiAudioRes[parts.Count];
            for (int i = 0; i < parts.Count; i++) rs[i] = new AiAudioRes();
            StartTts(rs, parts, 0);
            StartTts(rs, parts, 1);
            float t0 = Time.unscaledTime;
            for (int i = 0; i < parts.Count; i++)
            {
                while (!rs[i].Done) { if (id != 0 && id != _speakId) yield break; yield return null; }
                if (id != 0 && id != _speakId) yield break;
                if (!rs[i].Ok) { if (report) Ai.ShowError(rs[i].Message); yield break; }
                Push(rs[i].Pcm, rs[i].Rate);
                if (i == 0) Plugin.Log.LogInfo("[HostToolkit] AI 语音（分段）：首段 " + Mathf.RoundToInt((Time.unscaledTime - t0) * 1000f) + " ms，共 " + parts.Count + " 段");
                StartTts(rs, parts, i + 2);
            }
        }

        /// <summary>
        /// An index past the end is ignored, so the lookahead calls need no bounds checks of their
        /// own.
        /// </summary>
        private static void StartTts(AiAudioRes[] rs, List<string> parts, int idx)
        { if (idx < parts.Count && Plugin.Instance) Plugin.Instance.StartCoroutine(AiNet.Tts(rs[idx], parts[idx])); }

        /// <summary>
        /// 首段优先取「自然断句」（逗号/顿号/空格），短短一句就送去合成；
        /// 后面再合并回更长的段。
        /// </summary>
        private static List<string> Split(string t)
        {
            // Pass one cuts at punctuation or spaces once a piece is long enough. Pass two merges
            // pieces: a short first part (about 14 characters) so audio starts quickly, then parts
            // of about 160. "Hi there. How are you today, friend?" becomes ["Hi there.", "How are
            // you today, friend?"].
            var raw = new List<string>();
            var sb = new StringBuilder();
            bool sp = false;   // a space stood between the last piece and the next: the piece keeps one in front
            for (int i = 0; i < t.Length; i++)
            {
                char ch = t[i];
                sb.Append(ch);
                bool strong = ch == '。' || ch == '！' || ch == '？' || ch == '!' || ch == '?' || ch == '；' || ch == ';' || ch == '.' || ch == '…';
                bool weak = ch == '，' || ch == ',' || ch == '、' || ch == '：' || ch == ':' || ch == '—';
                if ((strong && sb.Length >= 4)
                    || (weak && sb.Length >= 12)
                    || (sb.Length >= 14 && ch == ' ')
                    || sb.Length >= 90)
                {
                    string s = sb.ToString().Trim();
                    // Keeps track of whether a space separated two pieces, so merged English text
                    // keeps its word gaps while CJK text gets none.
                    sp |= sb[0] == ' ';
                    if (s.Length > 0) { raw.Add(sp && raw.Count > 0 ? " " + s : s); sp = sb[sb.Length - 1] == ' '; }
                    sb.Length = 0;
                }
            }
            if (sb.Length > 0) { string s = sb.ToString().Trim(); if (s.Length > 0) raw.Add((sp || sb[0] == ' ') && raw.Count > 0 ? " " + s : s); }
            // 把零碎短句攒回较长的段：首段约 14 字，之后约 160 字一段
            var outl = new List<string>();
            var buf = new StringBuilder();
            int need = 14;
            foreach (string s in raw)
            {
                // When adding a piece would go past the target, the buffer is flushed first; from
                // then on the target is 160.
                if (buf.Length > 0 && buf.Length + s.Length > need) { outl.Add(buf.ToString()); buf.Length = 0; need = 160; }
                buf.Append(buf.Length > 0 ? s : s.TrimStart());
                if (buf.Length >= need) { outl.Add(buf.ToString()); buf.Length = 0; need = 160; }
            }
            if (buf.Length > 0) outl.Add(buf.ToString());
            return outl;
        }

        // ---------------- 放声 ----------------

        internal static void PushPcmBytes(byte[] d, int off, int count)
        {
            // Turns little-endian 16-bit bytes into samples across chunk boundaries. With 5 bytes
            // and no carry, two samples come out and the fifth byte waits for the next call.
            if (d == null || count <= 0) return;
            int pend = _hasByteCarry ? 1 : 0;
            // The extra slot covers rounding; the array is trimmed to the real count before it is
            // pushed.
            short[] p = new short[(count + pend) / 2 + 1];
            int o2 = 0;
            int i = off;
            int end = off + count;
            if (_hasByteCarry)
            {
                p[o2++] = (short)(_byteCarry | (d[i] << 8));
                i++; _hasByteCarry = false;
            }
            while (i + 1 < end)
            {
                p[o2++] = (short)(d[i] | (d[i + 1] << 8));
                i += 2;
            }
            if (i < end) { _byteCarry = d[i]; _hasByteCarry = true; }
            if (o2 <= 0) return;
            if (o2 < p.Length) Array.Resize(ref p, o2);
            Push(p, StreamRate);
        }

        /// <summary>
        /// The same PCM goes to both outputs independently: the local ring when LocalVol is above
        /// 0.01, and the mic queue when TtsOut is on and a voice is bound.
        /// </summary>
        private static void Push(short[] pcm, int rate)
        {
            if (pcm == null || pcm.Length < 2 || rate <= 0) return;
            if (Ai.S.LocalVol > 0.01f)
            {
                EnsureSource();
                EnsureStream();
                _src.volume = Mathf.Clamp01(Ai.S.LocalVol);
                PushRing(pcm, rate);
                if (!_src.isPlaying) _src.Play();
            }
            if (Ai.S.TtsOut && _bound != null)
            {
                // 必须在入队这一刻做，不能留到取出来的时候——
                // 否则排在后面的段会按「现在」的采样率重采样一遍，和前面的拼到一起就变调了
                int mr = Math.Max(8000, _bound.Info.SamplingRate);
                short[] conv = AiAudio.Resample(pcm, rate, mr);
                lock (QLock) _voiceQ.Enqueue(conv);
            }
            // Keeps transmission open while the queued audio drains.
            _forceUntil = Time.unscaledTime + 0.5f;
        }

        internal static void Play(short[] pcm, int rate) { Push(pcm, rate); }

        /// <summary>
        /// Non-spatial, so 2D playback. Looping keeps the streaming clip calling ReadRing
        /// indefinitely.
        /// </summary>
        private static void EnsureSource()
        {
            if (_src) return;
            var go = new GameObject("HostToolkit.AiVoice");
            go.hideFlags = HideFlags.HideAndDontSave;
            if (Plugin.Instance) go.transform.SetParent(Plugin.Instance.transform, false);
            _src = go.AddComponent<AudioSource>();
            _src.spatialBlend = 0f;
            _src.playOnAwake = false;
            _src.ignoreListenerPause = true;
            _src.loop = true;
        }

        private static void EnsureStream()
        {
            if (_stream) return;
            // Thirty seconds at 24 kHz, 720000 samples. The lower bound of one second has no
            // effect at this rate.
            _ringCap = Math.Max(StreamRate, StreamRate * 30);
            lock (RingLock) { _ring = new float[_ringCap]; _ringRead = 0; _ringCount = 0; }
            // A one-second streamed clip whose contents ReadRing fills on demand.
            _stream = AudioClip.Create("HostToolkitAiStream", StreamRate, 1, StreamRate, true, ReadRing);
            _src.clip = _stream;
            _src.Play();
        }

        /// <summary>
        /// When the ring is short, the rest of the block stays at zero (silence) rather than
        /// repeating old audio.
        /// </summary>
        private static void ReadRing(float[] data)
        {
            Array.Clear(data, 0, data.Length);
            lock (RingLock)
            {
                int o = 0;
                if (_ring == null) return;
                while (o < data.Length && _ringCount > 0)
                {
                    data[o++] = _ring[_ringRead];
                    _ringRead = (_ringRead + 1) % _ringCap;
                    _ringCount--;
                }
            }
        }

        private static void PushRing(short[] pcm, int rate)
        {
            // Everything is resampled to StreamRate, because the clip plays at that fixed rate.
            short[] src = rate == StreamRate ? pcm : AiAudio.Resample(pcm, rate, StreamRate);
            if (src == null) return;
            lock (RingLock)
            {
                if (_ring == null) return;
                for (int i = 0; i < src.Length; i++)
                {
                    if (_ringCount >= _ringCap)
                    {
                        // 丢最老的，别顶着队列爆扩
                        _ringRead = (_ringRead + 1) % _ringCap;
                        _ringCount--;
                    }
                    _ring[(_ringRead + _ringCount) % _ringCap] = src[i] / 32768f;
                    _ringCount++;
                }
            }
        }

        internal static void StopSpeaking()
        {
            // Bumping the id cancels any running coroutine. Both queues are emptied, and the ring
            // is reset in place rather than reallocated.
            _speakId++;
            _hasByteCarry = false;
            lock (QLock) _voiceQ.Clear();
            _cur = null; _curPos = 0;
            lock (RingLock) { _ringCount = 0; _ringRead = 0; }
            if (_src) _src.Stop();
        }

        // 模型在说话时向游戏声道发的是混进去的 PCM，不是麦克风；
        // 留着噪声抑制等处理会把它弄坏。只在说话那几秒内关掉处理，说完即恢复。
        private static bool _dspSaved;
        private static bool _ns, _agc, _vad;
        /// <summary>
        /// The original noise suppression, AGC and VAD settings are saved only once on entry, so
        /// repeated ticks cannot save the disabled values; they are restored after HasAudio turns
        /// false.
        /// </summary>
        internal static void DspTick()
        {
            try
            {
                PlayerVoiceChat pv = PlayerVoiceChat.instance;
                var dsp = pv ? pv.GetComponent<WebRtcAudioDsp>() : null;
                if (!dsp) return;
                if (HasAudio)
                {
                    if (!_dspSaved) { _ns = dsp.NoiseSuppression; _agc = dsp.AGC; _vad = dsp.VAD; _dspSaved = true; }
                    dsp.NoiseSuppression = false; dsp.AGC = false; dsp.VAD = false;
                }
                else if (_dspSaved)
                {
                    dsp.NoiseSuppression = _ns; dsp.AGC = _agc; dsp.VAD = _vad;
                    _dspSaved = false;
                }
            }
            catch { }
        }

        /// <summary>
        /// Matches single markup characters, or a whole [label](target) link, which Clean replaces
        /// with its label.
        /// </summary>
        private static readonly Regex Md = new Regex(@"[*_`#>~]|\[(.*?)\]\(.*?\)", RegexOptions.Compiled);
        /// <summary>
        /// Matches single UTF-16 code units, so a surrogate pair is removed as two separate
        /// matches.
        /// </summary>
        private static readonly Regex Emoji = new Regex(@"[\uD83C-\uDBFF\uDC00-\uDFFF\u2600-\u27BF]", RegexOptions.Compiled);
    }
}
