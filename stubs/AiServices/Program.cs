// Stand-in for the Azure OpenAI embeddings service on loopback: answers the embeddings REST call with a vector hashed from the input's words.
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

const int Dimensions = 1536;
var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
var app = builder.Build();

app.MapPost("/openai/deployments/{deployment}/embeddings", async (string deployment, HttpRequest request) =>
{
    if (string.IsNullOrEmpty(request.Headers["api-key"])) return Results.Unauthorized();
    var body = await JsonNode.ParseAsync(request.Body);
    var input = body["input"];
    var texts = input is JsonArray array ? array.Select(i => i.GetValue<string>()).ToList() : [input.GetValue<string>()];
    var base64 = body["encoding_format"]?.GetValue<string>() == "base64";
    var data = texts.Select((text, index) =>
    {
        var vector = Embed(text);
        object embedding = base64 ? Convert.ToBase64String(vector.SelectMany(BitConverter.GetBytes).ToArray()) : vector;
        return new { @object = "embedding", index, embedding };
    }).ToList();
    var tokens = texts.Sum(t => Words(t).Count());
    return Results.Json(new { @object = "list", data, model = deployment, usage = new { prompt_tokens = tokens, total_tokens = tokens } });
});

app.Run();

// Each lower-cased word adds 1 to the dimension its hash picks; the vector is scaled to unit length.
static float[] Embed(string text)
{
    var vector = new float[Dimensions];
    foreach (var word in Words(text))
    {
        var hash = word.Aggregate(2166136261u, (h, c) => (h ^ c) * 16777619u);
        vector[hash % Dimensions] += 1;
    }
    var length = MathF.Sqrt(vector.Sum(v => v * v));
    return length == 0 ? vector : vector.Select(v => v / length).ToArray();
}

static IEnumerable<string> Words(string text) => Regex.Matches(text.ToLowerInvariant(), @"\w+").Select(m => m.Value);
