/*
 * Turns raw enemy, item and valuable object names into display text, preferring Chinese text when
 * Localizer.Lang is 0. Each resolver tries sources in a fixed order: official translations from
 * TranslationLookup, localized fields read through reflection, the built-in tables matched through
 * Key and Lookup, and finally Pretty's word-by-word rendering. For any other Lang the chains use
 * TranslationLookup.GetL and raw or prettified names instead. ValuableOf, ItemOf and EnemySetupOf
 * keep results in one shared cache that is not keyed by language, so ClearCache is needed for a
 * language change to show; Enemy and Item resolve anew on every call.
 */
using ReflectionHelper = HostToolkit.R;
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HostToolkit
{
    // Resolve display names for enemies, items and valuables.
    static class Names
    {
        // Collapse line breaks, tabs and repeated spaces into single spaces.
        public static string CollapseSpaces(string s)
        {
            // Null and empty strings come back unchanged.
            if (string.IsNullOrEmpty(s)) return s;
            // A tab, a newline and a space between two words first become three spaces, and the
            // loop then shrinks them to one.
            s = s.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ');
            while (s.IndexOf("  ") >= 0) s = s.Replace("  ", " ");
            return s.Trim();
        }

        public static string Pretty(string raw)
        {
            var s = CollapseSpaces(raw);
            if (string.IsNullOrEmpty(s)) return s;
            // Already Chinese: nothing to translate.
            if (ContainsCjk(s)) return s;
            var sb = new StringBuilder();
            bool lastCn = false;
            foreach (var seg in s.Split(' '))
            {
                if (seg.Length == 0) continue;
                // Key puts each word in the same form as the table keys. Matching in WordCn is
                // exact, with no substring search.
                var k = Key(seg);

                // Category words are dropped
                if (k == "valuable" || k == "item" || k == "enemy") continue;
                string cn;
                bool ok = WordCn.TryGetValue(k, out cn);
                if (!ok) cn = seg;                   // unknown word - keep as-is
                // lastCn is true after a word with no table entry: an untranslated word gets a
                // space before and after it, while translated words join directly. Example: "Gold
                // Bar" gives the two translations run together, and "Gold Widget" gives the gold
                // translation, a space, then "Widget".
                if (sb.Length > 0 && (lastCn || !ok)) sb.Append(' ');
                sb.Append(cn);
                lastCn = !ok;
            }
            var o = sb.ToString().Trim();
            // If every word was skipped, the collapsed input is returned rather than an empty
            // string.
            return o.Length > 0 ? o : s;
        }

        // Contains any CJK ideograph
        public static bool ContainsCjk(string s)
        {
            if (string.IsNullOrEmpty(s)) return false;
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Only the basic CJK Unified Ideographs block counts; kana, Hangul and the
                // extension blocks do not.
                if ((c >= 0x4E00 && c <= 0x9FFF)) return true;
            }
            return false;
        }

        // Resolve a (possibly Localized) property to plain text.
        static string Loc(object o)
        {
            if (o == null) return null;
            if (o is string str) return string.IsNullOrEmpty(str) ? null : CollapseSpaces(str);
            // Localized<string>.GetLocalizedString() reads the *current* lang table, so it
            // tracks the menu picker even before InGameLocalization has copied anything
            // into the field.
            var g = ReflectionHelper.Call(o, "GetLocalizedString") as string;
            // A non-empty GetLocalizedString result wins; otherwise m_Localized is tried, and null
            // means neither gave text.
            if (g != null && g.Length > 0) return CollapseSpaces(g);
            var m = ReflectionHelper.Get(o, "m_Localized") as string;
            if (m != null && m.Length > 0) return CollapseSpaces(m);
            return null;
        }

        // Canonical key: lower-case letters and digits only, with a leading
        // "valuable"/"enemy"/"item" prefix dropped.
        static string Key(string raw)
        {
            if (string.IsNullOrEmpty(raw)) return "";
            var sb = new StringBuilder();
            foreach (var c in raw) if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
            // Example: "Valuable - Gold Bar" becomes "valuablegoldbar" and then "goldbar". Only
            // the first matching prefix is removed, so a doubled prefix keeps its second copy.
            string k = sb.ToString();
            foreach (var p in new[] { "valuable", "enemy", "item" })
                if (k.StartsWith(p)) { k = k.Substring(p.Length); break; }
            return k;
        }

        static string Lookup(Dictionary<string, string> dict, string raw)
        {
            if (string.IsNullOrEmpty(raw)) return null;
            string key = Key(raw);
            if (key.Length == 0) return null;
            if (dict.TryGetValue(key, out string v)) return v;
            // With no exact key, the table is scanned and the first entry, in enumeration order,
            // whose key occurs inside the lookup key is returned. Example: "goldbarlarge" has no
            // entry but contains "goldbar". Keys such as "car", "egg" or "orb" therefore only ever
            // match exactly.
            foreach (var kv in dict)
                // >=4 guard keeps short table keys from matching inside longer names.
                if (kv.Key.Length >= 4 && key.Contains(kv.Key)) return kv.Value;
            return null;
        }

        public static string Valuable(string goName) => Lookup(ValuableCn, goName);

        public static string Equipment(string goName) => Lookup(EquipCn, goName);

        public static string Enemy(EnemyParent ep)
        {
            if (ep == null) return "?";
            // For any Lang other than 0, the result is the first non-blank of: the GetL
            // translations of enemyName and of the cleaned object name, the raw enemyName, then
            // the prettified object name.
            if (Localizer.Lang != 0)
                return NonEmpty(TranslationLookup.GetL(ReflectionHelper.Get(ep, "enemyName") as string),
                                TranslationLookup.GetL(ReflectionHelper.Clean(ep.gameObject.name)),
                                CollapseSpaces(ReflectionHelper.Get(ep, "enemyName") as string),
                                Pretty(ReflectionHelper.Clean(ep.gameObject.name)));
            // In the Lang 0 branch, an official translation of enemyName or the object name comes
            // first. The localized asset follows, but only if it already holds Chinese.
            string official = TranslationLookup.OfficialZh(ReflectionHelper.Get(ep, "enemyName") as string)
                              ?? TranslationLookup.OfficialZh(ReflectionHelper.Clean(ep.gameObject.name));
            if (official != null) return official;
            string locAsset = Loc(ReflectionHelper.Get(ep, "enemyNameLocalized"));
            if (ContainsCjk(locAsset)) return locAsset;
            string skey = ReflectionHelper.Get(ep, "enemyName") as string;
            // Next come TranslationLookup on both names, then the enemy table on enemyName and,
            // below, on the object name.
            string e = TranslationLookup.Get(skey)
                    ?? TranslationLookup.Get(ReflectionHelper.Clean(ep.gameObject.name))
                    ?? Lookup(EnemyCn, skey);
            if (e != null) return e;
            string dropped = ReflectionHelper.Clean(ep.gameObject.name);
            e = Lookup(EnemyCn, dropped);
            if (e != null) return e;
            // Fallbacks in any script, in order: localized asset text, raw enemyName, then the
            // prettified object name.
            if (!string.IsNullOrEmpty(locAsset)) return locAsset;
            if (!string.IsNullOrEmpty(skey)) return CollapseSpaces(skey);
            return Pretty(dropped);
        }

        public static string Item(Component c)
        {
            if (c == null) return "?";
            // Same shape as Enemy's non-zero Lang branch, except that the cleaned object name is
            // tried before itemName.
            if (Localizer.Lang != 0)
                return NonEmpty(TranslationLookup.GetL(ReflectionHelper.Clean(c.gameObject.name)),
                                TranslationLookup.GetL(ReflectionHelper.Get(c, "itemName") as string),
                                CollapseSpaces(ReflectionHelper.Get(c, "itemName") as string),
                                Pretty(ReflectionHelper.Clean(c.gameObject.name)));
            // In the Lang 0 branch, an official translation of the object name, then of itemName,
            // comes first. The localized item name follows, but only if it holds Chinese.
            string official = TranslationLookup.OfficialZh(ReflectionHelper.Clean(c.gameObject.name))
                              ?? TranslationLookup.OfficialZh(ReflectionHelper.Get(c, "itemName") as string);
            if (official != null) return official;
            string loc = Loc(ReflectionHelper.Call(c, "GetItemNameLocalized"));
            if (ContainsCjk(loc)) return loc;
            // Each candidate field goes through Loc, so both plain strings and localized objects
            // work; only Chinese text is accepted at this stage.
            foreach (var fld in new[] { "itemName", "displayName", "displayNameLocalized",
                                        "itemNameLocalized", "promptName" })
            {
                var fv = Loc(ReflectionHelper.Get(c, fld));
                if (ContainsCjk(fv)) return fv;
            }
            // Table fallback per field: ValuableCn2, then EquipCn, then ValuableCn. Since Lookup
            // also matches substrings, the first table with any hit decides.
            foreach (var fld in new[] { "itemName", "displayName", "promptName", "itemAssetName" })
            {
                var fv = ReflectionHelper.Get(c, fld) as string;
                var fb = Lookup(ValuableCn2, fv) ?? Lookup(EquipCn, fv) ?? Lookup(ValuableCn, fv);
                if (fb != null) return fb;
            }
            var go = ReflectionHelper.Clean(c.gameObject.name);
            string e = TranslationLookup.Get(go)
                    ?? TranslationLookup.Get(ReflectionHelper.Get(c, "itemName") as string);
            if (e != null) return e;
            string fb2 = Lookup(ValuableCn2, go) ?? Lookup(EquipCn, go) ?? Lookup(ValuableCn, go);
            if (fb2 != null) return fb2;
            // Last resorts accept text in any script: the localized item name, raw itemName or
            // displayName, then Pretty of the object name.
            if (!string.IsNullOrEmpty(loc)) return CollapseSpaces(loc);
            foreach (var fld in new[] { "itemName", "displayName" })
            {
                var fv = ReflectionHelper.Get(c, fld) as string;
                if (!string.IsNullOrEmpty(fv)) return CollapseSpaces(fv);
            }
            return Pretty(go);
        }

        /// <summary>
        /// Empties every name cached by ValuableOf, ItemOf and EnemySetupOf.
        /// </summary>
        public static void ClearCache() => _cache.Clear();

        // First non-blank entry.
        static string NonEmpty(params string[] xs)
        {
            // Callers evaluate all arguments before this runs, so every lookup in a chain executes
            // even when the first succeeds. Returns the trimmed entry, or "?" when none has text.
            foreach (var s in xs)
                if (!string.IsNullOrEmpty(s) && s.Trim().Length > 0) return s.Trim();
            return "?";
        }

        public static string ValuableOf(string prefabName)
        {
            if (string.IsNullOrEmpty(prefabName)) return "?";
            // Cached under the raw prefab name with a "v:" prefix. ItemOf uses "i:" and
            // EnemySetupOf uses "e:", so the three never collide.
            if (_cache.TryGetValue("v:" + prefabName, out string hit)) return hit;
            string c = ReflectionHelper.Clean(prefabName);
            // The result is cached even when it is only Pretty output or the cleaned name, so
            // later table or translation changes need ClearCache.
            string r = Localizer.Lang != 0
                ? NonEmpty(TranslationLookup.GetL(c), Pretty(c), c)
                : NonEmpty(TranslationLookup.Get(c),
                           Lookup(ValuableCn, c) ?? Lookup(ValuableCn2, c),
                           Pretty(c), c);
            _cache["v:" + prefabName] = r;
            return r;
        }

        public static string ItemOf(Item it)
        {
            if (it == null) return "?";
            string ck = "i:" + it.name;
            if (_cache.TryGetValue(ck, out string hit)) return hit;
            // Read once and used by both the Chinese check and the final Lang 0 chain.
            string loc = Loc(it.itemNameLocalized);
            string r;
            // In the Lang 0 branch, an official translation of the asset name or itemName wins,
            // then a localized name already in Chinese. The last chain ends with the asset name
            // itself, so "?" appears only when that is blank too.
            if (Localizer.Lang != 0)
                r = NonEmpty(TranslationLookup.GetL(it.name), TranslationLookup.GetL(it.itemName),
                             CollapseSpaces(it.itemName), Pretty(ReflectionHelper.Clean(it.name)), it.name);
            else if (TranslationLookup.OfficialZh(it.name) != null || TranslationLookup.OfficialZh(it.itemName) != null)
                r = TranslationLookup.OfficialZh(it.name) ?? TranslationLookup.OfficialZh(it.itemName);
            else if (ContainsCjk(loc))
                r = loc;
            else
                r = NonEmpty(TranslationLookup.Get(it.name), TranslationLookup.Get(it.itemName),
                             Lookup(EquipCn, it.itemName), Lookup(EquipCn, it.name),
                             Lookup(ValuableCn2, it.itemName), loc,
                             it.itemName, Pretty(ReflectionHelper.Clean(it.name)), it.name);
            _cache[ck] = r;
            return r;
        }

        public static string EnemySetupOf(EnemySetup s)
        {
            if (s == null) return "?";
            string ck = "e:" + s.name;
            if (_cache.TryGetValue(ck, out string hit)) return hit;
            string display = null;
            try
            {
                // Lang 0 only: each spawned prefab's EnemyParent is checked, and the first Enemy
                // name that holds Chinese is taken. Any exception during the scan is swallowed and
                // leaves display null.
                if (s.spawnObjects != null && Localizer.Lang == 0)
                    foreach (var pr in s.spawnObjects)
                    {
                        var go = pr?.Prefab;
                        var ep = go ? go.GetComponent<EnemyParent>() : null;
                        if (ep == null) continue;
                        var v = Enemy(ep);
                        if (ContainsCjk(v)) { display = v; break; }
                    }
            }
            catch { }
            // Example: "Enemy - Duck" gives "Duck"; a name without that prefix is kept whole.
            string dropped = Regex.Replace(s.name, @"^Enemy\s*-?\s*", "");
            if (display == null)
            {
                // Lang 0 falls back through TranslationLookup, the enemy table on the stripped and
                // then the full name, then Pretty. Other languages use GetL, then Pretty.
                display = Localizer.Lang == 0
                    ? TranslationLookup.Get(dropped) ?? Lookup(EnemyCn, dropped)
                      ?? Lookup(EnemyCn, s.name) ?? Pretty(dropped)
                    : TranslationLookup.GetL(dropped) ?? Pretty(dropped);
            }
            // Guards against a blank result by falling back to the stripped name.
            display = NonEmpty(display, dropped);
            _cache[ck] = display;
            return display;
        }

        // Keyed by Key(): prefix dropped, letters and digits only.
        static readonly Dictionary<string, string> EnemyCn = new Dictionary<string, string> {
    { "animal","野兽" },{ "bang","爆炸怪" },{ "beamer","激光怪" },{ "birthdayboy","生日男孩" },{ "bombthrower","掷弹怪" },{ "bowtie","领结" },{ "ceilingeye","天花板之眼" },{ "duck","鸭子" },{ "elsa","冰霜女" },{ "floater","漂浮怪" },
    { "gnome","侏儒" },{ "headgrabber","抱头怪" },{ "headman","猎头者" },{ "hearthugger","抱心怪" },{ "hidden","潜伏者" },{ "hunter","猎人" },{ "mentalist","读心者" },{ "oogly","欧格利" },{ "robe","长袍" },{ "runner","疾行者" },
    { "shadow","暗影" },{ "slowmouth","慢嘴" },{ "slowwalker","慢行者" },{ "spinny","陀螺" },{ "thinman","瘦长人" },{ "tick","蜱虫" },{ "tricycle","三轮车" },{ "tumbler","翻滚怪" },{ "upscream","尖叫怪" },{ "valuablethrower","掷物怪" },
    { "chef","厨师" },{ "dog","狗" },{ "worm","蠕虫" },{ "clown","小丑" },{ "reaper","死神" },{ "crab","螃蟹" },{ "bird","鸟" },{ "spider","蜘蛛" },{ "ghost","幽灵" } };
        /// <summary>
        /// Used after ValuableCn2 in Item and before it in ValuableOf. Generic keys such as
        /// "potion" or "staff" also catch longer unlisted names through Lookup's substring scan.
        /// </summary>
        static readonly Dictionary<string, string> ValuableCn = new Dictionary<string, string> {
    { "arcticsnowbike","极地雪地摩托" },{ "boombox","手提音响" },{ "camera","相机" },{ "car","汽车" },{ "cauldronbox","坩埚箱" },{ "cocktail","鸡尾酒" },{ "cubeball","魔方球" },{ "egg","金蛋" },{ "eyeoforpigox","奥皮戈克斯之眼" },{ "flashlight","手电筒" },
    { "forevercandle","永恒蜡烛" },{ "levitationpotion","漂浮药水" },{ "lovepotion","爱情药水" },{ "pills","药丸" },{ "plane","飞机" },{ "sawblade","锯片" },{ "scale","天平" },{ "smallpotion","小药水" },{ "spiderpotion","蜘蛛药水" },{ "starwand","星杖" },
    { "teethbot","牙齿机器人" },{ "wizardstaff","巫师法杖" },{ "wizardtimeglass","巫师沙漏" },{ "crystalball","水晶球" },{ "chompbook","咬人书" },{ "wizardbroom","巫师扫帚" },{ "broom","扫帚" },{ "cauldron","坩埚" },{ "powercrystal","能量水晶" },{ "wizardmasterpotion","巫师大师药水" },
    { "masterpotion","大师药水" },{ "wizardpotion","巫师药水" },{ "bigpotion","大药水" },{ "goldbar","金条" },{ "diamond","钻石" },{ "gem","宝石" },{ "crown","王冠" },{ "skull","头骨" },{ "urn","骨灰瓮" },{ "vase","花瓶" },
    { "clock","时钟" },{ "radio","收音机" },{ "book","书" },{ "potion","药水" },{ "wand","魔杖" },{ "staff","法杖" } };
        /// <summary>
        /// Holds every key of ValuableCn, plus six more such as musicbox and uranium.
        /// </summary>
        static readonly Dictionary<string, string> ValuableCn2 = new Dictionary<string, string> {
    { "boombox","手提音响" },{ "camera","相机" },{ "cocktail","鸡尾酒" },{ "cubeball","魔方球" },{ "egg","金蛋" },{ "eyeoforpigox","奥皮戈克斯之眼" },{ "flashlight","手电筒" },{ "forevercandle","永恒蜡烛" },{ "levitationpotion","漂浮药水" },{ "lovepotion","爱情药水" },
    { "pills","药丸" },{ "plane","飞机" },{ "sawblade","锯片" },{ "scale","天平" },{ "smallpotion","小药水" },{ "spiderpotion","蜘蛛药水" },{ "starwand","星杖" },{ "teethbot","牙齿机器人" },{ "wizardstaff","巫师法杖" },{ "wizardtimeglass","巫师沙漏" },
    { "crystalball","水晶球" },{ "chompbook","咬人书" },{ "wizardbroom","巫师扫帚" },{ "broom","扫帚" },{ "cauldronbox","坩埚箱" },{ "cauldron","坩埚" },{ "powercrystal","能量水晶" },{ "wizardmasterpotion","巫师大师药水" },{ "masterpotion","大师药水" },{ "wizardpotion","巫师药水" },
    { "bigpotion","大药水" },{ "goldbar","金条" },{ "diamond","钻石" },{ "gem","宝石" },{ "crown","王冠" },{ "skull","头骨" },{ "urn","骨灰瓮" },{ "vase","花瓶" },{ "clock","时钟" },{ "radio","收音机" },
    { "book","书" },{ "potion","药水" },{ "wand","魔杖" },{ "staff","法杖" },{ "car","汽车" },{ "arcticsnowbike","极地雪地摩托" },{ "musicbox","音乐盒" },{ "smartwatch","智能手表" },{ "emeraldbracelet","翡翠手镯" },{ "uraniummug","铀马克杯" },
    { "guitar","吉他" },{ "uranium","铀" } };
        /// <summary>
        /// Specific keys sit beside generic ones such as "drone", "grenade" and "upgrade", which
        /// catch unlisted variants by substring. "orb" and "gun" are too short for that and match
        /// only exactly.
        /// </summary>
        static readonly Dictionary<string, string> EquipCn = new Dictionary<string, string> {
    { "staffvoid","虚空法杖" },{ "void","虚空法杖" },{ "stafftorque","扭力法杖" },{ "torque","扭力法杖" },{ "staffzerogravity","零重力法杖" },{ "zerogravity","零重力" },{ "cartcannon","推车炮" },{ "cartlaser","推车激光" },{ "dronetorque","扭力无人机" },{ "dronebattery","电池无人机" },
    { "dronefeather","羽毛无人机" },{ "droneheal","治疗无人机" },{ "droneindestructible","无敌无人机" },{ "dronezerogravity","零重力无人机" },{ "drone","无人机" },{ "duckbucket","鸭桶" },{ "grenadeducttaped","胶带手雷" },{ "grenadeexplosive","爆炸手雷" },{ "grenadeshockwave","冲击波手雷" },{ "grenadestun","眩晕手雷" },
    { "grenadehuman","人形手雷" },{ "grenade","手雷" },{ "gunlaser","激光枪" },{ "guntranq","麻醉枪" },{ "gun","手枪" },{ "healthpack","医疗包" },{ "ladder","梯子" },{ "leafblower","吹叶机" },{ "meleeinflatablehammer","充气锤" },{ "mineexplosive","爆炸地雷" },
    { "minestun","眩晕地雷" },{ "mine","地雷" },{ "orbbattery","电池宝珠" },{ "orbindestructible","无敌宝珠" },{ "orbmagnet","磁力宝珠" },{ "orbzerogravity","零重力宝珠" },{ "orbfeather","羽毛宝珠" },{ "orbheal","治疗宝珠" },{ "orbtorque","扭力宝珠" },{ "orb","宝珠" },
    { "reviveitem","复活道具" },{ "rubberduck","橡皮鸭" },{ "shockwave","冲击波" },{ "stunbaton","电击棍" },{ "tracker","追踪器" },{ "vehicleboostpad","载具加速垫" },{ "vehicle","载具" },{ "walkiebox","对讲机箱" },{ "walkietalkie","对讲机" },{ "upgradeplayerhealth","生命上限升级" },
    { "upgradeplayerenergy","体力上限升级" },{ "upgradeplayerextranjump","额外跳跃升级" },{ "upgradeplayergrabrange","抓取距离升级" },{ "upgradeplayergrabstrength","抓取力量升级" },{ "upgradeplayergrabthrow","投掷距离升级" },{ "upgradeplayersprintspeed","冲刺速度升级" },{ "upgradeplayertumbleclimb","翻滚攀爬升级" },{ "upgradeplayertumblelaunch","翻滚弹射升级" },{ "upgradeplayertumblewings","翻滚滑翔升级" },{ "upgradeplayercrouchrest","蹲伏回复升级" },
    { "upgradedeathheadbattery","死亡头电池升级" },{ "upgrademapplayercount","地图人数升级" },{ "upgrade","升级道具" } };

        // Word-by-word fallback used by Pretty for names the tables above miss.
        // Unknown words stay as-is.
        static readonly Dictionary<string, string> WordCn = new Dictionary<string, string> {
    { "manor","庄园" },{ "museum","博物馆" },{ "arctic","北极" },{ "mcjannek","麦克雅尼克" },
    { "uranium","铀" },{ "emerald","翡翠" },{ "bracelet","手镯" },{ "necklace","项链" },{ "pendant","吊坠" },{ "locket","项链盒" },
    { "ring","戒指" },{ "brooch","胸针" },{ "earring","耳环" },{ "mug","马克杯" },{ "cup","杯子" },{ "goblet","高脚杯" },
    { "glass","玻璃杯" },{ "pitcher","水壶" },{ "teapot","茶壶" },{ "kettle","水壶" },{ "vase","花瓶" },{ "jar","罐子" },
    { "urn","骨灰瓮" },{ "pot","陶罐" },{ "statue","雕像" },{ "figurine","小雕像" },{ "idol","神像" },{ "bust","半身像" },
    { "doll","玩偶" },{ "plush","毛绒玩具" },{ "toy","玩具" },{ "teddy","泰迪熊" },{ "music","音乐" },{ "box","盒子" },
    { "jewellery","珠宝" },{ "jewelry","珠宝" },{ "map","地图" },{ "globe","地球仪" },{ "watch","手表" },{ "smartwatch","智能手表" },
    { "wristwatch","腕表" },{ "clock","时钟" },{ "telephone","电话" },{ "phone","手机" },{ "radio","收音机" },{ "camera","相机" },
    { "flashlight","手电筒" },{ "lantern","提灯" },{ "candle","蜡烛" },{ "lamp","灯" },{ "bulb","灯泡" },{ "book","书" },
    { "tome","典籍" },{ "scroll","卷轴" },{ "journal","日记本" },{ "key","钥匙" },{ "coin","硬币" },{ "gold","金" },
    { "silver","银" },{ "bronze","青铜" },{ "bar","条" },{ "ingot","锭" },{ "gem","宝石" },{ "diamond","钻石" },
    { "crystal","水晶" },{ "pearl","珍珠" },{ "ruby","红宝石" },{ "sapphire","蓝宝石" },{ "amethyst","紫水晶" },{ "crown","王冠" },
    { "tiara","头冠" },{ "skull","头骨" },{ "bone","骨头" },{ "fossil","化石" },{ "tooth","牙齿" },{ "claw","爪子" },
    { "horn","犄角" },{ "painting","画" },{ "portrait","肖像" },{ "mirror","镜子" },{ "harp","竖琴" },{ "violin","小提琴" },
    { "guitar","吉他" },{ "piano","钢琴" },{ "drum","鼓" },{ "trumpet","小号" },{ "flute","长笛" },{ "accordion","手风琴" },
    { "trophy","奖杯" },{ "medal","奖牌" },{ "mask","面具" },{ "helmet","头盔" },{ "sword","剑" },{ "dagger","匕首" },
    { "axe","斧头" },{ "hammer","锤子" },{ "shield","盾牌" },{ "spear","长矛" },{ "arrow","箭" },{ "bomb","炸弹" },
    { "battery","电池" },{ "chip","芯片" },{ "computer","电脑" },{ "robot","机器人" },{ "drone","无人机" },{ "ball","球" },
    { "cube","方块" },{ "pyramid","金字塔" },{ "totem","图腾" },{ "elephant","大象" },{ "monkey","猴子" },{ "frog","青蛙" },
    { "penguin","企鹅" },{ "owl","猫头鹰" },{ "snake","蛇" },{ "crab","螃蟹" },{ "shell","贝壳" },{ "coral","珊瑚" },
    { "anchor","船锚" },{ "compass","罗盘" },{ "telescope","望远镜" },{ "microscope","显微镜" },{ "dice","骰子" },{ "card","卡牌" },
    { "chess","国际象棋" },{ "cake","蛋糕" },{ "crate","木箱" },{ "safe","保险箱" },{ "frame","画框" },{ "plate","盘子" },
    { "dish","碟子" },{ "spoon","勺子" },{ "fork","叉子" },{ "knife","刀" } };

        /// <summary>
        /// Grows with each distinct name resolved; only ClearCache empties it.
        /// </summary>
        static readonly Dictionary<string, string> _cache = new Dictionary<string, string>();
    }
}
