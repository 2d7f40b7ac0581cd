/*
 * Exercises TalkDbService's logging against the seeded database. It covers call and memo rows and
 * how they group into sessions by day and hour, and the caller history drawn from service and
 * phone logs. It also covers the query log, which is written both to fenteria_qlog and to a dated
 * JSONL file, and the startup removal of old JSONL files.
 */
using Alvolio;
using FenteRia.Services;

namespace FenteRia.Tests;

[Collection("db")]
public class ConsultLogTests
{
    [Fact]
    public async Task CallMemoAndSessionsAreLogged()
    {
        int id = await TalkDbService.InsertCallAsync("20261201", "0954", "010-2222-3333", "홍길동", 0);
        Assert.True(id > 0);
        // Two calls inserted one after the other get consecutive ids.
        Assert.Equal(id + 1, await TalkDbService.InsertCallAsync("20261201", "0955", "010-2222-3333", "홍길동", 0));
        // The memo is stored under the phone number without hyphens but is found by the hyphenated
        // number. Its quotes and backslash come back unchanged.
        await TalkDbService.InsertMemoAsync("20261201", "0956", "01022223333", "홍길동", 0, "비닐 '두께' 문의\\재통화");

        var logs = await TalkDbService.GetLogsAsync("010-2222-3333");
        var memo = Assert.Single(logs); // calls (kind 0) are not listed
        Assert.Equal("[메모]", memo.KindIcon);
        Assert.Equal("비닐 '두께' 문의\\재통화", memo.Body);

        var session = Assert.Single(await TalkDbService.GetSessionsAsync(), s => s.CDay == "20261201");
        Assert.Equal("09", session.CHour);
        // Both calls and the memo fall in hour 09 of 20261201, so that session counts three rows.
        Assert.Equal(3, session.Count);
        Assert.Equal("홍길동", session.Summary);
        var sessionLogs = await TalkDbService.GetSessionLogsAsync("20261201", "09");
        Assert.Equal(["0954", "0955", "0956"], sessionLogs.Select(l => l.Ctime));
    }

    [Fact]
    public async Task CallerHistoryComesFromServiceAndPhoneLogs()
    {
        Assert.Equal(("한빛농장", 1001L), await TalkDbService.GetCustomerAsync("01011112222"));
        var ser = Assert.Single(await TalkDbService.GetSerHistoryAsync("010-1111-2222"));
        Assert.Equal("분수호스 누수  (정과장)", ser.Body);
        Assert.Equal("[일지]", ser.KindIcon);
        var tel = Assert.Single(await TalkDbService.GetTelHistoryAsync("010-1111-2222"));
        Assert.Equal("10:20", tel.TimeLabel);
        var ords = await TalkDbService.GetLastOrdsAsync("010-1111-2222");
        Assert.Equal("5000000001", ords[0].XKey);
        Assert.EndsWith("전화주문 배송준비중", ords[0].Display);
    }

    [Fact]
    public async Task QueryLogGetsItsColumnsAndWritesRowAndFile()
    {
        var cols = await MoaDB.DtAsync("SHOW COLUMNS FROM fenteria_qlog");
        var names = cols.Rows.Cast<System.Data.DataRow>().Select(r => Moa.MoaNull(r["Field"])).ToList();
        // Subset allows the table to have more columns than these five.
        Assert.Subset(names.ToHashSet(), new HashSet<string> { "qid", "sess", "pattern", "ok", "ver" });

        string qid = Guid.NewGuid().ToString("N")[..12];
        await TalkDbService.SaveQueryLogAsync("20261201", "1000", "010-2222-3333", "", "{거래처} 미수",
            "미수", "plan:receivable", "", "미수 450,000원", qid, "s1", "{거래처} 미수", 1, "2026.10.10", "");
        var row = (await MoaDB.DtAsync("SELECT pattern, ok FROM fenteria_qlog WHERE qid=@q", ("@q", qid))).Rows[0];
        Assert.Equal("{거래처} 미수", row["pattern"]);
        // The JSONL file is named after today's date, so the row just saved must be in today's
        // file.
        string file = Path.Combine(AppContext.BaseDirectory, "talk_log", $"qlog_{DateTime.Now:yyyy-MM-dd}.jsonl");
        Assert.Contains(File.ReadAllLines(file), l => l.Contains(qid) && l.Contains("\"q\":\"{거래처} 미수\""));
    }

    [Fact]
    public void StartupRemovesOnlyOldQlogFiles()
    {
        string dir = Path.Combine(AppContext.BaseDirectory, "talk_log");
        Directory.CreateDirectory(dir);
        string old = Path.Combine(dir, "qlog_2000-01-01.jsonl"), recent = Path.Combine(dir, "qlog_recent.jsonl");
        File.WriteAllText(old, "{}");
        File.WriteAllText(recent, "{}");
        // Only the old file is backdated to 91 days, so a 90-day limit removes it while the recent
        // file stays.
        File.SetLastWriteTime(old, DateTime.Now.AddDays(-91));
        TalkDbService.CleanupOldQlogFiles(90);
        Assert.False(File.Exists(old));
        Assert.True(File.Exists(recent));
    }
}
