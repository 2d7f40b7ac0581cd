/*
 * Runs the goldset cases through EvalRunner in local mode and checks the results and the console
 * and Markdown reports built from them. It also checks that GoldsetLoader skips malformed rows and
 * reads the params and enabled columns.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class EvalTests
{
    public static string Goldset => Path.Combine(AppContext.BaseDirectory, "docs", "goldset.tsv");

    [Fact]
    public async Task LocalEvalPassesTheCatalogCases()
    {
        var cases = GoldsetLoader.Load(Goldset);
        var done = new List<int>();
        // The progress callback records the total it is passed for each result, and that total
        // must be the eight enabled cases every time.
        var results = await new EvalRunner(false).RunAsync(cases, (n, total, r) => done.Add(total));

        Assert.Equal(cases.Count(c => c.Enabled), results.Count);
        Assert.DoesNotContain(results, r => r.Id == 9); // disabled
        Assert.All(results.Where(r => r.Source == "local"), r => Assert.True(r.Verdict == "pass", $"{r.Id}: {r.Detail} / {r.GeneratedSql}"));
        Assert.Equal(7, results.Count(r => r.Source == "local"));
        Assert.Equal("local-unsupported", Assert.Single(results, r => r.Id == 8).Verdict);
        Assert.All(done, t => Assert.Equal(8, t));

        string summary = EvalReport.BuildConsoleSummary(results);
        Assert.Contains("총 8건 — PASS 7 / FAIL 0 / ERROR 0 / SKIP 0 / INVALID 0 / LOCAL-UNSUPPORTED 1", summary);
        Assert.Contains("정답률 100.0%", summary);
        string md = EvalReport.BuildMarkdown(results, new DateTime(2026, 12, 1, 9, 0, 0));
        Assert.Contains("PASS 7 / FAIL 0", md);
        Assert.Contains("| 8 | 한빛농장 고추망 매출 |", md);
    }

    [Fact]
    public void LoaderSkipsBadRowsAndReadsParams()
    {
        string path = Path.Combine(Path.GetTempPath(), "goldset_rules.tsv");
        // The header line and the row whose id is not a number are dropped. Params split on ';'
        // and then on the first '=', so tel keeps 010=1. A last column of 1 means enabled and y
        // does not.
        File.WriteAllText(path, "header\nx\tbad\n5\tc\tt\tq\tSELECT 1\tcode=1001; tel=010=1\t1\n6\tc\tt\tq\tSELECT 1\t\ty\n");
        var cases = GoldsetLoader.Load(path);
        Assert.Equal([5, 6], cases.Select(c => c.Id));
        Assert.Equal("010=1", cases[0].Params["tel"]);
        Assert.Equal((true, false), (cases[0].Enabled, cases[1].Enabled));
    }
}
