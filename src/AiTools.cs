/*
 * Defines the tools the assistant model may call and the code that runs them. All calls Build once
 * and caches the list. Build registers each tool with a name, title, icon, level, description, a
 * JSON parameter schema made by P and Sch, a Run delegate and an optional Detail delegate. Run
 * delegates read arguments through the lenient Str, Int, Flt and Bool readers, and check rights
 * and scene with NeedOwner, NeedRoom and NeedInLevel. They then resolve players, destinations,
 * catalog names or level objects, act through Act, and return an 'ok:' string. Most refusals and
 * lookup misses are thrown as AiDeny with an upper-case tag and advice the model can pass on.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// Every action the AI can take, and every question it can ask.
    /// Design rules: queries are broad (list/teleport/give), mechanic toggles are
    /// generic (by id), spawns go through search_catalog first, anything missing
    /// answers with a REASON. Schemas stay plain objects with enums.
    /// </summary>
    internal static class AiTools
    {
        /// <summary>
        /// Shared description for every destination parameter. The words listed here have to stay
        /// in step with what Dest actually parses.
        /// </summary>
        private const string DestDesc = "Where: 'me' (in front of the local player), 'truck', 'extraction_1' / 'extraction_2'..., 'cart_1'..., 'player:<name>', or 'random'.";

        /// <summary>
        /// Built on first access and then cached. The switch ids and names are read from Keys.All
        /// inside Build, so switches added to Keys.All afterwards do not appear in set_toggle's
        /// enum or description.
        /// </summary>
        internal static List<AiTool> All
        {
            get
            {
                if (_all == null) _all = Build();
                return _all;
            }
        }
        private static List<AiTool> _all;

        /// <summary>
        /// Linear search by exact, case-sensitive name. FirstOrDefault returns null when the model
        /// names a tool that is not registered, so callers get null rather than an exception.
        /// </summary>
        internal static AiTool Find(string name) { return All.FirstOrDefault(t => t.Name == name); }

        // ---------------- schema helpers ----------------

        private static JProperty P(string n, string t, string d, params string[] e)
        {
            // Builds one schema property. The enum list is added only when values are passed, so
            // P(name, type, description) with no extras yields a free-form field.
            var o = new JObject { ["type"] = t, ["description"] = d };
            if (e != null && e.Length > 0) o["enum"] = new JArray((object[])e);
            return new JProperty(n, o);
        }
        /// <summary>
        /// Wraps the properties in an object schema. A null required list becomes an empty array,
        /// so the 'required' key is always emitted, even for tools that take no arguments.
        /// </summary>
        private static JObject Sch(string[] req, params JProperty[] props)
        {
            var p = new JObject();
            foreach (var x in props) p.Add(x);
            var o = new JObject { ["type"] = "object", ["properties"] = p };
            o["required"] = new JArray((object[])(req ?? new string[0]));
            return o;
        }
        /// <summary>
        /// A missing key reads as an empty string, never null. A non-string token is turned into
        /// its text, so a number 2 sent where a word was expected becomes "2" and can still be
        /// compared.
        /// </summary>
        private static string Str(JObject a, string k) { var t = a[k]; return t == null ? "" : (t.Type == JTokenType.String ? (string)t : t.ToString()); }
        /// <summary>
        /// Accepts both number and string tokens. A string goes through int.TryParse, so "2.6"
        /// fails and gives d. A JSON number is rounded, so 2.6 gives 3. Any cast exception also
        /// returns d.
        /// </summary>
        private static int Int(JObject a, string k, int d)
        {
            var t = a[k]; if (t == null) return d;
            try { if (t.Type == JTokenType.String) { int i; return int.TryParse((string)t, out i) ? i : d; } return (int)Math.Round((double)t); }
            catch { return d; }
        }
        /// <summary>
        /// Strings are parsed with the invariant culture, so "1.5" reads as 1.5 on any machine
        /// locale. "1,5" fails under NumberStyles.Float and returns d.
        /// </summary>
        private static float Flt(JObject a, string k, float d)
        {
            var t = a[k]; if (t == null) return d;
            try { if (t.Type == JTokenType.String) { float f; return float.TryParse((string)t, NumberStyles.Float, CultureInfo.InvariantCulture, out f) ? f : d; } return (float)t; }
            catch { return d; }
        }
        /// <summary>
        /// A JSON boolean is used as is. Any other token is lower-cased and compared against a
        /// small list of yes-words. Everything else, such as "false", "0" or junk, reads as false;
        /// the default d applies only when the key is absent.
        /// </summary>
        private static bool Bool(JObject a, string k, bool d)
        {
            var t = a[k]; if (t == null) return d;
            if (t.Type == JTokenType.Boolean) return (bool)t;
            var s = t.ToString().ToLowerInvariant();
            return s == "true" || s == "1" || s == "on" || s == "yes" || s == "开" || s == "是";
        }

        // ---------------- authority / availability ----------------

        internal static string Missing()
        {
            // Returns a permission explanation only while in a multiplayer room without owner
            // rights. Single-player and out-of-room cases return an empty string.
            if (Net.Multiplayer && Net.InRoom && !Net.OwnerCanAct)
                return "You are a normal player in this room, so you do not have co-owner permission (房主权限). Only the room owner can grant it: Menu > Team > Players > 'Give co-owner'.";
            return "";
        }
        private static void NeedOwner()
        {
            // Checks local owner or co-owner rights only; the host's mod status is not checked
            // here. The message tells the model not to try another tool to get around the refusal.
            if (!Net.OwnerCanAct) throw new AiDeny("DENIED: this needs co-owner permission (房主权限) or being the room owner, and the local player does not have it. Only the room owner can grant it (Menu > Team > Players > Give co-owner). Tell the player plainly; do not try another tool to get around it.");
        }
        /// <summary>
        /// Room-level actions need both local rights and the mod on the master client. NeedOwner
        /// runs first, so a player without rights sees the permission message rather than the
        /// host-mod one.
        /// </summary>
        private static void NeedRoom() { NeedOwner(); if (!Net.HostHasMod) throw new AiDeny("DENIED: the current host (master client) does not have HostToolkit installed, so room-level features cannot take effect. The host needs to install HostToolkit (1.2.x)."); }
        private static void NeedInLevel()
        {
            // Level, shop, lobby and arena all count as game scenes. Any exception from these
            // scene queries is swallowed and treated as "not in a scene".
            var in_ = false; try { in_ = SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena(); } catch { }
            if (!in_) throw new AiDeny("NOT AVAILABLE: the player is not in a game scene right now (main menu / loading). Ask them to start or join a game first.");
        }

        // ---------------- lookup ----------------

        /// <summary>Exact or fuzzy match; throws AiDeny with the candidates on a miss.</summary>
        internal static PlayerAvatar FindPlayer(string q)
        {
            // Empty or whitespace names and the self words all map to the local player. So a tool
            // called with no target name acts on the caller.
            if (string.IsNullOrWhiteSpace(q) || q == "me" || q == "self" || q == "我" || q == "自己")
            {
                var me = Admin.Me;
                if (!me) throw new AiDeny("NOT AVAILABLE: the local player is not spawned yet.");
                return me;
            }
            var all = Admin.Players();
            // An exact case-insensitive match wins only when it is unique. Two players with the
            // same name fall through to the substring pass, which then reports both as ambiguous.
            var hits = all.Where(p => string.Equals(p.playerName, q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0];
            // Substring pass: for example 'bo' matches both 'Bob' and 'Bobby'. One hit is
            // returned, several throw AMBIGUOUS with the candidates, and none throws NOT FOUND
            // listing everyone present.
            var fuzzy = all.Where(p => (p.playerName ?? "").IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (fuzzy.Count == 1) return fuzzy[0];
            if (fuzzy.Count > 1) throw new AiDeny("AMBIGUOUS player name '" + q + "', candidates: " + string.Join(", ", fuzzy.Select(p => p.playerName).ToArray()) + ". Ask the player which one.");
            throw new AiDeny("NOT FOUND: no player named '" + q + "'. Players now: " + string.Join(", ", all.Select(p => p.playerName).ToArray()));
        }

        /// <summary>
        /// Uses Unity's object truthiness, so a destroyed or missing avatar prints '?' instead of
        /// throwing.
        /// </summary>
        private static string PName(PlayerAvatar p) { return p ? p.playerName : "?"; }

        /// <summary>
        /// Destination words -> world position. Words: me, truck, extraction_N, cart_N, player:<name>, random.
        /// </summary>
        internal static Vector3 Dest(string d, out string label)
        {
            // Null means 'me'. The lower-cased copy s is used for matching the keywords, while the
            // original d keeps its case for the player-name lookup.
            d = (d ?? "me").Trim();
            var s = d.ToLowerInvariant();
            // The label defaults to the 'in front of me' text, and each later branch overwrites it
            // with its own destination.
            label = L.T("我面前");
            if (s == "" || s == "me" || s == "front" || s == "self")
            {
                if (!Admin.Me) throw new AiDeny("NOT AVAILABLE: the local player is not spawned yet.");
                // The position is two metres ahead of the local player, raised 0.3 above that
                // point.
                return Admin.MyFront(2f) + Vector3.up * 0.3f;
            }
            if (s == "truck")
            {
                var t = Admin.TruckPos();
                if (!t.HasValue) throw new AiDeny("NOT AVAILABLE: the truck position is unknown (not in a level or truck scene).");
                label = L.T("卡车"); return t.Value + Vector3.up * 0.3f;
            }
            if (s == "random") { label = L.T("地图随机"); return Admin.RandomLevelPoint(); }
            // Only the 'player:' prefix is matched in lower case. Substring(7) cuts the prefix off
            // the original d, so 'player:Bob' searches for 'Bob' with its case kept.
            if (s.StartsWith("player:"))
            {
                var p = FindPlayer(d.Substring(7).Trim());
                label = PName(p);
                return Admin.FrontOf(p, 1.5f) + Vector3.up * 0.2f;
            }
            // Every digit in the word is joined into one index. So 'extraction_2' gives 2, a bare
            // 'extraction' gives 1, and 'cart12' gives 12. A digit run too long for int makes
            // int.Parse throw OverflowException instead of AiDeny.
            var digits = new string(s.Where(char.IsDigit).ToArray());
            int idx = digits.Length > 0 ? int.Parse(digits) : 1;
            if (s.StartsWith("extraction") || s.StartsWith("提交点"))
            {
                var list = Admin.Extractions();
                // Indexes are 1-based, as the tool descriptions promise, so list[idx - 1] is
                // reached only after this range check passes.
                if (idx < 1 || idx > list.Count) throw new AiDeny("NOT FOUND: extraction point " + idx + " does not exist (there are " + list.Count + ").");
                label = L.F("提交点 {0}", idx);
                return Admin.ExtractionFront(list[idx - 1]);
            }
            if (s.StartsWith("cart"))
            {
                var list = Admin.Carts();
                if (idx < 1 || idx > list.Count) throw new AiDeny("NOT FOUND: cart " + idx + " does not exist (there are " + list.Count + ").");
                label = L.F("推车 {0}", idx);
                return Admin.CartSide(list[idx - 1]);
            }
            throw new AiDeny("BAD ARGUMENT: destination '" + d + "' is not understood. Use: me, truck, extraction_1.., cart_1.., player:<name>, random.");
        }

        /// <summary>Fuzzy pick over exact-first. on miss/ambiguous throws with candidates.</summary>
        private static T PickOne<T>(List<T> list, Func<T, string> name, Func<T, string> raw, string q, string what)
        {
            // Matches against both the display name and the raw name. A unique exact match on
            // either one wins, otherwise a unique case-insensitive substring match. Several exact
            // hits fall through to the substring pass and are reported as ambiguous there.
            if (string.IsNullOrWhiteSpace(q)) throw new AiDeny("BAD ARGUMENT: name is empty. Use search_catalog to find exact names.");
            var hits = list.Where(x => string.Equals(name(x), q, StringComparison.OrdinalIgnoreCase) || string.Equals(raw(x), q, StringComparison.OrdinalIgnoreCase)).ToList();
            if (hits.Count == 1) return hits[0];
            var fuzzy = list.Where(x => name(x).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0 || raw(x).IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (fuzzy.Count == 1) return fuzzy[0];
            // When the source list itself is empty, the message adds a hint about why the catalog
            // has no entries.
            if (fuzzy.Count == 0) throw new AiDeny("NOT FOUND: no " + what + " matches '" + q + "'. Use search_catalog to see exact names" + (list.Count == 0 ? " (the catalog is empty: the player must enter a level once so the game loads its data)" : "") + ".");
            // Only the first 12 display names are listed, which keeps the reply short when a broad
            // query matches many entries.
            throw new AiDeny("AMBIGUOUS: several " + what + " match '" + q + "': " + string.Join(", ", fuzzy.Take(12).Select(name).ToArray()) + ". Ask the player which one.");
        }

        // ---------------- the tools ----------------

        private static void Reg(List<AiTool> l, string name, string title, string icon, int level, string desc, JObject schema, Func<JObject, string> run, Func<JObject, string> detail = null, bool silent = false)
        {
            l.Add(new AiTool { Name = name, Title = title, Icon = icon, Level = level, Desc = desc, Schema = schema, Run = run, Detail = detail, Silent = silent });
        }

        private static List<AiTool> Build()
        {
            var l = new List<AiTool>();
            // Switch ids and names are read once here and baked into both the id enum and the
            // set_toggle description text.
            var toggleIds = Keys.All.Select(b => b.Id).ToArray();
            var toggleList = string.Join("; ", Keys.All.Select(b => b.Id + "=" + b.Name).ToArray());

            // ===== queries (level 0) =====
            Reg(l, "get_state", "查询状态", "eye", 0, "Get a fresh, detailed snapshot of the game: scene, level, money, haul, players with HP, enemies nearby, valuables, extraction points, the local player's role/permissions and the host's mod status.", Sch(null), a => AiContext.Snapshot(true), null, true);
            Reg(l, "list_players", "查询玩家", "users", 0, "List every player in the room: name, role, HP, dead or alive, mod version, ping, distance to the local player.", Sch(null), a => AiContext.PlayersText(), null, true);
            Reg(l, "list_extractions", "查询提交点", "flag", 0, "List extraction points with index, status, distance to the local player, distance from the truck spawn, and which one is farthest from the truck (recommended when the player has no preference).", Sch(null), a => AiContext.ExtractionsText(), null, true);
            Reg(l, "list_enemies", "查询怪物", "paw", 0, "List enemies alive in the current level with name, HP and distance.", Sch(null), a => AiContext.EnemiesText(), null, true);
            Reg(l, "list_valuables", "查询贵重物品", "coin", 0, "List the most valuable objects lying in the level (count, total value and the top 15 with value and distance).", Sch(null), a => AiContext.ValuablesText(), null, true);
            Reg(l, "list_objects", "查询物体", "search", 0, "List everything on the map with '#index' (nearest first): valuables, weapons/items, carts and enemies, each with name, info and distance. Use '#index', the exact name or 'nearest' with move_object / destroy_object / kill_enemy / remove_enemy / go_to_object.",
                Sch(null, P("kind", "string", "Which kind, optional", "valuable", "item", "cart", "enemy", "all")),
                a => AiContext.ObjectsText(Str(a, "kind")), null, true);
            Reg(l, "list_upgrades", "查询升级", "slider", 0, "List the local player's upgrade levels (short name, display name, level). Use the short name with set_upgrade.", Sch(null), a => AiContext.UpgradesText(), null, true);
            Reg(l, "list_levels", "查询关卡", "globe", 0, "List the levels, shops and arenas the game can switch to.", Sch(null), a => AiContext.LevelsText(), null, true);
            Reg(l, "search_catalog", "查询图鉴", "search", 0, "Search names the game can spawn. kind = valuable | item | enemy | token. Returns up to 25 exact names; use one of them in spawn_* tools.",
                Sch(new[] { "kind" }, P("kind", "string", "What to search", "valuable", "item", "enemy", "token"), P("query", "string", "Part of a name in the player's language or English; empty lists the first 25")),
                a => SearchCatalog(Str(a, "kind"), Str(a, "query")), null, true);
            Reg(l, "lookup_knowledge", "查资料", "search", 0, "Look up the built-in knowledge base about R.E.P.O. (enemies, items, levels, controls, rules) and about HostToolkit (every feature, permission, hotkey). Use this before answering detailed questions instead of guessing. Query in English or Chinese keywords.",
                Sch(new[] { "query" }, P("query", "string", "Keywords, e.g. 'Huntsman', 'extraction point', 'God mode', 'handover'")),
                a => AiKnow.Lookup(Str(a, "query"), 7000, 1), null, true);

            // ===== menu / memory (level 0) =====
            Reg(l, "find_feature", "找功能", "search", 0, "Search the HostToolkit menu for a feature by name or alias. Returns matching features with their menu path.",
                Sch(new[] { "query" }, P("query", "string", "Feature name or keyword")),
                a => Ui.AiFindFeature(Str(a, "query")), null, true);
            // Unlike find_feature, open_feature passes a Detail delegate showing the feature name
            // and does not set the silent flag.
            Reg(l, "open_feature", "打开功能", "wand", 0, "Open the HostToolkit menu and jump to a feature (like clicking a search result); the feature blinks for 3 seconds. Allowed in every AI permission mode because it only moves the menu.",
                Sch(new[] { "name" }, P("name", "string", "Feature name exactly as returned by find_feature")),
                a => Ui.AiOpenFeature(Str(a, "name")), a => Str(a, "name"));
            // Run returns at once without waiting, and the seconds argument is never read here.
            Reg(l, "wait_seconds", "等待", "dot", 0, "Wait a few seconds (1-10) before the next step, for example to let valuables settle after moving them. The engine performs the wait.",
                Sch(new[] { "seconds" }, P("seconds", "number", "Seconds to wait, 1-10")),
                a => "ok: waited", null, true);
            // Remember below trims the fact, caps its length and writes the history. Detail shows
            // the fact itself.
            Reg(l, "remember", "记住", "pin", 0, "Save one short fact to this save's long-term memory (player preferences, plans, names, house rules). Max 200 characters. Only save things worth remembering later.",
                Sch(new[] { "fact" }, P("fact", "string", "The fact to remember")),
                a => Remember(Str(a, "fact")), a => Str(a, "fact"));

            // ===== safe self toggles (level 1) =====
            Reg(l, "set_toggle", "切换开关", "slider", 1, "Turn one of the HostToolkit switches on or off. ids: " + toggleList + ". Some need co-owner permission (the result will say so); God, Stamina, InfJump, Rainbow, InfGrabRange, Wings and Esp work for everyone.",
                Sch(new[] { "id", "on" }, P("id", "string", "Switch id", toggleIds), P("on", "boolean", "true to turn on, false to turn off")),
                ToggleRun, ToggleDetail);
            // No rights check, since this moves only the local player. NeedInLevel runs before
            // Dest, and the dead or unspawned check runs after it.
            Reg(l, "teleport_self", "传送自己", "pin", 1, "Teleport the local player. Works for everyone.",
                Sch(new[] { "destination" }, P("destination", "string", DestDesc)),
                a =>
                {
                    NeedInLevel();
                    string where;
                    Vector3 pos = Dest(Str(a, "destination"), out where);
                    var me = Admin.Me;
                    if (!me || me.deadSet) throw new AiDeny("NOT AVAILABLE: the local player is dead or not spawned.");
                    Act.Teleport(me, pos);
                    return "ok: teleported local player to " + where;
                },
                a => L.T("目标位置") + ": " + Str(a, "destination"));
            Reg(l, "set_soul", "灵魂出窍", "eye", 1, "Turn soul out-of-body on or off for the local player. While on, the body stays where it is and the first-person view flies free; the player presses L to bring the body to the soul. Works for everyone. Optional speed in m/s (1-60).",
                Sch(new[] { "action" }, P("action", "string", "on, off or toggle", "on", "off", "toggle"), P("speed", "number", "Flight speed in m/s, 1-60 (optional)")),
                a =>
                {
                    // The speed is applied before the on/off switch, so it also changes while
                    // already flying, clamped to 1..60.
                    var want = Str(a, "action").ToLowerInvariant();
                    if (a["speed"] != null) Soul.Speed = Mathf.Clamp(Flt(a, "speed", Soul.Speed), 1f, 60f);
                    // 'on' forces on and 'off' forces off. Anything else, including 'toggle' or
                    // empty, flips the current state. For example, 'toggle' while Active gives
                    // on=false, so Stop runs.
                    bool on = want == "on" || (want != "off" && !Soul.Active);
                    if (on && !Soul.Active) Soul.Toggle();
                    else if (!on && Soul.Active) Soul.Stop();
                    return "ok: soul out-of-body is " + (Soul.Active ? "ON" : "OFF");
                },
                a => Str(a, "action"));
            Reg(l, "set_wings", "翅膀外观", "wand", 1, "Set the always-on tumbling wings: on/off, colour preset (original, pink, red, blue, green, purple, gold, cyan, rainbow), size (0.3-3x) and the wing sound. Works for everyone, other players see it.",
                Sch(new[] { "on" }, P("on", "boolean", "Show the wings"), P("color", "string", "Colour preset", "original", "pink", "red", "blue", "green", "purple", "gold", "cyan", "rainbow"), P("size", "number", "Size multiplier, 0.3-3"), P("sound", "boolean", "Play the wing whoosh")),
                a =>
                {
                    // on defaults to true, so a call that only sets colour or size also turns the
                    // wings on.
                    Self.Wings = Bool(a, "on", true);
                    var c = Str(a, "color").ToLowerInvariant();
                    // The colour is looked up in WingFx.Names first, then by position in a fixed
                    // English list. An empty or unknown colour keeps the current index, and the
                    // final clamp keeps the index inside WingFx.Names.
                    int ci = c.Length == 0 ? -1 : Array.FindIndex(WingFx.Names, n => n.Equals(c, StringComparison.OrdinalIgnoreCase) || n.Equals(c ?? "", StringComparison.OrdinalIgnoreCase));
                    if (ci < 0 && c.Length > 0) { var names = new[] { "original", "pink", "red", "blue", "green", "purple", "gold", "cyan", "rainbow" }; ci = Array.IndexOf(names, c); }
                    if (ci < 0) ci = Self.WingColor;
                    Self.WingColor = Mathf.Clamp(ci, 0, WingFx.Names.Length - 1);
                    // size and sound change only when present in the arguments, so omitted fields
                    // keep their stored values.
                    if (a["size"] != null) Self.WingSize = Mathf.Clamp(Flt(a, "size", Self.WingSize), 0.3f, 3f);
                    if (a["sound"] != null) Self.WingSound = Bool(a, "sound", true);
                    return "ok: wings " + (Self.Wings ? "ON" : "OFF") + ", color " + WingFx.Names[Self.WingColor] + ", size " + Self.WingSize.ToString("0.0") + ", sound " + (Self.WingSound ? "on" : "off");
                },
                a => Str(a, "on") + " " + Str(a, "color"));
            Reg(l, "set_eye_color", "眼睛颜色", "eye", 1, "Change the local player's eye colour. Use preset = red, green, pink, orange, black or yellow to use the game's own eye override, which the game syncs to everyone including players without the mod. preset = custom (or left/right hex) gives exact colours but only players who have the mod see them. The game's eyes are one mesh, so most of the time both eyes change together.",
                Sch(new[] { "on" }, P("on", "boolean", "Eye colour on"), P("preset", "string", "red, green, pink, orange, black, yellow or custom", "red", "green", "pink", "orange", "black", "yellow", "custom"), P("cycle", "boolean", "Cycle the colours"), P("left", "string", "Left eye RRGGBB hex, e.g. 5588ff"), P("right", "string", "Right eye RRGGBB hex"), P("speed", "number", "Cycle speed, 0.05-2")),
                a =>
                {
                    // on defaults to true, so setting just a preset or hex colour also turns eye
                    // colour on.
                    Self.EyeOn = Bool(a, "on", true);
                    var pre = Str(a, "preset").Trim().ToLowerInvariant();
                    if (pre.Length > 0)
                    {
                        // 'custom' becomes index -1. Other names are compared with
                        // Eyes.PresetNames and their translated forms, then by position in a fixed
                        // English list. An unrecognised name such as 'purple' falls back to index
                        // 0.
                        int pi = pre == "custom" ? -1 : Array.FindIndex(Eyes.PresetNames, n => n == pre || L.T(n).ToLowerInvariant() == pre);
                        if (pre != "custom" && pi < 0) { int i2 = Array.IndexOf(new[] { "red", "green", "pink", "orange", "black", "yellow" }, pre); pi = i2 >= 0 ? i2 : 0; }
                        Self.EyePreset = pi;
                    }
                    // cycle and speed change only when the key is present, so omitted fields keep
                    // their stored values.
                    if (a["cycle"] != null) Self.EyeCycle = Bool(a, "cycle", false);
                    Color cl, cr;
                    // Any '#' the model included is trimmed and one is added back. An empty or bad
                    // hex fails TryParseHtmlString and leaves the stored eye colour unchanged.
                    if (ColorUtility.TryParseHtmlString("#" + Str(a, "left").Trim('#'), out cl)) Self.EyeColorL = cl;
                    if (ColorUtility.TryParseHtmlString("#" + Str(a, "right").Trim('#'), out cr)) Self.EyeColorR = cr;
                    if (a["speed"] != null) Self.EyeSpeed = Mathf.Clamp(Flt(a, "speed", Self.EyeSpeed), 0.05f, 2f);
                    return "ok: eye colour " + (Self.EyeOn ? "ON" : "OFF") + (Self.EyeCycle ? " (cycling)" : "");
                },
                a => Str(a, "on"));

            // ===== target player actions (level 1) =====
            Reg(l, "heal", "回满血", "heart", 1, "Heal a player to full HP. target = a player name, 'me', or 'all'. Healing yourself works for everyone; healing others needs co-owner permission and the host must have the mod.",
                Sch(new[] { "target" }, P("target", "string", "Player name, 'me' or 'all'")),
                a => AidRun(Str(a, "target"), false), a => L.T("目标") + ": " + Str(a, "target"));

            // ===== player help / harm (level 2) =====
            Reg(l, "revive", "复活", "refresh", 2, "Revive a dead player (target = player name, 'me' or 'all'). Reviving yourself also needs co-owner permission.",
                Sch(new[] { "target" }, P("target", "string", "Player name, 'me' or 'all'")),
                a => AidRun(Str(a, "target"), true), a => L.T("目标") + ": " + Str(a, "target"));
            // Needs room rights. A co-owner's limits are enforced per target through
            // Act.CanTarget, not by the schema.
            Reg(l, "teleport_player", "传送玩家", "pin", 2, "Teleport another player (or all other players) to a destination. Needs co-owner permission; a co-owner cannot move the owner or other co-owners.",
                Sch(new[] { "target", "destination" }, P("target", "string", "Player name or 'all'"), P("destination", "string", DestDesc)),
                a =>
                {
                    // NeedRoom runs before NeedInLevel, so a missing permission is reported ahead
                    // of a wrong scene.
                    NeedRoom(); NeedInLevel();
                    string where; Vector3 pos = Dest(Str(a, "destination"), out where);
                    int n = 0;
                    var skipped = new List<string>();
                    var who = Str(a, "target");
                    // 'all' means every other player: the local player is left out. A single name
                    // goes through FindPlayer, and that name can also resolve to the local player.
                    var targets = who == "all" ? Admin.Players().Where(p => !p.isLocal).ToList() : new List<PlayerAvatar> { FindPlayer(who) };
                    for (int i = 0; i < targets.Count; i++)
                    {
                        var p = targets[i];
                        // Players the caller has no authority over are skipped and named in the
                        // reply. The rest of the batch still runs.
                        if (!Act.CanTarget(p)) { skipped.Add(PName(p)); continue; }
                        // Scatter receives the slot index i and the total count. i also counts
                        // skipped players, so slots follow each player's position in the target
                        // list.
                        Act.Teleport(p, Admin.Scatter(pos, i, targets.Count)); n++;
                    }
                    return "ok: teleported " + n + " player(s) to " + where + (skipped.Count > 0 ? "; skipped (no authority over them): " + string.Join(", ", skipped.ToArray()) : "");
                }, a => Str(a, "target") + " > " + Str(a, "destination"));
            // kill, kick and ban all go through HarmRun, which enforces room rights. The
            // confirmation the descriptions ask for is left to the model.
            Reg(l, "kill_player", "杀死", "skull", 2, "Kill a player. Ask the player to confirm first in chat unless they were explicit.",
                Sch(new[] { "target" }, P("target", "string", "Player name or 'all'")), a => HarmRun(Str(a, "target"), "kill"), a => L.T("目标") + ": " + Str(a, "target"));
            Reg(l, "kick_player", "踢出", "door", 2, "Kick a player out of the room. Ask the player to confirm first unless explicit.",
                Sch(new[] { "target" }, P("target", "string", "Player name")), a => HarmRun(Str(a, "target"), "kick"), a => L.T("目标") + ": " + Str(a, "target"));
            Reg(l, "ban_player", "封禁", "ban", 2, "Permanently ban a player (cannot rejoin). Always confirm with the player in chat first.",
                Sch(new[] { "target" }, P("target", "string", "Player name")), a => HarmRun(Str(a, "target"), "ban"), a => L.T("目标") + ": " + Str(a, "target"));

            // ===== generic toggles by id =====
            Reg(l, "set_player_effect", "玩家效果", "bolt", 2, "Turn a continuous per-player effect on or off. effect: void_loop, tumble_loop, death_loop, pin_front, tranq, roll_drone, zap, blast, god, no_aggro, stamina, screamer.",
                Sch(new[] { "target", "effect", "on" }, P("target", "string", "Player name or 'all'"), P("effect", "string", "Effect", "void_loop", "tumble_loop", "death_loop", "pin_front", "tranq", "roll_drone", "zap", "blast", "god", "no_aggro", "stamina", "screamer"), P("on", "boolean", "true / false")),
                EffectRun, a => Str(a, "target") + ": " + Str(a, "effect") + (Bool(a, "on", true) ? " ON" : " OFF"));

            // ===== room only, no players involved (level 2) =====
            Reg(l, "extraction", "提交点操作", "flag", 2, "Control an extraction point: activate (only one can be active at a time), close, or finish (complete instantly). index is 1-based. Use list_extractions first and ask the player which one if they did not say.",
                Sch(new[] { "action", "index" }, P("action", "string", "What to do", "activate", "close", "finish"), P("index", "integer", "1-based extraction point number")),
                ExtractionRun, a => L.F("提交点 {0}", Int(a, "index", 0)) + " · " + Str(a, "action"));
            // count and destination are listed as required. SpawnRun still defaults count to 1,
            // and Dest treats an empty destination as 'me'.
            Reg(l, "spawn", "生成", "box", 2, "Spawn things into the level. kind = valuable | item | enemy | token(0..3 rarity). name must be an exact name from search_catalog. Ask the player for count and destination if they did not say. count 1-50.",
                Sch(new[] { "kind", "name", "count", "destination" }, P("kind", "string", "What to spawn", "valuable", "item", "enemy", "token"), P("name", "string", "Exact name from search_catalog (for token: 0 common, 1 uncommon, 2 rare, 3 ultra-rare)"), P("count", "integer", "How many, 1-50"), P("destination", "string", DestDesc)),
                SpawnRun, a => Str(a, "name") + " x" + Int(a, "count", 1) + " > " + Str(a, "destination"));
            Reg(l, "move_valuables", "搬运贵重物品", "truck", 2, "Move ALL matching valuables lying in the level to a destination (for example every valuable to an extraction point). Optional min_value filter. For ONE object use move_object. Tip: valuables break when thrown into a point; offer to turn on 'ValIndestructible' first and off again afterwards.",
                Sch(new[] { "destination" }, P("destination", "string", DestDesc), P("min_value", "integer", "Only valuables worth at least this many dollars (optional)")),
                MoveValuablesRun, a => L.T("目标位置") + ": " + Str(a, "destination"));
            // kind is not required. When it is absent or unknown, KindOf returns -1 and PickObj
            // searches every kind.
            Reg(l, "move_object", "搬运单个物体", "pin", 2, "Move ONE object to a destination: a valuable, a weapon/item, a cart or an enemy. target = '#3' from list_objects, the exact name, or 'nearest'. kind is optional (valuable | item | cart | enemy | auto). Use move_valuables only when the player means everything. Valuables may take impact damage; ValIndestructible protects them.",
                Sch(new[] { "target", "destination" }, P("kind", "string", "What kind, optional (auto searches everything)", "auto", "valuable", "item", "cart", "enemy"), P("target", "string", "'#index' from list_objects, exact name, or 'nearest'"), P("destination", "string", DestDesc)),
                MoveObjRun, a => Str(a, "target") + " > " + Str(a, "destination"));
            Reg(l, "kill_enemy", "杀死单个怪物", "skull", 2, "Kill ONE enemy in the level ('#index' from list_objects, name, or 'nearest'). For every enemy use enemies_all. Killed enemies may respawn later; remove_enemy deletes one for good.",
                Sch(new[] { "target" }, P("target", "string", "'#index', name, or 'nearest'")), KillOneRun, a => Str(a, "target"));
            Reg(l, "remove_enemy", "删除单个怪物", "ban", 2, "Remove ONE enemy for the rest of this level so it cannot respawn. target = '#index', name or 'nearest'.",
                Sch(new[] { "target" }, P("target", "string", "'#index', name, or 'nearest'")), RemoveOneRun, a => Str(a, "target"));
            // The schema has no kind property, so DestroyOneRun normally searches every kind and
            // then refuses a pick that turns out to be an enemy.
            Reg(l, "destroy_object", "摧毁物体", "cross", 2, "Destroy ONE valuable, weapon/item or cart permanently. target = '#index', name or 'nearest'. Not for enemies (use kill_enemy / remove_enemy).",
                Sch(new[] { "target" }, P("target", "string", "'#index', name, or 'nearest'")), DestroyOneRun, a => Str(a, "target"));
            // Level 1 and no room rights: GoToOneRun moves only the local player. The schema has
            // no kind, so every kind is searched.
            Reg(l, "go_to_object", "我到物体旁", "pin", 1, "Teleport the local player right next to an object, cart or enemy. Works for every player. target = '#index', name or 'nearest'.",
                Sch(new[] { "target" }, P("target", "string", "'#index', name, or 'nearest'")), GoToOneRun, a => Str(a, "target"));
            // Only the exact word 'revive' revives. Any other action, including an empty one,
            // takes the kill branch. This tool checks room rights but not the scene.
            Reg(l, "enemies_all", "全部怪物", "skull", 2, "Kill every enemy in the level (action=kill) or revive the dead ones (action=revive).",
                Sch(new[] { "action" }, P("action", "string", "kill or revive", "kill", "revive")),
                a => { NeedRoom(); if (Str(a, "action") == "revive") { Act.ReviveEnemies(); return "ok: revive-all-enemies sent"; } Act.KillAllEnemies(); return "ok: kill-all-enemies sent"; }, a => Str(a, "action"));
            // The amount is clamped to 0..999,999,999. A missing or unreadable amount becomes 0.
            Reg(l, "set_money", "设置金钱", "coin", 2, "Set the run's money to an exact amount (in the same unit the menu shows, thousands of dollars). Only change when the player asks for a specific amount.",
                Sch(new[] { "amount" }, P("amount", "integer", "New money amount, 0 to 999999999")),
                a => { NeedRoom(); var v = Mathf.Clamp(Int(a, "amount", 0), 0, 999999999); Act.SetMoney(v); return "ok: money set to " + v; }, a => "$" + Int(a, "amount", 0));
            Reg(l, "set_upgrade", "道具升级", "slider", 2, "Add or remove levels of one of the local player's upgrades. short_name comes from list_upgrades. amount may be negative.",
                Sch(new[] { "short_name", "amount" }, P("short_name", "string", "Upgrade short name"), P("amount", "integer", "Levels to add (negative removes)")),
                a =>
                {
                    NeedRoom();
                    var name = Str(a, "short_name");
                    if (!Ui.AiUpgradeExists(name)) throw new AiDeny("NOT FOUND: upgrade '" + name + "'. Call list_upgrades for valid names.");
                    // The amount defaults to 1 and is clamped to -50..50 levels per call. The name
                    // check above runs before anything changes.
                    int amt = Mathf.Clamp(Int(a, "amount", 1), -50, 50);
                    Act.Upgrade(name, amt);
                    return "ok: upgrade " + name + " " + (amt >= 0 ? "+" : "") + amt;
                }, a => Str(a, "short_name") + " " + Int(a, "amount", 1));
            Reg(l, "level", "切换关卡", "globe", 2, "Change level. action: next (finish and go to next), goto (go to the named level, optional number), reload (restart the current level). This leaves the current level, so confirm with the player first.",
                Sch(new[] { "action" }, P("action", "string", "next, goto or reload", "next", "goto", "reload"), P("name", "string", "Level name for goto (see list_levels)"), P("number", "integer", "Optional level number to set")),
                LevelRun, a => Str(a, "action") + (string.IsNullOrEmpty(Str(a, "name")) ? "" : " " + Str(a, "name")));
            // Needs only local rights, not the host mod, because these numbers change the local
            // player's own settings.
            Reg(l, "set_self_number", "调整数值", "slider", 2, "Change a movement number for the local player: fly_speed (2-60), move_mul, sprint_mul, crouch_mul, jump_mul (0.2-5), tumble_mul (1-10). Needs co-owner permission.",
                Sch(new[] { "name", "value" }, P("name", "string", "Which number", "fly_speed", "move_mul", "sprint_mul", "crouch_mul", "jump_mul", "tumble_mul"), P("value", "number", "New value")),
                a =>
                {
                    NeedOwner();
                    // value defaults to 1 when missing or unreadable. fly_speed is clamped to
                    // 2..60, tumble_mul to 1..10, and the other multipliers to 0.2..5. Each
                    // multiplier also sets MoveCustom.
                    float v = Flt(a, "value", 1f);
                    switch (Str(a, "name"))
                    {
                        case "fly_speed": Self.FlySpeed = Mathf.Clamp(v, 2f, 60f); break;
                        case "move_mul": Self.MoveCustom = true; Self.MoveMul = Mathf.Clamp(v, 0.2f, 5f); break;
                        case "sprint_mul": Self.MoveCustom = true; Self.SprintMul = Mathf.Clamp(v, 0.2f, 5f); break;
                        case "crouch_mul": Self.MoveCustom = true; Self.CrouchMul = Mathf.Clamp(v, 0.2f, 5f); break;
                        case "jump_mul": Self.MoveCustom = true; Self.JumpMul = Mathf.Clamp(v, 0.2f, 5f); break;
                        case "tumble_mul": Self.MoveCustom = true; Self.TumbleMul = Mathf.Clamp(v, 1f, 10f); break;
                        default: throw new AiDeny("BAD ARGUMENT: unknown number name.");
                    }
                    return "ok: " + Str(a, "name") + " = " + v.ToString("0.##", CultureInfo.InvariantCulture);
                }, a => Str(a, "name") + " = " + Str(a, "value"));
            Reg(l, "handover_room", "转交房间", "key", 2, "Hand the room to a player with the mod so the room survives when the owner leaves (owner only). Pass an empty name to cancel the handover.",
                Sch(new[] { "target" }, P("target", "string", "Player name, or empty to cancel")),
                a =>
                {
                    // Checks the actual room owner, not co-owner rights, so a co-owner is refused.
                    if (!Net.IsRoomOwner) throw new AiDeny("DENIED: only the room owner can hand over the room.");
                    var name = Str(a, "target");
                    // An empty or whitespace name cancels a pending handover instead of looking up
                    // a player.
                    if (string.IsNullOrWhiteSpace(name)) { Net.CancelTransfer(); return "ok: handover cancelled"; }
                    var p = FindPlayer(name);
                    Net.TransferRoom(Net.SidOf(p), p.playerName);
                    return "ok: handover requested for " + p.playerName + " (they need the mod; the menu shows the result)";
                }, a => Str(a, "target"));

            return l;
        }

        // ---------------- toggle runs ----------------

        private static string ToggleRun(JObject a)
        {
            var id = Str(a, "id");
            var bind = Keys.Find(id);
            if (bind == null) throw new AiDeny("BAD ARGUMENT: unknown switch id.");
            // These six switches are room-level and go through NeedRoom, which needs rights plus
            // the host mod. Any other switch asks its own binding through Can().
            bool need_owner = new[] { "ZeroG", "InfEnergy", "TruckLock", "RoomLock", "ValWeightless", "ValIndestructible" }.Contains(bind.Id);
            if (need_owner) NeedRoom(); else if (!bind.Can()) throw new AiDeny("DENIED: the switch '" + bind.Name + "' needs co-owner permission (房主权限) and the local player does not have it. Only the room owner can grant it.");
            // on defaults to true. The reply reads the state back with Get, so it reports what the
            // switch holds after Set.
            bool on = Bool(a, "on", true);
            bind.Set(on);
            return "ok: " + bind.Name + " is now " + (bind.Get() ? "ON" : "OFF");
        }
        private static string ToggleDetail(JObject a)
        {
            // An unknown id still gives a card label, using the raw id text in place of the
            // translated switch name.
            var bind = Keys.Find(Str(a, "id"));
            return (bind != null ? L.T(bind.Name) : Str(a, "id")) + "  " + (Bool(a, "on", true) ? L.T("开") : L.T("关"));
        }

        private static string AidRun(string target, bool revive)
        {
            // 'all' (or the other all-word) needs room rights even for healing, unlike healing
            // oneself by name.
            if (target == "all" || target == "全部")
            {
                NeedRoom();
                int n = 0;
                foreach (var p in Admin.Players())
                {
                    if (!Act.CanAid(p)) continue;
                    // When reviving, living players are skipped, and so is the local player unless
                    // owner rights are present. When healing, every player that passes CanAid is
                    // counted, dead or alive.
                    if (revive) { if (!p.deadSet || (p.isLocal && !Net.OwnerCanAct)) continue; Act.Revive(p); }
                    else Act.Heal(p);
                    n++;
                }
                return "ok: " + (revive ? "revived " : "healed ") + n + " player(s)";
            }
            var t = FindPlayer(target);
            if (t.isLocal)
            {
                // healing or reviving yourself: no host involved
                if (revive) { NeedOwner(); if (!t.deadSet) throw new AiDeny("NOT NEEDED: the local player is not dead."); Act.Revive(t); return "ok: revived local player"; }
                Act.Heal(t); return "ok: healed local player to full";
            }
            // For other players the order is room rights, then authority over the target, then,
            // for revive, a check that the target is dead.
            NeedRoom();
            if (!Act.CanAid(t)) throw new AiDeny("DENIED: no authority over " + t.playerName + ".");
            if (revive && !t.deadSet) throw new AiDeny("NOT NEEDED: " + t.playerName + " is alive.");
            if (revive) Act.Revive(t); else Act.Heal(t);
            return "ok: " + (revive ? "revived " : "healed ") + t.playerName;
        }

        private static string HarmRun(string target, string what)
        {
            // Rights are checked before the target name is resolved, so a player without
            // permission never sees name lookup errors.
            NeedRoom();
            bool all = target == "all" || target == "全部";
            // 'all' is accepted only for kill, and it excludes the local player.
            if (all && what != "kill") throw new AiDeny("BAD ARGUMENT: kick and ban need one specific player name.");
            var list = all ? Admin.Players().Where(p => !p.isLocal).ToList() : new List<PlayerAvatar> { FindPlayer(target) };
            int n = 0;
            var skipped = new List<string>();
            foreach (var p in list)
            {
                // A named local target for kick or ban throws inside the loop. The list has one
                // entry, so nothing has been applied yet.
                if (what != "kill" && p.isLocal) throw new AiDeny("BAD ARGUMENT: cannot kick or ban the local player.");
                if (!Act.CanTarget(p)) { skipped.Add(p.playerName); continue; }
                // Already-dead players are skipped for kill and not counted in n.
                if (what == "kill") { if (p.deadSet) continue; Act.Kill(p); }
                else if (what == "kick") Act.Kick(p);
                else
                {
                    var sid = Net.SidOf(p);
                    // A ban needs the player's id string. If it cannot be read, the whole call
                    // stops with AiDeny.
                    if (string.IsNullOrEmpty(sid)) throw new AiDeny("NOT AVAILABLE: cannot read this player's SteamID right now.");
                    Act.Ban(sid, p.playerName);
                }
                n++;
            }
            return "ok: " + what + " applied to " + n + " player(s)" + (skipped.Count > 0 ? "; no authority over: " + string.Join(", ", skipped.ToArray()) : "");
        }

        private static string EffectRun(JObject a)
        {
            NeedRoom();
            string eff = Str(a, "effect"); bool on = Bool(a, "on", true);
            var target = Str(a, "target");
            List<PlayerAvatar> list;
            // 'all' leaves out the local player, except for god and stamina, where the local
            // player is included too.
            if (target == "all" || target == "全部") list = Admin.Players().Where(p => !p.isLocal || eff == "god" || eff == "stamina").ToList();
            else list = new List<PlayerAvatar> { FindPlayer(target) };
            HashSet<string> set = null;
            // Each effect maps to a shared per-player set held in Admin, and SetFlag receives
            // Admin.IndexOf of that set. screamer has no set and uses its own Act call.
            switch (eff)
            {
                case "void_loop": set = Admin.VoidLoop; break;
                case "tumble_loop": set = Admin.TumbleLoop; break;
                case "death_loop": set = Admin.DeathLoop; break;
                case "pin_front": set = Admin.PinFront; break;
                case "tranq": set = Admin.FxTranq; break;
                case "roll_drone": set = Admin.FxRoll; break;
                case "zap": set = Admin.FxZap; break;
                case "blast": set = Admin.FxBlast; break;
                case "god": set = Admin.God; break;
                case "no_aggro": set = Admin.NoAggro; break;
                case "stamina": set = Admin.Stamina; break;
                case "screamer": break;
                default: throw new AiDeny("BAD ARGUMENT: unknown effect.");
            }
            int n = 0;
            var skipped = new List<string>();
            foreach (var p in list)
            {
                // Targets without authority are collected and listed at the end, so partial
                // success is reported rather than thrown.
                if (!Act.CanTarget(p)) { skipped.Add(p.playerName); continue; }
                if (set == null) Act.Screamer(p, on); else Act.SetFlag(Admin.IndexOf(set), p, on);
                n++;
            }
            return "ok: " + eff + (on ? " ON" : " OFF") + " for " + n + " player(s)" + (skipped.Count > 0 ? "; no authority over: " + string.Join(", ", skipped.ToArray()) : "");
        }

        private static string ExtractionRun(JObject a)
        {
            // index defaults to 0 when missing, which fails the 1-based range check below.
            NeedRoom(); NeedInLevel();
            var list = Admin.Extractions();
            int i = Int(a, "index", 0);
            if (i < 1 || i > list.Count) throw new AiDeny("NOT FOUND: extraction point " + i + " does not exist (there are " + list.Count + ").");
            var p = list[i - 1];
            switch (Str(a, "action"))
            {
                // Each action checks its precondition through Admin before acting. activate passes
                // the point object, while close and finish pass its 0-based index.
                case "activate":
                    if (!Admin.CanActivateExtraction(p)) throw new AiDeny("NOT POSSIBLE: extraction point " + i + " cannot be activated now (another one is already active, it is already done, or it is locked).");
                    Act.ActivateExtraction(p); return "ok: activated extraction point " + i;
                case "close":
                    if (!Admin.CanCloseExtraction(p)) throw new AiDeny("NOT POSSIBLE: extraction point " + i + " is not active, so it cannot be closed.");
                    Act.CloseExtraction(i - 1); return "ok: closed extraction point " + i;
                case "finish":
                    if (!Admin.CanFinishExtraction(p)) throw new AiDeny("NOT POSSIBLE: extraction point " + i + " cannot be finished now (it must be active).");
                    Act.FinishExtraction(i - 1); return "ok: finished extraction point " + i;
            }
            throw new AiDeny("BAD ARGUMENT: action must be activate, close or finish.");
        }

        // ---------------- catalog / spawn ----------------

        private static string SearchCatalog(string kind, string q)
        {
            var all = new List<string>();
            switch (kind)
            {
                // Valuable entries carry a two-space '[price]' suffix. SpawnRun strips it with
                // StripTag, so a name copied straight from this output still resolves.
                case "valuable": foreach (var v in Admin.ValuablePrefabs()) all.Add(Admin.ValuableName(v) + "  [" + Admin.ValuablePriceCached(v) + "]"); break;
                case "item": foreach (var i in Admin.Items()) all.Add(Admin.ItemName(i)); break;
                case "enemy": foreach (var s in Admin.AllEnemySetups()) all.Add(Admin.EnemySetupName(s)); break;
                case "token": all.AddRange(new[] { "0 common token box", "1 uncommon token box", "2 rare token box", "3 ultra-rare token box" }); break;
                default: throw new AiDeny("BAD ARGUMENT: kind must be valuable, item, enemy or token.");
            }
            // The filter is a case-insensitive substring test on the formatted entry, so for
            // valuables the price text can match too. An empty query keeps everything.
            var hit = string.IsNullOrWhiteSpace(q) ? all : all.Where(n => n.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            // At most 25 names are returned plus a count of the rest. For example, 30 hits shows
            // 25 names, then '... 5 more'.
            var shown = hit.Take(25).ToList();
            if (shown.Count == 0)
            {
                // Empty results come back as text rather than an exception. The reply separates a
                // catalog that has not loaded from a query that matched nothing.
                if (all.Count == 0) return "EMPTY: the game has not loaded this catalog yet (enter a level once).";
                return "No match for '" + q + "'. " + all.Count + " names exist; try a shorter keyword.";
            }
            return string.Join("\n", shown.ToArray()) + (hit.Count() > 25 ? "\n... " + (hit.Count() - 25) + " more, narrow the query" : "");
        }

        private static string SpawnRun(JObject a)
        {
            // count is clamped to 1..50. The destination is resolved before the name, so a bad
            // destination is reported even when the name is also wrong.
            NeedRoom(); NeedInLevel();
            string kind = Str(a, "kind"); int count = Mathf.Clamp(Int(a, "count", 1), 1, 50);
            string where; Vector3 pos = Dest(Str(a, "destination"), out where);
            string name = Str(a, "name");
            switch (kind)
            {
                case "valuable":
                {
                    var list = Admin.ValuablePrefabs();
                    // Valuables match on display name or prefab name after the price tag is
                    // removed. Items and enemies use their asset name as the raw alternative.
                    var prefab = PickOne(list, Admin.ValuableName, x => x.PrefabName ?? "", StripTag(name), "valuable");
                    // Each copy gets its own Scatter slot i out of count.
                    for (int i = 0; i < count; i++) Act.SpawnValuable(prefab, Admin.Scatter(pos, i, count));
                    return "ok: spawned " + count + " x " + Admin.ValuableName(prefab) + " at " + where;
                }
                case "item":
                {
                    var prefab = PickOne(Admin.Items(), Admin.ItemName, x => x.name ?? "", name, "item");
                    for (int i = 0; i < count; i++) Act.SpawnItem(prefab, Admin.Scatter(pos, i, count));
                    return "ok: spawned " + count + " x " + Admin.ItemName(prefab) + " at " + where;
                }
                case "enemy":
                {
                    // Enemies are the only kind with an extra readiness gate before the name is
                    // matched.
                    if (!Admin.EnemySpawnAllowed()) throw new AiDeny("NOT AVAILABLE: the scene is not ready for spawning enemies yet (still loading). Try again in a moment.");
                    var prefab = PickOne(Admin.AllEnemySetups(), Admin.EnemySetupName, x => x.name ?? "", name, "enemy");
                    for (int i = 0; i < count; i++) Act.SpawnEnemy(prefab, Admin.Scatter(pos, i, count));
                    return "ok: spawned " + count + " x " + Admin.EnemySetupName(prefab) + " at " + where;
                }
                case "token":
                {
                    // A bare number such as "2", or the leading number of a catalog name such as
                    // "2 rare token box", is read as the rarity and clamped to 0..3. The
                    // word checks below run only when the name starts with a non-digit: "ultra"
                    // gives 3, "rare" without "un" gives 2, "uncommon" gives 1, anything else 0.
                    int lead;
                    // Int reads a JSON number directly, or a string only when the whole string is
                    // an integer. Otherwise -1 lets the leading-digit parse try next.
                    int rarity = Int(a, "name", -1);
                    if (rarity < 0 && int.TryParse(new string(name.TakeWhile(char.IsDigit).ToArray()), out lead)) rarity = lead;
                    // Example: '-2' parses to -2, the leading-digit parse finds no digits, and the
                    // clamp gives 0. '7' clamps to 3.
                    rarity = Mathf.Clamp(rarity, 0, 3);
                    if (!string.IsNullOrEmpty(name) && !char.IsDigit(name[0]))
                        rarity = name.ToLowerInvariant().Contains("ultra") ? 3 : (name.ToLowerInvariant().Contains("rare") && !name.ToLowerInvariant().Contains("un")) ? 2 : name.ToLowerInvariant().Contains("uncommon") ? 1 : 0;
                    for (int i = 0; i < count; i++) Act.SpawnToken(rarity, Admin.Scatter(pos, i, count));
                    return "ok: spawned " + count + " token box(es) rarity " + rarity + " at " + where;
                }
            }
            throw new AiDeny("BAD ARGUMENT: kind must be valuable, item, enemy or token.");
        }

        /// <summary>search_catalog lists valuables with a '  [price]' suffix; pick the raw name back out.</summary>
        private static string StripTag(string s)
        {
            // LastIndexOf is used so brackets earlier in a name survive. i > 0 leaves a string
            // that starts with the tag unchanged, and null stays null, which PickOne then rejects
            // as empty.
            int i = (s ?? "").LastIndexOf("  [", StringComparison.Ordinal);
            return i > 0 ? s.Substring(0, i) : s;
        }

        // ---------------- level scans (list / target by index / name) ----------------

        /// <summary>Kind words the AI may pass: 0 valuable, 1 item, 2 cart, 3 enemy, -1 anything.</summary>
        private static int KindOf(string s)
        {
            // Unknown or empty words, including 'auto' and 'all', give -1, which means every kind.
            switch ((s ?? "").Trim().ToLowerInvariant())
            {
                case "valuable": case "valuables": case "贵重物品": return 0;
                case "item": case "items": case "道具": case "武器": return 1;
                case "cart": case "carts": case "推车": return 2;
                case "enemy": case "怪物": case "enemies": return 3;
                default: return -1;
            }
        }

        /// <summary>One row per thing in the level, nearest first.</summary>
        private static List<AiObj> ObjRows(int kind)
        {
            var r = new List<AiObj>();
            // Without a local player, distances are measured from the world origin. The list is
            // still sorted, but not by nearness to anyone.
            Vector3 me = Admin.Me ? Admin.Me.transform.position : Vector3.zero;
            // A failure partway through the scan keeps the rows collected so far instead of
            // failing the tool.
            try
            {
                if (kind < 0 || kind == 0) foreach (var v in Admin.LevelValuables())
                    r.Add(new AiObj { Kind = 0, Name = Names.ValuableOf(v.gameObject.name), Info = "$" + Mathf.RoundToInt(v.dollarValueCurrent), Pos = v.transform.position, Pgo = v.physGrabObject });
                if (kind < 0 || kind == 1) foreach (var i in Admin.LevelItems())
                    r.Add(new AiObj { Kind = 1, Name = Names.Item(i), Pos = i.transform.position, Pgo = i.physGrabObject });
                if (kind < 0 || kind == 2)
                {
                    // Carts are numbered by their order in Admin.Carts. n advances only for carts
                    // that have a PhysGrabObject.
                    int n = 1;
                    foreach (var c in Admin.Carts())
                    {
                        var pgo = c ? c.GetComponent<PhysGrabObject>() : null;
                        if (pgo) r.Add(new AiObj { Kind = 2, Name = L.F("推车 {0}", n++), Pos = c.transform.position, Pgo = pgo });
                    }
                }
                if (kind < 0 || kind == 3) foreach (var e in Admin.LevelEnemies())
                {
                    // Distance is taken to the enemy's center transform when it has one, otherwise
                    // to its own transform.
                    Transform t = e.Enemy.CenterTransform ? e.Enemy.CenterTransform : e.Enemy.transform;
                    r.Add(new AiObj { Kind = 3, Name = Names.Enemy(e), Info = e.Enemy.HasHealth ? e.Enemy.Health.healthCurrent + "HP" : "", Pos = t.position, Ep = e });
                }
            }
            catch { }
            // Sorting after the scan makes '#1' the nearest of the chosen kinds. The numbering
            // shifts as the player or the objects move.
            for (int i = 0; i < r.Count; i++) r[i].Dist = Vector3.Distance(me, r[i].Pos);
            return r.OrderBy(x => x.Dist).ToList();
        }

        private static string KindName(int k) { switch (k) { case 0: return "valuable"; case 1: return "item"; case 2: return "cart"; case 3: return "enemy"; } return "object"; }

        /// <summary>Resolve a target the AI gave: '#3', '3', exact name, 'nearest', or a name fragment.</summary>
        private static AiObj PickObj(string target, int kind)
        {
            // Rows are rebuilt on every call, so an index refers to the nearest-first order at
            // this moment.
            var rows = ObjRows(kind);
            string q = (target ?? "").Trim();
            if (rows.Count == 0) throw new AiDeny("NOT FOUND: there are no " + KindName(kind) + " objects in the level right now. Call list_objects to check.");
            string lq = q.ToLowerInvariant();
            string digits = new string(lq.Where(char.IsDigit).ToArray());
            // An empty target or any of the 'nearest' words returns rows[0].
            if (lq.Length == 0 || lq == "nearest" || lq == "最近" || lq == "最近的") return rows[0];
            // '#3' or a plain all-digit '3' is treated as a position. Digits are gathered from the
            // whole word, so '#1a2' reads as 12.
            if ((lq.StartsWith("#") && digits.Length > 0) || (digits.Length > 0 && digits.Length == lq.Length))
            {
                int i = int.Parse(digits);
                if (i < 1 || i > rows.Count) throw new AiDeny("NOT FOUND: #" + i + " is out of range (1-" + rows.Count + "). Call list_objects for the current numbers.");
                return rows[i - 1];
            }
            // Otherwise the target must be a unique case-insensitive substring of one row name.
            var hits = rows.Where(r => r.Name.IndexOf(q, StringComparison.OrdinalIgnoreCase) >= 0).ToList();
            if (hits.Count == 1) return hits[0];
            if (hits.Count == 0) throw new AiDeny("NOT FOUND: nothing matches '" + q + "'. Call list_objects to see names and #numbers.");
            // The ambiguity reply lists up to 8 candidates with their current #index, so the model
            // can retry by number.
            throw new AiDeny("AMBIGUOUS: " + hits.Count + " objects match '" + q + "': " + string.Join(", ", hits.Take(8).Select(r => "#" + (rows.IndexOf(r) + 1) + " " + r.Name).ToArray()) + ". Ask the player which one, or pass its #index.");
        }

        private static string MoveObjRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            var o = PickObj(Str(a, "target"), KindOf(Str(a, "kind")));
            string where; Vector3 pos = Dest(Str(a, "destination"), out where);
            // Enemies are moved through their EnemyParent, everything else through its
            // PhysGrabObject.
            if (o.Kind == 3) Act.MoveEnemy(o.Ep, pos);
            else Act.MoveObject(o.Pgo, pos);
            return "ok: moved " + o.Name + " (" + KindName(o.Kind) + ") to " + where;
        }
        private static string KillOneRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            var o = PickObj(Str(a, "target"), 3);
            Act.KillEnemy(o.Ep);
            return "ok: killed " + o.Name;
        }
        private static string RemoveOneRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            var o = PickObj(Str(a, "target"), 3);
            Act.RemoveEnemy(o.Ep);
            return "ok: removed " + o.Name + " for the rest of this level";
        }
        private static string DestroyOneRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            var o = PickObj(Str(a, "target"), KindOf(Str(a, "kind")));
            if (o.Kind == 3) throw new AiDeny("BAD TARGET: that is an enemy. Use kill_enemy or remove_enemy.");
            // Uses Unity's object check, so a row whose grab component is missing or destroyed is
            // refused before Act is called.
            if (!o.Pgo) throw new AiDeny("NOT AVAILABLE: that object cannot be destroyed right now.");
            Act.DestroyObject(o.Pgo);
            return "ok: destroyed " + o.Name;
        }
        private static string GoToOneRun(JObject a)
        {
            // Only NeedInLevel is checked. This moves nothing but the local player, so no room
            // rights are required.
            NeedInLevel();
            var o = PickObj(Str(a, "target"), KindOf(Str(a, "kind")));
            var me = Admin.Me;
            if (!me || me.deadSet) throw new AiDeny("NOT AVAILABLE: the local player is dead or not spawned.");
            // The player is placed at the object's position, raised 0.5 m.
            Act.Teleport(me, o.Pos + Vector3.up * 0.5f);
            return "ok: teleported next to " + o.Name;
        }

        private static string MoveValuablesRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            string where; Vector3 pos = Dest(Str(a, "destination"), out where);
            // min_value defaults to 0, so every valuable that has a grab component is moved.
            int min = Int(a, "min_value", 0);
            var list = Admin.LevelValuables().Where(v => v.dollarValueCurrent >= min && v.physGrabObject).ToList();
            if (list.Count == 0) throw new AiDeny("NOTHING TO DO: there are no matching valuables lying in the level.");
            float total = 0;
            // Each valuable gets its own Scatter slot. total sums the current dollar values and is
            // rounded only for the reply.
            for (int i = 0; i < list.Count; i++) { Act.MoveObject(list[i].physGrabObject, Admin.Scatter(pos, i, list.Count)); total += list[i].dollarValueCurrent; }
            return "ok: moved " + list.Count + " valuable(s) worth about $" + Mathf.RoundToInt(total) + " to " + where + ". Valuables dropped this way may take impact damage; ValIndestructible protects them.";
        }

        private static string LevelRun(JObject a)
        {
            NeedRoom(); NeedInLevel();
            var act = Str(a, "action");
            if (act == "next") { Act.NextLevel(); return "ok: next level requested"; }
            // reload passes number (default 0) to ReloadLevel unchanged. The name argument is
            // ignored for next and reload.
            if (act == "reload") { Act.ReloadLevel(Int(a, "number", 0)); return "ok: reload requested"; }
            if (act == "goto")
            {
                // goto matches the name against option display names and level asset names. An
                // option with no Level matches only by its display name.
                var opt = PickOne(Lvl.Options(), x => x.Name, x => x.Level ? x.Level.name : "", Str(a, "name"), "level");
                Act.GotoLevel(opt.Level.name, Int(a, "number", 0));
                return "ok: switching to " + opt.Name;
            }
            throw new AiDeny("BAD ARGUMENT: action must be next, goto or reload.");
        }

        private static string Remember(string fact)
        {
            // Trims the fact and rejects it if empty, then cuts it to 200 characters and skips
            // exact duplicates. The oldest facts are dropped until at most 40 remain, and history
            // is saved even when the fact was a duplicate.
            fact = (fact ?? "").Trim();
            if (fact.Length == 0) throw new AiDeny("BAD ARGUMENT: empty fact.");
            if (fact.Length > 200) fact = fact.Substring(0, 200);
            if (!Ai.Mem.Facts.Contains(fact)) Ai.Mem.Facts.Add(fact);
            while (Ai.Mem.Facts.Count > 40) Ai.Mem.Facts.RemoveAt(0);
            Ai.SaveHistory();
            return "ok: remembered for this save";
        }

        /// <summary>One row per thing for #index lookups. Rows are recreated on every call.</summary>
        private sealed class AiObj
        {
            public int Kind;            // 0 valuable, 1 item, 2 cart, 3 enemy
            public string Name;
            public string Info;
            public Vector3 Pos;
            /// <summary>
            /// Set for valuables, items and carts; left null for enemies.
            /// </summary>
            public PhysGrabObject Pgo;
            /// <summary>
            /// Set only for enemy rows.
            /// </summary>
            public EnemyParent Ep;
            /// <summary>
            /// Filled in after the scan with the distance from the local player, or from the origin
            /// when none exists.
            /// </summary>
            public float Dist;
        }
    }
}
