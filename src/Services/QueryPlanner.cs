/*
 * Turns a list of classified tokens into a QueryPlan without touching any data. Build checks
 * filter tokens first (sold-out, receivable, unshipped), then rejects unsupported categories, then
 * dispatches on the first entity token either to a specialised builder or to the general
 * sales/purchase ranking plan at its end. The builders read the same token categories (period,
 * rank, limit, compare_op) and share EffectivePeriodToken, ResolvePeriod and ExtractCondition. As
 * a result, every date range is a pair of yyyy-MM-dd strings or the fixed whole-range pair. A
 * refusal comes back as a plan with Supported false and a user-facing reason, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace FenteRia.Services;

/// <summary>
/// 토큰 목록 → 조회 계획.
/// DB 호출 없음 — 실행은 이 계획을 받은 쪽이 한다.
/// </summary>
public static class QueryPlanner
{
    /// <summary>아직 지원하지 않은 분류 = 계획 불가.</summary>
    static readonly HashSet<string> _unsupported = new() { "channel", "payment", "staff" };

    /// <summary>
    /// The order of the checks decides precedence. A sold-out filter wins over everything else,
    /// including categories listed in _unsupported, because those are only checked after all filter
    /// branches. The target arguments default to empty strings, which leaves both customer and
    /// product targets unset.
    /// </summary>
    public static QueryPlan Build(IReadOnlyList<ClassifiedToken> tokens, string targetKind = "", string targetCode = "", string targetName = "")
    {
        // 제품 재고 부족 = 필터 토큰
        var filters = tokens.Where(t => t.Category == "filter").ToList();
        // The limit starts at 20. A limit token with canonical "all" raises it to 200. Otherwise a
        // numeric Value replaces it, cast from long to int.
        if (filters.Any(t => t.Canonical == "soldout"))
        {
            var fl = tokens.FirstOrDefault(t => t.Category == "limit");
            int fn = 20;
            if (fl != null) { if (fl.Canonical == "all") fn = 200; else if (fl.Value is long v) fn = (int)v; }
            return new QueryPlan { IsStockShortage = true, Supported = true, Limit = fn };
        }
        // 미수 조회 = 필터 토큰 — 추이 토큰이 있으면 추이 계획
        if (filters.Any(t => t.Canonical == "has_receivable"))
        {
            // A receivable filter reaches the same two builders as a receivable entity, always
            // with account 21. An "aggregate/trend" token anywhere in the list switches to the
            // monthly trend plan.
            if (!HasTrendToken(tokens)) return BuildReceivablePlan(tokens, 21, targetKind, targetCode, targetName);
            return BuildReceivableTrendPlan(tokens, 21, targetKind, targetCode, targetName);
        }
        // 미출고(포장 전)
        if (filters.Any(t => t.Canonical == "unshipped")) return BuildOrderPlan(tokens, prePacking: true);
        // 그 외 필터 토큰 = 계획 불가
        if (filters.Count > 0) return Unsupported("미수·입금 조건 조회는 준비중입니다");
        // This rejects the query if any token, in any position, has an unsupported category. Plans
        // returned by the filter branches above never reach this check.
        foreach (var t in tokens)
            if (_unsupported.Contains(t.Category))
                return Unsupported("아직 단순 전표 랭킹만 지원 (집계·조건 조회는 다음 단계)");

        long? customerCode = null;
        // A customer code is set only for the customer target kind with a numeric code. A
        // non-numeric code leaves it null, so the plan behaves as if no customer were given.
        if (targetKind == "거래처" && long.TryParse(targetCode, out var cc)) customerCode = cc;
        // 상품은 code = SCODE 문자열
        bool isProduct = targetKind == "상품" && !string.IsNullOrEmpty(targetCode);

        var entity = tokens.FirstOrDefault(t => t.Category == "entity");
        // 주제 없어도 거래처/상품 대상 있으면 매출(21) 기본
        if (entity == null && !(customerCode.HasValue || isProduct)) return Unsupported("대상(매출/매입) 필요");
        int mgu; string entityName, fromYmd, toYmd, periodLabel;
        // Most cases return a finished plan. Only sales, purchase and ledger fall through, setting
        // mgu and entityName for the general plan built after the switch.
        switch (entity?.Canonical ?? "sales")
        {
            case "sales": mgu = 21; entityName = "sales"; break;
            case "purchase": mgu = 11; entityName = "purchase"; break;
            case "receivable": // 미수금 → 계정별잔고
                if (!HasTrendToken(tokens)) return BuildReceivablePlan(tokens, 21, targetKind, targetCode, targetName);
                return BuildReceivableTrendPlan(tokens, 21, targetKind, targetCode, targetName);
            case "payable": // 미지급금
                if (!HasTrendToken(tokens)) return BuildReceivablePlan(tokens, 11, targetKind, targetCode, targetName);
                return BuildReceivableTrendPlan(tokens, 11, targetKind, targetCode, targetName);
            case "receipt": return BuildReceiptPlan(tokens, 21, targetKind, targetCode, targetName);
            case "service": return BuildServicePlan(tokens);
            case "stock":
            {
                // 재고 조회: desc 기본
                var stockRank = tokens.FirstOrDefault(t => t.Category == "rank");
                // With no rank token, stock defaults to descending. Only a rank canonical outside
                // max/desc/top_tier/recent turns it ascending.
                var stockDesc = stockRank == null || stockRank.Canonical is "max" or "desc" or "top_tier" or "recent";
                var lim = tokens.FirstOrDefault(t => t.Category == "limit");
                int stockLimit = 10;
                if (lim != null) { if (lim.Canonical == "all") stockLimit = 200; else if (lim.Value is long v2) stockLimit = (int)v2; }
                // 비교 조건("재고 100 이상") 있으면 200
                var (coOp, coVal) = ExtractCondition(tokens);
                // Any valid comparison condition forces the limit to 200. This overrides an
                // explicit numeric limit, so the threshold is checked across a wide result.
                if (!string.IsNullOrEmpty(coOp)) stockLimit = 200;
                return new QueryPlan { IsStock = true, Supported = true, Desc = stockDesc, Limit = stockLimit, CompareOp = coOp, Threshold = coVal,
                    TargetScode = isProduct ? targetCode : "", TargetName = isProduct ? targetName : "" };
            }
            // Ledger requests produce exactly the same plan as sales: account 21 and entity
            // "sales".
            case "ledger": mgu = 21; entityName = "sales"; break; // 장부/원장 → 매출 전표목록
            case "quote": return BuildQuotePlan(tokens, targetKind, targetCode, targetName);
            case "tax_invoice": return BuildTaxInvoicePlan(tokens, targetKind, targetCode, targetName);
            case "order": return BuildOrderPlan(tokens, prePacking: false);
            case "profit": return BuildProfitPlan(tokens);
            default: return Unsupported("1단계는 매출/매입만 지원");
        }

        // 묶음 기준: 거래처별/상품별/채널별/일별/월별
        var groupTok = tokens.FirstOrDefault(t => t.Category == "group_by");
        string groupBy = "";
        if (groupTok != null)
        {
            // An unrecognised group_by canonical refuses the whole query rather than ignoring the
            // grouping.
            if (groupTok.Canonical is "by_customer" or "by_product" or "by_channel" or "by_day" or "by_month") groupBy = groupTok.Canonical;
            else return Unsupported("거래처별/상품별/채널별/일별/월별 지원, 그 외는 준비중");
        }
        // Only the first metric token counts. The measure is "qty" just when that token's
        // canonical is "qty"; with no metric or any other canonical it is "gs".
        var measure = tokens.FirstOrDefault(t => t.Category == "metric")?.Canonical == "qty" ? "qty" : "gs";

        var periodTok = EffectivePeriodToken(tokens);
        // Period choice runs in order. An explicit period wins. Otherwise by_month uses this year,
        // an untargeted or grouped query uses this month, and a targeted, ungrouped query gets the
        // whole range.
        if (periodTok != null) { (fromYmd, toYmd, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        else if (groupBy == "by_month")
        { (fromYmd, toYmd, periodLabel) = ResolvePeriod("this_year", null); }
        else if (!customerCode.HasValue && !isProduct || !string.IsNullOrEmpty(groupBy))
        { (fromYmd, toYmd, periodLabel) = ResolvePeriod("this_month", null); }
        // 거래처/상품 지정 + 무기간 = 전체기간 장부. groupBy는 기간 폴백 유지.
        else { fromYmd = "0000-00-00"; toYmd = "9999-99-99"; periodLabel = "전체"; }

        // compare "작년보다" — 직전 동기간
        var isCompare = tokens.Any(t => t.Category == "aggregate" && t.Canonical == "compare");
        string prevFromYmd = "", prevToYmd = "", prevLabel = "";
        if (isCompare)
        {
            // With no period token, the anchor is this_month even when the range above came from
            // the by_month or whole-range fallback. Any anchor outside the four mapped ones leaves
            // the previous-period fields empty while IsCompare stays true.
            var anchor = periodTok?.Canonical ?? "this_month";
            var pt = anchor switch { "this_month" => "last_month", "this_year" => "last_year", "this_week" => "last_week", "today" => "yesterday", _ => null };
            if (pt != null) { (prevFromYmd, prevToYmd, prevLabel) = ResolvePeriod(pt, null); }
        }

        // 집계: 합계/건수/평균/최대/최소
        var aggregateCanonicals = new HashSet<string> { "sum", "count_agg", "avg", "max_agg", "min_agg" };
        // Only the aggregate canonicals in this set mark a summary. "compare" and "trend" are
        // aggregates too, but they do not.
        var isSummary = tokens.Any(t => t.Category == "aggregate" && aggregateCanonicals.Contains(t.Canonical));

        // 정렬 토큰 = 랭킹 시그널. 없으면 내림차순 기본.
        var rankToken = tokens.FirstOrDefault(t => t.Category == "rank");
        // HasRankToken lets the consumer tell an explicit ranking request apart from the
        // descending default set on the next line.
        var hasRankToken = rankToken != null;
        var desc = rankToken == null || rankToken.Canonical is "max" or "desc" or "top_tier" or "recent"; // 명시 min 등만 오름차순
        var limTok = tokens.FirstOrDefault(t => t.Category == "limit");
        // A customer or product target raises the default limit from 10 to 50. An explicit limit
        // token still replaces either value.
        int limit = customerCode != null || isProduct ? 50 : 10;
        if (limTok != null)
        {
            if (limTok.Canonical == "all") limit = 200;
            else if (limTok.Value is long n2) limit = (int)n2;
        }
        // TargetCode carries only the numeric customer code. A product target travels in
        // TargetScode with IsProductTarget set, while TargetName is passed through for either
        // kind.
        return new QueryPlan { Entity = entityName, Mgu = mgu, FromYmd = fromYmd, ToYmd = toYmd, Measure = measure, Desc = desc, HasRankToken = hasRankToken, Limit = limit, Supported = true, IsSummary = isSummary, IsCompare = isCompare, GroupBy = groupBy, PeriodLabel = periodLabel, PrevFromYmd = prevFromYmd, PrevToYmd = prevToYmd, PrevLabel = prevLabel, TargetCode = customerCode, TargetName = targetName, IsProductTarget = isProduct, TargetScode = isProduct ? targetCode : "" };
    }

    /// <summary>기간 조합 규칙: 값 없는 "최근"(recent_days) + 숫자 limit(전체 제외) → 누적(cumulative) 기간 토큰으로 바꾼다.</summary>
    static ClassifiedToken? EffectivePeriodToken(IReadOnlyList<ClassifiedToken> tokens)
    {
        // A period with a number ("30일", "3개월") wins over a bare "최근" said before it.
        var periodTok = tokens.FirstOrDefault(t => t.Category == "period" && t.Value != null)
                        ?? tokens.FirstOrDefault(t => t.Category == "period");
        // The returned replacement is a new token, so the caller's list is not changed. For
        // example, a bare recent_days plus a limit whose Value is 5 becomes cumulative. The range
        // is then the whole period, and only the limit narrows the result.
        if (periodTok == null) return null;
        if (tokens.Any(t => t.Category == "limit" && t.Canonical != "all")
            && periodTok.Canonical == "recent_days" && periodTok.Value == null)
            return new ClassifiedToken { Text = periodTok.Text, Category = "period", CategoryLabel = periodTok.CategoryLabel,
                Canonical = "cumulative", Value = null };
        return periodTok;
    }

    /// <summary>비교 조건 추출: compare_op(gte/gt/lte/lt) + 숫자. 숫자는 op 앞(바로 앞) 우선, 없으면 전체 숫자 폴백. 부재 ""/null.</summary>
    static (string op, decimal? val) ExtractCondition(IReadOnlyList<ClassifiedToken> tokens)
    {
        var opIdx = -1;
        // Only the first compare_op token in the list is considered. Later ones are ignored.
        for (int i = 0; i < tokens.Count; i++) if (tokens[i].Category == "compare_op") { opIdx = i; break; }
        if (opIdx < 0) return ("", null);
        var op = tokens[opIdx].Canonical;
        // An unknown operator canonical yields no condition, even when numbers are present.
        if (op is not ("gte" or "gt" or "lte" or "lt")) return ("", null);
        decimal? v = null;
        // The backward scan takes the nearest numeric Value before the operator. For example, with
        // a number 100 at index 1 and the operator at index 2, the result is (op, 100). The
        // fallback takes the first numeric Value anywhere, including a limit token's number.
        for (int i = opIdx - 1; i >= 0; i--) if (tokens[i].Value is long n) { v = n; break; }
        if (v == null) foreach (var t in tokens) if (t.Value is long n2) { v = n2; break; }
        if (v == null) return ("", null);
        return (op, v);
    }

    // 단일 기간 해석기. compare(직전 동기간)는 호출 쪽이 처리.
    // "최근N일"은 오늘에서 역산 — 이번주/이번달과 개념 다름.
    public static (string FromYmd, string ToYmd, string Label) ResolvePeriod(string canonical, long? value)
    {
        // DateTime.Now.Date uses the machine's local clock with the time of day dropped, so every
        // range is relative to the local day.
        var today = DateTime.Now.Date;
        switch (canonical)
        {
            case "today":
                return (Fmt(today), Fmt(today), "오늘");
            case "yesterday":
            {
                var d = today.AddDays(-1);
                return (Fmt(d), Fmt(d), "어제");
            }
            case "this_week": // 월~일
            {
                var dow = (int)today.DayOfWeek;
                // DayOfWeek numbers Sunday as 0. A Wednesday (3) gives offset -2 to reach Monday,
                // and Sunday gives -6, so weeks run Monday through Sunday.
                var offset = dow == 0 ? -6 : -(dow - 1);
                var mon = today.AddDays(offset);
                return (Fmt(mon), Fmt(mon.AddDays(6)), "이번주");
            }
            case "last_week":
            {
                var dow = (int)today.DayOfWeek;
                var offset = dow == 0 ? -6 : -(dow - 1);
                // This takes the same Monday as this_week and steps back seven days. It is the
                // anchor that compare maps this_week onto.
                var mon = today.AddDays(offset).AddDays(-7);
                return (Fmt(mon), Fmt(mon.AddDays(6)), "지난주");
            }
            case "this_month":
            {
                var first = new DateTime(today.Year, today.Month, 1);
                // Adding a month to the first and stepping back one day gives the true last day.
                // In a leap-year February this yields the 29th.
                return (Fmt(first), Fmt(first.AddMonths(1).AddDays(-1)), "이번달");
            }
            case "last_month":
            {
                var first = new DateTime(today.Year, today.Month, 1).AddMonths(-1);
                return (Fmt(first), Fmt(first.AddMonths(1).AddDays(-1)), "지난달");
            }
            case "this_year":
                return (Fmt(new DateTime(today.Year, 1, 1)), Fmt(new DateTime(today.Year, 12, 31)), "올해");
            case "last_year":
                return (Fmt(new DateTime(today.Year - 1, 1, 1)), Fmt(new DateTime(today.Year - 1, 12, 31)), "작년");
            case "cumulative": // "누적" — 전체 기간
                // These two strings sort before and after every yyyy-MM-dd value. The same pair is
                // reused wherever a builder means the whole range.
                return ("0000-00-00", "9999-99-99", "전체");
            case "recent_days":
            case "n_days":
            {
                // The range covers n days that include today. For example, n=7 runs from six days
                // ago through today. A null value defaults to 7.
                var n = (int)(value ?? 7);
                return (Fmt(today.AddDays(-(n - 1))), Fmt(today), $"최근{n}일");
            }
            case "n_months":
            {
                // Calendar months ending with this one, as in the receivable trend: n=3 runs from
                // the first of two months ago through today. A null value defaults to 6.
                var n = (int)(value ?? 6);
                return (Fmt(new DateTime(today.Year, today.Month, 1).AddMonths(-(n - 1))), Fmt(today), $"최근{n}개월");
            }
            default:
                // 미매핑 canonical 방어 기본: 전체 기간
                return ("0000-00-00", "9999-99-99", "전체");
        }
    }

    /// <summary>
    /// The trend is detected by an "aggregate" token with canonical "trend", not by a period token.
    /// </summary>
    static bool HasTrendToken(IReadOnlyList<ClassifiedToken> tokens) =>
        tokens.Any(t => t.Category == "aggregate" && t.Canonical == "trend");

    /// <summary>미수 추이 = 특정 거래처·계정(Mgu)의 월별 잔고. 거래처명 필수,
    /// n_months(최근N개월, 기본6) 또는 this_year(1월~이번달). 1~24개월.</summary>
    static QueryPlan BuildReceivableTrendPlan(IReadOnlyList<ClassifiedToken> tokens, int mgu, string targetKind, string targetCode, string targetName)
    {
        long? tcode = null;
        if (targetKind == "거래처" && long.TryParse(targetCode, out var tc)) tcode = tc;
        // A trend needs a customer with a numeric code. Without one, the reply asks the user to
        // name the customer.
        if (tcode == null) return Unsupported("어느 거래처의 미수 추이인지 거래처명을 말씀해 주세요");

        var nTok = tokens.FirstOrDefault(t => t.Category == "period" && t.Canonical == "n_months");
        var thisYearTok = tokens.FirstOrDefault(t => t.Category == "period" && t.Canonical == "this_year");
        int n = 6;
        // A positive n_months value wins. Otherwise this_year uses the current month number, so
        // January through now; otherwise the count is 6.
        if (nTok != null && nTok.Value is long nv && nv > 0) n = (int)nv;
        else if (thisYearTok != null) n = DateTime.Now.Month; // 올해 = 1월~이번달
        // The count is clamped to 1 through 24, so a request for 36 months becomes 24.
        if (n < 1) n = 1; if (n > 24) n = 24;
        return new QueryPlan { IsReceivableTrend = true, Supported = true, Mgu = mgu, TargetCode = tcode,
                               TargetName = targetName, MonthCount = n };
    }

    /// <summary>미수/미지급 계획 구성: rank(많이/적은)·limit(N위/전체)·비교 연산자. 거래처 대상이면 그 거래처 계정별(TargetCode)</summary>
    static QueryPlan BuildReceivablePlan(IReadOnlyList<ClassifiedToken> tokens, int mgu,
        string targetKind, string targetCode, string targetName)
    {
        var rankToken = tokens.FirstOrDefault(t => t.Category == "rank");
        // "recent" is not in this list, so a rank token with canonical recent sorts ascending
        // here. The stock, receipt and general plans treat it as descending.
        var desc = rankToken == null || rankToken.Canonical is "max" or "desc" or "top_tier";

        var limTok = tokens.FirstOrDefault(t => t.Category == "limit");
        int limit = 20;
        if (limTok != null) { if (limTok.Canonical == "all") limit = 200; else if (limTok.Value is long v) limit = (int)v; }

        long? tcode = null;
        // A customer target narrows the plan to that customer's accounts. Without one, TargetCode
        // stays null and the plan covers all customers.
        if (targetKind == "거래처" && long.TryParse(targetCode, out var cc)) tcode = cc;

        // 부등호 비교 조건 추출 — compare_op 토큰 앞 숫자가 threshold
        var (cond, thr) = ExtractCondition(tokens);
        // A condition query overrides both the default and any explicit limit, so every balance
        // can be compared with the threshold.
        if (!string.IsNullOrEmpty(cond)) limit = 200; // 조건 필터 질의 = 전체 비교

        return new QueryPlan { IsReceivable = true, Supported = true, Mgu = mgu, Desc = desc, Limit = limit,
                               CompareOp = cond, Threshold = thr, TargetCode = tcode, TargetName = targetName };
    }

    /// <summary>
    /// 주문/미출고 계획 — prePacking이면 포장 전 미출고. 기간 미지정 = 오늘.
    /// </summary>
    static QueryPlan BuildOrderPlan(IReadOnlyList<ClassifiedToken> tokens, bool prePacking)
    {
        var periodTok = EffectivePeriodToken(tokens);
        string from, to, periodLabel;
        // Orders default to today, unlike profit and receipts (this month) or tax invoices and
        // services (the whole range).
        if (periodTok == null) { (from, to, periodLabel) = ResolvePeriod("today", null); }
        else { (from, to, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        return new QueryPlan { IsOrder = true, OrderPrePacking = prePacking, Supported = true,
                               FromYmd = from, ToYmd = to,
                               PeriodLabel = prePacking ? periodLabel + " 포장 전" : periodLabel };
    }

    /// <summary>순이익 계획: 매출(mgu=21) 기간. 기간 미지정 = "이번달".</summary>
    static QueryPlan BuildProfitPlan(IReadOnlyList<ClassifiedToken> tokens)
    {
        var periodTok = EffectivePeriodToken(tokens);
        string from, to, periodLabel;
        if (periodTok != null) { (from, to, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        else { (from, to, periodLabel) = ResolvePeriod("this_month", null); }
        // The profit plan carries only account 21 and the range. Rank, limit and target tokens are
        // not read here.
        return new QueryPlan { IsProfit = true, Supported = true, Mgu = 21,
                               FromYmd = from, ToYmd = to, PeriodLabel = periodLabel };
    }

    /// <summary>입금표 계획. targetKind=거래처면 좁힘.
    /// rank 토큰 유무는 HasRankToken으로 전달. 기간 미지정 = 이번달.</summary>
    static QueryPlan BuildReceiptPlan(IReadOnlyList<ClassifiedToken> tokens, int mgu,
        string targetKind, string targetCode, string targetName)
    {
        var periodTok = EffectivePeriodToken(tokens);
        string from, to, periodLabel;
        if (periodTok != null) { (from, to, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        else { (from, to, periodLabel) = ResolvePeriod("this_month", null); }

        var rank = tokens.FirstOrDefault(t => t.Category == "rank");
        var hasRank = rank != null;
        // Receipts default to descending. As in the general plan, "recent" counts as descending.
        var desc = rank == null || rank.Canonical is "max" or "desc" or "top_tier" or "recent";
        var lim = tokens.FirstOrDefault(t => t.Category == "limit");
        int limit = 20;
        if (lim != null) { if (lim.Canonical == "all") limit = 200; else if (lim.Value is long n) limit = (int)n; }

        long? tcode = null;
        if (targetKind == "거래처" && long.TryParse(targetCode, out var c)) tcode = c;

        // The mgu passed by Build is always 21 here, and a missing customer leaves TargetCode
        // null, which means all customers.
        return new QueryPlan { IsReceipt = true, Supported = true, Mgu = mgu,
                               FromYmd = from, ToYmd = to, PeriodLabel = periodLabel,
                               Desc = desc, HasRankToken = hasRank, Limit = limit,
                               TargetCode = tcode, TargetName = targetName };
    }

    /// <summary>견적서 계획. targetKind=거래처 필수(전체 스캔 금지).
    /// Limit 기본 20, 전체→200.</summary>
    static QueryPlan BuildQuotePlan(IReadOnlyList<ClassifiedToken> tokens, string targetKind, string targetCode, string targetName)
    {
        long? tcode = null;
        if (targetKind == "거래처" && long.TryParse(targetCode, out var c)) tcode = c;
        // The customer is required, and no period token is read, so quotes are never narrowed by
        // date.
        if (tcode == null) return Unsupported("어느 거래처 견적인지 거래처를 지정해 주세요");

        var lim = tokens.FirstOrDefault(t => t.Category == "limit");
        int limit = 20;
        if (lim != null) { if (lim.Canonical == "all") limit = 200; else if (lim.Value is long v) limit = (int)v; }

        return new QueryPlan { IsQuote = true, Supported = true, TargetCode = tcode, TargetName = targetName, Limit = limit };
    }

    /// <summary>세금계산서 계획. targetKind=거래처 필수.
    /// 기간 미지정 = 전체 기간. 명시 시에만 해당 기간. Limit 기본 30, 전체→200.</summary>
    static QueryPlan BuildTaxInvoicePlan(IReadOnlyList<ClassifiedToken> tokens, string targetKind, string targetCode, string targetName)
    {
        long? tcode = null;
        if (targetKind == "거래처" && long.TryParse(targetCode, out var c)) tcode = c;
        if (tcode == null) return Unsupported("어느 거래처 세금계산서인지 거래처를 지정해 주세요");

        // 기간 미지정 = 전체 기간
        var periodTok = EffectivePeriodToken(tokens);
        string from, to, periodLabel;
        if (periodTok != null) { (from, to, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        else { from = "0000-00-00"; to = "9999-99-99"; periodLabel = "전체"; }

        var lim = tokens.FirstOrDefault(t => t.Category == "limit");
        int limit = 30;
        if (lim != null) { if (lim.Canonical == "all") limit = 200; else if (lim.Value is long v) limit = (int)v; }

        return new QueryPlan { IsTaxInvoice = true, Supported = true, TargetCode = tcode, TargetName = targetName,
                               FromYmd = from, ToYmd = to, PeriodLabel = periodLabel, Limit = limit };
    }

    /// <summary>
    /// The service plan has no target and no rank handling. It uses the period when given,
    /// otherwise the whole range, and limit 20 or 200 for "all".
    /// </summary>
    static QueryPlan BuildServicePlan(IReadOnlyList<ClassifiedToken> tokens)
    {
        var periodTok = EffectivePeriodToken(tokens);
        string from, to, periodLabel;
        if (periodTok != null) { (from, to, periodLabel) = ResolvePeriod(periodTok.Canonical, periodTok.Value); }
        else { from = "0000-00-00"; to = "9999-99-99"; periodLabel = "전체"; }

        var lim = tokens.FirstOrDefault(t => t.Category == "limit");
        int limit = 20;
        if (lim != null)
        {
            if (lim.Canonical == "all") limit = 200;
            else if (lim.Value is long v) limit = (int)v;
        }

        return new QueryPlan { IsService = true, Supported = true, FromYmd = from, ToYmd = to,
                               PeriodLabel = periodLabel, Limit = limit };
    }

    /// <summary>
    /// Only Supported and Reason are set, so every other plan field keeps its default.
    /// </summary>
    static QueryPlan Unsupported(string reason) => new() { Supported = false, Reason = reason };
    /// <summary>
    /// Produces the zero-padded year-month-day form used by every real date in the plans.
    /// </summary>
    static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd");
}
