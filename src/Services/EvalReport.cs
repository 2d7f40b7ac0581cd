/*
 * Turns a list of evaluation results into a Markdown report and a one-line console summary. Both
 * methods count verdicts the same way and compute accuracy only over pass, fail and error, leaving
 * skip, invalid and local-unsupported out of the denominator. The Markdown builder adds
 * per-category rates and a separate detail table for each verdict group, each sorted by case id.
 * Free-text cells go through Escape so they cannot break the table layout.
 */
using System.Text;
using System.Linq;
using FenteRia.Models;

namespace FenteRia.Services;

/// <summary>평가 결과 최종 집계 — 마크다운 리포트 + 콘솔 요약(측정 전용).</summary>
public static class EvalReport
{
    /// <summary>results.md 본문 — 총계/카테고리별 정답률/실패·오류·측정불가·스킵 상세표.</summary>
    public static string BuildMarkdown(IReadOnlyList<EvalResult> results, DateTime ts)
    {
        int total = results.Count;
        int pass = results.Count(r => r.Verdict == "pass");
        int fail = results.Count(r => r.Verdict == "fail");
        int err = results.Count(r => r.Verdict == "error");
        int skip = results.Count(r => r.Verdict == "skip");
        int invalid = results.Count(r => r.Verdict == "invalid");
        int localUnsupported = results.Count(r => r.Verdict == "local-unsupported");
        // Accuracy denominator: for example 8 pass, 1 fail, 1 error and 2 skip give 10, so the
        // rate printed below is 80.0%; skipped, invalid and local-unsupported results never lower
        // it.
        int denom = pass + fail + err; // 측정불가/스킵/로컬-미지원 제외한 조회형 정답률
        // Only results whose Source is local count toward coverage; local-unsupported results
        // carry a different Source and are not counted.
        int localCnt = results.Count(r => r.Source == "local");
        int localPass = results.Count(r => r.Source == "local" && r.Verdict == "pass");
        int localFail = results.Count(r => r.Source == "local" && r.Verdict == "fail");
        int localErr = results.Count(r => r.Source == "local" && r.Verdict == "error");
        int localDenom = localPass + localFail + localErr;

        var sb = new StringBuilder();
        sb.AppendLine($"# 모아톡 평가 리포트 — {ts:yyyy-MM-dd HH:mm}");
        sb.AppendLine();
        sb.AppendLine($"총 {total}건 — PASS {pass} / FAIL {fail} / ERROR {err} / SKIP {skip} / INVALID {invalid} / LOCAL-UNSUPPORTED {localUnsupported}");
        // The rate line is left out entirely when nothing was measurable, which avoids dividing by
        // zero.
        if (denom > 0) sb.AppendLine($"조회형 정답률(SKIP·INVALID·LOCAL-UNSUPPORTED 제외): **{pass * 100.0 / denom:F1}%** ({pass}/{denom})");
        sb.AppendLine();
        // Math.Max keeps the coverage division defined when the result list is empty, so 0/0
        // prints as 0.0%.
        sb.AppendLine($"로컬 커버리지(QuestionMatcher 매칭 성공): **{localCnt}/{total}건** ({localCnt * 100.0 / Math.Max(total, 1):F1}%)");
        if (localDenom > 0) sb.AppendLine($"로컬 정답률(SKIP·INVALID 제외): **{localPass * 100.0 / localDenom:F1}%** ({localPass}/{localDenom})");
        sb.AppendLine();

        sb.AppendLine("## 카테고리별 정답률");
        sb.AppendLine("| 카테고리 | PASS | FAIL | ERROR | SKIP | INVALID | LOCAL-UNSUPPORTED | 정답률 |");
        sb.AppendLine("|---|---|---|---|---|---|---|---|");
        // Groups are ordered by category name, so the table order stays the same between runs.
        foreach (var g in results.GroupBy(r => r.Category).OrderBy(g => g.Key))
        {
            int p = g.Count(r => r.Verdict == "pass");
            int f = g.Count(r => r.Verdict == "fail");
            int e = g.Count(r => r.Verdict == "error");
            int s = g.Count(r => r.Verdict == "skip");
            int iv = g.Count(r => r.Verdict == "invalid");
            int lu = g.Count(r => r.Verdict == "local-unsupported");
            int d = p + f + e;
            // The per-category rate is rounded to a whole percent. A dash marks a category whose
            // results are all skip, invalid or local-unsupported.
            string rate = d > 0 ? $"{p * 100.0 / d:F0}%" : "-";
            sb.AppendLine($"| {g.Key} | {p} | {f} | {e} | {s} | {iv} | {lu} | {rate} |");
        }
        sb.AppendLine();

        sb.AppendLine("## 실패/오류 케이스");
        sb.AppendLine("| id | 질문 | 판정 | 경로 | 생성 SQL | 상세 |");
        sb.AppendLine("|---|---|---|---|---|---|");
        // Failures and errors share one table. GeneratedSql is coalesced to an empty string before
        // escaping because it can be null.
        foreach (var r in results.Where(r => r.Verdict is "fail" or "error").OrderBy(r => r.Id))
            sb.AppendLine($"| {r.Id} | {Escape(r.Question)} | {r.Verdict} | {r.Source} | {Escape(r.GeneratedSql ?? "")} | {Escape(r.Detail)} |");
        sb.AppendLine();

        sb.AppendLine("## 측정불가 케이스 (정답 0행 — 골드셋 답SQL 확인 필요)");
        sb.AppendLine("| id | 질문 | 경로 | 정답 SQL | 상세 |");
        sb.AppendLine("|---|---|---|---|---|");
        foreach (var r in results.Where(r => r.Verdict == "invalid").OrderBy(r => r.Id))
            sb.AppendLine($"| {r.Id} | {Escape(r.Question)} | {r.Source} | {Escape(r.AnswerSql)} | {Escape(r.Detail)} |");
        sb.AppendLine();

        sb.AppendLine("## 스킵 케이스 (생성 SQL 없음)");
        sb.AppendLine("| id | 질문 | 사유 |");
        sb.AppendLine("|---|---|---|");
        foreach (var r in results.Where(r => r.Verdict == "skip").OrderBy(r => r.Id))
            sb.AppendLine($"| {r.Id} | {Escape(r.Question)} | {Escape(r.Detail)} |");
        sb.AppendLine();

        sb.AppendLine("## 로컬 미매칭 케이스 (local-unsupported — AI 폴백 필요, 로컬 전용 모드에서는 API 호출 안 함)");
        sb.AppendLine("| id | 질문 | 사유 |");
        sb.AppendLine("|---|---|---|");
        foreach (var r in results.Where(r => r.Verdict == "local-unsupported").OrderBy(r => r.Id))
            sb.AppendLine($"| {r.Id} | {Escape(r.Question)} | {Escape(r.Detail)} |");

        return sb.ToString();
    }

    /// <summary>콘솔 출력 한 줄 요약.</summary>
    public static string BuildConsoleSummary(IReadOnlyList<EvalResult> results)
    {
        int pass = results.Count(r => r.Verdict == "pass");
        int fail = results.Count(r => r.Verdict == "fail");
        int err = results.Count(r => r.Verdict == "error");
        int skip = results.Count(r => r.Verdict == "skip");
        int invalid = results.Count(r => r.Verdict == "invalid");
        int localUnsupported = results.Count(r => r.Verdict == "local-unsupported");
        int denom = pass + fail + err;
        int localCnt = results.Count(r => r.Source == "local");
        string acc = denom > 0 ? $"{pass * 100.0 / denom:F1}%" : "N/A";
        // The localCnt check also guarantees that results.Count is nonzero, so this division is
        // defined.
        string localRate = localCnt > 0 ? $"{localCnt * 100.0 / results.Count:F1}%" : "0%";
        return $"[Eval] 총 {results.Count}건 — PASS {pass} / FAIL {fail} / ERROR {err} / SKIP {skip} / INVALID {invalid} / LOCAL-UNSUPPORTED {localUnsupported} — 정답률 {acc} — 로컬 커버리지 {localCnt}건({localRate})";
    }

    /// <summary>
    /// Escapes pipe characters and turns CR/LF into spaces, so each value stays inside a single
    /// Markdown table cell on one line; null becomes an empty cell.
    /// </summary>
    private static string Escape(string s) => (s ?? "").Replace("|", "\\|").Replace("\r", " ").Replace("\n", " ");
}
