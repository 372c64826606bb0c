/*
 * Routes admin actions on players, the room and world objects. Each public method first checks
 * whether the caller may act. It then runs the action directly through Admin, Net, Sync or
 * LevelLookup when this client is alone or is master, or else sends an op string and its arguments
 * as a reliable event to the master client only. On the master, OnEvent checks the sender's sid
 * and Admin role, then hands the op to Exec, which re-checks targeting with the sender's sid and
 * runs the same action. Op strings and argument orders must match between the sending methods and
 * the cases in Exec.
 */
using System;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace HostToolkit
{
    // 谁能改别人 / 房间状态：
    //  · 单机或房主：直接在本地执行；
    //  · 联机的其他成员：把请求发给房主，由房主验证后代为执行。
    internal static class Act
    {
        // 发给房主的请求事件码。
        public const byte EvReq = 148;

        // 房主处理请求期间由 OnEvent 填上发请求的成员。
        internal static Photon.Realtime.Player ReplyTo;

        // 本地是不是「谁都能操作/改房间」的一方：单机就是自己；联机只有房主可以。
        private static bool Local => !Net.Multiplayer || PhotonNetwork.IsMasterClient;

        /// <summary>
        /// The payload is always {op, args}, and OnEvent drops anything not in this two-element
        /// shape with the op string first. Outside a room, or when no master client is known, the
        /// request is dropped silently.
        /// </summary>
        private static void Send(string op, params object[] a)
        {
            if (!Net.InRoom || PhotonNetwork.MasterClient == null) return;
            PhotonNetwork.RaiseEvent(EvReq,
                new object[] { op, a },
                new RaiseEventOptions { TargetActors = new[] { PhotonNetwork.MasterClient.ActorNumber } },
                SendOptions.SendReliable);
        }

        // ---------- 目标玩家操作 ----------
        // 单机或目标是自己时总能操作；否则由 Net.CanTarget 决定。
        public static bool CanTarget(PlayerAvatar p)
        {
            if (!p) return false;
            if (!Net.Multiplayer || p.isLocal) return true;
            // Permission is judged on a pair of sids, the caller's and the target's; on the
            // master, Target repeats the same check using the sender's sid.
            return Net.CanTarget(Net.MySid, Net.SidOf(p));
        }

        /// <summary>
        /// Same rule as CanTarget but for a bare sid, used where only the sid is known, as in Ban;
        /// it has no shortcut for the caller's own sid.
        /// </summary>
        public static bool CanTargetSid(string sid) =>
            !Net.Multiplayer || Net.CanTarget(Net.MySid, sid);

        public static void Teleport(PlayerAvatar p, Vector3 pos)
        {
            if (!CanTarget(p)) return;
            // A non-master moving its own avatar teleports itself directly instead of asking the
            // master; every other case follows the usual local-or-send split.
            if (!Local && p.isLocal) { Admin.TeleportSelf(pos); return; }
            if (Local) Admin.Teleport(p, pos);
            else Send("tp", Net.SidOf(p), pos);
        }

        public static void Kill(PlayerAvatar p) => PlayerOp("kill", p, Admin.Kill);

        public static void Revive(PlayerAvatar p) => PlayerOp("revive", p, Admin.Revive);

        public static void Heal(PlayerAvatar p) => PlayerOp("heal", p, Admin.HealFull);

        /// <summary>
        /// Shared path for player actions that take only a target; the op string sent must match
        /// the Exec case that calls the same Admin method.
        /// </summary>
        private static void PlayerOp(string op, PlayerAvatar p, Action<PlayerAvatar> fn)
        {
            if (!CanTarget(p)) return;
            if (Local) fn(p);
            else Send(op, Net.SidOf(p));
        }

        public static void SetFlag(int set, PlayerAvatar p, bool on)
        {
            if (!CanTarget(p)) return;
            // Locally the actor argument is null, while Exec passes the requester's sid; Exec
            // accepts only set indices 0 to 11 other than 7 from remote requests.
            if (Local) Admin.SetFlag(Admin.SetAt(set), p, on, null);
            else Send("flag", set, Net.SidOf(p), on);
        }

        public static void Screamer(PlayerAvatar p, bool on)
        {
            if (!CanTarget(p)) return;
            if (Local) { if (on) Admin.ScreamerOn(p); else Admin.ScreamerOff(p); }
            else Send("scream", Net.SidOf(p), on);
        }

        // 非房主：本地先放一枪作反馈，再请求房主结算
        public static void FireWeapon(int kind, Vector3 origin, Vector3 dir)
        {
            // A non-master fires once locally with asRemote true for immediate feedback, then the
            // master fires again with asRemote false, using the requester's avatar as shooter.
            if (Local) Fire.FireAt(kind, origin, dir, Admin.Me, asRemote: false);
            else { Fire.FireAt(kind, origin, dir, Admin.Me, asRemote: true); Send("fire", kind, origin, dir); }
        }

        // ---------- 房间操作 ----------
        public static void Kick(PlayerAvatar p)
        {
            var pp = Net.PlayerOf(p);
            // Players with no Photon player, or the local player, cannot be kicked. On the send
            // path the toast appears right away, whether or not the master carries out the kick.
            if (pp == null || pp.IsLocal || !CanTarget(p)) return;
            if (Local) Net.Kick(pp); else Send("kick", Net.SidOf(p));
            WatchdogMenu.Toast(Localizer.Format("已踢出 {0}", p.playerName));
        }

        public static void Ban(string sid, string name)
        {
            // Empty sids and the caller's own sid are refused. The local path returns before the
            // toast, so only a sent request shows it here, and a null name is sent as "?".
            if (string.IsNullOrEmpty(sid) || !CanTargetSid(sid) || sid == Net.MySid) return;
            if (Local) { Net.BanAny(sid, name); return; }
            Send("ban", sid, name ?? "?");
            WatchdogMenu.Toast(Localizer.Format("已永久封禁 {0}", name));
        }

        // bit 1 = 全体无重力，bit 2 = 全体无限能量
        public static void Global(int bit, bool on)
        {
            // The local Self switches change on every caller before any request, so the caller's
            // own state follows the toggle even if the master ignores it. Any other bit leaves
            // Self untouched but is still passed on.
            if (bit == 1) Self.ZeroG = on; else if (bit == 2) Self.InfEnergy = on;
            if (Local) Sync.SetFlag(bit, on);
            else Send("g", bit, on);
        }

        public static void TruckLock(bool on)
        {
            if (Local) Net.SetTruckLocked(on);
            else Send("truck", on);
            // On a non-master this toast reports the requested state, not one confirmed by the
            // master.
            WatchdogMenu.Toast(on ? Localizer.Translate("卡车已锁定") : Localizer.Translate("卡车已解锁"));
        }

        public static void RoomOpen(bool open)
        {
            if (Local) WatchdogMenu.SetRoomOpen(open);
            else Send("room", open);
        }

        public static void NextLevel()
        {
            // ChangeLevel is only called when a RunManager instance exists; otherwise the call
            // does nothing.
            if (Local) { if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal); }
            else Send("next");
        }

        public static void GotoLevel(string levelName, int number)
        {
            // ToastResult shows only a non-empty string returned by LevelLookup; null or empty
            // shows nothing.
            if (Local) ToastResult(LevelLookup.GoByName(levelName, number));
            else Send("lvl", levelName, number);
        }

        public static void ReloadLevel(int number)
        {
            if (Local) ToastResult(LevelLookup.Reload(number));
            else Send("lvlre", number);
        }

        private static void ToastResult(string err) { if (!string.IsNullOrEmpty(err)) WatchdogMenu.Toast(err); }

        public static void KillAllEnemies()
        {
            // The toast shows the count that Admin returns. For a sent request, Exec shows this
            // toast on the master instead.
            if (Local) WatchdogMenu.Toast(Localizer.Format("秒杀了 {0} 只怪", Admin.KillAllEnemies()));
            else Send("killall");
        }

        public static void ReviveEnemies()
        {
            if (Local) WatchdogMenu.Toast(Localizer.Format("复活了 {0} 只怪", Admin.ReviveEnemies()));
            else Send("reviveall");
        }

        public static void ActivateExtraction(ExtractionPoint ep)
        {
            // Has no local-or-send split: after Admin's check it clicks the extraction point on
            // this client.
            if (!Admin.CanActivateExtraction(ep))
            {
                WatchdogMenu.Toast(Localizer.Translate("现在不能激活这个提交点（同一时间只能激活一个）"));
                return;
            }
            ep.OnClick();
        }

        public static void SpawnEnemy(EnemySetup s, Vector3 pos)
        {
            if (!s) return;
            // Remote requests carry the asset name, and Exec picks the first enemy setup with that
            // name; the valuable and item spawns below work the same way, by ResourcePath and by
            // name.
            if (Local) Admin.SpawnEnemy(s, pos);
            else Send("spawnE", ((UnityEngine.Object)s).name, pos);
        }

        public static void SpawnValuable(PrefabRef r, Vector3 pos)
        {
            if (r == null) return;
            if (Local) Admin.SpawnValuable(r, pos);
            else Send("spawnV", r.ResourcePath, pos);
        }

        public static void SpawnItem(Item it, Vector3 pos)
        {
            if (!it) return;
            if (Local) Admin.SpawnItem(it, pos);
            else Send("spawnI", ((UnityEngine.Object)it).name, pos);
        }

        public static void SpawnToken(int rarity, Vector3 pos)
        {
            // The rarity value is forwarded as is; Exec passes it straight to SpawnTokenBox.
            if (Local) Admin.SpawnTokenBox(rarity, pos);
            else Send("spawnT", rarity, pos);
        }

        public static void SetMoney(int amount)
        {
            if (Local) Admin.SetMoney(amount);
            else Send("money", amount);
        }

        // ---------- 移动 / 删除物品或怪 ----------
        private static int ViewOf(PhysGrabObject p) =>
            !p || !p.photonView ? 0 : p.photonView.ViewID;

        /// <summary>
        /// Like the overload above, 0 means the enemy, its Enemy component or its PhotonView is
        /// missing, and callers send nothing in that case.
        /// </summary>
        private static int ViewOf(EnemyParent ep) =>
            !ep || !ep.Enemy || !ep.Enemy.PhotonView ? 0 : ep.Enemy.PhotonView.ViewID;

        public static void MoveObject(PhysGrabObject p, Vector3 pos)
        {
            // The master finds the object again with PhotonView.Find, so an object whose view ID
            // is 0 cannot be sent.
            if (Local) Admin.MoveObject(p, pos);
            else if (ViewOf(p) != 0) Send("omove", ViewOf(p), pos);
        }

        public static void DestroyObject(PhysGrabObject p)
        {
            if (Local) Admin.DestroyObject(p);
            else if (ViewOf(p) != 0) Send("odestroy", ViewOf(p));
        }

        public static void MoveEnemy(EnemyParent ep, Vector3 pos) => EnemyOp("emove", ep, pos);

        public static void KillEnemy(EnemyParent ep) => EnemyOp("ekill", ep, Vector3.zero);

        public static void RemoveEnemy(EnemyParent ep) => EnemyOp("eremove", ep, Vector3.zero);

        /// <summary>
        /// Move, kill and remove share one message shape, a view ID followed by a position, so Exec
        /// handles all three with one lookup; kill and remove send Vector3.zero, which RunEnemy
        /// ignores.
        /// </summary>
        private static void EnemyOp(string op, EnemyParent ep, Vector3 pos)
        {
            if (!ep) return;
            if (Local) RunEnemy(op, ep, pos);
            else if (ViewOf(ep) != 0) Send(op, ViewOf(ep), pos);
        }

        /// <summary>
        /// Op strings other than these three do nothing.
        /// </summary>
        private static void RunEnemy(string op, EnemyParent ep, Vector3 pos)
        {
            switch (op)
            {
                case "emove": Admin.MoveEnemy(ep, pos); break;
                case "ekill": Admin.KillEnemy(ep); break;
                case "eremove": Admin.RemoveEnemy(ep); break;
            }
        }

        // ---------- 房主侧执行请求：操作者 sid 用发送连接验证，非管理员的请求一律忽略 ----------
        public static void OnEvent(EventData ev)
        {
            // Only the master handles requests; any other client ignores this event code even if
            // it receives it.
            if (ev.Code != EvReq || !Net.InRoom || !PhotonNetwork.IsMasterClient) return;
            Photon.Realtime.Player src = PhotonNetwork.CurrentRoom.GetPlayer(ev.Sender);
            if (src == null || src.IsLocal) return;                                 // 自己发的请求走过本机执行
            string actor = Net.SidOf(src);
            var claimed = Net.AvatarOf(src);
            // The actor sid comes from the sending connection. If that player's avatar reports a
            // different non-empty steamID, the request is dropped, so a sender cannot act under
            // another sid.
            if (string.IsNullOrEmpty(actor) || (claimed && !string.IsNullOrEmpty(claimed.steamID) && claimed.steamID != actor)) return;
            // Requests from anyone below the Admin role are discarded with no reply.
            if (Net.RoleOf(actor) < Net.Role.Admin) return;

            // Malformed payloads are dropped. An argument array that is missing or of the wrong
            // type becomes empty, so the readers below return their defaults.
            if (!(ev.CustomData is object[] root) || root.Length < 2 || !(root[0] is string op)) return;
            var a = root[1] as object[] ?? new object[0];
            // ReplyTo is non-null only while Exec runs for this one request and is cleared in
            // finally; an exception is logged and goes no further.
            ReplyTo = src;
            try { Exec(actor, op, a); }
            catch (Exception ex) { Plugin.Log.LogWarning($"[HostToolkit] 执行请求 {op} 出错: {ex.Message}"); }
            finally { ReplyTo = null; }
        }

        private static string S(object[] a, int i) => i < a.Length ? a[i] as string : null;
        private static bool B(object[] a, int i) => i < a.Length && a[i] is bool x && x;
        private static int I(object[] a, int i) => i < a.Length && a[i] is int x ? x : 0;
        private static Vector3 V(object[] a, int i) => i < a.Length && a[i] is Vector3 x ? x : Vector3.zero;

        /// <summary>
        /// Returns null unless the requester may act on this sid, and otherwise the first avatar
        /// whose sid matches.
        /// </summary>
        private static PlayerAvatar Target(string actor, string sid) =>
            string.IsNullOrEmpty(sid) || !Net.CanTarget(actor, sid)
                ? null
                : Admin.Players().FirstOrDefault(p => Net.SidOf(p) == sid);

        private static void Exec(string actor, string op, object[] a)
        {
            switch (op)
            {
                // —— 目标玩家 ——
                case "tp":
                    if (Target(actor, S(a, 0)) is { } pp && pp) Admin.Teleport(pp, V(a, 1));
                    break;
                case "kill":
                    if (Target(actor, S(a, 0)) is { } pk && pk) Admin.Kill(pk);
                    break;
                case "revive":
                    if (Target(actor, S(a, 0)) is { } pr && pr) Admin.Revive(pr);
                    break;
                case "heal":
                    if (Target(actor, S(a, 0)) is { } ph && ph) Admin.HealFull(ph);
                    break;
                // —— 远程开枪 ——
                case "fire":
                    // Fire.AllowFrom decides by actor whether remote shots are allowed; the
                    // shooter is null when no avatar has the actor's sid.
                    if (!Fire.AllowFrom(actor)) break;
                    var shooter = Admin.Players().FirstOrDefault(p => Net.SidOf(p) == actor);
                    Fire.FireAt(I(a, 0), V(a, 1), V(a, 2), shooter, asRemote: false);
                    break;

                case "flag":
                    int set = I(a, 0);
                    // For example, set 7 or set 12 is ignored, while 0 to 6 and 8 to 11 go
                    // through.
                    if (set < 0 || set >= 12 || set == 7) break;
                    if (Target(actor, S(a, 1)) is { } pf && pf) Admin.SetFlag(Admin.SetAt(set), pf, B(a, 2), actor);
                    break;
                case "scream":
                    if (Target(actor, S(a, 0)) is { } ps && ps)
                        { if (B(a, 1)) Admin.ScreamerOn(ps); else Admin.ScreamerOff(ps); }
                    break;
                case "kick":
                    string ks = S(a, 0);
                    // A requester cannot kick itself. The target sid comes straight from the
                    // request and is checked against the requester's sid.
                    if (ks != actor && Net.CanTarget(actor, ks)) Net.Kick(Net.PlayerBySid(ks));
                    break;
                case "ban":
                    string bs = S(a, 0);
                    // As with kick, a requester cannot ban itself, and the stored name is whatever
                    // string the request carried.
                    if (bs != actor && Net.CanTarget(actor, bs)) Net.BanAny(bs, S(a, 1));
                    break;

                // —— 整房 ——
                case "g":
                    // Whole-room ops check nothing beyond the Admin role in OnEvent, and their
                    // values are used as sent.
                    Sync.SetFlag(I(a, 0), B(a, 1));
                    break;
                case "truck":
                    Net.SetTruckLocked(B(a, 0));
                    break;
                case "room":
                    WatchdogMenu.SetRoomOpen(B(a, 0));
                    break;
                case "next":
                    // A forced next level is refused while the truck is locked; the toast appears
                    // on the master, not on the requester.
                    if (Net.TruckLocked) { WatchdogMenu.Toast(Localizer.Translate("先关掉「锁定卡车」再强制发车")); break; }
                    if (RunManager.instance) RunManager.instance.ChangeLevel(true, false, RunManager.ChangeLevelType.Normal);
                    break;
                case "lvl":
                    ToastResult(LevelLookup.GoByName(S(a, 0), I(a, 1)));
                    break;
                case "lvlre":
                    ToastResult(LevelLookup.Reload(I(a, 0)));
                    break;
                case "killall":
                    WatchdogMenu.Toast(Localizer.Format("秒杀了 {0} 只怪", Admin.KillAllEnemies()));
                    break;
                case "reviveall":
                    WatchdogMenu.Toast(Localizer.Format("复活了 {0} 只怪", Admin.ReviveEnemies()));
                    break;
                case "spawnE":
                    // Each spawn resolves the sent name or path to the first matching asset; an
                    // unknown name spawns nothing.
                    if (Admin.AllEnemySetups().FirstOrDefault(x => x && ((UnityEngine.Object)x).name == S(a, 0)) is { } es && es)
                        Admin.SpawnEnemy(es, V(a, 1));
                    break;
                case "spawnV":
                    if (Admin.ValuablePrefabs().FirstOrDefault(x => x.ResourcePath == S(a, 0)) is { } vp)
                        Admin.SpawnValuable(vp, V(a, 1));
                    break;
                case "spawnI":
                    if (Admin.Items().FirstOrDefault(x => x && ((UnityEngine.Object)x).name == S(a, 0)) is { } ii && ii)
                        Admin.SpawnItem(ii, V(a, 1));
                    break;
                case "spawnT":
                    Admin.SpawnTokenBox(I(a, 0), V(a, 1));
                    break;
                case "money":
                    Admin.SetMoney(I(a, 0));
                    break;

                // —— 移动 / 删除物品、怪 ——
                case "omove":
                case "odestroy":
                    // The object is found by view ID; if the ID is unknown or has no
                    // PhysGrabObject, nothing happens.
                    var ov = PhotonView.Find(I(a, 0));
                    var op2 = ov ? ov.GetComponent<PhysGrabObject>() : null;
                    // Objects with a PlayerTumble or PlayerDeathHead component are skipped, so
                    // these requests never move or destroy those player-linked objects.
                    if (op2 && !op2.GetComponent<PlayerTumble>() && !op2.GetComponent<PlayerDeathHead>())
                    {
                        if (op == "omove") Admin.MoveObject(op2, V(a, 1));
                        else Admin.DestroyObject(op2);
                    }
                    break;
                case "emove":
                case "ekill":
                case "eremove":
                    int evi = I(a, 0);
                    // The enemy is found by scanning Admin.LevelEnemies for the view ID, computed
                    // the same way as on the sender.
                    if (Admin.LevelEnemies().FirstOrDefault(e => ViewOf(e) == evi) is { } ee && ee)
                        RunEnemy(op, ee, V(a, 1));
                    break;
            }
        }
    }
}
