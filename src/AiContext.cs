/*
 * Builds the plain-text game state the AI receives and the lists it can ask for: scene, level,
 * money, room, roles, permission mode, players, extraction points, enemies, valuables, objects and
 * levels. Snapshot is the entry point. It calls Scene, RoleText and PlayersText, then either the
 * detailed list builders or only their counts, and finally appends the saved memory. The list
 * builders read live objects through Admin and measure distances from the local avatar, or from
 * the world origin when there is none. Most game reads sit in empty catch blocks, so a failing
 * read drops a line or falls back to a default instead of aborting the whole text.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Photon.Pun;
using UnityEngine;

namespace HostToolkit
{
    internal static class AiContext
    {
        /// <summary>
        /// The first check that matches wins, so the order of the checks sets the priority. If no
        /// check matches, or any check throws, the result is "unknown".
        /// </summary>
        private static string Scene()
        {
            try
            {
                if (SemiFunc.IsMainMenu()) return "main menu";
                if (SemiFunc.RunIsLobbyMenu()) return "lobby menu";
                if (SemiFunc.RunIsShop()) return "shop (Service Station)";
                if (SemiFunc.RunIsLobby()) return "truck lobby (pre-level)";
                if (SemiFunc.RunIsArena()) return "arena";
                if (SemiFunc.RunIsLevel()) return "in a level";
            }
            catch
            {
            }
            return "unknown";
        }

        /// <summary>
        /// Turns Net.MyRole into words the AI can act on. The Owner text changes only with
        /// Net.Multiplayer, and any role outside the four listed cases reads as not in a room.
        /// </summary>
        internal static string RoleText()
        {
            switch (Net.MyRole)
            {
                case Role.Owner:
                    return Net.Multiplayer
                        ? "room owner (full authority)"
                        : "single player (full authority)";
                case Role.CoOwner:
                    return "co-owner (房主权限): can use room-level features, cannot act on the owner or other co-owners";
                case Role.Shared:
                    return "shared host (no extra features beyond a normal player in this version)";
                case Role.Normal:
                    return "normal player: only self features (teleport self, heal self, god mode, infinite stamina, infinite jump, infinite grab range, wings, rainbow, ESP, appearance)";
                default:
                    return "not in a room";
            }
        }

        // The whole game state, short enough to ride along every turn.
        internal static string Snapshot(bool detailed)
        {
            StringBuilder sb = new StringBuilder();
            // Clamping keeps an out-of-range L.Lang from indexing past L.Names. For example, a
            // value of 7 with three names reads the last name.
            string lang = L.Names[Mathf.Clamp(L.Lang, 0, L.Names.Length - 1)];
            sb.AppendLine("[Game state]");
            sb.AppendLine("Scene: " + Scene());
            sb.AppendLine("UI language: " + lang + "; mod version: 1.3.1");
            sb.AppendLine("Save: " + (Ai.CurrentKey == "_session" ? "(none yet)" : Ai.CurrentKey));
            try
            {
                // Unity's object truth test also fails for destroyed instances. So a missing run
                // manager drops the level line, and a missing current level prints "?".
                if (RunManager.instance)
                {
                    string levelName = RunManager.instance.levelCurrent
                        ? Lvl.NameOf(RunManager.instance.levelCurrent) : "?";
                    sb.AppendLine("Level: " + levelName + "; level number: " + Lvl.CurrentNumber());
                }
                // Money is held in thousands. Casting to long before multiplying keeps a large
                // balance from overflowing 32-bit arithmetic. For example, a balance of 45 prints
                // as $45000.
                sb.AppendLine("Money: " + Admin.GetMoney()
                    + " (thousands of dollars, i.e. $" + ((long)Admin.GetMoney() * 1000L) + ")");
                // The haul and extraction progress line is written only when a round director
                // exists and the run is in a level.
                if (RoundDirector.instance && SemiFunc.RunIsLevel())
                    sb.AppendLine("Haul: $" + RoundDirector.instance.currentHaul
                        + " / goal $" + RoundDirector.instance.haulGoal
                        + "; extraction points done " + RoundDirector.instance.extractionPointsCompleted
                        + "/" + RoundDirector.instance.extractionPoints);
            }
            catch
            {
            }
            // This gives three states: single player, multiplayer before joining, and inside a
            // multiplayer room.
            sb.AppendLine("Room: " + (Net.Multiplayer ? (Net.InRoom ? "multiplayer room" : "multiplayer, not in a room yet")
                                      : "single player"));
            // Host details need a joined multiplayer room. The version suffix is added only when
            // the host reported a non-empty version.
            if (Net.Multiplayer && Net.InRoom)
                sb.AppendLine("Room owner: " + Net.OwnerName + "; host (master client): "
                    + (PhotonNetwork.MasterClient != null ? PhotonNetwork.MasterClient.NickName : "?")
                    + "; host has HostToolkit: " + (Net.HostHasMod ? "yes" : "NO (room-level features will not work)")
                    + (Net.HostModVersion.Length > 0 ? " v" + Net.HostModVersion : ""));
            sb.AppendLine("Local player role: " + RoleText());
            // When room features are unavailable, the text gives the reason. If OwnerCanAct is
            // true, the blame goes to the host lacking the mod. Otherwise the missing co-owner
            // permission is named.
            sb.AppendLine("Room-level features available to the local player: "
                + (Net.RoomOk ? "yes" : (Net.OwnerCanAct ? "no (host lacks the mod)" : "no (needs co-owner permission)")));
            // Perm 0 is full and 1 is review; any other value is described as chat only.
            sb.AppendLine("AI permission mode: " + Ai.PermName(Ai.S.Perm) + " ("
                + (Ai.S.Perm == 0 ? "full: you act without asking"
                : Ai.S.Perm == 1 ? "review: every action waits for the player to press Z (approve) or X (reject)"
                : "chat only: you cannot run any action") + ")");
            sb.AppendLine(PlayersText());
            // Detailed mode appends the full extraction, enemy and valuable lists. The short mode
            // gives only their counts, and only inside a level, so the text sent every turn stays
            // small.
            if (detailed)
            {
                sb.AppendLine(ExtractionsText());
                sb.AppendLine(EnemiesText());
                sb.AppendLine(ValuablesText());
            }
            else
            {
                // The cheap version only says how many; the full lists are for when something needs the exact positions.
                try
                {
                    if (SemiFunc.RunIsLevel())
                        sb.AppendLine("Extraction points: " + Admin.Extractions().Count
                            + "; enemies alive: " + Admin.LevelEnemies().Count
                            + "; valuables lying around: " + Admin.LevelValuables().Count
                            + " (call the list_* tools for details)");
                }
                catch
                {
                }
            }
            // The memory block appears when there is a summary or at least one fact. The summary
            // comes first, followed by each fact as a dash item.
            if (Ai.Mem.Facts.Count > 0 || !string.IsNullOrEmpty(Ai.Mem.Summary))
            {
                sb.AppendLine("[Memory for this save]");
                if (!string.IsNullOrEmpty(Ai.Mem.Summary)) sb.AppendLine("Summary of earlier conversation: " + Ai.Mem.Summary);
                foreach (string f in Ai.Mem.Facts) sb.AppendLine("- " + f);
            }
            // TrimEnd removes the newline left by the last AppendLine.
            return sb.ToString().TrimEnd();
        }

        /// <summary>
        /// Puts every player on one line, joined by " | ". Each entry is a comma list of name, YOU
        /// marker, role, health, mod status and distance.
        /// </summary>
        internal static string PlayersText()
        {
            StringBuilder sb = new StringBuilder();
            List<PlayerAvatar> ps = Admin.Players();
            sb.Append("Players (" + ps.Count + "): ");
            if (ps.Count == 0)
            {
                sb.Append("none");
                return sb.ToString();
            }
            // Without a local avatar, every distance below is measured from the world origin.
            Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
            var lines = new List<string>();
            foreach (PlayerAvatar p in ps)
            {
                string self = p.isLocal ? "YOU" : "";
                string role = "";
                try
                {
                    // Roles are looked up only in multiplayer. In single player the role field
                    // stays empty and is later dropped.
                    if (Net.Multiplayer)
                    {
                        Role r = Net.RoleOf(Net.SidOf(p));
                        role = r == Role.Owner ? "owner" : r == Role.CoOwner ? "co-owner" : r == Role.Shared ? "shared" : "normal";
                    }
                }
                catch
                {
                }
                // Dead players show DEAD instead of health, and a missing health component shows
                // "?".
                string hp = p.deadSet ? "DEAD" : (p.playerHealth
                    ? p.playerHealth.health + "/" + p.playerHealth.maxHealth + "HP" : "?");
                string mod = "";
                try
                {
                    Photon.Realtime.Player pp = Net.PlayerOf(p);
                    string v = Net.ModVerOf(pp);
                    // A player without a Photon player gets no mod field. Otherwise an empty
                    // version reads "no mod".
                    mod = pp == null ? "" : v.Length > 0 ? "mod v" + v : "no mod";
                }
                catch
                {
                }
                // The local entry carries no distance; other players get their distance rounded to
                // whole metres.
                string dist = p.isLocal ? "" : Mathf.RoundToInt(Vector3.Distance(me, p.transform.position)) + "m";
                // Empty fields are filtered out before joining. For example, a remote co-owner
                // with 80 of 100 health, no mod and 12.4 m away becomes "name, co-owner, 80/100HP,
                // no mod, 12m".
                lines.Add(string.Join(", ", new[] { p.playerName, self, role, hp, mod, dist }.Where(s => !string.IsNullOrEmpty(s))));
            }
            sb.Append(string.Join(" | ", lines));
            return sb.ToString();
        }

        /// <summary>
        /// Numbers the extraction points from 1 in Admin.Extractions order. Each gets a status and
        /// its distance to the local player, plus its distance to the truck spawn when a truck
        /// position is known. The list ends with the farthest point not yet done.
        /// </summary>
        internal static string ExtractionsText()
        {
            List<ExtractionPoint> xs = Admin.Extractions();
            // An empty list is reported as not being in a level.
            if (xs.Count == 0) return "Extraction points: none (not in a level)";
            Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
            Vector3? truck = Admin.TruckPos();
            StringBuilder sb = new StringBuilder("Extraction points (" + xs.Count + "):");
            // far stays -1 unless a truck position exists and at least one point is not done. For
            // example, points 40m active, 90m done and 70m inactive from the truck give point 3 at
            // 70m.
            int far = -1;
            float farDist = -1f;
            for (int i = 0; i < xs.Count; i++)
            {
                ExtractionPoint x = xs[i];
                // Status 2 means done, 1 means active, and any other value means inactive.
                string st = Admin.ExtractionStatus(x) == 2 ? "done" : Admin.ExtractionStatus(x) == 1 ? "active" : "inactive";
                float dPlayer = Vector3.Distance(me, x.transform.position);
                sb.Append("\n  " + (i + 1) + ": " + st + ", " + Mathf.RoundToInt(dPlayer) + "m from the local player");
                if (truck.HasValue)
                {
                    float dTruck = Vector3.Distance(truck.Value, x.transform.position);
                    sb.Append(", " + Mathf.RoundToInt(dTruck) + "m from the truck spawn");
                    if (Admin.ExtractionStatus(x) != 2 && dTruck > farDist)
                    {
                        farDist = dTruck;
                        far = i + 1;
                    }
                }
            }
            // The far > 0 test skips the closing line both when no truck position exists and when
            // every point is done.
            if (far > 0)
                sb.Append("\n  Farthest not-yet-done point from the truck spawn: " + far
                    + " (" + Mathf.RoundToInt(farDist) + "m)");
            return sb.ToString();
        }

        /// <summary>
        /// A failing enemy read is treated as no enemies. Only the 15 nearest are listed, but the
        /// header counts all of them. For example, 20 enemies give 15 entries under "(20, nearest
        /// first)".
        /// </summary>
        internal static string EnemiesText()
        {
            List<EnemyParent> xs;
            try
            {
                xs = Admin.LevelEnemies();
            }
            catch
            {
                xs = new List<EnemyParent>();
            }
            if (xs.Count == 0) return "Enemies alive: none";
            Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
            var lines = new List<string>();
            foreach (EnemyParent e in xs.OrderBy(x => Vector3.Distance(me, x.Enemy.transform.position)).Take(15))
            {
                // Health is shown only for enemies that report having it; otherwise the entry is
                // just the name and distance.
                string hp = e.Enemy.HasHealth ? e.Enemy.Health.healthCurrent.ToString() + "HP" : "";
                lines.Add(Names.Enemy(e) + (hp.Length > 0 ? " " + hp : "") + " "
                    + Mathf.RoundToInt(Vector3.Distance(me, e.Enemy.transform.position)) + "m");
            }
            return "Enemies alive (" + xs.Count + ", nearest first): " + string.Join("; ", lines);
        }

        // Everything the player can touch, so it can be moved / removed / killed / walked to: valuables, loose items, carts and
        // enemies, nearest first and tagged with a short #index the levers accept.
        internal static string ObjectsText(string kind)
        {
            // Null, blank and mixed-case kinds all normalise, and an empty kind becomes all. Each
            // kind accepts its English singular and plural and a few Chinese aliases.
            string k = (kind ?? "all").Trim().ToLowerInvariant();
            if (k.Length == 0) k = "all";
            bool all = k == "all" || k == "全部" || k == "物体";
            bool wantValuables = all || k == "valuable" || k == "valuables" || k == "贵重物品";
            bool wantItems = all || k == "item" || k == "items" || k == "道具" || k == "武器";
            bool wantCarts = all || k == "cart" || k == "carts" || k == "推车";
            bool wantEnemies = all || k == "enemy" || k == "enemies" || k == "怪物";
            // A kind that matches no group returns this error text instead of an empty list.
            if (!wantValuables && !wantItems && !wantCarts && !wantEnemies)
                return "BAD ARGUMENT: kind must be valuable, item, cart, enemy or all.";
            var list = new List<ObjEnt>();
            // An exception stops collection where it happens. Objects gathered before that point
            // are still listed.
            try
            {
                Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
                if (wantValuables)
                    foreach (ValuableObject v in Admin.LevelValuables())
                        list.Add(new ObjEnt
                        {
                            Name = Names.ValuableOf(v.gameObject.name),
                            Info = "$" + Mathf.RoundToInt(v.dollarValueCurrent),
                            Pos = v.transform.position, Kind = "valuable", Dist = Vector3.Distance(me, v.transform.position)
                        });
                if (wantItems)
                    foreach (ItemAttributes it in Admin.LevelItems())
                        list.Add(new ObjEnt
                        {
                            Name = Names.Item(it), Pos = it.transform.position,
                            Kind = "item", Dist = Vector3.Distance(me, it.transform.position)
                        });
                if (wantCarts)
                {
                    // Carts are numbered in the order Admin.Carts returns them. The counter
                    // advances only for carts that have a PhysGrabObject, so the listed names stay
                    // consecutive.
                    int i = 1;
                    foreach (PhysGrabCart c in Admin.Carts())
                        if (c && c.GetComponent<PhysGrabObject>())
                            list.Add(new ObjEnt
                            {
                                Name = L.F("推车 {0}", i++), Pos = c.transform.position,
                                Kind = "cart", Dist = Vector3.Distance(me, c.transform.position)
                            });
                }
                if (wantEnemies)
                    foreach (EnemyParent en in Admin.LevelEnemies())
                    {
                        // An enemy is located by its centre transform when one is set; otherwise
                        // its own transform is used.
                        Transform ct = en.Enemy.CenterTransform ? en.Enemy.CenterTransform : en.Enemy.transform;
                        list.Add(new ObjEnt
                        {
                            Name = Names.Enemy(en), Info = en.Enemy.HasHealth ? en.Enemy.Health.healthCurrent + "HP" : "",
                            Pos = ct.position, Kind = "enemy", Dist = Vector3.Distance(me, ct.position)
                        });
                    }
            }
            catch
            {
            }
            // When nothing was found, the reply adds a loading hint unless level generation has
            // finished.
            if (list.Count == 0)
                return "Objects of that kind in the level right now: none" + (SemiFunc.LevelGenDone() ? "" : " (the level may still be loading; enter a level first)");
            // Only the 40 nearest objects are listed. Each #index is the 1-based position in this
            // distance order, so the same object can get a different index after the player moves.
            var near = list.OrderBy(x => x.Dist).Take(40).ToList();
            var lines = new List<string>();
            for (int i = 0; i < near.Count; i++)
            {
                ObjEnt n = near[i];
                lines.Add("#" + (i + 1) + " " + n.Name + (string.IsNullOrEmpty(n.Info) ? "" : " " + n.Info) + " ["
                    + n.Kind + "] " + Mathf.RoundToInt(n.Dist) + "m");
            }
            // The tail counts the objects left out. For example, 55 found give 40 entries followed
            // by "; ... 15 more".
            return "Objects (#index, nearest first; use #index or the name with move_object / destroy_object / kill_enemy / remove_enemy / go_to_object): "
                + string.Join("; ", lines) + (list.Count > near.Count ? "; ... " + (list.Count - near.Count) + " more" : "");
        }

        /// <summary>
        /// Holds one collected object: display name, optional extra text such as value or health,
        /// position, kind tag and distance from the local player.
        /// </summary>
        private sealed class ObjEnt
        {
            public string Name;
            public string Info;
            public Vector3 Pos;
            public string Kind;
            public float Dist;
        }

        // Valuables lying around right now: name, value and how far each one is from the local player, richest first.
        internal static string ValuablesText()
        {
            List<ValuableObject> xs;
            try
            {
                xs = Admin.LevelValuables();
            }
            catch
            {
                xs = new List<ValuableObject>();
            }
            if (xs.Count == 0) return "Valuables lying in the level: none";
            Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
            // The total covers every valuable, not only the 15 listed. For example, values 300,
            // 120.4 and 80 add to 500.4, shown as about $500.
            float total = xs.Sum(v => v.dollarValueCurrent);
            // The rows are the 15 highest values, each with its rounded value and distance.
            var rows = xs.OrderByDescending(v => v.dollarValueCurrent).Take(15).Select(v =>
                Names.ValuableOf(v.gameObject.name) + " $" + Mathf.RoundToInt(v.dollarValueCurrent)
                + " " + Mathf.RoundToInt(Vector3.Distance(me, v.transform.position)) + "m");
            return "Valuables lying in the level: " + xs.Count + " worth about $" + Mathf.RoundToInt(total)
                + " in total; top: " + string.Join("; ", rows);
        }

        internal static string UpgradesText()
        {
            return Ui.AiUpgradesText();
        }

        internal static string LevelsText()
        {
            List<Lvl.Opt> xs = Lvl.Options();
            if (xs.Count == 0) return "No level list yet (not in a game).";
            // Each level becomes a "group: name" line. The group index is clamped to 0..3 before
            // it indexes Lvl.GroupNames, and the group name passes through L.T.
            return string.Join("\n", xs.Select(o => L.T(Lvl.GroupNames[Mathf.Clamp(o.Group, 0, 3)]) + ": " + o.Name));
        }
    }
}
