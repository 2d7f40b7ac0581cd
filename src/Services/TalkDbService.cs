/*
 * Stores and reads call, memo, chat and query logs for a phone-based consultation screen, and
 * looks up customers, repair history, call history and recent orders by phone number. Every query
 * is built as SQL text through the MoaDB helpers. Text values go through Esc, or through
 * Moa.MoaCnvtMemo for free-text bodies. Phone lookups first strip the input to digits with Norm
 * and compare it against stored numbers with only dashes removed. fenteria_log rows written by the
 * Insert methods are read back per phone by GetLogsAsync and per hour-long session by
 * GetSessionsAsync and GetSessionLogsAsync.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Alvolio;
using FenteRia.Models;
using System.Linq;
using System.Text.RegularExpressions;

namespace FenteRia.Services
{
    /// <summary>
    /// 상담방 관련 DB 작업
    /// </summary>
    public static class TalkDbService
    {
        /// <summary>
        /// Keeps digits only, so "010-1234-5678" becomes "01012345678"; a null phone becomes an
        /// empty string, which callers treat as "no lookup".
        /// </summary>
        static string Norm(string phone) => Regex.Replace(phone ?? "", @"[^0-9]", "");
        /// <summary>
        /// Doubles backslashes before quotes so the added backslashes are not themselves
        /// re-escaped; a null argument would throw here.
        /// </summary>
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("'", "''");

        /// <summary>
        /// Records an incoming call as kind 0 with a fixed body, which GetLogsAsync later excludes
        /// through its kind &gt; 0 filter.
        /// </summary>
        public static async Task<int> InsertCallAsync(string cday, string ctime, string phone, string name, long gcode)
        {
            await MoaDB.ExecuteAsync(
                $"INSERT INTO fenteria_log (cday, ctime, phone, name, gcode, kind, body) VALUES " +
                $"('{Esc(cday)}', '{Esc(ctime)}', '{Esc(phone)}', '{Esc(name)}', {gcode}, 0, '전화수신')");

            // LAST_INSERT_ID is read in a separate statement, so the id returned is the one for
            // the connection MoaDB uses for this call.
            string v = await MoaDB.ScalarAsync("SELECT LAST_INSERT_ID()");
            // Returns 0 when the scalar is empty or not an integer, so 0 means "id unknown" rather
            // than a real row.
            return int.TryParse(v, out int id) ? id : 0;
        }

        /// <summary>
        /// Same row shape as InsertCallAsync, but the caller chooses kind and the body is converted
        /// with Moa.MoaCnvtMemo instead of Esc.
        /// </summary>
        public static async Task InsertAiLogAsync(string cday, string ctime, string phone, string name, long gcode, int kind, string body)
        {
            await MoaDB.ExecuteAsync(
                $"INSERT INTO fenteria_log (cday, ctime, phone, name, gcode, kind, body) VALUES " +
                $"('{Esc(cday)}', '{Esc(ctime)}', '{Esc(phone)}', '{Esc(name)}', {gcode}, {kind}, " +
                $"'{Moa.MoaCnvtMemo(body)}')");
        }

        /// <summary>
        /// Writes a memo as kind 1 so it shows up in GetLogsAsync.
        /// </summary>
        public static async Task InsertMemoAsync(string cday, string ctime, string phone, string name, long gcode, string body)
        {
            await MoaDB.ExecuteAsync(
                $"INSERT INTO fenteria_log (cday, ctime, phone, name, gcode, kind, body) VALUES " +
                $"('{Esc(cday)}', '{Esc(ctime)}', '{Esc(phone)}', '{Esc(name)}', {gcode}, 1, " +
                $"'{Moa.MoaCnvtMemo(body)}')");
        }

        public static async Task<List<LogEntry>> GetLogsAsync(string phone)
        {
            string p = Norm(phone);
            // An input with no digits returns an empty list without querying, rather than matching
            // every row with an empty phone.
            if (string.IsNullOrEmpty(p)) return new List<LogEntry>();

            // The stored phone has only dashes removed, so a stored value with spaces or
            // parentheses will not match the digits-only key. Only kinds above 0 are returned, and
            // at most 100 rows, newest first.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT id, cday, ctime, phone, name, kind, body FROM fenteria_log " +
                $"WHERE REPLACE(phone, '-', '') = '{Esc(p)}' AND kind > 0 ORDER BY cday DESC, ctime DESC LIMIT 100");

            var logs = new List<LogEntry>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                logs.Add(new LogEntry
                {
                    Id = Moa.MoaInt(r["id"]),
                    Cday = Moa.MoaNull(r["cday"]),
                    Ctime = Moa.MoaNull(r["ctime"]),
                    Phone = Moa.MoaNull(r["phone"]),
                    Name = Moa.MoaNull(r["name"]),
                    Kind = Moa.MoaInt(r["kind"]),
                    Body = Moa.MoaNull(r["body"])
                });
            }
            return logs;
        }

        /// <summary>
        /// Returns ("", 0) both for an empty phone and for no match, so callers cannot tell the two
        /// apart.
        /// </summary>
        public static async Task<(string name, long code)> GetCustomerAsync(string phone)
        {
            string p = Norm(phone);
            if (string.IsNullOrEmpty(p)) return ("", 0);

            string ep = Esc(p);
            // Matches either the tel or the htel column; with LIMIT 1 and no ORDER BY, only one
            // customer comes back even if several share the number.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT code, name FROM gere WHERE REPLACE(tel,'-','') = '{ep}' " +
                $"   OR REPLACE(htel,'-','') = '{ep}' LIMIT 1");

            if (dt.Rows.Count == 0) return ("", 0);
            return (Moa.MoaNull(dt.Rows[0]["name"]), Moa.MoaInt(dt.Rows[0]["code"]));
        }

        //  ser + tel 이력 — 같은 전화번호의 과거 수선/전화 이력
        public static async Task<List<LogEntry>> GetSerHistoryAsync(string phone, int limit = 20)
        {
            string p = Norm(phone);
            if (string.IsNullOrEmpty(p)) return new List<LogEntry>();

            // Rows with an empty svtel are excluded. The dam join is a LEFT JOIN, so repairs
            // without a matching dam row still appear with an empty dname.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT s.mday, s.no1, s.jek, s.txt, d.dname FROM ser s " +
                $"LEFT JOIN dam d ON s.dam = d.dam " +
                $"WHERE s.svtel <> '' AND REPLACE(s.svtel,'-','') = '{Esc(p)}' " +
                $"ORDER BY s.mday DESC, s.no1 DESC LIMIT {limit}");

            var logs = new List<LogEntry>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                // Dashes are removed so the date has the same undashed form as cday in the other
                // log lists.
                string mday = Moa.MoaNull(r["mday"]).Replace("-", "");
                string jek = Moa.MoaNull(r["jek"]);
                string dam = Moa.MoaNull(r["dname"]);
                // The header is the jek value alone, or jek followed by two spaces and the dam
                // name in parentheses when a name exists.
                string hdr = string.IsNullOrWhiteSpace(dam) ? jek : jek + "  (" + dam + ")";
                // Ctime is fixed at "000000" because ser rows carry no time, which places them at
                // the start of their day.
                logs.Add(new LogEntry
                {
                    Source = "ser",
                    Cday = mday,
                    Ctime = "000000",
                    Body = hdr,
                    Detail = Moa.MoaNull(r["txt"]),
                });
            }
            return logs;
        }

        /// <summary>
        /// Reads the tel table, not fenteria_log, and returns newest first, capped by limit.
        /// </summary>
        public static async Task<List<LogEntry>> GetTelHistoryAsync(string phone, int limit = 20)
        {
            string p = Norm(phone);
            if (string.IsNullOrEmpty(p)) return new List<LogEntry>();

            DataTable dt = await MoaDB.DtAsync(
                $"SELECT cday, ctime, tel, no1 FROM tel WHERE REPLACE(tel,'-','') = '{Esc(p)}' " +
                $"ORDER BY cday DESC, ctime DESC LIMIT {limit}");

            var logs = new List<LogEntry>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                // Colons are removed from the time, so "14:05:30" becomes "140530" and matches the
                // fenteria_log time format.
                logs.Add(new LogEntry
                {
                    Source = "tel",
                    Cday = Moa.MoaNull(r["cday"]).Replace("-", ""),
                    Ctime = Moa.MoaNull(r["ctime"]).Replace(":", ""),
                    Body = "전화수신",
                });
            }
            return logs;
        }

        //  상담 로그 — fenteria_log 에 저장/조회 (세션 = cday + ctime앞2자리)
        public static async Task InsertChatLogAsync(string cday, string ctime, string phone, string name, long gcode, int kind, string body)
        {
            // Identical SQL to InsertAiLogAsync; kind comes from the caller.
            await MoaDB.ExecuteAsync(
                $"INSERT INTO fenteria_log (cday, ctime, phone, name, gcode, kind, body) VALUES " +
                $"('{Esc(cday)}', '{Esc(ctime)}', '{Esc(phone)}', '{Esc(name)}', {gcode}, {kind}, " +
                $"'{Moa.MoaCnvtMemo(body)}')");
        }

        /// <summary>세션 목록 — cday+ctime앞2자리 별 GROUP BY</summary>
        public static async Task<List<ChatSession>> GetSessionsAsync(int limit = 500)
        {
            // The limit counts rows, not sessions, and there is no kind or phone filter. The
            // oldest session in the window may therefore be only partly counted.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT cday, ctime, name, body FROM fenteria_log " +
                $"ORDER BY cday DESC, ctime DESC LIMIT {limit}");

            var map = new Dictionary<string, (string firstBody, string name, int count)>();
            foreach (DataRow r in dt.Rows)
            {
                string cday  = Moa.MoaNull(r["cday"]);
                string ctime = Moa.MoaNull(r["ctime"]);
                string name  = Moa.MoaNull(r["name"]);
                string body  = Moa.MoaNull(r["body"]);
                // 세션키: cday + ctime앞2자리
                string hh = ctime.Length >= 2 ? ctime[..2] : "00";
                string key = cday + hh;
                // Rows arrive newest first, so the first body stored for a key is the session's
                // latest message. The name is replaced only while it is still empty, which keeps
                // the first non-empty name seen.
                if (!map.TryGetValue(key, out var entry))
                    map[key] = (body, name, 1);
                else
                {
                    // firstBody는 가장 최근(첫 번째) 메시지로 유지
                    map[key] = (entry.firstBody, string.IsNullOrEmpty(entry.name) ? name : entry.name, entry.count + 1);
                }
            }

            var result = new List<ChatSession>(map.Count);
            // Ordering by key as a string gives newest sessions first, because cday is an 8-digit
            // date and the hour is two digits.
            foreach (var kv in map.OrderByDescending(k => k.Key))
            {
                string key = kv.Key;
                // Splits the key back into the 8-character day and the 2-digit hour. For a day
                // ending in "0315" and hour "14", the label is "03/15 14시".
                string d  = key.Length >= 8 ? key[..8] : key.PadRight(8, '0');
                string hh = key.Length >= 10 ? key[8..10] : key.Length > 8 ? key[8..] : "00";
                string mm = d.Length >= 6 ? d.Substring(4, 2) : "??";
                string dd = d.Length >= 8 ? d.Substring(6, 2) : "??";
                string label = $"{mm}/{dd} {hh}시";
                string body  = kv.Value.firstBody;
                // The summary is the customer name when one was found; otherwise it is the latest
                // body, cut to 20 characters plus an ellipsis.
                string summary = !string.IsNullOrEmpty(kv.Value.name) ? kv.Value.name
                               : (body.Length > 20 ? body[..20] + "…" : body);
                result.Add(new ChatSession { CDay = d, CHour = hh, Label = label, Summary = summary, Count = kv.Value.count });
            }
            return result;
        }

        /// <summary>세션 상세 — cday + ctime앞2자리로 필터</summary>
        public static async Task<List<LogEntry>> GetSessionLogsAsync(string cday, string chour)
        {
            // LIKE with a prefix matches every ctime starting with the hour, so "14" covers 140000
            // to 145959. An empty chour returns the whole day. Rows are oldest first, capped at
            // 500.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT cday, ctime, phone, name, kind, body FROM fenteria_log " +
                $"WHERE cday = '{Esc(cday)}' AND ctime LIKE '{Esc(chour)}%' " +
                $"ORDER BY ctime ASC LIMIT 500");

            var result = new List<LogEntry>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
                result.Add(new LogEntry
                {
                    Cday  = Moa.MoaNull(r["cday"]),
                    Ctime = Moa.MoaNull(r["ctime"]),
                    Phone = Moa.MoaNull(r["phone"]),
                    Name  = Moa.MoaNull(r["name"]),
                    Kind  = Moa.MoaInt(r["kind"]),
                    Body  = Moa.MoaNull(r["body"]),
                });
            return result;
        }

        /// <summary>
        /// Set before the check runs, so a failed check is not retried for the rest of the process.
        /// </summary>
        static bool _qlogSchemaChecked = false;

        public static async Task EnsureQlogSchemaAsync()
        {
            if (_qlogSchemaChecked) return;
            _qlogSchemaChecked = true;
            try
            {
                DataTable dt = await MoaDB.DtAsync("SHOW COLUMNS FROM fenteria_qlog");
                // Column names are compared case-insensitively, matching how the database reports
                // Field names.
                var existing = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (DataRow r in dt.Rows) existing.Add(Moa.MoaNull(r["Field"]));

                var needed = new[]
                {
                    ("qid",     "ADD COLUMN qid VARCHAR(20) NOT NULL DEFAULT ''"),
                    ("sess",    "ADD COLUMN sess VARCHAR(20) NOT NULL DEFAULT ''"),
                    ("pattern", "ADD COLUMN pattern TEXT NULL"),
                    ("ok",      "ADD COLUMN ok TINYINT(1) NOT NULL DEFAULT 0"),
                    ("ver",     "ADD COLUMN ver VARCHAR(20) NOT NULL DEFAULT ''"),
                };
                // Each missing column is added in its own try, so one failed ALTER is logged and
                // the rest are still attempted.
                foreach (var (col, ddl) in needed)
                    if (!existing.Contains(col))
                    {
                        try { await MoaDB.ExecuteAsync($"ALTER TABLE fenteria_qlog {ddl}"); }
                        catch (Exception ex) { MoaLog.Write($"[qlog-schema] {col} 추가 실패: {ex.Message}"); }
                    }
            }
            catch (Exception ex) { MoaLog.Write($"[qlog-schema] 컬럼 확인 실패: {ex.Message}"); }
        }

        /// <summary>
        /// Deletes qlog_*.jsonl files under talk_log whose last write is older than the given
        /// number of days. A file that cannot be deleted is silently skipped.
        /// </summary>
        public static void CleanupOldQlogFiles(int days = 90)
        {
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "talk_log");
                if (!Directory.Exists(dir)) return;
                var cutoff = DateTime.Now.AddDays(-days);
                foreach (string f in Directory.GetFiles(dir, "qlog_*.jsonl"))
                    try { if (File.GetLastWriteTime(f) < cutoff) File.Delete(f); } catch { }
            }
            catch (Exception ex) { MoaLog.Write($"[qlog-cleanup] {ex.Message}"); }
        }

        public static async Task SaveQueryLogAsync(
            string cday, string ctime, string phone, string target,
            string question, string tokens, string handler, string unknown,
            string result, string qid, string sess, string pattern, int ok, string ver,
            string unresolvedForFile)
        {
            // question, tokens, result and pattern go through Moa.MoaCnvtMemo; the shorter fields
            // use Esc; ok is inserted as a bare number.
            string sql =
                $"INSERT INTO fenteria_qlog (cday,ctime,phone,target,question,tokens,handler,unknown,result,qid,sess,pattern,ok,ver) VALUES " +
                $"('{Esc(cday)}','{Esc(ctime)}','{Esc(phone)}','{Esc(target)}'," +
                $"'{Moa.MoaCnvtMemo(question)}','{Moa.MoaCnvtMemo(tokens)}','{Esc(handler)}'," +
                $"'{Esc(unknown)}','{Moa.MoaCnvtMemo(result)}'," +
                $"'{Esc(qid)}','{Esc(sess)}','{Moa.MoaCnvtMemo(pattern)}',{ok},'{Esc(ver)}')";
            // A database failure is only logged, so the file record below is still written.
            try
            {
                await MoaDB.ExecuteAsync(sql);
            }
            catch (Exception ex) { MoaLog.Write($"[qlog] {ex.Message}"); }

            /* JSONL 파일 — DB 실패해도 항상 기록 */
            try
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "talk_log");
                Directory.CreateDirectory(dir);
                var now = DateTime.Now;
                // One file per local day, named to match the pattern CleanupOldQlogFiles removes.
                string path = Path.Combine(dir, $"qlog_{now:yyyy-MM-dd}.jsonl");
                // The file record differs from the row: q holds pattern rather than question,
                // unres comes from unresolvedForFile, which is never stored in the database, and
                // ts is the current time, not cday/ctime.
                var rec = new {
                    qid, sess,
                    ts = now.ToString("yyyy-MM-ddTHH:mm:ss"),
                    q = pattern, tok = tokens,
                    unres = unresolvedForFile, fn = handler, ok, ver
                };
                string line = System.Text.Json.JsonSerializer.Serialize(rec,
                    new System.Text.Json.JsonSerializerOptions {
                        Encoder = System.Text.Encodings.Web.JavaScriptEncoder.Create(
                            System.Text.Unicode.UnicodeRanges.All) });
                // Each record is one CRLF-terminated JSON line written as UTF-8 without a
                // byte-order mark.
                File.AppendAllText(path, line + "\r\n", new System.Text.UTF8Encoding(false));
            }
            catch (Exception ex) { MoaLog.Write($"[qlog-file] {ex.Message}"); }
        }

        public static async Task<List<OrdSummary>> GetLastOrdsAsync(string phone)
        {
            string p = Norm(phone);
            if (string.IsNullOrEmpty(p)) return new List<OrdSummary>();

            string ep = Esc(p);
            // Matches either jtel or btel and returns the three newest orders by jdate. The gere
            // join is a LEFT JOIN, so an order whose code has no customer row still appears.
            DataTable dt = await MoaDB.DtAsync(
                $"SELECT o.xkey, o.jdate, o.gu, g.name AS gname FROM ord o " +
                $"LEFT JOIN gere g ON o.code = g.code " +
                $"WHERE REPLACE(o.jtel,'-','') = '{ep}' " +
                $"   OR REPLACE(o.btel,'-','') = '{ep}' ORDER BY o.jdate DESC LIMIT 3");

            var list = new List<OrdSummary>(dt.Rows.Count);
            foreach (DataRow r in dt.Rows)
            {
                list.Add(new OrdSummary
                {
                    XKey = Moa.MoaNull(r["xkey"]),
                    JDate = Moa.MoaNull(r["jdate"]),
                    GName = Moa.MoaNull(r["gname"]),
                    Gu = Moa.MoaInt(r["gu"]),
                });
            }
            return list;
        }
    }
}
