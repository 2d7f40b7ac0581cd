/*
 * Checks one SQL statement for read-only use and returns it, sometimes with a row cap added, or an
 * error message; the first failing check decides the error.
 */
using System.Text.RegularExpressions;

namespace FenteRia.Services;

public static class SqlGuard
{
    private static readonly string[] _dmlKeywords =
    {
        "INSERT","UPDATE","DELETE","DROP","ALTER","CREATE",
        "TRUNCATE","GRANT","EXEC","EXECUTE","OUTFILE","DUMPFILE","LOAD_FILE",
    };

    public static (bool ok, string sql, string error) Guard(string sql)
    {
        string s = sql.Trim().TrimEnd(';');

        if (s.Contains(';'))              return (false, "", "복수 SQL 금지");
        if (s.Contains("--") || s.Contains("/*")) return (false, "", "SQL 주석 금지");

        string up = s.ToUpperInvariant();
        if (!up.TrimStart().StartsWith("SELECT") && !up.TrimStart().StartsWith("SHOW"))
            return (false, "", "SELECT/SHOW만 허용");

        foreach (string kw in _dmlKeywords)
            if (Regex.IsMatch(up, $@"\b{kw}\b"))
                return (false, "", $"금지 SQL: {kw}");

        // REPLACE on its own is allowed because it is also a string function.
        if (Regex.IsMatch(up, @"\bREPLACE\s+INTO\b"))
            return (false, "", "금지 SQL: REPLACE INTO");

        // The cap is added only when "LIMIT" appears nowhere: "select * from t;" becomes "select *
        // from t LIMIT 100". SHOW statements are left uncapped.
        if (up.StartsWith("SELECT") && !up.Contains("LIMIT")) s += " LIMIT 100";

        return (true, s, "");
    }
}
