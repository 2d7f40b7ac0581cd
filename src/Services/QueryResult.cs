namespace FenteRia.Services
{
    /// <summary>
    /// 帳別 DB (<c>{prefix}{year}.001</c>) の UT_URIK からの 1 行射影。
    /// AiToolRegistry の dsales 側で融合・集計するのに最低限必要なカラムだけを取る。
    /// </summary>
    public sealed record QueryRow(string Mday, string Name, decimal Amount, string Code = "", string No1 = "");

    /// <summary>totaltax ext の summarize の .NET 版。</summary>
    public sealed record SummaryResult(int Count, decimal Total, decimal Avg, decimal Max, decimal Vat = 0m, decimal TotalTax = 0m);

    /// <summary>totaltax ext の compare の .NET 版。</summary>
    public sealed record CompareResult(SummaryResult Cur, SummaryResult Prev, string CurLabel, string PrevLabel);

    /// <summary>totaltax ext の top_groups / breakdown の .NET 版 (月指定の単純集計)。</summary>
    public sealed record GroupRow(string Code, string Name, int Count, decimal Sum);

    /// <summary>totaltax ext の top_products の .NET 版 (商品別の数量/売上ランキング)。</summary>
    public sealed record ProductRow(string Scode, string Pname, decimal Qty, decimal Amt, int Count);

    /// <summary>
    /// One stock-level row per product, paired with ProductRow by Scode and Pname. Stock is
    /// decimal, not int, so fractional or negative quantities pass through unchanged. Unlike the
    /// other rows, it carries no count or amount.
    /// </summary>
    public sealed record StockRow(string Scode, string Pname, string Kug, decimal Stock);
}
