/*
 * Draws the floating assistant ball and its speech bubbles with Unity IMGUI. Draw must run for
 * every GUI event: it reads Event.current to drag and click, and does its drawing and idle timing
 * only on Repaint. The position is stored in Ai.S.BallX/BallY, where a negative value means unset
 * and a default is used. It changes while dragging and is saved through Ai.MarkSettings on
 * release; a release without movement toggles the overlay instead. Talking, listening and busy
 * states come from React, AiVoice and Ai. Bubbles show the newest live entries of Ai.Feed. Every
 * shape is drawn through Circle or Ellipse, which fade with the shared auto-hide alpha.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HostToolkit
{
    // floating assistant (AI ball): ball with avatar/rings + speech bubbles beside it
    internal static class AiBall
    {
        /// <summary>
        /// Opacity multiplier applied by Circle, Ellipse and the avatar draw; it falls from 1 to
        /// 0.4 as the ball hides.
        /// </summary>
        private static float _alpha = 1f;
        // toggled via hotkey: lets the ball take mouse input without a visible cursor
        internal static bool Alt;

        private static bool _drag, _moved, _hover;
        private static float _grabX, _grabY, _pressX, _pressY;
        private static float _talkUntil;  // ball rings until this time (after a response)
        /// <summary>
        /// Holds the last time the ball was active; 0 means it is not set yet and is reset on the
        /// next repaint.
        /// </summary>
        private static float _idleAt;
        private static float _hideK;   // overlay auto-hide factor (0 = fully shown, 1 = fully hidden)
        private static GUIStyle _style;
        /// <summary>
        /// Holds the Theme.Stamp value the bubble style was built for.
        /// </summary>
        private static int _stamp;

        internal static bool Dragging { get { return _drag; } }

        // true while a recent text, action or error message is still showing as a bubble
        private static bool HasBubble(float now)
        {
            // Only the last four feed entries are checked, whatever their kind.
            for (int i = Ai.Feed.Count - 1; i >= 0 && i >= Ai.Feed.Count - 4; i--)
            {
                var it = Ai.Feed[i];
                if (it.Kind != "text" && it.Kind != "act" && it.Kind != "error") continue;
                if (it.Life > 0f && now - it.Born < it.Life) return true;
            }
            return false;
        }

        // react to an incoming message: talking effect only for text and actions (input = your own text, no effect)
        internal static void React(string kind, bool ok)
        {
            // The 2.2 seconds of ring effect are counted in unscaled time, so a paused game does
            // not freeze them.
            if (kind == "text" || kind == "act") _talkUntil = Time.unscaledTime + 2.2f;
        }

        internal static void Draw(float sw, float sh)
        {
            // While hidden, drag, hover and hide state are reset, so the ball reappears fully
            // shown and not mid-drag.
            if (!Ai.S.Ball || Ui.Open || Ai.OverlayOpen || !Ai.S.Enabled)
            { _drag = false; _hover = false; _hideK = 0f; _idleAt = 0f; _alpha = 1f; return; }
            Event e = Event.current;
            float now = Time.unscaledTime;
            // The default x is 12% of the width, kept 70 px inside the edges; for example, sw =
            // 1920 gives 230.4.
            float defaultX = Ai.S.BallX >= 0f ? Ai.S.BallX : Mathf.Clamp(sw * 0.12f, 70f, sw - 70f);
            float defaultY = Ai.S.BallY >= 0f ? Ai.S.BallY : sh - 150f;
            float breathe = Mathf.Sin(now * 1.8f) * 4f;
            // Breathing offsets only the default y and is skipped while dragging, so the ball
            // stays under the cursor.
            float cx = Mathf.Clamp(_drag ? (Ai.S.BallX >= 0f ? Ai.S.BallX : defaultX) : defaultX, 44f, sw - 44f);
            float cy = Mathf.Clamp(_drag ? (Ai.S.BallY >= 0f ? Ai.S.BallY : defaultY) : defaultY + breathe, 44f, sh - 44f);
            float r = _drag ? 40f : _hover ? 37f : 34f;

            // auto-hide: ball slides partly off the nearest side edge when idle
            float peek = r * 1.25f * _hideK;
            // Slides toward whichever side edge is nearer; fully hidden at r = 34, this is 42.5 px
            // outward.
            if (cx < sw * 0.5f) cx -= peek; else cx += peek;

            // The hit area includes the 8 px aura around the ball.
            Rect pos = new Rect(cx - r - 8f, cy - r - 8f, (r + 8f) * 2f, (r + 8f) * 2f);
            // mouse input only when Alt is set or the cursor is visible
            bool pointerAllowed = Alt || Cursor.visible;

            if (e.type == EventType.MouseDown && e.button == 0 && pos.Contains(e.mousePosition) && pointerAllowed)
            { _drag = true; _moved = false; _grabX = e.mousePosition.x - (Ai.S.BallX >= 0f ? Ai.S.BallX : defaultX); _grabY = e.mousePosition.y - (Ai.S.BallY >= 0f ? Ai.S.BallY : defaultY); _pressX = e.mousePosition.x; _pressY = e.mousePosition.y; e.Use(); }
            else if (_drag && e.type == EventType.MouseDrag)
            {
                // Counts as a move only after more than 6 px of Manhattan distance from the press,
                // so a shaky click still opens the overlay.
                if (Mathf.Abs(e.mousePosition.x - _pressX) + Mathf.Abs(e.mousePosition.y - _pressY) > 6f) _moved = true;
                Ai.S.BallX = Mathf.Clamp(e.mousePosition.x - _grabX, 44f, sw - 44f);
                Ai.S.BallY = Mathf.Clamp(e.mousePosition.y - _grabY, 44f, sh - 44f);
                e.Use();
            }
            else if (_drag && e.type == EventType.MouseUp) { _drag = false; Ai.MarkSettings(); if (!_moved) Ai.ToggleOverlay(); e.Use(); }
            // Hover is updated on every event so that r and the hit area match the next repaint.
            _hover = !_drag && pos.Contains(e.mousePosition) && pointerAllowed;

            // effects/bubbles only on Repaint (ball position is recalculated with every event)
            if (e.type != EventType.Repaint) return;

            bool talking = now < _talkUntil || AiVoice.HasAudio;
            bool listening = AiVoice.Capturing || AiVoice.Recognizing;
            // visible again as soon as anything happens
            bool active = _drag || _hover || Alt || Ai.Busy || talking || listening || HasBubble(now);
            if (active || _idleAt <= 0f) _idleAt = now;
            // Hides only after at least 1 second idle, even when OverlayIdle is set lower.
            bool hide = Ai.S.OverlayAutoHide && !active && now - _idleAt > Mathf.Max(1f, Ai.S.OverlayIdle);
            // Moving at 5 units per second, a full slide in or out takes 0.2 s.
            _hideK = Mathf.MoveTowards(_hideK, hide ? 1f : 0f, Time.unscaledDeltaTime * 5f);
            _alpha = Mathf.Lerp(1f, 0.4f, _hideK);

            // shadow, aura, ball
            Ellipse(new Vector2(cx, cy + r * 0.92f), r * 0.95f, r * 0.36f, new Color(0f, 0f, 0f, 0.22f));
            Color aura = listening ? Theme.Danger : Theme.Accent;
            // Glow is a 0.16 base plus 0.12 ± 0.08 while talking or listening, otherwise plus 0.08
            // on hover or 0.02 at rest.
            float glow = 0.16f + ((talking || listening) ? (0.12f + 0.08f * Mathf.Sin(now * 8f)) : (_hover ? 0.08f : 0.02f));
            Circle(cx, cy, r + 8f, Skin2.With(aura, glow));
            if (listening)
            {
                // The ripple repeats every 0.625 s, growing by 14 px as it fades to zero.
                float w = Mathf.Repeat(now * 1.6f, 1f);
                Circle(cx, cy, r + 10f + w * 14f, Skin2.With(Theme.Danger, 0.28f * (1f - w)));
            }
            Circle(cx, cy, r, new Color(0f, 0f, 0f, 0.28f));
            Circle(cx, cy, r - 2f, Skin2.With(Theme.Card, 0.99f));
            // round avatar filling the inside of the ball, if any
            Texture2D aImg = AiArt.AvatarRound();
            if (aImg) { float ar = r - 4f; GUI.color = new Color(1f, 1f, 1f, _alpha); GUI.DrawTexture(new Rect(cx - ar, cy - ar, ar * 2f, ar * 2f), aImg, ScaleMode.StretchToFill, true); }
            Circle(cx - r * 0.32f, cy - r * 0.46f, r * 0.26f, new Color(1f, 1f, 1f, 0.18f));
            // The status dot shows listening before busy, busy before talking, and the ok colour
            // otherwise.
            Color dot = listening ? Theme.Danger : Ai.Busy ? Theme.Orange : talking ? Theme.Accent : Theme.Ok;
            float pulse = (Ai.Busy || listening) ? (0.6f + 0.4f * Mathf.Sin(now * 7f)) : 1f;
            Circle(cx + r * 0.64f, cy + r * 0.64f, 5.5f, new Color(0f, 0f, 0f, 0.35f));
            Circle(cx + r * 0.64f, cy + r * 0.64f, 4.5f, Skin2.With(dot, pulse));

            DrawBubbles(sw, sh, cx, cy - r, r, listening);
        }

        private static void DrawBubbles(float sw, float sh, float cx, float cyTop, float r, bool listening)
        {
            var items = new List<AiFeedItem>();
            float now = Time.unscaledTime;
            // Inserting at 0 keeps the up to 3 newest live entries in oldest-first order.
            for (int i = Ai.Feed.Count - 1; i >= 0 && items.Count < 3; i--)
            {
                var it = Ai.Feed[i];
                if (it.Kind != "text" && it.Kind != "act" && it.Kind != "error") continue;
                if (it.Life <= 0f || now - it.Born >= it.Life) continue;
                if (string.IsNullOrWhiteSpace(it.Title)) continue;
                items.Insert(0, it);
            }
            // With no entries, busy status or listening prompt, no bubble is drawn.
            if (items.Count == 0 && !Ai.Busy && !listening) return;
            AiStyles();
            // Bubble width is 30% of the screen, clamped to 180..300; for example, sw = 1920 gives
            // 300.
            float maxW = Mathf.Clamp(sw * 0.30f, 180f, 300f);
            // Bubbles go on the screen-centre side of the ball, to its right when the ball is in
            // the left half.
            bool right = cx < sw * 0.5f;
            float bx = right ? cx + r + 14f : cx - r - 14f - maxW;
            bx = Mathf.Clamp(bx, 10f, sw - maxW - 10f);
            // Bubbles stack upward from the ball's top: listening prompt first, then busy status,
            // then feed entries.
            float yBottom = cyTop;
            if (listening)
            {
                float bh = Bubble(AiVoice.Capturing ? L.T("在听…松开按键发送") : L.T("正在识别…"), bx, yBottom, maxW,
                    0.7f + 0.3f * Mathf.Sin(now * 6f), sw, right, cx, r);
                yBottom -= bh + 8f;
            }
            if (Ai.Busy)
            {
                float bh = Bubble(string.IsNullOrEmpty(Ai.Status) ? L.T("思考中…") : Ai.Status, bx, yBottom, maxW,
                    0.55f + 0.35f * Mathf.Sin(now * 5f), sw, right, cx, r);
                yBottom -= bh + 8f;
            }
            // The newest entry is drawn next to the ball and older ones above it.
            for (int k = items.Count - 1; k >= 0; k--)
            {
                var it = items[k];
                float age = now - it.Born;
                // Fades in over 0.12 s and out over the last 0.6 s; for example, Life 5 at age 4.7
                // gives 0.5.
                float a = Mathf.Clamp01((it.Life - age) / 0.6f) * Mathf.Clamp01(age / 0.12f);
                if (a <= 0.01f) continue;
                string text = (it.Kind == "act" ? (it.Ok ? "✓ " : "✕ ") : it.Kind == "error" ? "⚠ " : "") + it.Title;
                float bh = Bubble(text, bx, yBottom, maxW, a, sw, right, cx, r);
                yBottom -= bh + 8f;
            }
        }

        // draws a speech bubble; bx = preferred left side. Returns its height.
        private static float Bubble(string text, float bx, float by, float maxW, float a, float sw, bool right, float cx, float r)
        {
            var content = new GUIContent(text);
            // Width fits the text plus 22 px padding, with a minimum of 90 and a maximum of maxW.
            float w = Mathf.Min(maxW, Mathf.Max(90f, _style.CalcSize(content).x + 22f));
            // Height is capped at 170 px, so long text is clipped.
            float h = Mathf.Min(170f, _style.CalcHeight(new GUIContent(text), w - 22f) + 16f);
            // A bubble left of the ball is pushed to the right end of its maxW slot so it stays
            // next to the ball.
            float x = Mathf.Clamp(bx + (right ? 0f : maxW - w), 10f, sw - w - 10f);
            float y = Mathf.Max(8f, by - h);
            Rect rect = new Rect(x, y, w, h);
            Color was = GUI.color;
            GUI.color = Skin2.With(Theme.Card, 0.95f * a);
            Theme.RoundTo(rect, 12f);
            GUI.color = Skin2.With(Theme.Accent, 0.6f * a);
            Theme.RingTo(rect, 12f, 1.1f);
            GUI.color = Color.white;
            _style.normal.textColor = Skin2.With(Theme.Text, a);
            GUI.Label(new Rect(rect.x + 11f, rect.y + 8f, rect.width - 22f, rect.height - 16f), text, _style);
            // small leader circle toward the ball
            float tx = right ? rect.x - 2f : rect.xMax + 2f;
            // The leader dot is kept within the ball's horizontal span.
            Circle(Mathf.Clamp(tx, cx - r, cx + r), Mathf.Clamp(rect.yMax - 8f, y, rect.yMax), 4.5f,
                Skin2.With(Theme.Card, 0.95f * a));
            GUI.color = was;
            return h;
        }

        private static void AiStyles()
        {
            // The style is rebuilt only when Theme.Stamp changes, so a theme change takes effect
            // on the next draw.
            if (_style != null && _stamp == Theme.Stamp) return;
            _stamp = Theme.Stamp;
            _style = new GUIStyle(GUI.skin.label)
            {
                fontSize = Theme.Fs(12),
                wordWrap = true,
                richText = true,
                alignment = TextAnchor.UpperLeft,
                padding = new RectOffset(0, 0, 0, 0)
            };
            _style.normal.textColor = Theme.Text;
        }

        private static void Circle(float cx, float cy, float r, Color col)
        {
            Color was = GUI.color;
            // Applies the auto-hide alpha and restores GUI.color afterwards, so callers' colours
            // are untouched.
            GUI.color = new Color(col.r, col.g, col.b, col.a * _alpha);
            GUI.DrawTexture(new Rect(cx - r, cy - r, r * 2f, r * 2f), AiArt.Circle, ScaleMode.StretchToFill, true);
            GUI.color = was;
        }

        private static void Ellipse(Vector2 c, float rx, float ry, Color col)
        {
            Color was = GUI.color;
            GUI.color = new Color(col.r, col.g, col.b, col.a * _alpha);
            // Stretches the circle texture into a soft ellipse, used for the drop shadow.
            GUI.DrawTexture(new Rect(c.x - rx, c.y - ry, rx * 2f, ry * 2f), AiArt.Circle, ScaleMode.StretchToFill, true);
            GUI.color = was;
        }
    }

    // reference type box holding a text value
    internal sealed class AiBox { public string V = ""; }
}
