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

    /// <summary>재고 부족 한 줄 — 현재고(Stock)가 최소재고(MinStock)보다 Short 만큼 모자람.</summary>
    public sealed record ShortageRow(string Scode, string Name, string Kug, decimal Stock, decimal MinStock, decimal Short);

    /// <summary>한 품목의 판매 한 줄 (명세서 일자·거래처).</summary>
    public sealed record ProductSaleRow(string Mday, string Name, decimal Qty, decimal Amt);

    /// <summary>한 품목의 기간 합계 — 항목 수·수량·매출.</summary>
    public sealed record ProductSummary(int Count, decimal Qty, decimal Total);

    /// <summary>거래처별 미수 잔액.</summary>
    public sealed record ReceivableRow(string Code, string Name, decimal Hms);

    /// <summary>미수 추이 한 시점 — 기준일 잔액과 직전 대비 증감.</summary>
    public sealed record ReceivableTrendRow(string Label, string Date, decimal Balance, decimal Delta);

    /// <summary>입금 한 줄.</summary>
    public sealed record ReceiptRow(string Mday, string Name, string Bigo, decimal Amt);

    /// <summary>서비스 요청 한 줄.</summary>
    public sealed record ServiceRow(string Mday, string Jek, string Svname, string Dam);
}
