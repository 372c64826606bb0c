/*
 * Holds searchable text sections read once from embedded resources and answers free-text queries
 * with the best-scoring ones. Load reads every resource under the ai_knowledge prefix. Parse
 * splits each resource into sections headed by "## ", taking the first non-empty line as keywords.
 * Tokens turns a query into words and two-character CJK windows. Lookup scores every section on
 * its title, keywords and body, then packs the top sections into a character budget. Auto uses a
 * high score bar so weak matches return nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace HostToolkit
{
    // The mod's own knowledge base: notes in ai_knowledge/*.txt, embedded in the dll.
    // Each '##' section carries a keyword line the matcher uses to pick sections.
    internal static class AiKnow
    {
        private sealed class Section
        {
            public string File;
            public string Title;
            public string Keys;        // space-separated keywords (English and Chinese)
            public string Body;        // the whole section incl. the keyword line
        }
        /// <summary>
        /// This field is null until the first Load and holds the cached list afterwards. It stays
        /// set even if loading failed partway, so a failed load is not retried.
        /// </summary>
        private static List<Section> _secs;

        private static void Load()
        {
            if (_secs != null) return;
            _secs = new List<Section>();
            try
            {
                Assembly asm = typeof(AiKnow).Assembly;
                foreach (string res in asm.GetManifestResourceNames())
                {
                    // The part of the resource name after the prefix becomes the File label shown
                    // with each match.
                    if (!res.StartsWith("ai_knowledge.")) continue;
                    using (Stream s = asm.GetManifestResourceStream(res))
                    using (StreamReader r = new StreamReader(s, new UTF8Encoding(false)))
                        Parse(res.Substring("ai_knowledge.".Length), r.ReadToEnd());
                }
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[HostToolkit] 读取内置知识库失败: " + e.Message);
            }
        }

        private static void Parse(string file, string text)
        {
            // Carriage returns are dropped so CRLF and LF files split the same way. Text before
            // the first heading belongs to no section and is ignored.
            string[] lines = text.Replace("\r", "").Split('\n');
            Section cur = null;
            StringBuilder body = new StringBuilder();
            // flush stores the current section with its trimmed body and clears the buffer. It
            // runs at each new heading and once at the end, which keeps the last section.
            Action flush = () =>
            {
                if (cur != null)
                {
                    cur.Body = body.ToString().Trim();
                    _secs.Add(cur);
                }
                body.Length = 0;
            };
            foreach (string l in lines)
            {
                if (l.StartsWith("## "))
                {
                    flush();
                    cur = new Section { File = file, Title = l.Substring(3).Trim(), Keys = "" };
                }
                else if (cur != null)
                {
                    // The keyword line is also kept in the body, so any keyword match is also a
                    // body match.
                    if (cur.Keys.Length == 0 && body.Length == 0 && l.Trim().Length > 0)
                    {
                        cur.Keys = l.Trim();   // first non-empty line after the heading is the keyword line
                        body.AppendLine(l);
                    }
                    else body.AppendLine(l);
                }
            }
            flush();
        }

        // Lower-case tokens: English words (length > 1) plus overlapping 2-char windows for Chinese runs.
        private static IEnumerable<string> Tokens(string q)
        {
            StringBuilder word = new StringBuilder();
            StringBuilder cjk = new StringBuilder();
            var outl = new List<string>();
            Action flushWord = () =>
            {
                // Latin words of a single character are dropped. For example, "a b cart" yields
                // only cart.
                if (word.Length > 1) outl.Add(word.ToString());
                word.Length = 0;
            };
            Action flushCjk = () =>
            {
                if (cjk.Length == 1) outl.Add(cjk.ToString());
                for (int i = 0; i + 1 < cjk.Length; i++) outl.Add(cjk.ToString(i, 2));
                cjk.Length = 0;
            };
            string s = (q ?? "").ToLowerInvariant();
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // Any character at or above U+2E80 counts as CJK, whatever its category. A run of
                // three such characters ABC gives AB and BC, while a run of one is kept as it is.
                if (c >= 0x2E80)
                {
                    flushWord();
                    cjk.Append(c);
                }
                else if (char.IsLetterOrDigit(c))
                {
                    flushCjk();
                    word.Append(c);
                }
                else
                {
                    // Spaces and punctuation end both the word run and the CJK run.
                    flushWord();
                    flushCjk();
                }
            }
            flushWord();
            flushCjk();
            return outl;
        }

        // The few sections that matter ride along every turn unprompted.
        internal static string Auto(string query, int maxChars)
        {
            Load();
            // Returns nothing for an empty base or a blank query. Otherwise it asks Lookup for
            // sections scoring at least 14, so at most three come back.
            if (_secs.Count == 0 || string.IsNullOrWhiteSpace(query)) return "";
            return Lookup(query, maxChars, 14);
        }

        internal static int SectionCount
        {
            get
            {
                Load();
                return _secs.Count;
            }
        }

        // Top matches for a query, at most maxSections of them; oversized bodies are truncated to fit the char budget.
        // minScore: only return sections scoring at least this (0 = anything; the unprompted Auto path passes a real bar so it never injects noise).
        internal static string Lookup(string query, int maxChars, int minScore = 1)
        {
            Load();
            // With a bar of 1 or less the caller gets explanatory text; with a higher bar it gets
            // an empty string, so nothing is injected.
            if (_secs.Count == 0) return minScore <= 1 ? "The built-in knowledge base is empty." : "";
            List<string> toks = Tokens(query).Where(t => t.Length > 0).Distinct().ToList();
            if (toks.Count == 0) return minScore <= 1 ? "Empty query." : "";
            string raw = (query ?? "").ToLowerInvariant().Trim();
            var scored = new List<KeyValuePair<int, Section>>();
            foreach (Section sec in _secs)
            {
                string ti = sec.Title.ToLowerInvariant();
                string kl = sec.Keys.ToLowerInvariant();
                string bl = sec.Body.ToLowerInvariant();
                int score = 0;
                if (raw.Length > 1)
                {
                    // A whole-query match adds 60, 40 or 12 for title, keywords or body, on top of
                    // 8, 5 or 1 per token. For example, "cart" found in a title and its keyword
                    // line scores 60+40+12+8+5+1=126, since keywords are also in the body.
                    if (ti.Contains(raw)) score += 60;
                    if (kl.Contains(raw)) score += 40;
                    if (bl.Contains(raw)) score += 12;
                }
                foreach (string t in toks)
                {
                    if (t.Length == 1 && t[0] < 0x2E80) continue; // single latin chars match too much
                    if (ti.Contains(t)) score += 8;
                    if (kl.Contains(t)) score += 5;
                    if (bl.Contains(t)) score += 1;
                }
                if (score >= minScore) scored.Add(new KeyValuePair<int, Section>(score, sec));
            }
            if (scored.Count == 0)
                return minScore <= 1
                    ? "No section matches '" + query + "'. Try other keywords (English or Chinese), or ask the player."
                    : "";
            StringBuilder sb = new StringBuilder();
            int used = 0;
            int shown = 0;
            // Sections are taken highest score first: up to 3 when the bar is above 1, otherwise
            // up to 8.
            foreach (KeyValuePair<int, Section> h in scored.OrderByDescending(x => x.Key).Take(minScore > 1 ? 3 : 8))
            {
                string chunk = "### " + h.Value.Title + "  (" + h.Value.File + ")\n" + h.Value.Body + "\n\n";
                // Stops at the first section that would overrun the budget. The first section is
                // still always added, cut to maxChars plus "..." if it alone is too long.
                if (used + chunk.Length > maxChars && shown > 0) break;
                if (chunk.Length > maxChars) chunk = chunk.Substring(0, maxChars) + "...\n\n";
                sb.Append(chunk);
                used += chunk.Length;
                shown++;
            }
            return sb.ToString().TrimEnd();
        }
    }
}
