using System;

namespace FenteRia.Models;

/// <summary>
/// CID 수신 한 건.
/// </summary>
public sealed class CidCallInfo
{
    public string Phone { get; init; } = "";
    public string Line { get; init; } = "";       // 수신 포트
    /// <summary>
    /// Tells apart softphone accounts that share one line.
    /// </summary>
    public int C1 { get; init; }                  // 계정 (소프트폰) 번호
    public string Name { get; init; } = "";       // CID에 이름이 함께 온 경우
    /// <summary>
    /// Holds the time the call was received.
    /// </summary>
    public DateTime ReceivedAt { get; init; }
}
