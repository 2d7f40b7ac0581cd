/*
 * Turns a classified token list into a cache pattern by replacing identifying values with
 * placeholders, and reports the unknown words it could not replace. Resolve hits decide between
 * customer and product placeholders, and regex shapes catch resident, business, email, phone,
 * account and bare numbers. An honorific folds into the unresolved word just before it. The same
 * tokens and resolves always give the same pattern.
 */
using System.Text.RegularExpressions;
using FenteRia.Models;

namespace FenteRia.Services;

/// <summary>
/// Pattern is the space-joined result; Unresolved is the comma-joined leftover words.
/// </summary>
public sealed record QuestionPatternResult(string Pattern, string Unresolved);

/// <summary>
/// 결정적 패턴 산출 — 문답 캐시 DB. 자연어 원문은 DB에 올리지 않고,
/// 토큰 분류 결과로 식별 가능한 값(거래처·상품·번호류)을 자리표시로 치환한다.
/// 모델 확률이 아니라 결정 규칙이다 — 같은 질문은 같은 패턴.
/// </summary>
public static class QuestionPattern
{
    /// <param name="tokens">TokenClassifier 출력(어미·조사·기능어 제거 완료)</param>
    /// <param name="resolves">Resolve 결과 — 부분 일치가 아닌 첫 결과의 종류로 치환</param>
    public static QuestionPatternResult Build(
        string raw,
        IReadOnlyList<ClassifiedToken> tokens,
        IReadOnlyList<ResolveResult> resolves)
    {
        // With no tokens, the raw text itself becomes the pattern.
        if (tokens.Count == 0) return new QuestionPatternResult(raw, "");

        // Only each resolve's first hit counts, and only when its grade is not "부분"; a repeated
        // keyword takes the kind of the last such resolve.
        var resolved = new Dictionary<string, string>();
        foreach (var r in resolves)
            if (r.Hits.Count > 0 && r.Hits[0].Grade != "부분")
                resolved[r.Keyword] = r.Hits[0].Kind;

        var parts = new List<string>();
        var unresolved = new List<string>();
        bool lastWasUnresolved = false;

        foreach (var t in tokens)
        {
            bool absorbIntoPrevious = false;
            string repl;

            // Check order matters: "900101-1234567" also fits the account shape (13 digits), so
            // the resident and business checks must come first.
            if (t.Category == "unknown")
            {
                string word = t.Text.Trim();
                if (resolved.TryGetValue(word, out var kind))
                    repl = kind == "거래처" ? "{거래처}" : "{상품}";
                else if (ResidentRx.IsMatch(word)) repl = "{주민}";
                else if (BusinessRx.IsMatch(word)) repl = "{사업자}";
                else if (EmailRx.IsMatch(word)) repl = "{메일}";
                else if (PhoneRx.IsMatch(word)) repl = "{전화}";
                else if (IsAccountShape(word)) repl = "{계좌}";
                else if (PureNumberRx.IsMatch(word)) repl = "{N}";
                else if (Honorifics.Contains(word))
                {
                    // Example: unknown "김" then "사장님" gives a single "{사람}", while "김" still stays
                    // in the unresolved list.
                    repl = "{사람}";
                    absorbIntoPrevious = lastWasUnresolved; // 바로 앞 토큰에 흡수
                }
                else { repl = word; unresolved.Add(word); }
            }
            // 수량형: 값이 있는 토큰은 앞머리 숫자를 {N}으로 닫는다.
            else if (t.Value.HasValue)
                repl = NumericHeadRx.Replace(t.Text, "{N}");
            else
                repl = t.Text;

            if (absorbIntoPrevious && parts.Count > 0) parts[parts.Count - 1] = "{사람}";
            else parts.Add(repl);

            // True only for an unknown token left as its own text; any placeholder resets it, so
            // an honorific after a placeholder is appended instead of absorbed.
            lastWasUnresolved = t.Category == "unknown" && repl == t.Text.Trim();
        }

        return new QuestionPatternResult(string.Join(" ", parts).Trim(), string.Join(",", unresolved));
    }

    /// <summary>계좌번호: 숫자·구분자로만, 숫자 10개 이상</summary>
    private static bool IsAccountShape(string s)
    {
        // Digits at both ends, with only digits and hyphens in between.
        if (!AccountShapeRx.IsMatch(s)) return false;
        return s.Count(char.IsDigit) >= 10;
    }

    /// <summary>
    /// Leading digits with an optional 만/억, so "3만원" becomes "{N}원".
    /// </summary>
    private static readonly Regex NumericHeadRx = new(@"^\d+[만억]?", RegexOptions.Compiled);
    private static readonly Regex PureNumberRx = new(@"^\d+[만억]?$", RegexOptions.Compiled);
    private static readonly Regex PhoneRx = new(@"^0\d{1,3}-?\d{3,4}-?\d{4}$", RegexOptions.Compiled);
    private static readonly Regex ResidentRx = new(@"^\d{6}-\d{7}$", RegexOptions.Compiled);
    private static readonly Regex BusinessRx = new(@"^\d{3}-\d{2}-\d{5}$", RegexOptions.Compiled);
    private static readonly Regex EmailRx = new(@"^[^\s@]+@[^\s@]+\.[^\s@]+$", RegexOptions.Compiled);
    private static readonly Regex AccountShapeRx = new(@"^\d[\d-]*\d$", RegexOptions.Compiled);
    private static readonly HashSet<string> Honorifics = new()
    {
        "사장님", "대표님", "선생님", "고객님", "팀장님", "부장님", "과장님", "이사님", "실장님", "점장님", "사모님", "님",
    };
}
