// Replaces the maker's shared library Alvolio (License.Client.Models): the update check's request and answer.
namespace Alvolio.License.Client.Models;

public sealed record UpdateCheckRequest(string ProductCode, string CurrentVersion, string Channel);

public sealed class UpdateCheckResponse
{
    public bool HasUpdate { get; init; }
    public string LatestVersion { get; init; } = "";
    public long PackageId { get; init; }
    public string Sha256 { get; init; } = "";
}
