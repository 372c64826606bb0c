/*
 * Sends every HTTP request to the model servers through one coroutine path and turns the outcome
 * into a readable error text. Each sender builds a UnityWebRequest, adds headers and a timeout,
 * then yields to Run. Run fills a shared AiHttpRes with the elapsed time, status code, body bytes
 * and text, any transport error and a Done flag. Classify reads that result, using ErrorMessage to
 * pull a server message and code out of the body, and maps it to an AiErr. Explain turns that
 * AiErr, plus the provider and model names, into several lines of text. The remaining classes only
 * hold data for messages, tool calls, chat results and audio results.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace HostToolkit
{
    // 底层 HTTP。所有和模型服务器说话的请求都走这里 —— 统一的错误分类、统一的超时、
    // 统一的 Authorization，而不是每个功能各写一份、各出各的错法。
    internal static class AiHttp
    {
        // 发一次 JSON 请求并等到结束。timeout = 整体（连接 + 流式）超时。
        internal static IEnumerator PostJson(string url, string json, Dictionary<string, string> headers,
            AiHttpRes res, int timeout = 60)
        {
            // The request is disposed when the coroutine leaves this block, so Run copies
            // everything needed into res before that happens.
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                // A null json is sent as an empty object rather than as an empty body.
                byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
                req.uploadHandler = new UploadHandlerRaw(body);
                req.downloadHandler = new DownloadHandlerBuffer();
                // Content-Type is set before the caller's headers, so a dictionary entry with the
                // same name is applied after it.
                req.SetRequestHeader("Content-Type", "application/json");
                ApplyHeaders(req, headers);
                // UnityWebRequest counts this timeout in seconds, so the default of 60 lets the
                // whole exchange run for at most a minute.
                req.timeout = timeout;
                yield return Run(req, res);
            }
        }

        // 流式请求：边收边把增量交给 handler。
        internal static IEnumerator PostStream(string url, string json, Dictionary<string, string> headers,
            AiStreamHandler handler, AiHttpRes res, int timeout = 60)
        {
            using (UnityWebRequest req = new UnityWebRequest(url, "POST"))
            {
                byte[] body = Encoding.UTF8.GetBytes(json ?? "{}");
                req.uploadHandler = new UploadHandlerRaw(body);
                // The caller's handler takes the place of a buffer handler, so the streamed body
                // goes to it instead of being collected here.
                req.downloadHandler = handler;
                req.SetRequestHeader("Content-Type", "application/json");
                ApplyHeaders(req, headers);
                req.timeout = timeout;
                // The handler is bound before the send so it is tied to this request from the
                // first chunk; Finish runs only after Run has filled res.
                handler.Bind(req);
                yield return Run(req, res);
                handler.Finish();
                // When the handler exposes no buffered bytes, Run leaves Text empty, so the
                // handler's own tail text is used instead, and a null tail becomes an empty
                // string.
                if (string.IsNullOrEmpty(res.Text))
                {
                    res.Text = handler.TailText() ?? "";
                }
            }
        }

        // 带文件的表单请求（语音转文字用）。
        internal static IEnumerator PostMultipart(string url, List<IMultipartFormSection> parts,
            Dictionary<string, string> headers, AiHttpRes res, int timeout = 90)
        {
            // UnityWebRequest.Post builds the multipart body and its boundary header from the
            // parts, so no Content-Type is set here; the default timeout is 90 seconds, longer
            // than for the JSON calls.
            using (UnityWebRequest req = UnityWebRequest.Post(url, parts))
            {
                ApplyHeaders(req, headers);
                req.timeout = timeout;
                yield return Run(req, res);
            }
        }

        // 拉一个网络资源（图片等）。
        internal static IEnumerator Get(string url, Dictionary<string, string> headers,
            AiHttpRes res, int timeout = 20)
        {
            using (UnityWebRequest req = UnityWebRequest.Get(url))
            {
                ApplyHeaders(req, headers);
                req.timeout = timeout;
                yield return Run(req, res);
            }
        }

        /// <summary>
        /// Only non-empty values are set, and a null dictionary adds nothing, so a blank key leaves
        /// its header out instead of sending it empty.
        /// </summary>
        private static void ApplyHeaders(UnityWebRequest req, Dictionary<string, string> headers)
        {
            if (headers == null)
            {
                return;
            }
            foreach (KeyValuePair<string, string> kv in headers)
            {
                if (!string.IsNullOrEmpty(kv.Value))
                {
                    req.SetRequestHeader(kv.Key, kv.Value);
                }
            }
        }

        /// <summary>
        /// Every sender ends here: it sends, then records the elapsed time, HTTP status, raw bytes
        /// and decoded text into res, and sets Done last so a caller polling Done finds the other
        /// fields already filled.
        /// </summary>
        private static IEnumerator Run(UnityWebRequest req, AiHttpRes res)
        {
            // realtimeSinceStartup is used so the measured milliseconds do not depend on
            // Time.timeScale.
            float t0 = Time.realtimeSinceStartup;
            yield return req.SendWebRequest();
            res.Ms = (Time.realtimeSinceStartup - t0) * 1000f;
            res.Code = req.responseCode;
            try
            {
                // A custom handler may expose no data; that case, and any exception while reading
                // it, leaves Text empty.
                byte[] b = req.downloadHandler != null ? req.downloadHandler.data : null;
                res.Bytes = b;
                // Bodies of 4,000,000 bytes or more are kept in Bytes but are not decoded into
                // Text.
                res.Text = (b != null && b.Length > 0 && b.Length < 4000000)
                    ? Encoding.UTF8.GetString(b)
                    : "";
            }
            catch
            {
                res.Text = "";
            }
            // Only transport-level failures set NetError; an HTTP error status is left for
            // Classify to judge by Code and body.
            if (req.result == UnityWebRequest.Result.ConnectionError ||
                req.result == UnityWebRequest.Result.DataProcessingError)
            {
                res.NetError = string.IsNullOrEmpty(req.error) ? "network error" : req.error;
            }
            res.Done = true;
        }

        // 从响应体里翻出服务器给的错误信息。各家格式不一样，尽量都认出来。
        internal static string ErrorMessage(string body, out string code)
        {
            // Tries known error shapes in a fixed order and returns the first match; for example
            // {"error":{"message":"bad key","type":"auth"}} gives "bad key" with code "auth",
            // because code falls back to type when it is absent.
            code = "";
            if (string.IsNullOrWhiteSpace(body))
            {
                return "";
            }
            try
            {
                JToken t = JToken.Parse(body);
                JObject o = t as JObject;
                if (o != null)
                {
                    // { "error": { "message": ..., "code": ... } }
                    JToken err = o["error"];
                    JObject eo = err as JObject;
                    if (eo != null)
                    {
                        code = (string)eo["code"] ?? (string)eo["type"] ?? "";
                        return (string)eo["message"] ?? (string)eo["msg"] ?? "";
                    }
                    // { "error": "xxx" }
                    if (err != null && err.Type == JTokenType.String)
                    {
                        return (string)err;
                    }
                    // { "base_resp": { "status_code":..., "status_msg": ... } }
                    JObject br = o["base_resp"] as JObject;
                    // A base_resp whose status_code is 0 is skipped, and the top-level fields are
                    // read instead; any other value, including a missing one, is taken as the
                    // error.
                    if (br != null && (int?)br["status_code"] != 0)
                    {
                        code = ((int?)br["status_code"] ?? 0).ToString();
                        return (string)br["status_msg"] ?? "";
                    }
                    code = (string)o["code"] ?? "";
                    return (string)o["message"] ?? (string)o["msg"] ?? (string)o["detail"] ?? (string)o["error_msg"] ?? "";
                }
                // For an array body only the message of the first element is read.
                JArray arr = t as JArray;
                if (arr != null && arr.Count > 0)
                {
                    JObject first = arr[0] as JObject;
                    if (first != null)
                    {
                        return (string)first["message"] ?? "";
                    }
                }
            }
            catch
            {
                // 不是 JSON，就把原文截一段
            }
            // Reached for non-JSON bodies, JSON scalars, and arrays without an object as the first
            // element; the body is cut to its first 200 characters.
            return body.Length > 200 ? body.Substring(0, 200) : body;
        }

        /// <summary>
        /// Case-insensitive substring test: true if s contains any of the keys, and a null or empty
        /// s never matches.
        /// </summary>
        private static bool Has(string s, params string[] keys)
        {
            if (string.IsNullOrEmpty(s))
            {
                return false;
            }
            string l = s.ToLowerInvariant();
            foreach (string k in keys)
            {
                if (l.Contains(k.ToLowerInvariant()))
                {
                    return true;
                }
            }
            return false;
        }

        // 把一次请求的结果翻译成"这个错误是哪一类"。各家在 HTTP 码上用的一套，
        // 但不是百分百一致 —— 有的家把"余额不足"放在 429 或 403，也有的放在 400。
        internal static AiErr Classify(AiHttpRes r, out string raw)
        {
            // The checks below run in a fixed order and the first hit wins, so the order of the
            // blocks decides the category.
            raw = "";
            // Transport failures are decided from NetError alone, without looking at Code or the
            // body.
            if (!string.IsNullOrEmpty(r.NetError))
            {
                raw = r.NetError;
                if (Has(r.NetError, "timed out", "timeout", "Request timeout"))
                {
                    return AiErr.Timeout;
                }
                return AiErr.Network;
            }
            // Any 2xx status is success, whatever the body says.
            if (r.Code >= 200 && r.Code < 300)
            {
                return AiErr.None;
            }

            string msg = ErrorMessage(r.Text, out string code);
            raw = string.IsNullOrEmpty(msg) ? r.Text : msg;
            // raw 会直接显示给用户看
            if (raw != null && raw.Length > 300)
            {
                raw = raw.Substring(0, 300);
            }
            // The search text joins the extracted message, the code and the whole body, so a
            // keyword anywhere in the response can set the category even when ErrorMessage picked
            // a different field.
            string all = (msg ?? "") + " " + (code ?? "") + " " + (r.Text ?? "");

            // 余额 / 额度：各家说法差得很远
            if (r.Code == 402
                || Has(all, "insufficient_quota", "insufficient balance", "insufficient_balance",
                    "insufficient_user_quota", "balance", "exceeded your current quota", "quota exceeded",
                    "arrearage", "overdue", "credit balance", "余额", "欠费", "充值", "额度",
                    "1008"))
            {
                // 可能是限流，不是没余额：那就交给下面继续判断
                if (!(r.Code == 429 && Has(all, "rate limit", "too many requests", "tpm", "rpm") &&
                    !Has(all, "quota", "balance", "余额")))
                {
                    // Example: a 429 that says "rate limit" and matched a balance keyword, but
                    // contains none of "quota", "balance" or 余额, skips this return and ends up as
                    // RateLimit below; a 403 saying "quota exceeded" returns Balance here, before
                    // the Forbidden check is reached.
                    return AiErr.Balance;
                }
            }
            // Checked after balance, so a 401 whose body mentions an insufficient balance is
            // reported as Balance, not Auth.
            if (r.Code == 401
                || Has(all, "invalid api key", "incorrect api key", "invalid_api_key", "unauthorized",
                    "authentication", "api key not valid", "invalid x-api-key", "令牌", "密钥无效",
                    "1004"))
            {
                return AiErr.Auth;
            }
            if (r.Code == 429 || Has(all, "rate limit", "too many requests", "1002"))
            {
                return AiErr.RateLimit;
            }
            // A 404 counts as a model problem even when the path, not the model name, is what's
            // wrong.
            if (r.Code == 404 || Has(all, "model_not_found", "does not exist", "model not found",
                "unknown model", "invalid model", "no such model", "not support model"))
            {
                return AiErr.Model;
            }
            if (r.Code == 403)
            {
                return AiErr.Forbidden;
            }
            if (r.Code >= 500)
            {
                return AiErr.Server;
            }
            // Remaining 4xx codes land here; a status outside these ranges, such as a 3xx, is
            // Unknown.
            if (r.Code >= 400)
            {
                return AiErr.BadRequest;
            }
            return AiErr.Unknown;
        }

        // 每个错误一句人话 + 该怎么办。出问题的时候看这一行，比看状态码强。
        internal static string Explain(AiErr e, AiHttpRes r, string provName, string model, string raw)
        {
            // Classify never returns NoKey, NoModel, NoUrl, Format or Empty, so these cases can
            // only come from other callers.
            string what;
            string hint;
            switch (e)
            {
                case AiErr.NoKey:
                    what = L.T("还没有填 API 密钥");
                    hint = L.T("到 AI 页面的「接口配置」里填入这一家的密钥。");
                    break;
                case AiErr.NoModel:
                    what = L.T("还没有选模型");
                    hint = L.T("到 AI 页面的「接口配置」里选一个模型，或者手动填模型名。");
                    break;
                case AiErr.NoUrl:
                    what = L.T("接口地址是空的");
                    hint = L.T("自定义接口需要填地址，例如 https://example.com/v1");
                    break;
                case AiErr.Auth:
                    what = L.T("密钥无效或没有权限（401）");
                    hint = L.T("检查密钥有没有复制完整、有没有多余空格，以及这个密钥是不是属于这一家。");
                    break;
                case AiErr.Balance:
                    what = L.T("余额不足或额度用完");
                    hint = L.T("到这一家的控制台充值，或者换一个模型 / 换一家。");
                    break;
                case AiErr.RateLimit:
                    what = L.T("请求太频繁，被限流了（429）");
                    hint = L.T("等几秒再试；免费额度的限流通常更严。");
                    break;
                case AiErr.Model:
                    what = L.T("找不到这个模型或者地址不对（404）");
                    hint = L.T("检查模型名拼写，有些平台模型名要带厂商前缀；也检查接口地址是不是少了 /v1。");
                    break;
                case AiErr.Forbidden:
                    what = L.T("被拒绝访问（403）");
                    hint = L.T("可能是账号没开通这个模型，或者所在地区不能访问。");
                    break;
                case AiErr.BadRequest:
                    // Only BadRequest and Server put the actual status code into the text; the
                    // other cases name a fixed code in their wording.
                    what = L.F("请求被拒绝（{0}）", r.Code);
                    hint = L.T("通常是模型名、参数或格式不对；对照服务商的文档检查。");
                    break;
                case AiErr.Server:
                    what = L.F("服务商那边出错了（{0}）", r.Code);
                    hint = L.T("不是你的配置问题，稍后再试，或者换一个模型。");
                    break;
                case AiErr.Timeout:
                    what = L.T("等了太久没有响应（超时）");
                    hint = L.T("网络慢或者服务商卡住了；检查网络，必要时开代理。");
                    break;
                case AiErr.Network:
                    what = L.T("连不上服务商");
                    hint = L.T("检查网络、接口地址和代理；地址要以 http:// 或 https:// 开头。");
                    break;
                case AiErr.Format:
                    what = L.T("服务商返回的内容读不懂");
                    hint = L.T("接口格式可能选错了：OpenAI 格式的服务别选 Anthropic 格式，反过来也一样。");
                    break;
                case AiErr.Empty:
                    what = L.T("服务商返回了空内容");
                    hint = L.T("换个模型试试，或者稍后重试。");
                    break;
                // None and Unknown both land here and get no hint line.
                default:
                    what = L.T("未知错误");
                    hint = "";
                    break;
            }

            // 原因 / 哪家哪个模型 / 服务商原文 / 该怎么办，各占一行
            StringBuilder sb = new StringBuilder();
            sb.Append(what);
            sb.Append("\n").Append(provName);
            if (!string.IsNullOrEmpty(model))
            {
                sb.Append(" · ").Append(model);
            }
            if (!string.IsNullOrEmpty(raw))
            {
                // Line breaks in the server text become spaces so that each part keeps exactly one
                // line; for example Auth with provider P and model m gives the reason, then "P ·
                // m", then the server line, then the hint.
                sb.Append("\n").Append(L.T("服务商说")).Append(": ").Append(raw.Replace("\n", " "));
            }
            if (!string.IsNullOrEmpty(hint))
            {
                sb.Append("\n").Append(hint);
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Holds one tool call as an id, a name and an argument object; Args starts as an empty object,
    /// so it is not null unless it is replaced.
    /// </summary>
    internal sealed class AiCall
    {
        public string Id = "";
        public string Name = "";
        public JObject Args = new JObject();
    }

    /// <summary>
    /// Role starts as "user" and every string and list starts non-null, so a new message can be
    /// filled field by field.
    /// </summary>
    internal sealed class AiMsg
    {
        public JToken Raw;          // 上一轮助手消息原样带回下一轮 —— 保证各家推理/思考块不丢
        public string Role = "user";
        public string Text = "";
        public List<AiCall> Calls = new List<AiCall>();
        public string CallId = "";
    }

    /// <summary>
    /// Result of one chat call: it carries Done and Ms like AiHttpRes, plus Ok and Err for the
    /// outcome, token counts, reply text, tool calls, an error Message and Reasoning, and its
    /// strings and list start non-null.
    /// </summary>
    internal sealed class AiChatRes
    {
        public bool Done;
        public bool Ok;
        public JToken Raw;
        public AiErr Err;
        public float Ms;
        public int InTokens;
        public int OutTokens;
        public int CachedTokens;
        public string Text = "";
        public List<AiCall> Calls = new List<AiCall>();
        public string Message = "";
        public string Reasoning = "";
    }

    internal sealed class AiAudioRes
    {
        public bool Done;
        public bool Ok;
        public short[] Pcm;
        /// <summary>
        /// Default sample rate for Pcm, whose samples are 16-bit; a result can set another rate.
        /// </summary>
        public int Rate = 24000;
        public AiErr Err;
        public float Ms;
        public string Text = "";
        public string Message = "";
        // 流式语音：是不是流式、收到的字节数、第一块到达的耗时。
        public bool Stream;
        public long Bytes;
        public float FirstMs;
    }
}
