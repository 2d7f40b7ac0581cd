using System.Collections.Generic;

namespace FenteRia.Models;

/// <summary>
/// 골든 평가셋 한 건
/// (고유질문 + 답변 SQL).
/// Params: 자유 텍스트 슬롯 (예: {"반품유형":"불량"})
/// </summary>
public sealed class EvalCase
{
    public int Id { get; init; }
    /// <summary>
    /// When false, the case is not run in an evaluation.
    /// </summary>
    public bool Enabled { get; init; }              // 비활성 케이스는 평가 유예
    public string Category { get; init; } = "";     // 주문조회 / 상품조회 / 비교 ...
    public string Type { get; init; } = "";         // 단건 / 리스트 / 다건 / 자유텍스트
    public string Question { get; init; } = "";
    public string AnswerSqlTemplate { get; init; } = "";
    /// <summary>
    /// Slot values filled into AnswerSqlTemplate; an empty dictionary means no slots.
    /// </summary>
    public Dictionary<string, string> Params { get; init; } = new();
}

public sealed class EvalResult
{
    public int Id { get; init; }
    public string Category { get; init; } = "";
    public string Question { get; init; } = "";
    /// <summary>
    /// Only these listed strings are used as verdict values.
    /// </summary>
    public string Verdict { get; init; } = "";   // pass / fail / no_match / no_params / no_sql / skip / error
    public string Source { get; init; } = "";    // SqlTool / FaqTable:Store ...
    /// <summary>
    /// Null when no SQL was generated, for example on no_sql or skip.
    /// </summary>
    public string? GeneratedSql { get; init; }
    public string AnswerSql { get; init; } = "";
    public string Detail { get; init; } = "";
}
