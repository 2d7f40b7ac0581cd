using System.Data;
using System.Linq;
using FenteRia.Models;
using Alvolio;

namespace FenteRia.Services;

/// <summary>
/// 모호성 해소: 건수형 토큰이 실제로 어떤 엔터티(SNAME 계열 필드에 매핑되는 것)인지 판정.
///
/// 목적:
///   ClaudeService/VectorService의 쌈장 환각 차단을 "DB 생성 시점 allowlist"가 아니라
///   "질문 시점 엔터티 검증"으로 옮긴다.
///   각 Tier-2 토큰(계수 의도가 실린 미매칭 토큰)에 대해
///     gere(name) LIKE '%토큰%'  vs  sang(sname) LIKE '%토큰%'
///   을 조회해, 두 후보를 점수·정렬해 돌려준다. AI에게 "사실"로 넘기지 않고,
///   경고 블록 / call-out 행으로만 쓴다.
///
/// 정책(사용부에서 강제 — 이 클래스는 관측·정렬만 한다):
///   결과 0건 → 아무 것도 안 붙임(FAQ 질문 오인 금지 — "제품"/"주문" 등은
///               실제 SNAME에 흔히 들어가 오탐이 우려돼 별도 stopword로 한 번 더 제외).
///   결과 1종 → 해당 엔터티를 "자료 기준" 한 줄 요약에 붙임(모호성 경고 없음).
///   결과 2종 양쪽 → 점수 높은 쪽을 출력 최상단에 배치 + "어느 쪽? 확실하지 않으니 번호로 골라 주세요" 경고.
///
/// Regex를 쓰지 않는다.
/// </summary>
public static class EntityResolver
{
    /// <summary>
    /// 토큰당 후보별 SQL LIMIT. 완전일치/앞일치/부분일치 각각 별도 LIMIT으로 잘라, 정확히 일치하는 자료가
    /// 원본 row 순서상 뒤에 있어 부분일치 LIMIT에서 탈락하는 회귀를 방지한다.
    /// </summary>
    private const int ExactLimit = 20;
    private const int PrefixLimit = 40;
    private const int PartialLimit = 40;

    /// <summary>후보 엔터티 상한.</summary>
    private const int MaxHits = 20;

    /// <summary>
    /// 건수형 토큰 엔터티 판정.
    /// 방어: 개별 DB 조회 예외는 해당 테이블만 건너뜀(crash-safe — gere 조회 실패가
    ///       sang 조회까지 막지 않도록 독립 try/catch).
    /// 부하: 테이블당 COUNT(*) 1회 + 단계별 본 조회(최대 3회). 두 COUNT 합이 0이면 결과에 넣지 않는다.
    /// </summary>
    public static async Task<List<ResolveResult>> ResolveAsync(IEnumerable<ClassifiedToken> tokens)
    {
        var results = new List<ResolveResult>();
        foreach (var c in tokens)
        {
            // Only tokens classified as "unknown" are checked here. Other categories already map
            // straight onto schema fields and need no call-out.
            if (c.Category != "unknown") continue; // 이미 알려진 코드 — 별도 콜아웃 불필요(이미 스키마 필드로 직접 grounded됨)
            var kw = c.Text.Trim();
            if (!IsMeaningful(kw)) continue;

            // The counts run without LIMIT, so matchCount can be larger than the number of hits
            // returned. It is the sum over both tables and is what gets reported as the match
            // total.
            int gereCount = await CountAsync("gere", "name", kw);
            var gere = await FetchTieredAsync("gere", "code", "name", extraCol: null, "거래처", kw);
            int sangCount = await CountAsync("sang", "sname", kw);
            var sang = await FetchTieredAsync("sang", "scode", "sname", extraCol: "kug", "상품", kw);
            int matchCount = gereCount + sangCount;
            if (matchCount == 0) continue; // 두 테이블 모두 매칭 0건 — 결과에 넣지 않음

            // Hits from both tables are merged, sorted by score across tables, and cut to MaxHits
            // (20). OrderByDescending is stable, so on equal scores gere hits stay ahead of sang
            // hits.
            var all = gere.Concat(sang).OrderByDescending(h => h.Score).Take(MaxHits).ToList();
            results.Add(new ResolveResult(kw, all, matchCount));
        }
        return results;
    }

    /// <summary>토큰 전체 매칭 건수(LIMIT 없이) — grounding 자료에 표시 건수 불일치를 막기 위함.</summary>
    private static async Task<int> CountAsync(string table, string nameCol, string kw)
    {
        try
        {
            // The keyword is bound as a parameter. Table and column names are interpolated, and
            // ResolveAsync only ever passes string literals for them.
            var ct = await MoaDB.DtAsync($"SELECT COUNT(*) AS cnt FROM {table} WHERE {nameCol} LIKE @partial", ("@partial", "%" + kw + "%"));
            return ct.Rows.Count > 0 ? Convert.ToInt32(ct.Rows[0]["cnt"]) : 0;
        }
        catch (Exception ex)
        {
            MoaLog.Write("[EntityResolver] " + table + " count 실패: " + ex.Message);
            // A failed count reads as 0. If both counts fail, the token is dropped even when the
            // fetch itself found rows.
            return 0;
        }
    }

    /// <summary>
    /// 매칭 행을 3단계(완전/앞/부분)로 나누어 더 적합한 매치가 후보에서 탈락하지 않도록 한다.
    /// 정확매칭 row가 원본 순서상 맨 뒤에 있으면 단일 쿼리로는 LIMIT 40에서 누락되는 회귀가 있었다.
    /// </summary>
    private static async Task<List<EntityHit>> FetchTieredAsync(string table, string idCol, string nameCol, string extraCol, string kind, string kw)
    {
        var candidates = new List<EntityHit>();
        // When extraCol is null only id and name are selected, and AppendScored then stores "" as
        // the extra value.
        string cols = extraCol == null ? $"{idCol}, {nameCol}" : $"{idCol}, {nameCol}, {extraCol}";
        try
        {
            var exactDt = await MoaDB.DtAsync($"SELECT {cols} FROM {table} WHERE {nameCol} = @kw LIMIT {ExactLimit}", ("@kw", kw));
            AppendScored(exactDt, idCol, nameCol, extraCol, kind, kw, candidates);
            // The prefix tier excludes the exact name so that an exact row never appears twice.
            var prefixDt = await MoaDB.DtAsync($"SELECT {cols} FROM {table} WHERE {nameCol} LIKE @prefix AND {nameCol} <> @kw LIMIT {PrefixLimit}", ("@prefix", kw + "%"), ("@kw", kw));
            AppendScored(prefixDt, idCol, nameCol, extraCol, kind, kw, candidates);
            if (exactDt.Rows.Count == 0) // Exact 있으면 Partial 쿼리 생략
            {
                // The partial tier excludes prefix matches, so the three tiers never overlap. If a
                // later tier throws, the hits appended by earlier tiers are still returned.
                var partialDt = await MoaDB.DtAsync($"SELECT {cols} FROM {table} WHERE {nameCol} LIKE @partial AND {nameCol} NOT LIKE @prefix LIMIT {PartialLimit}", ("@partial", "%" + kw + "%"), ("@prefix", kw + "%"));
                AppendScored(partialDt, idCol, nameCol, extraCol, kind, kw, candidates);
            }
        }
        catch (Exception ex)
        {
            MoaLog.Write("[EntityResolver] " + table + " 검색 실패: " + ex.Message);
        }
        return candidates;
    }

    private static void AppendScored(DataTable dt, string idCol, string nameCol, string extraCol, string kind, string kw, List<EntityHit> into)
    {
        foreach (DataRow r in dt.Rows)
        {
            string name = Moa.MoaNull(r[nameCol]);
            string extra = extraCol == null ? "" : Moa.MoaNull(r[extraCol]);
            var (score, tie) = Score(kw, name);
            into.Add(new EntityHit(kind, Moa.MoaNull(r[idCol]), name, extra, score, tie));
        }
    }

    /// <summary>
    /// 후보 점수: 완전일치(SNAME == 키워드) > 앞일치(SNAME이 키워드로 시작) > 부분일치,
    /// 동점이면 SNAME 글자수가 작을수록 높음(예: 쌈장 vs 쌈장(50ml삼) — 짧은 쪽이 사용자 의도에 더 가까움).
    /// </summary>
    private static (int score, string tie) Score(string kw, string name)
    {
        // An empty name scores 0, which is below any real match. The lowest real score is partial
        // at 100 plus the length ratio.
        if (string.IsNullOrEmpty(name)) return (0, "부분");
        string tie = name.Equals(kw, StringComparison.Ordinal) ? "완전"
                   : name.StartsWith(kw, StringComparison.Ordinal) ? "앞"
                   : "부분";
        int tieScore = tie switch { "완전" => 1000, "앞" => 500, _ => 100 };
        // Example: keyword "쌈장" (2 chars) against "쌈장(50ml삼)" (9 chars) gives round(22.2) = 22, so
        // the prefix score is 522. An exact match scores 1000 + 100 = 1100. Lengths are counted in
        // UTF-16 units.
        int lenScore = (int)Math.Round((double)kw.Length / name.Length * 100); // 키워드가 SNAME에서 차지하는 비율(짧을수록 높음)
        return (tieScore + lenScore, tie);
    }

    /// <summary>FAQ형 조사·관용어와 짧은 토큰 제외(자료 테이블 SNAME/상품명에 흔해 오탐이 우려되는 단어 포함).</summary>
    private static readonly HashSet<string> _stopwords = new()
    {
        "자료", "것", "거", "좀", "그", "이거", "저거", "그거", "저", "이", "뭐", "어디", "언제", "어떻게", "정도", "들", "도", "는", "을", "를", "가", "에", "의", "와", "과", "한테", "에서", "이다", "이야", "이에요",
        // FAQ/업무어휘이면서 SNAME(상품/거래처명)에 실제 등장 빈출 — 오탐 우려로 별도 제외
        "번호", "창고", "가격", "재고", "색상", "상품", "주문", "운송장", "묶음", "박스", "개수", "수량", "금액", "영수증", "견적", "명세서", "세금", "계산서", "담당", "사람", "동네", "제품",
    };

    private static bool IsMeaningful(string s)
    {
        // Single-character tokens are dropped before the stopword lookup. The lookup is an exact
        // match, so a stopword with a particle attached does not match.
        if (s.Length < 2) return false;
        if (_stopwords.Contains(s)) return false;
        // 문장부호만 있는 잔여물 제외 — 문자·숫자가 1자 이상 있어야 실제 상호명/상품명일 수 있음
        return s.Any(c => char.IsLetterOrDigit(c));
    }
}
