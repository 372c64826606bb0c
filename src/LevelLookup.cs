/*
 * Lists the run's levels, shop, arena and lobby as grouped options with readable names, and forces
 * a switch to one of them. Options builds the list from RunManager and reuses it for three
 * seconds. GoByName and Reload both end in Go, which checks host rights and game state in turn. Go
 * returns a translated message on the first failed check, or null once ChangeLevel has run with
 * the target held in debugLevel.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace HostToolkit
{
    // ==========================================================
    //  强行切换关卡
    //  游戏内置这个功能（"debug: force change level"），切换动作由主机端发起并同步给所有客户机。
    // ==========================================================
    static class LevelLookup
    {
        /// <summary>
        /// Parallel arrays: Keys[i] is searched for in the level name and Zh[i] supplies its
        /// translated head text. The first key in array order that matches wins.
        /// </summary>
        static readonly string[] Keys = { "manor", "arctic", "museum", "wizard", "desert", "shop", "arena", "lobby" };
        static readonly string[] Zh   = { "大头庄园", "麦克雅内克科研站", "人类艺术博物馆", "迅帚学院", "日石谷度假村", "服务站", "废品竞技场", "卡车大厅" };
        public static readonly string[] GroupNames = { "关卡", "商店", "竞技场", "卡车大厅" };

        public sealed class Opt
        {
            public Level Level;
            public string Name;
            public int Group;   // 0 关卡 1 商店 2 竞技场 3 卡车大厅
        }

        static List<Opt> _opts = new List<Opt>();
        static float _optsT;

        public static string NameOf(Level lv)
        {
            if (!lv) return "?";
            // Example: "Level - Manor 2" loses its prefix to become "Manor 2" and matches "manor".
            // The leftover "2" gives head + " · 2"; with nothing left over, only the head is
            // returned.
            string raw = Regex.Replace(lv.name, @"^Level\s*-\s*", "").Trim();
            string low = raw.ToLowerInvariant();
            for (int i = 0; i < Keys.Length; i++)
            {
                if (!low.Contains(Keys[i])) continue;
                string head = Localizer.Translate(Zh[i]);
                string tail = Regex.Replace(raw, Keys[i], "", RegexOptions.IgnoreCase).Trim(' ', '-', '_');
                return tail.Length > 0 ? head + " · " + tail : head;
            }
            // When no key matched, the narrative name is preferred, else the prefix-stripped
            // object name.
            return string.IsNullOrWhiteSpace(lv.NarrativeName) ? raw : lv.NarrativeName;
        }

        public static List<Opt> Options()
        {
            var rm = RunManager.instance;
            // Without a RunManager, the last built list is returned unchanged, possibly empty.
            if (!rm) return _opts;
            // An empty list is rebuilt at once, so a list taken before levels loaded doesn't stick
            // for the whole window.
            if (Time.unscaledTime < _optsT && _opts.Count > 0) return _opts;
            _optsT = Time.unscaledTime + 3f;
            var list = new List<Opt>();
            Add(list, rm.levels, 0);
            Add(list, rm.levelShop, 1);
            Add(list, rm.levelArena, 2);
            if (rm.levelLobby) list.Add(new Opt { Level = rm.levelLobby, Name = NameOf(rm.levelLobby), Group = 3 });
            _opts = list;
            return list;
        }

        static void Add(List<Opt> res, List<Level> src, int group)
        {
            if (src == null) return;
            foreach (var lv in src)
                if (lv) res.Add(new Opt { Level = lv, Name = NameOf(lv), Group = group });
        }

        public static int CurrentNumber()
        {
            var rm = RunManager.instance;
            // Falls back to 1 when there is no RunManager.
            return rm ? rm.levelsCompleted + 1 : 1;
        }

        public static bool InGame()
            => SemiFunc.RunIsLevel() || SemiFunc.RunIsShop()
               || SemiFunc.RunIsLobby() || SemiFunc.RunIsArena();

        // Go to a named level, optionally re-numbering it.
        public static string Go(Level target, int number)
        {
            var rm = RunManager.instance;
            if (!rm || !target) return Localizer.Translate("没找到这个关卡");
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return Localizer.Translate("只有房主的电脑能切换关卡");
            if (rm.restarting) return Localizer.Translate("正在切换关卡，请稍等");
            if (!InGame()) return Localizer.Translate("现在不在游戏里，不能切换关卡");
            if (SemiFunc.RunIsLevel() && LevelGenerator.Instance && !LevelGenerator.Instance.Generated)
                return Localizer.Translate("当前关卡还没加载完，稍后再试");

            // Stores number - 1 as completed, so CurrentNumber then reports number; e.g. 5 sets
            // levelsCompleted to 4. Zero or less keeps the count.
            if (number > 0)
            {
                rm.levelsCompleted = number - 1;
                SemiFunc.StatSetRunLevel(number - 1);
            }
            rm.debugLevel = target;
            // debugLevel is set only around this call and cleared in finally, even when
            // ChangeLevel throws.
            try { rm.ChangeLevel(false, false, RunManager.ChangeLevelType.Normal); }
            finally { rm.debugLevel = null; }
            return null;
        }

        public static string GoByName(string levelName, int number)
        {
            var opts = Options();
            // Compares the Unity object name, not the NameOf display text; the first match wins.
            foreach (var o in opts)
                if (o.Level.name == levelName) return Go(o.Level, number);
            return Localizer.Translate("没找到这个关卡");
        }

        public static string Reload(int number)
        {
            var rm = RunManager.instance;
            // With no RunManager, the null target makes Go return the not-found message.
            return Go(rm ? rm.levelCurrent : null, number);
        }
    }
}
