/*
 * Checks the TalkTools card searches for customers, products and orders against the seeded test
 * database that the "db" collection shares. It also checks that a blank keyword finds nothing and
 * that a keyword of several words must match on every word.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class CardSearchTests
{
    [Fact]
    public async Task CustomerProductAndOrderCardsFindTheSeed()
    {
        var customers = await TalkTools.GetCustomerCardsAsync("한빛");
        Assert.Equal(1001, Assert.Single(customers).Code);

        var product = Assert.Single(await TalkTools.GetProductCardsAsync("파이프"));
        Assert.Equal("하우스파이프", product.Sname);
        Assert.Equal(32000, product.Tg);

        var byPhone = await TalkTools.GetOrderCardsAsync("010-1111-2222");
        // One phone number matches two orders, and they come back in this order. Only the first
        // order's status and site are checked.
        Assert.Equal(["5000000001", "5000000004"], byPhone.Select(o => o.Xkey));
        Assert.Equal("배송준비중", byPhone[0].Status);
        Assert.Equal("전화주문", byPhone[0].Site);

        var byName = Assert.Single(await TalkTools.GetOrderCardsAsync("김영자"));
        Assert.Equal("5000000004", byName.Xkey);
    }

    [Fact]
    public async Task EmptyKeywordFindsNothing()
    {
        Assert.Empty(await TalkTools.GetCustomerCardsAsync(" "));
        Assert.Empty(await TalkTools.GetProductCardsAsync(""));
        Assert.Empty(await TalkTools.GetOrderCardsAsync(""));
    }

    [Fact]
    public async Task EveryWordOfTheKeywordMustMatch()
    {
        Assert.Single(await TalkTools.GetCustomerCardsAsync("한빛 010-1111"));
        Assert.Empty(await TalkTools.GetCustomerCardsAsync("한빛 푸른"));
    }
}
