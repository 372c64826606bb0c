/*
 * Routes admin actions either straight to the local Admin, Net and Sync helpers or, when this
 * client is not the room master, as a Photon custom event addressed only to the master client. On
 * the master, OnEvent and OnFunEvent take those events and check that the sender's two identity
 * sources agree and that its role is at least Shared. Exec then dispatches by opcode, re-checking
 * per-target permission and reading every argument through the S/B/I/V readers. ReplyTo holds the
 * requesting Player only while one Exec call runs. ActLog keeps a capped, de-duplicated in-memory
 * record fed by Send on the requesting side and by OnEvent on the master, and Broadcast relays
 * master-side entries to the other clients.
 */
using System;
using System.Linq;
using UnityEngine;
using Photon.Pun;
using Photon.Realtime;
using ExitGames.Client.Photon;

namespace HostToolkit
{
    /// 玩家的「行动请求」通道。
    ///
    /// 背景：Photon 房间里只有房主(MasterClient)的权限最高，很多操作只有房主能直接执行。
    ///
    /// 所以这里不能自己动手；改成「发给房主，让房主代为执行」。
    /// 用房间自定义事件做管道：想要什么就往房主发一条带操作码的消息，
    /// 房主这边收到后确认该玩家至少是 vip(H2) 才真正执行。
    ///
    /// 同一套逻辑既是「客户端」也是「主机」，本地执行走同一个 Admin 入口。
    internal static class Act
    {
        /// <summary>
        /// Set in OnEvent just before Exec and cleared in its finally block, so it is null outside
        /// a request; only code running synchronously inside Exec sees the requester here.
        /// </summary>
        internal static Player ReplyTo;
        /// <summary>
        /// Payload is a two-element array [opcode string, argument array]; OnEvent ignores every
        /// other event code.
        /// </summary>
        public const byte EvReq = 148;          // 裸房间管道（权限/房间；动画）
        /// <summary>
        /// Payload is the flat twelve-field array built by SendFun and read back by Fun.OnRemote
        /// after OnFunEvent has checked the sender.
        /// </summary>
        public const byte EvFun = 151;          // 瞬时类（发射/近战/炸弹）

        // 房主本机执行即时生效，不绕一圈服务器。
        private static bool Local => !Net.Multiplayer || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// Sends the opcode and its arguments reliably to the master client alone, so no other
        /// client receives the request.
        /// </summary>
        private static void Send(string op, params object[] a)
        {
            // Outside a room or without a master the request is dropped silently, and it is then
            // also not written to the log.
            if (!Net.InRoom || PhotonNetwork.MasterClient == null) return;
            PhotonNetwork.RaiseEvent(EvReq, new object[] { op, a },
                new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                SendOptions.SendReliable);
            // The requester logs its own request locally; the master logs it separately when it
            // arrives in OnEvent.
            ActLog.Note(op);
        }

        /// 我能不能动这个目标。
        public static bool CanTarget(PlayerAvatar p)
        {
            // Unity's overloaded bool rejects null and destroyed avatars before isLocal is read.
            if (!p) return false;
            // Offline every target is allowed, and in multiplayer so is the local player's own
            // avatar.
            if (!Net.Multiplayer || p.isLocal) return true;   // 自己永远可以
            // Otherwise the decision is Net.CanTarget on the caller's sid against the target's
            // sid.
            return Net.CanTarget(Net.MySid, Net.SidOf(p));
        }

        /// <summary>
        /// Same rule as CanTarget but keyed by sid only, for callers such as Ban that may have no
        /// avatar.
        /// </summary>
        public static bool CanTargetSid(string sid)
            => !Net.Multiplayer || Net.CanTarget(Net.MySid, sid);

        /// 互换：把自己和目标位置对调。
        public static void SendSwap(string key, Vector3 myPos)
            => Send("swap", key ?? "", myPos);

        // -------------------------------------------------------------------
        // 玩家
        // -------------------------------------------------------------------

        public static void Teleport(PlayerAvatar p, Vector3 pos)
        {
            if (!CanTarget(p)) return;
            // A non-master moving itself teleports locally without a round trip to the master.
            if (!Local && p.isLocal) { Admin.TeleportSelf(pos); return; }      // 自己直接走
            if (Local) Admin.Teleport(p, pos);
            else Send("tp", Net.SidOf(p), pos);
        }

        /// <summary>
        /// Kill goes through PlayerOp, so it is gated by target permission, not by revive
        /// permission.
        /// </summary>
        public static void Kill(PlayerAvatar p)
            => PlayerOp("kill", p, Admin.Kill);

        /// 复活/回血：房主本人永远可以。
        public static bool CanAid(PlayerAvatar p)
        {
            if (!p) return false;
            if (!Net.Multiplayer || p.isLocal) return true;
            // Uses the revive permission rather than the target permission, so a caller may be
            // allowed to revive or heal someone it cannot kill or kick.
            return Net.CanRevive(Net.MySid, Net.SidOf(p));
        }

        public static void Revive(PlayerAvatar p)
        {
            // In multiplayer, reviving yourself is ignored unless Net.OwnerCanAct is set; other
            // targets fall through to AidOp.
            if (p && p.isLocal && Net.Multiplayer && !Net.OwnerCanAct) return;
            AidOp("revive", p, Admin.Revive);
        }
        public static void Heal(PlayerAvatar p)
        {
            // Healing yourself always runs locally, whatever your role or master status, and sends
            // nothing.
            if (p && p.isLocal) { Admin.HealFull(p); return; }           // 自己回血，不发网络
            AidOp("heal", p, Admin.HealFull);
        }
        /// <summary>
        /// Shared by Revive and Heal: checks CanAid, then runs fn directly on the master or
        /// offline, or sends the target's sid otherwise.
        /// </summary>
        private static void AidOp(string op, PlayerAvatar p, Action<PlayerAvatar> fn)
        {
            if (!CanAid(p)) return;
            if (Local) fn(p);
            else Send(op, Net.SidOf(p));
        }

        /// <summary>
        /// Same pattern as AidOp but gated by CanTarget.
        /// </summary>
        private static void PlayerOp(string op, PlayerAvatar p, Action<PlayerAvatar> fn)
        {
            if (!CanTarget(p)) return;
            if (Local) fn(p);
            else Send(op, Net.SidOf(p));
        }

        /// <summary>
        /// set is an index resolved by Admin.SetAt; on the remote path the master only accepts set
        /// values 0 to 11, excluding 7.
        /// </summary>
        public static void SetFlag(int set, PlayerAvatar p, bool on)
        {
            if (!CanTarget(p)) return;
            // The local path passes null as actor, while Exec passes the requester's sid.
            if (Local) Admin.SetFlag(Admin.SetAt(set), p, on, null);
            else Send("flag", set, Net.SidOf(p), on);
        }

        public static void Screamer(PlayerAvatar p, bool on)
        {
            if (!CanTarget(p)) return;
            if (Local) { if (on) Admin.ScreamerOn(p); else Admin.ScreamerOff(p); }
            else Send("scream", Net.SidOf(p), on);
        }
        // 命中类：本机直接命中；非房主时再请房主执行
        public static void FireWeapon(int kind, Vector3 origin, Vector3 dir)
        {
            // On the master or offline the shot is fired once, with the last argument false.
            if (Local) { Fire.FireAt(kind, origin, dir, Admin.Me, false); return; }
            // A non-master first fires locally with the last argument true, then asks the master
            // to fire the same shot with false, attributed to the sender.
            Fire.FireAt(kind, origin, dir, Admin.Me, true);
            Send("fire", kind, origin, dir);
        }

        // -------------------------------------------------------------------
        // 踢 / 封
        // -------------------------------------------------------------------

        public static void Kick(PlayerAvatar p)
        {
            var pl = Net.PlayerOf(p);
            // Resolves the Photon Player first; the local player is never kicked, and neither is a
            // target without permission.
            if (pl == null || pl.IsLocal || !CanTarget(p)) return;
            if (Local) Net.Kick(pl);
            else Send("kick", Net.SidOf(p));
            // This toast appears both after a direct kick and after only sending the request.
            Ui.Toast(L.F("已踢出 {0}", p.playerName));
        }

        public static void Ban(string sid, string name)
        {
            if (string.IsNullOrEmpty(sid) || !CanTargetSid(sid)) return;
            // A ban aimed at your own sid is ignored even when permission would allow it.
            if (sid == Net.MySid) return;   // 别封自己
            if (Local) Net.BanAny(sid, name);
            else { Send("ban", sid, name ?? "?"); Ui.Toast(L.F("已永久封禁 {0}", name)); }
        }

        // -------------------------------------------------------------------
        // 全局开关：自己先生效，同步发给每个人。
        // -------------------------------------------------------------------

        public static void Global(int bit, bool on)
        {
            // ZeroG and InfEnergy also set the local Self flags at once, so the caller gets the
            // effect before the master's shared flag arrives.
            if (bit == Sync.ZeroG) Self.ZeroG = on;
            else if (bit == Sync.InfEnergy) Self.InfEnergy = on;
            if (Local) Sync.SetFlag(bit, on);
            else Send("g", bit, on);
        }

        /// 锁 / 解锁卡车。
        public static void TruckLock(bool on)
        {
            // The toast below is shown on both paths, including when the lock was only requested.
            if (Local) Net.SetTruckLocked(on);
            else Send("truck", on);
            Ui.Toast(on ? L.T("卡车已锁定") : L.T("卡车已解锁"));
        }

        public static void RoomOpen(bool open)
        {
            if (Local) Ui.SetRoomOpen(open);
            else Send("room", open);
        }

        // -------------------------------------------------------------------
        // 关卡
        // -------------------------------------------------------------------

        public static void NextLevel() { if (Local) { if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); } else Send("next"); }

        /// 换关。
        public static void GotoLevel(string levelName, int number)
        {
            // Lvl.GoByName returns an error text, empty on success, which ToastResult shows only
            // when present.
            if (Local) ToastResult(Lvl.GoByName(levelName, number));
            else Send("lvl", levelName, number);
        }
        public static void ReloadLevel(int number)
        {
            if (Local) ToastResult(Lvl.Reload(number));
            else Send("lvlre", number);
        }

        private static void ToastResult(string err)
        {
            // Null or empty means success, so nothing is shown.
            if (!string.IsNullOrEmpty(err)) Ui.Toast(err);
        }

        /// 秒杀/复活敌人；网络上由房主执行。
        public static void KillAllEnemies()
        {
            // The count returned by Admin is shown in the toast, e.g. "秒杀了 3 只怪" when three
            // enemies were killed.
            if (Local) Ui.Toast(L.F("秒杀了 {0} 只怪", Admin.KillAllEnemies()));
            else Send("killall");
        }

        public static void ReviveEnemies()
        {
            if (Local) Ui.Toast(L.F("复活了 {0} 只怪", Admin.ReviveEnemies()));
            else Send("reviveall");
        }

        /// 激活提交点。
        public static void ActivateExtraction(ExtractionPoint ep)
        {
            // Has no master path: after Admin.CanActivateExtraction agrees, the point is clicked
            // directly on this client.
            if (!Admin.CanActivateExtraction(ep))
            {
                Ui.Toast(L.T("现在不能激活这个提交点（同一时间只能激活一个）"));
                return;
            }
            ep.OnClick();
        }

        public static void CloseExtraction(int idx)
        {
            if (Local) Admin.CloseExtraction(idx);
            else Send("extClose", idx);
        }

        public static void FinishExtraction(int idx)
        {
            if (Local) Admin.FinishExtraction(idx);
            else Send("extDone", idx);
        }

        // -------------------------------------------------------------------
        // 生成类操作（房主执行）
        // -------------------------------------------------------------------

        public static void SpawnEnemy(EnemySetup s, Vector3 pos)
        {
            // Requests carry the setup's name rather than the object; Exec searches
            // Admin.AllEnemySetups for the same name, so an unmatched name spawns nothing.
            if (!s) return;
            if (Local) Admin.SpawnEnemy(s, pos);
            else Send("spawnE", s.name, pos);
        }

        public static void SpawnValuable(PrefabRef r, Vector3 pos)
        {
            if (r == null) return;
            // Identified over the network by ResourcePath, which the master matches against
            // Admin.ValuablePrefabs.
            if (Local) Admin.SpawnValuable(r, pos);
            else Send("spawnV", r.ResourcePath, pos);
        }

        public static void SpawnItem(Item it, Vector3 pos)
        {
            if (!it) return;
            if (Local) Admin.SpawnItem(it, pos);
            else Send("spawnI", it.name, pos);
        }

        public static void SpawnToken(int rarity, Vector3 pos)
        {
            // The rarity is forwarded unchecked; Exec passes it straight to Admin.SpawnTokenBox as
            // well.
            if (Local) Admin.SpawnTokenBox(rarity, pos);
            else Send("spawnT", rarity, pos);
        }

        public static void Upgrade(string shortName, int amount)
        {
            // Empty names and zero amounts are dropped. The request always names the caller's own
            // sid, and Exec refuses any upgrade whose sid differs from the requester.
            if (string.IsNullOrEmpty(shortName) || amount == 0) return;
            if (Local) Admin.ApplyUpgrade(Net.MySid, shortName, amount);
            else Send("upg", Net.MySid, shortName, amount);
        }

        public static void SetMoney(int amount)
        {
            if (Local) Admin.SetMoney(amount);
            else Send("money", amount);
        }

        // -------------------------------------------------------------------
        // 物体 / 怪物
        // -------------------------------------------------------------------

        // 找不到或没有同步视图的对象返回 0，调用方就什么都不发。
        private static int ViewOf(PhysGrabObject p)
            => !p || !p.photonView ? 0 : p.photonView.ViewID;

        /// <summary>
        /// Enemies are addressed by the PhotonView ID of their inner Enemy; a missing parent, enemy
        /// or view gives 0.
        /// </summary>
        private static int ViewOf(EnemyParent ep)
            => !ep || !ep.Enemy || !ep.Enemy.PhotonView ? 0 : ep.Enemy.PhotonView.ViewID;

        public static void MoveObject(PhysGrabObject p, Vector3 pos)
        {
            // Objects cross the network only as view IDs; an object without one is acted on only
            // when this client runs the action locally.
            if (Local) Admin.MoveObject(p, pos);
            else if (ViewOf(p) != 0) Send("omove", ViewOf(p), pos);
        }

        public static void DestroyObject(PhysGrabObject p)
        {
            if (Local) Admin.DestroyObject(p);
            else if (ViewOf(p) != 0) Send("odestroy", ViewOf(p));
        }

        public static void MoveEnemy(EnemyParent ep, Vector3 pos) => EnemyOp("emove", ep, pos);
        /// <summary>
        /// Kill and Remove send Vector3.zero as a position that RunEnemy does not read for those
        /// opcodes.
        /// </summary>
        public static void KillEnemy(EnemyParent ep)             => EnemyOp("ekill", ep, Vector3.zero);
        public static void RemoveEnemy(EnemyParent ep)            => EnemyOp("eremove", ep, Vector3.zero);

        private static void EnemyOp(string op, EnemyParent ep, Vector3 pos)
        {
            if (!ep) return;
            // The same opcode string is used for local dispatch and as the network opcode, so
            // RunEnemy and Exec must agree on the names.
            if (Local) RunEnemy(op, ep, pos);
            else if (ViewOf(ep) != 0) Send(op, ViewOf(ep), pos);
        }

        private static void RunEnemy(string op, EnemyParent ep, Vector3 pos)
        {
            // Any opcode other than the three handled here does nothing.
            switch (op)
            {
                case "emove": Admin.MoveEnemy(ep, pos); break;
                case "ekill": Admin.KillEnemy(ep); break;
                case "eremove": Admin.RemoveEnemy(ep); break;
            }
        }

        /// <summary>
        /// Null strings are replaced by empty ones so the receiver always gets twelve fields in a
        /// fixed order.
        /// </summary>
        internal static void SendFun(int flags, Vector3 o, Vector3 d, int edges, float rr, float vr,
            int gk, string pullKey, string meleeName, string throwName, Vector3 myPos, Vector3 myVel,
            bool reliable)
        {
            if (!Net.InRoom || PhotonNetwork.MasterClient == null) return;
            // Sent reliably when edges is non-zero or reliable is requested, otherwise unreliably.
            PhotonNetwork.RaiseEvent(EvFun, new object[] { flags, o, d, edges, rr, vr,
                    gk, pullKey ?? "", meleeName ?? "", throwName ?? "", myPos, myVel },
                new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                edges != 0 || reliable ? SendOptions.SendReliable : SendOptions.SendUnreliable);
            // Flushes the outgoing queue at once instead of waiting for the next network tick; any
            // exception from the flush is ignored.
            try { PhotonNetwork.SendAllOutgoingCommands(); } catch { }
        }

        /// 房主处理发射请求。
        internal static void OnFunEvent(EventData ev)
        {
            // Only the master handles these events, and requests from the local player itself are
            // ignored.
            if (!Net.InRoom || !PhotonNetwork.IsMasterClient) return;
            var from = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender);
            if (from == null || from.IsLocal) return;
            // 发送方身份的两个来源必须一致
            var fsid = Net.SidOf(from);
            var fromAvatar = Net.AvatarOf(from);
            // Unlike OnEvent, an empty sid from Net.SidOf falls back to the avatar's steamID.
            if (string.IsNullOrEmpty(fsid) && fromAvatar) fsid = fromAvatar.steamID;
            // Example: SidOf "A" with avatar id "B" is dropped; SidOf empty with avatar id "B"
            // gives fsid "B" and continues; both empty is dropped.
            if (string.IsNullOrEmpty(fsid) || (fromAvatar && !string.IsNullOrEmpty(fromAvatar.steamID) && fromAvatar.steamID != fsid)) return;
            // Requests below Shared are dropped before the payload is read.
            if (Net.RoleOf(fsid) < Role.Shared) return;     // H2 起；纯玩家来的请求直接丢掉
            // The raw array is passed on together with the checked sid; Fun.OnRemote reads the
            // fields.
            if (!(ev.CustomData is object[] a)) return;
            Fun.OnRemote(fsid, a);
        }

        // -------------------------------------------------------------------
        // 主机侧处理（远端发来请求）
        // -------------------------------------------------------------------

        public static void OnEvent(EventData ev)
        {
            // Shares the event callback with other codes, so anything but EvReq returns at once.
            if (ev.Code != EvReq) return;
            if (!Net.InRoom || !PhotonNetwork.IsMasterClient) return;

            var from = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender);
            if (from == null || from.IsLocal) return;

            // 发送方身份的两个来源必须一致
            var sid = Net.SidOf(from);
            var av = Net.AvatarOf(from);
            // No avatar fallback here: an empty sid from Net.SidOf drops the request.
            if (string.IsNullOrEmpty(sid) || (av && !string.IsNullOrEmpty(av.steamID) && av.steamID != sid)) return;
            if (Net.RoleOf(sid) < Role.Shared) return;     // H2 起；纯玩家来的请求直接丢掉

            var a = ev.CustomData as object[];
            // Shape limits: 2 to 4 elements, the first a string of at most 16 characters. Example:
            // ["tp", [sid, pos]] passes, while ["tp"] or a 20-character opcode is dropped.
            if (a == null || a.Length < 2 || a.Length > 4 || !(a[0] is string opName) || opName.Length > 16) return;
            // A missing or non-array second element becomes an empty argument list, which every
            // reader below turns into defaults.
            var o = a[1] as object[] ?? new object[0];
            // More than eight arguments rejects the whole request.
            if (o.Length > 8) return;

            if (Net.RoleOf(sid) >= Role.Shared)
            {
                // The avatar's name is preferred, with the Photon nickname as fallback when no
                // avatar exists.
                var nm = av ? av.playerName : from.NickName;
                // Logged and broadcast before Exec runs, so a request that Exec later refuses
                // still appears in the log.
                ActLog.Add(sid, nm, opName);
                ActLog.Broadcast(sid, nm, opName);
            }

            ReplyTo = from;
            // An exception from one request is only logged as a warning and does not leave the
            // event handler; finally always clears ReplyTo.
            try { Exec(sid, opName, o); }
            catch (Exception e) { Plugin.Log.LogWarning("[HostToolkit] 执行请求 " + opName + " 出错: " + e.Message); }
            finally { ReplyTo = null; }
        }

        // 每个操作做参数校验，远端字段不可控
        private static string S(object[] a, int i) => i < a.Length ? a[i] as string : null;
        /// <summary>
        /// True only when the slot holds an actual bool true; out of range or any other type reads
        /// as false.
        /// </summary>
        private static bool B(object[] a, int i) => i < a.Length && a[i] is bool v && v;
        /// <summary>
        /// Out of range or non-int values read as 0.
        /// </summary>
        private static int I(object[] a, int i) => i < a.Length && a[i] is int v ? v : 0;
        private static Vector3 V(object[] a, int i)
        {
            // Out of range or non-Vector3 values become the zero vector.
            var v = i < a.Length && a[i] is Vector3 x ? x : Vector3.zero;
            // Any NaN component, or any component beyond ±10000, also yields zero: (5, NaN, 0) and
            // (20000, 0, 0) both become (0, 0, 0).
            return float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z)
                || Mathf.Abs(v.x) > 10000 || Mathf.Abs(v.y) > 10000 || Mathf.Abs(v.z) > 10000
                ? Vector3.zero : v;
        }

        /// <summary>
        /// Checks permission of the requester against the sid before searching, then returns the
        /// first avatar with that sid, or null when denied or not found.
        /// </summary>
        private static PlayerAvatar Target(string actor, string sid)
        {
            if (string.IsNullOrEmpty(sid) || !Net.CanTarget(actor, sid)) return null;
            return Admin.Players().FirstOrDefault(p => Net.SidOf(p) == sid);
        }

        /// 复活/回满血的目标：用复活权限判断。
        private static PlayerAvatar TargetAid(string actor, string sid)
        {
            // Same as Target but uses the revive permission, matching CanAid on the requesting
            // side.
            if (string.IsNullOrEmpty(sid) || !Net.CanRevive(actor, sid)) return null;
            return Admin.Players().FirstOrDefault(p => Net.SidOf(p) == sid);
        }

        /// <summary>
        /// a holds the values passed after the opcode in Send, so index 0 here is the first of
        /// those.
        /// </summary>
        private static void Exec(string actor, string op, object[] a)
        {
            switch (op)
            {
                case "tp":
                {
                    var p = Target(actor, S(a, 0)); if (!p) break;
                    Admin.Teleport(p, V(a, 1)); break;
                }
                case "swap":
                {
                    // The swapping avatar is found from the verified requester sid, not from the
                    // payload, so a request can only move its sender.
                    var me = Admin.Players().FirstOrDefault(p => Net.SidOf(p) == actor);
                    var cand = Fun.FindCandByKey(S(a, 0));
                    if (!me || cand == null) break;
                    Fun.SwapWith(me, actor, cand, V(a, 1));
                    break;
                }
                case "kill":
                {
                    var p = Target(actor, S(a, 0)); if (!p) break;
                    Admin.Kill(p); break;
                }
                case "revive":
                {
                    var p = TargetAid(actor, S(a, 0)); if (!p) break;
                    Admin.Revive(p);
                    // After the revive, a heal is queued for the same sid through Watchdog.
                    HostToolkit.Watchdog.QueueHeal(S(a, 0));
                    break;
                }
                case "heal":
                {
                    var p = TargetAid(actor, S(a, 0)); if (!p) break;
                    Admin.HealFull(p);
                    break;
                }
                case "fire":
                {
                    // Fire.AllowFrom decides per requester; p may be null when the requester has
                    // no avatar.
                    if (!Fire.AllowFrom(actor)) break;
                    var p = Admin.Players().FirstOrDefault(x => Net.SidOf(x) == actor);      // 归属给发的人
                    Fire.FireAt(I(a, 0), V(a, 1), V(a, 2), p, false);
                    break;
                }
                case "flag":   // (set, target, on)
                {
                    var set = I(a, 0);
                    // Only set values 0 to 11 are accepted, and 7 is refused.
                    if (set < 0 || set > 11 || set == 7) break;
                    var p = Target(actor, S(a, 1)); if (!p) break;
                    // The requester's sid is passed as actor, unlike the local path which passes
                    // null.
                    Admin.SetFlag(Admin.SetAt(set), p, B(a, 2), actor);
                    break;
                }
                case "scream":
                {
                    var p = Target(actor, S(a, 0)); if (!p) break;
                    if (B(a, 1)) Admin.ScreamerOn(p); else Admin.ScreamerOff(p);
                    break;
                }
                case "kick":
                {
                    var sid = S(a, 0);
                    // The requester cannot kick itself, and the permission rule is checked against
                    // the sid from the payload.
                    if (sid == actor || !Net.CanTarget(actor, sid)) break;
                    Net.Kick(Net.PlayerBySid(sid));
                    break;
                }
                case "ban":
                {
                    var sid = S(a, 0);
                    if (sid == actor || !Net.CanTarget(actor, sid)) break;
                    Net.BanAny(sid, S(a, 1));
                    break;
                }
                case "g":
                {
                    // This opcode and truck, room, money and the spawn opcodes have no per-target
                    // check; only the role check in OnEvent gates them.
                    Sync.SetFlag(I(a, 0), B(a, 1));
                    break;
                }
                case "truck":
                {
                    Net.SetTruckLocked(B(a, 0));
                    break;
                }
                case "room":
                {
                    Ui.SetRoomOpen(B(a, 0));
                    break;
                }
                case "next":
                {
                    // Refused while the truck is locked; the toast appears on the master's screen,
                    // not the requester's.
                    if (Net.TruckLocked) { Ui.Toast(L.T("先关掉「锁定卡车」再强制发车")); break; }
                    // 走游戏自己的方式换关
                    if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                    break;
                }
                case "lvl":
                {
                    ToastResult(Lvl.GoByName(S(a, 0), I(a, 1)));
                    break;
                }
                case "lvlre":
                {
                    ToastResult(Lvl.Reload(I(a, 0)));
                    break;
                }
                case "killall":
                    Ui.Toast(L.F("秒杀了 {0} 只怪", Admin.KillAllEnemies())); break;
                case "reviveall":
                    Ui.Toast(L.F("复活了 {0} 只怪", Admin.ReviveEnemies())); break;
                case "extClose": Admin.CloseExtraction(I(a, 0)); break;
                case "extDone": Admin.FinishExtraction(I(a, 0)); break;

                case "spawnE":
                {
                    // Matches by name against every enemy setup; no match leaves the request
                    // without effect.
                    var s = Admin.AllEnemySetups().FirstOrDefault(x => x && x.name == S(a, 0));
                    if (!s) break;
                    Admin.SpawnEnemy(s, V(a, 1));
                    break;
                }
                case "spawnV":
                {
                    var r = Admin.ValuablePrefabs().FirstOrDefault(x => x.ResourcePath == S(a, 0));
                    if (r == null) break;
                    Admin.SpawnValuable(r, V(a, 1));
                    break;
                }
                case "spawnI":
                {
                    var it = Admin.Items().FirstOrDefault(x => x && x.name == S(a, 0));
                    if (!it) break;
                    Admin.SpawnItem(it, V(a, 1));
                    break;
                }
                case "spawnT":
                {
                    Admin.SpawnTokenBox(I(a, 0), V(a, 1));
                    break;
                }
                case "upg":
                {
                    var sid = S(a, 0);
                    var key = S(a, 1);
                    // sid must equal the requester and the key must be 1 to 31 characters.
                    if (sid != actor || string.IsNullOrEmpty(key) || key.Length > 31) break;
                    // The amount is clamped, e.g. 250 becomes 100 and -300 becomes -100.
                    Admin.ApplyUpgrade(sid, key, Mathf.Clamp(I(a, 2), -100, 100));
                    break;
                }
                case "money":
                {
                    Admin.SetMoney(I(a, 0));
                    break;
                }
                case "omove":
                case "odestroy":
                {
                    // The view ID locates the object; a missing view or one without PhysGrabObject
                    // ends the request.
                    var pv = Photon.Pun.PhotonView.Find(I(a, 0));
                    var pro2 = pv ? pv.GetComponent<PhysGrabObject>() : null;
                    if (!pro2 || pro2.GetComponent<PlayerTumble>() || pro2.GetComponent<PlayerDeathHead>()) break; // 别动尸体/人物布娃娃
                    if (op == "omove")
                    {
                        Admin.MoveObject(pro2, V(a, 1));
                        // A moved valuable also has OverrideIndestructible called on it with 3f.
                        if (pro2.GetComponent<ValuableObject>()) pro2.OverrideIndestructible(3f);
                    }
                    else Admin.DestroyObject(pro2);
                    break;
                }
                case "emove":
                case "ekill":
                case "eremove":
                {
                    var id = I(a, 0);
                    // The enemy is found by comparing each level enemy's view ID with the sent ID.
                    var ep = Admin.LevelEnemies().FirstOrDefault(e => ViewOf(e) == id);
                    if (ep) RunEnemy(op, ep, V(a, 1));
                    break;
                }
            }
        }
    }

    /// 操作记录里的一行。
    internal sealed class ActLogItem
    {
        public long   T;       // unix 秒
        public string Sid = "";
        public string Name = "?";
        public string Op = "";
    }

    /// 操作记录/活动。房主：Act.OnEvent 里登记。
    internal static class ActLog
    {
        /// <summary>
        /// Oldest entries first; Add keeps at most 600.
        /// </summary>
        internal static readonly System.Collections.Generic.List<ActLogItem> Items = new System.Collections.Generic.List<ActLogItem>();
        internal static string FilterSid = "";

        /// <summary>
        /// Entry point for both requester-side notes and master-side logging.
        /// </summary>
        internal static void Add(string sid, string name, string op)
        {
            if (string.IsNullOrEmpty(op)) return;
            // 合并重复操作，防 toast 雪崩
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // Scans the last four entries; the same sid and opcode within two seconds is dropped.
            // Example: A's "kill" at t=100, again at t=101 is dropped, and at t=102 it is kept
            // because 102 - 100 is not below 2.
            for (int i = Items.Count - 1; i >= 0 && Items.Count - i <= 4; i--)
            { var last = Items[i]; if (last.Sid == sid && last.Op == op && now - last.T < 2) return; }
            Items.Add(new ActLogItem { T = now, Sid = sid ?? "", Name = string.IsNullOrEmpty(name) ? "?" : name, Op = op });
            // Trimming removes from the front, so the newest 600 entries remain.
            if (Items.Count > 600) Items.RemoveRange(0, Items.Count - 600);
            // Only other players' entries raise a toast, and only when the LogNotify setting is
            // on; any failure while showing it is ignored.
            try { if (sid != Net.MySid && Plugin.LogNotify != null && Plugin.LogNotify.Value) Ui.Toast((string.IsNullOrEmpty(name) ? "?" : name) + " · " + L.T(Label(op))); } catch { }
        }

        internal static void Broadcast(string sid, string name, string op)
        {
            // Only the master relays, to all other clients, as a reliable event of code Net.EvLog
            // holding [sid, opcode].
            if (!PhotonNetwork.InRoom || !PhotonNetwork.IsMasterClient) return;
            PhotonNetwork.RaiseEvent(Net.EvLog, new object[] { sid ?? "", op ?? "" },
                new RaiseEventOptions { Receivers = ReceiverGroup.Others }, SendOptions.SendReliable);
        }

        internal static void Note(string op)
        {
            // Records one of the local player's own requests, using "?" as the name when there is
            // no local avatar.
            string sid = Net.MySid; var self = PlayerAvatar.instance;
            Add(sid, self ? self.playerName : "?", op);
        }

        /// <summary>
        /// Maps opcodes to display labels, which the caller translates with L.T; an unknown opcode
        /// returns itself unchanged.
        /// </summary>
        internal static string Label(string op)
        {
            switch (op) {
                case "tp":       return "传送玩家";       case "kill":       return "杀死";       case "revive":    return "复活";
                case "heal":     return "回满血";         case "fire":       return "发射子弹";
                case "flag":     return "开关 / 惩罚";    case "scream":     return "尖啸者";
                case "kick":     return "踢出";           case "ban":        return "封禁";
                case "g":        return "给房主权限";     case "truck":      return "锁卡车";     case "room":      return "锁房间";   case "next": return "下一关";
                case "lvl":      return "切换关卡";       case "lvlre":      return "重开关卡";
                case "killall":  return "全部杀死";       case "reviveall":  return "全部复活";
                case "extClose": return "关闭提交点";     case "extDone":    return "完成提交点";
                case "spawnE":   return "生成怪物";       case "spawnV":     return "生成贵重物品";
                case "spawnI":   return "生成道具";       case "spawnT":     return "生成代币箱";
                case "upg":      return "道具升级";       case "money":      return "设置金钱";
                case "omove":    return "搬运物体";       case "odestroy":   return "摧毁物体";
                case "emove":    return "移动怪物";       case "ekill":      return "杀怪";       case "eremove": return "删除怪物";
                default: return op;
            }
        }
    }
}
