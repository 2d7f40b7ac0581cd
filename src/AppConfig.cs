using System.IO;
using System.Text.Json;

namespace FenteRia;

/// <summary>
/// 프로그램 설정 — 실행 폴더의 appsettings.json (Anthropic: ApiKey, Model, MaxTokens, Endpoint).
/// </summary>
public static class AppConfig
{
    public static string AnthropicApiKey { get; set; } = "";
    public static string AnthropicModel { get; set; } = "";
    public static int AnthropicMaxTokens { get; set; }
    public static string AnthropicEndpoint { get; set; } = "https://api.anthropic.com/v1/messages";

    /// <summary>
    /// A missing file or missing "Anthropic" section keeps the defaults, so the model stays empty
    /// and MaxTokens stays 0.
    /// </summary>
    public static void Load()
    {
        string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (!File.Exists(path)) return;
        using var doc = JsonDocument.Parse(File.ReadAllText(path));
        if (!doc.RootElement.TryGetProperty("Anthropic", out var a)) return;
        if (a.TryGetProperty("ApiKey", out var key)) AnthropicApiKey = key.GetString() ?? "";
        if (a.TryGetProperty("Model", out var model)) AnthropicModel = model.GetString() ?? "";
        // GetInt32 throws when MaxTokens is not a JSON number that fits an int.
        if (a.TryGetProperty("MaxTokens", out var max)) AnthropicMaxTokens = max.GetInt32();
        // A blank Endpoint keeps the default URL instead of clearing it.
        if (a.TryGetProperty("Endpoint", out var ep) && !string.IsNullOrWhiteSpace(ep.GetString()))
            AnthropicEndpoint = ep.GetString()!;
    }
}
