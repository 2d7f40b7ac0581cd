namespace FenteRia.Models;

/// <summary>
/// 채팅창(chat.asp) 좌측의 통화 세션.
/// 한 세션이 다수의 채팅 목록(message)을 가진다.
/// </summary>
public sealed class ChatSession
{
    /// <summary>
    /// CDay and CHour are kept as text, not parsed dates.
    /// </summary>
    public string CDay { get; init; } = "";    // YYYYMMDD
    public string CHour { get; init; } = "";    // 09, 10 ...
    public string Label { get; init; } = "";    // 표시용 ("오전 9시 54분 (12건)")
    public int Count { get; init; }
    public string Summary { get; init; } = ""; // 한 줄 요약

    /// <summary>
    /// Count is shown in brackets after Label, so a label that already contains a count shows it
    /// twice.
    /// </summary>
    public string Display => $"{Label}  [{Count}건]";
}
