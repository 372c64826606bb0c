/*
 * Fires weapon shots from the crosshair. Tick reads the fire key, enforces a per-weapon cooldown
 * and the permission check, then hands off to Act.FireWeapon. FireAt casts one ray per pellet
 * through Shoot, which applies Hit or the cannon Blast only when damage is wanted. The resulting
 * [kind, muzzle, end points…] array is drawn locally by ShowRemote and, from the side that
 * computes hits, forwarded as an "fx" command to other modded players, who draw it through the
 * same ShowRemote. Tracers are short-lived spheres kept in _traces and destroyed by Tick once they
 * expire.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.Rendering;

namespace HostToolkit
{
    /// <summary>
    /// 发射子弹：按发射键从准星处打出所选武器的一发。命中和伤害只在房主（或单机）算，
    /// 其余装了模组的人经 fx 命令只看弹道。
    /// </summary>
    internal static class Fire
    {
        // 编号即 Self.FireKind / Fun.GunKind：0–6 枪，7–9 法杖，10–11 推车炮
        internal static readonly string[] Names = { "手枪", "左轮手枪", "霰弹枪", "麻醉枪", "电击弩", "脉冲手枪", "光子爆能枪", "零重力法杖", "虚空法杖", "翻滚法杖", "加农炮", "激光炮" };
        // 道具预制体路径里的关键字（去空格、不分大小写），和 Names 一一对应
        static readonly string[] ItemKeys = { "GunHandgun", "GunRevolver", "GunShotgun", "GunTranq", "GunStun", "GunShockwave", "GunLaser", "StaffZeroGravity", "StaffVoid", "StaffTorque", "CartCannon", "CartLaser" };
        /// <summary>
        /// Per-kind damage, parallel to Names; a zero means the kind only applies its effect (zero
        /// gravity, torque, cannon blast) and deals no direct damage.
        /// </summary>
        static readonly int[] Damage = { 20, 50, 10, 5, 10, 10, 40, 0, 30, 0, 0, 25 };
        /// <summary>
        /// Lazily found item per kind; a lookup that finds nothing stays null and is retried on the
        /// next call.
        /// </summary>
        static readonly Item[] _items = new Item[12];
        static readonly Material[] _mats = new Material[12];
        /// <summary>
        /// Shared hit buffer, so at most 32 hits per ray are seen and the contents are valid only
        /// until the next Shoot.
        /// </summary>
        static readonly RaycastHit[] _hits = new RaycastHit[32];
        static readonly List<(GameObject Go, float Until)> _traces = new();
        static float _next;

        internal static bool IsStaff(int kind) => kind >= 7 && kind <= 9;
        // 子弹在准星前方这么远出膛，不会打到自己；附身体从枪口发射时先减掉它
        internal static Vector3 MuzzleOffset(Vector3 dir) => dir.normalized * 0.5f;
        /// <summary>
        /// Remote fire is accepted only from senders whose role is CoOwner or higher.
        /// </summary>
        internal static bool AllowFrom(string sid) => Net.RoleOf(sid) >= Role.CoOwner;

        internal static Item FindItem(int kind)
        {
            if (kind < 0 || kind >= Names.Length) return null;
            if (!_items[kind])
                _items[kind] = Admin.Items().FirstOrDefault(it => it.prefab != null &&
                    it.prefab.ResourcePath.Replace(" ", "").IndexOf(ItemKeys[kind], StringComparison.OrdinalIgnoreCase) >= 0);
            return _items[kind];
        }

        // 发射键：按下打一发，按住按武器的间隔连发；看门狗占用同一个键时让给它
        internal static void Tick()
        {
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = _traces.Count - 1; i >= 0; i--)
                if (Time.time >= _traces[i].Until) { if (_traces[i].Go) UnityEngine.Object.Destroy(_traces[i].Go); _traces.RemoveAt(i); }
            var k = Plugin.FireKey.Value;
            // GetKey rather than GetKeyDown, so holding the key fires again each time the cooldown
            // in _next runs out.
            if (k == KeyCode.None || !Input.GetKey(k) || Time.time < _next || Fun.Typing() || Watchdog.Claims(k)) return;
            var me = Admin.Me;
            if (!me || me.deadSet || !SemiFunc.LevelGenDone() || !Watchdog.AimRay(out var ray)) return;
            // The no-permission toast appears only on the frame the key goes down, so holding the
            // key does not repeat it.
            if (!Self.Active) { if (Input.GetKeyDown(k)) Ui.Toast(L.F("{0}：没有权限", L.T("发射武器子弹"))); return; }
            int kind = Mathf.Clamp(Self.FireKind, 0, Names.Length - 1);
            // Cooldown is 0.6 s for staffs, 0.8 s for the cannon (10) and 0.15 s for everything
            // else, including the laser cannon.
            _next = Time.time + (IsStaff(kind) ? 0.6f : kind == 10 ? 0.8f : 0.15f);
            Act.FireWeapon(kind, ray.origin, ray.direction);
        }

        /// <summary>
        /// asRemote = 只画弹道（房客本机先看到，真正的命中由房主算）。房主打完把弹道发给其他装了模组的人。
        /// </summary>
        internal static void FireAt(int kind, Vector3 origin, Vector3 dir, PlayerAvatar shooter, bool asRemote)
        {
            if (kind < 0 || kind >= Names.Length || dir.sqrMagnitude < 1e-6f) return;
            dir.Normalize();
            Vector3 from = origin + MuzzleOffset(dir);
            // Payload layout read by ShowRemote: index 0 is the kind, 1 the muzzle point, and 2
            // onward one end point per ray.
            var fx = new List<object> { kind, from };
            // 霰弹枪一次八颗，略微散开
            for (int i = 0, n = kind == 2 ? 8 : 1; i < n; i++)
                fx.Add(Shoot(kind, from, n == 1 ? dir : (dir + UnityEngine.Random.insideUnitSphere * 0.08f).normalized, shooter, !asRemote));
            var data = fx.ToArray();
            ShowRemote(data);
            // Remote copies and single player stop here; only a room participant that computed the
            // hits relays the tracer.
            if (asRemote || !Net.InRoom) return;
            var own = shooter ? Net.PlayerOf(shooter) : null;
            foreach (var pl in PhotonNetwork.PlayerListOthers)
                if (pl != own && Net.HasMod(pl)) Net.SendCmd(pl, "fx", data);
        }

        // 一条射线：跳过自己、附身体和零重力球；激光炮穿透，其余停在第一个命中处。返回弹道终点。
        static Vector3 Shoot(int kind, Vector3 from, Vector3 d, PlayerAvatar shooter, bool hurt)
        {
            int mask = (int)SemiFunc.LayerMaskGetVisionObstruct() | LayerMask.GetMask("Default", "PhysGrabObject", "Player", "Enemy");
            int n = Physics.RaycastNonAlloc(new Ray(from, d), _hits, 200f, mask, QueryTriggerInteraction.Ignore);
            // RaycastNonAlloc returns hits in no set order, so the first n are sorted
            // nearest-first before deciding where the shot stops.
            Array.Sort(_hits, 0, n, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));
            // With no accepted hit the tracer ends 200 m out, which is also where a cannon blast
            // lands.
            Vector3 end = from + d * 200f;
            for (int i = 0; i < n; i++)
            {
                var col = _hits[i].collider;
                if (!col) continue;
                var pgo = col.GetComponentInParent<PhysGrabObject>();
                if (pgo && (Fun.IsBody(pgo) || World.IsHelperOrb(pgo))) continue;
                var pa = col.GetComponentInParent<PlayerAvatar>();
                var tb = pgo ? pgo.GetComponent<PlayerTumble>() : null;
                // A tumbling player is reached through the PlayerTumble on the grabbed object.
                if (!pa && tb) pa = tb.playerAvatar;
                // Skips the shooter's own avatar and, for a local shooter, any collider under a
                // PlayerController, so a shot never hits whoever fired it.
                if (shooter && (pa == shooter || (shooter.isLocal && col.GetComponentInParent<PlayerController>()))) continue;
                end = _hits[i].point;
                if (hurt) Hit(kind, d, shooter, pa, col.GetComponentInParent<EnemyParent>(), pgo);
                // Only the laser cannon (11) keeps going and hits everything along the ray; its
                // tracer ends at the last accepted hit.
                if (kind != 11) break;
            }
            // The cannon explodes at the end point whether or not anything was hit.
            if (hurt && kind == 10) Blast(end, shooter);
            return end;
        }

        static void Hit(int kind, Vector3 d, PlayerAvatar shooter, PlayerAvatar pa, EnemyParent ep, PhysGrabObject pgo)
        {
            var en = ep ? ep.Enemy : null;
            // A dead, healthless or protected player target ends the hit with no effect at all.
            if (pa && (pa.deadSet || !pa.playerHealth || Fun.ShouldBlockHurt(shooter, pa))) return;
            if (en && en.HasHealth && Damage[kind] > 0) en.Health.Hurt(Damage[kind], d);
            // The tranquiliser (3) freezes for 4 s and the stun crossbow (4) for 2 s.
            if (en && (kind == 3 || kind == 4)) en.Freeze(kind == 3 ? 4f : 2f);
            // Push and spin on an enemy go to the enemy's own rigidbody object rather than the
            // collider's grab object.
            if (en && en.HasRigidbody) pgo = en.Rigidbody.physGrabObject;
            if (pa)
            {
                if (Damage[kind] > 0) pa.playerHealth.Hurt(Damage[kind], true, -1, false);
                // 麻醉、电击、冲击、零重力、翻滚都会把人打倒
                if (pa.tumble && kind >= 3 && kind != 6 && kind != 8 && kind < 10) { pa.tumble.TumbleRequest(true, false); pgo = pa.tumble.physGrabObject; }
            }
            if (!pgo || !pgo.rb) return;
            // The pulse pistol (5) adds 8 along the shot to the velocity, the zero-gravity staff
            // (7) calls OverrideZeroGravity with 10, and the torque staff (9) spins the object
            // about a horizontal axis perpendicular to the shot.
            if (kind == 5) pgo.rb.linearVelocity += d * 8f;
            else if (kind == 7) pgo.OverrideZeroGravity(10f);
            else if (kind == 9) pgo.rb.angularVelocity = Vector3.Cross(Vector3.up, d) * 15f;
        }

        // 加农炮：落点 4 米内的怪物和玩家（开炮的人除外）受伤，玩家被炸倒
        static void Blast(Vector3 at, PlayerAvatar shooter)
        {
            if (EnemyDirector.instance)
                foreach (var ep in EnemyDirector.instance.enemiesSpawned)
                    if (ep && ep.Enemy && ep.Enemy.HasHealth && (ep.Enemy.transform.position - at).sqrMagnitude < 16f)
                        ep.Enemy.Health.Hurt(60, ep.Enemy.transform.position - at);
            foreach (var p in Admin.Players())
            {
                // Players within 4 m, other than the shooter and anyone protected, take 40 damage
                // and are tripped.
                if (!p || p == shooter || p.deadSet || !p.playerHealth || (p.transform.position - at).sqrMagnitude >= 16f || Fun.ShouldBlockHurt(shooter, p)) continue;
                p.playerHealth.Hurt(40, true, -1, false);
                if (p.tumble) p.tumble.TumbleRequest(true, false);
            }
        }

        /// <summary>画弹道：[编号, 出膛点, 终点…]（fx 命令也走这里）</summary>
        internal static void ShowRemote(object[] a)
        {
            // Malformed payloads or unknown kinds arriving over the network are dropped silently.
            if (a == null || a.Length < 3 || a[0] is not int kind || kind < 0 || kind >= Names.Length || a[1] is not Vector3 from) return;
            // The loop stops at index 11, so at most ten rays per message are drawn, enough for
            // eight shotgun pellets; zero-length rays are skipped.
            for (int i = 2; i < a.Length && i < 12; i++)
                if (a[i] is Vector3 to && to != from) Trace(kind, from, to);
        }

        static void Trace(int kind, Vector3 a, Vector3 b)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            var col = go.GetComponent<Collider>();
            // The collider is removed so tracers never block raycasts or collide with anything.
            if (col) UnityEngine.Object.Destroy(col);
            go.hideFlags = HideFlags.HideAndDontSave;
            float w = kind >= 10 || IsStaff(kind) ? 0.15f : 0.04f;
            go.transform.position = (a + b) * 0.5f;
            go.transform.rotation = Quaternion.LookRotation(b - a);
            // A unit sphere centred between the points, turned toward b and stretched along its
            // local z by the segment length, spans exactly from a to b.
            go.transform.localScale = new Vector3(w, w, (b - a).magnitude);
            var r = go.GetComponent<Renderer>();
            if (r)
            {
                // One material per kind, created on first use with hue kind/12, so each weapon's
                // tracer has its own colour; without the shader the renderer keeps its default
                // material.
                if (!_mats[kind]) { var sh = Shader.Find("Sprites/Default"); if (sh) _mats[kind] = new Material(sh) { hideFlags = HideFlags.HideAndDontSave, color = Color.HSVToRGB(kind / 12f, 0.7f, 1f) }; }
                if (_mats[kind]) r.material = _mats[kind];
                r.shadowCastingMode = ShadowCastingMode.Off;
            }
            // Tracers last 0.12 s before Tick removes them.
            _traces.Add((go, Time.time + 0.12f));
        }
    }
}
