/*
 * Database-free tests of three rule components. ResultComparer judges a generated result table
 * against an answer table. SqlGuard accepts a single SELECT or SHOW and appends a LIMIT when there
 * is none. QueryPlanner turns classified tokens into a plan with a period, entity, grouping and
 * limit.
 */
using System.Data;
using FenteRia.Services;

namespace FenteRia.Tests;

public class ResultComparerTests
{
    /// <summary>
    /// Every column is typed object, so one column can mix strings, integers and decimals.
    /// </summary>
    static DataTable Table(string[] cols, params object[][] rows)
    {
        var t = new DataTable();
        foreach (var c in cols) t.Columns.Add(c, typeof(object));
        foreach (var r in rows) t.Rows.Add(r);
        return t;
    }

    [Fact]
    public void ColumnOrderAndNumberTypesDoNotMatter()
    {
        var answer = Table(["name", "amt"], ["한빛", 1000m], ["푸른", 20]);
        // Columns are matched by name in any order and numbers by value, so "20.00" equals 20 and
        // 1000 equals 1000m.
        var generated = Table(["amt", "name"], ["20.00", "푸른"], [1000, "한빛"]);
        Assert.Equal("pass", ResultComparer.Compare(generated, answer).Verdict);
        var wrong = Table(["amt", "name"], [21, "푸른"], [1000, "한빛"]);
        Assert.Equal("fail", ResultComparer.Compare(wrong, answer).Verdict);
    }

    [Fact]
    public void ExtraColumnsAreAllowedWhenTheAnswersColumnsAreThere()
    {
        var answer = Table(["name"], ["한빛"]);
        var generated = Table(["name", "code"], ["한빛", 1001]);
        // Extra generated columns are accepted as long as every answer column is present, and the
        // detail says so.
        Assert.Equal("일치 (컬럼 과다 허용)", ResultComparer.Compare(generated, answer).Detail);
    }

    [Fact]
    public void LimitOfTheGeneratedSqlIsLenient()
    {
        var answer = Table(["n"], [1], [2], [3]);
        var generated = Table(["n"], [3], [1]);
        // With LIMIT 2 in the generated SQL and no limit in the answer SQL, two rows that all
        // appear in the answer pass. The comparison fails if the answer SQL has its own LIMIT, if
        // a row is missing from the answer, or if the result is empty.
        var ok = ResultComparer.Compare(generated, answer, "SELECT n FROM t LIMIT 2", "SELECT n FROM t");
        Assert.Equal(("pass", "일치 (LIMIT 2 상한 정합)"), (ok.Verdict, ok.Detail));
        Assert.Equal("fail", ResultComparer.Compare(generated, answer, "SELECT n FROM t LIMIT 2", "SELECT n FROM t LIMIT 3").Verdict);
        Assert.Equal("fail", ResultComparer.Compare(Table(["n"], [4], [1]), answer, "SELECT n FROM t LIMIT 2", "SELECT n FROM t").Verdict);
        Assert.Equal("fail", ResultComparer.Compare(Table(["n"]), answer, "SELECT n FROM t LIMIT 200", "SELECT n FROM t").Verdict);
    }

    [Fact]
    public void ValuesMatchWhenColumnNamesDiffer()
    {
        var answer = Table(["name", "amt"], ["한빛", 1000], ["푸른", 20]);
        // With no shared column names, each answer row is matched by its values wherever they sit.
        // Packing both answer rows into one generated row fails.
        var generated = Table(["a", "b", "c"], ["한빛", 1000, "x"], [20, "푸른", "y"]);
        Assert.Equal("일치 (값기반 매칭, 컬럼명 무관)", ResultComparer.Compare(generated, answer).Detail);
        var oneRowForTwo = Table(["a", "b", "c", "d"], ["한빛", 1000, "푸른", 20]);
        Assert.Equal("fail", ResultComparer.Compare(oneRowForTwo, answer).Verdict);
    }

    [Fact]
    public void EmptyAnswerCannotBeJudged()
        => Assert.Equal("invalid", ResultComparer.Compare(Table(["n"], [1]), Table(["n"])).Verdict);
}

/// <summary>
/// Each refusal reports a fixed reason, and a forbidden word is caught even inside a subquery.
/// </summary>
public class SqlGuardTests
{
    [Theory]
    [InlineData("DELETE FROM gere", "SELECT/SHOW만 허용")]
    [InlineData("SELECT * FROM gere; DROP TABLE gere", "복수 SQL 금지")]
    [InlineData("SELECT * FROM gere -- x", "SQL 주석 금지")]
    [InlineData("SELECT * FROM gere WHERE code IN (SELECT 1) AND EXISTS (DELETE FROM ord)", "금지 SQL: DELETE")]
    [InlineData("SELECT name FROM gere INTO OUTFILE '/tmp/gere.txt'", "금지 SQL: OUTFILE")]
    public void RefusesWhatIsNotOneSelect(string sql, string reason)
        => Assert.Equal((false, reason), (SqlGuard.Guard(sql).ok, SqlGuard.Guard(sql).error));

    [Fact]
    public void AddsALimitWhenThereIsNone()
    {
        // Surrounding spaces and a trailing semicolon are removed before LIMIT 100 is appended. An
        // existing limit keeps the query exactly as written, and SHOW gets no limit.
        Assert.Equal((true, "SELECT name FROM gere LIMIT 100", ""), SqlGuard.Guard(" SELECT name FROM gere; "));
        Assert.Equal("select name from gere limit 5", SqlGuard.Guard("select name from gere limit 5").sql);
        Assert.Equal("SHOW TABLES", SqlGuard.Guard("SHOW TABLES").sql);
    }
}

public class QueryPlannerTests
{
    /// <summary>
    /// Builds a token whose text is its canonical name, with an optional numeric value.
    /// </summary>
    static ClassifiedToken T(string category, string canonical, long? value = null)
        => new() { Category = category, Canonical = canonical, Text = canonical, Value = value };

    static string Day(int offset) => DateTime.Today.AddDays(offset).ToString("yyyy-MM-dd");

    [Fact]
    public void ResolvesPeriods()
    {
        // this_week runs from Monday to the following Sunday and contains today, and last_month
        // runs from its first day to its last. n_days 30 covers today and the 29 days before it,
        // recent_days means seven days, and n_months 3 starts on the first of the month two months
        // back.
        var week = QueryPlanner.ResolvePeriod("this_week", null);
        Assert.Equal(DayOfWeek.Monday, DateTime.Parse(week.FromYmd).DayOfWeek);
        Assert.Equal(DateTime.Parse(week.FromYmd).AddDays(6), DateTime.Parse(week.ToYmd));
        Assert.InRange(DateTime.Today, DateTime.Parse(week.FromYmd), DateTime.Parse(week.ToYmd));
        var first = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);
        Assert.Equal((first.AddMonths(-1).ToString("yyyy-MM-dd"), first.AddDays(-1).ToString("yyyy-MM-dd"), "지난달"),
            QueryPlanner.ResolvePeriod("last_month", null));
        Assert.Equal((Day(-29), Day(0), "최근30일"), QueryPlanner.ResolvePeriod("n_days", 30));
        Assert.Equal((Day(-6), Day(0), "최근7일"), QueryPlanner.ResolvePeriod("recent_days", null));
        Assert.Equal((first.AddMonths(-2).ToString("yyyy-MM-dd"), Day(0), "최근3개월"), QueryPlanner.ResolvePeriod("n_months", 3));
    }

    [Fact]
    public void FiltersComeBeforeEverythingElse()
    {
        // A filter token decides the plan whatever else is present. soldout gives a stock-shortage
        // plan with limit 20, and unshipped gives a pre-packing order plan for today.
        var shortage = QueryPlanner.Build([T("filter", "soldout"), T("staff", "kim")]);
        Assert.True(shortage.IsStockShortage && shortage.Supported);
        Assert.Equal(20, shortage.Limit);
        var trend = QueryPlanner.Build([T("filter", "has_receivable"), T("aggregate", "trend")]);
        Assert.False(trend.Supported);
        var unshipped = QueryPlanner.Build([T("filter", "unshipped")]);
        Assert.True(unshipped.IsOrder && unshipped.OrderPrePacking);
        Assert.Equal(("오늘 포장 전", Day(0)), (unshipped.PeriodLabel, unshipped.FromYmd));
        Assert.Equal("아직 단순 전표 랭킹만 지원 (집계·조건 조회는 다음 단계)", QueryPlanner.Build([T("entity", "sales"), T("channel", "coupang")]).Reason);
    }

    [Fact]
    public void SalesRankingTakesGroupPeriodAndLimit()
    {
        // The order of the tokens does not matter here. Sales maps to mgu 21 and purchase to mgu
        // 11, and a count token sets the limit.
        var p = QueryPlanner.Build([T("period", "last_month"), T("group_by", "by_customer"), T("entity", "sales"), T("limit", "count", 5)]);
        Assert.Equal(("sales", 21, "by_customer", 5, "지난달"), (p.Entity, p.Mgu, p.GroupBy, p.Limit, p.PeriodLabel));
        var byMonth = QueryPlanner.Build([T("entity", "purchase"), T("group_by", "by_month")]);
        Assert.Equal((11, "올해"), (byMonth.Mgu, byMonth.PeriodLabel));
        // A resolved customer with no tokens gives a sales plan for the whole period with limit
        // 50.
        var customer = QueryPlanner.Build([], "거래처", "1001", "한빛농장");
        Assert.Equal((1001L, 50, "전체", "sales"), (customer.TargetCode, customer.Limit, customer.PeriodLabel, customer.Entity));
        // Here recent_days ends up labelled 전체 and rank min turns Desc off. On the next line
        // n_days 30 wins over recent_days.
        var recent = QueryPlanner.Build([T("entity", "sales"), T("period", "recent_days"), T("limit", "count", 3), T("rank", "min")]);
        Assert.Equal(("전체", 3, false), (recent.PeriodLabel, recent.Limit, recent.Desc));
        Assert.Equal("최근30일", QueryPlanner.Build([T("period", "recent_days"), T("period", "n_days", 30), T("entity", "sales")]).PeriodLabel);
        var compare = QueryPlanner.Build([T("entity", "sales"), T("aggregate", "compare")]);
        Assert.Equal(("이번달", "지난달"), (compare.PeriodLabel, compare.PrevLabel));
        Assert.False(QueryPlanner.Build([T("period", "today")]).Supported);
    }

    [Fact]
    public void OtherEntitiesHaveTheirOwnPlans()
    {
        // The stock plan takes the ea value as its threshold and gte as its operator, yet its
        // limit is 200 despite the count of 5. A receivable trend asked for 30 months is capped at
        // 24.
        var stock = QueryPlanner.Build([T("entity", "stock"), T("unit", "ea", 100), T("compare_op", "gte"), T("limit", "count", 5)]);
        Assert.Equal((true, "gte", 100m, 200), (stock.IsStock, stock.CompareOp, stock.Threshold, stock.Limit));
        var receivable = QueryPlanner.Build([T("entity", "receivable"), T("rank", "recent")]);
        Assert.Equal((true, 21, false), (receivable.IsReceivable, receivable.Mgu, receivable.Desc));
        Assert.Equal(11, QueryPlanner.Build([T("entity", "payable")]).Mgu);
        var trend = QueryPlanner.Build([T("entity", "receivable"), T("aggregate", "trend"), T("period", "n_months", 30)], "거래처", "1001");
        Assert.Equal((true, 24), (trend.IsReceivableTrend, trend.MonthCount));
        Assert.False(QueryPlanner.Build([T("entity", "quote")]).Supported);
        var tax = QueryPlanner.Build([T("entity", "tax_invoice")], "거래처", "1001");
        Assert.Equal(("전체", 30), (tax.PeriodLabel, tax.Limit));
        Assert.True(QueryPlanner.Build([T("entity", "receipt")]).IsReceipt);
        Assert.True(QueryPlanner.Build([T("entity", "service")]).IsService);
        var profit = QueryPlanner.Build([T("entity", "profit")]);
        Assert.Equal(("이번달", true), (profit.PeriodLabel, profit.IsProfit));
    }
}
