// Replaces the maker's shared library Alvolio (License.Client): asks the update server over HTTP,
// a JSON POST to api/update/check on the server URL (see stubs/UpdateServer).
using System.Net.Http.Json;
using Alvolio.License.Client.Models;

namespace Alvolio.License.Client;

public interface ILicenseClient
{
    /// <summary>The server's answer; null when the server can't be reached.</summary>
    Task<UpdateCheckResponse?> CheckUpdateAsync(UpdateCheckRequest request);
}

public static class LicenseClientFactory
{
    /// <param name="handler">The HTTP handler to send through; null for the default.</param>
    public static ILicenseClient Create(string serverUrl, TimeSpan timeout, HttpMessageHandler? handler)
        => new HttpLicenseClient(new HttpClient(handler ?? new HttpClientHandler())
        {
            BaseAddress = new Uri(serverUrl.EndsWith('/') ? serverUrl : serverUrl + "/"),
            Timeout = timeout,
        });

    private sealed class HttpLicenseClient(HttpClient http) : ILicenseClient
    {
        public async Task<UpdateCheckResponse?> CheckUpdateAsync(UpdateCheckRequest request)
        {
            try
            {
                using var res = await http.PostAsJsonAsync("api/update/check", request);
                res.EnsureSuccessStatusCode();
                return await res.Content.ReadFromJsonAsync<UpdateCheckResponse>();
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
                return null;
            }
        }
    }
}
