/*
 * Turns the engine's internal level names into localised display names and lets the host jump to
 * any level. NameOfRaw strips the "Level - " prefix and swaps the first known keyword for its
 * translated name. Options builds a short-lived cached list of every level, grouped by kind. Go
 * checks the host's state, then steers one RunManager.ChangeLevel call to the chosen level through
 * debugLevel.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HostToolkit
{
    /// <summary>
    /// 关卡名。引擎里的 Level.name 全是 "Level - Manor" 这种内部名
    /// （NarrativeName 多数是空的），直接显示就是一排英文字母，玩家根本不知道
    /// 每关是什么。这里翻成中文名。
    /// </summary>
    internal static class Lvl
    {
        public sealed class Opt
        {
            public Level Level;
            public string Name;
            /// <summary>
            /// Indexes GroupNames.
            /// </summary>
            public int Group;       // 0=关卡 1=商店 2=竞技场 3=卡车大厅
        }

        /// <summary>
        /// Keys and Zh are parallel arrays matched by index and tried in order, so the first
        /// keyword contained in the name wins.
        /// </summary>
        static readonly string[] Keys = { "manor", "arctic", "museum", "wizard", "desert", "shop", "arena", "lobby" };
        static readonly string[] Zh  =  { "大头庄园", "麦克雅内克科研站", "人类艺术博物馆", "迅帚学院", "日石谷度假村", "服务站", "废品竞技场", "卡车大厅" };
        public static readonly string[] GroupNames = { "关卡", "商店", "竞技场", "卡车大厅" };

        static List<Opt> _opts = new List<Opt>();
        /// <summary>
        /// Expiry time of the cached list in _opts, three seconds of unscaled time after the last
        /// rebuild.
        /// </summary>
        static float _optsT;

        public static string NameOf(Level lv)
        {
            if (!lv) return "?";
            return NameOfRaw(lv.name, lv.NarrativeName);
        }

        public static string NameOfRaw(string rawName, string narrative)
        {
            // Example: "Level - Manor 2" strips to "Manor 2", matches manor and yields its
            // translated name followed by " · 2"; a name without any keyword falls back to
            // NarrativeName, then to the stripped name.
            string n = Regex.Replace(rawName ?? "", @"^Level\s*-\s*", "").Trim();
            string low = n.ToLowerInvariant();
            for (int i = 0; i < Keys.Length; i++)
            {
                if (low.Contains(Keys[i]))
                {
                    string zh = L.T(Zh[i]);
                    string rest = Regex.Replace(n, Keys[i], "", RegexOptions.IgnoreCase).Trim(' ', '-', '_');
                    return rest.Length > 0 ? zh + " · " + rest : zh;
                }
            }
            if (!string.IsNullOrWhiteSpace(narrative)) return narrative;
            return n;
        }

        public static List<Opt> Options()
        {
            var rm = RunManager.instance;
            if (!rm) return _opts;
            // Without a RunManager the last cache is returned, possibly empty; an empty cache is
            // rebuilt even before the timer expires.
            if (Time.unscaledTime < _optsT && _opts.Count > 0) return _opts;
            _optsT = Time.unscaledTime + 3f;

            var res = new List<Opt>();
            Add(res, rm.levels, 0);
            Add(res, rm.levelShop, 1);
            Add(res, rm.levelArena, 2);
            if (rm.levelLobby) res.Add(new Opt { Level = rm.levelLobby, Name = NameOf(rm.levelLobby), Group = 3 });
            _opts = res;
            return res;
        }

        static void Add(List<Opt> res, List<Level> src, int group)
        {
            if (src == null) return;
            foreach (var lv in src)
                if (lv) res.Add(new Opt { Level = lv, Name = NameOf(lv), Group = group });
        }

        public static int CurrentNumber()
        {
            if (!RunManager.instance) return 1;
            // Numbers are one-based: levelsCompleted 0 means level 1.
            return RunManager.instance.levelsCompleted + 1;
        }

        public static bool InGame()
        {
            return SemiFunc.RunIsLevel() || SemiFunc.RunIsShop() || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena();
        }

        public static string Go(Level target, int number)
        {
            var rm = RunManager.instance;
            if (!rm || !target) return L.T("没找到这个关卡");
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return L.T("只有房主的电脑能切换关卡");
            if (rm.restarting) return L.T("正在切换关卡，请稍等");   // 正在重生/切场景时再调会叠一次切换
            if (!InGame()) return L.T("现在不在游戏里，不能切换关卡");
            // Switching is refused while a normal level is still generating.
            if (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)
                return L.T("当前关卡还没加载完，稍后再试");

            // 计数按 levelsCompleted 算
            if (number > 0)
            {
                // Example: number 5 sets levelsCompleted and the run stat to 4, so CurrentNumber
                // then reports 5; zero or negative keeps the current count.
                rm.levelsCompleted = number - 1;
                SemiFunc.StatSetRunLevel(number - 1);
            }

            // debugLevel steers only this ChangeLevel to the target and is cleared in finally, so
            // it does not stay set even if ChangeLevel throws.
            rm.debugLevel = target;
            try { rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); }
            finally { rm.debugLevel = null; }
            // Null signals success; every refusal returns a localised message instead.
            return null;
        }

        public static string GoByName(string levelName, int number)
        {
            // Matches the engine's raw level name, not the display name, and takes the first
            // match.
            foreach (var o in Options())
                if (o.Level.name == levelName) return Go(o.Level, number);
            return L.T("没找到这个关卡");
        }

        public static string Reload(int number)
        {
            var rm = RunManager.instance;
            // Reloads the current level; a missing RunManager reaches Go as a null target and
            // returns its not-found message.
            return Go(rm ? rm.levelCurrent : null, number);
        }
    }
}
