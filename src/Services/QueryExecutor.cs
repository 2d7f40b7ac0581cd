/*
 * Turns a QueryPlan into SQL over the mtig, tsan, gere, sang, sangc and related tables, runs it
 * through MoaDB.DtAsync, and maps the returned DataRows into typed result records. Most methods
 * follow the same path: build a SELECT from the plan's Mgu, optional TargetCode or TargetScode and
 * the inclusive FromYmd–ToYmd range, read each row with DBNull taken as zero, fold rows into a
 * dictionary when grouping, then sort by Desc or HasRankToken and cut to Limit. Range strings
 * enter SQL literals through Lit, and the measure column name through Ident. The class holds no
 * state; RunCompareAsync reuses RunSummaryAsync, and PassCondition serves the stock and receivable
 * filters.
 */
using Alvolio;

namespace FenteRia.Services;

public static class QueryExecutor
{
    /// <summary>
    /// Returns the top Limit statements ranked by the plan's measure column, together with the SQL
    /// text that produced them.
    /// </summary>
    public static async Task<(List<QueryRow> Rows, string Sql)> RunAsync(QueryPlan p)
    {
        // Measure becomes the amt column through Ident, which keeps only letters, digits and
        // underscores, so "gs;--" becomes "gs". The date bounds are compared as strings and both
        // ends are inclusive.
        string sql =
            $"SELECT m.mday, m.no1, m.code, g.name, m.{Ident(p.Measure)} AS amt " +
            $"FROM mtig m LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE m.mgu={p.Mgu} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";

        // The query result is treated as a table whose Rows are enumerated as System.Data.DataRow
        // below.
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<QueryRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            string no1  = Moa.MoaNull(r["no1"]);
            string code = Moa.MoaNull(r["code"]);
            string name = Moa.MoaNull(r["name"]);
            // Convert.ToDecimal throws on DBNull, so a missing amount is read as 0 and the row
            // still sorts among zero amounts instead of failing the whole call.
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            // QueryRow takes (date, label, amount, code, number); here the label slot carries the
            // customer name from the gere join, which is empty text when no gere row matches.
            rows.Add(new QueryRow(mday, name, amt, code, no1));
        }

        // 정렬 · 제한
        var sorted = p.Desc ? rows.OrderByDescending(r => r.Amount) : rows.OrderBy(r => r.Amount);
        // Take returns every row when Limit exceeds the count and none when Limit is 0; ties in
        // Amount keep the order the database returned, since LINQ ordering is stable.
        return (sorted.Take(p.Limit).ToList(), sql);
    }

    // 단일 거래처(Target) + Rank → 명세서별 행(날짜 desc / 금액 asc|desc).
    public static async Task<(List<QueryRow> Rows, string Sql)> RunForTargetAsync(QueryPlan p)
    {
        // mtig.gs = 금액, mtig.bigo = 비고
        string sql =
            $"SELECT m.mday, m.no1, m.bigo, m.gs AS amt " +
            $"FROM mtig m " +
            $"WHERE m.mgu={p.Mgu} AND m.code={p.TargetCode} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        // No gere join is made here: every row belongs to TargetCode, so the label slot of
        // QueryRow carries the bigo note instead of a name and the code slot is left empty.
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<QueryRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            string no1  = Moa.MoaNull(r["no1"]);
            string bigo = Moa.MoaNull(r["bigo"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            rows.Add(new QueryRow(mday, bigo, amt, "", no1));
        }
        // 정렬 토큰이 있으면 금액, 아니면 날짜 기준
        IEnumerable<QueryRow> sorted;
        // HasRankToken switches to ranking by amount; otherwise rows come newest first, which
        // works on the mday text because a fixed-width YYYY-MM-DD string sorts in date order.
        if (p.HasRankToken)
            sorted = p.Desc ? rows.OrderByDescending(r => r.Amount) : rows.OrderBy(r => r.Amount);
        else
            sorted = rows.OrderByDescending(r => r.Mday);
        return (sorted.Take(p.Limit).ToList(), sql);
    }

    // 거래처별 합계 (mtig.code 기준으로 묶음)
    public static async Task<List<GroupRow>> RunGroupedByCustomerAsync(QueryPlan p)
    {
        var sql =
            $"SELECT m.code, g.name, m.gs AS amt " +
            $"FROM mtig m LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE m.mgu={p.Mgu} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);

        // Keyed by the code text; the name is taken from the first row seen for a code and later
        // rows only add to Cnt and Sum, e.g. two rows of 100 and 250 for one code give (name, 2,
        // 350).
        var sums = new Dictionary<string, (string Name, int Cnt, decimal Sum)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string code = Moa.MoaNull(r["code"]);
            string name = Moa.MoaNull(r["name"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            if (sums.TryGetValue(code, out var x))
                sums[code] = (x.Name, x.Cnt + 1, x.Sum + amt);
            else
                sums[code] = (name, 1, amt);
        }

        // Each GroupRow is one customer; Limit is applied after sorting the totals, so the cut
        // keeps the largest or smallest sums rather than the first ones read.
        var items = sums.Select(kv => new GroupRow(kv.Key, kv.Value.Name, kv.Value.Cnt, kv.Value.Sum)).ToList();
        return (p.Desc ? items.OrderByDescending(r => r.Sum) : items.OrderBy(r => r.Sum)).Take(p.Limit).ToList();
    }

    // 채널별 합계 — mtig.code 30~39 대역만 코드별로 묶음
    public static async Task<List<GroupRow>> RunGroupedByChannelAsync(QueryPlan p)
    {
        // Same aggregation as the per-customer grouping, with the extra SQL condition keeping only
        // codes 30 through 39 inclusive.
        var sql =
            $"SELECT m.code, g.name, m.gs AS amt " +
            $"FROM mtig m LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE m.mgu={p.Mgu} " +
            $"AND m.code >= 30 AND m.code <= 39 " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);

        // Totals per channel code, with the first-seen name kept and count and sum accumulated, as
        // in the per-customer grouping.
        var sums = new Dictionary<string, (string Name, int Cnt, decimal Sum)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string code = Moa.MoaNull(r["code"]);
            string name = Moa.MoaNull(r["name"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            if (sums.TryGetValue(code, out var x))
                sums[code] = (x.Name, x.Cnt + 1, x.Sum + amt);
            else
                sums[code] = (name, 1, amt);
        }

        // Sorted by total in the plan's direction and cut to Limit after the whole period has been
        // summed.
        var items = sums.Select(kv => new GroupRow(kv.Key, kv.Value.Name, kv.Value.Cnt, kv.Value.Sum)).ToList();
        return (p.Desc ? items.OrderByDescending(r => r.Sum) : items.OrderBy(r => r.Sum)).Take(p.Limit).ToList();
    }

    // 월별 / 일별 합계 — mday'의 YYYY-MM(byMonth) 또는 YYYY-MM-DD 부분으로 묶음. TargetCode 있으면 단일 거래처 한정.
    public static async Task<List<GroupRow>> RunGroupedByPeriodAsync(QueryPlan p, bool byMonth)
    {
        // With TargetCode set the totals cover one customer; without it they cover every statement
        // of the Mgu in range.
        var extra = p.TargetCode.HasValue ? $" AND m.code={p.TargetCode}" : "";
        var sql =
            $"SELECT m.mday, m.gs FROM mtig m " +
            $"WHERE m.mgu={p.Mgu}{extra} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";

        var t = await MoaDB.DtAsync(sql);
        // Keys are period strings, each holding the statement count and the summed gs for that day
        // or month.
        var sums = new Dictionary<string, (int Cnt, decimal Sum)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            // Rows with no date cannot be placed in any period and are skipped, so they count
            // toward neither Cnt nor Sum.
            if (string.IsNullOrEmpty(mday)) continue;
            // For a month, the first seven characters of YYYY-MM-DD give YYYY-MM; a shorter date
            // string is kept whole and becomes its own key.
            string key = byMonth && mday.Length >= 7 ? mday.Substring(0, 7) : mday; // YYYY-MM or YYYY-MM-DD
            decimal amt = r["gs"] is DBNull ? 0m : Convert.ToDecimal(r["gs"]);
            // A second statement on the same key raises Cnt by one and adds its amount, e.g. 300
            // and 200 in one month give (2, 500).
            if (sums.TryGetValue(key, out var x))
                sums[key] = (x.Cnt + 1, x.Sum + amt);
            else
                sums[key] = (1, amt);
        }

        // 시점 순(ASC)으로 정렬
        return sums.OrderBy(kv => kv.Key, StringComparer.Ordinal)
                   .Select(kv => new GroupRow(kv.Key, kv.Key, kv.Value.Cnt, kv.Value.Sum))
                   .ToList();
    }

    // 품목별 합계 — tsan(명세서 항목).scode 기준 SUM. 품목명은 sang.sname을 LEFT JOIN으로 보충.
    public static async Task<List<ProductRow>> RunGroupedByProductAsync(QueryPlan p)
    {
        // The customer filter is applied to the joined mtig header, since tsan items are tied to
        // their statement only through mgu, mday and no1.
        var extra = p.TargetCode.HasValue ? $" AND m.code={p.TargetCode}" : "";
        // tsan.sname이 비어 있는 항목은 sang.sname으로 폴백
        var sql =
            "SELECT t.scode, COALESCE(NULLIF(t.sname,''), s.sname) AS pname, t.su AS su, t.tgem AS amt " +
            "FROM tsan t " +
            "JOIN mtig m ON t.mgu=m.mgu AND t.mday=m.mday AND t.no1=m.no1 " +
            "LEFT JOIN sang s ON t.scode=s.scode " +
            $"WHERE m.mgu={p.Mgu}{extra} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}' " +
            "AND t.scode > 0";
        // The t.scode > 0 condition drops item lines whose product code is zero or negative, so
        // they never form a group.
        var t = await MoaDB.DtAsync(sql);

        // Cnt counts item lines, not statements: one statement listing the same product twice adds
        // 2.
        var sums = new Dictionary<string, (string Name, decimal Qty, decimal Amt, int Cnt)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string scode = Moa.MoaNull(r["scode"]);
            string name  = Moa.MoaNull(r["pname"]);
            decimal qty  = r["su"]  is DBNull ? 0m : Convert.ToDecimal(r["su"]);
            decimal amt  = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            if (sums.TryGetValue(scode, out var x))
                sums[scode] = (x.Name, x.Qty + qty, x.Amt + amt, x.Cnt + 1);
            else
                sums[scode] = (name, qty, amt, 1);
        }

        var items = sums.Select(kv => new ProductRow(kv.Key, kv.Value.Name, kv.Value.Qty, kv.Value.Amt, kv.Value.Cnt)).ToList();
        // Measure "qty" ranks by summed quantity; any other value, including null, ranks by summed
        // amount.
        IEnumerable<ProductRow> sorted = p.Measure == "qty"
            ? (p.Desc ? items.OrderByDescending(r => r.Qty) : items.OrderBy(r => r.Qty))
            : (p.Desc ? items.OrderByDescending(r => r.Amt) : items.OrderBy(r => r.Amt));
        return sorted.Take(p.Limit).ToList();
    }

    // 한 줄 KPI 요약 — COUNT(*) / SUM / AVG / MAX + VAT/TGS 합
    public static async Task<SummaryResult> RunSummaryAsync(QueryPlan p)
    {
        // COUNT, SUM, AVG and MAX here run over one statement row per mtig record in range,
        // optionally narrowed to TargetCode.
        var extra = p.TargetCode.HasValue ? $" AND m.code={p.TargetCode}" : "";
        var sql =
            "SELECT COUNT(*) AS cnt, SUM(m.gs) AS total, AVG(m.gs) AS avg_, MAX(m.gs) AS mx, " +
            "SUM(m.vat) AS vat, SUM(m.tgs) AS tgs " +
            $"FROM mtig m WHERE m.mgu={p.Mgu}{extra} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);
        // An aggregate with no matching rows still returns one row with COUNT 0 and NULL sums; the
        // DBNull checks below turn those into zeros, and this guard covers a table with no rows at
        // all.
        if (t.Rows.Count == 0) return new SummaryResult(0, 0, 0, 0, 0, 0);
        var r = t.Rows[0];
        // Convert.ToInt32 accepts whichever integer type the driver returns for COUNT(*).
        int cnt = r["cnt"] is DBNull ? 0 : Convert.ToInt32(r["cnt"]);
        decimal total = r["total"] is DBNull ? 0m : Convert.ToDecimal(r["total"]);
        decimal avg   = r["avg_"] is DBNull ? 0m : Convert.ToDecimal(r["avg_"]);
        decimal mx    = r["mx"]   is DBNull ? 0m : Convert.ToDecimal(r["mx"]);
        decimal vat   = r["vat"]  is DBNull ? 0m : Convert.ToDecimal(r["vat"]);
        decimal tgs   = r["tgs"]  is DBNull ? 0m : Convert.ToDecimal(r["tgs"]);
        return new SummaryResult(cnt, total, avg, mx, vat, tgs);
    }

    // 비교 — 현재 기간과 비교 기간의 KPI를 각각 조회
    public static async Task<CompareResult> RunCompareAsync(QueryPlan p)
    {
        // The two summaries run one after the other; the second uses a copy of the plan made with
        // `with`, so Mgu and TargetCode stay the same and only the date range changes to the
        // previous period.
        var cur  = await RunSummaryAsync(p);
        var prev = await RunSummaryAsync(p with { FromYmd = p.PrevFromYmd, ToYmd = p.PrevToYmd });
        return new CompareResult(cur, prev, p.PeriodLabel, p.PrevLabel);
    }

    // 재고 — 제품별 현재고(sangc.cjg) 합. scode 있으면 한 품목만
    public static async Task<List<StockRow>> RunStockAsync(QueryPlan p)
    {
        // A TargetScode that is missing or not an integer is ignored, so the query then covers
        // every product.
        string where = "";
        if (!string.IsNullOrEmpty(p.TargetScode) && int.TryParse(p.TargetScode, out int sc))
            where = $" WHERE c.scode={sc}";

        // sang.sname이 NULL인 제품도 LEFT JOIN으로 누락되지 않게
        var sql = "SELECT c.scode, s.sname, s.kug, c.cjg FROM sangc c LEFT JOIN sang s ON c.scode=s.scode" + where;
        var t = await MoaDB.DtAsync(sql);

        // sangc may hold several rows per scode; their cjg values are added into one stock figure
        // per product.
        var sums = new Dictionary<string, (string Name, string Kug, decimal Stock)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string scode = Moa.MoaNull(r["scode"]);
            string name  = Moa.MoaNull(r["sname"]);
            string kug   = Moa.MoaNull(r["kug"]);
            decimal stock = r["cjg"] is DBNull ? 0m : Convert.ToDecimal(r["cjg"]);
            if (sums.TryGetValue(scode, out var x))
                sums[scode] = (x.Name, x.Kug, x.Stock + stock);
            else
                sums[scode] = (name, kug, stock);
        }

        // Products at zero or below are dropped before the threshold test, e.g. with CompareOp
        // "lt" and Threshold 10, stock 4 is kept while 0 and 12 are not.
        var items = sums
            .Where(kv => kv.Value.Stock > 0 && PassCondition(kv.Value.Stock, p.CompareOp, p.Threshold))
            .Select(kv => new StockRow(kv.Key, kv.Value.Name, kv.Value.Kug, kv.Value.Stock))
            .ToList();
        return (p.Desc ? items.OrderByDescending(r => r.Stock) : items.OrderBy(r => r.Stock)).Take(p.Limit).ToList();
    }

    // 재고 부족 — sangc.cjg < cjj (제품별 합계). 부족량 큰 순
    public static async Task<List<ShortageRow>> RunStockShortageAsync(QueryPlan p)
    {
        // Reads every sangc row with no plan filter; only Limit from the plan is used.
        var sql = "SELECT c.scode, s.sname, s.kug, c.cjg, c.cjj FROM sangc c LEFT JOIN sang s ON c.scode=s.scode";
        var t = await MoaDB.DtAsync(sql);

        var sums = new Dictionary<string, (string Name, string Kug, decimal Stock, decimal MinStock)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string scode = Moa.MoaNull(r["scode"]);
            string name  = Moa.MoaNull(r["sname"]);
            string kug   = Moa.MoaNull(r["kug"]);
            decimal stock = r["cjg"] is DBNull ? 0m : Convert.ToDecimal(r["cjg"]);
            decimal min   = r["cjj"] is DBNull ? 0m : Convert.ToDecimal(r["cjj"]);
            // Both current stock and minimum stock are summed per product across its sangc rows.
            if (sums.TryGetValue(scode, out var x))
                sums[scode] = (x.Name, x.Kug, x.Stock + stock, x.MinStock + min);
            else
                sums[scode] = (name, kug, stock, min);
        }

        // Products with no minimum set (MinStock 0 or less) are never short; the rest are short
        // when stock is below minimum.
        return sums
            .Where(kv => kv.Value.MinStock > 0 && kv.Value.Stock < kv.Value.MinStock)
            .Select(kv =>
            {
                // Shortage is minimum minus stock, e.g. cjj 10 and cjg 3 give 7; results always
                // run largest shortage first, whatever Desc says.
                decimal shortage = kv.Value.MinStock - kv.Value.Stock;
                return new ShortageRow(kv.Key, kv.Value.Name, kv.Value.Kug, kv.Value.Stock, kv.Value.MinStock, shortage);
            })
            .OrderByDescending(r => r.Short)
            .Take(p.Limit)
            .ToList();
    }

    // 한 품목 판매이력 — tsan(항목)에서 scode로 명세서 찾고 mtig 거래처 매핑. TargetScode(품목코드) 필수
    public static async Task<List<ProductSaleRow>> RunForProductTargetAsync(QueryPlan p)
    {
        // int.TryParse fails on null, empty or non-numeric text, so such a TargetScode yields an
        // empty list without querying.
        if (!int.TryParse(p.TargetScode, out int sc)) return new();

        var sql =
            "SELECT m.mday, g.name, t.su, t.tgem AS amt " +
            "FROM tsan t JOIN mtig m ON t.mgu=m.mgu AND t.mday=m.mday AND t.no1=m.no1 " +
            "LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE t.scode={sc} AND m.mgu={p.Mgu} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        // One row per item line of the product, carrying the statement date from mtig and the
        // customer name from gere.
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<ProductSaleRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            string name = Moa.MoaNull(r["name"]);
            decimal qty = r["su"]  is DBNull ? 0m : Convert.ToDecimal(r["su"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            rows.Add(new ProductSaleRow(mday, name, qty, amt));
        }

        IEnumerable<ProductSaleRow> sorted;
        // As with statements, HasRankToken ranks by amount and otherwise the newest dates come
        // first.
        if (p.HasRankToken)
            sorted = p.Desc ? rows.OrderByDescending(r => r.Amt) : rows.OrderBy(r => r.Amt);
        else
            sorted = rows.OrderByDescending(r => r.Mday);
        return sorted.Take(p.Limit).ToList();
    }

    // 한 품목을 거래처별 합계 — tsan JOIN mtig 후 거래처 코드별로 묶음
    public static async Task<List<GroupRow>> RunProductByCustomerAsync(QueryPlan p)
    {
        // Without a numeric product code there is nothing to group, so an empty list is returned.
        if (!int.TryParse(p.TargetScode, out int sc)) return new();

        var sql =
            "SELECT m.code, g.name, t.tgem AS amt " +
            "FROM tsan t JOIN mtig m ON t.mgu=m.mgu AND t.mday=m.mday AND t.no1=m.no1 " +
            "LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE t.scode={sc} AND m.mgu={p.Mgu} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);

        // Groups the product's item amounts by the customer code of each statement; Cnt counts
        // item lines.
        var sums = new Dictionary<string, (string Name, int Cnt, decimal Sum)>();
        foreach (System.Data.DataRow r in t.Rows)
        {
            string code = Moa.MoaNull(r["code"]);
            string name = Moa.MoaNull(r["name"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            if (sums.TryGetValue(code, out var x))
                sums[code] = (x.Name, x.Cnt + 1, x.Sum + amt);
            else
                sums[code] = (name, 1, amt);
        }

        var items = sums.Select(kv => new GroupRow(kv.Key, kv.Value.Name, kv.Value.Cnt, kv.Value.Sum)).ToList();
        return (p.Desc ? items.OrderByDescending(r => r.Sum) : items.OrderBy(r => r.Sum)).Take(p.Limit).ToList();
    }

    // 한 품목의 총 판매수량 + 총 매출(구간 내)
    public static async Task<ProductSummary> RunProductSummaryAsync(QueryPlan p)
    {
        // A missing or non-numeric product code gives an all-zero summary rather than a query.
        if (!int.TryParse(p.TargetScode, out int sc)) return new(0, 0, 0);

        var sql =
            "SELECT COUNT(*) AS cnt, SUM(t.su) AS qty, SUM(t.tgem) AS total " +
            "FROM tsan t JOIN mtig m ON t.mgu=m.mgu AND t.mday=m.mday AND t.no1=m.no1 " +
            $"WHERE t.scode={sc} AND m.mgu={p.Mgu} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);
        // COUNT with no matching lines comes back as 0 and the SUMs as NULL, which the DBNull
        // checks turn into 0.
        if (t.Rows.Count == 0) return new(0, 0, 0);
        var r = t.Rows[0];
        int cnt = r["cnt"] is DBNull ? 0 : Convert.ToInt32(r["cnt"]);
        decimal qty = r["qty"] is DBNull ? 0m : Convert.ToDecimal(r["qty"]);
        decimal total = r["total"] is DBNull ? 0m : Convert.ToDecimal(r["total"]);
        return new(cnt, qty, total);
    }

    // 임계값 비교 — "10개 미만"·"500개 이상" 같은 발화의 임계 비교에 사용
    internal static bool PassCondition(decimal v, string op, decimal? th)
    {
        // A missing operator or threshold means no filtering, and an unknown operator also passes
        // every value; e.g. v 500 with th 500 passes "gte" but not "gt".
        if (string.IsNullOrEmpty(op) || th == null) return true;
        return op switch
        {
            "gte" => v >= th.Value,
            "gt"  => v >  th.Value,
            "lte" => v <= th.Value,
            "lt"  => v <  th.Value,
            _     => true,
        };
    }

    // 발주 건수 — ord.jdate 범위, 미출고는 gu<2
    public static async Task<int> RunOrderCountAsync(QueryPlan p)
    {
        // The upper bound gets " 23:59:59" inside the literal, so jdate values carrying a time on
        // the last day still fall in range; this count has no Mgu filter.
        var where = $"jdate >= '{Lit(p.FromYmd)}' AND jdate <= '{Lit(p.ToYmd)} 23:59:59'";
        // OrderPrePacking restricts the count to orders with gu below 2.
        if (p.OrderPrePacking) where = "gu < 2 AND " + where;

        var sql = $"SELECT COUNT(*) AS cnt FROM ord WHERE {where}";
        var t = await MoaDB.DtAsync(sql);
        if (t.Rows.Count == 0 || t.Rows[0]["cnt"] is DBNull) return 0;
        return Convert.ToInt32(t.Rows[0]["cnt"]);
    }

    // 이익 — tsan.tgem(판매금액) − igem(원가) = 기간 내 이익. 이익률 = 이익/매출
    public static async Task<ProfitResult> RunProfitAsync(QueryPlan p)
    {
        // This query filters on mgu=21 written into the SQL rather than the plan's Mgu, and reads
        // tsan item lines only, so cnt counts item lines.
        var sql =
            $"SELECT SUM(tgem) AS sale, SUM(igem) AS cost, COUNT(*) AS cnt " +
            $"FROM tsan WHERE mgu=21 AND mday >= '{Lit(p.FromYmd)}' AND mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);
        if (t.Rows.Count == 0) return new(0, 0, 0, 0, 0);
        var r = t.Rows[0];
        decimal sale = r["sale"] is DBNull ? 0m : Convert.ToDecimal(r["sale"]);
        decimal cost = r["cost"] is DBNull ? 0m : Convert.ToDecimal(r["cost"]);
        int cnt      = r["cnt"]  is DBNull ? 0  : Convert.ToInt32(r["cnt"]);
        decimal profit = sale - cost;
        // Rate is percent of sales rounded to one decimal, e.g. sale 200 and cost 150 give profit
        // 50 and rate 25.0; Math.Round defaults to banker's rounding, and sales of zero or less
        // give 0 instead of dividing.
        decimal rate = sale > 0 ? Math.Round(profit / sale * 100, 1) : 0m;
        return new(sale, cost, profit, rate, cnt);
    }

    // 미입금 — 거래처별 마지막 명세서(mkey 최대)의 잔액 hms ≠ 0
    public static async Task<List<ReceivableRow>> RunReceivableAsync(QueryPlan p)
    {
        // The cutoff is the local clock's date, not the plan's range, so the balance reflects
        // every statement up to today.
        string today = System.DateTime.Now.ToString("yyyy-MM-dd");
        string extra = p.TargetCode.HasValue ? $" AND code={p.TargetCode}" : "";
        // With a TargetCode that customer is returned even at a zero balance; without one, only
        // customers whose latest balance is non-zero appear.
        string outerWhere = p.TargetCode.HasValue ? $" WHERE G.code={p.TargetCode}" : " WHERE M.hms <> 0";
        // The inner query finds each customer's highest mkey on or before today, and the join back
        // to mtig on that mkey fetches that one statement's hms.
        var sql =
            "SELECT G.code, G.name, M.hms " +
            "FROM ((SELECT code, MAX(mkey) AS mkey FROM mtig " +
            $"WHERE mgu={p.Mgu} AND mday <= '{today}'{extra} GROUP BY code) X " +
            "INNER JOIN mtig M ON X.mkey = M.mkey) INNER JOIN gere G ON X.code = G.code" + outerWhere;
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<ReceivableRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string code  = Moa.MoaNull(r["code"]);
            string name  = Moa.MoaNull(r["name"]);
            decimal hms  = r["hms"] is DBNull ? 0m : Convert.ToDecimal(r["hms"]);
            rows.Add(new ReceivableRow(code, name, hms));
        }
        // The threshold test runs after the query, so CompareOp and Threshold narrow the non-zero
        // balances further before sorting and Limit.
        var filtered = rows.Where(r => PassCondition(r.Hms, p.CompareOp, p.Threshold));
        return (p.Desc ? filtered.OrderByDescending(r => r.Hms) : filtered.OrderBy(r => r.Hms)).Take(p.Limit).ToList();
    }

    // 미수금 추이(거래처별): 단일 거래처 한정. 기준일(지난 달들의 말일과 오늘)마다 그 날짜까지의
    // 명세서 중 mkey가 가장 큰 명세서의 hms를 그 시점 잔액으로 잡고, 직전 기준일 대비 증감을 함께 반환
    public static async Task<List<ReceivableTrendRow>> RunReceivableTrendAsync(QueryPlan p)
    {
        // A trend only makes sense for one customer, so no TargetCode means an empty list.
        if (!p.TargetCode.HasValue) return new();
        // No date bound is applied, because the balance at each base date depends on the
        // customer's full history.
        var sql = $"SELECT mday, mkey, hms FROM mtig WHERE code={p.TargetCode} AND mgu={p.Mgu} ORDER BY mday, mkey";
        var t = await MoaDB.DtAsync(sql);
        var txs = new List<(string Mday, long MkeyNum, decimal Hms)>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            long mkeyNum = r["mkey"] is DBNull ? 0 : Convert.ToInt64(r["mkey"]);
            decimal hms = r["hms"] is DBNull ? 0m : Convert.ToDecimal(r["hms"]);
            txs.Add((mday, mkeyNum, hms));
        }
        // Re-sorted in memory so the merge loop below can walk transactions in ascending date
        // order whatever order the database collation gave.
        txs = txs.OrderBy(e => e.Mday).ThenBy(e => e.MkeyNum).ToList();

        var baseDates = BuildTrendBaseDates(System.DateTime.Now.Date, p.MonthCount);
        var rows = new List<ReceivableTrendRow>(baseDates.Count);
        int txIdx = 0;
        decimal curHms = 0m;
        // Starting at -1 lets a statement whose mkey was read as 0 still become the current one.
        long curMkey = -1;
        bool anyTx = false;
        decimal prevBalance = 0m;
        bool first = true;
        foreach (var baseDate in baseDates)
        {
            string dt = baseDate.ToString("yyyy-MM-dd");
            // Advances through every transaction dated on or before the base date; transactions
            // already consumed stay consumed for later base dates, so the whole history is walked
            // once.
            while (txIdx < txs.Count && string.CompareOrdinal(txs[txIdx].Mday, dt) <= 0)
            {
                // The balance follows the highest mkey seen so far, not simply the last
                // transaction by date.
                if (txs[txIdx].MkeyNum > curMkey)
                {
                    curMkey = txs[txIdx].MkeyNum;
                    curHms = txs[txIdx].Hms;
                }
                anyTx = true;
                txIdx++;
            }
            // A base date before the customer's first transaction reports a zero balance.
            decimal balance = anyTx ? curHms : 0m;
            // The first base date has no predecessor and gets delta 0; e.g. balances 100, 150, 120
            // give deltas 0, 50, -30.
            decimal delta = first ? 0m : balance - prevBalance;
            string label = $"{baseDate:yy-MM}";
            rows.Add(new ReceivableTrendRow(label, dt, balance, delta));
            prevBalance = balance;
            first = false;
        }
        return rows;
    }

    /// <summary>
    /// Produces monthCount base dates: the last day of each of the previous monthCount - 1 months,
    /// oldest first, then today; monthCount 1 gives only today.
    /// </summary>
    static List<System.DateTime> BuildTrendBaseDates(System.DateTime today, int monthCount)
    {
        var list = new List<System.DateTime>(monthCount);
        for (int i = monthCount - 1; i >= 1; i--)
        {
            // Starting from the first of the current month keeps AddMonths from clamping a day
            // such as the 31st.
            var firstOfMonth = new System.DateTime(today.Year, today.Month, 1).AddMonths(-i);
            // One month ahead minus one day lands on the month's true last day, including 28 or 29
            // in February.
            var lastOfMonth = firstOfMonth.AddMonths(1).AddDays(-1);
            list.Add(lastOfMonth);
        }
        list.Add(today);
        return list;
    }

    // 입금내역 — mtig.ig (입금액) > 0 행. 정렬 토큰이 있으면 금액, 아니면 날짜 최근순
    public static async Task<List<ReceiptRow>> RunReceiptAsync(QueryPlan p)
    {
        // Only statements with a positive ig amount are listed, optionally for one customer.
        var extra = p.TargetCode.HasValue ? $" AND m.code={p.TargetCode}" : "";
        var sql =
            "SELECT m.mday, g.name, m.bigo, m.ig AS amt " +
            "FROM mtig m LEFT JOIN gere g ON m.code=g.code " +
            $"WHERE m.mgu={p.Mgu} AND m.ig > 0{extra} " +
            $"AND m.mday >= '{Lit(p.FromYmd)}' AND m.mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<ReceiptRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            string name = Moa.MoaNull(r["name"]);
            string bigo = Moa.MoaNull(r["bigo"]);
            decimal amt = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            rows.Add(new ReceiptRow(mday, name, bigo, amt));
        }
        // A rank token orders by received amount; otherwise the newest dates come first, as in the
        // other listings.
        if (p.HasRankToken)
            return (p.Desc ? rows.OrderByDescending(r => r.Amt) : rows.OrderBy(r => r.Amt)).Take(p.Limit).ToList();
        return rows.OrderByDescending(r => r.Mday).Take(p.Limit).ToList();
    }

    // 견적 — kenf(견적)에서 거래처 코드로 조회. kday는 견적일, gs는 합계. 견적번호 큰 순.
    public static async Task<(List<QueryRow>, string)> RunQuoteAsync(QueryPlan p)
    {
        // Quotes are read for TargetCode with no date range and no Mgu filter.
        var sql = $"SELECT kcode, kday, gs FROM kenf WHERE code={p.TargetCode}";
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<QueryRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string kcode = Moa.MoaNull(r["kcode"]);
            string kday  = Moa.MoaNull(r["kday"]);
            decimal gs   = r["gs"] is DBNull ? 0m : Convert.ToDecimal(r["gs"]);
            // The quote number is stored in the No1 slot so the sort below can read it, and the
            // label slot gets the quote prefix plus that number.
            rows.Add(new QueryRow(kday, "견적 " + kcode, gs, "", kcode));
        }
        // Quote numbers sort numerically, so 10 ranks above 9; a number that does not parse counts
        // as 0 and falls behind positive numbers.
        var sorted = rows.OrderByDescending(r => {
            int k = 0; int.TryParse(r.No1, out k); return k;
        });
        return (sorted.Take(p.Limit).ToList(), sql);
    }

    // 세금계산서 — tvat(세금계산서)에서 거래처 코드로 조회. mday 최근순.
    public static async Task<(List<QueryRow>, string)> RunTaxInvoiceAsync(QueryPlan p)
    {
        // Tax invoices are read for TargetCode within the plan's range; each row gets the same
        // fixed label and the gem amount.
        var sql = $"SELECT mday, gem, vat FROM tvat WHERE code={p.TargetCode} " +
                  $"AND mday >= '{Lit(p.FromYmd)}' AND mday <= '{Lit(p.ToYmd)}'";
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<QueryRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            decimal gem = r["gem"] is DBNull ? 0m : Convert.ToDecimal(r["gem"]);
            rows.Add(new QueryRow(mday, "세금계산서", gem, "", ""));
        }
        return (rows.OrderByDescending(r => r.Mday).Take(p.Limit).ToList(), sql);
    }

    // 서비스 요청 — ser(서비스 요청) LEFT JOIN dam(담당자). FromYmd가 '0000-00-00'이면 기간 제한 없음.
    public static async Task<List<ServiceRow>> RunServiceAsync(QueryPlan p)
    {
        // The "0000-00-00" marker in FromYmd drops the WHERE clause, so every service request is
        // read.
        var extra = p.FromYmd != "0000-00-00"
            ? $" WHERE s.mday >= '{Lit(p.FromYmd)}' AND s.mday <= '{Lit(p.ToYmd)}'"
            : "";
        // The assignee's name is aliased as dam, so the dam column read below holds the name
        // rather than the join key; requests with no matching dam row keep an empty name.
        var sql =
            "SELECT s.mday, s.jek, s.svname, d.dname AS dam, s.gu " +
            "FROM ser s LEFT JOIN dam d ON s.dam=d.dam" + extra;
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<ServiceRow>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string mday = Moa.MoaNull(r["mday"]);
            string jek  = Moa.MoaNull(r["jek"]);
            string svname = Moa.MoaNull(r["svname"]);
            string dam  = Moa.MoaNull(r["dam"]);
            rows.Add(new ServiceRow(mday, jek, svname, dam));
        }
        return rows.OrderByDescending(r => r.Mday).Take(p.Limit).ToList();
    }

    // 명세서 항목 조회 — tsan(명세서 항목)에서 mday·no1로 조회. 반환: (scode, name, kug, su, amt)
    public static async Task<List<(string Scode, string Name, string Kug, decimal Su, decimal Amt)>> RunItemsAsync(int mgu, string mday, string no1)
    {
        // mday는 'YYYY-MM-DD' 포맷이어야 함 (sanity check). no1은 숫자만 허용
        if (mday.Length != 10 || mday[4] != '-' || mday[7] != '-') return new();
        // A date not shaped like YYYY-MM-DD or a no1 that is not an integer gives an empty list
        // before any query runs.
        if (!int.TryParse(no1, out int no1n)) return new();
        // Item name and kug fall back to the sang values when the tsan copies are empty, and ORDER
        // BY t.no2 keeps the lines in their order within the statement.
        var sql =
            "SELECT t.scode, COALESCE(NULLIF(t.sname,''), s.sname) AS pname, COALESCE(NULLIF(t.kug,''), s.kug) AS kug, t.su AS su, t.tgem AS amt " +
            "FROM tsan t LEFT JOIN sang s ON t.scode=s.scode " +
            $"WHERE t.mgu={mgu} AND t.mday='{Lit(mday)}' AND t.no1={no1n} " +
            "ORDER BY t.no2";
        var t = await MoaDB.DtAsync(sql);
        var rows = new List<(string, string, string, decimal, decimal)>(t.Rows.Count);
        foreach (System.Data.DataRow r in t.Rows)
        {
            string scode = Moa.MoaNull(r["scode"]);
            string name  = Moa.MoaNull(r["pname"]);
            string kug   = Moa.MoaNull(r["kug"]);
            decimal su   = r["su"]  is DBNull ? 0m : Convert.ToDecimal(r["su"]);
            decimal amt  = r["amt"] is DBNull ? 0m : Convert.ToDecimal(r["amt"]);
            rows.Add((scode, name, kug, su, amt));
        }
        return rows;
    }

    // SQL 문자열 리터럴 안에 넣을 값의 작은따옴표를 이스케이프
    static string Lit(string s) => s?.Replace("'", "''");

    // 컬럼명으로 쓰일 값에서 영문·숫자·밑줄 외의 문자를 제거
    static string Ident(string s) => string.Concat((s ?? "").Where(ch => char.IsLetterOrDigit(ch) || ch == '_'));
}
