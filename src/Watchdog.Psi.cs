/*
 * Floats one target at a time along the aim ray. SetPsi stops any other psi state, clears
 * conflicting control and freeze flags, unlocks the panel and records the starting distance.
 * LateTick then calls the matching PsiDrive method each frame. These use PsiGoal to pick a point
 * on the aim ray, stopping short of walls, and PsiPush to steer the rigidbody there. PsiStop hands
 * the target back to navigation, gravity or normal movement.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace HostToolkit;

/* 念力控制：把目标跟着准星与滚轮浮空地飘动，按锁定键取消 */
internal static partial class Watchdog
{
    /// <summary>
    /// Inputs blocked by TickStates while psi runs, so the host's movement keys do not also act for
    /// the local player.
    /// </summary>
    private static readonly List<InputKey> _psiBlock =
    [
        InputKey.Walk, InputKey.Grab, InputKey.Sprint, InputKey.Heal, InputKey.LeanLeft, InputKey.LeanRight
    ];

    /// <summary>
    /// Returns the first psi state found; SetPsi stops all others, so there is at most one.
    /// </summary>
    private static WdState? PsiActive()
    {
        foreach (var s in _states.Values) if (s.Psi) return s;
        return null;
    }

    internal static bool PsiRunning => PsiActive() != null;
    internal static string? PsiName => PsiActive()?.Name;
    internal static float PsiDistance => PsiActive()?.PsiDist ?? 0f;

    internal static void SetPsi(WdState s, bool on)
    {
        if (!on)
        {
            PsiStop(s);
            return;
        }
        foreach (var o in _states.Values.ToList()) if (o != s && o.Psi) PsiStop(o);
        ListOpen = false;
        s.CtrlDir = false;
        s.CtrlView = false;
        s.PFreeze = false;
        s.VFreeze = false;
        s.Psi = true;
        // The starting distance is the current distance to the target, limited to 2–20 m, so a
        // target 30 m away starts at 20 m.
        s.PsiDist = Mathf.Clamp(Vector3.Distance(AimRayOrigin(), PsiPos(s)), 2f, 20f);
        Unlock();
        WatchdogMenu.Toast(Localizer.Translate("念力控制：目标跟着准星飘，滚轮调前后，按锁定键取消"));
    }

    private static Vector3 AimRayOrigin()
    {
        return AimRay(out var ray) ? ray.origin : Vector3.zero;
    }

    /// <summary>
    /// Falls back to the origin when the target is no longer a candidate.
    /// </summary>
    private static Vector3 PsiPos(WdState s) => FindCand(s.Key)?.Pos() ?? Vector3.zero;

    /// <summary>
    /// Shared hit buffer; hits beyond 16 per ray are not seen.
    /// </summary>
    private static readonly RaycastHit[] _psiHits = new RaycastHit[16];

    /* 能飘多远取决于面前有没有东西挡着，碰墙就停在墙前 */
    private static bool PsiGoal(WdState s, Transform? self, out Vector3 goal)
    {
        goal = Vector3.zero;
        if (!AimRay(out var ray)) return false;
        var wheel = Input.mouseScrollDelta.y;
        if (Mathf.Abs(wheel) > 0.01f)
        {
            // Each wheel notch moves 12 percent of the distance, clamped to 0.5–3 m, within 1.5–45
            // m overall. At 10 m a notch moves 1.2 m.
            var step = Mathf.Clamp(s.PsiDist * 0.12f, 0.5f, 3f);
            s.PsiDist = Mathf.Clamp(s.PsiDist + Mathf.Sign(wheel) * step, 1.5f, 45f);
        }
        var want = s.PsiDist;
        goal = ray.origin + ray.direction * want;

        var mask = (int)SemiFunc.LayerMaskGetVisionObstruct();
        var n = Physics.RaycastNonAlloc(ray, _psiHits, want, mask, QueryTriggerInteraction.Ignore);
        var near = float.MaxValue;
        var me = Admin.Me;
        for (int i = 0; i < n; i++)
        {
            var h = _psiHits[i];
            if (!h.collider) continue;
            var t = h.collider.transform;
            // Hits on the target itself, its root hierarchy, the host's body or tumble, and any
            // player are ignored, so only scenery and other objects stop the float.
            if (self && (t == self || t.IsChildOf(self))) continue;
            if (self && self!.parent && t.IsChildOf(self.root)) continue;
            if (me && (t.IsChildOf(me.transform) || (me.tumble && t.IsChildOf(me.tumble.transform)))) continue;
            if (h.collider.GetComponentInParent<PlayerController>() || h.collider.GetComponentInParent<PlayerAvatar>()) continue;
            if (h.distance < near) near = h.distance;
        }
        // The target stops 0.6 m before the nearest obstacle but never closer than 0.5 m to the
        // camera; a wall at 4 m gives 3.4 m.
        if (near < want) goal = ray.origin + ray.direction * Mathf.Max(0.5f, near - 0.6f);
        return true;
    }

    /// <summary>
    /// Velocity aims at six times the error, capped at 25 m/s, so a target 2 m away heads for 12
    /// m/s. It is blended frame-rate independently while spin is damped and gravity suspended for
    /// 0.2 s.
    /// </summary>
    private static void PsiPush(Rigidbody rb, Vector3 goal, PhysGrabObject? pgo)
    {
        if (!rb || rb.isKinematic) return;
        if (pgo) pgo!.OverrideZeroGravity(0.2f);
        var err = goal - rb.position;
        var want = Vector3.ClampMagnitude(err * 6f, 25f);
        rb.linearVelocity = Vector3.Lerp(rb.linearVelocity, want, 1f - Mathf.Exp(-14f * Time.deltaTime));
        rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 1f - Mathf.Exp(-10f * Time.deltaTime));
    }

    /// <summary>
    /// Disables the nav agent and the body's own physics and gravity, pushes the rigidbody, then
    /// puts the enemy transform under the body at yOffset.
    /// </summary>
    private static void PsiDrive(WdState s, Enemy en)
    {
        if (en.HasNavMeshAgent) en.NavMeshAgent.Disable(0.3f);
        var erb = en.HasRigidbody ? en.Rigidbody : null;
        if (!erb || !erb!.rb) return;
        s.Driving = true;
        if (!PsiGoal(s, en.transform.parent ? en.transform.parent : en.transform, out var goal)) return;
        erb.DeactivateFollowTargetPhysics(0.2f);
        erb.DeactivateCustomGravity(0.2f);
        erb.OverrideFollowPositionGravityDisable(0.2f);
        if (erb.followTarget) erb.followTarget.position = erb.rb.position;
        PsiPush(erb.rb, goal, erb.physGrabObject);
        en.transform.position = erb.rb.position - new Vector3(0f, erb.yOffset, 0f);
        en.SetChaseTimer();
    }

    private static void PsiDriveValuable(WdState s)
    {
        var pgo = s.Val ? s.Val!.physGrabObject : null;
        if (!pgo || !pgo!.rb) return;
        if (!PsiGoal(s, pgo.transform, out var goal)) return;
        pgo.OverrideIndestructible(0.3f);
        PsiPush(pgo.rb, goal, pgo);
    }

    /// <summary>
    /// The player must be tumbling to be moved; the tumble is requested again at most every 0.2 s
    /// until it starts.
    /// </summary>
    private static void PsiDrivePlayer(WdState s)
    {
        var p = PlayerBySid(s.Key[2..]);
        if (!p || p!.deadSet || !p.tumble) return;
        p.tumble.OverrideTumbleHold(1f);
        if (!p.tumble.isTumbling && Time.time >= s.PsiNextTumble)
        {
            s.PsiNextTumble = Time.time + 0.2f;
            p.tumble.TumbleSet(true, false, false);
        }
        var pgo = p.tumble.physGrabObject;
        if (!pgo || !pgo.rb || !p.isTumbling) return;
        if (PsiGoal(s, p.tumble.transform, out var goal)) PsiPush(pgo.rb, goal, pgo);
    }

    /// <summary>
    /// Clears Psi before restoring. Enemies lose their velocity and hand back to the nav agent,
    /// valuables get gravity back, and players stop tumbling unless a freeze or another Admin
    /// effect on the same sid still needs it.
    /// </summary>
    internal static void PsiStop(WdState s)
    {
        if (!s.Psi) return;
        s.Psi = false;
        if (s.Kind == WdKind.Enemy && s.Enemy && s.Enemy!.Enemy is { } en && en)
        {
            if (en.HasRigidbody && en.Rigidbody.rb)
            {
                en.Rigidbody.rb.linearVelocity = Vector3.zero;
                if (en.Rigidbody.followTarget) en.Rigidbody.followTarget.position = en.Rigidbody.rb.position;
            }
            EndDrive(s, en);
        }
        else if (s.Kind == WdKind.Valuable && s.Val && s.Val!.physGrabObject)
        {
            s.Val.physGrabObject.OverrideZeroGravity(0f);
        }
        else if (s.Kind == WdKind.Player)
        {
            var p = PlayerBySid(s.Key[2..]);
            var sid = s.Key[2..];
            if (p && p!.tumble && !Admin.TumbleLoop.Contains(sid) && !Admin.PinFront.Contains(sid)
                && !Admin.FxTranq.Contains(sid) && !Admin.FxRoll.Contains(sid) && !Admin.FxZap.Contains(sid)
                && !s.PFreeze)
            {
                p.tumble.tumbleOverrideTimer = 0f;
                p.tumble.TumbleSet(false, false, false);
            }
        }
    }
}
