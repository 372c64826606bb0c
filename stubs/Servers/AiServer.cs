// Stand-in for the AI model providers' HTTP APIs (OpenAI-style chat completions with tool calls, Anthropic-style
// messages, the model list, speech synthesis streamed or whole, speech recognition): a loopback server whose replies are
// computed from each request. The reply quotes the last line the player wrote, with the persona the system prompt
// names; when that line names one of the offered tools ("heal target=me"), the reply calls it with those arguments;
// after tool results it reports them. Its "speech" is a plain code, not real audio: each UTF-8 byte of the text is a
// 20 ms block of one sample value (1000 + 100·byte) after 10 ms of silence (Speech); Hear reads it back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;

namespace StandIn
{
    public sealed class AiServer : IDisposable
    {
        public static readonly string[] Models = { "standin-chat", "standin-tts", "standin-stt" };
        readonly TcpListener _listen;
        public int Port => ((IPEndPoint)_listen.LocalEndpoint).Port;
        public string Url => "http://127.0.0.1:" + Port;

        // port 0: any free port
        public AiServer(int port = 0)
        {
            _listen = new TcpListener(IPAddress.Loopback, port);
            _listen.Start();
            new Thread(() => { try { for (;;) { var c = _listen.AcceptTcpClient(); new Thread(() => Serve(c)) { IsBackground = true }.Start(); } } catch (Exception) { } }) { IsBackground = true }.Start();
        }

        public void Dispose() => _listen.Stop();

        void Serve(TcpClient c)
        {
            using (c)
            using (var s = c.GetStream())
                try
                {
                    var head = new StringBuilder();
                    for (int b; !head.ToString().EndsWith("\r\n\r\n") && (b = s.ReadByte()) >= 0;) head.Append((char)b);
                    var lines = head.ToString().Split("\r\n");
                    var h = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    foreach (var l in lines.Skip(1)) { int i = l.IndexOf(':'); if (i > 0) h[l.Substring(0, i).Trim()] = l.Substring(i + 1).Trim(); }
                    // Each connection carries a single request, read by Content-Length alone, so a
                    // chunked request body arrives empty; every reply closes the connection.
                    var body = new byte[h.TryGetValue("Content-Length", out var n) ? int.Parse(n) : 0];
                    for (int got = 0, k; got < body.Length && (k = s.Read(body, got, body.Length - got)) > 0;) got += k;
                    string path = lines[0].Split(' ')[1].Split('?')[0].TrimEnd('/');
                    Route(s, path, h, body);
                }
                catch (Exception e) { try { Send(s, 500, Err(e.Message)); } catch (Exception) { } }
        }

        /// <summary>
        /// No API key or version header is checked here, whereas the real providers reject a
        /// request that lacks a valid key.
        /// </summary>
        void Route(Stream s, string path, Dictionary<string, string> h, byte[] body)
        {
            if (path.EndsWith("/models")) { Send(s, 200, new JsonObject { ["object"] = "list", ["data"] = new JsonArray(Models.Select(m => (JsonNode)new JsonObject { ["id"] = m, ["object"] = "model" }).ToArray()) }); return; }
            if (path.EndsWith("/audio/transcriptions") || path.EndsWith("/tools/asr") || path.EndsWith("/speech_to_text")) { Transcribe(s, h, body); return; }
            var j = JsonNode.Parse(Encoding.UTF8.GetString(body)) as JsonObject;
            if (path.EndsWith("/chat/completions")) OpenAi(s, j);
            else if (path.EndsWith("/messages")) Anthropic(s, j);
            else if (path.EndsWith("/audio/speech") || path.EndsWith("/tools/tts")) Synthesize(s, j);
            else if (path.EndsWith("/t2a_v2")) Send(s, 200, new JsonObject { ["data"] = new JsonObject { ["audio"] = Convert.ToHexString(Wav((string)j["text"] ?? "")) }, ["base_resp"] = new JsonObject { ["status_code"] = 0 } });
            else Send(s, 404, Err("no such endpoint: " + path, "not_found"));
        }

        /// <summary>
        /// Every provider gets this one error shape here. Anthropic's own errors have a top-level
        /// type of error and an error object with type and message, and OpenAI's also carry type
        /// and param.
        /// </summary>
        static JsonObject Err(string msg, string code = "server_error") => new JsonObject { ["error"] = new JsonObject { ["message"] = msg, ["code"] = code } };

        // ---- chat ----
        sealed class Turn { public string Text = "", Think, Tool; public JsonObject Args; }

        // system prompt, the last user line (or the tool results after a call), the tools offered: name -> schema
        static Turn Answer(string system, string said, string results, Dictionary<string, JsonObject> tools, bool think)
        {
            var t = new Turn();
            if (results != null) t.Text = "Done: " + results;
            else
            {
                string line = (said ?? "").Split('\n').Select(l => l.Trim()).LastOrDefault(l => l.Length > 0) ?? "";
                t.Tool = tools.Keys.Where(k => Regex.IsMatch(line, @"(^|\W)" + Regex.Escape(k) + @"(\W|$)")).OrderByDescending(k => k.Length).FirstOrDefault();
                if (t.Tool != null) t.Args = Args(line.Substring(line.IndexOf(t.Tool) + t.Tool.Length), tools[t.Tool]);
                else
                {
                    var name = Regex.Match(system ?? "", "You are \"([^\"]+)\"");
                    var custom = Regex.Match(system ?? "", @"<custom_persona>\s*([\s\S]*?)\s*</custom_persona>");
                    var style = custom.Success ? custom : Regex.Match(system ?? "", @"Style: ([^.:]*)");
                    var know = Regex.Match(system ?? "", @"### (.+?)  \(");
                    t.Text = (name.Success ? name.Groups[1].Value + " (" + style.Groups[1].Value + "): " : "") + "you said \"" + (line.Length > 200 ? line.Substring(0, 200) : line) + "\""
                        + (know.Success ? "; see \"" + know.Groups[1].Value + "\"" : "");
                }
            }
            if (think) t.Think = "The player wrote " + (said ?? "").Length + " characters; " + tools.Count + " tools offered; " + (t.Tool != null ? "calling " + t.Tool : results != null ? "reporting the tool results" : "answering in words") + ".";
            return t;
        }

        // key=value or key="two words" after the tool name, typed after the schema
        static JsonObject Args(string rest, JsonObject schema)
        {
            var o = new JsonObject();
            foreach (Match m in Regex.Matches(rest, @"(\w+)=(""[^""]*""|\S+)"))
            {
                string k = m.Groups[1].Value, v = m.Groups[2].Value.Trim('"');
                string type = (string)schema?["properties"]?[k]?["type"] ?? "string";
                o[k] = type == "integer" && long.TryParse(v, out var l) ? l : type == "number" && double.TryParse(v, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : type == "boolean" && bool.TryParse(v, out var b) ? b : (JsonNode)v;
            }
            return o;
        }

        static string Text(JsonNode content) => content is JsonArray parts
            ? string.Concat(parts.Where(p => (string)p["type"] == "text").Select(p => (string)p["text"]))
            : content?.GetValueKind() == System.Text.Json.JsonValueKind.String ? (string)content : "";

        void OpenAi(Stream s, JsonObject j)
        {
            var msgs = j["messages"].AsArray();
            // A stream request without audio gets one whole JSON completion here, not the SSE
            // chunks OpenAI sends when stream is true.
            if ((bool?)j["stream"] == true && j["audio"] != null)   // speech streamed as chat: the last message spoken, pcm16 in SSE deltas
            {
                var pcm = Pcm16(Text(msgs.Last()["content"]));
                Head(s, 200, "text/event-stream");
                for (int i = 0; i < pcm.Length; i += 4800)
                    Write(s, Encoding.UTF8.GetBytes("data: " + new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["delta"] = new JsonObject { ["audio"] = new JsonObject { ["data"] = Convert.ToBase64String(pcm, i, Math.Min(4800, pcm.Length - i)) } } }) }.ToJsonString() + "\n\n"));
                Write(s, Encoding.UTF8.GetBytes("data: [DONE]\n\n"));
                return;
            }
            // speech as chat: audio out is the last message spoken (a WAV); audio in is heard and answered with its words
            var heard = (msgs.Last()["content"] as JsonArray)?.Select(p => (string)p["input_audio"]?["data"]).FirstOrDefault(d => d != null);
            if (j["audio"] != null || heard != null)
            {
                // The returned audio object holds only data, without the id, transcript and expiry
                // that OpenAI includes.
                var m = heard != null ? new JsonObject { ["role"] = "assistant", ["content"] = HearWav(Convert.FromBase64String(heard.Substring(heard.IndexOf(',') + 1))) }
                    : new JsonObject { ["role"] = "assistant", ["audio"] = new JsonObject { ["data"] = Convert.ToBase64String(Wav(Text(msgs.Last()["content"]))) } };
                Send(s, 200, new JsonObject { ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = m, ["finish_reason"] = "stop" }) });
                return;
            }
            var last = msgs.Last();
            var results = (string)last["role"] == "tool" ? string.Join("; ", msgs.Reverse().TakeWhile(m => (string)m["role"] == "tool").Reverse().Select(m => Text(m["content"]))) : null;
            var tools = (j["tools"]?.AsArray() ?? new JsonArray()).ToDictionary(t => (string)t["function"]["name"], t => t["function"]["parameters"] as JsonObject);
            var sys = msgs.Where(m => (string)m["role"] == "system").Select(m => Text(m["content"])).FirstOrDefault();
            var t = Answer(sys, Text(msgs.LastOrDefault(m => (string)m["role"] == "user")?["content"]), results, tools, j["reasoning_effort"] != null);
            var msg = new JsonObject { ["role"] = "assistant", ["content"] = t.Tool != null ? null : t.Text };
            if (t.Think != null) msg["reasoning_content"] = t.Think;
            if (t.Tool != null) msg["tool_calls"] = new JsonArray(new JsonObject { ["id"] = "call_" + Guid.NewGuid().ToString("N").Substring(0, 12), ["type"] = "function", ["function"] = new JsonObject { ["name"] = t.Tool, ["arguments"] = t.Args.ToJsonString() } });
            Send(s, 200, new JsonObject { ["id"] = "chatcmpl-standin", ["object"] = "chat.completion", ["model"] = (string)j["model"], ["choices"] = new JsonArray(new JsonObject { ["index"] = 0, ["message"] = msg, ["finish_reason"] = t.Tool != null ? "tool_calls" : "stop" }), ["usage"] = Usage(j, t, "prompt_tokens", "completion_tokens") });
        }

        /// <summary>
        /// The stream flag is ignored here, so the reply is always a single message object and
        /// never Anthropic's server-sent event stream.
        /// </summary>
        void Anthropic(Stream s, JsonObject j)
        {
            var last = j["messages"].AsArray().Last();
            var blocks = last["content"] as JsonArray;
            var results = blocks != null && blocks.Any(b => (string)b["type"] == "tool_result") ? string.Join("; ", blocks.Where(b => (string)b["type"] == "tool_result").Select(b => Text(b["content"]))) : null;
            var tools = (j["tools"]?.AsArray() ?? new JsonArray()).ToDictionary(t => (string)t["name"], t => t["input_schema"] as JsonObject);
            var t = Answer((string)j["system"], Text(last["content"]), results, tools, j["thinking"] != null);
            var content = new JsonArray();
            // The signature is a fixed word, and nothing checks it when it comes back. Anthropic's
            // signature is an opaque value that its API verifies.
            if (t.Think != null) content.Add(new JsonObject { ["type"] = "thinking", ["thinking"] = t.Think, ["signature"] = "standin" });
            if (t.Tool != null) content.Add(new JsonObject { ["type"] = "tool_use", ["id"] = "toolu_" + Guid.NewGuid().ToString("N").Substring(0, 12), ["name"] = t.Tool, ["input"] = t.Args });
            else content.Add(new JsonObject { ["type"] = "text", ["text"] = t.Text });
            Send(s, 200, new JsonObject { ["id"] = "msg_standin", ["type"] = "message", ["role"] = "assistant", ["model"] = (string)j["model"], ["content"] = content, ["stop_reason"] = t.Tool != null ? "tool_use" : "end_turn", ["usage"] = Usage(j, t, "input_tokens", "output_tokens") });
        }

        // about four characters a token
        static JsonObject Usage(JsonObject req, Turn t, string inName, string outName) =>
            new JsonObject { [inName] = req.ToJsonString().Length / 4, [outName] = (t.Text.Length + (t.Think ?? "").Length + (t.Args?.ToJsonString().Length ?? 0)) / 4 + 1 };

        // ---- speech ----
        void Synthesize(Stream s, JsonObject j)
        {
            string text = (string)(j["input"] ?? j["text"]) ?? "";
            if (text.Trim().Length == 0) { Send(s, 400, Err("input is empty", "invalid_request_error")); return; }
            var bytes = Pcm16(text);
            // Any format other than pcm gets a WAV here. OpenAI's speech endpoint returns mp3 when
            // no format is given and can also encode opus, aac or flac.
            if ((string)(j["response_format"] ?? j["format"]) == "pcm")
            {
                Head(s, 200, "audio/pcm");
                for (int i = 0; i < bytes.Length; i += 4800) Write(s, bytes.AsSpan(i, Math.Min(4800, bytes.Length - i)).ToArray());
                return;
            }
            Send(s, 200, Wav(text), "audio/wav");
        }

        void Transcribe(Stream s, Dictionary<string, string> h, byte[] body)
        {
            string all = Encoding.Latin1.GetString(body), boundary = "--" + Regex.Match(h.TryGetValue("Content-Type", out var ct) ? ct : "", "boundary=\"?([^\";]+)").Groups[1].Value;
            int at = all.IndexOf("name=\"file\"");
            if (at < 0) { Send(s, 400, Err("no file in the form", "invalid_request_error")); return; }
            int from = all.IndexOf("\r\n\r\n", at) + 4, to = all.IndexOf("\r\n" + boundary, from);
            // Only WAV uploads are decoded here, whereas the real transcription services also
            // accept compressed formats such as mp3.
            var said = HearWav(body.AsSpan(from, to - from).ToArray());
            if (said == null) { Send(s, 400, Err("the file is not a WAV", "invalid_request_error")); return; }
            Send(s, 200, new JsonObject { ["text"] = said });
        }

        // the words in a WAV, null if it is not one
        static string HearWav(byte[] wav)
        {
            int rate = 16000, data = -1;
            for (int i = 12; i + 8 <= wav.Length; i += 8 + BitConverter.ToInt32(wav, i + 4))
            {
                string id = Encoding.ASCII.GetString(wav, i, 4);
                if (id == "fmt ") rate = BitConverter.ToInt32(wav, i + 12);
                if (id == "data") { data = i + 8; break; }
            }
            if (data < 0) return null;
            var pcm = new short[(wav.Length - data) / 2];
            Buffer.BlockCopy(wav, data, pcm, 0, pcm.Length * 2);
            return Hear(pcm, rate);
        }

        static byte[] Wav(string text)
        {
            var bytes = Pcm16(text);
            var w = new MemoryStream();
            var bw = new BinaryWriter(w);
            bw.Write(Encoding.ASCII.GetBytes("RIFF")); bw.Write(36 + bytes.Length); bw.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            bw.Write(16); bw.Write((short)1); bw.Write((short)1); bw.Write(24000); bw.Write(48000); bw.Write((short)2); bw.Write((short)16);
            bw.Write(Encoding.ASCII.GetBytes("data")); bw.Write(bytes.Length); bw.Write(bytes);
            return w.ToArray();
        }

        static byte[] Pcm16(string text)
        {
            var pcm = Speech(text, 24000);
            var bytes = new byte[pcm.Length * 2];
            Buffer.BlockCopy(pcm, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        public static short[] Speech(string text, int rate)
        {
            var b = Encoding.UTF8.GetBytes(text ?? "");
            int n = rate / 50, lead = rate / 100;
            var s = new short[lead + b.Length * n];
            for (int i = 0; i < b.Length; i++) Array.Fill(s, (short)(1000 + 100 * b[i]), lead + i * n, n);
            return s;
        }

        // Utterances (runs of blocks whose middle half holds one code value) joined by spaces; "" for other sound.
        public static string Hear(short[] s, int rate)
        {
            int n = rate / 50;
            var said = new List<string>();
            for (int i = 0; i < s.Length;)
            {
                var run = new List<byte>();
                for (; i + n <= s.Length && s[i] >= 500; i += n)
                {
                    int v = s[i + n / 2];
                    if (v < 950 || v > 26550 || Enumerable.Range(i + n / 4, n / 2).Any(k => s[k] != v)) break;
                    run.Add((byte)Math.Round((v - 1000) / 100.0));
                }
                if (run.Count > 0) said.Add(Encoding.UTF8.GetString(run.ToArray())); else i++;
            }
            return string.Join(" ", said);
        }

        // ---- HTTP ----
        static void Send(Stream s, int code, JsonObject j) => Send(s, code, Encoding.UTF8.GetBytes(j.ToJsonString()), "application/json");
        static void Send(Stream s, int code, byte[] body, string type)
        {
            Write(s, Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " " + (code == 200 ? "OK" : "Error") + "\r\nContent-Type: " + type + "\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n"));
            Write(s, body);
        }
        // a streamed body runs until the connection closes
        static void Head(Stream s, int code, string type) => Write(s, Encoding.ASCII.GetBytes("HTTP/1.1 " + code + " OK\r\nContent-Type: " + type + "\r\nConnection: close\r\n\r\n"));
        static void Write(Stream s, byte[] b) { s.Write(b, 0, b.Length); s.Flush(); }
    }
}
