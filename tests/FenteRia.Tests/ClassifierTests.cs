/*
 * Tests TokenClassifier, EntityResolver and QuestionPattern together. Words are classified against
 * the lexicon, and unknown words are looked up as seeded customers or products. The built pattern
 * puts placeholders where words resolved and lists the words that did not.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class ClassifierTests
{
    [Fact]
    public async Task QlogAuditMasksSeededNames()
    {
        var question = Assert.Single(GoldsetLoader.Load(EvalTests.Goldset), c => c.Question.Contains("한빛농장")).Question;
        var tokens = TokenClassifier.Classify(question);
        var built = QuestionPattern.Build(question, tokens, await EntityResolver.ResolveAsync(tokens));
        Assert.Equal(("{거래처} {상품} 매출", ""), (built.Pattern, built.Unresolved));

        // Words the resolver cannot find stay in the pattern as written and are listed,
        // comma-separated, in Unresolved. The phone, person and amount tokens still become
        // placeholders.
        tokens = TokenClassifier.Classify("없는농장 010-1234-5678 김 사장님 30만원 이상");
        built = QuestionPattern.Build("", tokens, await EntityResolver.ResolveAsync(tokens));
        Assert.Equal(("없는농장 {전화} {사람} {N}원 이상", "없는농장,김"), (built.Pattern, built.Unresolved));
    }

    [Fact]
    public async Task ResolverPerfKeywordsFindSeededProducts()
    {
        foreach (string kw in new[] { "파이프", "비닐", "호스", "고추망" })
        {
            var r = await EntityResolver.ResolveAsync([new ClassifiedToken { Text = kw, Category = "unknown" }]);
            Assert.Equal("상품", r[0].Hits[0].Kind);
        }
    }

    [Fact]
    public void LongestSynonymWinsAndNumbersCarryTheirValue()
    {
        var t = TokenClassifier.Classify("재고부족 30만원 상위 5개 3개월");
        // The whole word 재고부족 becomes one soldout filter token. Numeric units carry their value:
        // 30만원 carries 300000, and 5개 and 3개월 carry 5 and 3.
        Assert.Equal([("filter", "soldout", null), ("unit", "won", 300000L), ("rank", "top_tier", null), ("limit", "count", 5L), ("period", "n_months", 3L)],
            t.Select(x => (x.Category, x.Canonical, x.Value)));

        string lexicon = Path.Combine(Path.GetTempPath(), "lexicon_with_null_lists.json");
        // A lexicon whose terms or synonyms are null must still load. Because rank has no terms
        // here, 상위 falls back to unknown.
        File.WriteAllText(lexicon, """{"categories":[{"key":"entity","label":"주제","terms":[{"canonical":"sales","synonyms":["매출"]},{"canonical":"none","synonyms":null}]},{"key":"rank","label":"정렬","terms":null}]}""");
        // The default lexicon is reloaded in finally because the classifier's loaded lexicon is
        // used by every later test in the collection.
        TokenClassifier.Load(lexicon);
        try { Assert.Equal([("상위", "unknown"), ("매출", "entity")], TokenClassifier.Classify("상위 매출").Select(x => (x.Text, x.Category))); }
        finally { TokenClassifier.Load(Path.Combine(AppContext.BaseDirectory, "Data", "token_lexicon.json")); }
    }

    [Fact]
    public void UnknownRunsSplitAtVocabulary()
    {
        var t = TokenClassifier.Classify("고추망매출, 뭐?? 2억");
        Assert.Equal([("고추망", "unknown"), ("매출", "entity"), ("뭐", "unknown"), ("2억", "unknown")], t.Select(x => (x.Text, x.Category)));
    }
}
