/*
 * Checks for and downloads application updates from the server named by the ini UPDATE/SERVER
 * setting. CheckAsync asks the license client and turns any failure into null, so callers treat
 * null as having no answer. DownloadAsync takes a package id and expected SHA-256, typically from
 * that response. It streams the package to a temp file through its own HMAC-signed HttpClient
 * request, verifies the hash and returns the file path. Unlike CheckAsync, it lets failures
 * propagate to the caller.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Alvolio;
using Alvolio.License.Client;
using Alvolio.License.Client.Models;

namespace FenteRia.Services;

/// <summary>
/// 업데이트 서비스.
/// - 버전 체크: Alvolio.License.Client (ILicenseClient.CheckUpdateAsync)
/// - 다운로드: 직접 HttpClient 로 구현
///   (X-Moa-Ts / X-Moa-Sig HMAC-SHA256 / 서버 URL: moas ini SERVER 만)
/// </summary>
public class UpdateService
{
    private readonly ILicenseClient _client = LicenseClientFactory.Create(GetServerUrl(), TimeSpan.FromSeconds(8), null);
    /// <summary>
    /// Static, so its base address is read from the ini once, while each UpdateService instance
    /// creates its own license client.
    /// </summary>
    private static readonly HttpClient _http = new()
    {
        BaseAddress = new Uri(GetServerUrl()),
        Timeout = TimeSpan.FromMinutes(10)
    };

    private const string ProductCode   = "FenteRia";
    private const string CurrentVersion = "2026.10.10";
    // HMAC 서명용 시크릿
    private const string ApiSecret = "YOUR_API_SECRET";

    // moas ini SERVER 값
    private static string GetServerUrl() => MoaIni.Get("UPDATE", "SERVER", "https://updates.example/");

    public string GetCurrentVersion() => CurrentVersion;
    public string GetServerBaseUrl() => GetServerUrl();

    /// <summary>
    /// 버전 체크. 에러·연결 실패·응답 null 은 접범 recover — null 반환 (앱은 계속 실행).
    /// </summary>
    public async Task<UpdateCheckResponse?> CheckAsync(string? channel = null)
    {
        try
        {
            // An explicit channel argument wins; otherwise the ini UPDATE/CHANNEL value is used,
            // defaulting to "stable".
            var ch = channel ?? MoaIni.Get("UPDATE", "CHANNEL", "stable");
            MoaLog.Write($"[UPDATE] check 요청 url={GetServerUrl()} ch={ch} cur={CurrentVersion}");
            var req = new UpdateCheckRequest(ProductCode, CurrentVersion, ch);
            // A null response is returned as is, so callers see the same null for no response and
            // for an exception.
            var resp = await _client.CheckUpdateAsync(req);
            if (resp == null)
                MoaLog.Write("[UPDATE] check 응답 null (연결 실패)");
            else
                MoaLog.Write($"[UPDATE] check 응답 hasUpdate={resp.HasUpdate} latest={resp.LatestVersion} pkgId={resp.PackageId} sha256={resp.Sha256}");
            return resp;
        }
        catch (Exception ex)
        {
            MoaLog.Write($"@Error [UPDATE] check 예외 {ex.GetType().Name}: {ex.Message}");
            return null;   // 연결 실패·타임아웃 접범 recover — 앱 실행 유지
        }
    }

    /// <summary>
    /// 패키지 다운로드 후 SHA256 검증.
    /// HttpClient + HMAC 헤더로 직접 구현.
    /// </summary>
    public async Task<string> DownloadAsync(long packageId, string? sha256, IProgress<double> progress, CancellationToken ct = default)
    {
        // The URL is relative, so it resolves against _http's BaseAddress. The temp file name
        // depends only on packageId, and FileMode.Create overwrites an earlier download of the
        // same package.
        var relUrl   = $"api/update/download/{packageId}";
        var tempPath = Path.Combine(Path.GetTempPath(), $"FenteRia_Update_{packageId}.zip");
        MoaLog.Write($"[UPDATE] download 시작 pkgId={packageId} url={relUrl} 기대sha256={sha256}");

        var req = new HttpRequestMessage(HttpMethod.Get, relUrl);
        AddHmacHeaders(req, "");

        // Completing on headers lets the body stream in chunks; a non-success status throws before
        // the file is created.
        using var resp = await _http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        var total = resp.Content.Headers.ContentLength ?? -1L;
        long downloaded = 0;
        await using var fs = new FileStream(tempPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[81920];
        int read;
        while ((read = await src.ReadAsync(buffer, ct)) > 0)
        {
            await fs.WriteAsync(buffer.AsMemory(0, read), ct);
            downloaded += read;
            // Progress is a fraction from 0 to 1 and is reported only when the server sends a
            // positive Content-Length.
            if (total > 0) progress.Report((double)downloaded / total);
        }

        // The hash is read back from the same stream, so the file is rewound first. The actual
        // hash is computed and logged even when no expected value was supplied.
        fs.Seek(0, SeekOrigin.Begin);
        var actual = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLower();
        MoaLog.Write($"[UPDATE] download 완료 bytes={downloaded} actualSha256={actual}");
        if (string.IsNullOrEmpty(sha256))
        {
            MoaLog.Write($"@Error [UPDATE] sha256 누락 실제={actual} bytes={downloaded}");
            throw new InvalidDataException("SHA256 값이 없어 다운로드를 검증할 수 없습니다.");
        }
        // Both sides are lowercased, so the comparison ignores hex letter case.
        if (actual != sha256.ToLower())
        {
            MoaLog.Write($"@Error [UPDATE] sha256 불일치 기대={sha256.ToLower()} 실제={actual} bytes={downloaded}");
            throw new InvalidDataException("SHA256 불일치. 다운로드가 손상되었습니다.");
        }
        MoaLog.Write($"[UPDATE] sha256 일치 OK ({actual})");

        // The returned path points at the verified zip in the temp folder.
        return tempPath;
    }

    // GET 이라 body 는 "" → sig = HMAC_SHA256(secret, "ts|sha256(body)")
    private static void AddHmacHeaders(HttpRequestMessage req, string body)
    {
        // Unix seconds. The headers are added to this request rather than to the client's
        // defaults, so each request carries its own timestamp and signature.
        var ts      = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString();
        var bodyHash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(body))).ToLower();
        var signStr = $"{ts}|{bodyHash}";
        var sign    = Convert.ToHexString(HMACSHA256.HashData(
                          Encoding.UTF8.GetBytes(ApiSecret),
                          Encoding.UTF8.GetBytes(signStr))).ToLower();
        req.Headers.Add("X-Moa-Ts", ts);
        req.Headers.Add("X-Moa-Sig", sign);
    }
}
