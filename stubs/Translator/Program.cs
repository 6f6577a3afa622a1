// Stand-in for the Translator service on loopback: the token call (a token for the subscription key sent), language detection
// and translation, with the tokens it issued. A text is in the language its "[from>to] " mark names, else "en"; its translation is the
// text marked "[from>to] ".
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5082");
var app = builder.Build();
var tokens = new ConcurrentDictionary<string, string>();

app.MapPost("/sts/v1.0/issueToken", (HttpRequest request) =>
{
    var key = request.Headers["Ocp-Apim-Subscription-Key"].ToString();
    if (key == "") return Results.Unauthorized();
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = key;
    return Results.Text(token);
});

app.MapPost("/detect", async (HttpRequest request) =>
{
    if (!Issued(request)) return Results.Unauthorized();
    var texts = await Texts(request);
    return Results.Json(texts.Select(text => new { language = Language(text) }));
});

app.MapPost("/translate", async (HttpRequest request) =>
{
    if (!Issued(request)) return Results.Unauthorized();
    var texts = await Texts(request);
    var (from, to) = (request.Query["from"].ToString(), request.Query["to"].ToString());
    return Results.Json(texts.Select(text => new { translations = new[] { new { text = $"[{from}>{to}] {text}", to } } }));
});

app.Run();

bool Issued(HttpRequest request) => request.Headers.Authorization.ToString() is var auth && auth.StartsWith("Bearer ") && tokens.ContainsKey(auth.Substring(7));

static async Task<List<string>> Texts(HttpRequest request) =>
    (await JsonNode.ParseAsync(request.Body)).AsArray().Select(item => item["Text"].GetValue<string>()).ToList();

static string Language(string text) =>
    text.StartsWith("[") && text.IndexOf('>') is var arrow and > 0 && text.IndexOf("] ") is var end && end > arrow ? text.Substring(arrow + 1, end - arrow - 1) : "en";
