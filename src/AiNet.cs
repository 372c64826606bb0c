/*
 * Sends this toolkit's AI requests for chat, model listing, text-to-speech and speech-to-text, and
 * turns each reply into a result object. Every entry point is a coroutine: it reads the current
 * settings from Ai.S, finds the provider, and picks a request shape from the provider's Kind (or
 * its Id for streamed speech). It yields on an AiHttp call and then fills Ok, Err, Message and the
 * payload fields, with Done set on the exits shown here. Chat keeps two wire formats: Build*
 * writes the request and Parse* reads the reply back into AiChatRes. Streamed speech feeds each
 * response chunk to one of the two nested sinks, which push decoded PCM to a caller callback, and
 * FinishStream then sets the final status from the byte count and HTTP result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Photon.Pun;
using Photon.Realtime;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Input = UnityEngine.Input;

namespace HostToolkit;

// =====================================================================
// AiNet —— 把“角色”变成真实的请求
// =====================================================================
internal static class AiNet
{
    /// <summary>0.1.12 清掉思考块 —— 思考模型会把 <think>…</think> 混进回复，头顶泡泡和 TTS 都得先清掉</summary>
    internal static string StripThink(string s)
    {
        // Null or empty input gives an empty string, so callers never get null back.
        if (string.IsNullOrEmpty(s)) return "";
        // First removes every closed think block. The lazy regex stops at the nearest closing tag,
        // so two separate blocks are removed one at a time and the reply text between them is
        // kept.
        s = Think.Replace(s, "");
        // Cuts everything from an unclosed opening tag to the end. For example, "Hi<think>plan"
        // becomes "Hi", which is then trimmed.
        var idx = s.IndexOf("<think>", StringComparison.OrdinalIgnoreCase);          // 还没闭合就被截断时，半截思考也要扔掉
        if (idx >= 0) s = s.Substring(0, idx);
        return s.Trim();
    }
    // ---------- 公共 ----------
    private static Dictionary<string, string> Auth(AiProvider p)
    {
        // Builds the auth headers for one request. The key comes from AiProviders.KeyOf and may be
        // empty for local providers.
        var key = AiProviders.KeyOf(p);
        var h = new Dictionary<string, string>();
        // Anthropic-style endpoints take the key in x-api-key along with a version header. Every
        // other kind gets a Bearer Authorization header, but only when a key exists, so a keyless
        // local server receives no auth header at all.
        if (p.Kind == "chat-anthropic")
        {
            h["x-api-key"] = key;
            var pc = Ai.Prov(p.Id);
            // The provider config's Extra field overrides the built-in version string, trimmed of
            // whitespace. When Extra is blank the default is used.
            h["anthropic-version"] = string.IsNullOrWhiteSpace(pc.Extra) ? "2026-10-21" : pc.Extra.Trim();     // 可在 provs 里改成更新的版本
        }
        else if (!string.IsNullOrEmpty(key)) h["Authorization"] = "Bearer " + key;
        return h;
    }

    /// <summary>
    /// Checks the request before any network call, in a fixed order. With a missing key and a
    /// missing URL together, NoKey is reported because the key check runs first.
    /// </summary>
    private static AiErr PreCheck(AiProvider p, string model, bool needModel)
    {
        // A provider that was not found is reported as NoUrl.
        if (p == null) return AiErr.NoUrl;
        // Providers marked Local may run without a key. All others need one.
        if (!p.Local && string.IsNullOrEmpty(AiProviders.KeyOf(p))) return AiErr.NoKey;
        if (string.IsNullOrEmpty(AiProviders.UrlOf(p))) return AiErr.NoUrl;
        // needModel is false for endpoints that take no model field, so an empty model passes for
        // them.
        if (needModel && string.IsNullOrWhiteSpace(model)) return AiErr.NoModel;
        return AiErr.None;
    }

    /// <summary>
    /// Resolves the model for one role config (chat, TTS or STT). A trimmed explicit entry wins;
    /// for example " gpt-x " gives "gpt-x".
    /// </summary>
    private static string ModelOf(AiRoleCfg r, AiProvider p)
    {
        if (!string.IsNullOrWhiteSpace(r.Model)) return r.Model.Trim();
        // 没填模型就拿预设列表的第一个
        if (p == null || p.Models == null || p.Models.Length == 0) return "";
        // With no explicit model, the provider's first preset is used. With no presets it returns
        // "", which PreCheck rejects as NoModel when a model is required.
        return p.Models[0];
    }

    // ---------- 模型列表 ----------
    internal sealed class AiModelsRes
    {
        /// <summary>
        /// Done means the fetch has finished. Ok is true only when a non-empty list was parsed and
        /// saved. Message holds either the count text or the reason for failure.
        /// </summary>
        public bool Done;
        public bool Ok;
        public string Message = "";
        public List<string> Models = new List<string>();
    }

    /// <summary>
    /// Lists the models of the chat provider. It GETs the models endpoint with a 20-unit timeout
    /// argument, reads the ids from the "data" array, and stores them on the provider config.
    /// </summary>
    internal static IEnumerator FetchModels(AiModelsRes res)
    {
        var p = AiProviders.Find(Ai.S.Chat.Prov);
        if (p == null) { res.Done = true; res.Message = L.T("还没有选聊天接口"); yield break; }
        var url = AiProviders.UrlOf(p);
        if (string.IsNullOrEmpty(url)) { res.Done = true; res.Message = L.T("还没有填接口地址"); yield break; }
        url = url.TrimEnd('/');
        if (!url.EndsWith("/models")) url += "/models";

        var h = new AiHttpRes();
        yield return AiHttp.Get(url, Auth(p), h, 20);
        // Done is set before the result is parsed. No yield follows, so Message and Ok are also
        // filled in before control goes back to the caller.
        res.Done = true;
        var e = AiHttp.Classify(h, out var raw);
        if (e != AiErr.None) { res.Message = AiHttp.Explain(e, h, p.Name, "", raw); yield break; }
        try
        {
            var j = JObject.Parse(h.Text);
            var data = j["data"] as JArray;
            if (data != null)
                foreach (var m in data)
                {
                    var id = (string)m["id"];
                    // Skips missing or empty ids and drops duplicates, keeping the first
                    // occurrence.
                    if (!string.IsNullOrEmpty(id) && !res.Models.Contains(id)) res.Models.Add(id);
                }
            // The sort is ordinal, so it is case-sensitive: "Zeta" sorts before "alpha".
            res.Models.Sort(StringComparer.Ordinal);
        }
        catch (Exception ex) { res.Message = L.T("返回的不是模型列表：") + ex.Message; yield break; }
        if (res.Models.Count == 0) { res.Message = L.T("接口没有返回任何模型"); yield break; }
        // The stored list is replaced only after a successful, non-empty parse. A failed fetch
        // leaves the previous list in place.
        Ai.Prov(p.Id).Models = new List<string>(res.Models);
        Ai.MarkSettings();
        res.Ok = true;
        res.Message = L.F("获取到 {0} 个模型", res.Models.Count);
    }

    // ---------- 聊天 ----------

    /// <param name="system">系统提示词（人格设定）</param>
    /// <param name="tools">工具定义；空则不开工具</param>
    internal static IEnumerator Chat(AiChatRes res, List<AiMsg> msgs, string system, List<AiToolSpec> tools)
    {
        // Runs one chat turn with the configured chat provider and model. It checks the config,
        // builds the body in the provider's format, posts it with a 120 timeout argument, and
        // parses the reply into res.
        var p = AiProviders.Find(Ai.S.Chat.Prov);
        var model = ModelOf(Ai.S.Chat, p);
        var pre = PreCheck(p, model, true);
        if (pre != AiErr.None)
        {
            res.Err = pre;
            res.Message = AiHttp.Explain(pre, new AiHttpRes(), p != null ? p.Name : "", model, "");
            res.Done = true; yield break;
        }
        // Only Kind "chat-anthropic" uses the Messages format. Every other chat kind is sent as
        // Chat Completions.
        var anth = p.Kind == "chat-anthropic";
        var url = AiProviders.UrlOf(p);
        string body;
        try { body = anth ? BuildAnthropic(model, msgs, system, tools) : BuildOpenAi(model, msgs, system, tools); }
        catch (Exception e)
        {
            res.Err = AiErr.Format;
            res.Message = AiHttp.Explain(AiErr.Format, new AiHttpRes(), p.Name, model, e.Message);
            res.Done = true; yield break;
        }
        if (anth)                                                   // 官方 base 是 …/v1，别的中转常常只到域名
            url = url.EndsWith("/v1") ? url + "/messages" : url + "/v1/messages";
        else if (!url.EndsWith("/chat/completions")) url += "/chat/completions";
        var h = new AiHttpRes();
        yield return AiHttp.PostJson(url, body, Auth(p), h, 120);
        // Elapsed time is copied before classification, so failed requests still report it.
        res.Ms = h.Ms;
        var e2 = AiHttp.Classify(h, out var raw);
        if (e2 != AiErr.None) { res.Err = e2; res.Message = AiHttp.Explain(e2, h, p.Name, model, raw); res.Done = true; yield break; }
        try
        {
            var j = JObject.Parse(h.Text);
            if (anth) ParseAnthropic(j, res); else ParseOpenAi(j, res);
        }
        catch (Exception e) { res.Err = AiErr.Format; res.Message = AiHttp.Explain(AiErr.Format, h, p.Name, model, e.Message); res.Done = true; yield break; }
        // A reply that parsed cleanly but has neither text nor tool calls is turned into an Empty
        // error. A reply made only of tool calls still counts as success.
        if (res.Err == AiErr.None && string.IsNullOrWhiteSpace(res.Text) && res.Calls.Count == 0)
        { res.Err = AiErr.Empty; res.Message = AiHttp.Explain(AiErr.Empty, h, p.Name, model, ""); }
        res.Ok = res.Err == AiErr.None;
        res.Done = true;
    }

    // ---- Chat Completions ----
    private static string BuildOpenAi(string model, List<AiMsg> msgs, string system, List<AiToolSpec> tools)
    {
        // Converts the history into Chat Completions JSON. The system prompt comes first when
        // present. Roles other than assistant and tool are all sent as user.
        var arr = new JArray();
        if (!string.IsNullOrEmpty(system)) arr.Add(new JObject { ["role"] = "system", ["content"] = system });
        foreach (var m in msgs)
        {
            if (m.Role == "assistant")
            {
                // An assistant message that carries the JObject kept by ParseOpenAi in res.Raw is
                // resent as a deep copy. This keeps any provider-specific fields the model
                // returned and leaves the stored object unchanged.
                if (m.Raw is JObject raw) { arr.Add(raw.DeepClone()); continue; }
                var o = new JObject { ["role"] = "assistant", ["content"] = m.Text ?? "" };
                if (m.Calls.Count > 0)
                {
                    var tc = new JArray();
                    foreach (var c in m.Calls)
                        tc.Add(new JObject
                        {
                            ["id"] = c.Id,
                            ["type"] = "function",
                            ["function"] = new JObject { ["name"] = c.Name, ["arguments"] = c.Args.ToString(Formatting.None) }
                        });
                    // Tool-call arguments go out as a compact JSON string, the form this format
                    // expects. The Anthropic builder sends them as an object instead.
                    o["tool_calls"] = tc;
                }
                arr.Add(o);
            }
            else if (m.Role == "tool")
                arr.Add(new JObject { ["role"] = "tool", ["tool_call_id"] = m.CallId, ["content"] = m.Text ?? "" });
            else arr.Add(new JObject { ["role"] = "user", ["content"] = m.Text ?? "" });
        }
        var body = new JObject
        {
            ["model"] = model,
            ["messages"] = arr,
            ["stream"] = false
        };
        // Temperature is clamped to the range 0 to 1.5. A setting of 2.0 is sent as 1.5.
        body["temperature"] = Mathf.Clamp(Ai.S.Temperature, 0f, 1.5f);
        var eff = Ai.S.Effort ?? "auto";
        // A null effort counts as "auto", and then no reasoning_effort field is sent. "off"
        // becomes "minimal", "ultra" becomes "high", and any other value is passed through as
        // written.
        if (eff != "auto")
            body["reasoning_effort"] = eff == "off" ? "minimal" : (eff == "ultra" ? "high" : eff);   // off 映射为 minimal；ultra 取最高档 high
        // The tools array is added only when tools exist, so a null or empty list sends a plain
        // chat with no tool fields.
        if (tools != null && tools.Count > 0)
        {
            var tArr = new JArray();
            foreach (var t in tools)
                tArr.Add(new JObject
                {
                    ["type"] = "function",
                    ["function"] = new JObject { ["name"] = t.Name, ["description"] = t.Desc, ["parameters"] = t.Schema.DeepClone() }
                });
            body["tools"] = tArr;
        }
        return body.ToString(Formatting.None);
    }

    /// <summary>
    /// Reads the first choice's message into res, covering the text, reasoning, token usage and
    /// tool calls.
    /// </summary>
    private static void ParseOpenAi(JObject o, AiChatRes res)
    {
        // A missing or empty choices array leads to the error path below.
        var choice = o["choices"] != null && o["choices"].HasValues ? o["choices"][0] : null;
        var msg = choice?["message"] as JObject;
        if (msg == null)
        {
            var eMsg = AiHttp.ErrorMessage(o.ToString(), out _);
            // With no message, the body is searched for an error text. If one is found the result
            // is Upstream, otherwise Empty.
            res.Err = string.IsNullOrEmpty(eMsg) ? AiErr.Empty : AiErr.Upstream;
            res.Message = AiHttp.Explain(res.Err, new AiHttpRes(), "", "", eMsg);
            return;
        }
        var content = msg["content"];
        var text = "";
        // Content may be a plain string or an array of parts. From an array, only parts whose type
        // is "text" are joined into the reply.
        if (content != null && content.Type == JTokenType.String) text = (string)content;
        else if (content is JArray parts)                          // 代理/新格式把正文当分块列表回来
        {
            var sb = new StringBuilder();
            foreach (var p in parts)
                if ((string)p["type"] == "text") sb.Append((string)p["text"]);
            text = sb.ToString();
        }
        // 推理字段：一些兼容端点会单独给一份思考过程（0.1.12）
        var rc = msg["reasoning_content"] ?? msg["reasoning"];
        // A string reasoning field is taken as is. Any other token type is stored as its JSON
        // text.
        if (rc != null) res.Reasoning = rc.Type == JTokenType.String ? (string)rc : rc.ToString();
        // Reasoning or thinking parts inside a content array replace the reasoning field read
        // above, but only when they hold at least one character.
        if (content is JArray parts2)
        {
            var sb = new StringBuilder();
            foreach (var p in parts2)
            {
                var ty = (string)p["type"];
                if (ty == "reasoning" || ty == "thinking") sb.Append((string)(p["text"] ?? p["thinking"]) ?? "");   // 有的端点把思考放进分块列表
            }
            if (sb.Length > 0) res.Reasoning = sb.ToString();
        }
        // Think blocks are stripped from the reply text even when reasoning was also returned in
        // its own field.
        res.Text = StripThink(text);
        var usage = o["usage"];
        if (usage != null)
        {
            res.InTokens = (int?)usage["prompt_tokens"] ?? res.InTokens;
            res.OutTokens = (int?)usage["completion_tokens"] ?? res.OutTokens;
            // The cached-token count is read from whichever of these three fields appears first.
            var cr = usage["prompt_tokens_details"]?["cached_tokens"] ?? usage["prompt_cache_hit_tokens"] ?? usage["cached_tokens"];
            // A cached count that cannot be read as an int is ignored, and the previous value is
            // kept.
            if (cr != null) { try { res.CachedTokens = (int)cr; } catch { } }
        }
        var tc = msg["tool_calls"] as JArray;
        if (tc != null)
            foreach (var c in tc)
            {
                // A tool call without an id gets a new dash-less GUID, so later tool results still
                // have an id to refer to.
                var call = new AiCall
                {
                    Id = (string)c["id"] ?? Guid.NewGuid().ToString("N"),
                    Name = (string)c["function"]?["name"] ?? ""
                };
                var argStr = (string)c["function"]?["arguments"];
                // Empty arguments, or arguments that are not valid JSON, become an empty object
                // instead of failing the whole reply.
                try { call.Args = string.IsNullOrWhiteSpace(argStr) ? new JObject() : JObject.Parse(argStr); }
                catch { call.Args = new JObject(); }
                res.Calls.Add(call);
            }
        // The message object is kept so BuildOpenAi can resend it unchanged later in the
        // conversation.
        res.Raw = msg;
    }

    // ---- Anthropic Messages ----
    private static string BuildAnthropic(string model, List<AiMsg> msgs, string system, List<AiToolSpec> tools)
    {
        // Converts the history into Messages-API JSON. The system prompt goes in a top-level
        // field, not in the messages list.
        var arr = new JArray();
        // Anthropic 要求 tool_result 紧跟在发起它的 assistant 之后；连续的多个工具结果并进同一条 user 消息
        JArray pendingTools = null;
        foreach (var m in msgs)
        {
            // Any tool results collected so far are flushed as one user message before the next
            // message of another role. For example, assistant(A,B), tool A, tool B, user becomes
            // assistant, user[result A, result B], user.
            if (m.Role != "tool" && pendingTools != null) { arr.Add(new JObject { ["role"] = "user", ["content"] = pendingTools }); pendingTools = null; }
            if (m.Role == "assistant")
            {
                // A JArray Raw, such as the content kept by ParseAnthropic, is resent as the
                // assistant content, so thinking and tool_use blocks go back unchanged.
                if (m.Raw is JArray raw) { arr.Add(new JObject { ["role"] = "assistant", ["content"] = raw.DeepClone() }); continue; }
                var parts = new JArray();
                if (!string.IsNullOrEmpty(m.Text)) parts.Add(new JObject { ["type"] = "text", ["text"] = m.Text });
                foreach (var c in m.Calls)
                    parts.Add(new JObject { ["type"] = "tool_use", ["id"] = c.Id, ["name"] = c.Name, ["input"] = c.Args.DeepClone() });
                // An assistant turn with no text and no calls gets a "..." text part so its
                // content list is never empty.
                if (parts.Count == 0) parts.Add(new JObject { ["type"] = "text", ["text"] = "..." });
                arr.Add(new JObject { ["role"] = "assistant", ["content"] = parts });
            }
            else if (m.Role == "tool")
            {
                // The first tool result in a run starts the batch. Later ones append to it until a
                // message of another role, or the end of the list, flushes it.
                pendingTools ??= new JArray();
                pendingTools.Add(new JObject { ["type"] = "tool_result", ["tool_use_id"] = m.CallId, ["content"] = m.Text ?? "" });
            }
            else arr.Add(new JObject { ["role"] = "user", ["content"] = m.Text ?? "" });
        }
        // Tool results at the very end of the history are flushed here.
        if (pendingTools != null) arr.Add(new JObject { ["role"] = "user", ["content"] = pendingTools });

        // 推理强度 → thinking 预算：低/中/高/超 对应 2k/6k/16k/32k
        var maxTokens = 4096;
        // Any effort value that is not one of the four cases, such as "auto", "off" or null,
        // leaves thinking off and max_tokens at 4096.
        JObject thinking = null;
        switch (Ai.S.Effort)
        {
            case "low": thinking = new JObject { ["type"] = "enabled", ["budget_tokens"] = 2000 }; break;
            case "medium": thinking = new JObject { ["type"] = "enabled", ["budget_tokens"] = 6000 }; break;
            case "high": thinking = new JObject { ["type"] = "enabled", ["budget_tokens"] = 16000 }; break;
            case "ultra": thinking = new JObject { ["type"] = "enabled", ["budget_tokens"] = 32000 }; break;
        }
        // max_tokens is the thinking budget plus 4096. For example, "high" gives 16000 + 4096 =
        // 20096.
        if (thinking != null) maxTokens = (int)thinking["budget_tokens"] + 4096;      // thinking 要求 max_tokens 大于预算
        var body = new JObject
        {
            ["model"] = model,
            ["max_tokens"] = maxTokens,
            ["messages"] = arr,
            ["stream"] = false
        };
        if (thinking != null) body["thinking"] = thinking;
        if (!string.IsNullOrEmpty(system)) body["system"] = system;
        if (tools != null && tools.Count > 0)
        {
            var tArr = new JArray();
            foreach (var t in tools)
                tArr.Add(new JObject { ["name"] = t.Name, ["description"] = t.Desc, ["input_schema"] = t.Schema.DeepClone() });
            body["tools"] = tArr;
        }
        return body.ToString(Formatting.None);
    }

    /// <summary>
    /// Walks the content blocks. Text blocks are joined into the reply, thinking blocks are joined
    /// into the reasoning, and tool_use blocks become calls.
    /// </summary>
    private static void ParseAnthropic(JObject o, AiChatRes res)
    {
        var arr = o["content"] as JArray;
        if (arr == null)
        {
            var eMsg = AiHttp.ErrorMessage(o.ToString(), out _);
            // A missing content array is reported as Format, even when an error text was found in
            // the body. The OpenAI parser reports Upstream in that case.
            res.Err = AiErr.Format;
            res.Message = AiHttp.Explain(AiErr.Format, new AiHttpRes(), "", "", eMsg);
            return;
        }
        var sb = new StringBuilder();
        var sbThink = new StringBuilder();
        foreach (var part in arr)
        {
            var ty = (string)part["type"];
            if (ty == "text") sb.Append((string)part["text"]);
            else if (ty == "thinking") sbThink.Append((string)part["thinking"] ?? "");
            else if (ty == "tool_use")
                res.Calls.Add(new AiCall
                {
                    Id = (string)part["id"] ?? Guid.NewGuid().ToString("N"),
                    Name = (string)part["name"] ?? "",
                    Args = part["input"] as JObject ?? new JObject()
                });
        }
        // Reasoning is replaced only when at least one thinking block had text.
        res.Reasoning = sbThink.Length > 0 ? sbThink.ToString() : res.Reasoning;
        res.Text = StripThink(sb.ToString());
        var usage = o["usage"];
        if (usage != null)
        {
            res.InTokens = (int?)usage["input_tokens"] ?? res.InTokens;
            res.OutTokens = (int?)usage["output_tokens"] ?? res.OutTokens;
            var cr = usage["cache_read_input_tokens"];
            if (cr != null) { try { res.CachedTokens = (int)cr; } catch { } }
        }
        // The whole content array is kept for BuildAnthropic to resend.
        res.Raw = arr;
    }


    // ---------- 语音（0.1.6 起流式；支持时优先用）----------

    /// <summary>当前 TTS 接口能不能流式播放 —— 只有这三家支持，其余走整段</summary>
    internal static bool CanStream()
    {
        // Streaming is decided by the provider Id, not its Kind. Any other Id makes TtsStream
        // return at once.
        var p = AiProviders.Find(Ai.S.Tts.Prov);
        return p != null && (p.Id == "openai-tts" || p.Id == "deepseek-tts" || p.Id == "mimo-tts");
    }

    /// <summary>
    /// Streams speech for one text. Each decoded PCM chunk is passed to push as (buffer, 0, count)
    /// as it arrives, and res gets the totals and status at the end.
    /// </summary>
    internal static IEnumerator TtsStream(AiAudioRes res, string text, Action<byte[], int, int> push)
    {
        var p = AiProviders.Find(Ai.S.Tts.Prov);
        // For a missing or non-streaming provider this returns with only Done set. Err and Message
        // are left untouched.
        if (p == null || !CanStream()) { res.Done = true; yield break; }
        var model = ModelOf(Ai.S.Tts, p);
        // A model is required unless the provider's Kind is "tts-deepseek".
        var pre = PreCheck(p, model, p.Kind != "tts-deepseek");
        if (pre != AiErr.None) { Fail(res, pre, new AiHttpRes(), p, model); yield break; }
        // Voice order is the trimmed configured voice, then the provider's first preset, then
        // "alloy".
        var voice = !string.IsNullOrWhiteSpace(Ai.S.Tts.Voice) ? Ai.S.Tts.Voice.Trim()
                  : (p.Voices != null && p.Voices.Length > 0 ? p.Voices[0] : "alloy");
        // Speed is clamped to the range 0.5 to 2, so 3 becomes 2. Only the last branch sends it.
        var speed = Mathf.Clamp(Ai.S.TtsSpeed, 0.5f, 2f);
        var url = AiProviders.UrlOf(p);
        var h = new AiHttpRes();
        var t0 = Time.unscaledTime;
        res.Stream = true;                                        // 到这里已经在播了 —— 界面别再说“没做”

        // The mimo route asks for pcm16 audio through a streamed chat request. The text is placed
        // as the assistant turn, after a short style instruction in the user turn.
        if (p.Id == "mimo-tts")
        {
            var req = new JObject
            {
                ["model"] = model,
                ["messages"] = new JArray
                {
                    new JObject { ["role"] = "user", ["content"] = "Natural, friendly, a little playful." },
                    new JObject { ["role"] = "assistant", ["content"] = text }
                },
                ["audio"] = new JObject { ["format"] = "pcm16", ["voice"] = voice },
                ["stream"] = true
            };
            // The SSE sink decodes base64 audio from each event. The two PCM branches below use
            // AiPcmSink on the raw byte stream instead.
            var sink = new AiSseSink(push, t0);
            yield return AiHttp.PostStream(url + "/chat/completions", req.ToString(Formatting.None), Auth(p), sink, h, 60);
            // The sink's error tail is passed along so a failed stream can still be explained.
            FinishStream(res, h, sink.Bytes, sink.FirstMs, sink.TailText(), p, model);
        }
        else if (p.Id == "deepseek-tts")
        {
            var req = new JObject
            {
                ["text"] = text,
                ["voice_id"] = voice,
                ["format"] = "pcm"                                // 原始 PCM 直接播；别处理 WAV 头
            };
            var sink = new AiPcmSink(push, t0);
            yield return AiHttp.PostStream(url + "/v1/tools/tts", req.ToString(Formatting.None), Auth(p), sink, h, 60);
            FinishStream(res, h, sink.Bytes, sink.FirstMs, sink.TailText(), p, model);
        }
        else
        {
            var req = new JObject
            {
                ["model"] = model,
                ["input"] = text,
                ["voice"] = voice,
                ["response_format"] = "pcm",
                ["speed"] = speed
            };
            // The response is asked for as pcm, but AiPcmSink will still strip a WAV header if the
            // Content-Type says wav.
            var sink = new AiPcmSink(push, t0);
            yield return AiHttp.PostStream(url + "/audio/speech", req.ToString(Formatting.None), Auth(p), sink, h, 60);
            FinishStream(res, h, sink.Bytes, sink.FirstMs, sink.TailText(), p, model);
        }
    }

    /// <summary>
    /// Sets the final status of a streamed request. Done and the counters are set first, so they
    /// are filled in whether the request succeeded or failed.
    /// </summary>
    private static void FinishStream(AiAudioRes res, AiHttpRes h, long bytes, float first, string tail, AiProvider p, string model)
    {
        res.Done = true;
        res.Bytes = bytes;
        res.FirstMs = first;
        res.Ms = h.Ms;
        res.Text = tail ?? "";
        // When the HTTP result kept no body, the sink's captured error text stands in for it, so
        // classification and the message can use it.
        if (string.IsNullOrEmpty(h.Text)) h.Text = tail ?? "";
        var e = AiHttp.Classify(h, out var raw);
        // Success needs at least one pushed byte and a 2xx status, whatever Classify reported.
        if (bytes > 0 && h.Code >= 200 && h.Code < 300) { res.Ok = true; res.Err = AiErr.None; return; }
        // For example, a 200 that delivered zero bytes classifies as None and is turned into Empty
        // here.
        if (e == AiErr.None) e = AiErr.Empty;
        res.Err = e;
        res.Message = AiHttp.Explain(e, h, p != null ? p.Name : "", model, raw);
        res.Ok = false;
    }

    // ---------- 语音合成 ----------
    internal static IEnumerator Tts(AiAudioRes res, string text)
    {
        // Whole-clip speech synthesis. Each provider kind gets its own request, and the WAV or PCM
        // is then pulled from the response into res.Pcm and res.Rate.
        var p = AiProviders.Find(Ai.S.Tts.Prov);
        var model = ModelOf(Ai.S.Tts, p);
        // The provider null check is inlined here because p.Kind is read before PreCheck runs.
        var pre = PreCheck(p, model, p != null && p.Kind != "tts-deepseek");
        if (pre != AiErr.None) { Fail(res, pre, new AiHttpRes(), p, model); yield break; }
        var voice = !string.IsNullOrWhiteSpace(Ai.S.Tts.Voice) ? Ai.S.Tts.Voice.Trim()
                  : (p.Voices != null && p.Voices.Length > 0 ? p.Voices[0] : "alloy");
        var speed = Mathf.Clamp(Ai.S.TtsSpeed, 0.5f, 2f);
        var url = AiProviders.UrlOf(p);
        var h = new AiHttpRes();

        // The route is chosen by Kind here, while TtsStream chooses by provider Id.
        switch (p.Kind)
        {
            case "tts-minimax":
            {
                // MiniMax is asked for hex-encoded mono WAV at 24000 Hz, which is decoded from
                // data.audio below.
                var req = new JObject
                {
                    ["model"] = model,
                    ["text"] = text,
                    ["stream"] = false,
                    ["output_format"] = "hex",
                    ["voice_setting"] = new JObject { ["voice_id"] = voice, ["speed"] = speed, ["vol"] = 1, ["pitch"] = 0 },
                    ["audio_setting"] = new JObject { ["sample_rate"] = 24000, ["format"] = "wav", ["channel"] = 1 }
                };
                yield return AiHttp.PostJson(url + "/t2a_v2", req.ToString(Formatting.None), Auth(p), h, 60);
                NormalizeMiniMax(h);                              // 0.1.9：速率/余额类直接归到对应代码，界面不再说“接口没认出你”
                break;
            }
            case "tts-mimo":
            {
                var req = new JObject
                {
                    ["model"] = model,
                    ["messages"] = new JArray
                    {
                        new JObject { ["role"] = "user", ["content"] = "Natural, friendly, a little playful." },
                        new JObject { ["role"] = "assistant", ["content"] = text }
                    },
                    ["audio"] = new JObject { ["format"] = "wav", ["voice"] = voice },
                    ["stream"] = false
                };
                yield return AiHttp.PostJson(url + "/chat/completions", req.ToString(Formatting.None), Auth(p), h, 60);
                break;
            }
            case "tts-deepseek":
            {
                var req = new JObject { ["text"] = text, ["voice_id"] = voice, ["format"] = "wav" };
                yield return AiHttp.PostJson(url + "/v1/tools/tts", req.ToString(Formatting.None), Auth(p), h, 60);
                break;
            }
            default:
            {
                var req = new JObject
                {
                    ["model"] = model,
                    ["input"] = text,
                    ["voice"] = voice,
                    ["response_format"] = "wav",
                    ["speed"] = speed
                };
                yield return AiHttp.PostJson(url + "/audio/speech", req.ToString(Formatting.None), Auth(p), h, 60);
                break;
            }
        }
        // Elapsed time is recorded before classification, so failures report it too.
        res.Ms = h.Ms;
        var e = AiHttp.Classify(h, out var raw);
        if (e != AiErr.None) { Fail(res, e, h, p, model, raw); yield break; }

        // --- 从响应里把 WAV 字节捞出来 ---
        byte[] bytes = null;
        try
        {
            // MiniMax audio is hex inside JSON, mimo audio is base64 inside the chat reply, and
            // the other kinds return the audio bytes as the body.
            if (p.Kind == "tts-minimax")
                bytes = AiAudio.FromHex((string)JObject.Parse(h.Text)["data"]?["audio"]);
            else if (p.Kind == "tts-mimo")
            {
                var b64 = (string)JObject.Parse(h.Text)["choices"]?[0]?["message"]?["audio"]?["data"];
                bytes = string.IsNullOrEmpty(b64) ? null : Convert.FromBase64String(b64);
            }
            else bytes = h.Bytes;                                  // OpenAI / DeepSeek 直接给音频字节
        }
        catch (Exception e2) { Fail(res, AiErr.Format, h, p, model, e2.Message); yield break; }

        // Anything that does not parse as WAV leaves pcm null and goes to the fallback below.
        var pcm = AiAudio.ParseWav(bytes, out var rate);
        // Only MiniMax replies of more than 1000 bytes are tried as headerless 16-bit PCM at 24000
        // Hz.
        if (pcm == null && bytes != null && bytes.Length > 1000 && p.Kind == "tts-minimax")
        { pcm = AiAudio.FromRawPcm16(bytes); rate = 24000; }     // 不是 WAV 时当作 24k 裸 PCM16
        if (pcm == null || pcm.Length == 0)
        { Fail(res, AiErr.Format, h, p, model, L.T("返回的不是 WAV 音频；本模组只用 WAV / PCM，请换一个音色或模型")); yield break; }
        res.Pcm = pcm;
        res.Rate = rate;
        res.Ok = true;
        res.Done = true;
    }

    /// <summary>0.1.9 MiniMax 的错误是“业务码”——HTTP 一律 200，错误藏在 base_resp.status_code 里，
    /// 原样落回 AiHttp 会全部归到“接口没认出你”。这里先把速率/余额/参数类归到对应代码，再让界面解释。</summary>
    private static void NormalizeMiniMax(AiHttpRes h)
    {
        // Only complete, network-clean 200 responses with a body are looked at. Other responses
        // keep their real status.
        if (!h.Done || !string.IsNullOrEmpty(h.NetError) || h.Code != 200 || string.IsNullOrEmpty(h.Text)) return;
        try
        {
            // A missing status_code counts as 0 and leaves the response as is. Any nonzero code
            // rewrites h.Code, so the Classify call that follows sees an HTTP-style error.
            var code = (int?)JObject.Parse(h.Text)["base_resp"]?["status_code"] ?? 0;
            if (code == 0) return;
            if (code == 1004 || code == 2049) h.Code = 401;          // API/Group key 无效
            else if (code == 1008 || code == 2053) h.Code = 402;     // 余额不足
            else if (code == 1002 || code == 2056 || code == 2062) h.Code = 429;   // 限流/额度/并发
            else if (code == 2022 || code == 2054) h.Code = 404;     // 模型不对
            else h.Code = 400;                                       // 其余都按参数错告知
        }
        catch { }
    }

    // ---------- 听写 ----------
    internal static IEnumerator Stt(AiAudioRes res, byte[] wav)
    {
        // Transcribes one WAV clip with the configured STT provider, and puts the trimmed text
        // into res.Text.
        var p = AiProviders.Find(Ai.S.Stt.Prov);
        var model = ModelOf(Ai.S.Stt, p);
        // A model is required unless the provider's Kind is "stt-deepseek".
        var pre = PreCheck(p, model, p != null && p.Kind != "stt-deepseek");
        if (pre != AiErr.None) { Fail(res, pre, new AiHttpRes(), p, model); yield break; }
        var url = AiProviders.UrlOf(p);
        var h = new AiHttpRes();

        switch (p.Kind)
        {
            case "stt-mimo":
            {
                var req = new JObject
                {
                    ["model"] = model,
                    ["asr_options"] = new JObject { ["language"] = "auto" },
                    ["messages"] = new JArray
                    {
                        new JObject
                        {
                            ["role"] = "user",
                            ["content"] = new JArray
                            {
                                new JObject
                                {
                                    ["type"] = "input_audio",
                                    ["input_audio"] = new JObject { ["data"] = "data:audio/wav;base64," + Convert.ToBase64String(wav) }
                                }
                            }
                        }
                    }
                };
                // mimo takes the audio as a base64 data URL inside a chat message, with the
                // language option set to auto.
                yield return AiHttp.PostJson(url + "/chat/completions", req.ToString(Formatting.None), Auth(p), h, 60);
                break;
            }
            case "stt-deepseek":
            {
                // The DeepSeek multipart form sends only the file, with no model field.
                var form = new List<IMultipartFormSection>
                {
                    new MultipartFormFileSection("file", wav, "speech.wav", "audio/wav")
                };
                yield return AiHttp.PostMultipart(url + "/v1/tools/asr", form, Auth(p), h, 60);
                break;
            }
            case "stt-minimax":                                        // 0.1.9 MiniMax 听写走 multipart，文件字段名 "file"
            {
                var form = new List<IMultipartFormSection>
                {
                    new MultipartFormDataSection("model", model),
                    new MultipartFormDataSection("response_format", "json"),
                    new MultipartFormFileSection("file", wav, "speech.wav", "audio/wav")
                };
                yield return AiHttp.PostMultipart(url + "/speech_to_text", form, Auth(p), h, 60);
                NormalizeMiniMax(h);
                break;
            }
            default:
            {
                var form = new List<IMultipartFormSection>
                {
                    new MultipartFormDataSection("model", model),
                    new MultipartFormFileSection("file", wav, "speech.wav", "audio/wav")
                };
                yield return AiHttp.PostMultipart(url + "/audio/transcriptions", form, Auth(p), h, 60);
                break;
            }
        }
        res.Ms = h.Ms;
        var e = AiHttp.Classify(h, out var raw);
        if (e != AiErr.None) { Fail(res, e, h, p, model, raw); yield break; }
        try
        {
            var j = JObject.Parse(h.Text);
            // A top-level "text" field is read first. Only when it is missing does the code look
            // at the chat-style choices content.
            string txt = (string)j["text"];                        // OpenAI / DeepSeek 的 /tools/asr
            if (txt == null && j["choices"] != null)               // mimo 的 chat/completions
                txt = (string)j["choices"]?[0]?["message"]?["content"];
            // When neither field is present the result is an empty string, which still counts as
            // Ok.
            res.Text = (txt ?? "").Trim();
        }
        catch (Exception e2) { Fail(res, AiErr.Format, h, p, model, e2.Message); yield break; }
        res.Ok = true;
        res.Done = true;
    }

    /// <summary>
    /// Records a failure on an audio result. It sets Err, the explained Message and Done, and
    /// leaves Ok untouched.
    /// </summary>
    private static void Fail(AiAudioRes res, AiErr e, AiHttpRes h, AiProvider p, string model, string raw = "")
    {
        res.Err = e;
        res.Message = AiHttp.Explain(e, h, p != null ? p.Name : "", model, raw);
        res.Done = true;
    }

    // ---------- 自检 ----------
    internal static IEnumerator TestChat(AiChatRes res)
    {
        // A fixed one-word prompt with no tools goes through the normal Chat path, so a test
        // reports errors exactly as a real chat would.
        var msgs = new List<AiMsg> { new AiMsg { Role = "user", Text = "Reply with the single word: ok" } };
        yield return Chat(res, msgs, "You are a connectivity test. Reply with one short word.", null);
    }

    internal static IEnumerator TestTts(AiAudioRes res)
    {
        yield return Tts(res, "Test.");
    }

    internal static IEnumerator TestStt(AiAudioRes res)
    {
        // Runs the full STT path on the sample clip from AiAudio.TestWav.
        yield return Stt(res, AiAudio.TestWav());
    }


    // ---------- 0.1.7 流式处理器 ----------
    // 每一块都能马上喂解码器 —— 第一个字节一到就开口说话。

    /// <summary>PCM16 / WAV 流（OpenAI、DeepSeek 两家的 TTS）—— 剥掉 WAV 头再推</summary>
    internal sealed class AiPcmSink : AiStreamHandler
    {
        /// <summary>
        /// The caller's audio callback, invoked as (buffer, offset 0, count).
        /// </summary>
        private readonly Action<byte[], int, int> _push;
        /// <summary>
        /// The start time used for FirstMs, taken from Time.unscaledTime.
        /// </summary>
        private readonly float _t0;
        /// <summary>
        /// The total number of audio bytes pushed so far. FinishStream treats zero as no audio.
        /// </summary>
        internal long Bytes;
        internal float FirstMs;
        private int _mode;                                  // 0 待定 1 PCM 不剥头 2 剥去 WAV 头 3 这是报错 JSON
        /// <summary>
        /// Holds the early bytes while the WAV data chunk is being searched for.
        /// </summary>
        private readonly List<byte> _wav = new List<byte>(4096);
        private readonly StringBuilder _err = new StringBuilder();

        internal AiPcmSink(Action<byte[], int, int> push, float t0) { _push = push; _t0 = t0; }

        /// <summary>
        /// The mode is picked from the first non-empty chunk. It uses the Content-Type when that is
        /// decisive, and otherwise looks at the first non-whitespace byte. Every path returns true.
        /// </summary>
        protected override bool ReceiveData(byte[] data, int length)
        {
            if (data == null || length <= 0) return true;
            try
            {
                // Once the status is 400 or above, or the body was judged an error, every later
                // chunk goes into the error text.
                if (Code() >= 400 || _mode == 3) { Err(data, length); return true; }
                if (_mode == 0)
                {
                    var ct = ContentType().ToLowerInvariant();
                    if (ct.Contains("json") || ct.Contains("html")) { _mode = 3; Err(data, length); return true; }
                    if (ct.Contains("wav") || ct.Contains("wave")) _mode = 2;
                    else
                    {
                        // 没有 Content-Type 也靠头识别：JSON/HTML 开头就是报错
                        var k = 0;
                        // Skips leading space, LF, CR and tab bytes before checking whether the
                        // body starts like JSON or HTML.
                        for (; k < length && (data[k] == 32 || data[k] == 10 || data[k] == 13 || data[k] == 9); k++) { }
                        if (k < length && (data[k] == (byte)'{' || data[k] == (byte)'[' || data[k] == (byte)'<'))
                        { _mode = 3; Err(data, length); return true; }
                        _mode = 1;
                    }
                }
                if (_mode == 2)
                {
                    // In WAV mode every byte is buffered until the data chunk's 8-byte header has
                    // fully arrived.
                    for (var i = 0; i < length; i++) _wav.Add(data[i]);
                    var at = FindData();
                    // With a standard 44-byte header, "data" is at 36, so 44 bytes are needed.
                    // Audio then starts at index 44, and any bytes past it are pushed at once.
                    if (at >= 0 && _wav.Count >= at + 8)            // 找到 data 块大小 升为直通
                    {
                        var rest = new byte[_wav.Count - (at + 8)];
                        _wav.CopyTo(at + 8, rest, 0, rest.Length);
                        _wav.Clear();
                        _mode = 1;
                        if (rest.Length > 0) Push(rest, rest.Length);
                    }
                    else if (_wav.Count > 65536)                    // 没头就别死等 —— 当作裸 PCM
                    {
                        // After more than 65536 buffered bytes with no data chunk, the buffer is
                        // pushed as raw PCM and the sink switches to pass-through.
                        var rest = _wav.ToArray();
                        _wav.Clear();
                        _mode = 1;
                        Push(rest, rest.Length);
                    }
                    return true;
                }
                Push(data, length);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// The scan starts at offset 12, just past the RIFF and WAVE preamble. It returns the index
        /// of the first "data" tag, or -1. The whole buffer is rescanned for each chunk.
        /// </summary>
        private int FindData()                       // WAV 头里找 "data" 块（头长可能不是 44）
        {
            for (var i = 12; i + 4 <= _wav.Count; i++)
                if (_wav[i] == (byte)'d' && _wav[i + 1] == (byte)'a' && _wav[i + 2] == (byte)'t' && _wav[i + 3] == (byte)'a')
                    return i;
            return -1;
        }

        /// <summary>
        /// Counts and forwards one audio block. Empty blocks are ignored.
        /// </summary>
        private void Push(byte[] d, int c)
        {
            if (c <= 0) return;
            // FirstMs records the delay to the first audio, in milliseconds, and is set only while
            // Bytes is still zero.
            if (Bytes == 0) FirstMs = (Time.unscaledTime - _t0) * 1000f;
            Bytes += c;
            // Exceptions from the callback are swallowed so playback errors don't stop the
            // download.
            try { _push(d, 0, c); } catch { }
        }

        /// <summary>
        /// The size check runs before the append, so the error text can grow one chunk past 4000
        /// characters. UTF-8 decoding errors are ignored.
        /// </summary>
        private void Err(byte[] d, int c) { if (_err.Length < 4000 && c > 0) try { _err.Append(Encoding.UTF8.GetString(d, 0, c)); } catch { } }
        /// <summary>
        /// If the stream ends while a header is still being searched for, the buffered bytes are
        /// pushed as raw PCM.
        /// </summary>
        internal override void Finish()
        {
            if (_mode == 2 && _wav.Count > 0)                 // 到结束都没找到 data 块 — 将就当裸 PCM
            { var rest = _wav.ToArray(); _wav.Clear(); _mode = 1; Push(rest, rest.Length); }
        }
        internal override string TailText() => _err.ToString();
    }

    /// <summary>SSE 音频事件（mimo 的 chat/completions 流 —— 音频后的文字这边用不上）</summary>
    internal sealed class AiSseSink : AiStreamHandler
    {
        /// <summary>
        /// Same callback contract as AiPcmSink.
        /// </summary>
        private readonly Action<byte[], int, int> _push;
        private readonly float _t0;
        internal long Bytes;
        internal float FirstMs;
        /// <summary>
        /// Holds bytes that have not yet formed a complete newline-terminated line.
        /// </summary>
        private readonly List<byte> _buf = new List<byte>(4096);
        private readonly StringBuilder _err = new StringBuilder();
        /// <summary>
        /// Counts the lines that could not be parsed. Only the first of them is added to the error
        /// text.
        /// </summary>
        private int _bad;

        internal AiSseSink(Action<byte[], int, int> push, float t0) { _push = push; _t0 = t0; }

        /// <summary>
        /// Splits the incoming bytes into lines on LF and handles each complete line. Bodies with a
        /// status of 400 or above are captured as error text instead.
        /// </summary>
        protected override bool ReceiveData(byte[] data, int length)
        {
            if (data == null || length <= 0) return true;
            if (Code() >= 400) { Err(data, length); return true; }
            for (var i = 0; i < length; i++) _buf.Add(data[i]);
            while (true)
            {
                var nl = -1;
                // Finds the first LF. When none is present the partial line waits for the next
                // chunk.
                for (var i = 0; i < _buf.Count; i++) if (_buf[i] == (byte)'\n') { nl = i; break; }
                if (nl < 0)
                {
                    if (_buf.Count > 256 * 1024) _buf.Clear();  // 太长的行背不动 —— 丢了它接着流
                    break;
                }
                // Copies the line without its LF and then removes it together with the LF. A
                // trailing CR is removed later by the Trim in Handle.
                var line = new byte[nl];
                _buf.CopyTo(0, line, 0, nl);
                _buf.RemoveRange(0, nl + 1);
                Handle(Encoding.UTF8.GetString(line));
            }
            return true;
        }

        /// <summary>
        /// Parses one SSE line. It keeps any error object as error text and pushes decoded base64
        /// audio from the delta (streamed) or message (final) field.
        /// </summary>
        private void Handle(string raw)
        {
            var s = (raw ?? "").Trim();
            // Blank lines, comment lines that start with ':' and the end marker produce nothing.
            if (s.Length == 0 || s.StartsWith(":") || s == "[DONE]") return;
            if (s.StartsWith("data:")) s = s.Substring(5).Trim();
            if (s.Length == 0 || s == "[DONE]") return;
            try
            {
                var j = JObject.Parse(s);
                var err = j["error"];
                if (err != null && _err.Length < 4000) _err.Append(err.ToString());
                // Only string tokens are decoded. A missing or non-string audio field pushes
                // nothing for that line.
                var b64 = j["choices"]?[0]?["delta"]?["audio"]?["data"] ?? j["choices"]?[0]?["message"]?["audio"]?["data"];
                var s2 = b64 != null && b64.Type == JTokenType.String ? (string)b64 : null;
                if (!string.IsNullOrEmpty(s2))
                {
                    var pcm = Convert.FromBase64String(s2);
                    if (pcm.Length > 0)
                    {
                        if (Bytes == 0) FirstMs = (Time.unscaledTime - _t0) * 1000f;
                        Bytes += pcm.Length;
                        try { _push(pcm, 0, pcm.Length); } catch { }
                    }
                }
            }
            catch
            {
                // Text is added only while the error text is still empty and fewer than three bad
                // lines have been seen. The sample is cut to 300 characters.
                if (_bad++ < 3 && _err.Length == 0 && _err.Length < 4000)     // 第一个解析不了的行 写进报错尾巴
                    _err.Append(s.Length > 300 ? s.Substring(0, 300) : s);
            }
        }

        private void Err(byte[] d, int c) { if (_err.Length < 4000 && c > 0) try { _err.Append(Encoding.UTF8.GetString(d, 0, c)); } catch { } }
        internal override void Finish()
        {
            // Handles a last line that had no trailing LF when the stream ends.
            if (_buf.Count > 0) { var rest = _buf.ToArray(); _buf.Clear(); Handle(Encoding.UTF8.GetString(rest)); }
        }
        internal override string TailText() => _err.ToString();
    }
    /// <summary>匹配并去除 AI 的思维过程块 <think>；[\s\S] 让匹配跨越换行，忽略大小写。</summary>
    private static readonly Regex Think = new Regex(@"<think>[\s\S]*?</think>", RegexOptions.IgnoreCase);
}
