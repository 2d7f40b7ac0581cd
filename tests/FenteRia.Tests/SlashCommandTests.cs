/*
 * Calls SlashCommands.DispatchAsync directly and checks the stock, help, receivable and
 * unknown-command replies and which of them ask to be logged. It also checks that text without a
 * leading slash is left unhandled.
 */
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class SlashCommandTests
{
    [Fact]
    public async Task StockCommandGivesStockPerWarehouse()
    {
        var r = await SlashCommands.DispatchAsync("/재고 고추망", "", 0);
        Assert.True(r.Handled && r.LogToDb);
        Assert.Contains("[고추망 50x80]", r.Text);
        Assert.Contains("벌교창고: 500 장", r.Text);
        Assert.Contains("영광창고: 200 장", r.Text);
        // Stock is grouped by product spec with an indented line per warehouse, and the 60x90 spec
        // comes last.
        Assert.EndsWith("[고추망 60x90]\n  벌교창고: 40 장", r.Text);
    }

    [Fact]
    public async Task HelpListsTheCommands()
    {
        var r = await SlashCommands.DispatchAsync("/?", "", 0);
        Assert.Contains("/서비스", r.Text);
        Assert.Contains("/분석", r.Text);
        Assert.False(r.LogToDb);
    }

    [Fact]
    public async Task ReceivableNeedsACustomer()
    {
        var known = await SlashCommands.DispatchAsync("/미수", "010-1111-2222", 1001);
        Assert.StartsWith("미수 잔액: 450,000원", known.Text);
        // With customer code 0 the receivable command cannot answer.
        var unknown = await SlashCommands.DispatchAsync("/미수", "010-0000-0000", 0);
        Assert.StartsWith("거래처 코드를 확인할 수 없습니다", unknown.Text);
    }

    [Fact]
    public async Task UnknownCommandSaysSo()
    {
        var r = await SlashCommands.DispatchAsync("/없는명령 abc", "", 0);
        Assert.StartsWith("알 수 없는 명령: /없는명령", r.Text);
        Assert.False((await SlashCommands.DispatchAsync("재고 고추망", "", 0)).Handled);
    }
}
