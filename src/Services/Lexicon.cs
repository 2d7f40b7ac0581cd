namespace FenteRia.Services;

/// <summary>token_lexicon.json 의 모양 — 카테고리마다 정규화값(Canonical)과 동의어.</summary>
public sealed class Lexicon
{
    /// <summary>
    /// Defaults are empty arrays, so a newly built instance has no null lists.
    /// </summary>
    public LexiconCategory[] Categories { get; init; } = [];
}

public sealed class LexiconCategory
{
    public string Key { get; init; } = "";
    public string Label { get; init; } = "";
    public LexiconTerm[] Terms { get; init; } = [];
}

public sealed class LexiconTerm
{
    public string Canonical { get; init; } = "";
    public string[] Synonyms { get; init; } = [];
}
