/*
 * Turns a classified customer-chat request into a SQL query over order, product, customer-ledger
 * and consultation tables, and renders the rows as Korean reply text. ExecuteAsync is the entry
 * point. An FAQ match is answered from an in-memory dictionary, which LoadFaqs must fill
 * beforehand. Every other tool name goes to one Get…Async method, which checks its key input, gets
 * query text from the matching Build…Sql helper, runs it through MoaDB.DtAsync and formats the
 * rows. BuildToolSql reuses the same builders to produce query text for logging without running
 * it. The card methods return typed lists for binding, and a few internal methods return raw
 * counts or key lists for the daily queries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Data;
using Alvolio;
using static Alvolio.Moa;
using FenteRia.Models;

namespace FenteRia.Services;

public static class TalkTools
{
    // FAQ 질답 메모리 캐시
    private static readonly Dictionary<string, string> _faqs = new();

    // FaqAnswers.json 로드
    /// <summary>
    /// FaqAnswers.json 파일을 로드합니다.
    /// </summary>
    /// <param name="path">파일 경로입니다.</param>
    public static void LoadFaqs(string path)
    {
        // A missing file is not treated as an error: the method simply returns, and any entries
        // already in the dictionary stay as they were.
        if (!File.Exists(path)) return;
        // A parse problem is caught and logged. Examples are a missing "faqs", "key" or "answer"
        // property, or a non-string value. Entries read before the failing item stay in the
        // dictionary, because each one is stored as soon as it is read.
        try
        {
            string json = File.ReadAllText(path);
            using JsonDocument doc = JsonDocument.Parse(json);
            // The root must be an object holding a "faqs" array, and each element must be an
            // object with string "key" and "answer" properties.
            JsonElement faqs = doc.RootElement.GetProperty("faqs");
            foreach (JsonElement item in faqs.EnumerateArray())
            {
                // A JSON null key becomes an empty string and is skipped two lines below.
                string key = item.GetProperty("key").GetString() ?? "";
                // A JSON null answer is stored as an empty string, so GetFaq returns empty text
                // for that key rather than the not-found message.
                string answer = item.GetProperty("answer").GetString() ?? "";
                // Storing through the indexer means a repeated key later in the array overwrites
                // the earlier answer. Calling LoadFaqs again merges into the existing entries
                // instead of clearing them.
                if (!string.IsNullOrEmpty(key)) _faqs[key] = answer;
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is logged and nothing is rethrown, so callers cannot tell
            // a failed load from a successful one.
            MoaLog.Write($"[TalkTools] FAQ 로드 실패: {ex.Message}");
        }
    }

    // FAQ 답변 조회
    public static string GetFaq(string key)
    {
        // Lookup is exact and case-sensitive because the dictionary uses the default string
        // comparer. An unknown key gets a fixed not-found reply instead of an exception.
        if (!_faqs.TryGetValue(key, out string? answer))
            return "해당 FAQ 정보를 찾을 수 없습니다.";
        // An answer that contains the marker text is withheld. A fixed reply saying staff must
        // confirm the item is returned in its place.
        if (answer.Contains("★지훈님 확정 필요★"))
            return "담당자 확인이 필요한 항목입니다.";
        return answer;
    }

    // 도구 실행 디스패처
    /// <summary>
    /// 메시지에 맞는 도구를 실행합니다.
    /// </summary>
    /// <returns>고객 발송용 본문이며, 비동기로 계산됩니다.</returns>
    /// <param name="result">결과입니다.</param>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="gcode">거래처 코드입니다.</param>
    /// <param name="scode">상품 코드입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> ExecuteAsync(MatchResult result, string phone, long gcode, string scode = "", string xkey = "")
    {
        // FAQ matches return before any database access, so the phone, gcode, scode and xkey
        // arguments are ignored for them.
        if (result.IsFaq)
            return GetFaq(result.FaqKey);

        // classifier 보강값 우선, 없으면 호출자 인자(결정성 보정)
        string effectiveScode = string.IsNullOrEmpty(result.Scode) ? scode : result.Scode;
        // A value on the match result wins, and the caller's argument is used only when the
        // result's field is null or empty. For example, an empty result.XKey with an xkey argument
        // of "A100" gives "A100".
        string effectiveXkey = string.IsNullOrEmpty(result.XKey) ? xkey : result.XKey;

        // Dispatch is by exact tool name. Order tools take the phone and effectiveXkey, product
        // tools take result.ProductName (set and detail also take effectiveScode), and ledger
        // tools take gcode. An unrecognized name yields a fixed unknown-tool reply rather than
        // throwing. BuildToolSql carries the same list of names, so a new tool needs an entry in
        // both places.
        return result.Tool switch
        {
            "get_recent_orders" => await GetRecentOrdersAsync(phone),
            "get_order_status" => await GetOrderStatusAsync(phone, effectiveXkey),
            "get_tracking" => await GetTrackingAsync(phone, effectiveXkey),
            "get_order_items" => await GetOrderItemsAsync(phone, effectiveXkey),
            "get_box_count" => await GetBoxCountAsync(phone, effectiveXkey),
            "get_delivery_fee" => await GetDeliveryFeeAsync(phone, effectiveXkey),
            "get_payment_status" => await GetPaymentStatusAsync(phone),
            "get_order_history" => await GetOrderHistoryAsync(phone, result.FromDate, result.ToDate),
            "get_stock" => await GetStockAsync(result.ProductName),
            "get_product_info" => await GetProductInfoAsync(result.ProductName),
            "get_set_items" => await GetSetItemsAsync(result.ProductName, effectiveScode),
            "get_price" => await GetPriceAsync(result.ProductName),
            "get_product_detail" => await GetProductDetailAsync(result.ProductName, effectiveScode),
            "get_today_order_count" => await GetTodayOrderCountAsync(),
            "get_unshipped_count" => await GetUnshippedCountAsync(),
            "get_unprinted_tracking" => await GetUnprintedTrackingAsync(),
            "get_customer_price" => await GetCustomerPriceAsync(gcode, result.ProductName),
            "get_misu" => await GetMisuAsync(gcode),
            "get_deposit_history" => await GetDepositHistoryAsync(gcode, result.FromDate, result.ToDate),
            "get_trade_history" => await GetTradeHistoryAsync(gcode, result.FromDate, result.ToDate),
            "get_last_trade" => await GetLastTradeAsync(gcode),
            "get_customer_info" => await GetCustomerInfoAsync(phone, gcode),
            "get_consult_history" => await GetConsultHistoryAsync(phone),
            _ => "알 수 없는 도구입니다."
        };
    }

    // SQL 헬퍼
    private static string Esc(string s) => Moa.MoaCnvtMemo(s);

    /// <summary>
    /// Keeps only the digits, so "010-1234-5678" becomes "01012345678" and null becomes empty.
    /// Every phone match below compares this value with a column that has only its hyphens removed
    /// by REPLACE.
    /// </summary>
    private static string Norm(string s) =>
        Regex.Replace(s ?? "", @"[^0-9]", "");

    /// <summary>
    /// 토큰 단위(AND) 부분일치 WHERE 생성 — 공백 구분 토큰을 각각 (col1 LIKE '%t%' OR col2 LIKE '%t%') 로, 토큰 간 AND
    /// </summary>
    private static string BuildTokenWhere(string input, params string[] cols)
    {
        // Splits on single spaces and drops tokens shorter than two characters. For example, "red
        // net a" yields the tokens "red" and "net".
        string[] tokens = (input ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)
                                        .Where(t => t.Length >= 2).ToArray();
        // If every token was too short, as with input "a b", the whole trimmed input "a b" becomes
        // the single token. A short query therefore still filters instead of matching everything.
        if (tokens.Length == 0) tokens = new[] { (input ?? "").Trim() };
        // Only an empty or whitespace-only input reaches the "1=1" result, which matches every
        // row. Each caller in this class checks for blank input before asking for a filter.
        if (tokens.Length == 0 || string.IsNullOrEmpty(tokens[0])) return "1=1";
        // Each token becomes one parenthesized group, so the groups can be joined with AND without
        // mixing operator precedence.
        IEnumerable<string> parts = tokens.Select(t =>
        {
            // Each token is passed through Esc on its own and wrapped in %…%, so it matches as a
            // substring anywhere in the column.
            string esc = Esc(t);
            // Within one token the columns are OR-ed. For example, token "kim" with columns name
            // and tel gives (name LIKE '%kim%' OR tel LIKE '%kim%').
            string or = string.Join(" OR ", cols.Select(col => $"{col} LIKE '%{esc}%'"));
            return $"({or})";
        });
        // Tokens are AND-ed. "red net" over sname and kug requires "red" and "net" each to appear
        // in sname or kug, but not necessarily in the same column.
        return string.Join(" AND ", parts);
    }

    /// <summary>
    /// Turns a database numeric that may be null or DBNull into an int, with both null cases giving
    /// 0.
    /// </summary>
    private static int DecInt(object? o)
    {
        if (o == null || o == DBNull.Value) return 0;
        // Going through decimal lets values such as 1500.00 convert. Convert.ToInt32 on a decimal
        // rounds half to even, so 2.5 gives 2 and 3.5 gives 4, and a value outside the int range
        // throws OverflowException.
        return Convert.ToInt32(Convert.ToDecimal(o));
    }

    /// <summary>
    /// 주문 상태명 변환
    /// </summary>
    internal static string GuStatus(int gu) => gu switch
    {
        0 => "입금전",
        1 => "배송준비중",
        2 => "배송완료",
        3 => "포장중",
        5 => "회수중",
        6 => "취소완료",
        7 => "교환완료",
        8 => "오배송완료",
        9 => "반품완료",
        _ => $"상태{gu}"
    };

    /// <summary>
    /// 몰사이트명 매핑(주문 code)
    /// </summary>
    private static string SiteName(int code) => code switch
    {
        30 => "전화주문",
        31 => "카페24",
        32 => "쿠팡",
        33 => "네이버",
        34 => "11번가",
        35 => "옥션지마켓",
        37 => "오배송",
        38 => "반품",
        39 => "인터넷",
        _ => code > 0 ? $"코드{code}" : ""
    };

    /// <summary>
    /// 거래처 카드(상위 20건) — gere 단독 조회
    /// </summary>
    /// <returns>바인딩용 항목입니다. (비동기 계산)</returns>
    /// <param name="keyword">키워드입니다.</param>
    public static async Task<List<CustomerCard>> GetCustomerCardsAsync(string keyword)
    {
        // A blank keyword returns an empty list without querying. This also keeps the match-all
        // "1=1" filter from being used.
        List<CustomerCard> list = new();
        if (string.IsNullOrWhiteSpace(keyword)) return list;
        // Every keyword token must appear in name, tel or htel. Here the phone columns are matched
        // as stored, hyphens included, unlike the digits-only matching used for orders.
        string where = BuildTokenWhere(keyword, "name", "tel", "htel");
        // At most 20 customers, sorted by name, so a broad keyword drops names later in the
        // alphabet.
        DataTable dt = await MoaDB.DtAsync($@"SELECT code, name, tel, htel, juso FROM gere WHERE {where} ORDER BY name LIMIT 20");
        foreach (DataRow r in dt.Rows)
        {
            // The card's Tel uses tel, and falls back to htel only when tel comes back empty.
            string tel1 = MoaNull(r["tel"]);
            string tel2 = MoaNull(r["htel"]);
            list.Add(new CustomerCard
            {
                Code = MoaInt(r["code"]),
                Name = MoaNull(r["name"]),
                Tel = !string.IsNullOrEmpty(tel1) ? tel1 : tel2,
                Addr = MoaNull(r["juso"])
            });
        }
        return list;
    }

    /// <summary>
    /// 상품 카드(상위 20건) — sang 단독 조회
    /// </summary>
    /// <returns>바인딩용 항목입니다. (비동기 계산)</returns>
    /// <param name="productName">상품명입니다.</param>
    public static async Task<List<ProductCard>> GetProductCardsAsync(string productName)
    {
        List<ProductCard> list = new();
        // A blank name returns an empty list without querying, like the customer cards.
        if (string.IsNullOrWhiteSpace(productName)) return list;
        string where = BuildTokenWhere(productName, "sname", "kug");
        // At most 20 products matching the tokens in sname or kug, sorted by sname.
        DataTable dt = await MoaDB.DtAsync($@"SELECT scode, sname, kug, unit, tg FROM sang WHERE {where} ORDER BY sname LIMIT 20");
        // One card per row. The tg price goes through DecInt, so a null price shows as 0 and a
        // fractional one is rounded to int.
        foreach (DataRow r in dt.Rows)
            list.Add(new ProductCard
            {
                Scode = MoaNull(r["scode"]),
                Sname = MoaNull(r["sname"]),
                Kug = MoaNull(r["kug"]),
                Unit = MoaNull(r["unit"]),
                Tg = DecInt(r["tg"])
            });
        return list;
    }

    /// <summary>
    /// 주문 카드 조회(결정적) — 숫자 7자리 이상이면 전화번호, 아니면 주문자/수령자 이름
    /// </summary>
    /// <returns>바인딩용 항목입니다. (비동기 계산)</returns>
    /// <param name="keyword">키워드입니다.</param>
    public static async Task<List<OrderCard>> GetOrderCardsAsync(string keyword)
    {
        List<OrderCard> list = new();
        if (string.IsNullOrWhiteSpace(keyword)) return list;
        // The digits in the keyword decide the search mode. Seven or more digits, as in "010 1234
        // 5678" → "01012345678", means an exact phone search. Fewer digits, as in "Kim 3", falls
        // through to a name search.
        string norm = Norm(keyword);
        string where;
        if (norm.Length >= 7)
            where = $"REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}'";
        else
        {
            // The name search uses the whole trimmed keyword as one substring against orderer
            // jname or recipient bname, without the token split of BuildTokenWhere.
            string esc = Esc(keyword.Trim());
            where = $"jname LIKE '%{esc}%' OR bname LIKE '%{esc}%'";
        }
        // Returns the 20 newest matching orders by jdate.
        DataTable dt = await MoaDB.DtAsync(
            $"SELECT xkey, jdate, jname, jtel, btel, code, gu, osg FROM ord WHERE {where} ORDER BY jdate DESC LIMIT 20");
        foreach (DataRow r in dt.Rows)
        {
            string j = MoaNull(r["jtel"]);
            // The card shows the orderer phone jtel, falling back to the recipient phone btel when
            // jtel is empty.
            if (string.IsNullOrEmpty(j)) j = MoaNull(r["btel"]);
            list.Add(new OrderCard
            {
                Xkey = MoaNull(r["xkey"]),
                Jdate = MoaNull(r["jdate"]),
                Jname = MoaNull(r["jname"]),
                Tel = j,
                Osg = DecInt(r["osg"]),
                Status = GuStatus(MoaInt(r["gu"])),
                Site = SiteName(MoaInt(r["code"]))
            });
        }
        return list;
    }

    /// <summary>yyyyMMdd → yyyy-MM-dd. 실패 시 원본.</summary>
    private static string FmtDate(string yyyyMMdd) =>
        yyyyMMdd.Length == 8 ? $"{yyyyMMdd[..4]}-{yyyyMMdd[4..6]}-{yyyyMMdd[6..]}" : yyyyMMdd;

    /// <summary>
    /// Matches the digits against the orderer jtel or recipient btel with hyphens removed. Returns
    /// the 10 newest orders by jdate, with xkey breaking ties. Callers check that norm is non-empty
    /// before building this.
    /// </summary>
    private static string BuildRecentOrdersSql(string norm) =>
        "SELECT o.xkey, o.jdate, o.gu, o.jname, o.bno, o.osg " +
        "FROM ord o " +
        $"WHERE REPLACE(o.jtel,'-','')='{norm}' OR REPLACE(o.btel,'-','')='{norm}' " +
        "ORDER BY o.jdate DESC, o.xkey DESC LIMIT 10";

    /// <summary>
    /// 최근 주문 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    public static async Task<string> GetRecentOrdersAsync(string phone)
    {
        string norm = Norm(phone);
        // Without any digits there is nothing to match, so no query runs.
        if (string.IsNullOrEmpty(norm)) return "전화번호를 확인할 수 없습니다.";

        DataTable dt = await MoaDB.DtAsync(BuildRecentOrdersSql(norm));
        // The reply echoes the phone text as the caller gave it, not the normalized digits.
        if (dt.Rows.Count == 0) return $"최근 주문 내역이 없습니다. ({phone})";

        // The header count is the row count, which the query's LIMIT caps at 10.
        StringBuilder sb = new($"최근 주문 {dt.Rows.Count}건:\n");
        foreach (DataRow r in dt.Rows)
        {
            int gu = MoaInt(r["gu"]);
            int osg = DecInt(r["osg"]);
            // osg is formatted with N0, which adds the current culture's group separators and no
            // decimals. For example, 15000 becomes "15,000" in a comma-grouping culture.
            sb.AppendLine($"- [{MoaNull(r["xkey"])}] {MoaNull(r["jdate"])} {MoaNull(r["jname"])} {osg:N0}원 / {GuStatus(gu)}");
        }
        // TrimEnd removes the newline that AppendLine leaves after the last row. The other text
        // builders here do the same.
        return sb.ToString().TrimEnd();
    }

    // 주문 상태 SQL 생성(결정성) — xkey 우선, 없으면 전화번호 최근 주문
    private static string? BuildOrderStatusSql(string norm, string xkey = "")
    {
        // The key is trimmed and passed through Esc before use, so a whitespace-only key counts as
        // absent.
        string xkeyEsc = Esc(xkey.Trim());
        // An order key takes precedence. When a key is present, only that single order is looked
        // up and the phone plays no part.
        if (!string.IsNullOrEmpty(xkeyEsc))
            return $"SELECT xkey, jdate, gu, jname, bname FROM ord WHERE xkey='{xkeyEsc}' LIMIT 1";
        // Without a key, the five newest orders for the phone are listed instead.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT xkey, jdate, gu, jname, bname FROM ord " +
                   $"WHERE REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}' " +
                   "ORDER BY jdate DESC LIMIT 5";
        // Null means neither input was usable. GetOrderStatusAsync turns it into a prompt, and
        // BuildToolSql passes it on as nothing to run.
        return null;
    }

    /// <summary>
    /// 주문 상태 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> GetOrderStatusAsync(string phone, string xkey = "")
    {
        // Norm runs here so the builder sees digits only.
        string? sql = BuildOrderStatusSql(Norm(phone), xkey);
        if (sql == null) return "주문번호 또는 전화번호가 필요합니다.";

        DataTable dt = await MoaDB.DtAsync(sql);
        if (dt.Rows.Count == 0) return "해당 주문을 찾을 수 없습니다.";

        StringBuilder sb = new("주문 상태:\n");
        foreach (DataRow r in dt.Rows)
        {
            int gu = MoaInt(r["gu"]);
            sb.AppendLine($"- [{MoaNull(r["xkey"])}] {MoaNull(r["jdate"])} {MoaNull(r["jname"])} : {GuStatus(gu)}");
        }
        return sb.ToString().TrimEnd();
    }

    // 운송장 조회 SQL(결정성): ordbg JOIN ord
    private static string? BuildTrackingSql(string norm, string xkey = "")
    {
        string xkeyEsc = Esc(xkey.Trim());
        // Joins ordbg to ord on xkey, so an order with no ordbg row produces no line at all. That
        // case ends in the empty-result message below rather than a "(미등록)" line.
        if (!string.IsNullOrEmpty(xkeyEsc))
            return "SELECT o.xkey, o.jdate, b.obno FROM ordbg b JOIN ord o ON b.xkey=o.xkey " +
                   $"WHERE o.xkey='{xkeyEsc}' LIMIT 5";
        // The phone fallback returns up to five ordbg rows, so a single order with several rows
        // can fill all five.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT o.xkey, o.jdate, b.obno FROM ordbg b JOIN ord o ON b.xkey=o.xkey " +
                   $"WHERE REPLACE(o.jtel,'-','')='{norm}' OR REPLACE(o.btel,'-','')='{norm}' " +
                   "ORDER BY o.jdate DESC LIMIT 5";
        return null;
    }

    /// <summary>
    /// 운송장 번호 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> GetTrackingAsync(string phone, string xkey = "")
    {
        string? sql = BuildTrackingSql(Norm(phone), xkey);
        if (sql == null) return "전화번호를 확인할 수 없습니다.";

        DataTable dt = await MoaDB.DtAsync(sql);
        if (dt.Rows.Count == 0) return "등록된 운송장이 없습니다. 발송 전이거나 운송장 미등록 상태입니다.";

        StringBuilder sb = new("운송장 번호:\n");
        foreach (DataRow r in dt.Rows)
        {
            string obno = MoaNull(r["obno"]);
            // A joined row whose obno is blank prints a placeholder. One order can therefore show
            // some rows with numbers and some without.
            string bno = string.IsNullOrWhiteSpace(obno) ? "(미등록)" : obno;
            sb.AppendLine($"- [{MoaNull(r["xkey"])}] {MoaNull(r["jdate"])} 운송장: {bno}");
        }
        return sb.ToString().TrimEnd();
    }

    // 주문 품목 SQL(결정성): osan JOIN sang. xkey 지정 or 번호 최근주문 서브쿼리 fallback
    private static string? BuildOrderItemsSql(string norm, string xkey = "")
    {
        string xkeyEsc = Esc(xkey.Trim());
        // With a key, the order's osan lines are joined to sang by scode. A line whose scode has
        // no sang row is dropped by the inner join.
        if (!string.IsNullOrEmpty(xkeyEsc))
            return "SELECT n.osu, n.otg, s.sname, s.kug, s.unit FROM osan n " +
                   "JOIN sang s ON n.scode=s.scode " +
                   $"WHERE n.xkey='{xkeyEsc}' LIMIT 30";
        // Without a key, a derived table picks the single newest order for the phone (LIMIT 1 by
        // jdate), and that order's lines are listed, capped at 20.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT n.osu, n.otg, s.sname, s.kug, s.unit FROM osan n " +
                   "JOIN sang s ON n.scode=s.scode " +
                   "JOIN (SELECT xkey FROM ord " +
                   $"WHERE REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}' " +
                   "ORDER BY jdate DESC LIMIT 1) latest ON n.xkey=latest.xkey LIMIT 20";
        return null;
    }

    /// <summary>
    /// 주문 품목 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> GetOrderItemsAsync(string phone, string xkey = "")
    {
        string? sql = BuildOrderItemsSql(Norm(phone), xkey);
        if (sql == null) return "주문번호 또는 전화번호가 필요합니다.";

        DataTable dt = await MoaDB.DtAsync(sql);
        if (dt.Rows.Count == 0) return "주문 품목이 없습니다.";

        // The header counts rows, meaning order lines, and labels them as kinds of item.
        StringBuilder sb = new($"주문 품목 {dt.Rows.Count}종:\n");
        foreach (DataRow r in dt.Rows)
        {
            string sname = MoaNull(r["sname"]);
            string kug = MoaNull(r["kug"]);
            string unit = MoaNull(r["unit"]);
            int osu = DecInt(r["osu"]);
            int otg = DecInt(r["otg"]);
            // Each line shows name, spec, quantity with unit, then the otg price. For example, osu
            // 3, unit "box" and otg 12000 give "3box x 12,000원".
            sb.AppendLine($"- {sname} {kug}  {osu}{unit} x {otg:N0}원");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 박스 수 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> GetBoxCountAsync(string phone, string xkey = "")
    {
        string? sql = BuildBoxCountSql(Norm(phone), xkey);
        if (sql == null) return "주문번호 또는 전화번호가 필요합니다.";
        DataTable dt = await MoaDB.DtAsync(sql);
        // COUNT(*) always yields one row, so cnt is read from it. An unknown order and an order
        // with no ordbg rows both give 0, and both get the not-packed-yet reply.
        int cnt = dt.Rows.Count > 0 ? DecInt(dt.Rows[0]["cnt"]) : 0;
        return cnt > 0
            ? $"배송 박스 {cnt}개로 나갑니다."
            : "아직 포장/발송 전이라 박스 수가 정해지지 않았습니다.";
    }

    /// <summary>
    /// 박스 수 SQL 생성(결정성) — xkey 우선, 없으면 번호 최근 주문 서브쿼리
    /// </summary>
    private static string? BuildBoxCountSql(string norm, string xkey = "")
    {
        string xkeyEsc = Esc(xkey.Trim());
        // The reply treats each ordbg row of the chosen order as one box.
        if (!string.IsNullOrEmpty(xkeyEsc))
            return "SELECT COUNT(*) AS cnt FROM ordbg WHERE xkey='" + xkeyEsc + "'";
        // The scalar subquery picks the phone's newest order. If there is none it yields NULL,
        // xkey=NULL matches nothing, and the count is 0.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT COUNT(*) AS cnt FROM ordbg WHERE xkey=(" +
                   "SELECT xkey FROM ord WHERE " +
                   $"REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}' " +
                   "ORDER BY jdate DESC LIMIT 1)";
        return null;
    }

    /// <summary>
    /// 배송비 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="xkey">관련 키입니다.</param>
    public static async Task<string> GetDeliveryFeeAsync(string phone, string xkey = "")
    {
        string? sql = BuildDeliveryFeeSql(Norm(phone), xkey);
        if (sql == null) return "주문번호 또는 전화번호가 필요합니다.";
        DataTable dt = await MoaDB.DtAsync(sql);
        // SUM over no rows is NULL, which DecInt turns into 0. An order with no ordbg rows and one
        // whose bgem values sum to zero therefore both get the not-yet-calculated reply.
        int total = dt.Rows.Count > 0 ? DecInt(dt.Rows[0]["total"]) : 0;
        return total > 0
            ? $"이 주문 배송비: {total:N0}원"
            : "아직 배송비가 산정되지 않았습니다(발송 전).";
    }

    /// <summary>
    /// 배송비 SQL 생성(결정성) — xkey 우선, 없으면 번호 최근 주문 서브쿼리. ordbg.bgem 합계
    /// </summary>
    private static string? BuildDeliveryFeeSql(string norm, string xkey = "")
    {
        string xkeyEsc = Esc(xkey.Trim());
        if (!string.IsNullOrEmpty(xkeyEsc))
            return "SELECT SUM(bgem) AS total FROM ordbg WHERE xkey='" + xkeyEsc + "'";
        // Same newest-order subquery as BuildBoxCountSql, so both replies refer to the same order
        // when no key is given.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT SUM(bgem) AS total FROM ordbg WHERE xkey=(" +
                   "SELECT xkey FROM ord WHERE " +
                   $"REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}' " +
                   "ORDER BY jdate DESC LIMIT 1)";
        return null;
    }

    /// <summary>
    /// 입금 현황 SQL — ord.oigub/oig/osg
    /// </summary>
    private static string BuildPaymentStatusSql(string norm) =>
        "SELECT xkey, jdate, oigub, oig, osg FROM ord " +
        $"WHERE REPLACE(jtel,'-','')='{norm}' OR REPLACE(btel,'-','')='{norm}' " +
        "ORDER BY jdate DESC LIMIT 5";

    /// <summary>
    /// 입금 현황 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    public static async Task<string> GetPaymentStatusAsync(string phone)
    {
        string norm = Norm(phone);
        // Without any digits there is nothing to match, so no query runs.
        if (string.IsNullOrEmpty(norm)) return "전화번호를 확인할 수 없습니다.";

        DataTable dt = await MoaDB.DtAsync(BuildPaymentStatusSql(norm));
        if (dt.Rows.Count == 0) return "입금 관련 주문 내역이 없습니다.";

        StringBuilder sb = new("입금 현황:\n");
        foreach (DataRow r in dt.Rows)
        {
            // Only an oigub of exactly 1 is shown as paid. Every other value is shown as unpaid.
            string depositStatus = MoaInt(r["oigub"]) == 1 ? "입금완료" : "미입금";
            int oig = DecInt(r["oig"]);
            int osg = DecInt(r["osg"]);
            // Both the order amount osg and the deposited amount oig are printed, so a partial
            // payment shows up. For example, an order of 50,000 with 30,000 deposited.
            sb.AppendLine($"- [{MoaNull(r["xkey"])}] {MoaNull(r["jdate"])} {depositStatus} (주문 {osg:N0}원 / 입금 {oig:N0}원)");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 기간 내 주문 내역
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="fromDate">조회 시작일입니다.</param>
    /// <param name="toDate">조회 종료일입니다.</param>
    public static async Task<string> GetOrderHistoryAsync(string phone, string? fromDate, string? toDate)
    {
        string norm = Norm(phone);
        if (string.IsNullOrEmpty(norm)) return "전화번호를 확인할 수 없습니다.";
        // Missing dates default to one month before today and today, in yyyyMMdd form. These
        // values are used only for the reply text.
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate : DateTime.Today.AddMonths(-1).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate : DateTime.Today.ToString("yyyyMMdd");
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);
        // The raw fromDate and toDate are passed on, and the builder repeats the same defaulting.
        // The range shown in the reply matches the queried range only while both places keep the
        // same rule.
        var dt = await MoaDB.DtAsync(BuildOrderHistorySql(norm, fromDate, toDate));
        if (dt.Rows.Count == 0) return $"기간({fromDisp} ~ {toDisp}) 주문 내역이 없습니다.";
        var sb = new System.Text.StringBuilder($"주문 내역 ({fromDisp} ~ {toDisp}, {dt.Rows.Count}건):\n");
        // The total adds up every returned osg. With the query's LIMIT 50, it is the sum of at
        // most the 50 newest orders in the range.
        int totSg = 0;
        foreach (System.Data.DataRow r in dt.Rows)
        {
            int osg = DecInt(r["osg"]);
            totSg += osg;
            sb.AppendLine($"- {MoaNull(r["jdate"])} [{MoaNull(r["xkey"])}] {osg:N0}원 / {GuStatus(MoaInt(r["gu"]))}");
        }
        sb.AppendLine($"합계: {totSg:N0}원");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 기간 주문 내역 SQL(결정적) — 전화번호 정규화, from/to 미지정 시 최근 1개월
    /// </summary>
    private static string BuildOrderHistorySql(string norm, string? fromDate, string? toDate)
    {
        // Applies the same defaults as the caller: one month back through today.
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate! : DateTime.Today.AddMonths(-1).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate! : DateTime.Today.ToString("yyyyMMdd");
        // FmtDate splits an eight-character value 4-2-2 with hyphens and passes any other length
        // through unchanged. A value already in yyyy-MM-dd form therefore stays as it is.
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);
        // The two phone conditions are parenthesized so the date range applies to both. Without
        // the parentheses, AND would bind tighter than OR, and btel matches would escape the
        // range. The upper bound gets " 23:59:59" appended, so orders from any time on the last
        // day are included.
        return "SELECT o.xkey, o.jdate, o.gu, o.osg FROM ord o " +
               $"WHERE (REPLACE(o.jtel,'-','')='{norm}' OR REPLACE(o.btel,'-','')='{norm}') " +
               "AND o.jdate >= " + Moa.MoaStr(fromDisp) + " AND o.jdate <= " + Moa.MoaStr(toDisp + " 23:59:59") + " " +
               "ORDER BY o.jdate DESC LIMIT 50";
    }

    /// <summary>
    /// 재고 조회 — sang LEFT JOIN sangc LEFT JOIN scc (창고별 sangc.cjg)
    /// </summary>
    public static async Task<string> GetStockAsync(string productName)
    {
        // A blank name returns a prompt with an example question instead of querying.
        if (string.IsNullOrWhiteSpace(productName)) return "상품명을 입력해주세요. 예: '고추망 재고 있어요?'";
        DataTable dt = await MoaDB.DtAsync(BuildStockSql(productName));
        if (dt.Rows.Count == 0) return $"'{productName}'에 해당하는 상품을 찾지 못했습니다.";
        StringBuilder sb = new();
        // curName holds the current heading. Rows arrive ordered by sname then kug, so each
        // product's warehouse rows fall under one "[name spec]" heading. Two products with
        // identical name and spec share a heading.
        string? curName = null;
        foreach (DataRow r in dt.Rows)
        {
            string sname = MoaNull(r["sname"]);
            string kug = MoaNull(r["kug"]);
            // stock is IFNULL(c.cjg,0), so a product with no sangc row still yields one row, with
            // 0 and no warehouse name.
            int cjg = MoaInt(r["stock"]);
            string cname = MoaNull(r["cname"]);
            if ($"{sname} {kug}" != curName)
            {
                sb.AppendLine($"[{sname} {kug}]");
                curName = $"{sname} {kug}";
            }
            // Zero and negative stock are both shown as out of stock.
            string stockText = cjg > 0 ? $"{cjg:N0} {MoaNull(r["unit"])}" : "재고없음";
            // A row with no warehouse name is labelled as the whole warehouse set. This happens
            // when there is no sangc row or no matching scc row.
            sb.AppendLine($"  {(string.IsNullOrEmpty(cname) ? "전체창고" : cname)}: {stockText}");
        }
        // Trim removes the trailing newline. The text begins with "[", so there is no leading
        // whitespace to remove.
        return sb.ToString().Trim();
    }

    // 재고 SQL(결정성): sang LEFT JOIN sangc LEFT JOIN scc
    private static string BuildStockSql(string productName)
    {
        // The LEFT JOINs keep products that have no stock or warehouse rows. LIMIT 200 counts
        // product-and-warehouse rows, so a product stored in many warehouses uses several of the
        // 200.
        string where = BuildTokenWhere(productName, "s.sname", "s.kug");
        return "SELECT s.scode, s.sname, s.kug, s.unit, IFNULL(c.cjg,0) AS stock, cc.cname " +
               "FROM sang s LEFT JOIN sangc c ON s.scode=c.scode LEFT JOIN scc cc ON c.cno=cc.cno " +
               $"WHERE {where} ORDER BY s.sname, s.kug LIMIT 200";
    }

    /// <summary>
    /// 상품 정보 조회 — 상품명·규격·단위·판매가(재고는 stock tool 별도)
    /// </summary>
    public static async Task<string> GetProductInfoAsync(string productName)
    {
        // A blank name returns a prompt and runs no query.
        if (string.IsNullOrWhiteSpace(productName)) return "상품명을 입력해주세요.";
        DataTable dt = await MoaDB.DtAsync(BuildProductInfoSql(productName));
        if (dt.Rows.Count == 0) return $"'{productName}'에 해당하는 상품 정보를 찾지 못했습니다.";
        StringBuilder sb = new($"상품 정보 ({dt.Rows.Count}건):\n");
        // One line per matched product with name, spec, unit and the tg price. Stock is left to
        // GetStockAsync.
        foreach (DataRow r in dt.Rows)
            sb.AppendLine($"- {MoaNull(r["sname"])} {MoaNull(r["kug"])} / {MoaNull(r["unit"])} / {DecInt(r["tg"]):N0}원");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Up to 200 products whose tokens match sname or kug, sorted by sname.
    /// </summary>
    private static string BuildProductInfoSql(string productName)
    {
        string where = BuildTokenWhere(productName, "sname", "kug");
        return $@"SELECT scode, sname, kug, unit, tg FROM sang WHERE {where} ORDER BY sname LIMIT 200";
    }

    /// <summary>
    /// 세트 구성 조회 — sset.scode=세트 부모, ksc=구성품, ss=수량. 지정(scode) 우선, 없으면 상품명 최초 세트
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="productName">상품명입니다.</param>
    /// <param name="scode">상품 코드입니다.</param>
    public static async Task<string> GetSetItemsAsync(string productName, string scode = "")
    {
        // The builder returns null only when both the scode and the product name are blank.
        string? sql = BuildSetItemsSql(productName, scode);
        if (sql == null) return "세트 상품을 지정해주세요. 예: '스프링쿨러 세트에 뭐 들어있어요?'";
        DataTable dt = await MoaDB.DtAsync(sql);
        // No rows covers both a product that is not a set and a set with no sset rows.
        if (dt.Rows.Count == 0) return "세트 구성 정보가 없습니다(단품이거나 미등록).";
        StringBuilder sb = new($"세트 구성 {dt.Rows.Count}종:\n");
        foreach (DataRow r in dt.Rows)
        {
            string sname = MoaNull(r["sname"]);
            // ss is the component count, so ss 2 prints " x 2". A component with no sang row comes
            // back with an empty sname through the LEFT JOIN and prints a placeholder.
            int ss = DecInt(r["ss"]);
            sb.AppendLine($"- {(string.IsNullOrEmpty(sname) ? "(미등록품목)" : sname)} x {ss}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 세트 구성 SQL 생성(결정적) — scode 우선, 없으면 상품명으로 세트 부모(scode)를 먼저 해석.
    /// 둘 다 없으면 null. ksc는 sang LEFT JOIN(미등록 대비)
    /// </summary>
    private static string? BuildSetItemsSql(string productName, string scode = "")
    {
        string scodeEsc = Esc(scode.Trim());
        // An explicit parent scode is used directly. Components are listed in sn order.
        if (!string.IsNullOrEmpty(scodeEsc))
            return $@"SELECT T.ksc, S.sname, T.ss FROM sset T LEFT JOIN sang S ON T.ksc=S.scode WHERE T.scode='{scodeEsc}' ORDER BY T.sn";
        if (!string.IsNullOrWhiteSpace(productName))
        {
            // The token conditions use alias P, so they select the parent product, not the
            // component names under S.
            string where = BuildTokenWhere(productName, "P.sname", "P.kug");
            // The scalar subquery takes the first product by sname that matches the name and is
            // also a parent in sset. A name that matches only non-set products returns no rows.
            // When several sets match, only the first by sname is shown.
            return $@"SELECT T.ksc, S.sname, T.ss FROM sset T LEFT JOIN sang S ON T.ksc=S.scode WHERE T.scode=(SELECT P.scode FROM sang P WHERE {where} AND P.scode IN (SELECT scode FROM sset) ORDER BY P.sname LIMIT 1) ORDER BY T.sn";
        }
        return null;
    }

    /// <summary>
    /// 단가 조회 — tg(판매가)
    /// </summary>
    public static async Task<string> GetPriceAsync(string productName)
    {
        // A blank name returns a prompt and runs no query.
        if (string.IsNullOrWhiteSpace(productName)) return "상품명을 입력해주세요.";
        DataTable dt = await MoaDB.DtAsync(BuildPriceSql(productName));
        if (dt.Rows.Count == 0) return $"'{productName}'의 가격 정보를 찾지 못했습니다.";
        StringBuilder sb = new("가격 정보:\n");
        // The price is shown per unit, as tg followed by "/unit". For example, 12000 with unit
        // "box" prints "12,000원/box".
        foreach (DataRow r in dt.Rows)
            sb.AppendLine($"- {MoaNull(r["sname"])} {MoaNull(r["kug"])} / {DecInt(r["tg"]):N0}원/{MoaNull(r["unit"])}");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 상품 상세 카드 SQL(결정적) — sang 상세 컬럼. scode 우선, 없으면 상품명
    /// </summary>
    private static string? BuildProductDetailSql(string productName, string scode = "")
    {
        string scodeEsc = Esc(scode.Trim());
        // With a scode, the rows with exactly that scode are returned, with no LIMIT.
        if (!string.IsNullOrEmpty(scodeEsc))
            return "SELECT sname, kug, unit, tg, ig, gem1, gem2, gem3, gem4, gem5, gem6, gem7, gem8, gem9, pjsu, bkx, bky, bkz, bulk, weight " +
                   "FROM sang WHERE scode='" + scodeEsc + "'";
        // Without a scode, up to five products whose tokens match sname or kug are returned,
        // sorted by sname.
        if (!string.IsNullOrWhiteSpace(productName))
        {
            string where = BuildTokenWhere(productName, "sname", "kug");
            return "SELECT sname, kug, unit, tg, ig, gem1, gem2, gem3, gem4, gem5, gem6, gem7, gem8, gem9, pjsu, bkx, bky, bkz, bulk, weight " +
                   $"FROM sang WHERE {where} ORDER BY sname LIMIT 5";
        }
        return null;
    }

    /// <summary>
    /// 상품 상세 카드 조회(결정적) — 단가(판매/매입/등급별)·박스입수·부피·무게. 다건 가능
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="productName">상품명입니다.</param>
    /// <param name="scode">상품 코드입니다.</param>
    public static async Task<string> GetProductDetailAsync(string productName, string scode = "")
    {
        string? sql = BuildProductDetailSql(productName, scode);
        if (sql == null) return "어떤 상품인지 상품명을 알려주시거나 상품을 지정해주세요.";
        DataTable dt = await MoaDB.DtAsync(sql);
        if (dt.Rows.Count == 0) return "상품 상세 정보를 찾지 못했습니다.";
        StringBuilder sb = new($"상품 상세 ({dt.Rows.Count}건):\n");
        foreach (DataRow r in dt.Rows)
        {
            // Name and spec are joined and trimmed, so an empty kug leaves no trailing space.
            string name = (MoaNull(r["sname"]) + " " + MoaNull(r["kug"])).Trim();
            sb.AppendLine($"◆ {name} ({MoaNull(r["unit"])})");
            sb.AppendLine($"  판매가 {DecInt(r["tg"]):N0}원 / 매입가 {DecInt(r["ig"]):N0}원");
            var gems = new List<string>();
            // The grade prices gem1 to gem9 are read by building each column name, and only
            // positive values are listed. For example, gem1 9000 and gem3 8500 give "1등급 9,000 /
            // 3등급 8,500".
            for (int gi = 1; gi <= 9; gi++)
            {
                int v = DecInt(r[$"gem{gi}"]);
                if (v > 0) gems.Add($"{gi}등급 {v:N0}");
            }
            if (gems.Count > 0) sb.AppendLine($"  등급단가: {string.Join(" / ", gems)}");
            int pjsu = DecInt(r["pjsu"]);
            // The box quantity line is printed only when pjsu is positive.
            if (pjsu > 0) sb.AppendLine($"  박스입수 {pjsu:N0}개");
            // weight and bulk are read as decimal rather than through DecInt, so fractions
            // survive. The 0.### format keeps up to three decimals: 1.25 prints "1.25" and 2
            // prints "2".
            decimal weight = r["weight"] is DBNull ? 0m : Convert.ToDecimal(r["weight"]);
            decimal bulk = r["bulk"] is DBNull ? 0m : Convert.ToDecimal(r["bulk"]);
            // The line appears when either value is positive, and the other then prints as 0.
            if (weight > 0 || bulk > 0) sb.AppendLine($"  무게 {weight:0.###} / 부피 {bulk:0.###}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Same token match as product info, up to 200 rows, but only the columns that the price reply
    /// prints.
    /// </summary>
    private static string BuildPriceSql(string productName)
    {
        string where = BuildTokenWhere(productName, "sname", "kug");
        return $"SELECT sname, kug, unit, tg FROM sang WHERE {where} ORDER BY sname LIMIT 200";
    }

    // 오늘 주문 건수 SQL — jdate 앞부분 일치(LIKE 'yyyy-MM-dd%')
    private static string BuildTodayOrderCountSql(string ymd) =>
        "SELECT COUNT(*) AS cnt FROM ord WHERE jdate LIKE " + Moa.MoaStr(ymd + "%");

    /// <summary>지정일 주문 건수 — BuildTodayOrderCountSql 실행.</summary>
    internal static async Task<int> GetOrderCountValueAsync(string ymd)
    {
        // ymd must be in the same yyyy-MM-dd form that jdate's text begins with. Any other form
        // matches nothing.
        DataTable dt = await MoaDB.DtAsync(BuildTodayOrderCountSql(ymd));
        // An empty result and a null count both give 0.
        return dt.Rows.Count == 0 || dt.Rows[0]["cnt"] is DBNull ? 0 : DecInt(dt.Rows[0]["cnt"]);
    }

    /// <summary>
    /// 오늘 주문 건수 조회 — GetOrderCountValueAsync 래핑.
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    public static async Task<string> GetTodayOrderCountAsync()
    {
        // Today comes from the local clock and is formatted to the prefix that the SQL's LIKE
        // expects.
        int cnt = await GetOrderCountValueAsync(DateTime.Now.ToString("yyyy-MM-dd"));
        return $"오늘 들어온 주문은 {cnt}건입니다.";
    }

    // 포장 전 주문 건수 SQL — gu < 2, jdate 앞부분 일치(LIKE 'yyyy-MM-dd%')
    private static string BuildUnshippedCountSql(string ymd) =>
        "SELECT COUNT(*) AS cnt FROM ord WHERE gu < 2 AND jdate LIKE " + Moa.MoaStr(ymd + "%");

    /// <summary>포장 전 주문 건수 — BuildUnshippedCountSql 실행.</summary>
    internal static async Task<int> GetPrePackingCountValueAsync(string ymd)
    {
        // gu < 2 counts statuses 0 (before payment) and 1 (preparing shipment) as GuStatus names
        // them. Status 3 (packing) is not counted.
        DataTable dt = await MoaDB.DtAsync(BuildUnshippedCountSql(ymd));
        return dt.Rows.Count == 0 || dt.Rows[0]["cnt"] is DBNull ? 0 : DecInt(dt.Rows[0]["cnt"]);
    }

    /// <summary>
    /// 포장 전 주문 건수 조회 — GetPrePackingCountValueAsync 래핑.
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    public static async Task<string> GetUnshippedCountAsync()
    {
        // Uses the same local-clock prefix as the order count.
        int cnt = await GetPrePackingCountValueAsync(DateTime.Now.ToString("yyyy-MM-dd"));
        return $"오늘 포장 전 주문은 {cnt}건입니다.";
    }

    // 송장 미발행 주문 SQL — ord JOIN ordbg, 배송 박스 bex=0, jdate 앞부분 일치(LIKE 'yyyy-MM-dd%')
    private static string BuildUnprintedTrackingSql(string ymd) =>
        "SELECT DISTINCT o.xkey FROM ord o JOIN ordbg b ON o.xkey = b.xkey " +
        "WHERE b.bex = 0 AND o.jdate LIKE " + Moa.MoaStr(ymd + "%");

    /// <summary>송장 미발행 주문 키 목록 — BuildUnprintedTrackingSql 실행.</summary>
    internal static async Task<List<string>> GetUnissuedInvoiceXkeysAsync(string ymd)
    {
        // DISTINCT turns an order with several unprinted ordbg rows into one key. An order with no
        // ordbg rows is never listed, because of the inner join.
        DataTable dt = await MoaDB.DtAsync(BuildUnprintedTrackingSql(ymd));
        // The list is pre-sized to the row count, and keys keep the query's row order.
        List<string> list = new List<string>(dt.Rows.Count);
        foreach (DataRow r in dt.Rows) list.Add(MoaNull(r["xkey"]));
        return list;
    }

    /// <summary>
    /// 송장 미발행 주문 조회 — 오늘 jdate + ordbg.bex=0.
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    public static async Task<string> GetUnprintedTrackingAsync()
    {
        List<string> list = await GetUnissuedInvoiceXkeysAsync(DateTime.Now.ToString("yyyy-MM-dd"));
        // An empty list gets a fixed reply. Otherwise each key is printed on its own line under a
        // count header.
        if (list.Count == 0) return "오늘 송장 미발행 주문이 없습니다.";
        StringBuilder sb = new($"오늘 송장 미발행 {list.Count}건:\n");
        foreach (string xk in list) sb.AppendLine("- " + xk);
        return sb.ToString().TrimEnd();
    }

    /// <summary>미처리 서비스 건수(ser.gu=1).</summary>
    internal static async Task<int> GetUnresolvedServiceCountAsync()
    {
        // Counts every ser row with gu 1, whatever its date.
        DataTable dt = await MoaDB.DtAsync("SELECT COUNT(*) AS cnt FROM ser WHERE gu = 1");
        return dt.Rows.Count == 0 || dt.Rows[0]["cnt"] is DBNull ? 0 : DecInt(dt.Rows[0]["cnt"]);
    }

    // 약정 단가 SQL(결정성): ggss JOIN sang
    private static string BuildCustomerPriceSql(long gcode, string productName)
    {
        // Without a product name, up to 20 agreed prices for the customer are listed, sorted by
        // product name.
        if (string.IsNullOrWhiteSpace(productName))
            return "SELECT g.mday, g.gem, s.sname, s.kug, s.unit FROM ggss g " +
                   "JOIN sang s ON g.scode=s.scode " +
                   $"WHERE g.code={gcode} ORDER BY s.sname LIMIT 20";
        // With a name, the token filter applies to the joined sang columns, and up to 10 rows are
        // returned.
        string where = BuildTokenWhere(productName, "s.sname", "s.kug");
        return "SELECT g.mday, g.gem, s.sname, s.kug, s.unit FROM ggss g " +
               "JOIN sang s ON g.scode=s.scode " +
               $"WHERE g.code={gcode} AND {where} ORDER BY s.sname LIMIT 10";
    }

    /// <summary>
    /// 거래처 약정 단가 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="gcode">거래처 코드입니다.</param>
    /// <param name="productName">상품명입니다.</param>
    public static async Task<string> GetCustomerPriceAsync(long gcode, string productName)
    {
        // A gcode of 0 or less means no customer was resolved, so no query runs.
        if (gcode <= 0) return "거래처 코드를 확인할 수 없습니다.";
        DataTable dt = await MoaDB.DtAsync(BuildCustomerPriceSql(gcode, productName));
        // No rows means no agreed price, and the reply says the regular sales price applies.
        if (dt.Rows.Count == 0) return "약정 단가 정보가 없습니다. 일반 매출가가 적용됩니다.";
        StringBuilder sb = new("약정 단가:\n");
        // Each line shows name, spec, the agreed gem price per unit, and mday as the registration
        // date.
        foreach (DataRow r in dt.Rows)
            sb.AppendLine($"- {MoaNull(r["sname"])} {MoaNull(r["kug"])} / {DecInt(r["gem"]):N0}원/{MoaNull(r["unit"])} (등록: {MoaNull(r["mday"])})");
        return sb.ToString().TrimEnd();
    }

    // 미수금 SQL(결정성): mtig 최신행
    private static string BuildMisuSql(long gcode)
    {
        // Takes only the latest mtig row with mgu 21 for the customer, ordered by mday then no1,
        // and reads its hms as the balance. Earlier rows are not added up.
        return "SELECT mday, hms, gs, vat, ig, dcg FROM mtig " +
               $"WHERE mgu=21 AND code={gcode} ORDER BY mday DESC, no1 DESC LIMIT 1";
    }

    /// <summary>
    /// 미수금 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="gcode">거래처 코드입니다.</param>
    public static async Task<string> GetMisuAsync(long gcode)
    {
        // A gcode of 0 or less runs no query, and the reply says this phone has no registered
        // customer.
        if (gcode <= 0) return "거래처 코드를 확인할 수 없습니다. 이 전화번호는 등록된 거래처가 없습니다.";
        DataTable dt = await MoaDB.DtAsync(BuildMisuSql(gcode));
        if (dt.Rows.Count == 0) return "미수금 내역이 없습니다. 거래 기록이 없거나 잔액이 0원입니다.";
        DataRow r = dt.Rows[0];
        // The second line prints the fields of that same row in the form gs + vat - ig - dcg. The
        // balance shown is hms as stored, not a value computed from these fields.
        return $"미수 잔액: {DecInt(r["hms"]):N0}원 (기준일: {MoaNull(r["mday"])})\n" +
               $"공급가 {DecInt(r["gs"]):N0}원 + 부가세 {DecInt(r["vat"]):N0}원" +
               $" - 입금 {DecInt(r["ig"]):N0}원 - 할인 {DecInt(r["dcg"]):N0}원";
    }

    /// <summary>
    /// Defaults to one month back through today. BETWEEN compares the dashed date text with both
    /// ends included, and only rows with ig &gt; 0 count as deposits.
    /// </summary>
    private static string BuildDepositHistorySql(long gcode, string? fromDate, string? toDate)
    {
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate! : DateTime.Today.AddMonths(-1).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate! : DateTime.Today.ToString("yyyyMMdd");
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);
        return "SELECT mday, ig, igub FROM mtig " +
               $"WHERE code={gcode} AND mgu=21 AND ig>0 AND mday BETWEEN " + Moa.MoaStr(fromDisp) + " AND " + Moa.MoaStr(toDisp);
    }

    /// <summary>
    /// 입금 내역 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="gcode">거래처 코드입니다.</param>
    /// <param name="fromDate">조회 시작일입니다.</param>
    /// <param name="toDate">조회 종료일입니다.</param>
    public static async Task<string> GetDepositHistoryAsync(long gcode, string? fromDate, string? toDate)
    {
        if (gcode <= 0) return "거래처 코드를 확인할 수 없습니다.";
        // The reply's range text is computed with the same defaults as the builder.
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate! : DateTime.Today.AddMonths(-1).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate! : DateTime.Today.ToString("yyyyMMdd");
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);

        DataTable dt = await MoaDB.DtAsync(BuildDepositHistorySql(gcode, fromDate, toDate));
        if (dt.Rows.Count == 0) return $"기간({fromDisp}~{toDisp}) 입금 내역이 없습니다.";

        // Rows are sorted newest first in memory by mday text, because the query has no ORDER BY.
        // For yyyy-MM-dd values, string order equals date order.
        List<DataRow> rows = dt.Rows.Cast<DataRow>().OrderByDescending(r => MoaNull(r["mday"])).ToList();
        // The total covers every row in the range, but only the first 10 are printed. For example,
        // 14 deposits print 10 lines plus "... 외 4건".
        int total = rows.Sum(r => DecInt(r["ig"]));
        StringBuilder sb = new($"입금 내역 ({fromDisp}~{toDisp}, {rows.Count}건, 합계 {total:N0}원):\n");
        foreach (DataRow r in rows.Take(10))
            sb.AppendLine($"- {MoaNull(r["mday"])} 입금 {DecInt(r["ig"]):N0}원");
        if (rows.Count > 10) sb.AppendLine($"... 외 {rows.Count - 10}건");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Defaults to three months back, unlike the one-month default for orders and deposits. Each
    /// tsan line is joined to its mtig header on mgu, mday and no1, and the header's mgu 21 and
    /// customer code select the rows. Returns the newest 50 lines.
    /// </summary>
    private static string BuildTradeHistorySql(long gcode, string? fromDate, string? toDate)
    {
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate! : DateTime.Today.AddMonths(-3).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate! : DateTime.Today.ToString("yyyyMMdd");
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);
        return "SELECT t.mday, t.sname, t.kug, t.su, t.tgem FROM tsan t " +
               "JOIN mtig m ON t.mgu=m.mgu AND t.mday=m.mday AND t.no1=m.no1 " +
               $"WHERE m.mgu=21 AND m.code={gcode} AND t.mday >= " + Moa.MoaStr(fromDisp) + " AND t.mday <= " + Moa.MoaStr(toDisp) + " " +
               "ORDER BY t.mday DESC, t.no1 DESC LIMIT 50";
    }

    /// <summary>
    /// 거래 내역 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="gcode">거래처 코드입니다.</param>
    /// <param name="fromDate">조회 시작일입니다.</param>
    /// <param name="toDate">조회 종료일입니다.</param>
    public static async Task<string> GetTradeHistoryAsync(long gcode, string? fromDate, string? toDate)
    {
        if (gcode <= 0) return "거래처 코드를 확인할 수 없습니다.";
        // The reply's range text uses the same three-month default as the builder.
        string from = !string.IsNullOrEmpty(fromDate) ? fromDate! : DateTime.Today.AddMonths(-3).ToString("yyyyMMdd");
        string to = !string.IsNullOrEmpty(toDate) ? toDate! : DateTime.Today.ToString("yyyyMMdd");
        string fromDisp = FmtDate(from);
        string toDisp = FmtDate(to);

        DataTable dt = await MoaDB.DtAsync(BuildTradeHistorySql(gcode, fromDate, toDate));
        if (dt.Rows.Count == 0) return $"기간({fromDisp}~{toDisp}) 거래 내역이 없습니다.";

        StringBuilder sb = new($"거래 내역 ({fromDisp}~{toDisp}, {dt.Rows.Count}건):\n");
        // Sums tgem over the printed lines only, which are at most 50, not over the whole period.
        int total = 0;
        foreach (DataRow r in dt.Rows)
        {
            int tgem = DecInt(r["tgem"]);
            total += tgem;
            sb.AppendLine($"- {MoaNull(r["mday"])} {MoaNull(r["sname"])} {MoaNull(r["kug"])} x {DecInt(r["su"])} / {tgem:N0}원");
        }
        sb.AppendLine($"합계: {total:N0}원");
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Same latest-row rule as BuildMisuSql, reading only the date, gs and hms.
    /// </summary>
    private static string BuildLastTradeSql(long gcode)
    {
        return "SELECT mday, gs, hms FROM mtig " +
               $"WHERE mgu=21 AND code={gcode} " +
               "ORDER BY mday DESC, no1 DESC LIMIT 1";
    }

    /// <summary>
    /// 마지막 거래 일자 조회.
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="gcode">거래처 코드입니다.</param>
    public static async Task<string> GetLastTradeAsync(long gcode)
    {
        // A gcode of 0 or less runs no query.
        if (gcode <= 0) return "거래처 코드를 확인할 수 없습니다.";
        DataTable dt = await MoaDB.DtAsync(BuildLastTradeSql(gcode));
        if (dt.Rows.Count == 0) return "거래 내역이 없습니다.";
        DataRow r = dt.Rows[0];
        // Prints the date, the gs supply amount and the hms balance of that single latest row.
        return $"마지막 거래일: {MoaNull(r["mday"])}\n" +
               $"공급가 {DecInt(r["gs"]):N0}원 / 현재 미수 {DecInt(r["hms"]):N0}원";
    }

    // 거래처 조회 SQL(결정성): 코드 우선 조회, 없으면 전화번호 정규화 매칭
    private static string? BuildCustomerInfoSql(string norm, long gcode)
    {
        // A positive gcode takes precedence, and the phone is then not used.
        if (gcode > 0)
            return $"SELECT code, name, tel, htel, juso FROM gere WHERE code={gcode} LIMIT 1";
        // Otherwise the first gere row whose tel or htel, with hyphens removed, equals the digits.
        if (!string.IsNullOrEmpty(norm))
            return "SELECT code, name, tel, htel, juso FROM gere " +
                   $"WHERE REPLACE(tel,'-','')='{norm}' OR REPLACE(htel,'-','')='{norm}' LIMIT 1";
        // Null means neither input was usable, and GetCustomerInfoAsync turns it into a prompt.
        return null;
    }

    /// <summary>
    /// 거래처 정보 조회
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    /// <param name="gcode">거래처 코드입니다.</param>
    public static async Task<string> GetCustomerInfoAsync(string phone, long gcode)
    {
        string? sql = BuildCustomerInfoSql(Norm(phone), gcode);
        if (sql == null) return "전화번호 또는 거래처 코드가 필요합니다.";
        DataTable dt = await MoaDB.DtAsync(sql);
        if (dt.Rows.Count == 0) return "등록된 거래처 정보가 없습니다.";
        DataRow r = dt.Rows[0];
        return $"거래처: {MoaNull(r["name"])} (코드: {MoaNull(r["code"])})\n" +
               $"전화: {MoaNull(r["tel"])} / 휴대폰: {MoaNull(r["htel"])}\n" +
               $"주소: {MoaNull(r["juso"])}";
    }

    /// <summary>
    /// 이전 상담 이력 SQL — fenteria_log에서 전화번호 정규화 매칭으로 최근 20건
    /// (kind 1·2·3), cday/ctime 내림차순.
    /// </summary>
    private static string BuildConsultHistorySql(string norm) =>
        "SELECT cday, ctime, kind, body FROM fenteria_log " +
        $"WHERE REPLACE(phone,'-','')='{norm}' AND kind IN (1,2,3) " +
        "ORDER BY cday DESC, ctime DESC LIMIT 20";

    /// <summary>
    /// 이전 상담 이력 조회(최대 20건).
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="phone">전화번호입니다.</param>
    public static async Task<string> GetConsultHistoryAsync(string phone)
    {
        string norm = Norm(phone);
        // Without any digits there is nothing to match, so no query runs.
        if (string.IsNullOrEmpty(norm)) return "전화번호를 확인할 수 없습니다.";

        DataTable dt = await MoaDB.DtAsync(BuildConsultHistorySql(norm));
        if (dt.Rows.Count == 0) return "이전 상담 이력이 없습니다.";

        StringBuilder sb = new($"상담 이력 {dt.Rows.Count}건:\n");
        foreach (DataRow r in dt.Rows)
        {
            int kind = MoaInt(r["kind"]);
            // kind 2 is labelled [질], kind 1 [메], and any other value [답]. The query returns only
            // kinds 1 to 3, so [답] means kind 3.
            string prefix = kind switch { 2 => "[질]", 1 => "[메]", _ => "[답]" };
            string ctime = MoaNull(r["ctime"]);
            // A ctime of at least four characters is shown as its first two characters, a colon,
            // and the next two. For example, "143005" becomes "14:30". Shorter values print as
            // stored.
            string hhmm = ctime.Length >= 4 ? ctime[..2] + ":" + ctime.Substring(2, 2) : ctime;
            string body = MoaNull(r["body"]);
            // A body longer than 60 UTF-16 characters is cut to 60 and followed by "...".
            if (body.Length > 60) body = body[..60] + "...";
            sb.AppendLine($"{prefix} {MoaNull(r["cday"])} {hhmm}  {body}");
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// Lists up to 30 ser rows with gu 1, oldest first by mday then no1. An optional filter narrows
    /// them, and each of its tokens must appear in jek, txt or svname. This method is not among the
    /// tools that ExecuteAsync dispatches.
    /// </summary>
    public static async Task<string> GetUnresolvedServiceAsync(string filter)
    {
        // 미처리 고정 + 보조 필터(있으면 AND)
        string where = "s.gu = 1";
        // The token condition is parenthesized and AND-ed after gu = 1, so the gu restriction
        // holds for every row.
        if (!string.IsNullOrWhiteSpace(filter))
            where += " AND (" + BuildTokenWhere(filter, "s.jek", "s.txt", "s.svname") + ")";
        // The LEFT JOINs keep services whose gcode or dam has no matching segu or dam row. The
        // missing names come back empty and are left out of the line.
        var dt = await MoaDB.DtAsync(
            "SELECT s.code, s.no1, s.mday, s.jek, s.svname, s.svtel, g.gname, d.dname " +
            "FROM ser s " +
            "LEFT JOIN segu g ON s.gcode = g.gcode " +
            "LEFT JOIN dam  d ON s.dam   = d.dam " +
            $"WHERE {where} " +
            "ORDER BY s.mday ASC, s.no1 ASC LIMIT 30");
        if (dt.Rows.Count == 0) return "미처리 서비스가 없습니다.";
        var sb = new System.Text.StringBuilder($"미처리 서비스 ({dt.Rows.Count}건):\n");
        foreach (System.Data.DataRow r in dt.Rows)
        {
            string mday = MoaNull(r["mday"]);
            string gname = MoaNull(r["gname"]);
            string jek = MoaNull(r["jek"]);
            string svname = MoaNull(r["svname"]);
            string svtel = MoaNull(r["svtel"]);
            string dname = MoaNull(r["dname"]);
            // Parts are appended only when non-empty, in the order mday, [gname], jek, "/ svname
            // svtel", (dname).
            var line = new System.Text.StringBuilder("- " + mday);
            if (!string.IsNullOrEmpty(gname)) line.Append($" [{gname}]");
            if (!string.IsNullOrEmpty(jek)) line.Append($" {jek}");
            // Name and phone are joined with one space, skipping whichever is empty.
            string who = string.Join(" ", new[] { svname, svtel }.Where(s => !string.IsNullOrEmpty(s)));
            if (!string.IsNullOrEmpty(who)) line.Append($" / {who}");
            if (!string.IsNullOrEmpty(dname)) line.Append($" ({dname})");
            sb.AppendLine(line.ToString());
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// 거래처 검색
    /// </summary>
    /// <returns>텍스트입니다. (비동기 계산)</returns>
    /// <param name="keyword">키워드입니다.</param>
    public static async Task<string> GetCustomerSearchAsync(string keyword)
    {
        // A blank keyword returns a prompt, so the match-all filter is never used.
        if (string.IsNullOrWhiteSpace(keyword)) return "거래처명 또는 전화번호를 입력해주세요.";
        // Every keyword token must appear in name, tel or htel, with the phone columns compared as
        // stored.
        string where = BuildTokenWhere(keyword, "name", "tel", "htel");
        DataTable dt = await MoaDB.DtAsync("SELECT code, name, tel, htel, juso FROM gere " +
                                           $"WHERE {where} ORDER BY name LIMIT 20");
        // The reply echoes the keyword text as given.
        if (dt.Rows.Count == 0) return $"'{keyword}'에 해당하는 거래처를 찾지 못했습니다.";
        StringBuilder sb = new($"거래처 ({dt.Rows.Count}건):\n");
        foreach (DataRow r in dt.Rows)
        {
            string name = MoaNull(r["name"]);
            string code = MoaNull(r["code"]);
            string tel = MoaNull(r["tel"]);
            string htel = MoaNull(r["htel"]);
            string juso = MoaNull(r["juso"]);
            var line = new System.Text.StringBuilder($"- {name} (코드:{code})");
            // tel and htel are joined with a space, skipping empty ones. The address follows only
            // when present.
            string contact = string.Join(" ", new[] { tel, htel }.Where(s => !string.IsNullOrEmpty(s)));
            if (!string.IsNullOrEmpty(contact)) line.Append($" / {contact}");
            if (!string.IsNullOrEmpty(juso)) line.Append($" / {juso}");
            sb.AppendLine(line.ToString());
        }
        return sb.ToString().TrimEnd();
    }

    /// <summary>
    /// DB 도구 실행 전 SQL만 생성해 반환(로그용 — 실행하지 않음)
    /// </summary>
    public static string? BuildToolSql(MatchResult result, string phone, long gcode)
    {
        // Returns null in the same cases where the matching Get…Async method would reply with a
        // prompt and run nothing. Tools whose builder decides this itself are passed straight
        // through.
        string norm = Norm(phone);
        // Each tool name maps to the same builder its Get…Async method uses. The date-based tools
        // read the clock again here, so the text reflects the moment of this call. An unrecognized
        // tool gives null.
        return result.Tool switch
        {
            "get_recent_orders" => string.IsNullOrEmpty(norm) ? null : BuildRecentOrdersSql(norm),
            "get_order_status" => BuildOrderStatusSql(norm, result.XKey),
            "get_tracking" => BuildTrackingSql(norm, result.XKey),
            "get_order_items" => BuildOrderItemsSql(norm, result.XKey),
            "get_box_count" => BuildBoxCountSql(norm, result.XKey),
            "get_delivery_fee" => BuildDeliveryFeeSql(norm, result.XKey),
            "get_payment_status" => string.IsNullOrEmpty(norm) ? null : BuildPaymentStatusSql(norm),
            "get_order_history" => string.IsNullOrEmpty(norm) ? null : BuildOrderHistorySql(norm, result.FromDate, result.ToDate),
            "get_stock" => string.IsNullOrWhiteSpace(result.ProductName) ? null : BuildStockSql(result.ProductName!),
            "get_product_info" => string.IsNullOrWhiteSpace(result.ProductName) ? null : BuildProductInfoSql(result.ProductName!),
            "get_set_items" => BuildSetItemsSql(result.ProductName, result.Scode),
            "get_price" => string.IsNullOrWhiteSpace(result.ProductName) ? null : BuildPriceSql(result.ProductName!),
            "get_product_detail" => BuildProductDetailSql(result.ProductName, result.Scode),
            "get_today_order_count" => BuildTodayOrderCountSql(DateTime.Now.ToString("yyyy-MM-dd")),
            "get_unshipped_count" => BuildUnshippedCountSql(DateTime.Now.ToString("yyyy-MM-dd")),
            "get_unprinted_tracking" => BuildUnprintedTrackingSql(DateTime.Now.ToString("yyyy-MM-dd")),
            "get_customer_price" => gcode <= 0 ? null : BuildCustomerPriceSql(gcode, result.ProductName),
            "get_misu" => gcode <= 0 ? null : BuildMisuSql(gcode),
            "get_deposit_history" => gcode <= 0 ? null : BuildDepositHistorySql(gcode, result.FromDate, result.ToDate),
            "get_trade_history" => gcode <= 0 ? null : BuildTradeHistorySql(gcode, result.FromDate, result.ToDate),
            "get_last_trade" => gcode <= 0 ? null : BuildLastTradeSql(gcode),
            "get_customer_info" => BuildCustomerInfoSql(norm, gcode),
            "get_consult_history" => string.IsNullOrEmpty(norm) ? null : BuildConsultHistorySql(norm),
            _ => null
        };
    }
}
