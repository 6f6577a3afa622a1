// Stand-in for the Okta management API on loopback: the /api/v1 user and group reads the Okta source makes, answered from the JSON data file given by --data.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5081");
var dataFile = builder.Configuration["data"] ?? throw new ArgumentException("--data <file>: the JSON of apiToken, users, groups and members (group id to user ids)");
var data = JsonNode.Parse(File.ReadAllText(dataFile));
var users = data["users"]?.AsArray().ToList() ?? [];
var groups = data["groups"]?.AsArray().ToList() ?? [];
var members = data["members"]?.AsObject() ?? new JsonObject();
var app = builder.Build();

// Every call carries "Authorization: SSWS <API token>".
app.Use(async (context, next) =>
{
    if (context.Request.Headers.Authorization.ToString() != "SSWS " + data["apiToken"])
    {
        context.Response.StatusCode = 401;
        await context.Response.WriteAsJsonAsync(new { errorCode = "E0000011", errorSummary = "Invalid token provided" });
        return;
    }
    await next();
});

// Unlike the Okta API, which narrows these lists by q, filter and search parameters, this stub
// ignores every query parameter except limit and after, so each list holds all matching entries
// from the data file.
app.MapGet("/api/v1/users", (HttpContext context) => Page(context, users));
app.MapGet("/api/v1/users/{id}", (string id) => One(users, id, "User"));
app.MapGet("/api/v1/users/{id}/groups", (HttpContext context, string id) =>
    Page(context, groups.Where(g => MemberIds(Id(g)).Contains(id)).ToList()));
app.MapGet("/api/v1/groups", (HttpContext context) => Page(context, groups));
app.MapGet("/api/v1/groups/{id}", (string id) => One(groups, id, "Group"));
app.MapGet("/api/v1/groups/{id}/users", (HttpContext context, string id) =>
    Page(context, users.Where(u => MemberIds(id).Contains(Id(u))).ToList()));

app.Run();

string Id(JsonNode item) => item["id"]?.GetValue<string>();

List<string> MemberIds(string groupId) => members[groupId]?.AsArray().Select(m => m.GetValue<string>()).ToList() ?? [];

IResult One(List<JsonNode> items, string id, string kind)
{
    var item = items.FirstOrDefault(i => Id(i) == id);
    return item != null
        ? Results.Content(item.ToJsonString(), "application/json")
        : Results.Json(new { errorCode = "E0000007", errorSummary = $"Not found: Resource not found: {id} ({kind})" }, statusCode: 404);
}

// Cursor paging as Okta pages: "limit" items after the id named by "after", a Link header rel="self" always and
// rel="next" while items remain.
IResult Page(HttpContext context, List<JsonNode> items)
{
    var limit = int.TryParse(context.Request.Query["limit"], out var l) && l > 0 ? l : 200;
    var after = context.Request.Query["after"].ToString();
    var start = string.IsNullOrEmpty(after) ? 0 : items.FindIndex(i => Id(i) == after) + 1;
    var page = items.Skip(start).Take(limit).ToList();
    var url = $"{context.Request.Scheme}://{context.Request.Host}{context.Request.Path}";
    context.Response.Headers.Append("Link", $"<{url}?limit={limit}>; rel=\"self\"");
    if (start + page.Count < items.Count)
        context.Response.Headers.Append("Link", $"<{url}?after={Uri.EscapeDataString(Id(page[^1]))}&limit={limit}>; rel=\"next\"");
    return Results.Content(new JsonArray(page.Select(i => i.DeepClone()).ToArray()).ToJsonString(), "application/json");
}
