namespace FenteRia.Models;

/// <summary>
/// FAQ 매칭 결과.
/// </summary>
public sealed class MatchResult
{
    public string Tool { get; init; } = "";       // 조회툴
    public int CatalogId { get; init; }
    public string Summary { get; init; } = "";    // 요약
    public int Score { get; init; }
    public string FaqKey { get; init; } = "";     // FAQ 슬롯
    public string ProductName { get; init; } = ""; // 답변용 약식 표시명
    public string XKey { get; init; } = "";       // 연결된 주문키
    public string Scode { get; init; } = "";      // 매칭된 상품코드
    /// <summary>
    /// An empty value means the period is not substituted.
    /// </summary>
    public string FromDate { get; init; } = "";   // 상품가능기간 시작 치환값 yyyyMMdd (빈값=치환 안 함)
    public string ToDate { get; init; } = "";     // 상품가능기간 종료 치환값 yyyyMMdd

    /// <summary>FAQ 매칭 여부</summary>
    public bool IsFaq => !string.IsNullOrEmpty(FaqKey);
}
