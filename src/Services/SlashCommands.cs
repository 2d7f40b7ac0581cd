/*
 * Answers slash-prefixed chat input directly, without the language model. DispatchAsync splits the
 * input into a command name and argument text, looks the name up in a fixed registry, and awaits
 * that entry's handler with the arguments plus the caller's phone and gcode. Help input lists
 * every registry entry instead. The returned record tells the caller whether the input was
 * consumed and whether to log it.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace FenteRia.Services;

/// <summary>/ 커맨드 처리 결과</summary>
public sealed record SlashResult(bool Handled, string Text, bool LogToDb = false);

/// <summary>
/// 챗봇 오른쪽 패널 사용자 명령 — LLM 우회, 직접 답변
///
/// 사용법: /명령 [인수]
/// /?  도움말
/// 전역: /상품 /재고 /가격
/// 전화 필요: /주문 /미수 /운송장 /입금 /품목 /단가 /거래내역 /최근거래 /상담
/// </summary>
public static class SlashCommands
{
    /// <summary>
    /// Each handler takes (args, phone, gcode) and ignores the values it does not use; LogToDb is
    /// copied into the result.
    /// </summary>
    private sealed record CommandDef(
        string Name,
        string Desc,
        System.Func<string, string, long, Task<string>> Handler,
        bool LogToDb);

    /// <summary>
    /// Help output lists entries in this order. Names must stay distinct, because lookup takes the
    /// first case-insensitive match.
    /// </summary>
    private static readonly List<CommandDef> _registry = new()
    {
        new("/상품",    "상품 검색 — /상품 [상품명]",               (args, _, _)      => TalkTools.GetProductInfoAsync(args),           true),
        new("/재고",    "재고 조회 — /재고 [상품명]",               (args, _, _)      => TalkTools.GetStockAsync(args),                  true),
        new("/가격",    "판매 단가 — /가격 [상품명]",               (args, _, _)      => TalkTools.GetPriceAsync(args),                  true),
        new("/주문",    "최근 주문 내역 (통화 선택 필요)",           (_, phone, _)     => TalkTools.GetRecentOrdersAsync(phone),          true),
        new("/미수",    "미수 잔액 (통화 선택 필요)",               (_, _, gcode)     => TalkTools.GetMisuAsync(gcode),                  true),
        new("/운송장",  "운송장 번호 — /운송장 [주문번호] (생략 시 통화 기준)", (args, phone, _)  => TalkTools.GetTrackingAsync(phone, args),    true),
        new("/입금",    "입금 현황 (통화 선택 필요)",               (_, phone, _)     => TalkTools.GetPaymentStatusAsync(phone),         true),
        new("/품목",    "주문 품목 — /품목 [주문번호] (생략 시 최근 주문)", (args, phone, _) => TalkTools.GetOrderItemsAsync(phone, args), true),
        new("/단가",    "거래처 약정 단가 — /단가 [상품명] (통화 거래처 기준)", (args, _, gcode) => TalkTools.GetCustomerPriceAsync(gcode, args), true),
        new("/거래내역", "최근 3개월 거래 내역 (통화 거래처 기준)",     (_, _, gcode)     => TalkTools.GetTradeHistoryAsync(gcode, "", ""),  true),
        new("/최근거래", "마지막 거래일·미수 (통화 거래처 기준)",       (_, _, gcode)     => TalkTools.GetLastTradeAsync(gcode),             true),
        new("/상담",    "이전 상담 이력 (통화 선택 필요)",           (_, phone, _)     => TalkTools.GetConsultHistoryAsync(phone),        true),
        new("/서비스",  "미처리 서비스 — /서비스 [검색어] (gu=1 미처리, 오래된 순)", (args, _, _) => TalkTools.GetUnresolvedServiceAsync(args), true),
        new("/거래처",  "거래처 검색 — /거래처 [이름/전화] (전화 없이 대상 선택)", (args, _, _) => TalkTools.GetCustomerSearchAsync(args), true),
        new("/분석",    "문장 토큰 분해 미리보기 — /분석 [문장] (SQL 실행 없음)", (args, _, _) => Task.FromResult(
            string.IsNullOrEmpty(args) ? "사용법: /분석 [문장]\n예: /분석 지난달 거래처별 매출 100만원 이상 보여줘" : "(내부 오류)"), false),
    };

    /// <summary>
    /// 슬래시 명령 디스패처
    /// </summary>
    public static async Task<SlashResult> DispatchAsync(string input, string phone, long gcode)
    {
        // The slash check runs before trimming, so input with leading whitespace is reported as
        // not handled.
        if (string.IsNullOrEmpty(input) || !input.StartsWith('/'))
            return new SlashResult(Handled: false, Text: "");

        string raw = input.Trim();
        string lower = raw.ToLowerInvariant();

        // Help aliases are matched against the whole lowercased input, so "/? x" is not help; it
        // falls through to lookup and comes back as unknown.
        if (lower is "/?" or "/도움" or "/help")
        {
            var sb = new StringBuilder("사용 가능한 명령:\n");
            foreach (var c in _registry)
                sb.AppendLine($"  {c.Name}  -  {c.Desc}");
            sb.Append("  /?  -  이 도움말 표시 (/도움, /help 동일)");
            return new SlashResult(Handled: true, Text: sb.ToString());
        }

        // Only the first space separates name from arguments: "/상품  사과 배" gives the name /상품 and
        // the args "사과 배" after trimming.
        int space = raw.IndexOf(' ');
        string cmdName = space < 0 ? raw : raw[..space];
        string args    = space < 0 ? "" : raw[(space + 1)..].Trim();

        var def = _registry.FirstOrDefault(c => c.Name.Equals(cmdName, System.StringComparison.OrdinalIgnoreCase));
        if (def is null)
        {
            // Unknown names still count as handled, so the input is not passed on, and they are
            // not marked for logging.
            return new SlashResult(
                Handled: true,
                Text: $"알 수 없는 명령: {cmdName}\n/? 로 사용 가능한 명령 목록을 확인하세요.");
        }

        string text = await def.Handler(args, phone, gcode);
        return new SlashResult(Handled: true, Text: text, LogToDb: def.LogToDb);
    }
}
