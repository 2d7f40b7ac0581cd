namespace FenteRia.Models;

/// <summary>
/// 주문 카드(#tabn2). JS placeholder:
/// xkey, jid, jname, jdate, osg, miny, misu(2), eptg(2), maytg(2), sjtg(2), site
/// </summary>
public sealed class OrderCard
{
    public string Xkey { get; init; } = "";
    public string Jdate { get; init; } = "";
    public string Jname { get; init; } = "";
    public string Tel { get; init; } = "";
    /// <summary>
    /// Osg is the raw code; Status holds its display text.
    /// </summary>
    public int Osg { get; init; }           // 주문상태 코드
    public string Status { get; init; } = ""; // 주문상태 표시값
    public string Site { get; init; } = "";
}
