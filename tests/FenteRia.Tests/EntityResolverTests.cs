/*
 * Checks how EntityResolver grades unknown tokens against seeded products and customers. An exact
 * product name is graded 완전, and other matches are graded 앞 or 부분. Stopwords, unmatched words and
 * tokens that already have a category give no result.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class EntityResolverTests
{
    /// <summary>
    /// Wraps each word as a token with the unknown category so that the resolver will look it up.
    /// </summary>
    static List<ClassifiedToken> Unknown(params string[] words)
        => words.Select(w => new ClassifiedToken { Text = w, Category = "unknown" }).ToList();

    [Fact]
    public async Task ExactProductNameRanksFirst()
    {
        var r = Assert.Single(await EntityResolver.ResolveAsync(Unknown("고추망")));
        Assert.Equal(new EntityHit("상품", "101", "고추망", "50x80", 1100, "완전"), r.Hits[0]);
    }

    [Fact]
    public async Task PrefixBeatsPartialAndCustomersAreSearchedToo()
    {
        var r = Assert.Single(await EntityResolver.ResolveAsync(Unknown("스프링")));
        Assert.Equal(["앞", "앞"], r.Hits.Select(h => h.Grade));
        var customer = Assert.Single(await EntityResolver.ResolveAsync(Unknown("한빛농장")));
        Assert.Equal(("거래처", "1001"), (customer.Hits[0].Kind, customer.Hits[0].Code));
        var partial = Assert.Single(await EntityResolver.ResolveAsync(Unknown("파이프")));
        Assert.Equal("부분", partial.Hits[0].Grade);
    }

    [Fact]
    public async Task StopwordsUnmatchedWordsAndKnownTokensGiveNothing()
    {
        var tokens = Unknown("재고", "없는상품명", "호");
        tokens.Add(new ClassifiedToken { Text = "고추망", Category = "entity" });
        Assert.Empty(await EntityResolver.ResolveAsync(tokens));
    }
}
