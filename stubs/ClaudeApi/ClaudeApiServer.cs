// Stand-in for the Anthropic Messages API (POST /v1/messages) on 127.0.0.1, so that FenteRia's AI
// answer and --eval-ai run without the real service. It is not a language model: the reply is looked
// up by the last user message in a JSON file of question → reply given at its start; an unknown
// question gets a reply without SQL.
// Start: dotnet run --project stubs/ClaudeApi -- http://127.0.0.1:5081 replies.json
using System.Text.Json;
using System.Text.Json.Nodes;

namespace ClaudeApi;

public static class ClaudeApiServer
{
    public static void Main(string[] args) => Create(args[0], args[1]).Run();

    public static WebApplication Create(string url, string repliesPath)
    {
        var replies = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(repliesPath)) ?? new();
        var builder = WebApplication.CreateBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.MapPost("/v1/messages", async (HttpRequest request) =>
        {
            if (string.IsNullOrEmpty(request.Headers["x-api-key"]))
                return Results.Json(Error("authentication_error", "x-api-key header is required"), statusCode: 401);
            if (string.IsNullOrEmpty(request.Headers["anthropic-version"]))
                return Results.Json(Error("invalid_request_error", "anthropic-version header is required"), statusCode: 400);

            var body = await JsonNode.ParseAsync(request.Body);
            string question = body?["messages"]?.AsArray()
                .LastOrDefault(m => m?["role"]?.GetValue<string>() == "user")?["content"]?.GetValue<string>() ?? "";
            string text = replies.TryGetValue(question, out var reply) ? reply : "그 질문에는 드릴 자료가 없습니다.";
            return Results.Json(new { type = "message", role = "assistant", content = new[] { new { type = "text", text } } });
        });
        return app;
    }

    private static object Error(string type, string message) => new { type = "error", error = new { type, message } };
}
