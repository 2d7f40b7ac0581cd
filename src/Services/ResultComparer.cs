using System.Data;
using System.Globalization;
using System.Text.RegularExpressions;

namespace FenteRia.Services;

/// <summary>
/// 생성 SQL 실행 결과와 정답 SQL 결과의 동등 비교. 컬럼명 무관, 행 집합 + 각 행 값 집합.
/// 문자열은 Trim 후 서수 비교, 숫자는 decimal 정규화 후 문자열 비교(타입 차이 흡수).
/// </summary>
public sealed record CompareOutcome(string Verdict, int RowsA, int RowsB, string Detail);

public static class ResultComparer
{
    const string CellSep = "|";

    public static CompareOutcome Compare(DataTable generated, DataTable answer, string generatedSql = "", string answerSql = "")
    {
        // An empty answer cannot be judged, so it returns "invalid" instead of "pass" or "fail".
        if (answer.Rows.Count == 0)
            return new CompareOutcome("invalid", generated.Rows.Count, 0, "정답 0행 — 측정 불가(골드셋 답SQL 확인 필요)");

        // 컬럼 과다 예외: 정답 컬럼명이 모두 생성 결과에 있으면 공통 컬럼만으로 행 비교 허용
        var answerCols = answer.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToList();
        var genColNames = generated.Columns.Cast<DataColumn>().Select(c => c.ColumnName).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Column names are matched ignoring case; an equal column count never takes this path,
        // even if the names differ.
        bool allCommon = answerCols.Count < generated.Columns.Count && answerCols.All(genColNames.Contains);

        var sigAnswer = RowSignatures(answer, null);
        // The answer always uses all of its columns; the generated side is cut down to the
        // answer's column names only when it has extra columns.
        var sigGenerated = RowSignatures(generated, allCommon ? answerCols : null);

        // LIMIT 상한 관대 적용: 정답 SQL에 LIMIT이 없고, 생성 SQL에 LIMIT N이 있으며,
        // 생성 행수 ≤ N < 정답 행수 → 생성 결과(LIMIT로 받은 행)가 정답 다중집합의 부분집합이면 일치.
        int? genLimit = null;
        // The leniency applies only when both SQL texts are given and the answer has no LIMIT of
        // its own.
        if (!string.IsNullOrEmpty(answerSql) && !string.IsNullOrEmpty(generatedSql)
            && !LimitRegex.IsMatch(answerSql))
        {
            var lm = LimitRegex.Match(generatedSql);
            // The regex allows any number of digits, so a value beyond int range makes int.Parse
            // throw.
            if (lm.Success) genLimit = int.Parse(lm.Groups[1].Value, CultureInfo.InvariantCulture);
        }
        bool countMatch;
        string matchKind;
        // For example, LIMIT 10 giving 10 rows against 25 answer rows passes only if every
        // generated row also appears in the answer.
        if (genLimit is { } N && sigGenerated.Count <= N && N < sigAnswer.Count)
        {
            // This works on whole-row signature strings, which are sorted lists, so it meets the
            // precondition of IsSubMultiset.
            countMatch = IsSubMultiset(sigGenerated, sigAnswer);
            matchKind = countMatch ? $"일치 (LIMIT {N} 상한 정합)" : $"불일치 (생성 {generated.Rows.Count}행 / 정답 {answer.Rows.Count}행, LIMIT {N})";
        }
        else
        {
            // Both lists are sorted, so an ordinal SequenceEqual compares them as multisets of
            // rows.
            countMatch = sigGenerated.Count == sigAnswer.Count
                         && sigGenerated.SequenceEqual(sigAnswer, StringComparer.Ordinal);
            matchKind = countMatch
                ? allCommon ? "일치 (컬럼 과다 허용)" : "일치"
                : $"불일치 (생성 {generated.Rows.Count}행 / 정답 {answer.Rows.Count}행)";
        }

        // 보조: 값기반 매칭은 정확 일치가 아닐 때만 시도 — 모든 정답 행이 서로 다른 생성 행에 포함될 때만 구제.
        if (!countMatch)
        {
            // The fallback runs on all columns of both tables and ignores the LIMIT and
            // column-subset rules above.
            var (matched, matchDetail) = TryValueBasedMatch(answer, generated);
            if (matched) { countMatch = true; matchKind = matchDetail; }
        }

        return new CompareOutcome(countMatch ? "pass" : "fail", generated.Rows.Count, answer.Rows.Count, matchKind);
    }

    /// <summary>보조 매칭: 정답 각 행의 셀값 다중집합을 부분집합으로 포함하는 서로 다른 생성 행(중복 인덱스 불허)을
    /// 이분 매칭으로 찾는다. 모든 정답 행이 매칭되어야 일치.</summary>
    private static (bool Matched, string Detail) TryValueBasedMatch(DataTable answer, DataTable generated)
    {
        var answerRows = RowValueLists(answer);
        var generatedRows = RowValueLists(generated);
        // Each answer row needs its own generated row, so fewer generated rows can never match.
        if (generatedRows.Count < answerRows.Count)
            return (false, $"불일치 (값기반: 생성 {generated.Rows.Count}행 < 정답 {answer.Rows.Count}행)");

        var adj = new List<List<int>>(answerRows.Count);
        for (int i = 0; i < answerRows.Count; i++)
        {
            var candidates = new List<int>();
            for (int j = 0; j < generatedRows.Count; j++)
                if (IsSubMultiset(answerRows[i], generatedRows[j]))
                    candidates.Add(j);
            adj.Add(candidates);
        }

        int matching = MaxBipartiteMatching(adj, generatedRows.Count);
        bool matched = matching == answerRows.Count;
        string detail = matched
            ? "일치 (값기반 매칭, 컬럼명 무관)"
            : $"불일치 (값기반: 정답 {answerRows.Count}행 중 {matching}행만 매칭)";
        return (matched, detail);
    }

    /// <summary>행마다 정규화한 셀값을 정렬한 리스트 — 행 내부는 컬럼 순서 무관.
    /// DBNull 셀은 빈 문자열.</summary>
    private static List<List<string>> RowValueLists(DataTable dt)
    {
        var cols = dt.Columns.Cast<DataColumn>().ToList();
        var list = new List<List<string>>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            var cells = cols.Select(c => NormalizeCell(row[c])).OrderBy(s => s, StringComparer.Ordinal).ToList();
            list.Add(cells);
        }
        return list;
    }

    /// <summary>왼쪽 각 u가 오른쪽 매칭 가능 v를 adj로 가질 때의 최대 이분 매칭 크기(Kuhn 알고리즘).</summary>
    private static int MaxBipartiteMatching(List<List<int>> adj, int rightCount)
    {
        var matchRight = new int[rightCount];
        Array.Fill(matchRight, -1);
        int matching = 0;
        for (int u = 0; u < adj.Count; u++)
        {
            // The visited array is reset for each left vertex, as Kuhn's augmenting-path search
            // requires.
            var visited = new bool[rightCount];
            if (TryKuhn(u, adj, visited, matchRight)) matching++;
        }
        return matching;
    }

    private static bool TryKuhn(int u, List<List<int>> adj, bool[] visited, int[] matchRight)
    {
        foreach (var v in adj[u])
        {
            if (visited[v]) continue;
            visited[v] = true;
            // An already-taken right vertex is freed only if its current owner can be moved to
            // another candidate.
            if (matchRight[v] == -1 || TryKuhn(matchRight[v], adj, visited, matchRight))
            {
                matchRight[v] = u;
                return true;
            }
        }
        return false;
    }

    /// <summary>정렬된 리스트 sub의 모든 원소가 정렬된 리스트 super에 포함되는지(다중집합 부분집합).</summary>
    private static bool IsSubMultiset(List<string> sub, List<string> super)
    {
        // This is a two-pointer merge, so it is correct only when both lists are sorted with the
        // same ordinal order.
        int i = 0, j = 0;
        while (i < sub.Count)
        {
            if (j >= super.Count) return false;
            int cmp = string.CompareOrdinal(sub[i], super[j]);
            if (cmp == 0) { i++; j++; }
            else if (cmp > 0) j++;
            else return false;
        }
        return true;
    }

    /// <summary>행 시그니처 목록 — 각 행을 셀값 정렬 후 `|`로 이은 문자열, 정렬해서 다중집합 비교.
    /// onlyColumns가 null이 아니면 해당 컬럼만 사용(컬럼 과다 예외). 행 내부는 셀을 문자열 정렬 — SQL이
    /// 컬럼 순서를 달리해도 값이 같으면 일치.</summary>
    private static List<string> RowSignatures(DataTable dt, List<string>? onlyColumns)
    {
        var cols = onlyColumns == null
            ? dt.Columns.Cast<DataColumn>().ToList()
            : onlyColumns.Select(name => dt.Columns[name]!).ToList();
        var list = new List<string>(dt.Rows.Count);
        foreach (DataRow row in dt.Rows)
        {
            var cells = cols.Select(c => NormalizeCell(row[c])).OrderBy(s => s, StringComparer.Ordinal).ToArray();
            list.Add(string.Join(CellSep, cells));
        }
        list.Sort(StringComparer.Ordinal);
        return list;
    }

    static string NormalizeCell(object? value)
    {
        if (value == null || value is DBNull) return "";
        // Numbers are formatted to at most three decimals, so 1.0, 1 and "1.00" all become "1",
        // while 1.2345 becomes "1.235".
        if (value is decimal or double or float or int or long)
            return Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString("0.###", CultureInfo.InvariantCulture);
        var s = value.ToString()?.Trim() ?? "";
        // Numeric strings are parsed too, so a text "1,000" matches the number 1000; any other
        // text is only trimmed.
        if (decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d))
            return d.ToString("0.###", CultureInfo.InvariantCulture);
        return s;
    }

    /// <summary>SQL 안의 첫 LIMIT N.</summary>
    static readonly Regex LimitRegex = new(@"\bLIMIT\s+(\d+)\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
}
