// Replaces the maker's shared library Alvolio (MoaDB): one MariaDB/MySQL connection through
// MySqlConnector, set up from moas.ini [DB].
using System.Data;
using MySqlConnector;

namespace Alvolio;

public static class MoaDB
{
    private static readonly SemaphoreSlim _gate = new(1, 1);
    private static MySqlConnection? _conn;

    /// <summary>
    /// Reads [DB] HOST, PORT, USER, PASSWORD, DATABASE from moas.ini. With openNow the connection
    /// opens here; otherwise at the first query. One connection serves every call, so
    /// LAST_INSERT_ID() sees the insert before it.
    /// </summary>
    public static void Init(bool openNow)
    {
        var cs = new MySqlConnectionStringBuilder
        {
            Server = MoaIni.Get("DB", "HOST", "127.0.0.1"),
            Port = uint.Parse(MoaIni.Get("DB", "PORT", "3306")),
            UserID = MoaIni.Get("DB", "USER", "root"),
            Password = MoaIni.Get("DB", "PASSWORD", ""),
            Database = MoaIni.Get("DB", "DATABASE", ""),
            CharacterSet = "utf8mb4",
        };
        _conn?.Dispose();
        _conn = new MySqlConnection(cs.ConnectionString);
        if (openNow) _conn.Open();
    }

    public static Task<DataTable> DtAsync(string sql, params (string, object)[] parameters)
        => RunAsync(sql, parameters, async cmd =>
        {
            await using var reader = await cmd.ExecuteReaderAsync();
            var dt = new DataTable();
            for (int i = 0; i < reader.FieldCount; i++)
                dt.Columns.Add(reader.GetName(i), reader.GetFieldType(i));
            while (await reader.ReadAsync())
            {
                var values = new object[reader.FieldCount];
                reader.GetValues(values);
                dt.Rows.Add(values);
            }
            return dt;
        });

    public static Task<int> ExecuteAsync(string sql)
        => RunAsync(sql, [], cmd => cmd.ExecuteNonQueryAsync());

    /// <summary>The first cell of the first row as text; "" when there is none.</summary>
    public static Task<string> ScalarAsync(string sql)
        => RunAsync(sql, [], async cmd => Moa.MoaNull(await cmd.ExecuteScalarAsync()));

    private static async Task<T> RunAsync<T>(string sql, (string, object)[] parameters, Func<MySqlCommand, Task<T>> run)
    {
        if (_conn == null) throw new InvalidOperationException("MoaDB.Init 이 호출되지 않았습니다.");
        await _gate.WaitAsync();
        try
        {
            if (_conn.State != ConnectionState.Open) await _conn.OpenAsync();
            await using var cmd = new MySqlCommand(sql, _conn);
            foreach (var (name, value) in parameters) cmd.Parameters.AddWithValue(name, value);
            return await run(cmd);
        }
        finally { _gate.Release(); }
    }
}
