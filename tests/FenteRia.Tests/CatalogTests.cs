/*
 * Runs free-text questions through QuestionMatcher and then TalkTools.ExecuteAsync against the
 * seeded database. It checks which catalog tool each question picks and which arguments are pulled
 * out of it. It also checks how a tool answers when the caller's phone or customer code is
 * missing.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class CatalogTests
{
    /// <summary>
    /// Matches the question, then runs the matched tool with the same phone and customer code. A
    /// question the catalog does not match yields null instead of an answer.
    /// </summary>
    static async Task<string?> Ask(string input, string phone = "", long gcode = 0)
    {
        var match = QuestionMatcher.Match(input, phone, gcode);
        return match == null ? null : await TalkTools.ExecuteAsync(match, phone, gcode);
    }

    [Fact]
    public async Task CatalogQuestionsAnswerFromTheSeed()
    {
        Assert.Contains("벌교창고: 500 장", await Ask("고추망 재고 있어요?"));
        string? status = await Ask("주문 상태 어떻게 돼요", "010-1111-2222");
        // Only the text before the second order's entry is compared, so the first line must show
        // today's date at 09:30:00 no matter what follows.
        Assert.Equal("주문 상태:\n- [5000000001] " + DateTime.Today.ToString("yyyy-MM-dd") + " 09:30:00 김철수 : 배송준비중", status!.Split("\n- [5000000004]")[0]);
        Assert.StartsWith("평일 오후 2시 이전", await Ask("배송 며칠 걸려요?"));
        Assert.Null(await Ask("오늘 날씨 좋네요"));
        Assert.Equal("해당 주문을 찾을 수 없습니다.", await TalkTools.GetOrderStatusAsync("", @"5000000001\"));
    }

    [Fact]
    public void MatchTakesTheBestScoreAndExtractsArguments()
    {
        var m = QuestionMatcher.Match("지난달 주문 내역", "", 0)!;
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1).AddMonths(-1);
        Assert.Equal(("get_order_history", first.ToString("yyyyMMdd")), (m.Tool, m.FromDate));
        Assert.Equal("get_recent_orders", QuestionMatcher.Match("최근 주문 내역", "", 0)!.Tool);
        Assert.Equal(("get_tracking", "5000000004"), (QuestionMatcher.Match("5000000004 운송장 번호", "", 0)!.Tool, QuestionMatcher.Match("5000000004 운송장 번호", "", 0)!.XKey));
        Assert.Equal("하우스파이프 25mm", QuestionMatcher.Match("하우스파이프 25mm 10 가격 알려줘?", "", 0)!.ProductName);
        Assert.Equal("bank_account", QuestionMatcher.Match("입금 계좌 번호", "", 0)!.FaqKey);
    }

    [Fact]
    public async Task ToolsNeedTheirCallerArguments()
    {
        Assert.StartsWith("거래처 코드를 확인할 수 없습니다.", await Ask("미수 잔액 얼마예요"));
        Assert.Equal("전화번호를 확인할 수 없습니다.", await Ask("최근 주문 내역"));
        Assert.Contains("공급가 200,000원 / 현재 미수 450,000원", await Ask("마지막 거래 언제예요", "", 1001));
    }
}
