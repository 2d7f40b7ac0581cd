// Stand-in for the maker's update server on 127.0.0.1, so that FenteRia's update check and download
// (UpdateService through Alvolio.License.Client) run here. Packages are files
// <folder>/<channel>/<version>.zip in a folder given at its start; a package's id is its place in
// the ordinal list of those files, from 1. A download must carry the X-Moa-Ts / X-Moa-Sig HMAC that
// UpdateService makes with the secret given at its start.
// Start: dotnet run --project stubs/UpdateServer -- http://127.0.0.1:5082 packages YOUR_API_SECRET
using System.Security.Cryptography;
using System.Text;

namespace UpdateServer;

public static class UpdateServerApp
{
    public static void Main(string[] args) => Create(args[0], args[1], args[2]).Run();

    public sealed record CheckRequest(string ProductCode, string CurrentVersion, string Channel);

    private sealed record Package(long Id, string Channel, Version Version, string Path);

    public static WebApplication Create(string url, string packagesDir, string secret)
    {
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.MapPost("/api/update/check", (CheckRequest request) =>
        {
            var current = Version.TryParse(request.CurrentVersion, out var v) ? v : new Version(0, 0);
            var newest = Packages(packagesDir).Where(p => p.Channel == request.Channel && p.Version > current).MaxBy(p => p.Version);
            if (newest == null)
                return Results.Json(new { hasUpdate = false, latestVersion = request.CurrentVersion, packageId = 0L, sha256 = "" });
            using var file = File.OpenRead(newest.Path);
            string sha256 = Convert.ToHexString(SHA256.HashData(file)).ToLower();
            return Results.Json(new { hasUpdate = true, latestVersion = newest.Version.ToString(), packageId = newest.Id, sha256 });
        });

        app.MapGet("/api/update/download/{id:long}", (long id, HttpRequest request) =>
        {
            // sig = HMAC-SHA256(secret, "ts|sha256(body)"), the body of a GET being empty
            string ts = request.Headers["X-Moa-Ts"].ToString();
            string bodyHash = Convert.ToHexString(SHA256.HashData([])).ToLower();
            byte[] expected = Encoding.UTF8.GetBytes(Convert.ToHexString(
                HMACSHA256.HashData(Encoding.UTF8.GetBytes(secret), Encoding.UTF8.GetBytes($"{ts}|{bodyHash}"))).ToLower());
            byte[] given = Encoding.UTF8.GetBytes(request.Headers["X-Moa-Sig"].ToString());
            if (!CryptographicOperations.FixedTimeEquals(expected, given)) return Results.Unauthorized();
            var package = Packages(packagesDir).FirstOrDefault(p => p.Id == id);
            return package == null ? Results.NotFound() : Results.File(package.Path, "application/zip");
        });
        return app;
    }

    private static List<Package> Packages(string dir)
        => Directory.GetFiles(dir, "*.zip", SearchOption.AllDirectories).Order(StringComparer.Ordinal)
            .Select((path, i) => (path, i, ok: Version.TryParse(Path.GetFileNameWithoutExtension(path), out var version), version))
            .Where(x => x.ok)
            .Select(x => new Package(x.i + 1, Path.GetFileName(Path.GetDirectoryName(x.path)!), x.version!, x.path))
            .ToList();
}
