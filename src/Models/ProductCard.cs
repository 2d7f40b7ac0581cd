namespace FenteRia.Models;

/// <summary>
/// 상품 카드(#tabn1). JS placeholder:
/// scode, sname, su, tg, kug, unit
/// </summary>
public sealed class ProductCard
{
    public string Scode { get; init; } = "";
    public string Sname { get; init; } = "";
    public string Kug { get; init; } = "";
    public string Unit { get; init; } = "";
    public int Tg { get; init; }
    /// <summary>
    /// Defaults to a quantity of 1 when not set.
    /// </summary>
    public int Su { get; init; } = 1;

    /// <summary>
    /// N0 adds thousand separators in the current culture, so 12000 shows as "12,000원".
    /// </summary>
    public string PriceLabel => $"{Tg:N0}원";
}
