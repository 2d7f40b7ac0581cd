/*
 * Builds a chat request from a system prompt, prior turns and a new user message, posts it to the
 * configured Anthropic endpoint and returns the reply text. A separate static helper pulls a
 * fenced sql block out of such a reply.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Alvolio;

namespace FenteRia.Services;

public sealed class ClaudeService
{
    /// <summary>
    /// One static client with a 60-second timeout is shared by every instance.
    /// </summary>
    private static readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(60) };
    private readonly string _apiKey;
    private readonly string _model;
    private readonly int    _maxTokens;

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_apiKey);

    public ClaudeService(string apiKey, string model, int maxTokens)
    {
        _apiKey    = apiKey ?? "";
        _model     = string.IsNullOrWhiteSpace(model) ? "claude-sonnet-4-6" : model;
        // Zero or negative limits fall back to 1024 tokens.
        _maxTokens = maxTokens > 0 ? maxTokens : 1024;
    }

    /// <summary>messages 배열로 API 호출합니다. history는 {role, content} 리스트입니다.</summary>
    public async Task<string> AskAsync(
        string systemPrompt,
        IReadOnlyList<(string role, string content)> history,
        string userMessage,
        CancellationToken ct = default)
    {
        var msgs = new JsonArray();
        // History keeps its order, with roles passed through as given; the new message is always
        // appended last as "user".
        foreach (var (role, content) in history)
            msgs.Add(new JsonObject { ["role"] = role, ["content"] = content });
        msgs.Add(new JsonObject { ["role"] = "user", ["content"] = userMessage });

        var body = new JsonObject
        {
            ["model"]      = _model,
            ["max_tokens"] = _maxTokens,
            ["system"]     = systemPrompt,
            ["messages"]   = msgs,
        };

        var req = new HttpRequestMessage(HttpMethod.Post, AppConfig.AnthropicEndpoint)
        {
            Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json"),
        };
        req.Headers.Add("x-api-key", _apiKey);
        req.Headers.Add("anthropic-version", "2023-06-01");

        var res  = await _http.SendAsync(req, ct);
        var text = await res.Content.ReadAsStringAsync(ct);

        // Failures log up to 200 characters of the body and throw with only the status code.
        if (!res.IsSuccessStatusCode)
        {
            MoaLog.Write($"[Claude] API 오류 {(int)res.StatusCode}: {text[..Math.Min(text.Length, 200)]}");
            throw new HttpRequestException($"Claude API {(int)res.StatusCode}");
        }

        var node = JsonNode.Parse(text);
        // Takes the text of the first content item; a missing content or text field yields an
        // empty string.
        return node?["content"]?[0]?["text"]?.GetValue<string>() ?? "";
    }

    /// <summary>```sql 블록을 추출합니다. 없으면 null.</summary>
    public static string? ExtractSql(string text)
    {
        // The opening fence is matched case-insensitively, but the closing fence is searched with
        // the default comparison.
        int start = text.IndexOf("```sql", StringComparison.OrdinalIgnoreCase);
        if (start < 0) return null;
        // Skips the six characters of the opening fence; for "a ```sql\nSELECT 1\n``` b" the
        // result is "SELECT 1", and an unclosed block gives null.
        start += 6;
        int end = text.IndexOf("```", start);
        if (end < 0) return null;
        return text[start..end].Trim();
    }
}
