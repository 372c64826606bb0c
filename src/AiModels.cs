/*
 * Plain data classes for the assistant: chat entries, compressed long-term memory, endpoint and
 * per-role model choices, user settings, corner feed items and tool approval requests. They hold
 * no logic; their fields are read and written directly, and the Newtonsoft.Json attribute shows
 * that at least AiItem is serialized as JSON.
 */
using System.Collections.Generic;
using Newtonsoft.Json;

namespace HostToolkit
{
    // 累积中的助手消息（聊天窗 / 墨灵面板显示用）
    internal sealed class AiItem
    {
        public string Role = "ai";     // user/ai/sys/tool/think
        public string Text = "";
        public string Detail = "";
        public string Icon = "";
        public bool Ok = true;
        /// <summary>
        /// Open is left out of JSON, so an item read back from JSON always starts with Open false.
        /// </summary>
        [JsonIgnore]
        public bool Open;
        public long T;
        /// <summary>
        /// All three token counts start at zero until a response reports them.
        /// </summary>
        public int InTokens, OutTokens, CachedTokens;
        public float Ms;
    }

    // 聊天历史压缩后的「长期记忆」：摘要 + 关键事实 + 已覆盖到 ctx 的下标。
    internal sealed class AiMemory
    {
        public string Summary = "";
        /// <summary>
        /// Facts starts as an empty list rather than null, so callers can add facts without a null
        /// check.
        /// </summary>
        public List<string> Facts = new List<string>();
        public int CtxStart;
    }

    // 一个端点：名称 / Base URL / 额外参数（JSON 对象）/ 可用模型。
    // 三个角色各自挑选一个端点 + 模型。
    internal sealed class AiProvCfg
    {
        public string Key = "";          // 显示名称（字典键）
        public string Url = "";          // Base URL
        public string Extra = "";        // 额外参数 JSON，如 {"thinking":{"type":"enabled"},"reasoning_effort":"high"}
        /// <summary>
        /// The list starts empty, so with Newtonsoft.Json's default of adding to an existing list,
        /// a loaded object holds only the models from the JSON.
        /// </summary>
        public List<string> Models = new List<string>();   // 该端点可用的模型名
    }

    // 一个角色（聊天 / 语音合成 / 语音识别）的选择：端点 + 模型 + 声线 + 大上下文
    internal sealed class AiRoleCfg
    {
        public string Prov = "";
        public string Model = "";
        public string Voice = "";
        public bool BigCtx;      // 大上下文模式
    }

    // 设置持久化
    internal sealed class AiSettings
    {
        public bool Enabled = true;
        public int Perm = 1;

        /// <summary>
        /// Provs starts empty, so none of these three default Prov names has a matching endpoint
        /// entry until one is added.
        /// </summary>
        public AiRoleCfg Chat = new AiRoleCfg { Prov = "deepseek" };
        public AiRoleCfg Tts = new AiRoleCfg { Prov = "openai-tts" };
        public AiRoleCfg Stt = new AiRoleCfg { Prov = "openai-stt" };
        public Dictionary<string, AiProvCfg> Provs = new Dictionary<string, AiProvCfg>();
        public bool KeysMigrated;

        public bool TtsOn;            // 回答自动朗读
        public bool TtsOut = true;    // 播放输出开关
        public float OutVol = 1f;     // 输出音量
        public float LocalVol = 0.8f; // 听感音量
        public bool VoiceIn = true;   // 接受语音输入
        public bool AutoSend = true;  // 语音识别后自动发送
        public string TalkKey = "V";
        public string OverlayKey = "F2";
        public bool ShowFeed = true;

        public float Temperature = 0.6f;
        public string Name = "小助手";
        public string Style = "lively";
        public string CustomStyle = "";
        public bool ShowStats = true;
        public bool ShowThinking = true;
        public bool AutoFoldThinking = true;
        public string AvatarPath = "";
        public int AvatarIndex;
        public float FlyLife = 5f;
        public bool Ball = true;
        public float BallX = -1f, BallY = -1f;
        public string Effort = "auto";   // 思考力度
        public float TtsSpeed = 1f;      // 朗读：整体倍速
        public bool OverlayAutoHide = true;   // 墨灵面板空闲后自动隐藏
        public float OverlayIdle = 4f;        // 空闲多少秒后隐藏
    }

    // ---- 右上角函数提示 ----

    internal sealed class AiFeedItem
    {
        public string Kind = "text";   // text / notice（工具说明） / prompt（审批请求） / popup（弹窗结果）
        public string Title = "";
        public string Detail = "";
        public string Icon = "";
        public bool Ok = true;
        public float Born;
        public float Life = 6f;
        public bool Sticky;
    }

    // 工具审批请求
    internal sealed class AiApproval
    {
        /// <summary>
        /// Unlike AiFeedItem, these three strings have no initializer and start as null.
        /// </summary>
        public string Title, Detail, Icon;
        public float Born;
        /// <summary>
        /// A new request has Answer 0, so it waits until something sets it to 1 or 2.
        /// </summary>
        public int Answer; // 0=等待 1=允许 2=拒绝
    }
}
