// The AI assistant (jobs M1–M7) against the stand-in AI server, and the rules they rest on.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using HostToolkit;
using StandIn;
using UnityEngine;
using Xunit;

/// <summary>
/// Each test gets its own AiServer, and the constructor aims the providers it uses at that server.
/// Everything else a test needs is set on the static Ai state, so the constructor must undo
/// whatever the previous test left there.
/// </summary>
public class AiTests : PluginTest
{
    readonly AiServer _srv = new AiServer();

    /// <summary>
    /// Perm 0 is the mode in which M2 sees a tool call run at once. Pending, Items and Mem are
    /// reset so that an approval, chat lines or facts from an earlier test never count here.
    /// </summary>
    public AiTests()
    {
        Ai.S = new AiSettings { Perm = 0, ShowFeed = false };   // the plug-in's static state outlives a plug-in start
        Ai.Busy = Ai.OverlayOpen = false;
        Ai.Pending = null;
        Ai.Items.Clear();
        Ai.Mem = new AiMemory();
        // Only these three providers are aimed at the server here. Tests that use another provider
        // (minimax-tts, mimo-tts, deepseek-anth, custom-openai) set its Url and Key themselves.
        foreach (var p in new[] { "deepseek", "openai-tts", "openai-stt" }) { Ai.Prov(p).Url = _srv.Url + "/v1"; Ai.Prov(p).Key = "sk-test"; }
        StandIn.Voice.Reset();
    }

    public override void Dispose() { base.Dispose(); _srv.Dispose(); }

    // frames until done, at most 15 s of real time (the server answers in real time)
    static void Until(Func<bool> done)
    {
        var t = Stopwatch.StartNew();
        while (!done() && t.ElapsedMilliseconds < 15000) { Engine.Frame(); Thread.Sleep(2); }
        Assert.True(done(), "timed out");
    }
    /// <summary>
    /// Sends the text and runs one frame before polling Busy. It then waits until the assistant is
    /// idle and returns the last chat item's text, which is the reply only if nothing else was
    /// added after it.
    /// </summary>
    static string Ask(string text)
    {
        Ai.Send(text);
        Engine.Frame();
        Until(() => !Ai.Busy);
        return Ai.Items.Last().Text;
    }
    static PlayerHealth Me => PlayerAvatar.instance.playerHealth;

    /// <summary>
    /// The question is typed into the F2 overlay and sent with Return. The server echoes it under
    /// the persona name and style and cites a help page. The think item must give its length: "what
    /// does the review permission mode do" is 39 characters.
    /// </summary>
    [Fact]
    public void M1_ChatFromTheOverlayShowsTheReplyThinkingAndStats()
    {
        Ai.S.Effort = "high";
        Tap(KeyCode.F2);
        Seconds(0.3f);
        Gui.Type("what does the review permission mode do");
        Engine.Frame();
        Gui.Key(KeyCode.Return);
        Engine.Frame();
        Until(() => !Ai.Busy);
        var reply = Ai.Items.Last();
        Assert.Equal("小助手 (lively and playful): you said \"what does the review permission mode do\"; see \"AI assistant permission modes\"", reply.Text);
        Assert.True(reply.OutTokens > 0 && reply.InTokens > 0);
        Assert.Contains("The player wrote 39 characters", Ai.Items.Single(i => i.Role == "think").Detail);
        // Two frames let the overlay draw the reply and its stats line, which the test finds by
        // its "输出 " label.
        Engine.Frames(2);
        Assert.True(Shows("you said") && Shows("输出 "));
    }

    /// <summary>
    /// One heal goes through the three permission modes. In mode 0 it runs at once. In mode 1
    /// health stays 40 until Z approves the call. In mode 2 no tools are offered, so the server
    /// only echoes the text and health is left alone.
    /// </summary>
    [Fact]
    public void M2_ToolCallsRunInFullModeWaitForZInReviewAndAreNotOfferedInChatOnly()
    {
        Me.health = 40;
        Assert.Equal("Done: ok: healed local player to full", Ask("heal target=me"));
        Assert.Equal(100, Me.health);
        // Only the prefix is checked, because the reply ends with the spawn position.
        Assert.StartsWith("Done: ok: spawned 1 token box(es) rarity 2 at", Ask("spawn kind=token name=\"2 rare token box\" count=1 destination=me"));

        Ai.S.Perm = 1;
        Me.health = 40;
        Ai.Send("heal target=me");
        Until(() => Ai.ApprovalPending);
        Assert.Equal(40, Me.health);
        Tap(KeyCode.Z);
        Until(() => !Ai.Busy);
        Assert.Equal(100, Me.health);

        Ai.S.Perm = 2;
        Me.health = 40;
        Assert.Contains("you said \"heal target=me\"", Ask("heal target=me"));
        Assert.Equal(40, Me.health);
    }

    /// <summary>
    /// The empty key is reported straight after the click, with no wait. Once a key is set the
    /// server is reached, and the fetched model list must be stored in ordinal order.
    /// </summary>
    [Fact]
    public void M3_ProviderPageTestsTheConnectionAndFetchesTheModelList()
    {
        Ai.Prov("deepseek").Key = "";
        Tap(KeyCode.F6);
        Click("AI");
        Click("接口配置");
        Click("测试连接 / 测延迟");
        Assert.True(Shows("还没有填 API 密钥"));
        Ai.Prov("deepseek").Key = "sk-test";
        Click("测试连接 / 测延迟");
        Until(() => Shows("连接正常"));
        Click("获取模型列表");
        Until(() => Shows("获取到 3 个模型"));
        Assert.Equal(AiServer.Models.OrderBy(m => m, StringComparer.Ordinal), Ai.Prov("deepseek").Models);
        // The constructor never set a Url for custom-openai, so switching to it gives the
        // empty-address message even though a key is set.
        Ai.S.Chat.Prov = "custom-openai";
        Ai.Prov("custom-openai").Key = "sk-test";
        Click("测试连接 / 测延迟");
        Until(() => Shows("接口地址是空的"));
    }

    [Fact]
    public void M4_HoldVSpeakAndTheTranscriptIsSent()
    {
        InputFeed.Press(KeyCode.V);
        Engine.Frames(2);
        Assert.True(AiVoice.Capturing);
        StandIn.Voice.Say("hello there");
        Seconds(0.6f);
        InputFeed.Release(KeyCode.V);
        Engine.Frame();
        Until(() => Ai.Items.Any(i => i.Role == "ai"));
        Assert.Equal("hello there", Ai.Items.First(i => i.Role == "user").Text);
    }

    [Fact]
    public void M5_TheReplyIsSpokenIntoTheVoiceStream()
    {
        Ai.Prov("minimax-tts").Url = _srv.Url + "/v1"; Ai.Prov("minimax-tts").Key = "sk-test";
        Ai.S.Tts = new AiRoleCfg { Prov = "minimax-tts", Model = "m", Voice = "v" };   // no stream: spoken in pieces, cut at spaces
        Ai.S.TtsOn = true;
        string reply = Ask("hi, can you hear what I just told you");
        // Heard() must equal the whole reply, so every spoken piece has to reach the voice stream,
        // and in order.
        Until(() => StandIn.Voice.Heard() == reply);
    }

    [Fact]
    public void M5_SpeechStreamedOverChatIsSpokenToo()
    {
        Ai.Prov("mimo-tts").Url = _srv.Url + "/v1"; Ai.Prov("mimo-tts").Key = "sk-test";
        Ai.S.Tts = new AiRoleCfg { Prov = "mimo-tts" };   // pcm16 in server-sent events (AiSseSink)
        Ai.S.TtsOn = true;
        string reply = Ask("hi");
        Until(() => StandIn.Voice.Heard() == reply);
    }

    // each provider kind's speech format, both ways: whole clips (the test buttons) and what the mic heard
    [Theory]
    [InlineData("mimo-tts", "mimo-stt")]
    [InlineData("minimax-tts", "minimax-stt")]
    [InlineData("deepseek-tts", "deepseek-stt")]
    [InlineData("openai-tts", "openai-stt")]
    public void SpeechFormatsOfEachProviderKind(string tts, string stt)
    {
        // The speaking and listening providers of each kind are both aimed at the server. TTS is
        // checked by having the server transcribe the returned PCM at its reported rate. STT is
        // checked by sending a WAV of speech the server itself made.
        foreach (var p in new[] { tts, stt }) { Ai.Prov(p).Url = _srv.Url + "/v1"; Ai.Prov(p).Key = "sk-test"; }
        Ai.S.Tts = new AiRoleCfg { Prov = tts, Model = "m", Voice = "v" };
        Ai.S.Stt = new AiRoleCfg { Prov = stt, Model = "m" };
        var spoken = new AiAudioRes();
        Plugin.Instance.StartCoroutine(AiNet.Tts(spoken, "good day"));
        Until(() => spoken.Done);
        Assert.Equal("good day", AiServer.Hear(spoken.Pcm, spoken.Rate));
        var heard = new AiAudioRes();
        // The same 16000 Hz rate goes to Speech and to MakeWav, so the WAV header matches its
        // samples.
        Plugin.Instance.StartCoroutine(AiNet.Stt(heard, AiAudio.MakeWav(AiServer.Speech("hello you", 16000), 16000)));
        Until(() => heard.Done);
        Assert.Equal("hello you", heard.Text);
    }

    /// <summary>
    /// With Style "custom", the CustomStyle text stands where the style name goes, after the
    /// persona name.
    /// </summary>
    [Fact]
    public void M6_PersonaShapesTheReplyAndTheAvatarIsChosen()
    {
        Ai.S.Name = "阿福";
        Ai.S.Style = "custom";
        Ai.S.CustomStyle = "talk like a pirate";
        Assert.StartsWith("阿福 (talk like a pirate): ", Ask("hi"));
        var png = new byte[24];   // a 32×32 PNG header is all the stand-in texture reads
        new byte[] { 0x89, (byte)'P', (byte)'N', (byte)'G' }.CopyTo(png, 0);
        // A PNG keeps width and height as big-endian 32-bit numbers at bytes 16–19 and 20–23.
        // Setting only the low bytes 19 and 23 to 32 gives 32×32.
        png[19] = 32; png[23] = 32;
        File.WriteAllBytes(Path.Combine(AiArt.AvatarDir, "mine.png"), png);
        // Waits past two seconds before counting, so the new file in AvatarDir is picked up as a
        // second avatar.
        Seconds(2.1f);
        Assert.Equal(2, AiArt.Count());
        // Index 0 is an avatar 64 wide, not the written file. Index 1 selects the 32-wide file.
        Assert.Equal(64, AiArt.Avatar().width);
        Ai.S.AvatarIndex = 1;
        Assert.Equal(32, AiArt.Avatar().width);
    }

    /// <summary>
    /// Memory and history are kept under Ai.Root/saves/&lt;save name&gt;. Switching saves empties
    /// both in memory, and switching back reloads the fact. Clearing rewrites the files, with
    /// history becoming an empty JSON array. Deleting the save removes its folder.
    /// </summary>
    [Fact]
    public void M7_MemoryAndHistoryAreKeptPerSaveAndCleared()
    {
        Ai.S.Chat.Prov = "deepseek-anth";   // the Anthropic format, same key group
        Ai.Prov("deepseek-anth").Url = _srv.Url;
        Ai.Prov("deepseek-anth").Key = "sk-test";
        Ask("remember fact=\"likes cats\"");
        var sm = StatsManager.instance;
        string save = sm.saveFileCurrent, dir = Path.Combine(Ai.Root, "saves", save);
        Assert.Contains("likes cats", File.ReadAllText(Path.Combine(dir, "memory.json")));
        sm.saveFileCurrent = "SAVE_OTHER";
        Engine.Frames(2);
        Assert.Empty(Ai.Mem.Facts);
        Assert.Empty(Ai.Items);
        sm.saveFileCurrent = save;
        Engine.Frames(2);
        Assert.Equal(new[] { "likes cats" }, Ai.Mem.Facts);
        Ai.ClearMemory();
        Ai.ClearChat();
        Assert.DoesNotContain("likes cats", File.ReadAllText(Path.Combine(dir, "memory.json")));
        Assert.Equal("[]", File.ReadAllText(Path.Combine(dir, "history.json")));
        // Another save is made current before the delete, and the folder must be gone after the
        // frames that follow.
        sm.saveFileCurrent = "SAVE_OTHER";
        Engine.Frames(2);
        sm.SaveFileDelete(save);
        Engine.Frames(2);
        Assert.False(Directory.Exists(dir));
    }

    /// <summary>
    /// Classify works on a finished response. With status 0, the network message alone picks
    /// Timeout or Network. Quota or balance wording in the body turns a 429 or 400 into Balance,
    /// while a plain 429 is RateLimit. A 400 is Model when the message names the model and
    /// BadRequest otherwise. A non-JSON 503 is Server.
    /// </summary>
    [Theory]
    [InlineData("The operation has timed out", 0, "", "Timeout")]
    [InlineData("Cannot connect to destination host", 0, "", "Network")]
    [InlineData("", 200, "{}", "None")]
    [InlineData("", 402, "{}", "Balance")]
    [InlineData("", 429, "{\"error\":{\"message\":\"You exceeded your current quota\",\"code\":\"insufficient_quota\"}}", "Balance")]
    [InlineData("", 429, "{\"error\":{\"message\":\"Rate limit reached\"}}", "RateLimit")]
    [InlineData("", 400, "{\"error\":{\"message\":\"账户余额不足\"}}", "Balance")]
    [InlineData("", 401, "{}", "Auth")]
    [InlineData("", 400, "{\"error\":{\"message\":\"The model does not exist\"}}", "Model")]
    [InlineData("", 403, "{}", "Forbidden")]
    [InlineData("", 503, "<html>down</html>", "Server")]
    [InlineData("", 400, "{\"error\":\"bad\"}", "BadRequest")]
    public void ErrorsAreClassified(string net, int code, string body, string want)
    {
        Assert.Equal(want, AiHttp.Classify(new AiHttpRes { Done = true, NetError = net, Code = code, Text = body }, out _).ToString());
    }

    // Ai.ExecCall, the gate every tool call passes
    static string Exec(string tool, string args, Action whileWaiting = null)
    {
        // Runs the private ExecCall coroutine by reflection with a fresh AiBox. It runs two frames
        // so a pending approval exists before whileWaiting acts, then waits until nothing is
        // pending and reads box.V after two more frames.
        var box = new AiBox();
        var call = new AiCall { Id = "c", Name = tool, Args = Newtonsoft.Json.Linq.JObject.Parse(args) };
        var run = (IEnumerator)typeof(Ai).GetMethod("ExecCall", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { call, box });
        Plugin.Instance.StartCoroutine(run);
        Engine.Frames(2);
        whileWaiting?.Invoke();
        Until(() => Ai.Pending == null);
        Engine.Frames(2);
        return box.V;
    }

    /// <summary>
    /// The private _doneTurn set is cleared first, since a repeated heal in the same turn comes
    /// back ALREADY DONE, as the last call shows. Health stays 40 until mode 0, and the act items
    /// logged are expected as three failures followed by one success.
    /// </summary>
    [Fact]
    public void PermissionGates()
    {
        ((System.Collections.Generic.HashSet<string>)typeof(Ai).GetField("_doneTurn", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
        Me.health = 40;
        Ai.S.Perm = 2;
        Assert.StartsWith("DENIED", Exec("heal", "{\"target\":\"me\"}"));
        Assert.DoesNotMatch("^(DENIED|ERROR)", Exec("list_players", "{}"));
        Ai.S.Perm = 1;
        Assert.StartsWith("REJECTED", Exec("heal", "{\"target\":\"me\"}", () => { Assert.True(Ai.ApprovalPending); Tap(KeyCode.X); }));
        // Moving Born back by 91 s makes the pending request older than its wait limit, so it ends
        // as TIMEOUT without Z or X.
        Assert.StartsWith("TIMEOUT", Exec("heal", "{\"target\":\"me\"}", () => Ai.Pending.Born -= 91f));
        Assert.Equal(40, Me.health);
        Ai.S.Perm = 0;
        Assert.StartsWith("ok", Exec("heal", "{\"target\":\"me\"}"));
        Assert.StartsWith("ALREADY DONE", Exec("heal", "{\"target\":\"me\"}"));
        Assert.Equal(new[] { false, false, false, true }, Ai.Items.Where(i => i.Role == "act").Select(i => i.Ok));
    }

    /// <summary>
    /// 16 items of about 1000 characters overflow the context. The server's summary echoes the
    /// compressed lines, starting with item 9, an odd index and so an "ai" line labelled AI.
    /// CtxStart 10 marks where the kept history begins. With BigCtx on, a fresh memory keeps
    /// CtxStart at 0.
    /// </summary>
    [Fact]
    public void LongHistoryIsCompressedIntoMemory()
    {
        for (int i = 0; i < 16; i++) Ai.Add(i % 2 == 0 ? "user" : "ai", i + new string('x', 1000));
        Ask("hi");
        Assert.StartsWith("you said \"AI: 9xxx", Ai.Mem.Summary);
        Assert.Equal(10, Ai.Mem.CtxStart);
        Assert.Contains(Ai.Items, i => i.Text == "对话太长，已自动压缩成记忆");
        Ai.Mem = new AiMemory();
        Ai.S.Chat.BigCtx = true;
        Ask("hi");
        Assert.Equal(0, Ai.Mem.CtxStart);
    }
}
