/*
 * Runs the enabled gold-set cases one at a time and gets SQL for each question from the local
 * matcher or, only when AI fallback is on, from the Claude model. It then executes that SQL and
 * the case's answer SQL and hands both tables to ResultComparer for a verdict. GoldsetLoader
 * builds the cases from a tab-separated file, and its Params column feeds both template
 * substitution and the filling of empty match fields. Each case yields one EvalResult, so a
 * failing case never stops the loop.
 */
using System.Data;
using System.IO;
using FenteRia.Models;
using Alvolio;

namespace FenteRia.Services;

/// <summary>
/// 평가 실행기 — 골드셋 각 케이스를 (1) 로컬 매칭 트랙(QuestionMatcher→TalkTools.BuildToolSql),
/// 매칭 실패 시 (AiFallback=true일 때만) (2) AI 트랙(AiPrompt.BuildSystemPrompt→ClaudeService.ExtractSql)으로
/// 생성해 정답 SQL 실행 결과와 ResultComparer로 대조한다.
/// 기본(aiFallback=false)은 로컬 전용 측정 — 로컬 미매칭 케이스는 API를 호출하지 않고 "local-unsupported"로 기록.
///
/// 방어: 골드셋 템플릿의 {tel}/{code} 등 Params를 치환하고,
/// 날짜 표현식도 평가 시작 시점 기준으로 치환한다. 한 케이스 실패는 해당 케이스만 error로
/// 기록하고 전체를 멈추지 않는다.
/// </summary>
public sealed class EvalRunner
{
    private readonly ClaudeService _claude;
    private readonly bool _aiFallback;

    public EvalRunner(bool aiFallback = false)
    {
        _aiFallback = aiFallback;
        // The client is built even in local-only mode; its IsConfigured flag is checked only when
        // a case reaches the AI branch.
        _claude = new ClaudeService(AppConfig.AnthropicApiKey, AppConfig.AnthropicModel, AppConfig.AnthropicMaxTokens);
    }

    /// <summary>대상 케이스 순회. onCaseDone(완료수, 전체수, 방금 결과).</summary>
    public async Task<List<EvalResult>> RunAsync(IEnumerable<EvalCase> cases, Action<int, int, EvalResult> onCaseDone = null)
    {
        // Disabled cases are dropped before counting, so the total passed to onCaseDone covers
        // only enabled cases.
        var target = cases.Where(c => c.Enabled).ToList();
        var results = new List<EvalResult>();
        for (int i = 0; i < target.Count; i++)
        {
            // Cases run sequentially, and the callback receives a completion count that starts at
            // 1.
            var r = await RunCaseAsync(target[i]);
            results.Add(r);
            onCaseDone?.Invoke(i + 1, target.Count, r);
        }
        return results;
    }

    private async Task<EvalResult> RunCaseAsync(EvalCase c)
    {
        // ── 파라미터 해석 ──
        string tel = c.Params.GetValueOrDefault("tel", "");
        // A missing or non-numeric code parameter falls back to 0 instead of failing the case.
        long gcode = long.TryParse(c.Params.GetValueOrDefault("code", "0"), out var tc) ? tc : 0;

        // ── 1) 정답 SQL: 템플릿 치환 ──
        string answerSql = ResolveTemplate(c.AnswerSqlTemplate, c.Params);

        // ── 2) 생성 SQL: 로컬 1차 → (AiFallback=true일 때만) AI 2차 ──
        string generatedSql = null, source = "none", note = "";
        var match = QuestionMatcher.Match(c.Question, tel, gcode);
        // A FAQ match is treated like no match because it yields no SQL to compare. Such a case
        // goes to the AI branch or is recorded as local-unsupported.
        if (match != null && !match.IsFaq)
        {
            source = "local";
            // 매칭 결과에 비어 있는 XKey/ProductName/Scode는 골드셋 Params로 채움(평가 전용 경로)
            match = ApplyGoldsetParams(match, c.Params);
            // If the tool still lacks inputs after gold-set filling, this returns null and the
            // case ends as skip with source local. The AI branch below is not tried, because
            // source is no longer none.
            generatedSql = TalkTools.BuildToolSql(match, tel, gcode);
            if (generatedSql == null)
                note = "로컬 매칭(tool=" + match.Tool + ")되었으나 SQL 생성에 필요한 파라미터 부족";
        }
        if (generatedSql == null && source == "none")
        {
            // 로컬 미매칭 케이스 — AiFallback(기본 false)이면 AI 호출 없이 "로컬 미지원"으로 기록(로컬 전용 모드).
            if (!_aiFallback)
                return new EvalResult { Id = c.Id, Category = c.Category, Question = c.Question, Verdict = "local-unsupported", Source = "local-unsupported", GeneratedSql = null, AnswerSql = answerSql, Detail = "로컬 미매칭 — 로컬 전용 측정 모드라 AI 호출 안 함(--eval-ai로 AI 포함 측정 가능)" };
            // Without an API key nothing is sent, and the case falls through to skip with source
            // none and this note.
            if (!_claude.IsConfigured)
                note = "AI 미설정(appsettings.json Anthropic ApiKey 필요)";
            else
            {
                source = "ai";
                try
                {
                    string aiPrompt = AiPrompt.BuildSystemPrompt(tel, "", gcode);
                    string reply = await _claude.AskAsync(aiPrompt, [], c.Question);
                    string sql = ClaudeService.ExtractSql(reply);
                    if (sql == null)
                        note = "AI가 SQL을 생성하지 않음(FAQ성 답변으로 판단)";
                    else
                    {
                        // 실제 질의 경로와 동일하게 SqlGuard 적용
                        var (safe, guarded, reason) = SqlGuard.Guard(sql);
                        // Only the guarded SQL text is executed. A rejection becomes a skip that
                        // carries the reason.
                        if (!safe)
                            note = "SQL 가드 거부: " + reason;
                        else generatedSql = guarded;
                    }
                }
                catch (Exception ex) { note = "AI 호출 실패: " + ex.Message; }
            }
        }

        if (generatedSql == null)
            return new EvalResult { Id = c.Id, Category = c.Category, Question = c.Question, Verdict = "skip", Source = source, GeneratedSql = null, AnswerSql = answerSql, Detail = note };

        // ── 3) 실행 + 대조 ──
        try
        {
            // The two queries run one after the other. An exception from either query or from the
            // comparer turns the case into an error that still records both SQL strings.
            var dtGen = await MoaDB.DtAsync(generatedSql);
            var dtAns = await MoaDB.DtAsync(answerSql);
            var outcome = ResultComparer.Compare(dtGen, dtAns, generatedSql, answerSql);
            return new EvalResult { Id = c.Id, Category = c.Category, Question = c.Question, Verdict = outcome.Verdict, Source = source, GeneratedSql = generatedSql, AnswerSql = answerSql, Detail = outcome.Detail };
        }
        catch (Exception ex)
        {
            return new EvalResult { Id = c.Id, Category = c.Category, Question = c.Question, Verdict = "error", Source = source, GeneratedSql = generatedSql, AnswerSql = answerSql, Detail = ex.Message };
        }
    }

    /// <summary>
    /// 매칭 결과에 XKey/ProductName/Scode가 비어 있으면 골드셋(TSV) Params의 xkey/kw/scode로 채운다.
    /// 바뀐 값이 없으면 원래 매칭 결과를 그대로 돌려준다.
    /// </summary>
    private static MatchResult ApplyGoldsetParams(MatchResult match, IReadOnlyDictionary<string, string> caseParams)
    {
        string xKey = string.IsNullOrEmpty(match.XKey) ? caseParams.GetValueOrDefault("xkey", "") : match.XKey;
        string kw = string.IsNullOrWhiteSpace(match.ProductName) ? caseParams.GetValueOrDefault("kw", "") : match.ProductName;
        string scode = string.IsNullOrEmpty(match.Scode) ? caseParams.GetValueOrDefault("scode", "") : match.Scode;
        // When nothing changed, the original instance is returned; otherwise a new MatchResult
        // copies every other field unchanged.
        if (xKey == match.XKey && kw == match.ProductName && scode == match.Scode) return match;
        return new MatchResult { CatalogId = match.CatalogId, Summary = match.Summary, Tool = match.Tool, FaqKey = match.FaqKey, ProductName = kw, XKey = xKey, Scode = scode, FromDate = match.FromDate, ToDate = match.ToDate, Score = match.Score };
    }

    /// <summary>{today}/{yesterday}/{this_month_d1}/{this_month_d2}/{last_month_d1}/{last_month_d2}/{this_year_d1}/{this_year_d2}/{last_year_d1}/{last_year_d2} 치환 후 {파라미터}(tel/code 등) 치환.</summary>
    private static string ResolveTemplate(string template, IReadOnlyDictionary<string, string> caseParams)
    {
        // The dates come from DateTime.Today on each call, so a run that crosses midnight resolves
        // later cases against the new day.
        var today = DateTime.Today;
        var yesterday = today.AddDays(-1);
        var thisMonthStart = new DateTime(today.Year, today.Month, 1);
        // Month end is the first of the next month minus one day, which gives the 29th for
        // February in a leap year.
        var thisMonthEnd = thisMonthStart.AddMonths(1).AddDays(-1);
        var lastMonthStart = thisMonthStart.AddMonths(-1);
        // Last month ends the day before this month starts; in January this rolls back into
        // December of the previous year.
        var lastMonthEnd = thisMonthStart.AddDays(-1);
        var thisYearStart = new DateTime(today.Year, 1, 1);
        var thisYearEnd = new DateTime(today.Year, 12, 31);
        var lastYearStart = new DateTime(today.Year - 1, 1, 1);
        var lastYearEnd = new DateTime(today.Year - 1, 12, 31);
        string s = template;
        s = s.Replace("{today}", Fmt(today));
        s = s.Replace("{yesterday}", Fmt(yesterday));
        s = s.Replace("{this_month_d1}", Fmt(thisMonthStart));
        s = s.Replace("{this_month_d2}", Fmt(thisMonthEnd));
        s = s.Replace("{last_month_d1}", Fmt(lastMonthStart));
        s = s.Replace("{last_month_d2}", Fmt(lastMonthEnd));
        s = s.Replace("{this_year_d1}", Fmt(thisYearStart));
        s = s.Replace("{this_year_d2}", Fmt(thisYearEnd));
        s = s.Replace("{last_year_d1}", Fmt(lastYearStart));
        s = s.Replace("{last_year_d2}", Fmt(lastYearEnd));
        // Case params are replaced after the fixed date tokens, so a param whose name matches a
        // date token has no effect. Values are inserted verbatim, without quoting.
        foreach (var (k, v) in caseParams) s = s.Replace("{" + k + "}", v);
        return s;
    }

    private static string Fmt(DateTime d) => d.ToString("yyyy-MM-dd");
}

/// <summary>골드셋 TSV 로더 — 1행 건너뛰고 탭 구분, ';'/'='로 Params 파싱.</summary>
public static class GoldsetLoader
{
    public static List<EvalCase> Load(string path)
    {
        var list = new List<EvalCase>();
        // A missing file yields an empty list instead of an exception.
        if (!File.Exists(path)) return list;
        var lines = File.ReadAllLines(path, System.Text.Encoding.UTF8);
        for (int i = 1; i < lines.Length; i++)
        {
            var line = lines[i];
            if (string.IsNullOrWhiteSpace(line)) continue;
            var f = line.Split('\t');
            // Rows with fewer than seven tab-separated fields, or without an integer id in the
            // first column, are dropped silently.
            if (f.Length < 7 || !int.TryParse(f[0].Trim(), out int id)) continue;
            var p = new Dictionary<string, string>();
            // Params are semicolon-separated key=value pairs. Pairs with no '=' or starting with
            // '=' are ignored, and a repeated key keeps its last value.
            foreach (var kv in f[5].Split(';', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = kv.IndexOf('=');
                if (eq > 0) p[kv[..eq].Trim()] = kv[(eq + 1)..].Trim();
            }
            // Only the value 1 in the seventh column, after trimming, marks a case as enabled.
            list.Add(new EvalCase { Id = id, Category = f[1].Trim(), Type = f[2].Trim(), Question = f[3].Trim(), AnswerSqlTemplate = f[4].Trim(), Params = p, Enabled = f[6].Trim() == "1" });
        }
        return list;
    }
}
