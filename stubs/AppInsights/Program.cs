// Stand-in for the Application Insights query API on loopback: GET /{appId}/query?query=KQL with the app's "x-api-key" header,
// for the apps of the JSON data file given by --data (id, apiKey, tables: table name to rows). It runs the log queries that the
// saved queries build on the file's rows: a table or "union isfuzzy=true" of tables, then project (columns and name = expression),
// where (and, or, not(), parentheses, == != >= <= > <, =~ !~, has, hasprefix, hassuffix, contains, startswith, endswith, their _cs
// and ! forms, matches regex, in and !in lists, "*" for all columns), the functions ago, todouble, toint, tostring, strcat, iif and
// coalesce, customDimensions.X, limit or take and order by, and answers the rows in the projected columns' order (customDimensions
// as a JSON string). A row's timestamp "-10m" (m, h or d) is that long before the call.
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Expr = System.Func<System.Collections.Generic.Dictionary<string, object>, object>;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5083");
var dataFile = builder.Configuration["data"] ?? throw new ArgumentException("--data <file>: the JSON of apps, each with id, apiKey and tables (table name to rows)");
var apps = JsonNode.Parse(File.ReadAllText(dataFile))["apps"].AsArray();
var app = builder.Build();

app.MapGet("/{appId}/query", (string appId, HttpRequest request) =>
{
    var found = apps.FirstOrDefault(a => (string)a["id"] == appId);
    if (found == null) return Error(404, "PathNotFoundError", $"The requested path does not exist: application {appId}");
    if (request.Headers["x-api-key"] != (string)found["apiKey"]) return Error(403, "InvalidApiKeyError", "Valid authentication was not provided");
    try
    {
        var (columns, rows) = new Kql(request.Query["query"].ToString(), DateTime.UtcNow).Run(found["tables"].AsObject());
        // Each column's type comes from its first non-null value, and all numbers are held as
        // doubles, so a whole-number value is reported as "int" and any other as "real". This
        // differs from Application Insights, which reports each column's declared type, such as
        // long for a count.
        var table = new JsonObject
        {
            ["name"] = "PrimaryResult",
            ["columns"] = new JsonArray(columns.Select(c => (JsonNode)new JsonObject { ["name"] = c, ["type"] = Kql.Type(rows.Select(r => r[c]).FirstOrDefault(v => v != null)) }).ToArray()),
            ["rows"] = new JsonArray(rows.Select(r => (JsonNode)new JsonArray(columns.Select(c => Kql.Json(r[c])).ToArray())).ToArray())
        };
        return Results.Content(new JsonObject { ["tables"] = new JsonArray(table) }.ToJsonString(), "application/json");
    }
    catch (KqlError e)
    {
        return Error(400, "BadArgumentError", e.Message);
    }
});

app.Run();

static IResult Error(int status, string code, string message) => Results.Json(new { error = new { message, code } }, statusCode: status);

class KqlError(string message) : Exception(message);

// One query over one table's rows; a row is its columns' values: string, double, bool, DateTime (the time columns) or JsonNode (dynamic).
class Kql(string text, DateTime now)
{
    static readonly string[] TimeColumns = ["timestamp", "TimeGenerated"];
    readonly List<string> tokens = Tokens(text);
    int at;

    public (List<string>, List<Dictionary<string, object>>) Run(JsonObject tables)
    {
        bool union = Peek() == "union", fuzzy = false;
        if (union) at++;
        if (union && Peek() == "isfuzzy") { at++; Expect("="); fuzzy = Next() == "true"; }
        var names = new List<string> { Next() };
        while (Peek() == ",") { at++; names.Add(Next()); }
        var source = names.Where(n => !fuzzy || tables[n] != null)
            .SelectMany(n => tables[n] as JsonArray ?? throw new KqlError($"Failed to resolve table expression named '{n}'")).ToList();
        var columns = source.SelectMany(r => r.AsObject().Select(p => p.Key)).Distinct().ToList();
        var rows = source.Select(r => columns.ToDictionary(c => c, c => TimeColumns.Contains(c) && r[c] != null ? Time((string)r[c]) : Value(r[c]))).ToList();
        while (at < tokens.Count)
        {
            Expect("|");
            switch (Next())
            {
                case "project":
                    var picked = new List<(string Name, Expr Value)> { Picked() };
                    while (Peek() == ",") { at++; picked.Add(Picked()); }
                    rows = rows.Select(r => picked.ToDictionary(c => c.Name, c => c.Value(r))).ToList();
                    columns = picked.Select(c => c.Name).ToList();
                    break;
                case "where":
                    var predicate = Or();
                    rows = rows.Where(r => predicate(r) is true).ToList();
                    break;
                case "limit" or "take":
                    rows = rows.Take(int.Parse(Next())).ToList();
                    break;
                case "order" or "sort":
                    Expect("by");
                    var key = Primary();
                    var ascending = Peek() == "asc";
                    if (Peek() is "asc" or "desc") at++;
                    var order = Comparer<object>.Create((x, y) => x == null ? (y == null ? 0 : -1) : y == null ? 1 : Compare(x, y) ?? 0);
                    rows = (ascending ? rows.OrderBy(key, order) : rows.OrderByDescending(key, order)).ToList();
                    break;
                default:
                    throw new KqlError($"Unsupported operator '{tokens[at - 1]}'");
            }
        }
        return (columns, rows);
    }

    // A projected column: "name = expression", or a column whose name is its path with '.' as '_'.
    (string, Expr) Picked()
    {
        var name = Next();
        if (Peek() == "=") { at++; return (name, Or()); }
        at--;
        return (name.Replace('.', '_'), Or());
    }

    Expr Or()
    {
        var left = And();
        while (Peek() == "or") { at++; var l = left; var r = And(); left = row => l(row) is true || r(row) is true; }
        return left;
    }

    Expr And()
    {
        var left = Comparison();
        while (Peek() == "and") { at++; var l = left; var r = Comparison(); left = row => l(row) is true && r(row) is true; }
        return left;
    }

    Expr Comparison()
    {
        var left = Primary();
        var op = Peek();
        if (op is "in" or "!in")
        {
            at++;
            var list = Arguments();
            return row => list.Any(item => Compare(left(row), item(row)) == 0) != (op == "!in");
        }
        if (op == "matches")
        {
            at++;
            Expect("regex");
            var pattern = Primary();
            return row => Regex.IsMatch(Text(left(row)), Text(pattern(row)));
        }
        if (Regex.IsMatch(op ?? "", "^(=~|!~|!?(has|hasprefix|hassuffix|contains|startswith|endswith)(_cs)?)$"))
        {
            at++;
            var term = Primary();
            return row => Matches(op, Text(left(row)), Text(term(row)));
        }
        if (op is not ("==" or "!=" or ">=" or "<=" or ">" or "<")) return left;
        at++;
        var right = Primary();
        return row => Compare(left(row), right(row)) is int c && op switch { "==" => c == 0, "!=" => c != 0, ">=" => c >= 0, "<=" => c <= 0, ">" => c > 0, _ => c < 0 };
    }

    // The string operators: whole terms for has (hasprefix: a term's start, hassuffix: its end), case-insensitive but for _cs, negated by '!'.
    static bool Matches(string op, string text, string term)
    {
        var name = op.TrimStart('!').Replace("_cs", "");
        var how = op.EndsWith("_cs") ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var found = name switch
        {
            "=~" or "~" => string.Equals(text, term, how),
            "contains" => text.Contains(term, how),
            "startswith" => text.StartsWith(term, how),
            "endswith" => text.EndsWith(term, how),
            _ => Regex.IsMatch(text, (name == "hassuffix" ? "" : @"(?<![\p{L}\p{N}])") + Regex.Escape(term) + (name == "hasprefix" ? "" : @"(?![\p{L}\p{N}])"),
                how == StringComparison.Ordinal ? RegexOptions.None : RegexOptions.IgnoreCase)
        };
        return found != op.StartsWith('!');
    }

    Expr Primary()
    {
        var token = Next();
        if (token == "(") { var inner = Or(); Expect(")"); return inner; }
        if (token[0] is '\'' or '"') return _ => token[1..^1];
        if (token is "true" or "false") return _ => token == "true";
        if (token == "*") return row => string.Join(" ", row.Values.Select(Text));
        if (char.IsDigit(token[0]))
        {
            object literal = char.IsLetter(token[^1]) ? Span(token) : double.Parse(token, CultureInfo.InvariantCulture);
            return _ => literal;
        }
        if (Peek() != "(") return row => Column(row, token);
        var arguments = Arguments();
        if (arguments.Count != (token switch { "strcat" or "coalesce" => Math.Max(arguments.Count, 1), "iif" => 3, _ => 1 }))
            throw new KqlError($"Wrong number of arguments to '{token}'");
        var argument = arguments[0];
        return token switch
        {
            "ago" => row => argument(row) is TimeSpan span ? now - span : throw new KqlError("ago() expects a timespan"),
            "todouble" => row => Number(argument(row)),
            "toint" => row => Number(argument(row)) is double d ? Math.Truncate(d) : null,
            "tostring" => row => Text(argument(row)),
            "not" => row => argument(row) is bool b ? !b : null,
            "strcat" => row => string.Concat(arguments.Select(a => Text(a(row)))),
            "iif" => row => arguments[argument(row) is true ? 1 : 2](row),
            "coalesce" => row => arguments.Select(a => a(row)).FirstOrDefault(v => v is not (null or "")),
            _ => throw new KqlError($"Unknown function '{token}'")
        };
    }

    // "(a, b, ...)": a function's arguments or the list of in and !in.
    List<Expr> Arguments()
    {
        Expect("(");
        var list = new List<Expr>();
        while (Peek() != ")") { if (list.Count > 0) Expect(","); list.Add(Or()); }
        at++;
        return list;
    }

    // A column, or a property inside a dynamic column by "column.property".
    static object Column(Dictionary<string, object> row, string name)
    {
        var path = name.Split('.');
        if (!row.TryGetValue(path[0], out var value)) throw new KqlError($"Failed to resolve scalar expression named '{path[0]}'");
        foreach (var property in path.Skip(1)) value = Value((value as JsonObject)?[property]);
        return value;
    }

    // KQL's comparison: numbers and times by value (a string on the other side converted), anything else as text; null when either is null.
    static int? Compare(object a, object b)
    {
        if (a == null || b == null) return null;
        if (a is DateTime || b is DateTime) return Time(a)?.CompareTo(Time(b));
        if (a is double || b is double) return Number(a) is double x && Number(b) is double y ? x.CompareTo(y) : string.CompareOrdinal(Text(a), Text(b));
        return a is TimeSpan s && b is TimeSpan t ? s.CompareTo(t) : string.CompareOrdinal(Text(a), Text(b));
    }

    DateTime Time(string value) => value.StartsWith('-') ? now - Span(value[1..]) : Time((object)value).Value;

    static DateTime? Time(object value) => value is DateTime t ? t
        : DateTime.TryParse(Text(value), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var parsed) ? parsed : null;

    static TimeSpan Span(string value)
    {
        var m = Regex.Match(value, @"^(\d+(?:\.\d+)?)(d|days?|h|hours?|m|minutes?|s|seconds?|ms)$");
        if (!m.Success) throw new KqlError($"Not a timespan: '{value}'");
        var n = double.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
        return m.Groups[2].Value switch { "ms" => TimeSpan.FromMilliseconds(n), var u when u[0] == 'd' => TimeSpan.FromDays(n), var u when u[0] == 'h' => TimeSpan.FromHours(n),
            var u when u[0] == 'm' => TimeSpan.FromMinutes(n), _ => TimeSpan.FromSeconds(n) };
    }

    static object Number(object value) => value is double d ? d : value is bool b ? (b ? 1d : 0d)
        : double.TryParse(Text(value), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : null;

    static string Text(object value) => value switch
    {
        null => "",
        DateTime t => t.ToString("o", CultureInfo.InvariantCulture),
        double d => d.ToString(CultureInfo.InvariantCulture),
        bool b => b ? "true" : "false",
        JsonNode n => n.ToJsonString(),
        _ => value.ToString()
    };

    static object Value(JsonNode node) => node?.GetValueKind() switch
    {
        null or JsonValueKind.Null => null,
        JsonValueKind.String => (object)node.GetValue<string>(),
        JsonValueKind.Number => node.GetValue<double>(),
        JsonValueKind.True or JsonValueKind.False => node.GetValue<bool>(),
        _ => node
    };

    public static JsonNode Json(object value) => value switch
    {
        null => null,
        double d => JsonValue.Create(d),
        bool b => JsonValue.Create(b),
        _ => JsonValue.Create(Text(value))
    };

    public static string Type(object value) => value switch
    {
        DateTime => "datetime",
        double d => d % 1 == 0 ? "int" : "real",
        bool => "bool",
        JsonNode => "dynamic",
        _ => "string"
    };

    static List<string> Tokens(string text)
    {
        var tokens = new List<string>();
        var position = 0;
        foreach (Match m in Regex.Matches(text, @"\s*('[^']*'|""[^""]*""|\d+(?:\.\d+)?[a-z]*|==|!=|=~|!~|>=|<=|=|![a-z_]+|[<>(),|*]|[A-Za-z_][\w.]*)\s*"))
        {
            if (m.Index != position) break;
            tokens.Add(m.Groups[1].Value);
            position += m.Length;
        }
        if (position != text.Length) throw new KqlError($"Syntax error at position {position}: '{text[position..]}'");
        return tokens;
    }

    string Peek() => at < tokens.Count ? tokens[at] : null;

    string Next() => at < tokens.Count ? tokens[at++] : throw new KqlError("Unexpected end of query");

    void Expect(string token)
    {
        if (Next() != token) throw new KqlError($"Expected '{token}' at '{tokens[at - 1]}'");
    }
}
