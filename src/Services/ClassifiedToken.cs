namespace FenteRia.Services;

/// <summary>
/// 자유질의에서 분류된 토큰 한 개.
/// </summary>
public sealed class ClassifiedToken
{
    /// <summary>
    /// Only set for tokens that began with a number, such as "30만"; null for plain vocabulary and
    /// unknown tokens.
    /// </summary>
    public long? Value { get; init; }
    public string Text { get; init; } = "";
    public string Category { get; init; } = "";
    public string CategoryLabel { get; init; } = "";
    public string Canonical { get; init; } = "";
}
