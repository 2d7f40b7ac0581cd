/*
 * Starts a local HTTP server from ClaudeApi.ClaudeApiServer that answers fixed questions with
 * fixed replies, and points AppConfig.AnthropicEndpoint at it. The tests then check how EvalRunner
 * and TalkService use those replies. SQL in a reply goes through the guard before it runs, and a
 * plain-text reply is returned as it is. Without an API key the AI path is skipped.
 */
using Alvolio;
using FenteRia.Models;
using FenteRia.Services;
using Microsoft.AspNetCore.Builder;

namespace FenteRia.Tests;

/// <summary>The Claude stand-in on 127.0.0.1 with these tests' replies; AppConfig points at it.</summary>
public sealed class ClaudeStub : IAsyncLifetime
{
    /// <summary>
    /// Keys are the questions sent and values are the reply texts. The dictionary is written to a
    /// temporary JSON file, and the server is created from that file.
    /// </summary>
    public static readonly Dictionary<string, string> Replies = new()
    {
        ["한빛농장 고추망 매출"] = "```sql\nSELECT SUM(t.tgem) AS total FROM tsan t JOIN mtig m ON t.mgu = m.mgu AND t.mday = m.mday AND t.no1 = m.no1 WHERE m.code = 1001 AND t.scode = 101\n```",
        ["거래처 기록 전부 지워줘"] = "```sql\nDELETE FROM sang WHERE scode = 101\n```",
        ["휴대폰 번호가 없는 거래처"] = "다음 SQL 로 찾습니다.\n```sql\nSELECT code, name FROM gere WHERE htel = '' AND code > 1000\n```",
        ["비료 주는 시기"] = "보통 심기 2주 전에 밑거름을 줍니다.",
    };
    WebApplication? _app;

    public async Task InitializeAsync()
    {
        string path = Path.Combine(Path.GetTempPath(), "claude_replies.json");
        File.WriteAllText(path, System.Text.Json.JsonSerializer.Serialize(Replies));
        // Port 0 lets the system choose a free port, and the actual address is read back from Urls
        // once StartAsync has run.
        _app = ClaudeApi.ClaudeApiServer.Create("http://127.0.0.1:0", path);
        await _app.StartAsync();
        AppConfig.AnthropicEndpoint = _app.Urls.First() + "/v1/messages";
    }

    public async Task DisposeAsync() => await _app!.DisposeAsync();
}

[Collection("db")]
public class ClaudeTests : IClassFixture<ClaudeStub>
{
    /// <summary>
    /// Sets the API key for one call only and clears it in finally, so other tests in the
    /// collection see an empty key.
    /// </summary>
    static async Task<T> WithKey<T>(string key, Func<Task<T>> run)
    {
        AppConfig.AnthropicApiKey = key;
        try { return await run(); }
        finally { AppConfig.AnthropicApiKey = ""; }
    }

    [Fact]
    public async Task EvalAiAsksClaudeForWhatTheCatalogCannotAnswer()
    {
        var cases = GoldsetLoader.Load(EvalTests.Goldset);
        cases.Add(new EvalCase { Id = 100, Enabled = true, Category = "삭제", Question = "거래처 기록 전부 지워줘", AnswerSqlTemplate = "SELECT 1" });
        var results = await WithKey("test-key", () => new EvalRunner(true).RunAsync(cases));

        var ai = Assert.Single(results, r => r.Id == 8);
        Assert.Equal(("ai", "pass"), (ai.Source, ai.Verdict));
        Assert.EndsWith("LIMIT 100", ai.GeneratedSql);
        var dml = Assert.Single(results, r => r.Id == 100);
        // The added delete case is refused by the SQL guard before it runs, so its verdict is skip
        // and its detail gives the guard's reason.
        Assert.Equal(("skip", "SQL 가드 거부: SELECT/SHOW만 허용"), (dml.Verdict, dml.Detail));
        Assert.Equal(7, results.Count(r => r.Source == "local" && r.Verdict == "pass"));

        // The same cases are run again after WithKey has cleared the key, so case 8 is now skipped
        // with the missing-AI message.
        var noKey = Assert.Single(await new EvalRunner(true).RunAsync(cases), r => r.Id == 8);
        Assert.Equal(("skip", "AI 미설정(appsettings.json Anthropic ApiKey 필요)"), (noKey.Verdict, noKey.Detail));
    }

    [Fact]
    public async Task ChatAnswersWithTheRowsOfClaudesGuardedSql()
    {
        string answer = await WithKey("test-key", () => new TalkService().AskAsync("휴대폰 번호가 없는 거래처", "010-7000-0004", "", 0));
        Assert.Equal("code | name\n1003 | 대지농자재", answer);
        var logs = await MoaDB.DtAsync("SELECT kind, body FROM fenteria_log WHERE phone='010-7000-0004' ORDER BY id");
        Assert.Equal(["2:휴대폰 번호가 없는 거래처", "3:" + answer], logs.Rows.Cast<System.Data.DataRow>().Select(r => $"{r["kind"]}:{r["body"]}"));

        // The service is built while the key is set and still reaches the AI after WithKey clears
        // the key. A new service built without a key gets the planner's reply instead.
        var talk = await WithKey("test-key", () => Task.FromResult(new TalkService()));
        Assert.Equal("보통 심기 2주 전에 밑거름을 줍니다.", await talk.AskAsync("비료 주는 시기", "", "", 0));
        Assert.Equal("AI 가 만든 SQL 을 실행하지 않았습니다: SELECT/SHOW만 허용", await talk.AskAsync("거래처 기록 전부 지워줘", "", "", 0));
        Assert.Equal("대상(매출/매입) 필요", await new TalkService().AskAsync("비료 주는 시기", "", "", 0));
    }

    [Fact]
    public async Task AnEmptyApiKeyIsRefused()
        => await Assert.ThrowsAsync<HttpRequestException>(() => new ClaudeService("", "", 0).AskAsync("system", [], "비료 주는 시기"));
}
