namespace FenteRia.Services;

/// <summary>AI가 뽑은 조회 구성(정규화 완료).</summary>
public sealed record QueryPlan
{
    /// <summary>
    /// Flags such as IsStock or IsReceivableTrend mirror this value and must be kept consistent
    /// with it.
    /// </summary>
    public string Entity { get; init; } = "";     // order | sale | purchase | etax | stock | stockshortage | receivable | receivabletrend | voucher | customer | product | shipment | tradestatement | quote
    public int Mgu { get; init; }                 // sc0010.mgu (거래처의 테넌트)
    /// <summary>
    /// Default "0000-00-00" sorts before every real yyyy-MM-dd string, so an unset start leaves the
    /// BETWEEN range open at the low end.
    /// </summary>
    public string FromYmd { get; init; } = "0000-00-00"; // yyyy-MM-dd (BETWEEN 시작)
    /// <summary>
    /// Default "9999-99-99" sorts after every real date string, so an unset end leaves the range
    /// open at the high end.
    /// </summary>
    public string ToYmd { get; init; } = "9999-99-99";   // yyyy-MM-dd (BETWEEN 끝)
    public string Measure { get; init; } = "gs";  // 정렬 기준 컬럼
    public bool Desc { get; init; } = true;
    public bool HasRankToken { get; init; } = false;  // "TOP N" 명시 여부 — 없으면 시스템 디폴트(상위10)로 처리
    /// <summary>
    /// Applies even when HasRankToken is false, so a question without "TOP N" still returns at most
    /// 10 rows.
    /// </summary>
    public int Limit { get; init; } = 10;         // TOP N — 디폴트 10
    public bool Supported { get; init; } = true;  // 해당 테넌트/업종 미지원이면 false
    public bool IsSummary { get; init; } = false; // 기간 합계(데이터 조회가 아닌 요약)
    public bool IsCompare { get; init; } = false; // 두 기간 비교("지난달 대비 늘었어/줄었어")
    public bool IsStock { get; init; } = false;   // 재고 조회
    public bool IsStockShortage { get; init; } = false; // 재고부족 요약
    public bool IsReceivable { get; init; } = false; // 미수금 요약
    public bool IsReceivableTrend { get; init; } = false; // 미수금 추이
    public int MonthCount { get; init; } = 6;     // receivabletrend 추이 개월 수
    public bool IsReceipt { get; init; } = false;    // 명세표(거래명세서)
    public bool IsService { get; init; } = false;    // 서비스메뉴
    public string Reason { get; init; } = "";     // 미지원일 때 거절 사유
    public string PeriodLabel { get; init; } = "전체"; // 결과 요약에 붙이는 기간 표기
    /// <summary>
    /// Empty unless the question is a summary or comparison; both bounds and PrevLabel are filled
    /// together.
    /// </summary>
    public string PrevFromYmd { get; init; } = ""; // 비교형 질문(IsSummary/IsCompare)의 직전 동일기간
    public string PrevToYmd { get; init; } = "";
    public string PrevLabel { get; init; } = "";
    public long? TargetCode { get; init; }        // 특정 매출/매입처(같은 테넌트·mgu 안)
    public string TargetName { get; init; } = ""; // 조건 표기용
    public string GroupBy { get; init; } = "";    // voucher|customer|product — 그룹화하면 sum()으로 묶인다
    /// <summary>
    /// Meaningful only with Threshold set; an empty operator means no quantity filter.
    /// </summary>
    public string CompareOp { get; init; } = "";  // "="|">="|">" 수량 비교
    public decimal? Threshold { get; init; }      // 비교 임계값
    public bool IsOrder { get; init; }            // 발주 통계
    public bool OrderPrePacking { get; init; }    // 발주 통계 구분
    public bool IsProfit { get; init; }           // 손익 — 매출-매입
    public bool IsProductTarget { get; init; }      // 특정 품목(sp0010.scode) 대상 질문
    public string TargetScode { get; init; } = "";  // sp0010.scode(품목코드)로 조회
    public bool IsQuote { get; init; }               // 견적
    public bool IsTaxInvoice { get; init; }         // 세금계산서
}
