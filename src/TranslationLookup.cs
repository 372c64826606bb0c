/*
 * Turns raw in-game object names into display text in simplified Chinese or in the current display
 * language, and returns null when nothing matches. Every raw name and every table key first passes
 * through Norm, so lookups compare lowercase ASCII letters and digits with the clone marker,
 * category and level prefixes and outer numbering removed. The three string tables at the bottom
 * (Official with six columns, Raw with key=value lines, LangData with four columns) become
 * dictionaries lazily on first use and stay cached in static fields. Get and OfficialZh always
 * answer in simplified Chinese. GetL reads Localizer.Lang and tries Official, then the matching
 * LangData column, then the LangData English column.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>把游戏内的英文名翻译成中文,找不到就返回 null。</summary>
    internal static class TranslationLookup
    {
        // ---------- 规范化 ----------

        private static readonly string[] LevelPrefixes = new[] { "manor", "wizard", "arctic", "desert", "museum" };

        /// <summary>小写、只留字母数字、去掉(Clone)、类别前缀和关卡前缀。</summary>
        public static string Norm(string s)
        {
            // Null or empty input gives the empty string. Every lookup below treats that as a miss
            // and answers null, because no table ever stores an empty key.
            if (string.IsNullOrEmpty(s)) return "";
            // The clone marker is removed while the text is still mixed case, and Replace matches
            // case-sensitively, so only this exact spelling is dropped. If it stayed, its letters
            // would survive the filter below, and "Vase(Clone)" would normalize to "vaseclone"
            // instead of "vase".
            s = s.Replace("(Clone)", "");
            // The capacity is the input length, which is the most the filter can keep.
            var sb = new System.Text.StringBuilder(s.Length);
            // Only ASCII letters and digits are kept, lowercased with the invariant culture.
            // Spaces, punctuation, underscores and non-ASCII letters all vanish, so "Sample Cooler
            // Wide" becomes "samplecoolerwide", and a name written only in CJK characters becomes
            // empty.
            foreach (char ch in s)
                if (char.IsLetterOrDigit(ch) && ch < 128) sb.Append(char.ToLowerInvariant(ch));
            // From here on, n is the working key, and the later steps only shorten it from the
            // front or the back.
            string n = sb.ToString();

            // Category prefixes can be stacked, so after any strip the scan restarts from the
            // first prefix and keeps going until a full pass strips nothing.
            bool again = true;
            while (again)
            {
                // This is reset at the start of each pass, and only a successful strip sets it
                // again, so the loop always ends once no listed prefix is left at the front.
                again = false;
                // "enemygroup" is listed before "enemy" so that the longer form is removed whole;
                // the other way round, "enemygroupduck" would lose only "enemy" and keep
                // "groupduck". The length test keeps a name that equals a prefix, so "item" stays
                // "item" instead of becoming empty. Trace: "itemvaluablegoldbar" loses "item", the
                // scan restarts, and it loses "valuable", leaving "goldbar".
                foreach (var p in new[] { "enemygroup", "valuable", "enemy", "item" })
                    if (n.StartsWith(p) && n.Length > p.Length) { n = n.Substring(p.Length); again = true; break; }
            }
            // At most one level prefix is removed, and only after the category loop has finished.
            // So "valuablemanorvase" becomes "manorvase" and then "vase", while
            // "manorvaluablevase" becomes "valuablevase" and keeps its category word. The same
            // length rule keeps a bare level name such as "arctic" unchanged.
            foreach (var lp in LevelPrefixes)
                if (n.StartsWith(lp) && n.Length > lp.Length) { n = n.Substring(lp.Length); break; }

            // 去前后的数字编号(至少保留1位)
            int a = 0; while (a < n.Length - 1 && char.IsDigit(n[a])) a++; n = n.Substring(a);
            // Trailing digits go the same way as the leading ones just above, and at least one
            // character is left. So "duck2" becomes "duck" and "123" becomes "3". The leading pass
            // also touches table keys: "3D Printer" normalizes to "dprinter", and it still matches
            // because both sides of every lookup go through this method.
            int b = n.Length; while (b > 1 && char.IsDigit(n[b - 1])) b--;
            // When n is empty, b stays 0 and the result is empty; otherwise b is at least 1, so a
            // non-empty key never shrinks to nothing here.
            return n.Substring(0, b);
        }

        // ---------- 翻译 ----------
        // 先查原版官方译名(更准、跟着游戏语言走),查不到再用自建表兜底。

        private static Dictionary<string, string> _map;

        /// <summary>
        /// Dictionary built lazily from Raw. It maps each normalized English name to its simplified
        /// Chinese text, and Get uses it through Find as the fallback when Official has no answer.
        /// </summary>
        private static Dictionary<string, string> Map
        {
            get
            {
                // After the first access the built dictionary is returned as is, so Raw is parsed
                // on first use and never again while _map holds it.
                if (_map != null) return _map;
                // The field is assigned before filling, so later reads see this same instance.
                _map = new Dictionary<string, string>();
                foreach (var line in Raw)
                {
                    // Each line splits at its first '=', so anything after it, including further
                    // '=' signs, belongs to the translation.
                    int eq = line.IndexOf('=');
                    // A line with no '=' (index -1) or with '=' at position 0 (an empty key) is
                    // skipped.
                    if (eq <= 0) continue;
                    // Keys go through Norm so that normalized raw names can hit them. "Leaf
                    // Blower" and "LeafBlower" both become "leafblower".
                    string k = Norm(line.Substring(0, eq));
                    // Keys that normalize to empty are dropped. When two lines share a normalized
                    // key, the earlier line wins: "Smartwatch" and "Smart Watch" both become
                    // "smartwatch", so the first value is kept, and the second "Power Crystal"
                    // line adds nothing.
                    if (k.Length == 0 || _map.ContainsKey(k)) continue;
                    // The value is neither trimmed nor normalized; callers get it exactly as
                    // written after the '='.
                    _map[k] = line.Substring(eq + 1);
                }
                return _map;
            }
        }

        // ---------- 原版官方译名(简中/EN/日/韩/越 五种) ----------

        private static Dictionary<string, string[]> _off;

        /// <summary>
        /// Looks up the official name of raw in one of five columns: 0 simplified Chinese, 1
        /// English, 2 Japanese, 3 Korean, 4 Vietnamese, in the row order of Official. It returns
        /// null when the normalized name is empty, when there is no row under the name or its
        /// prefix-stripped form, or when the chosen cell is empty, so each caller can add its own
        /// fallback.
        /// </summary>
        private static string OfficialGet(int lang, string raw)
        {
            // _off is built on the first call only and reused by every later call, whatever the
            // language index.
            if (_off == null)
            {
                // It is filled in place, and entries are never removed or replaced after this
                // build.
                _off = new Dictionary<string, string[]>();
                // Rows are six strings wide. The condition i + 5 < Official.Length admits only
                // complete rows, so a trailing partial row would be skipped instead of read past
                // the end; with 12 entries, i takes 0 and 6.
                for (int i = 0; i + 5 < Official.Length; i += 6)
                {
                    // Keys normalize like Raw keys. "Walkie Talkie" and "Walkie Talkie Box" become
                    // "walkietalkie" and "walkietalkiebox", so they match raw names written
                    // without spaces.
                    string k = Norm(Official[i]);
                    // Empty keys are dropped, and the first row wins on a duplicate normalized
                    // key, as with "Smartwatch" and "Smart Watch".
                    if (k.Length == 0 || _off.ContainsKey(k)) continue;
                    // The five display columns get their own array, so the index chosen below
                    // selects a language directly, without offset arithmetic.
                    _off[k] = new[] { Official[i + 1], Official[i + 2], Official[i + 3], Official[i + 4], Official[i + 5] };
                }
            }
            // The raw name is normalized exactly as the keys were, so spacing, case, clone markers
            // and outer digits do not affect the match.
            string n = Norm(raw);
            // An empty normalized name cannot match any stored key, so it returns null at once.
            if (n.Length == 0) return null;
            // Left unassigned on purpose: TryGetValue always writes its out argument and sets null
            // on a miss.
            string[] names;
            // When the full key misses, the prefix retry below runs; a direct hit skips it.
            if (!_off.TryGetValue(n, out names))
            {
                // One weapon or vehicle prefix is removed and the rest looked up, stopping at the
                // first hit. Trace: "Vehicle Snow Bike" normalizes to "vehiclesnowbike", which has
                // no row, so the "vehicle" branch retries with "snowbike" and finds that row. A
                // failed retry resets names to null, so names is non-null only after a hit.
                foreach (var pre in new[] { "melee", "gun", "vehicle" })
                    if (n.StartsWith(pre) && _off.TryGetValue(n.Substring(pre.Length), out names)) break;
            }
            // Neither the full key nor a prefix-stripped form has a row.
            if (names == null) return null;
            // Mathf.Clamp keeps the index in 0..4, so an out-of-range language reads the nearest
            // end column instead of throwing. The array index cannot go out of bounds.
            string v = names[Mathf.Clamp(lang, 0, 4)];
            // An empty cell counts as a miss and becomes null, so callers can fall back to another
            // table.
            return string.IsNullOrEmpty(v) ? null : v;
        }

        /// <summary>显示用的文字(固定简中,只认原版译名,找不到就返回 null)。</summary>
        public static string OfficialZh(string raw)
        {
            // Reads column 0 only, with no Raw fallback. A name missing from Official gives null
            // here even when Get would find it in Raw.
            return OfficialGet(0, raw);
        }

        /// <summary>固定简中,不受语言开关影响。</summary>
        public static string Get(string raw)
        {
            // Official column 0 comes first, and Raw is searched through Find only when that gives
            // null. "Cart Small" therefore shows the Official text rather than the Raw one.
            // "Extendable Ladder" has no Official row, so its Raw entry answers.
            return OfficialGet(0, raw) ?? Find(Map, raw);
        }

        /// <summary>
        /// Shared lookup over one dictionary of normalized keys, used for Raw and for every
        /// LangData column. It returns the stored string or null and never changes the dictionary.
        /// </summary>
        private static string Find(Dictionary<string, string> map, string raw)
        {
            // Normalizing here lets callers pass names with spaces, case differences, clone
            // markers or prefixes straight through.
            string n = Norm(raw);
            // An empty normalized name returns null without touching the map.
            if (n.Length == 0) return null;
            // Receives the stored value; the direct lookup and each prefix retry share it.
            string v;
            // A direct hit on the full normalized name ends the search before any prefix is tried.
            if (map.TryGetValue(n, out v)) return v;
            // Otherwise one leading "melee", "gun" or "vehicle" is removed and the remainder
            // looked up, and the first prefix that both matches and hits wins. "Gun Revolver" hits
            // directly as "gunrevolver"; "Melee Saw" has no entry, so it falls back to "saw". A
            // name equal to a prefix retries with the empty string, which no table holds.
            foreach (var pre in new[] { "melee", "gun", "vehicle" })
                if (n.StartsWith(pre) && map.TryGetValue(n.Substring(pre.Length), out v)) return v;
            // Neither the full key nor any single-prefix-stripped form matched.
            return null;
        }

        /// <summary>按显示语言翻译。LangData 一行是 EN / 日文 / 韩文 / 越南文,查不到就退英文。</summary>
        private static Dictionary<string, string>[] _lang;

        /// <summary>
        /// Translates into the display language read from Localizer.Lang. For Lang 0 it defers to
        /// Get. Otherwise it tries the Official column at index Lang, then the LangData column for
        /// that language, then the LangData English column, stopping at the first non-null answer.
        /// </summary>
        public static string GetL(string raw)
        {
            // Lang 0 returns Get's result unchanged, so simplified Chinese keeps its Raw fallback
            // and never reaches LangData.
            if (Localizer.Lang == 0) return Get(raw);

            // Official columns run Chinese, English, Japanese, Korean, Vietnamese, so Lang 1 to 4
            // index the matching column directly. Lang 2 with "Gun Shotgun" gives that row's
            // Japanese cell.
            string official = OfficialGet(Localizer.Lang, raw);
            // A non-null official name beats every LangData entry. Lang 1 with "Cart Small" gives
            // "POCKET C.A.R.T." rather than the LangData English text "Cart Small".
            if (official != null) return official;

            // The four LangData dictionaries are built together on first use and cached in _lang
            // for every later language.
            if (_lang == null)
            {
                // Index 0 holds English, 1 Japanese, 2 Korean and 3 Vietnamese, matching the four
                // cells of a LangData row.
                _lang = new Dictionary<string, string>[4];
                // Each dictionary is created empty before filling, so a column with no data still
                // answers lookups with a miss.
                for (int i = 0; i < 4; i++) _lang[i] = new Dictionary<string, string>();
                // Rows are four strings wide, and only complete rows are read. With 8 entries, i
                // takes 0 and 4.
                for (int i = 0; i + 3 < LangData.Length; i += 4)
                {
                    // One normalized key, taken from the row's first cell, serves all four columns
                    // of that row.
                    string key = Norm(LangData[i]);
                    // A row whose first cell normalizes to empty is skipped entirely, in every
                    // column.
                    if (key.Length == 0) continue;
                    // Each column is filled on its own, so a row with an empty translation still
                    // adds its other cells.
                    for (int c = 0; c < 4; c++)
                    {
                        // Column 0 stores the row's first cell as written, so the English table
                        // returns the readable name, such as "Cart Small", rather than its
                        // normalized key. Columns 1 to 3 store the translations at the matching
                        // offsets.
                        string col = c == 0 ? LangData[i] : LangData[i + c];
                        // Empty cells are not stored, so a missing translation drops to the
                        // English step below. When several rows share a normalized key, each
                        // column keeps the earliest non-empty cell.
                        if (!string.IsNullOrEmpty(col) && !_lang[c].ContainsKey(key)) _lang[c][key] = col;
                    }
                }
            }
            // Lang 1=English(列0) 2=日本語(列1) 3=한국어(列2) 4=Tiếng Việt(列3)
            int ci = Mathf.Clamp(Localizer.Lang - 1, 0, 3);
            // ci is Lang − 1 clamped to 0..3, so Lang 4 and any larger value read Vietnamese.
            // Lookup goes through Find, so melee, gun and vehicle prefixes get the same retry here
            // as in Get.
            string name = Find(_lang[ci], raw);
            // A miss in a translated column is retried in English. Lang 3 with "Drone Heal" hits
            // the Korean column directly; a name the Korean column lacks would show its English
            // LangData text.
            if (name == null)
            {
                // With ci already 0 there is no other column to try.
                if (ci == 0) return null;            // 英文本来就是兜底
                // English cells are the row's own first cell, so any row that survived the
                // empty-key check answers here.
                name = Find(_lang[0], raw); if (name != null) return name;
            }
            // Reached either with the hit from the chosen column or with null after the English
            // retry also missed.
            return name; // 可能是 null,调用方再退 Get
        }

        // ---------- 数据 ----------
        // 自建表:EN 原名=简中译名

        private static readonly string[] Raw = new[] {
"Animal Crate=动物箱",
"3D Printer=3D打印机",
"Barrel=桶",
"Big Sample=大样本",
"Bonsai=盆景",
"Calculator=计算器",
"Camera=相机",
"Centrifuge=离心机",
"Coffee Cup=咖啡杯",
"Computer=电脑",
"Creature Leg=怪物腿",
"Cryo Pod=冷冻舱",
"Eraser=橡皮擦",
"Fan=风扇",
"Fire Extinguisher=灭火器",
"Flamethrower=火焰喷射器",
"Flashlight=手电筒",
"Guitar=吉他",
"HDD=硬盘",
"Heavy Water=重水",
"Ice Block=冰块",
"Ice Block Bug=冰封虫子",
"Ice Saw=冰锯",
"Icepick=冰镐",
"Jackhammer=风钻",
"Keycard=门禁卡",
"Laptop=笔记本电脑",
"Petri dish=培养皿",
"Phone=电话",
"Pill=药丸",
"Pills=药片",
"Propane Tank=丙烷罐",
"Sample=样本",
"Sample Cooler=样本冷藏箱",
"Sample Cooler Wide=宽样本冷藏箱",
"Sample Six Pack=六联样本",
"Scale=秤",
"Science Station=科研工作站",
"Server Rack=服务器机柜",
"Smartwatch=智能手表",
"Smart Watch=智能手表",
"Snow Bike=雪地摩托",
"Stapler=订书机",
"Uranium Petri Dish=铀培养皿",
"Usb stick=U盘",
"VHS=录像带",
"Baby Head=婴儿头",
"Big Crate=大箱子",
"Blue Potion=蓝色药水",
"Bookshelf=书架",
"Boombox=手提音响",
"Bottle=瓶子",
"Broom=扫帚",
"Broom Only=扫帚",
"Car=玩具车",
"Chomp Book=咬人书",
"Clown=小丑像",
"Coffin=棺材",
"Coin=硬币",
"Crown=王冠",
"Crystal=水晶",
"Crystal Ball=水晶球",
"Cubic Tower=方块塔",
"Culture=培养皿样本",
"Cup=杯子",
"Backpack=背包",
"Banjo=班卓琴",
"Bird Cage=鸟笼",
"Cowboy action figure=牛仔手办",
"Cowboy boot trophy=牛仔靴奖杯",
"Distilery=蒸馏器",
"Distillery=蒸馏器",
"Energy Crystal Chunk=能量水晶块",
"Explosive Tower=炸药塔",
"Fluffy Buddy=毛绒伙伴",
"Fossil=化石",
"Gold Bar=金条",
"Golden Coin=金币",
"Golden Horse Shoe=金马蹄铁",
"Golden Shovel=金铲子",
"Golden Wheel=金轮子",
"Golden lock=金锁",
"Golfcart=高尔夫球车",
"Harmonica=口琴",
"Horse on wheels=轮子木马",
"Lighter=打火机",
"Lunch box=饭盒",
"Magnet=磁铁",
"Mineral case=矿石盒",
"Mouth Harp=口簧琴",
"Pan Flute=排箫",
"Popcorn stand=爆米花机",
"Post card=明信片",
"Rattlesnake=响尾蛇",
"Rocking Chair=摇椅",
"Shooting Cowboy=射击牛仔",
"Sippy cup=吸管杯",
"Snake in a can=罐头蛇",
"Snow globe=雪花球",
"Suitcase=手提箱",
"Zero Grav crystal=零重力水晶",
"Dinosaur=恐龙",
"Doll=玩偶",
"Dragon Skull=龙头骨",
"Emerald Bracelet=祖母绿手镯",
"Eye Ball=眼球",
"Eye of Orpigox=奥皮戈克斯之眼",
"Fish=鱼",
"Forever Fire=永恒之火",
"Fortune Card=命运卡",
"Frog=青蛙",
"Gem Burger=宝石汉堡",
"Globe=地球仪",
"Goblet=高脚杯",
"Goblin Arm=哥布林手臂",
"Golden Pumpkin Big=大金南瓜",
"Golden Pumpkin Medium=中金南瓜",
"Golden Pumpkin Small=小金南瓜",
"Golden Statue=金雕像",
"Gramophone=留声机",
"Grandfather Clock=落地钟",
"Handface=手脸雕像",
"Harp=竖琴",
"Horse=马雕像",
"Kettle=水壶",
"Levitation Potion=漂浮药水",
"Love Orb=爱心宝珠",
"Love Potion=爱情药水",
"Magic Want=魔杖",
"Magic Wand=魔杖",
"Magnifying Glass=放大镜",
"Diamond Display=钻石展柜",
"Instrument=乐器",
"Map=地图",
"Marble Table=大理石桌",
"Money=钱袋",
"Music Box=音乐盒",
"Ocarina=陶笛",
"Old Camera=老式相机",
"Painting=油画",
"Piano=钢琴",
"Pocket Watch=怀表",
"Radio=收音机",
"Scream Doll=尖叫娃娃",
"Ship in a bottle=瓶中船",
"Telescope=望远镜",
"Television=电视机",
"Toy Monkey=玩具猴",
"Trophy=奖杯",
"Uranium Mug=铀杯",
"Uranium Plate=铀盘",
"Vase=花瓶",
"Vase Big=大花瓶",
"Vase Chunky=粗花瓶",
"Vase Small=小花瓶",
"Banana Bow=香蕉弓",
"Blender=搅拌机",
"Cocktail=鸡尾酒",
"Cool brain=酷炫大脑",
"Cube ball=方块球",
"Cubic Sculpture=方块雕塑",
"Egg=彩蛋",
"Flesh Blob=肉块",
"GoldFish=金鱼",
"GoldTooth=金牙",
"Golden Swirl=金漩涡",
"Gumball=扭蛋机",
"MonkeyBox=猴子盒",
"Pacifier=奶嘴",
"PimpleGuy=痘痘人",
"Plane=飞机模型",
"RubenDoll=鲁本玩偶",
"SilverFish=银鱼",
"Tall Guy=高个子雕像",
"Teeth Bot=牙齿机器人",
"Toast=吐司",
"Tooth=牙齿",
"Traffic Light=红绿灯",
"Tray=托盘",
"Uranium Mug Deluxe=豪华铀杯",
"Vinyl=黑胶唱片",
"Wire Figure=铁丝人",
"Worm=蠕虫",
"duck man=鸭子人",
"ladybug=瓢虫",
"Milk=牛奶",
"Pendant=吊坠",
"Poison Chalice=毒圣杯",
"RACING Barrel=赛车油桶",
"Red Mushroom=红蘑菇",
"Saw Blade=锯片",
"Sextant=六分仪",
"Spider Potion=蜘蛛药水",
"Star Wand=星星魔杖",
"Sword=剑",
"Tentacle=触手",
"Troll Finger=巨魔手指",
"Unicorn Horn=独角兽角",
"Alchemy Station=炼金台",
"Bird Skull=鸟头骨",
"Bug=虫子",
"Cauldron Box=坩埚箱",
"Cube of Knowledge=知识魔方",
"Diamond=钻石",
"Dumgolfs Staff=邓高夫法杖",
"Forever Candle=永恒蜡烛",
"Gem Box=宝石盒",
"Glowing Jar=发光罐",
"Goblin Head=哥布林头",
"Golden Cauldron=金坩埚",
"Griffin Statue=狮鹫雕像",
"Master Potion=大师药水",
"Power Crystal=能量水晶",
"Small Gem=小宝石",
"Small Potion=小药水",
"Staff=法杖",
"Time Glass=沙漏",
"Small Arctic Golld=小金块",
"Small Arctic Camera=小相机",
"Small Arctic=小样本",
"Golld=金块",
"Battery=电池",
"Cannon=大炮",
"Cart Cannon=推车大炮",
"Cart Laser=推车激光炮",
"Cart Medium=推车",
"Cart Small=小推车",
"Drone Battery=充电无人机",
"Drone Feather=羽毛无人机",
"Drone Heal=治疗无人机",
"Drone Indestructible=无敌无人机",
"Drone Torque=扭矩无人机",
"Drone Zero Gravity=零重力无人机",
"Duck Bucket=鸭子桶",
"Extendable Ladder=伸缩梯",
"Extraction Tracker=提交点追踪器",
"Grenade=手雷",
"Grenade Duct Taped=胶带手雷",
"Grenade Explosive=手雷",
"Grenade Human=人肉手雷",
"Grenade Shockwave=冲击波手雷",
"Grenade Stun=眩晕手雷",
"Gun=枪",
"Gun Handgun=手枪",
"Gun Laser=激光枪",
"Gun Revolver=左轮手枪",
"Revolver=左轮手枪",
"Gun Shockwave=冲击波枪",
"Gun Shotgun=霰弹枪",
"Shotgun=霰弹枪",
"Gun Stun=眩晕枪",
"Gun Tranq=麻醉枪",
"Health Pack Large=大医疗包",
"Health Pack Medium=中医疗包",
"Health Pack Small=小医疗包",
"Hidey Box=躲藏箱",
"Laser Cannon=激光炮",
"Leaf Blower=吹叶机",
"LeafBlower=吹叶机",
"Light=灯",
"Melee Baseball Bat=棒球棍",
"Melee Frying Pan=平底锅",
"Melee Inflatable Hammer=充气锤",
"Melee Sledge Hammer=大锤",
"Melee Sledgehammer=大锤",
"Melee Stun Baton=电棍",
"Stun Baton=电棍",
"Melee Sword=剑",
"Melee Whip=鞭子",
"Mine=地雷",
"Mine Explosive=爆炸地雷",
"Mine Shockwave=冲击波地雷",
"Mine Stun=眩晕地雷",
"Orb=宝珠",
"Orb Battery=充电宝珠",
"Orb Feather=羽毛宝珠",
"Orb Heal=治疗宝珠",
"Orb Indestructible=无敌宝珠",
"Orb Magnet=磁力宝珠",
"Orb Torque=扭矩宝珠",
"Orb Zero Gravity=零重力宝珠",
"Phase Bridge=相位桥",
"ReviveItem=复活道具",
"Rubber Duck=橡皮鸭",
"Saw=电锯",
"Shockwave=冲击波",
"Staff Torque=扭矩法杖",
"Torque Staff=扭矩法杖",
"Staff Void=虚空法杖",
"Void Staff=虚空法杖",
"Staff Zero Gravity=零重力法杖",
"Zero Gravity Staff=零重力法杖",
"Tracker=追踪器",
"Valuable Tracker=贵重物品追踪器",
"Upgrade Death Head Battery=升级·死亡头电量",
"Upgrade Map Player Count=升级·地图显示人数",
"Upgrade Player Crouch Rest=升级·蹲下回体",
"Upgrade Player Energy=升级·体力",
"Upgrade Player Extra Jump=升级·额外跳跃",
"Upgrade Player Grab Range=升级·抓取距离",
"Upgrade Player Grab Strength=升级·抓取力量",
"Upgrade Player Grab Throw=升级·投掷力量",
"Upgrade Player Health=升级·生命",
"Upgrade Player Sprint Speed=升级·冲刺速度",
"Upgrade Player Tumble Climb=升级·翻滚攀爬",
"Upgrade Player Tumble Launch=升级·翻滚冲刺",
"Upgrade Player Tumble Wings=升级·翻滚之翼",
"Valuable Box=贵重物品箱",
"Vehicle Scooter=滑板车",
"Vehicle Semiscooter=电动滑板车",
"Vehicle Semiscooter Small=小电动滑板车",
"WalkieTalkie=对讲机",
"WalkieBox=对讲机箱",
"WalkieTalkieBox=对讲机箱",
"Box=贵重物品箱",
"Legless=无腿雕像",
"Stun Baton Variant=电棍",
"Power Crystal=能量水晶",
"Animal=野兽",
"Bang=爆炸怪",
"Bangy=爆炸怪",
"Beamer=激光怪",
"Birthday Boy=生日男孩",
"Bomb Thrower=掷弹怪",
"Bowtie=领结",
"Ceiling Eye=天花板之眼",
"Duck=鸭子",
"Elsa=冰霜女",
"Floater=漂浮怪",
"Gnome=侏儒",
"Head=猎头者",
"Head Grabber=抱头怪",
"Headman=猎头者",
"Heart Hugger=抱心怪",
"Hidden=潜伏者",
"Hunter=猎人",
"Mentalist=读心者",
"Oogly=欧格利",
"Robe=长袍",
"Runner=疾行者",
"Shadow=暗影",
"Slow Mouth=慢嘴",
"Slow Walker=慢行者",
"Snatcher=抢夺者",
"Spinny=陀螺",
"Thin Man=瘦长人",
"Tick=蜱虫",
"Tricycle=三轮车",
"Tumbler=翻滚怪",
"Upscream=尖啸者",
"Valuable Thrower=掷物怪",
"Virus=病毒",
"Chef=厨师",
"Dog=狗",
"Clown Enemy=小丑",
"Reaper=死神",
};

        // 每行:键、简中、EN、日、韩、越
        private static readonly string[] Official = new[] {
"Cart Cannon","推车加农炮","C.A.R.T. Cannon","カートキャノン","C.A.R.T. 캐논","Pháo C.A.R.T.",
"Cart Laser","推车激光炮","C.A.R.T. Laser","カートレーザー","C.A.R.T. 레이저","Laser C.A.R.T.",
"Cart Medium","推车","C.A.R.T.","カート","C.A.R.T.","Xe đẩy C.A.R.T.",
"Cart Small","便携式推车","POCKET C.A.R.T.","ポケットカート","휴대형 C.A.R.T.","Xe đẩy bỏ túi",
"Drone Battery","充能无人机","Recharge Drone","充電ドローン","충전 드론","Drone sạc pin",
"Drone Feather","羽毛无人机","Feather Drone","フェザードローン","깃털 드론","Drone lông vũ",
"Drone Indestructible","无敌无人机","Indestructible Drone","無敵ドローン","무적 드론","Drone bất khả phá hủy",
"Drone Torque","翻滚无人机","Roll Drone","ロールドローン","회전 드론","Drone lăn",
"Drone Zero Gravity","零重力无人机","Zero Gravity Drone","無重力ドローン","무중력 드론","Drone không trọng lực",
"Duck Bucket","鸭桶","Duck Bucket","アヒルのバケツ","오리 바구니","Xô vịt",
"Extraction Tracker","提取点追踪器","Extraction Tracker","回収地点トラッカー","반출 지점 추적기","Máy dò điểm nộp",
"Grenade Duct Taped","胶带手雷","Duct Taped Grenades","ダクトテープグレネード","묶음 수류탄","Lựu đạn băng keo",
"Grenade Explosive","手雷","Grenade","グレネード","수류탄","Lựu đạn",
"Grenade Human","人类手雷","Human Grenade","人間グレネード","인간 수류탄","Lựu đạn người",
"Grenade Shockwave","冲击手雷","Shockwave Grenade","衝撃波グレネード","충격파 수류탄","Lựu đạn xung kích",
"Grenade Stun","眩晕手雷","Stun Grenade","スタングレネード","기절 수류탄","Lựu đạn choáng",
"Gun Handgun","手枪","Gun","銃","총","Súng lục",
"Gun Laser","光子爆能枪","Photon Blaster","フォトンブラスター","광자총","Súng photon",
"Gun Shockwave","脉冲手枪","Pulse Pistol","パルスピストル","펄스총","Súng xung kích",
"Gun Shotgun","霰弹枪","Shotgun","ショットガン","산탄총","Súng shotgun",
"Gun Stun","电击弩","Boltzap","ボルトザップ","기절 석궁","Nỏ điện Boltzap",
"Gun Tranq","麻醉枪","Tranq Gun","麻酔銃","마취총","Súng gây mê",
"Health Pack Large","大型医疗包（100）","Large Health Pack (100)","回復パック：大（100）","대형 구급상자(100)","Hộp cứu thương lớn (100)",
"Health Pack Medium","中型医疗包（50）","Medium Health Pack (50)","回復パック：中（50）","중형 구급상자(50)","Hộp cứu thương vừa (50)",
"Health Pack Small","小型医疗包（25）","Small Health Pack (25)","回復パック：小（25）","소형 구급상자(25)","Hộp cứu thương nhỏ (25)",
"Leaf Blower","吹叶机","Leaf Blower","リーフブロワー","송풍기","Máy thổi lá",
"Melee Baseball Bat","棒球棍","Baseball Bat","野球バット","야구 방망이","Gậy bóng chày",
"Melee Frying Pan","平底锅","Frying Pan","フライパン","프라이팬","Chảo rán",
"Melee Inflatable Hammer","充气锤","Inflatable Hammer","ピコピコハンマー","풍선 망치","Búa hơi",
"Melee Sledge Hammer","大锤","Sledge Hammer","大型ハンマー","큰 망치","Búa tạ",
"Melee Stun Baton","电能刺棒","Prodzap","スタンガン","충격봉","Dùi cui điện Prodzap",
"Melee Sword","剑","Sword","剣","검","Kiếm",
"Mine Explosive","爆炸地雷","Explosive Mine","爆発地雷","폭발 지뢰","Mìn nổ",
"Mine Shockwave","冲击地雷","Shockwave Mine","衝撃波地雷","충격파 지뢰","Mìn xung kích",
"Mine Stun","捕兽夹","Trapzap","トラップザップ","기절 덫","Bẫy điện Trapzap",
"Orb Zero Gravity","零重力球","Zero Gravity Orb","無重力オーブ","무중력 구체","Cầu không trọng lực",
"Phase Bridge","相位桥","Phase Bridge","フェーズブリッジ","위상 브리지","Cầu pha",
"Power Crystal","能量水晶","Energy Crystal","エネルギークリスタル","에너지 수정","Tinh thể năng lượng",
"ReviveItem","除颤仪","Defibro","デフィブロ","제세동봇","Máy sốc tim Defibro",
"Rubber Duck","橡皮鸭","Rubber Duck","アヒルのおもちゃ","고무 오리","Vịt cao su",
"Staff Torque","翻滚法杖","Roll Staff","ロールスタッフ","굴림봉","Trượng lăn",
"Staff Void","虚空法杖","Void Staff","ヴォイドスタッフ","공허봉","Trượng hư không",
"Staff Zero Gravity","零重力法杖","Zero Gravity Staff","無重力スタッフ","무중력봉","Trượng không trọng lực",
"Upgrade Death Head Battery","死后头部电量升级","Death Head Battery Upgrade","デスヘッド・バッテリー強化","머리통 배터리 증강","Nâng cấp pin đầu tử thần",
"Upgrade Map Player Count","地图玩家数量升级","Map Player Count Upgrade","マッププレイヤー数強化","지도 플레이어 수 증강","Nâng cấp số người trên bản đồ",
"Upgrade Player Crouch Rest","蹲伏恢复升级","Crouch Rest Upgrade","しゃがみ休息強化","은신 휴식 증강","Nâng cấp hồi sức khi ngồi",
"Upgrade Player Energy","体力升级","Stamina Upgrade","スタミナ強化","스태미나 증강","Nâng cấp thể lực",
"Upgrade Player Extra Jump","额外跳跃升级","Extra Jump Upgrade","追加ジャンプ強化","추가 점프 증강","Nâng cấp nhảy thêm",
"Upgrade Player Grab Range","抓取范围升级","Range Upgrade","射程強化","사거리 증강","Nâng cấp tầm nắm",
"Upgrade Player Grab Strength","抓取力量升级","Strength Upgrade","筋力強化","힘 증강","Nâng cấp sức nắm",
"Upgrade Player Health","生命值升级","Health Upgrade","体力強化","체력 증강","Nâng cấp máu",
"Upgrade Player Sprint Speed","冲刺速度升级","Sprint Speed Upgrade","ダッシュ速度強化","질주 속도 증강","Nâng cấp tốc độ chạy",
"Upgrade Player Tumble Climb","翻滚攀爬升级","Tumble Climb Upgrade","タンブルクライミング強化","데굴 등반 증강","Nâng cấp lăn leo",
"Upgrade Player Tumble Launch","翻滚弹射升级","Tumble Launch Upgrade","タンブル発射強化","데굴 돌진 증강","Nâng cấp lăn phóng",
"Upgrade Player Tumble Wings","翻滚之翼升级","Tumble Wings Upgrade","タンブルウィング強化","데굴 활공 증강","Nâng cấp cánh lăn",
"Valuable Tracker","贵重物品追踪器","Valuable Tracker","お宝トラッカー","귀중품 추적기","Máy dò vật quý",
"Vehicle Semiscooter","搬运车","Hauler","ハウラー","운송차","Xe chở hàng Hauler",
"Vehicle Semiscooter Small","侦察车","Scout","スカウト","정찰차","Xe trinh sát Scout",
"Walkie Talkie","半机器人对讲机","Semibot Walkie","セミボット無線機","세미봇 무전기","Bộ đàm Semibot",
"Walkie Talkie Box","半机器人对讲机套装","Semibot Walkies","セミボット無線機","세미봇 무전기","Bộ đàm Semibot (hộp)",
"Animal","畜生","Animal","アニマル","애니멀","Animal",
"Bang","自爆骷髅","Banger","ドクロ","뱅어","Banger",
"Beamer","小丑","Clown","ピエロ","클라운","Clown",
"Birthday Boy","寿星男孩","Birthday Boy","バースデーボーイ","버스데이 보이","Birthday Boy",
"Bomb Thrower","清道夫","Cleanup Crew","清掃員","클린업 크루","Cleanup Crew",
"Bowtie","领结怪","Bowtie","蝶ネクタイ","보타이","Bowtie",
"Ceiling Eye","天眼","Peeper","のぞき魔","피퍼","Peeper",
"Duck","掠食系霸主","Apex Predator","アヒル","에이펙스 프레데터","Apex Predator",
"Elsa","艾尔莎","Elsa","エルサ","엘사","Elsa",
"Floater","念力大师","Mentalist","宇宙人","멘탈리스트","Mentalist",
"Gnome","侏儒","Gnome","ノーム","노움","Gnome",
"Head","大头","Headman","ヘッドマン","헤드맨","Headman",
"Head Grabber","掠头崽","Headgrab","ヘッドグラブ","헤드그랩","Headgrab",
"Heart Hugger","爱心抱抱狂","Heart Hugger","ハートハガー","하트 허거","Heart Hugger",
"Hidden","隐身怪","Hidden","透明人間","히든","Hidden",
"Hunter","猎人","Huntsman","狩人","헌츠맨","Huntsman",
"Oogly","飞蝇","Oogly","ウーグリー","우글리","Oogly",
"Robe","长袍怪","Robe","ローブ","로브","Robe",
"Runner","杀戮狂","Reaper","カカシ","리퍼","Reaper",
"Shadow","织布老妇","Loom","ルーム","룸","Loom",
"Slow Mouth","呕吐怪","Spewer","ゲロ吐き","스퓨어","Spewer",
"Slow Walker","重锤肉坦","Trudge","トラッジ","트러지","Trudge",
"Spinny","赌徒","Gambit","ギャンビット","갬빗","Gambit",
"Thin Man","暗影幼童","Shadow Child","シャドウチャイルド","섀도 차일드","Shadow Child",
"Tick","蜱虫","Tick","ダニ","틱","Tick",
"Tricycle","贝拉","Bella","ベラ","벨라","Bella",
"Tumbler","主厨","Chef","カエルシェフ","셰프","Chef",
"Upscream","尖叫蛛","Upscream","アップスクリーム","업스크림","Upscream",
"Valuable Thrower","熊孩子","Rugrat","赤ん坊","러그랫","Rugrat",
"Snatcher","小马","Pony","ポニー","포니","Pony",
"Animal Crate","动物箱","Animal Crate","動物ケージ","동물 상자","Thùng nhốt thú",
"3D Printer","3D打印机","3D Printer","3Dプリンター","3D 프린터","Máy in 3D",
"Barrel","桶","Barrel","樽","통","Thùng phuy",
"Big Sample","大样本","Big Sample","大きなサンプル","큰 샘플","Mẫu vật lớn",
"Bonsai","盆景","Bonsai","盆栽","분재","Cây bonsai",
"Calculator","计算器","Calculator","電卓","계산기","Máy tính bỏ túi",
"Camera","相机","Camera","カメラ","카메라","Máy ảnh",
"Centrifuge","离心机","Centrifuge","遠心分離機","원심분리기","Máy ly tâm",
"Coffee Cup","咖啡杯","Coffee Cup","コーヒーカップ","커피잔","Cốc cà phê",
"Computer","电脑","Computer","パソコン","컴퓨터","Máy tính",
"Creature Leg","怪物腿","Creature Leg","クリーチャーの脚","괴물 다리","Chân quái vật",
"Cryo Pod","冷冻舱","Cryo Pod","冷凍ポッド","냉동 포드","Buồng đông lạnh",
"Eraser","橡皮擦","Eraser","消しゴム","지우개","Cục tẩy",
"Fan","风扇","Fan","扇風機","선풍기","Quạt",
"Fire Extinguisher","灭火器","Fire Extinguisher","消火器","소화기","Bình chữa cháy",
"Flamethrower","火焰喷射器","Flamethrower","火炎放射器","화염방사기","Súng phun lửa",
"Flashlight","手电筒","Flashlight","懐中電灯","손전등","Đèn pin",
"Guitar","吉他","Guitar","ギター","기타","Đàn guitar",
"HDD","硬盘","HDD","ハードディスク","하드디스크","Ổ cứng",
"Heavy Water","重水","Heavy Water","重水","중수","Nước nặng",
"Ice Block","冰块","Ice Block","氷塊","얼음 덩어리","Khối băng",
"Ice Block Bug","冰封虫子","Ice Block Bug","氷漬けの虫","얼음 속 벌레","Bọ đóng băng",
"Ice Saw","冰锯","Ice Saw","氷のこぎり","얼음 톱","Cưa băng",
"Icepick","冰镐","Ice Pick","ピッケル","아이스픽","Cuốc băng",
"Jackhammer","风钻","Jackhammer","削岩機","착암기","Máy khoan phá",
"Keycard","门禁卡","Keycard","カードキー","키카드","Thẻ từ",
"Laptop","笔记本电脑","Laptop","ノートパソコン","노트북","Laptop",
"Petri dish","培养皿","Petri Dish","シャーレ","페트리 접시","Đĩa petri",
"Phone","电话","Phone","電話","전화기","Điện thoại",
"Pill","药丸","Pill","錠剤","알약","Viên thuốc",
"Pills","药瓶","Pill Bottle","薬瓶","알약 병","Lọ thuốc",
"Propane Tank","丙烷罐","Propane Tank","プロパンガスボンベ","프로판 가스통","Bình gas propan",
"Sample","样本","Sample","サンプル","샘플","Mẫu vật",
"Sample Cooler","样本冷藏箱","Sample Cooler","サンプル保冷箱","샘플 쿨러","Thùng lạnh mẫu vật",
"Sample Cooler Wide","宽型样本冷藏箱","Sample Cooler Wide","ワイドサンプル保冷箱","와이드 샘플 쿨러","Thùng lạnh mẫu vật rộng",
"Sample Six Pack","六联样本","Sample Six Pack","サンプル6本パック","샘플 6팩","Lốc sáu mẫu vật",
"Scale","秤","Scale","はかり","저울","Cân",
"Science Station","科研工作站","Science Station","研究ステーション","과학 스테이션","Trạm nghiên cứu",
"Server Rack","服务器机柜","Server Rack","サーバーラック","서버 랙","Tủ máy chủ",
"Smartwatch","智能手表","Smartwatch","スマートウォッチ","스마트워치","Đồng hồ thông minh",
"Smart Watch","智能手表","Smartwatch","スマートウォッチ","스마트워치","Đồng hồ thông minh",
"Snow Bike","雪地摩托","Snow Bike","スノーバイク","스노우 바이크","Xe máy tuyết",
"Stapler","订书机","Stapler","ホッチキス","스테이플러","Cái dập ghim",
"Uranium Petri Dish","铀培养皿","Uranium Petri Dish","ウランシャーレ","우라늄 페트리 접시","Đĩa petri uranium",
"Usb stick","U盘","USB Stick","USBメモリ","USB 스틱","USB",
"VHS","录像带","VHS","VHSテープ","VHS 테이프","Băng VHS",
"Baby Head","婴儿头","Baby Head","赤ちゃんの頭","아기 머리","Đầu em bé",
"Big Crate","大箱子","Big Crate","大きな木箱","큰 상자","Thùng lớn",
"Blue Potion","蓝色药水","Blue Potion","青いポーション","파란 물약","Thuốc xanh lam",
"Bookshelf","书架","Bookshelf","本棚","책장","Giá sách",
"Boombox","手提音响","Boombox","ラジカセ","붐박스","Loa cát-sét",
"Bottle","瓶子","Bottle","ボトル","병","Chai",
"Broom","扫帚","Broom","ほうき","빗자루","Chổi",
"Broom Only","扫帚","Broom","ほうき","빗자루","Chổi",
"Car","玩具车","Car","おもちゃの車","장난감 자동차","Xe đồ chơi",
"Chomp Book","咬人书","Chomp Book","噛みつく本","무는 책","Sách cắn người",
"Clown","小丑像","Clown","ピエロ像","광대 조각상","Tượng chú hề",
"Coffin","棺材","Coffin","棺","관","Quan tài",
"Coin","硬币","Coin","コイン","동전","Đồng xu",
"Crown","王冠","Crown","王冠","왕관","Vương miện",
"Crystal","水晶","Crystal","水晶","수정","Pha lê",
"Crystal Ball","水晶球","Crystal Ball","水晶玉","수정구","Quả cầu pha lê",
"Cubic Tower","方块塔","Cubic Tower","キューブタワー","큐브 탑","Tháp khối vuông",
"Culture","培养物","Culture","培養物","배양물","Mẫu nuôi cấy",
"Cup","杯子","Cup","カップ","컵","Cốc",
"Backpack","背包","Backpack","リュック","배낭","Ba lô",
"Banjo","班卓琴","Banjo","バンジョー","밴조","Đàn banjo",
"Bird Cage","鸟笼","Bird Cage","鳥かご","새장","Lồng chim",
"Cowboy action figure","牛仔手办","Cowboy Action Figure","カウボーイフィギュア","카우보이 피규어","Mô hình cao bồi",
"Cowboy boot trophy","牛仔靴奖杯","Cowboy Boot Trophy","カウボーイブーツのトロフィー","카우보이 부츠 트로피","Cúp giày cao bồi",
"Distilery","蒸馏器","Distillery","蒸留器","증류기","Máy chưng cất",
"Distillery","蒸馏器","Distillery","蒸留器","증류기","Máy chưng cất",
"Energy Crystal Chunk","能量水晶块","Energy Crystal Chunk","エネルギー水晶の塊","에너지 수정 조각","Mảnh pha lê năng lượng",
"Explosive Tower","炸药塔","Explosive Tower","爆薬タワー","폭발물 탑","Tháp thuốc nổ",
"Fluffy Buddy","毛绒伙伴","Fluffy Buddy","ふわふわバディ","복슬복슬 친구","Bạn bông xù",
"Fossil","化石","Fossil","化石","화석","Hóa thạch",
"Gold Bar","金条","Gold Bar","金の延べ棒","금괴","Thỏi vàng",
"Golden Coin","金币","Golden Coin","金貨","금화","Đồng xu vàng",
"Golden Horse Shoe","金马蹄铁","Golden Horseshoe","金の蹄鉄","황금 말발굽","Móng ngựa vàng",
"Golden Shovel","金铲子","Golden Shovel","金のシャベル","황금 삽","Xẻng vàng",
"Golden Wheel","金车轮","Golden Wheel","金の車輪","황금 바퀴","Bánh xe vàng",
"Golden lock","金锁","Golden Lock","金の錠前","황금 자물쇠","Ổ khóa vàng",
"Golfcart","高尔夫球车","Golf Cart","ゴルフカート","골프 카트","Xe điện sân golf",
"Harmonica","口琴","Harmonica","ハーモニカ","하모니카","Kèn harmonica",
"Horse on wheels","带轮木马","Horse on Wheels","車輪付き木馬","바퀴 달린 목마","Ngựa gỗ có bánh xe",
"Lighter","打火机","Lighter","ライター","라이터","Bật lửa",
"Lunch box","饭盒","Lunch Box","弁当箱","도시락","Hộp cơm",
"Magnet","磁铁","Magnet","磁石","자석","Nam châm",
"Mineral case","矿石盒","Mineral Case","鉱石ケース","광물 상자","Hộp khoáng thạch",
"Mouth Harp","口簧琴","Mouth Harp","口琴","구금","Đàn môi",
"Pan Flute","排箫","Pan Flute","パンフルート","팬플루트","Sáo Pan",
"Popcorn stand","爆米花机","Popcorn Stand","ポップコーンマシン","팝콘 기계","Máy bỏng ngô",
"Post card","明信片","Postcard","ポストカード","엽서","Bưu thiếp",
"Rattlesnake","响尾蛇","Rattlesnake","ガラガラヘビ","방울뱀","Rắn đuôi chuông",
"Rocking Chair","摇椅","Rocking Chair","ロッキングチェア","흔들의자","Ghế bập bênh",
"Shooting Cowboy","射击牛仔","Shooting Cowboy","射撃カウボーイ","사격 카우보이","Cao bồi bắn súng",
"Sippy cup","吸管杯","Sippy Cup","ストローマグ","빨대컵","Cốc tập uống",
"Snake in a can","罐头蛇","Snake in a Can","缶入りヘビ","깡통 속 뱀","Rắn trong hộp",
"Snow globe","雪景球","Snow Globe","スノードーム","스노우볼","Quả cầu tuyết",
"Suitcase","行李箱","Suitcase","スーツケース","여행 가방","Va li",
"Zero Grav crystal","零重力水晶","Zero-G Crystal","無重力水晶","무중력 수정","Pha lê không trọng lực",
"Dinosaur","恐龙","Dinosaur","恐竜","공룡","Khủng long",
"Doll","玩偶","Doll","人形","인형","Búp bê",
"Dragon Skull","龙头骨","Dragon Skull","ドラゴンの頭蓋骨","용 두개골","Sọ rồng",
"Emerald Bracelet","祖母绿手镯","Emerald Bracelet","エメラルドのブレスレット","에메랄드 팔찌","Vòng tay ngọc lục bảo",
"Eye Ball","眼球","Eyeball","目玉","눈알","Nhãn cầu",
"Eye of Orpigox","奥皮戈克斯之眼","Eye of Orpigox","オルピゴックスの瞳","오르피곡스의 눈","Con mắt Orpigox",
"Fish","鱼","Fish","魚","물고기","Cá",
"Forever Fire","永恒之火","Forever Fire","永遠の炎","영원의 불꽃","Ngọn lửa vĩnh cửu",
"Fortune Card","命运卡牌","Fortune Card","運命のカード","운명 카드","Lá bài vận mệnh",
"Frog","青蛙","Frog","カエル","개구리","Ếch",
"Gem Burger","宝石汉堡","Gem Burger","宝石バーガー","보석 버거","Burger đá quý",
"Globe","地球仪","Globe","地球儀","지구본","Quả địa cầu",
"Goblet","高脚杯","Goblet","ゴブレット","고블릿","Cốc chân cao",
"Goblin Arm","哥布林手臂","Goblin Arm","ゴブリンの腕","고블린 팔","Tay yêu tinh",
"Golden Pumpkin Big","大金南瓜","Big Golden Pumpkin","金のカボチャ（大）","큰 황금 호박","Bí ngô vàng lớn",
"Golden Pumpkin Medium","中金南瓜","Medium Golden Pumpkin","金のカボチャ（中）","중간 크기 황금 호박","Bí ngô vàng vừa",
"Golden Pumpkin Small","小金南瓜","Small Golden Pumpkin","金のカボチャ（小）","작은 황금 호박","Bí ngô vàng nhỏ",
"Golden Statue","黄金雕像","Golden Statue","黄金像","황금 조각상","Tượng vàng",
"Gramophone","留声机","Gramophone","蓄音機","축음기","Máy hát đĩa",
"Grandfather Clock","落地钟","Grandfather Clock","大型振り子時計","괘종시계","Đồng hồ quả lắc",
"Handface","手脸雕像","Handface","手顔の像","손 얼굴 조각상","Tượng mặt tay",
"Harp","竖琴","Harp","ハープ","하프","Đàn hạc",
"Horse","马雕像","Horse","馬の像","말 조각상","Tượng ngựa",
"Kettle","水壶","Kettle","やかん","주전자","Ấm đun nước",
"Levitation Potion","悬浮药水","Levitation Potion","浮遊ポーション","부유 물약","Thuốc bay lơ lửng",
"Love Orb","爱情宝珠","Love Orb","愛のオーブ","사랑의 오브","Ngọc tình yêu",
"Love Potion","爱情药水","Love Potion","惚れ薬","사랑의 물약","Thuốc tình yêu",
"Magic Want","魔杖","Magic Wand","魔法の杖","마법 지팡이","Đũa phép",
"Magic Wand","魔杖","Magic Wand","魔法の杖","마법 지팡이","Đũa phép",
"Magnifying Glass","放大镜","Magnifying Glass","虫眼鏡","돋보기","Kính lúp",
"Diamond Display","钻石展柜","Diamond Display","ダイヤモンドの展示ケース","다이아몬드 진열장","Tủ trưng bày kim cương",
"Instrument","乐器","Instrument","楽器","악기","Nhạc cụ",
"Map","地图","Map","地図","지도","Bản đồ",
"Marble Table","大理石桌","Marble Table","大理石のテーブル","대리석 탁자","Bàn đá cẩm thạch",
"Money","钱袋","Money","お金袋","돈 자루","Túi tiền",
"Music Box","音乐盒","Music Box","オルゴール","오르골","Hộp nhạc",
"Ocarina","陶笛","Ocarina","オカリナ","오카리나","Kèn ocarina",
"Old Camera","老式相机","Old Camera","古いカメラ","구식 카메라","Máy ảnh cổ",
"Painting","油画","Painting","絵画","그림","Tranh sơn dầu",
"Piano","钢琴","Piano","ピアノ","피아노","Đàn piano",
"Pocket Watch","怀表","Pocket Watch","懐中時計","회중시계","Đồng hồ bỏ túi",
"Radio","收音机","Radio","ラジオ","라디오","Radio",
"Scream Doll","尖叫娃娃","Scream Doll","絶叫人形","비명 인형","Búp bê gào thét",
"Ship in a bottle","瓶中船","Ship in a Bottle","ボトルシップ","병 속의 배","Thuyền trong chai",
"Telescope","望远镜","Telescope","望遠鏡","망원경","Kính thiên văn",
"Television","电视机","Television","テレビ","텔레비전","Ti vi",
"Toy Monkey","玩具猴","Toy Monkey","サルのおもちゃ","장난감 원숭이","Khỉ đồ chơi",
"Trophy","奖杯","Trophy","トロフィー","트로피","Cúp",
"Uranium Mug","铀杯","Uranium Mug","ウランマグ","우라늄 머그잔","Cốc uranium",
"Uranium Plate","铀盘","Uranium Plate","ウラン皿","우라늄 접시","Đĩa uranium",
"Vase","花瓶","Vase","花瓶","꽃병","Bình hoa",
"Vase Big","大花瓶","Vase Big","大きな花瓶","큰 꽃병","Bình hoa lớn",
"Vase Chunky","粗花瓶","Vase Chunky","ずんぐり花瓶","두툼한 꽃병","Bình hoa phình",
"Vase Small","小花瓶","Vase Small","小さな花瓶","작은 꽃병","Bình hoa nhỏ",
"Banana Bow","香蕉弓","Banana Bow","バナナの弓","바나나 활","Cung chuối",
"Blender","搅拌机","Blender","ミキサー","믹서기","Máy xay sinh tố",
"Cocktail","鸡尾酒","Cocktail","カクテル","칵테일","Cocktail",
"Cool brain","酷炫大脑","Cool Brain","クールな脳","멋진 뇌","Bộ não ngầu",
"Cube ball","方块球","Cube Ball","キューブボール","큐브 공","Bóng khối vuông",
"Cubic Sculpture","方块雕塑","Cubic Sculpture","キューブ彫刻","큐브 조각품","Tượng khối vuông",
"Egg","蛋","Egg","卵","달걀","Quả trứng",
"Flesh Blob","肉块","Flesh Blob","肉塊","살덩어리","Cục thịt",
"GoldFish","金色鱼","Gold Fish","金色の魚","금색 물고기","Cá vàng",
"GoldTooth","金牙","Gold Tooth","金歯","금니","Răng vàng",
"Golden Swirl","金漩涡","Golden Swirl","金の渦巻き","황금 소용돌이","Xoắn ốc vàng",
"Gumball","口香糖球机","Gumball","ガムボールマシン","껌볼 자판기","Máy kẹo cao su",
"MonkeyBox","猴子盒","Monkey Box","サルの箱","원숭이 상자","Hộp khỉ",
"Pacifier","奶嘴","Pacifier","おしゃぶり","공갈젖꼭지","Núm vú giả",
"PimpleGuy","痘痘人","Pimple Guy","ニキビ男","여드름 인간","Gã mụn nhọt",
"Plane","飞机模型","Plane","飛行機の模型","비행기 모형","Mô hình máy bay",
"RubenDoll","鲁本玩偶","Ruben Doll","ルーベン人形","루벤 인형","Búp bê Ruben",
"SilverFish","银色鱼","Silver Fish","銀の魚","은색 물고기","Cá bạc",
"Tall Guy","高个子雕像","Tall Guy","のっぽの像","키다리 조각상","Tượng gã cao kều",
"Teeth Bot","牙齿机器人","Teeth Bot","歯ロボット","치아 로봇","Robot răng",
"Toast","吐司","Toast","トースト","토스트","Bánh mì nướng",
"Tooth","牙齿","Tooth","歯","치아","Răng",
"Traffic Light","红绿灯","Traffic Light","信号機","신호등","Đèn giao thông",
"Tray","托盘","Tray","トレー","쟁반","Khay",
"Uranium Mug Deluxe","豪华铀杯","Uranium Mug Deluxe","デラックスウランマグ","고급 우라늄 머그잔","Cốc uranium cao cấp",
"Vinyl","黑胶唱片","Vinyl","レコード","레코드판","Đĩa than",
"Wire Figure","铁丝人","Wire Figure","針金人形","철사 인형","Người dây thép",
"Worm","蠕虫","Worm","ワーム","벌레","Con giun",
"duck man","鸭子人","Duck Man","アヒル男","오리 인간","Người vịt",
"ladybug","瓢虫","Ladybug","テントウムシ","무당벌레","Bọ rùa",
"Milk","牛奶","Milk","牛乳","우유","Sữa",
"Pendant","吊坠","Pendant","ペンダント","펜던트","Mặt dây chuyền",
"Poison Chalice","毒酒杯","Poison Chalice","毒杯","독배","Chén độc",
"RACING Barrel","赛车油桶","Racing Barrel","レーシングドラム缶","레이싱 드럼통","Thùng xăng đua",
"Red Mushroom","红蘑菇","Red Mushroom","赤いキノコ","빨간 버섯","Nấm đỏ",
"Saw Blade","锯片","Saw Blade","ノコギリの刃","톱날","Lưỡi cưa",
"Sextant","六分仪","Sextant","六分儀","육분의","Kính lục phân",
"Spider Potion","蜘蛛药水","Spider Potion","クモのポーション","거미 물약","Thuốc nhện",
"Star Wand","星星魔杖","Star Wand","星の杖","별 지팡이","Đũa ngôi sao",
"Sword","剑","Sword","剣","검","Thanh kiếm",
"Tentacle","触手","Tentacle","触手","촉수","Xúc tu",
"Troll Finger","巨魔手指","Troll Finger","トロールの指","트롤 손가락","Ngón tay troll",
"Unicorn Horn","独角兽角","Unicorn Horn","ユニコーンの角","유니콘 뿔","Sừng kỳ lân",
"Alchemy Station","炼金台","Alchemy Station","錬金台","연금술 작업대","Bàn giả kim",
"Bird Skull","鸟头骨","Bird Skull","鳥の頭蓋骨","새 두개골","Sọ chim",
"Bug","虫子","Bug","虫","벌레","Con bọ",
"Cauldron Box","大锅箱","Cauldron Box","大釜の箱","가마솥 상자","Hộp vạc",
"Cube of Knowledge","知识立方体","Cube of Knowledge","知識のキューブ","지식의 큐브","Khối lập phương tri thức",
"Diamond","钻石","Diamond","ダイヤモンド","다이아몬드","Kim cương",
"Dumgolfs Staff","邓高夫的法杖","Dumgolf's Staff","ダムゴルフの杖","덤골프의 지팡이","Gậy phép Dumgolf",
"Forever Candle","永恒蜡烛","Forever Candle","永遠のロウソク","영원의 양초","Ngọn nến vĩnh cửu",
"Gem Box","宝石盒","Gem Box","宝石箱","보석 상자","Hộp đá quý",
"Glowing Jar","发光罐","Glowing Jar","光る瓶","빛나는 병","Lọ phát sáng",
"Goblin Head","哥布林头","Goblin Head","ゴブリンの頭","고블린 머리","Đầu yêu tinh",
"Golden Cauldron","金大锅","Golden Cauldron","金の大釜","황금 가마솥","Vạc vàng",
"Griffin Statue","狮鹫雕像","Griffin Statue","グリフィン像","그리핀 조각상","Tượng griffin",
"Master Potion","大师药水","Master Potion","マスターポーション","마스터 물약","Thuốc bậc thầy",
"Small Gem","小宝石","Small Gem","小さな宝石","작은 보석","Đá quý nhỏ",
"Small Potion","小药水","Small Potion","小さなポーション","작은 물약","Thuốc nhỏ",
"Staff","法杖","Staff","杖","지팡이","Gậy phép",
"Time Glass","沙漏","Time Glass","砂時計","모래시계","Đồng hồ cát",
"Small Arctic Golld","小金块","Small Gold","小さな金塊","작은 금덩이","Cục vàng nhỏ",
"Small Arctic Camera","小相机","Small Camera","小さなカメラ","작은 카메라","Máy ảnh nhỏ",
"Small Arctic","小样本","Small Sample","小さなサンプル","작은 샘플","Mẫu vật nhỏ",
"Golld","金块","Gold","金塊","금덩이","Cục vàng",
    };

        // 每行:EN(键)、日、韩、越
        private static readonly string[] LangData = new[] {
"Animal Crate","動物ケージ","동물 상자","Thùng nhốt thú",
"3D Printer","3Dプリンター","3D 프린터","Máy in 3D",
"Barrel","樽","통","Thùng phuy",
"Big Sample","大きなサンプル","큰 샘플","Mẫu vật lớn",
"Bonsai","盆栽","분재","Cây bonsai",
"Calculator","電卓","계산기","Máy tính bỏ túi",
"Camera","カメラ","카메라","Máy ảnh",
"Centrifuge","遠心分離機","원심분리기","Máy ly tâm",
"Coffee Cup","コーヒーカップ","커피잔","Cốc cà phê",
"Computer","パソコン","컴퓨터","Máy tính",
"Creature Leg","クリーチャーの脚","괴물 다리","Chân quái vật",
"Cryo Pod","冷凍ポッド","냉동 포드","Buồng đông lạnh",
"Eraser","消しゴム","지우개","Cục tẩy",
"Fan","扇風機","선풍기","Quạt",
"Fire Extinguisher","消火器","소화기","Bình chữa cháy",
"Flamethrower","火炎放射器","화염방사기","Súng phun lửa",
"Flashlight","懐中電灯","손전등","Đèn pin",
"Guitar","ギター","기타","Đàn guitar",
"HDD","HDD","HDD","Ổ cứng HDD",
"Heavy Water","重水","중수","Nước nặng",
"Ice Block","氷塊","얼음 덩어리","Khối băng",
"Ice Block Bug","氷漬けの虫","얼음 속 벌레","Bọ đóng băng",
"Ice Saw","アイスソー","얼음 톱","Cưa băng",
"Icepick","アイスピック","얼음 송곳","Cuốc băng",
"Jackhammer","削岩機","착암기","Máy khoan phá",
"Keycard","カードキー","키카드","Thẻ từ",
"Laptop","ノートパソコン","노트북","Laptop",
"Petri dish","シャーレ","페트리 접시","Đĩa petri",
"Phone","電話","전화기","Điện thoại",
"Pill","錠剤","알약","Viên thuốc",
"Pills","薬","알약들","Lọ thuốc",
"Propane Tank","プロパンタンク","프로판 탱크","Bình gas propan",
"Sample","サンプル","샘플","Mẫu vật",
"Sample Cooler","サンプルクーラー","샘플 냉각기","Thùng lạnh mẫu vật",
"Sample Cooler Wide","ワイドサンプルクーラー","넓은 샘플 냉각기","Thùng lạnh mẫu vật rộng",
"Sample Six Pack","サンプル6本パック","샘플 6팩","Lốc sáu mẫu vật",
"Scale","はかり","저울","Cân",
"Science Station","研究ステーション","과학 스테이션","Trạm nghiên cứu",
"Server Rack","サーバーラック","서버 랙","Tủ máy chủ",
"Smartwatch","スマートウォッチ","스마트워치","Đồng hồ thông minh",
"Smart Watch","スマートウォッチ","스마트 워치","Đồng hồ thông minh",
"Snow Bike","スノーバイク","스노우 바이크","Xe trượt tuyết",
"Stapler","ホッチキス","스테이플러","Dập ghim",
"Uranium Petri Dish","ウランシャーレ","우라늄 페트리 접시","Đĩa petri uranium",
"Usb stick","USBメモリ","USB 스틱","USB",
"VHS","VHSテープ","VHS 테이프","Băng VHS",
"Baby Head","赤ちゃんの頭","아기 머리","Đầu em bé",
"Big Crate","大きな木箱","큰 상자","Thùng lớn",
"Blue Potion","青いポーション","파란 물약","Thuốc xanh lam",
"Bookshelf","本棚","책장","Giá sách",
"Boombox","ラジカセ","붐박스","Loa cát-sét",
"Bottle","ボトル","병","Chai",
"Broom","ほうき","빗자루","Chổi",
"Broom Only","ほうき","빗자루만","Chổi",
"Car","おもちゃの車","장난감 자동차","Xe đồ chơi",
"Chomp Book","噛みつく本","무는 책","Sách cắn người",
"Clown","ピエロ像","광대 인형","Tượng chú hề",
"Coffin","棺","관","Quan tài",
"Coin","コイン","동전","Đồng xu",
"Crown","王冠","왕관","Vương miện",
"Crystal","水晶","수정","Pha lê",
"Crystal Ball","水晶玉","수정구","Quả cầu pha lê",
"Cubic Tower","キューブタワー","큐브 탑","Tháp khối vuông",
"Culture","培養サンプル","배양 샘플","Mẫu nuôi cấy",
"Cup","カップ","컵","Cốc",
"Backpack","リュック","배낭","Ba lô",
"Banjo","バンジョー","밴조","Đàn banjo",
"Bird Cage","鳥かご","새장","Lồng chim",
"Cowboy action figure","カウボーイフィギュア","카우보이 피규어","Mô hình cao bồi",
"Cowboy boot trophy","カウボーイブーツのトロフィー","카우보이 부츠 트로피","Cúp giày cao bồi",
"Distilery","蒸留器","증류기","Máy chưng cất",
"Distillery","蒸留器","증류소","Máy chưng cất",
"Energy Crystal Chunk","エネルギー水晶の塊","에너지 수정 조각","Mảnh pha lê năng lượng",
"Explosive Tower","爆薬タワー","폭발물 탑","Tháp thuốc nổ",
"Fluffy Buddy","ふわふわバディ","복슬복슬 친구","Bạn bông xù",
"Fossil","化石","화석","Hóa thạch",
"Gold Bar","金の延べ棒","금괴","Thỏi vàng",
"Golden Coin","金貨","금화","Đồng xu vàng",
"Golden Horse Shoe","金の蹄鉄","황금 말발굽","Móng ngựa vàng",
"Golden Shovel","金のシャベル","황금 삽","Xẻng vàng",
"Golden Wheel","金の車輪","황금 바퀴","Bánh xe vàng",
"Golden lock","金の錠前","황금 자물쇠","Ổ khóa vàng",
"Golfcart","ゴルフカート","골프 카트","Xe điện sân golf",
"Harmonica","ハーモニカ","하모니카","Kèn harmonica",
"Horse on wheels","車輪付き木馬","바퀴 달린 목마","Ngựa gỗ có bánh xe",
"Lighter","ライター","라이터","Bật lửa",
"Lunch box","弁当箱","도시락","Hộp cơm",
"Magnet","磁石","자석","Nam châm",
"Mineral case","鉱石ケース","광물 상자","Hộp khoáng thạch",
"Mouth Harp","口琴","구금","Đàn môi",
"Pan Flute","パンフルート","팬플루트","Sáo Pan",
"Popcorn stand","ポップコーンマシン","팝콘 기계","Máy bỏng ngô",
"Post card","ポストカード","엽서","Bưu thiếp",
"Rattlesnake","ガラガラヘビ","방울뱀","Rắn đuôi chuông",
"Rocking Chair","ロッキングチェア","흔들의자","Ghế bập bênh",
"Shooting Cowboy","射撃カウボーイ","사격 카우보이","Cao bồi bắn súng",
"Sippy cup","ストローマグ","빨대컵","Cốc tập uống",
"Snake in a can","ヘビ缶","깡통 속 뱀","Rắn trong hộp",
"Snow globe","スノードーム","스노우볼","Quả cầu tuyết",
"Suitcase","スーツケース","여행 가방","Va li",
"Zero Grav crystal","無重力水晶","무중력 수정","Pha lê phi trọng lực",
"Dinosaur","恐竜","공룡","Khủng long",
"Doll","人形","인형","Búp bê",
"Dragon Skull","ドラゴンの頭蓋骨","용 두개골","Sọ rồng",
"Emerald Bracelet","エメラルドのブレスレット","에메랄드 팔찌","Vòng tay ngọc lục bảo",
"Eye Ball","目玉","눈알","Nhãn cầu",
"Eye of Orpigox","オルピゴックスの瞳","오르피곡스의 눈","Con mắt Orpigox",
"Fish","魚","물고기","Cá",
"Forever Fire","永遠の炎","영원의 불꽃","Ngọn lửa vĩnh cửu",
"Fortune Card","運命のカード","운명 카드","Lá bài vận mệnh",
"Frog","カエル","개구리","Ếch",
"Gem Burger","宝石バーガー","보석 버거","Burger đá quý",
"Globe","地球儀","지구본","Quả địa cầu",
"Goblet","ゴブレット","고블릿","Cốc chân cao",
"Goblin Arm","ゴブリンの腕","고블린 팔","Tay yêu tinh",
"Golden Pumpkin Big","金のカボチャ（大）","큰 황금 호박","Bí ngô vàng lớn",
"Golden Pumpkin Medium","金のカボチャ（中）","중간 황금 호박","Bí ngô vàng vừa",
"Golden Pumpkin Small","金のカボチャ（小）","작은 황금 호박","Bí ngô vàng nhỏ",
"Golden Statue","黄金像","황금 조각상","Tượng vàng",
"Gramophone","蓄音機","축음기","Máy hát đĩa",
"Grandfather Clock","大型振り子時計","괘종시계","Đồng hồ quả lắc",
"Handface","手顔の像","손 얼굴 조각상","Tượng mặt tay",
"Harp","ハープ","하프","Đàn hạc",
"Horse","馬の像","말 조각상","Tượng ngựa",
"Kettle","やかん","주전자","Ấm đun nước",
"Levitation Potion","浮遊ポーション","부유 물약","Thuốc bay lơ lửng",
"Love Orb","ラブオーブ","사랑의 오브","Ngọc tình yêu",
"Love Potion","惚れ薬","사랑의 묘약","Thuốc tình yêu",
"Magic Want","魔法の杖","마법 지팡이","Đũa phép",
"Magic Wand","魔法の杖","마법 지팡이","Đũa phép",
"Magnifying Glass","虫眼鏡","돋보기","Kính lúp",
"Diamond Display","ダイヤモンドの展示ケース","다이아몬드 진열장","Tủ trưng bày kim cương",
"Instrument","楽器","악기","Nhạc cụ",
"Map","地図","지도","Bản đồ",
"Marble Table","大理石のテーブル","대리석 탁자","Bàn đá cẩm thạch",
"Money","お金袋","돈 자루","Túi tiền",
"Music Box","オルゴール","오르골","Hộp nhạc",
"Ocarina","オカリナ","오카리나","Kèn ocarina",
"Old Camera","古いカメラ","구식 카메라","Máy ảnh cổ",
"Painting","絵画","그림","Tranh sơn dầu",
"Piano","ピアノ","피아노","Đàn piano",
"Pocket Watch","懐中時計","회중시계","Đồng hồ bỏ túi",
"Radio","ラジオ","라디오","Radio",
"Scream Doll","絶叫人形","비명 인형","Búp bê gào thét",
"Ship in a bottle","ボトルシップ","병 속의 배","Thuyền trong chai",
"Telescope","望遠鏡","망원경","Kính thiên văn",
"Television","テレビ","텔레비전","Ti vi",
"Toy Monkey","サルのおもちゃ","장난감 원숭이","Khỉ đồ chơi",
"Trophy","トロフィー","트로피","Cúp",
"Uranium Mug","ウランマグ","우라늄 머그잔","Cốc uranium",
"Uranium Plate","ウラン皿","우라늄 접시","Đĩa uranium",
"Vase","花瓶","꽃병","Bình hoa",
"Vase Big","大きな花瓶","큰 꽃병","Bình hoa lớn",
"Vase Chunky","ずんぐり花瓶","두툼한 꽃병","Bình hoa phình",
"Vase Small","小さな花瓶","작은 꽃병","Bình hoa nhỏ",
"Banana Bow","バナナの弓","바나나 활","Cung chuối",
"Blender","ミキサー","믹서기","Máy xay sinh tố",
"Cocktail","カクテル","칵테일","Cocktail",
"Cool brain","クールな脳","멋진 뇌","Bộ não ngầu",
"Cube ball","キューブボール","큐브 공","Bóng khối vuông",
"Cubic Sculpture","キューブ彫刻","큐브 조각상","Tượng khối vuông",
"Egg","卵","달걀","Quả trứng",
"Flesh Blob","肉塊","살덩어리","Cục thịt",
"GoldFish","金魚","금붕어","Cá vàng",
"GoldTooth","金歯","금니","Răng vàng",
"Golden Swirl","金の渦巻き","황금 소용돌이","Xoắn ốc vàng",
"Gumball","ガムボールマシン","껌볼 기계","Máy kẹo cao su",
"MonkeyBox","サルの箱","원숭이 상자","Hộp khỉ",
"Pacifier","おしゃぶり","공갈젖꼭지","Núm vú giả",
"PimpleGuy","ニキビ男","여드름 인간","Gã mụn nhọt",
"Plane","飛行機の模型","비행기 모형","Mô hình máy bay",
"RubenDoll","ルーベン人形","루벤 인형","Búp bê Ruben",
"SilverFish","銀の魚","은색 물고기","Cá bạc",
"Tall Guy","のっぽの像","키다리 조각상","Tượng gã cao kều",
"Teeth Bot","歯ロボット","이빨 로봇","Robot răng",
"Toast","トースト","토스트","Bánh mì nướng",
"Tooth","歯","이빨","Răng",
"Traffic Light","信号機","신호등","Đèn giao thông",
"Tray","トレー","쟁반","Khay",
"Uranium Mug Deluxe","デラックスウランマグ","고급 우라늄 머그잔","Cốc uranium cao cấp",
"Vinyl","レコード","레코드판","Đĩa than",
"Wire Figure","針金人形","철사 인형","Người dây thép",
"Worm","ワーム","벌레","Con giun",
"duck man","アヒル男","오리 인간","Người vịt",
"ladybug","テントウムシ","무당벌레","Bọ rùa",
"Milk","牛乳","우유","Sữa",
"Pendant","ペンダント","펜던트","Mặt dây chuyền",
"Poison Chalice","毒の聖杯","독배","Chén thánh độc",
"RACING Barrel","レーシングドラム缶","레이싱 드럼통","Thùng xăng đua",
"Red Mushroom","赤いキノコ","빨간 버섯","Nấm đỏ",
"Saw Blade","ノコギリの刃","톱날","Lưỡi cưa",
"Sextant","六分儀","육분의","Kính lục phân",
"Spider Potion","クモのポーション","거미 물약","Thuốc nhện",
"Star Wand","星の杖","별 지팡이","Đũa ngôi sao",
"Sword","剣","검","Thanh kiếm",
"Tentacle","触手","촉수","Xúc tu",
"Troll Finger","トロールの指","트롤 손가락","Ngón tay quỷ khổng lồ",
"Unicorn Horn","ユニコーンの角","유니콘 뿔","Sừng kỳ lân",
"Alchemy Station","錬金台","연금술 작업대","Bàn giả kim",
"Bird Skull","鳥の頭蓋骨","새 두개골","Sọ chim",
"Bug","虫","벌레","Con bọ",
"Cauldron Box","大釜の箱","가마솥 상자","Hộp vạc",
"Cube of Knowledge","知識のキューブ","지식의 큐브","Khối lập phương tri thức",
"Diamond","ダイヤモンド","다이아몬드","Kim cương",
"Dumgolfs Staff","ダムゴルフの杖","덤골프의 지팡이","Gậy phép Dumgolf",
"Forever Candle","永遠のロウソク","영원의 양초","Ngọn nến vĩnh cửu",
"Gem Box","宝石箱","보석 상자","Hộp đá quý",
"Glowing Jar","光る瓶","빛나는 병","Lọ phát sáng",
"Goblin Head","ゴブリンの頭","고블린 머리","Đầu yêu tinh",
"Golden Cauldron","金の大釜","황금 가마솥","Vạc vàng",
"Griffin Statue","グリフィン像","그리핀 조각상","Tượng sư tử đầu chim",
"Master Potion","マスターポーション","마스터 물약","Thuốc bậc thầy",
"Power Crystal","パワークリスタル","파워 수정","Pha lê năng lượng",
"Small Gem","小さな宝石","작은 보석","Đá quý nhỏ",
"Small Potion","小さなポーション","작은 물약","Thuốc nhỏ",
"Staff","杖","지팡이","Gậy phép",
"Time Glass","砂時計","모래시계","Đồng hồ cát",
"Small Arctic Golld","小さな金塊","작은 금덩이","Cục vàng nhỏ",
"Small Arctic Camera","小さなカメラ","작은 카메라","Máy ảnh nhỏ",
"Small Arctic","小さなサンプル","작은 샘플","Mẫu vật nhỏ",
"Golld","金塊","금덩이","Cục vàng",
"Battery","バッテリー","배터리","Pin",
"Cannon","大砲","대포","Đại bác",
"Cart Cannon","カートキャノン","카트 대포","Xe đẩy đại bác",
"Cart Laser","カートレーザー","카트 레이저","Xe đẩy laser",
"Cart Medium","カート","카트","Xe đẩy",
"Cart Small","小型カート","소형 카트","Xe đẩy nhỏ",
"Drone Battery","充電ドローン","충전 드론","Drone sạc pin",
"Drone Feather","フェザードローン","깃털 드론","Drone lông vũ",
"Drone Heal","回復ドローン","치유 드론","Drone hồi máu",
"Drone Indestructible","不壊ドローン","무적 드론","Drone bất hoại",
"Drone Torque","トルクドローン","토크 드론","Drone mô-men xoắn",
"Drone Zero Gravity","無重力ドローン","무중력 드론","Drone phi trọng lực",
"Duck Bucket","アヒルバケツ","오리 양동이","Xô vịt",
"Extendable Ladder","伸縮はしご","접이식 사다리","Thang rút",
"Extraction Tracker","納品所トラッカー","추출 지점 추적기","Máy dò điểm rút",
"Grenade","手榴弾","수류탄","Lựu đạn",
"Grenade Duct Taped","ガムテープ手榴弾","테이프 수류탄","Lựu đạn quấn băng keo",
"Grenade Explosive","手榴弾","폭발 수류탄","Lựu đạn",
"Grenade Human","人間手榴弾","인간 수류탄","Lựu đạn người",
"Grenade Shockwave","衝撃波手榴弾","충격파 수류탄","Lựu đạn sóng xung kích",
"Grenade Stun","スタン手榴弾","기절 수류탄","Lựu đạn choáng",
"Gun","銃","총","Súng",
"Gun Handgun","ハンドガン","권총","Súng lục",
"Gun Laser","レーザー銃","레이저 총","Súng laser",
"Gun Revolver","リボルバー","리볼버","Súng ổ quay",
"Revolver","リボルバー","리볼버","Súng ổ quay",
"Gun Shockwave","衝撃波銃","충격파 총","Súng sóng xung kích",
"Gun Shotgun","ショットガン","산탄총","Súng săn",
"Shotgun","ショットガン","산탄총","Súng săn",
"Gun Stun","スタンガン","기절 총","Súng gây choáng",
"Gun Tranq","麻酔銃","마취총","Súng gây mê",
"Health Pack Large","回復パック（大）","대형 의료 키트","Túi y tế lớn",
"Health Pack Medium","回復パック（中）","중형 의료 키트","Túi y tế vừa",
"Health Pack Small","回復パック（小）","소형 의료 키트","Túi y tế nhỏ",
"Hidey Box","隠れ箱","숨는 상자","Hộp ẩn nấp",
"Laser Cannon","レーザーキャノン","레이저 대포","Pháo laser",
"Leaf Blower","リーフブロワー","낙엽 송풍기","Máy thổi lá",
"LeafBlower","リーフブロワー","낙엽 송풍기","Máy thổi lá",
"Light","ライト","조명","Đèn",
"Melee Baseball Bat","野球バット","야구 방망이","Gậy bóng chày",
"Melee Frying Pan","フライパン","프라이팬","Chảo rán",
"Melee Inflatable Hammer","ピコピコハンマー","뿅망치","Búa hơi",
"Melee Sledge Hammer","スレッジハンマー","대형 해머","Búa tạ",
"Melee Sledgehammer","スレッジハンマー","대형 해머","Búa tạ",
"Melee Stun Baton","スタンバトン","전기봉","Dùi cui điện",
"Stun Baton","スタンバトン","전기봉","Dùi cui điện",
"Melee Sword","剣","검","Thanh kiếm",
"Melee Whip","ムチ","채찍","Roi",
"Mine","地雷","지뢰","Mìn",
"Mine Explosive","爆発地雷","폭발 지뢰","Mìn nổ",
"Mine Shockwave","衝撃波地雷","충격파 지뢰","Mìn sóng xung kích",
"Mine Stun","スタン地雷","기절 지뢰","Mìn gây choáng",
"Orb","オーブ","오브","Ngọc cầu",
"Orb Battery","充電オーブ","충전 오브","Ngọc cầu sạc pin",
"Orb Feather","フェザーオーブ","깃털 오브","Ngọc cầu lông vũ",
"Orb Heal","回復オーブ","치유 오브","Ngọc cầu hồi máu",
"Orb Indestructible","不壊オーブ","무적 오브","Ngọc cầu bất hoại",
"Orb Magnet","磁力オーブ","자력 오브","Ngọc cầu từ tính",
"Orb Torque","トルクオーブ","토크 오브","Ngọc cầu mô-men xoắn",
"Orb Zero Gravity","無重力オーブ","무중력 오브","Ngọc cầu phi trọng lực",
"Phase Bridge","フェーズブリッジ","위상 다리","Cầu dịch chuyển",
"ReviveItem","蘇生アイテム","부활 아이템","Vật phẩm hồi sinh",
"Rubber Duck","ラバーダック","고무 오리","Vịt cao su",
"Saw","チェーンソー","전기톱","Cưa máy",
"Shockwave","衝撃波","충격파","Sóng xung kích",
"Staff Torque","トルクの杖","토크 지팡이","Gậy mô-men xoắn",
"Torque Staff","トルクの杖","토크 지팡이","Gậy mô-men xoắn",
"Staff Void","虚空の杖","공허 지팡이","Gậy hư không",
"Void Staff","虚空の杖","공허 지팡이","Gậy hư không",
"Staff Zero Gravity","無重力の杖","무중력 지팡이","Gậy phi trọng lực",
"Zero Gravity Staff","無重力の杖","무중력 지팡이","Gậy phi trọng lực",
"Tracker","トラッカー","추적기","Máy dò",
"Valuable Tracker","貴重品トラッカー","귀중품 추적기","Máy dò đồ giá trị",
"Upgrade Death Head Battery","強化：デスヘッドバッテリー","업그레이드: 사망 머리 배터리","Nâng cấp: Pin đầu tử vong",
"Upgrade Map Player Count","強化：マップ人数表示","업그레이드: 지도 플레이어 수","Nâng cấp: Số người trên bản đồ",
"Upgrade Player Crouch Rest","強化：しゃがみ回復","업그레이드: 웅크리기 회복","Nâng cấp: Ngồi hồi thể lực",
"Upgrade Player Energy","強化：スタミナ","업그레이드: 스태미나","Nâng cấp: Thể lực",
"Upgrade Player Extra Jump","強化：追加ジャンプ","업그레이드: 추가 점프","Nâng cấp: Nhảy thêm",
"Upgrade Player Grab Range","強化：掴み距離","업그레이드: 잡기 범위","Nâng cấp: Tầm nắm",
"Upgrade Player Grab Strength","強化：掴み力","업그레이드: 잡기 힘","Nâng cấp: Lực nắm",
"Upgrade Player Grab Throw","強化：投擲力","업그레이드: 던지기 힘","Nâng cấp: Lực ném",
"Upgrade Player Health","強化：体力","업그레이드: 체력","Nâng cấp: Máu",
"Upgrade Player Sprint Speed","強化：ダッシュ速度","업그레이드: 달리기 속도","Nâng cấp: Tốc độ chạy nước rút",
"Upgrade Player Tumble Climb","強化：転がり登攀","업그레이드: 구르기 등반","Nâng cấp: Lăn leo trèo",
"Upgrade Player Tumble Launch","強化：転がり突進","업그레이드: 구르기 돌진","Nâng cấp: Lăn phóng",
"Upgrade Player Tumble Wings","強化：転がりの翼","업그레이드: 구르기 날개","Nâng cấp: Cánh lăn",
"Valuable Box","貴重品ボックス","귀중품 상자","Hộp đồ giá trị",
"Vehicle Scooter","キックボード","스쿠터","Xe trượt scooter",
"Vehicle Semiscooter","電動キックボード","전동 스쿠터","Xe scooter điện",
"Vehicle Semiscooter Small","小型電動キックボード","소형 전동 스쿠터","Xe scooter điện nhỏ",
"WalkieTalkie","トランシーバー","무전기","Bộ đàm",
"WalkieBox","トランシーバーボックス","무전기 상자","Hộp bộ đàm",
"WalkieTalkieBox","トランシーバーボックス","무전기 상자","Hộp bộ đàm",
"Box","貴重品ボックス","귀중품 상자","Hộp đồ giá trị",
"Legless","脚なしの像","다리 없는 조각상","Tượng cụt chân",
"Stun Baton Variant","スタンバトン","전기봉","Dùi cui điện",
"Animal","アニマル","애니멀","Quái thú",
"Bang","バング","뱅","Bang",
"Bangy","バング","뱅","Bang",
"Beamer","ビーマー","비머","Beamer",
"Birthday Boy","バースデーボーイ","생일 소년","Cậu bé sinh nhật",
"Bomb Thrower","ボムスロワー","폭탄 투척자","Kẻ ném bom",
"Bowtie","ボウタイ","보타이","Nơ Bướm",
"Ceiling Eye","シーリングアイ","천장 눈","Mắt trần nhà",
"Duck","ダック","오리","Vịt",
"Elsa","エルサ","엘사","Elsa",
"Floater","フローター","플로터","Kẻ lơ lửng",
"Gnome","ノーム","노움","Chú lùn",
"Head","ヘッドマン","헤드맨","Thợ săn đầu",
"Head Grabber","ヘッドグラバー","헤드 그래버","Kẻ ôm đầu",
"Headman","ヘッドマン","헤드맨","Thợ săn đầu",
"Heart Hugger","ハートハガー","하트 허거","Kẻ ôm tim",
"Hidden","ヒドゥン","히든","Kẻ ẩn mình",
"Hunter","ハンツマン","헌츠맨","Thợ săn",
"Mentalist","メンタリスト","멘탈리스트","Nhà ngoại cảm",
"Oogly","ウーグリー","우글리","Oogly",
"Robe","ローブ","로브","Áo Choàng",
"Runner","ランナー","러너","Kẻ chạy",
"Shadow","シャドウ","섀도우","Bóng ma",
"Slow Mouth","スローマウス","슬로우 마우스","Miệng chậm",
"Slow Walker","スローウォーカー","슬로우 워커","Kẻ đi chậm",
"Snatcher","スナッチャー","스내처","Kẻ cướp giật",
"Spinny","スピニー","스피니","Con quay",
"Thin Man","シンマン","신 맨","Gã gầy",
"Tick","ダニ","진드기","Con ve",
"Tricycle","三輪車","세발자전거","Xe ba bánh",
"Tumbler","タンブラー","텀블러","Kẻ lộn nhào",
"Upscream","アップスクリーム","업스크림","Upscream",
"Valuable Thrower","投擲魔","귀중품 투척자","Kẻ ném đồ",
"Virus","ウイルス","바이러스","Virus",
"Chef","シェフ","셰프","Đầu bếp",
"Dog","ドッグ","개","Chó",
"Clown Enemy","クラウン","광대","Chú hề",
"Reaper","リーパー","리퍼","Thần chết",
    };
    }
}
