using System.IO;
using System.Text;
using System.Text.Json;

namespace FenteRia.Services;

/// <summary>
/// 시작 브리핑 — briefing.json 이 나열한 항목마다 한 줄(오늘 주문, 포장 전, 송장 미발행, 미처리 서비스).
/// </summary>
public static class BriefingService
{
    /// <summary>
    /// Stays empty when briefing.json is missing, and the briefing is then only the dated header.
    /// </summary>
    private static List<(string Key, string Label)> _items = new();

    public static void LoadConfig(string path)
    {
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        // Each item must have "items", "key" and "label"; GetProperty throws on a missing one.
        _items = doc.RootElement.GetProperty("items").EnumerateArray()
            .Select(i => (i.GetProperty("key").GetString() ?? "", i.GetProperty("label").GetString() ?? ""))
            .ToList();
    }

    public static async Task<string> BuildAsync()
    {
        // One date string goes to every count, so all lines describe the same day.
        string today = DateTime.Now.ToString("yyyy-MM-dd");
        var sb = new StringBuilder($"[브리핑] {today}");
        foreach (var (key, label) in _items)
        {
            // An unknown key yields an empty value, and its line is skipped below.
            string value = key switch
            {
                "orders" => $"{await TalkTools.GetOrderCountValueAsync(today)}건",
                "prepacking" => $"{await TalkTools.GetPrePackingCountValueAsync(today)}건",
                "unissued" => await UnissuedAsync(today),
                "services" => $"{await TalkTools.GetUnresolvedServiceCountAsync()}건",
                _ => "",
            };
            if (value.Length > 0) sb.Append($"\n- {label}: {value}");
        }
        return sb.ToString();
    }

    private static async Task<string> UnissuedAsync(string today)
    {
        var xkeys = await TalkTools.GetUnissuedInvoiceXkeysAsync(today);
        // Example: two keys give "2건 (k1, k2)".
        return xkeys.Count == 0 ? "0건" : $"{xkeys.Count}건 ({string.Join(", ", xkeys)})";
    }
}
