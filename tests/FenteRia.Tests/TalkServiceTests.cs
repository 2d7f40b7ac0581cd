/*
 * Drives TalkService.AskAsync end to end on the seeded database. It covers slash commands, the /분석
 * preview, free questions answered by running their QueryPlanner plan, the masked query log and
 * the daily briefing. Each test uses its own phone number so that its fenteria_log rows can be
 * read back on their own.
 */
using Alvolio;
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class TalkServiceTests
{
    static Task<string> Ask(string input, string phone = "", string name = "", long gcode = 0) => new TalkService().AskAsync(input, phone, name, gcode);

    /// <summary>
    /// Reads the phone's log rows in insert order as kind:body. In these tests kind 2 holds the
    /// question and kind 3 the answer.
    /// </summary>
    static async Task<List<string>> LogBodies(string phone)
        => (await MoaDB.DtAsync("SELECT kind, body FROM fenteria_log WHERE phone=@p ORDER BY id", ("@p", phone)))
            .Rows.Cast<System.Data.DataRow>().Select(r => $"{r["kind"]}:{r["body"]}").ToList();

    [Fact]
    public async Task SlashCommandIsAnsweredAndLogged()
    {
        string answer = await Ask("/재고 고추망", "010-7000-0001", "테스트", 0);
        Assert.Contains("벌교창고: 500 장", answer);
        Assert.Equal(["2:/재고 고추망", "3:" + answer], await LogBodies("010-7000-0001"));
    }

    [Fact]
    public async Task AnalysePreviewsTokensAndPlanWithoutRunningSql()
    {
        // Comparing the count before and after shows that the analysis preview adds no query-log
        // row, and the check below shows it adds no fenteria_log row either.
        int before = Convert.ToInt32(await MoaDB.ScalarAsync("SELECT COUNT(*) FROM fenteria_qlog"));
        string text = await Ask("/분석 지난달 거래처별 매출 상위 5개", "010-7000-0002");
        Assert.Contains("- 지난달 [기간] last_month", text);
        Assert.Contains("- 5개 [개수] count = 5", text);
        Assert.EndsWith("계획: 거래처별 / 기간 지난달 (" + QueryPlanner.ResolvePeriod("last_month", null).FromYmd + "~"
            + QueryPlanner.ResolvePeriod("last_month", null).ToYmd + ") / 한도 5 (SQL 실행 안 함)", text);
        Assert.StartsWith("사용법: /분석 [문장]", await Ask("/분석", "010-7000-0002"));
        Assert.Equal(before, Convert.ToInt32(await MoaDB.ScalarAsync("SELECT COUNT(*) FROM fenteria_qlog")));
        Assert.Empty(await LogBodies("010-7000-0002"));
    }

    [Theory]
    [InlineData("이번달 매출 상위 3개", "[이번달] 순위\n- {d0} 한빛농장 200,000원\n- {d0} 푸른들영농 100,000원")]
    [InlineData("이번달 매출 수량 많은 순 상위 2개", "[이번달] 순위\n- {d0} 한빛농장 1,002개\n- {d0} 푸른들영농 4개")]
    [InlineData("한빛농장 이번달 매출", "[이번달 · 한빛농장] 거래처 명세서\n- {d0} 고추망 납품 200,000원\n  · 고추망 50x80 x 1,000 = 140,000원\n  · 하우스파이프 25mm x 6m x 2 = 60,000원")]
    [InlineData("올해 월별 매출", "- {month}: 300,000원 (2건)")]
    [InlineData("재고 100개 이상", "[전체] 재고\n- 고추망 50x80: 700\n- 분수호스 50m: 120")]
    [InlineData("재고 부족 상품", "[전체] 재고 부족\n- 하우스파이프 25mm x 6m: 재고 30 / 기준 50 (부족 20)\n- 멀칭비닐 0.02x120: 재고 0 / 기준 10 (부족 10)")]
    [InlineData("미수금 많은 거래처", "[전체] 미수 잔액\n- 한빛농장 (1001) 450,000원\n- 대지농자재 (1003) 88,000원")]
    [InlineData("이번달 이익", "[이번달] 이익\n매출 300,000원 - 원가 238,000원 = 이익 62,000원 (이익률 20.7%, 3건)")]
    [InlineData("이번주 주문 건수", "[이번주] 주문 건수\n3건")]
    [InlineData("쿠팡 매출", "아직 단순 전표 랭킹만 지원 (집계·조건 조회는 다음 단계)")]
    public async Task FreeQuestionsRunTheirPlan(string question, string expected)
    {
        // Expected texts use {d0} and {month} for today's date and month because the answers carry
        // today's date. EndsWith ignores any text that comes before the checked part.
        expected = expected.Replace("{d0}", DateTime.Today.ToString("yyyy-MM-dd")).Replace("{month}", DateTime.Today.ToString("yyyy-MM"));
        Assert.EndsWith(expected, await Ask(question));
    }

    [Fact]
    public async Task FreeQuestionWritesAMaskedQueryLog()
    {
        // The question names the customer, yet the stored question, the pattern and the JSONL line
        // keep only the {거래처} placeholder. The file must not contain the name anywhere.
        string answer = await Ask("한빛농장 미수", "010-7000-0003", "한빛농장", 1001);
        Assert.Equal("[전체 · 한빛농장] 미수 잔액\n- 한빛농장 (1001) 450,000원", answer);
        var row = (await MoaDB.DtAsync("SELECT question, pattern, handler, ok, target FROM fenteria_qlog WHERE phone=@p", ("@p", "010-7000-0003"))).Rows[0];
        Assert.Equal(("{거래처} 미수", "{거래처} 미수", "plan:미수 잔액", "거래처"), ((string)row["question"], (string)row["pattern"], (string)row["handler"], (string)row["target"]));
        string file = Path.Combine(AppContext.BaseDirectory, "talk_log", $"qlog_{DateTime.Now:yyyy-MM-dd}.jsonl");
        Assert.Contains(File.ReadAllLines(file), l => l.Contains("\"q\":\"{거래처} 미수\"") && l.Contains("\"fn\":\"plan:미수 잔액\""));
        Assert.DoesNotContain(File.ReadAllLines(file), l => l.Contains("한빛농장"));
        Assert.Equal(["2:한빛농장 미수", "3:" + answer], await LogBodies("010-7000-0003"));
    }

    [Fact]
    public async Task BriefingCountsTodaysWork()
    {
        // The briefing counts today's orders, the orders not yet packed, the orders without an
        // invoice (listing each key) and the open service items.
        Assert.Equal($"[브리핑] {DateTime.Now:yyyy-MM-dd}\n- 오늘 주문: 3건\n- 포장 전 주문: 2건\n- 송장 미발행: 1건 (5000000001)\n- 미처리 서비스: 1건",
            await BriefingService.BuildAsync());
    }
}
