using System.Text.Json.Serialization;

namespace FenteRia.Models;

/// <summary>
/// 채팅창(chat.asp) 로드 응답의 messages 배열 원소.
/// {time, date, kind, source, kindIcon, name, body, xkey, code, tel, addr}
///
/// 문의일지 로그(LogEntry)와 구조가 달라 별도 모델로 둔다.
/// </summary>
public sealed record ChatEntry
{
    [JsonPropertyName("time")]    public string Time { get; init; } = "";
    [JsonPropertyName("date")]    public string Date { get; init; } = "";
    /// <summary>
    /// Kind codes 0 to 3 match LogEntry's; LogEntry adds 4 and 5.
    /// </summary>
    [JsonPropertyName("kind")]    public int Kind { get; init; } // 0통화 / 1메모 / 2질문 / 3답변
    [JsonPropertyName("source")]  public string Source { get; init; } = "";
    [JsonPropertyName("kindIcon")] public string KindIcon { get; init; } = "";
    [JsonPropertyName("name")]    public string Name { get; init; } = "";
    [JsonPropertyName("body")]    public string Body { get; init; } = "";
    /// <summary>
    /// xkey links the message to an order; Code is the customer code.
    /// </summary>
    [JsonPropertyName("xkey")]    public string XKey { get; init; } = "";
    [JsonPropertyName("code")]    public long Code { get; init; }
    [JsonPropertyName("tel")]     public string Tel { get; init; } = "";
    [JsonPropertyName("addr")]    public string Addr { get; init; } = "";
}
