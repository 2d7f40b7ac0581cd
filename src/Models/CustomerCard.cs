namespace FenteRia.Models;

/// <summary>
/// 고객 카드(#tabc1). JS placeholder:
/// code, name, tel, addr
/// </summary>
public sealed class CustomerCard
{
    /// <summary>
    /// Numeric customer code, the same kind of value as ChatEntry.Code.
    /// </summary>
    public long Code { get; init; }
    public string Name { get; init; } = "";
    public string Tel { get; init; } = "";
    public string Addr { get; init; } = "";
}
