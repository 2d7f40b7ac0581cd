using FenteRia.Services;

namespace FenteRia.Models;

/// <summary>
/// 고객 주문 한 줄. #tabc2 주문 리스트의 원천.
/// </summary>
public sealed class OrdSummary
{
    public string XKey { get; init; } = "";
    public string JDate { get; init; } = "";   // YYYYMMDD
    public string GName { get; init; } = "";   // 상품명(총개수 포함, 예: "제습기 외 1개")
    public int Gu { get; init; }             // 주문상태

    public string GuText => TalkTools.GuStatus(Gu);

    /// <summary>화면 한 줄: "4/15 제습기 외 1개 배송시작"</summary>
    public string Display
    {
        get
        {
            var md = "";
            // int.Parse removes leading zeros, so "20240415" shows as "4/15"; eight characters
            // that are not digits make it throw.
            if (JDate.Length == 8)
                md = $"{int.Parse(JDate.Substring(4, 2))}/{int.Parse(JDate.Substring(6, 2))}";
            else if (System.DateTime.TryParse(JDate, out var dt))
                md = dt.ToString("M/d");
            else
                md = JDate;
            // Trim removes the outer spaces left when the date, status or name is empty.
            return $"{md} {GName} {GuText}".Trim();
        }
    }
}
