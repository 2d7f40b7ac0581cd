/*
 * Picks the best catalog question for a free-text input by keyword scoring, with no model
 * involved. It also pulls a product name, a long document number and a date range out of the text
 * with regular expressions. Load fills the shared static catalog and threshold from a JSON file,
 * and Match reads them, so Load must run first or Match returns null for every input. Match scores
 * each entry, keeps the top one and runs only the extractors that entry's flags turn on.
 */
using System.IO;
using System.Text.Json;
using System.Text.RegularExpressions;
using FenteRia.Models;

namespace FenteRia.Services;

/// <summary>
/// 입력에서 카탈로그 질문을 결정론적으로 가린다. LLM 없이 키워드로 판정하고,
/// 지시값(X값/품목명/기간)을 정규식으로 추출한다.
/// </summary>
public static class QuestionMatcher
{
    /// <summary>
    /// One catalog question as read from JSON; the keyword arrays drive scoring, and the Extract
    /// flags decide which extractors Match runs for it.
    /// </summary>
    private sealed class CatalogEntry
    {
        public int Id { get; init; }
        public string Summary { get; init; } = "";
        public string[] Required { get; init; } = [];
        public string[] Optional { get; init; } = [];
        public string Tool { get; init; } = "";
        public string FaqKey { get; init; } = "";
        public bool UsePhone { get; init; }
        public bool UseGCode { get; init; }
        public bool ExtractXKey { get; init; }
        public bool ExtractProduct { get; init; }
        public bool ExtractPeriod { get; init; }
    }

    /// <summary>
    /// Shared by Load and Match; Load clears and refills it, so a later Load replaces the whole
    /// catalog rather than adding to it.
    /// </summary>
    private static readonly List<CatalogEntry> _catalog = [];
    /// <summary>
    /// Minimum score an entry needs before it can win; 4 unless the JSON supplies "threshold".
    /// Required hits are worth 3 and optional hits 1, so 4 needs one required plus one optional
    /// keyword, or four optional ones.
    /// </summary>
    private static int _threshold = 4;

    /// <summary>품목명 추출 시 제거할 조사·서술어·조회 단어들.</summary>
    private static readonly string[] _stopWords =
    [
        "재고", "있어요", "있나요", "있어", "있나", "얼마", "얼마예요", "얼마에요", "가격", "단가", "알려줘", "알려주세요",
        "보여줘", "보여주세요", "확인", "좀", "주세요", "어떻게", "돼요", "됩니까", "조회", "검색",
        "어디", "창고", "위치", "규격", "이거", "이것", "그거", "이게", "아직", "혹시", "있는지",
        "없나요", "뭐예요", "뭐가", "뭔지",
        "어떤", "없어요", "됐어요", "되나요", "해줘", "해주세요", "부탁드려요", "알고싶어요",
        "한", "두", "세", "네", "몇", "개", "번", "롤", "박스", "길이별로", "되는", "걸로", "정도", "종류",
        "인가요", "롤에", "세트에", "들어있어요", "차이", "무게가",
    ];

    public static void Load(string path)
    {
        // A missing file leaves the catalog and threshold exactly as they were.
        if (!File.Exists(path)) return;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("threshold", out var th)) _threshold = th.GetInt32();
            _catalog.Clear();
            // "questions" and each entry's "id" are mandatory: GetProperty throws when either is
            // absent, and the catch below logs the message instead of propagating it.
            foreach (var q in root.GetProperty("questions").EnumerateArray())
            {
                _catalog.Add(new CatalogEntry
                {
                    Id = q.GetProperty("id").GetInt32(),
                    Summary = TryGetStr(q, "question"),
                    Required = ReadArr(q, "required"),
                    Optional = ReadArr(q, "optional"),
                    Tool = TryGetStr(q, "tool"),
                    FaqKey = TryGetStr(q, "faqKey"),
                    UsePhone = TryGetBool(q, "usePhone"),
                    UseGCode = TryGetBool(q, "useGCode"),
                    ExtractXKey = TryGetBool(q, "extractXKey"),
                    ExtractProduct = TryGetBool(q, "extractProduct"),
                    ExtractPeriod = TryGetBool(q, "extractPeriod"),
                });
            }
        }
        catch (Exception ex)
        {
            Alvolio.MoaLog.Write($"[QuestionMatcher] 카탈로그 로드 실패: {ex.Message}");
        }
    }

    /// <summary>
    /// An absent key or a JSON null both give an empty string.
    /// </summary>
    private static string TryGetStr(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) ? v.GetString() ?? "" : "";

    private static bool TryGetBool(JsonElement e, string k)
        => e.TryGetProperty(k, out var v) && v.GetBoolean();

    /// <summary>
    /// An absent key gives an empty array; empty strings are dropped because Contains("") is true
    /// for any input and would score every entry.
    /// </summary>
    private static string[] ReadArr(JsonElement e, string k)
        => e.TryGetProperty(k, out var v)
            ? v.EnumerateArray().Select(x => x.GetString() ?? "").Where(s => s.Length > 0).ToArray()
            : [];

    /// <summary>입력과 카탈로그를 매칭해 최고 점수 항목과 추출 결과를 돌려준다. 미충족이면 null.</summary>
    public static MatchResult? Match(string input, string phone, long gcode)
    {
        // An empty catalog or a blank input yields null without scoring.
        if (_catalog.Count == 0 || string.IsNullOrWhiteSpace(input)) return null;

        CatalogEntry? best = null;
        int bestScore = 0, bestRequiredHits = 0;

        foreach (var entry in _catalog)
        {
            // Plain substring matching with no tokenizing, so a keyword also hits inside longer
            // words; each distinct keyword counts once however often it appears.
            int score = 0, reqHits = 0;
            foreach (var kw in entry.Required)
                if (input.Contains(kw)) { score += 3; reqHits++; }
            foreach (var kw in entry.Optional)
                if (input.Contains(kw)) score += 1;

            if (score < _threshold) continue;
            // A tie on score goes to more required hits; a full tie keeps the earlier entry.
            // Example: A (1 required + 2 optional = 5) beats B (5 optional = 5, 0 required)
            // whichever comes first.
            if (score > bestScore || (score == bestScore && reqHits > bestRequiredHits))
            {
                best = entry;
                bestScore = score;
                bestRequiredHits = reqHits;
            }
        }
        // No entry reached the threshold.
        if (best is null) return null;

        var period = best.ExtractPeriod ? ExtractPeriod(input) : ("", "");
        return new MatchResult
        {
            CatalogId = best.Id,
            Summary = best.Summary,
            Tool = best.Tool,
            FaqKey = best.FaqKey,
            ProductName = best.ExtractProduct ? ExtractProduct(input) : "",
            XKey = best.ExtractXKey ? ExtractXKey(input) : "",
            FromDate = period.Item1,
            ToDate = period.Item2,
            Score = bestScore,
        };
    }

    /// <summary>불용어·숫자를 뺀 2글자 이상 토큰을 최대 2개까지 품목명으로 뽑는다.</summary>
    private static string ExtractProduct(string input)
    {
        var words = input.Split(new[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        var picked = new List<string>();
        foreach (var w in words)
        {
            // Keeps only Hangul syllables, Latin letters, digits and %, so "테이프요?" becomes "테이프요":
            // punctuation goes, attached particles stay.
            var clean = Regex.Replace(w, @"[^가-힣a-zA-Z0-9%]", "");
            if (clean.Length < 2) continue;
            // Stop words match only the whole cleaned token, not a part of it.
            if (_stopWords.Contains(clean)) continue;
            // Bare numbers are skipped, but mixed tokens such as "50mm" are kept.
            if (Regex.IsMatch(clean, @"^[0-9]+$")) continue;
            picked.Add(clean);
            // Only the first two qualifying tokens in input order are kept, e.g. "OPP 테이프 재고 있어요"
            // gives "OPP 테이프".
            if (picked.Count >= 2) break;
        }
        return string.Join(" ", picked).Trim();
    }

    /// <summary>문서번호(10자리 이상 숫자)를 X값으로 뽑는다.</summary>
    private static string ExtractXKey(string input)
    {
        // Takes the first run of ten or more digits, and takes that run whole.
        var m = Regex.Match(input, @"\d{10,}");
        return m.Success ? m.Value : "";
    }

    /// <summary>기간 표현("지난달/올해/작년/이번달")을 from/to 날짜로 뽑는다.</summary>
    private static (string from, string to) ExtractPeriod(string input)
    {
        // Phrases are checked in order and the first one found wins; a match on none falls through
        // to the last three months up to today.
        var now = DateTime.Today;
        if (input.Contains("지난달") || input.Contains("지난 달"))
        {
            // Goes back from the first of the current month, so in January this gives the previous
            // year's December 1 to 31.
            var first = new DateTime(now.Year, now.Month, 1).AddMonths(-1);
            var last = first.AddMonths(1).AddDays(-1);
            return (first.ToString("yyyyMMdd"), last.ToString("yyyyMMdd"));
        }
        // Year to date: January 1 of the current year through today.
        if (input.Contains("올해") || input.Contains("이번해") || input.Contains("이번년"))
            return (new DateTime(now.Year, 1, 1).ToString("yyyyMMdd"), now.ToString("yyyyMMdd"));
        if (input.Contains("작년") || input.Contains("지난해"))
        {
            var yf = new DateTime(now.Year - 1, 1, 1);
            var yt = new DateTime(now.Year - 1, 12, 31);
            return (yf.ToString("yyyyMMdd"), yt.ToString("yyyyMMdd"));
        }
        if (input.Contains("이번달") || input.Contains("이번 달"))
            return (new DateTime(now.Year, now.Month, 1).ToString("yyyyMMdd"), now.ToString("yyyyMMdd"));

        // 기본: 최근 3개월
        return (now.AddMonths(-3).ToString("yyyyMMdd"), now.ToString("yyyyMMdd"));
    }
}
