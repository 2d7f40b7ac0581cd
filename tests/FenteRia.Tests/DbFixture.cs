using Alvolio;
using MySqlConnector;
using FenteRia.Services;

namespace FenteRia.Tests;

/// <summary>
/// A fresh test database from db/schema.sql and seed.sql, with MoaDB pointed at it through the
/// test output's moas.ini, and the program's data files loaded as App.OnStartup loads them.
/// </summary>
public sealed class DbFixture
{
    public const string Database = "fenteria_test";
    static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>The port of the update server stand-in that [UPDATE] SERVER names.</summary>
    public static readonly int UpdatePort = FreePort();

    public static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public DbFixture()
    {
        WriteIni($"http://127.0.0.1:{UpdatePort}/");
        var cs = new MySqlConnectionStringBuilder
        {
            Server = "127.0.0.1", Port = 3306, UserID = "fenteria", Password = "fenteria", CharacterSet = "utf8mb4", AllowUserVariables = true,
        };
        using (var conn = new MySqlConnection(cs.ConnectionString))
        {
            conn.Open();
            string script = $"DROP DATABASE IF EXISTS {Database}; CREATE DATABASE {Database} CHARACTER SET utf8mb4; USE {Database};\n"
                          + File.ReadAllText(Path.Combine(Dir, "db", "schema.sql"))
                          + File.ReadAllText(Path.Combine(Dir, "db", "seed.sql"));
            using var cmd = new MySqlCommand(script, conn);
            cmd.ExecuteNonQuery();
        }
        MoaDB.Init(false);
        TalkDbService.EnsureQlogSchemaAsync().GetAwaiter().GetResult();

        string data = Path.Combine(Dir, "Data");
        QuestionMatcher.Load(Path.Combine(data, "QuestionCatalog.json"));
        TalkTools.LoadFaqs(Path.Combine(data, "FaqAnswers.json"));
        TokenClassifier.Load(Path.Combine(data, "token_lexicon.json"));
        BriefingService.LoadConfig(Path.Combine(data, "briefing.json"));
    }

    /// <summary>The test output's moas.ini: the test database and the update server.</summary>
    public static void WriteIni(string updateServer) => File.WriteAllText(Path.Combine(Dir, "moas.ini"),
        $"[DB]\nHOST=127.0.0.1\nPORT=3306\nUSER=fenteria\nPASSWORD=fenteria\nDATABASE={Database}\n\n[UPDATE]\nSERVER={updateServer}\nCHANNEL=stable\n");
}

[CollectionDefinition("db")]
public sealed class DbCollection : ICollectionFixture<DbFixture> { }
