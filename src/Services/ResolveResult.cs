/*
 * Immutable records describing scored lookup matches and their total for a keyword.
 */
namespace FenteRia.Services;

// ── 결과 모델 ─────────────────────────────────────────────────────────
public sealed record EntityHit(
    string Kind,
    string Code,
    string Name,
    string Extra,
    int    Score,
    string Grade);

public sealed record ResolveResult(string Keyword, List<EntityHit> Hits, int Total);
