/*
 * One inquiry-log row whose display strings are computed on each read. The raw Cday and Ctime are
 * reformatted only when they have the expected length; otherwise they are shown as stored.
 */
namespace FenteRia.Models;

/// <summary>
/// 문의일지 한 건.
/// Kind: 0=통화, 1=메모, 2=질문, 3=답변, 4=검색, 5=상품
/// </summary>
public sealed class LogEntry
{
    public int Id { get; init; }
    public string Cday { get; init; } = "";     // YYYYMMDD
    public string Ctime { get; init; } = "";     // HHmm
    public string Phone { get; init; } = "";
    public string Name { get; init; } = "";
    public int Kind { get; init; }
    public string Body { get; init; } = "";
    public string Source { get; init; } = "log";
    public string Detail { get; init; } = "";

    public bool HasDetail => !string.IsNullOrWhiteSpace(Detail);

    /// <summary>
    /// Source "tel" or "ser" takes priority over Kind. Every other Source, including the default
    /// "log", uses the Kind number, and values outside 0–5 give "[기타]".
    /// </summary>
    public string KindIcon => Source switch
    {
        "tel" => "[통화]",
        "ser" => "[일지]",
        _ => Kind switch
        {
            0 => "[통화]",
            1 => "[메모]",
            2 => "[질문]",
            3 => "[답변]",
            4 => "[검색]",
            5 => "[상품]",
            _ => "[기타]"
        }
    };

    /// <summary>
    /// "0954" gives "09:54"; values shorter than four characters pass through unchanged.
    /// </summary>
    public string TimeLabel => Ctime.Length < 4 ? Ctime
        : $"{Ctime.Substring(0, 2)}:{Ctime.Substring(2, 2)}";

    /// <summary>
    /// 날짜 구분선 라벨 — "MM/dd" (예: 07/17).
    /// </summary>
    public string DateLabel => Cday.Length != 8 ? Cday
        : $"{Cday.Substring(4, 2)}/{Cday.Substring(6, 2)}";
}
