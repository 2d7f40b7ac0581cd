using System.Data;
using System.Text;
using Alvolio;

namespace FenteRia.Services;

/// <summary>
/// 채팅 입력 한 줄 처리 — /분석 미리보기, / 명령, 카탈로그 질문, 자유질의(토큰→계획→실행),
/// Claude 답변(SqlGuard 통과 SQL만 실행), 상담 로그와 질의 로그.
/// </summary>
public sealed class TalkService
{
    /// <summary>
    /// Key, model and token limit are read once, here; later AppConfig changes do not reach this
    /// instance.
    /// </summary>
    private readonly ClaudeService _claude = new(AppConfig.AnthropicApiKey, AppConfig.AnthropicModel, AppConfig.AnthropicMaxTokens);
    private readonly UpdateService _update = new();
    /// <summary>
    /// Only successful Claude replies are added, and always as a user/assistant pair.
    /// </summary>
    private readonly List<(string role, string content)> _history = new();
    /// <summary>
    /// Session id has second precision; instances created in the same second share it.
    /// </summary>
    private readonly string _sess = DateTime.Now.ToString("yyyyMMddHHmmss");

    public async Task<string> AskAsync(string input, string phone, string name, long gcode)
    {
        // A null input is treated as empty.
        input = (input ?? "").Trim();
        // 1. /분석 <문장>: 토큰과 계획만 보여주고 SQL 은 실행하지 않는다.
        if (input.StartsWith("/분석 ")) return Preview(input["/분석 ".Length..].Trim());

        // 2. 그 밖의 / 명령
        if (input.StartsWith('/'))
        {
            // Each slash command decides whether it goes into the chat log.
            var slash = await SlashCommands.DispatchAsync(input, phone, gcode);
            if (slash.LogToDb) await LogChatAsync(phone, name, gcode, input, slash.Text);
            return slash.Text;
        }

        // Tokens and resolved entities are computed even for catalog matches, because the query
        // log at the end needs them.
        var tokens = TokenClassifier.Classify(input);
        var resolves = await EntityResolver.ResolveAsync(tokens);
        var hit = resolves.FirstOrDefault()?.Hits.FirstOrDefault();
        // A "부분" grade hit is dropped, so it never becomes the plan target or the logged kind.
        if (hit?.Grade == "부분") hit = null;
        string answer, handler;
        bool ok = true;

        // 3. 카탈로그 질문
        var match = QuestionMatcher.Match(input, phone, gcode);
        // A catalog match wins before any plan or Claude call.
        if (match != null)
        {
            answer = await TalkTools.ExecuteAsync(match, phone, gcode);
            handler = match.IsFaq ? "faq:" + match.FaqKey : "tool:" + match.Tool;
            await LogChatAsync(phone, name, gcode, input, answer);
        }
        else
        {
            // 4. 자유질의 — 계획이 가리키는 QueryExecutor 하나를 실행
            var plan = QueryPlanner.Build(tokens, hit?.Kind ?? "", hit?.Code ?? "", hit?.Name ?? "");
            // An unsupported plan falls to Claude; without a key, the plan's reason becomes the
            // answer and ok is false.
            if (plan.Supported)
            {
                var (route, run) = Route(plan);
                // Header example: "[이번달 · 한빛농장] 합계", and without a target "[이번달] 합계".
                answer = $"[{plan.PeriodLabel}{(plan.TargetName.Length > 0 ? " · " + plan.TargetName : "")}] {route}\n" + await run();
                handler = "plan:" + route;
                await LogChatAsync(phone, name, gcode, input, answer);
            }
            // 5. Claude — SQL 은 SqlGuard 를 거쳐 실행
            else if (_claude.IsConfigured)
                (answer, handler, ok) = await AskClaudeAsync(input, phone, name, gcode);
            else
                (answer, handler, ok) = (plan.Reason, "none", false);
        }

        // 6. 질의 로그 — 원문 대신 마스킹한 패턴
        var pattern = QuestionPattern.Build(input, tokens, resolves);
        var now = DateTime.Now;
        // Unknown tokens are left out, e.g. "entity:sales unit:won".
        string tok = string.Join(" ", tokens.Where(t => t.Category != "unknown").Select(t => $"{t.Category}:{t.Canonical}"));
        // The question id is the first 20 hex characters of a new GUID; pattern and Unresolved are
        // each passed twice.
        await TalkDbService.SaveQueryLogAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), phone, hit?.Kind ?? "",
            pattern.Pattern, tok, handler, pattern.Unresolved, answer, Guid.NewGuid().ToString("N")[..20], _sess,
            pattern.Pattern, ok ? 1 : 0, _update.GetCurrentVersion(), pattern.Unresolved);
        return answer;
    }

    /// <summary>
    /// Runs no SQL and writes no logs; the plan is built without a resolved entity.
    /// </summary>
    private static string Preview(string sentence)
    {
        var tokens = TokenClassifier.Classify(sentence);
        var sb = new StringBuilder($"토큰 분석: {sentence}\n");
        foreach (var t in tokens)
            sb.AppendLine($"- {t.Text} [{t.CategoryLabel}] {t.Canonical}{(t.Value is long v ? " = " + v : "")}");
        var plan = QueryPlanner.Build(tokens);
        if (!plan.Supported) return sb.Append("계획: 미지원 — ").Append(plan.Reason).ToString();
        return sb.Append($"계획: {Route(plan).Name} / 기간 {plan.PeriodLabel} ({plan.FromYmd}~{plan.ToYmd}) / 한도 {plan.Limit} (SQL 실행 안 함)").ToString();
    }

    /// <summary>계획의 플래그가 가리키는 실행기 — 이름과, 결과를 글로 만드는 실행.</summary>
    private static (string Name, Func<Task<string>> Run) Route(QueryPlan p)
    {
        if (p.IsStockShortage) return ("재고 부족", async () => Lines(await QueryExecutor.RunStockShortageAsync(p),
            r => $"- {r.Name} {r.Kug}: 재고 {r.Stock:N0} / 기준 {r.MinStock:N0} (부족 {r.Short:N0})"));
        if (p.IsReceivableTrend) return ("미수 추이", async () => Lines(await QueryExecutor.RunReceivableTrendAsync(p),
            r => $"- {r.Label} ({r.Date}) {Won(r.Balance)} ({r.Delta:+#,0;-#,0;0})"));
        if (p.IsReceivable) return ("미수 잔액", async () => Lines(await QueryExecutor.RunReceivableAsync(p),
            r => $"- {r.Name} ({r.Code}) {Won(r.Hms)}"));
        if (p.IsReceipt) return ("입금 내역", async () => Lines(await QueryExecutor.RunReceiptAsync(p),
            r => $"- {r.Mday} {r.Name} {Won(r.Amt)} {r.Bigo}"));
        if (p.IsService) return ("서비스 요청", async () => Lines(await QueryExecutor.RunServiceAsync(p),
            r => $"- {r.Mday} {r.Jek} / {r.Svname} ({r.Dam})"));
        if (p.IsStock) return ("재고", async () => Lines(await QueryExecutor.RunStockAsync(p),
            r => $"- {r.Pname} {r.Kug}: {r.Stock:N0}"));
        // Only the row list of the returned tuple is shown.
        if (p.IsQuote) return ("견적", async () => Lines((await QueryExecutor.RunQuoteAsync(p)).Item1, Row));
        if (p.IsTaxInvoice) return ("세금계산서", async () => Lines((await QueryExecutor.RunTaxInvoiceAsync(p)).Item1, Row));
        if (p.IsOrder) return ("주문 건수", async () => $"{await QueryExecutor.RunOrderCountAsync(p)}건");
        if (p.IsProfit) return ("이익", async () =>
        {
            var r = await QueryExecutor.RunProfitAsync(p);
            return $"매출 {Won(r.Sale)} - 원가 {Won(r.Cost)} = 이익 {Won(r.Profit)} (이익률 {r.MarginPct}%, {r.Count}건)";
        });
        if (p.IsCompare) return ("기간 비교", async () =>
        {
            var r = await QueryExecutor.RunCompareAsync(p);
            return $"{r.CurLabel} {Won(r.Cur.Total)} ({r.Cur.Count}건) / {r.PrevLabel} {Won(r.Prev.Total)} ({r.Prev.Count}건)";
        });
        if (p.IsSummary && p.IsProductTarget) return ("품목 합계", async () =>
        {
            var r = await QueryExecutor.RunProductSummaryAsync(p);
            return $"{r.Count}건, 수량 {r.Qty:N0}, 매출 {Won(r.Total)}";
        });
        if (p.IsSummary) return ("합계", async () =>
        {
            var r = await QueryExecutor.RunSummaryAsync(p);
            return $"{r.Count}건, 합계 {Won(r.Total)}, 평균 {Won(r.Avg)}, 최대 {Won(r.Max)}";
        });
        if (p.IsProductTarget && p.GroupBy == "by_customer") return ("품목 거래처별", async () => Lines(await QueryExecutor.RunProductByCustomerAsync(p), Group));
        if (p.IsProductTarget) return ("품목 판매", async () => Lines(await QueryExecutor.RunForProductTargetAsync(p),
            r => $"- {r.Mday} {r.Name} {r.Qty:N0}개 {Won(r.Amt)}"));
        // An unmatched GroupBy falls through to the target statement or the ranking.
        switch (p.GroupBy)
        {
            case "by_customer": return ("거래처별", async () => Lines(await QueryExecutor.RunGroupedByCustomerAsync(p), Group));
            case "by_channel": return ("채널별", async () => Lines(await QueryExecutor.RunGroupedByChannelAsync(p), Group));
            case "by_day": return ("일별", async () => Lines(await QueryExecutor.RunGroupedByPeriodAsync(p, false), Group));
            case "by_month": return ("월별", async () => Lines(await QueryExecutor.RunGroupedByPeriodAsync(p, true), Group));
            case "by_product": return ("품목별", async () => Lines(await QueryExecutor.RunGroupedByProductAsync(p),
                r => $"- {r.Pname}: 수량 {r.Qty:N0} / {Won(r.Amt)}"));
        }
        if (p.TargetCode.HasValue) return ("거래처 명세서", async () =>
        {
            var (rows, _) = await QueryExecutor.RunForTargetAsync(p);
            string text = Lines(rows, Row);
            // 명세서가 한 장이고 품목이 있으면 품목까지 보여준다.
            if (rows.Count == 1 && await QueryExecutor.RunItemsAsync(p.Mgu, rows[0].Mday, rows[0].No1) is { Count: > 0 } items)
                text += "\n" + Lines(items, r => $"  · {r.Name} {r.Kug} x {r.Su:N0} = {Won(r.Amt)}");
            return text;
        });
        // Default ranking; a "qty" measure shows counts instead of won.
        return ("순위", async () => Lines((await QueryExecutor.RunAsync(p)).Rows,
            r => p.Measure == "qty" ? $"- {r.Mday} {r.Name} {r.Amount:N0}개" : Row(r)));
    }

    /// <summary>
    /// The question is logged as kind 2 before the call and the answer as kind 3 after it, even on
    /// failure.
    /// </summary>
    private async Task<(string answer, string handler, bool ok)> AskClaudeAsync(string input, string phone, string name, long gcode)
    {
        var now = DateTime.Now;
        await TalkDbService.InsertAiLogAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), phone, name, gcode, 2, input);
        (string answer, string handler, bool ok) r;
        // Any exception, including one from running the SQL, becomes an "ai:error" answer with ok
        // false.
        try
        {
            string reply = await _claude.AskAsync(AiPrompt.BuildSystemPrompt(phone, name, gcode), _history, input);
            // History is updated before the SQL check, so refused SQL also stays in the
            // conversation.
            _history.Add(("user", input));
            _history.Add(("assistant", reply));
            string? sql = ClaudeService.ExtractSql(reply);
            // Only the guarded SQL is run; a reply without an sql block is returned as text.
            var (safe, guarded, reason) = sql == null ? (true, "", "") : SqlGuard.Guard(sql);
            r = sql == null ? (reply, "ai:text", true)
              : !safe ? ($"AI 가 만든 SQL 을 실행하지 않았습니다: {reason}", "ai:refused", false)
              : (TableText(await MoaDB.DtAsync(guarded)), "ai:sql", true);
        }
        catch (Exception ex) { r = ("AI 호출 실패: " + ex.Message, "ai:error", false); }
        now = DateTime.Now;
        await TalkDbService.InsertAiLogAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), phone, name, gcode, 3, r.answer);
        return r;
    }

    /// <summary>
    /// Question and answer rows share one timestamp.
    /// </summary>
    private static async Task LogChatAsync(string phone, string name, long gcode, string question, string answer)
    {
        var now = DateTime.Now;
        await TalkDbService.InsertChatLogAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), phone, name, gcode, 2, question);
        await TalkDbService.InsertChatLogAsync(now.ToString("yyyyMMdd"), now.ToString("HHmmss"), phone, name, gcode, 3, answer);
    }

    /// <summary>
    /// Example: 450000 gives "450,000원", with the current culture's group separator.
    /// </summary>
    private static string Won(decimal v) => $"{v:N0}원";
    private static string Row(QueryRow r) => $"- {r.Mday} {r.Name} {Won(r.Amount)}";
    private static string Group(GroupRow r) => $"- {r.Name}: {Won(r.Sum)} ({r.Count}건)";

    private static string Lines<T>(IEnumerable<T> rows, Func<T, string> line)
    {
        var list = rows.Select(line).ToList();
        return list.Count == 0 ? "조회 결과가 없습니다." : string.Join("\n", list);
    }

    private static string TableText(DataTable dt)
    {
        if (dt.Rows.Count == 0) return "조회 결과가 없습니다.";
        // Column names form the first line, then one " | " joined line per row.
        var sb = new StringBuilder(string.Join(" | ", dt.Columns.Cast<DataColumn>().Select(c => c.ColumnName)));
        foreach (DataRow row in dt.Rows)
            sb.Append('\n').Append(string.Join(" | ", row.ItemArray.Select(Moa.MoaNull)));
        return sb.ToString();
    }
}
