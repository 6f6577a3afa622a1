// Part of the Azure AI Search stand-in: one search request evaluated on the stored documents of an index: the OData
// filter subset the callers send (eq ne lt le gt ge, and or not, search.in, search.ismatch), the Lucene query text
// (words, "phrases", prefixes*, /regular expressions/, field: scopes, AND OR NOT + -), select, orderby, top/skip, count
// and facets.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace Zenlatro.Stubs.AzureSearch;

public static class Search
{
    public static (int, JsonNode) Run(SearchIndex index, JsonObject body, string link)
    {
        string Text(string name) => body[name] == null ? null : body[name].ToString();
        Func<JsonObject, bool> filter, query;
        try
        {
            filter = string.IsNullOrWhiteSpace(Text("filter")) ? _ => true : new Filter(index, Text("filter")).Parse();
            var fields = Text("searchFields")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
            query = new Lucene(index, Text("search") ?? "*", fields, Text("searchMode") == "all").Parse();
        }
        catch (FormatException e)
        {
            return (400, new JsonObject { ["error"] = new JsonObject { ["code"] = "", ["message"] = "Invalid expression: " + e.Message } });
        }

        var matched = index.Documents.Values.Where(d => filter(d) && query(d)).ToList();
        foreach (var order in (Text("orderby") ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Reverse())
        {
            var words = order.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            var field = index.Field(words[0]);
            // A field the index lacks is skipped here, and sortable is not checked. The service
            // rejects such an orderby with 400.
            if (field == null) continue;
            var name = field["name"]!.GetValue<string>();
            var type = field["type"]!.GetValue<string>();
            Comparison<JsonObject> compare = (a, b) => Order(a[name], b[name], type);
            // List.Sort is not stable; OrderBy is, so earlier keys keep their order among equal later ones.
            matched = (words.Length > 1 && words[1].Equals("desc", StringComparison.OrdinalIgnoreCase)
                ? matched.OrderByDescending(d => d, Comparer<JsonObject>.Create(compare))
                : matched.OrderBy(d => d, Comparer<JsonObject>.Create(compare))).ToList();
        }

        var skip = int.TryParse(Text("skip"), out var s) ? s : 0;
        int? top = int.TryParse(Text("top"), out var t) ? t : null;
        // The service sends at most 1000 documents a response (50 without top) and the parameters of the next page
        // when the caller asked for more than one response holds.
        var size = Math.Min(top ?? 50, 1000);
        var select = Text("select")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        var names = select == null || select.Contains("*") ? index.Fields.Select(f => f["name"]!.GetValue<string>()) : select;
        var page = new JsonArray(matched.Skip(skip).Take(size).Select(d =>
        {
            // Every hit scores 1.0 in this stub, and without orderby hits come in stored order.
            // The service scores by relevance and sorts by score by default.
            var row = new JsonObject { ["@search.score"] = 1.0 };
            foreach (var n in names) row[n] = d[n]?.DeepClone();
            return (JsonNode)row;
        }).ToArray());

        var answer = new JsonObject();
        if (Text("count")?.ToLowerInvariant() == "true") answer["@odata.count"] = matched.Count;
        // "field,count:N": the field's N most frequent values among the matches, with their counts.
        if (body["facets"] is JsonArray facets)
            answer["@search.facets"] = new JsonObject(facets.Select(f => f.ToString().Split(',')).Select(f => KeyValuePair.Create(f[0], (JsonNode)new JsonArray(
                matched.SelectMany(d => d[f[0]] is JsonArray a ? a.Select(v => v?.ToString()) : [d[f[0]]?.ToString()]).Where(v => v != null)
                    .GroupBy(v => v).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
                    .Take(f.FirstOrDefault(o => o.StartsWith("count:")) is { } c ? int.Parse(c[6..]) : 10)
                    .Select(g => (JsonNode)new JsonObject { ["count"] = g.Count(), ["value"] = g.Key }).ToArray()))));
        answer["value"] = page;
        if (matched.Count > skip + size && (top == null || top > 1000))
        {
            var next = (JsonObject)body.DeepClone();
            next["skip"] = skip + size;
            next["top"] = top == null ? null : top - size;
            answer["@search.nextPageParameters"] = next;
            answer["@odata.nextLink"] = link;
        }
        return (200, answer);
    }

    /// <summary>A table column's value in the JSON form of the index field's type.</summary>
    public static JsonNode ToFieldValue(object value, string type)
    {
        if (value == null) return null;
        switch (type)
        {
            case "Edm.String":
                return value is DateTimeOffset d ? d.ToString("o") : value is DateTime dt ? dt.ToString("o") : Convert.ToString(value, CultureInfo.InvariantCulture);
            case "Edm.Boolean":
                return value is bool b ? b : bool.TryParse(value.ToString(), out var parsed) ? parsed : null;
            case "Edm.DateTimeOffset":
                return Date(value)?.ToString("o");
            case "Edm.Int32" or "Edm.Int64" or "Edm.Double":
                return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var number)
                    ? type == "Edm.Double" ? number : (long)number : null;
        }
        if (type.StartsWith("Collection(") && value is string text)
            return text.TrimStart().StartsWith("[") ? JsonNode.Parse(text) : new JsonArray(JsonValue.Create(text));
        return JsonValue.Create(Convert.ToString(value, CultureInfo.InvariantCulture));
    }

    static DateTimeOffset? Date(object value) => value switch
    {
        DateTimeOffset d => d,
        DateTime d => new DateTimeOffset(d.Kind == DateTimeKind.Unspecified ? DateTime.SpecifyKind(d, DateTimeKind.Utc) : d),
        _ => DateTimeOffset.TryParse(value?.ToString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var p) ? p : null,
    };

    /// <summary>Orders two values of a field's type; nulls first.</summary>
    internal static int Order(JsonNode a, object b, string type)
    {
        if (a == null || b == null) return (a == null ? 0 : 1) - (b == null ? 0 : 1);
        var bText = b is JsonNode node ? node.ToString() : Convert.ToString(b, CultureInfo.InvariantCulture);
        var aText = a.ToString();
        switch (type)
        {
            case "Edm.Boolean" when bool.TryParse(aText, out var x) && bool.TryParse(bText, out var y):
                return x.CompareTo(y);
            case "Edm.DateTimeOffset" when Date(aText) is { } x && Date(b is JsonNode ? bText : b) is { } y:
                return x.CompareTo(y);
            case "Edm.Int32" or "Edm.Int64" or "Edm.Double"
                when double.TryParse(aText, CultureInfo.InvariantCulture, out var x) && double.TryParse(bText, CultureInfo.InvariantCulture, out var y):
                return x.CompareTo(y);
        }
        return string.CompareOrdinal(aText, bText);
    }

    /// <summary>
    /// The words of a text as a field's analyzer makes them: the keyword analyzer keeps the whole value; the others
    /// split on the standard tokenizer's word breaks and lowercase (and fold accents where the custom analyzer says so).
    /// </summary>
    internal static List<string> Analyze(SearchIndex index, JsonObject field, string text)
    {
        var name = field["analyzer"]?.ToString() ?? field["searchAnalyzer"]?.ToString();
        var custom = index.Definition["analyzers"]?.AsArray().FirstOrDefault(a => a?["name"]?.ToString() == name);
        // A custom analyzer without tokenFilters still lowercases in this stub, where the service
        // applies only the listed filters. Every analyzer that is not keyword splits like the
        // standard one here, so built-in language analyzers do no stemming, unlike in the service.
        var filters = custom?["tokenFilters"]?.AsArray().Select(f => f.ToString()).ToList() ?? new List<string> { "lowercase" };
        var whole = name == "keyword" || custom?["tokenizer"]?.ToString() is "keyword" or "keyword_v2";
        if (filters.Contains("asciifolding"))
            text = new string(text.Normalize(NormalizationForm.FormD).Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray());
        if (filters.Contains("lowercase")) text = text.ToLowerInvariant();
        return whole ? [text] : Regex.Matches(text, @"[\p{L}\p{N}_]+(?:[.'][\p{L}\p{N}_]+)*").Select(m => m.Value).ToList();
    }
}

/// <summary>The Lucene query text (full syntax; the simple syntax the callers send is a part of it).</summary>
class Lucene(SearchIndex index, string text, string[] searchFields, bool all)
{
    int at;

    public Func<JsonObject, bool> Parse()
    {
        var node = Or(null);
        if (at < text.Length) throw new FormatException($"unexpected '{text[at..]}' in the query text");
        return node;
    }

    Func<JsonObject, bool> Or(string field)
    {
        var left = And(field);
        while (Peek() is { } next && next != ")" && (next is "OR" or "||" || (!all && next is not ("AND" or "&&"))))
        {
            if (next is "OR" or "||") Take();
            var l = left; var r = And(field);
            left = d => l(d) || r(d);
        }
        return left;
    }

    Func<JsonObject, bool> And(string field)
    {
        var left = Clause(field);
        while (Peek() is { } next && next != ")" && (next is "AND" or "&&" || (all && next is not ("OR" or "||"))))
        {
            if (next is "AND" or "&&") Take();
            var l = left; var r = Clause(field);
            left = d => l(d) && r(d);
        }
        return left;
    }

    Func<JsonObject, bool> Clause(string field)
    {
        var next = Peek();
        if (next is "NOT" or "!" or "-") { Take(); var inner = Clause(field); return d => !inner(d); }
        if (next == "+") Take();
        return Primary(field);
    }

    Func<JsonObject, bool> Primary(string field)
    {
        var token = Take() ?? throw new FormatException("the query text ends early");
        if (token == "(")
        {
            var inner = Or(field);
            if (Take() != ")") throw new FormatException("a '(' is not closed");
            return inner;
        }
        if (token.EndsWith(':') && token.Length > 1) return Primary(token[..^1].Trim('"'));
        if (token == "*") return _ => true;
        if (token.StartsWith('"'))
        {
            var phrase = token[1..^1];
            return d => Fields(field).Any(f => Values(d, f).Any(v => Contains(Search.Analyze(index, f, v), Search.Analyze(index, f, phrase))));
        }
        if (token.StartsWith('/') || token.Contains('*') || token.Contains('?'))
        {
            var pattern = token.StartsWith('/') ? token[1..^1] : string.Concat(token.Select(c => c == '*' ? ".*" : c == '?' ? "." : Regex.Escape(c.ToString())));
            return d => Fields(field).Any(f =>
            {
                var regex = new Regex("^(?:" + (Search.Analyze(index, f, "A").Contains("a") ? pattern.ToLowerInvariant() : pattern) + ")$");
                return Values(d, f).Any(v => Search.Analyze(index, f, v).Any(regex.IsMatch));
            });
        }
        return d => Fields(field).Any(f => Values(d, f).Any(v => Contains(Search.Analyze(index, f, v), Search.Analyze(index, f, token))));
    }

    static bool Contains(List<string> words, List<string> phrase) =>
        phrase.Count > 0 && Enumerable.Range(0, Math.Max(0, words.Count - phrase.Count + 1)).Any(i => words.Skip(i).Take(phrase.Count).SequenceEqual(phrase));

    // The fields a term looks in: the one it names, else searchFields, else every searchable string field.
    IEnumerable<JsonObject> Fields(string field) =>
        field != null ? [index.Field(field) ?? throw new FormatException($"unknown field '{field}'")]
        : searchFields != null ? searchFields.Select(index.Field).Where(f => f != null)
        : index.Fields.Where(f => f["searchable"]?.GetValue<bool>() != false && f["type"]!.ToString() is "Edm.String" or "Collection(Edm.String)");

    static IEnumerable<string> Values(JsonObject document, JsonObject field) =>
        document[field["name"]!.ToString()] switch { JsonArray a => a.Where(v => v != null).Select(v => v.ToString()), null => [], var v => [v.ToString()] };

    string Peek()
    {
        var keep = at;
        var token = Take();
        at = keep;
        return token;
    }

    // A token: ( ) + - ! && || "phrase" /regex/ field: or a word (backslash escapes the next character).
    string Take()
    {
        while (at < text.Length && char.IsWhiteSpace(text[at])) at++;
        if (at >= text.Length) return null;
        var c = text[at];
        if (c is '(' or ')' or '+' or '-' or '!') { at++; return c.ToString(); }
        if (text.Substring(at).StartsWith("&&") || text.Substring(at).StartsWith("||")) { at += 2; return text.Substring(at - 2, 2); }
        var word = new StringBuilder();
        if (c is '"' or '/')
        {
            word.Append(text[at++]);
            while (at < text.Length && text[at] != c)
            {
                // \" in a phrase and \/ in a regular expression stand for the character; other escapes of an expression stay.
                if (text[at] == '\\' && at + 1 < text.Length && (c == '"' || text[at + 1] == '/')) at++;
                word.Append(text[at++]);
            }
            if (at >= text.Length) throw new FormatException($"a {c} is not closed");
            word.Append(text[at++]);
            if (c == '"' && at < text.Length && text[at] == ':') { at++; word.Append(':'); }
            return word.ToString();
        }
        // A ~ or ^ is not read as an operator and stays in the word, which is then analyzed like
        // any other. The service reads fuzzy, proximity and boost suffixes in the full syntax.
        while (at < text.Length && !char.IsWhiteSpace(text[at]) && text[at] is not ('(' or ')'))
        {
            if (text[at] == '\\' && at + 1 < text.Length) { word.Append(text[at + 1]); at += 2; continue; }
            word.Append(text[at++]);
            if (word[^1] == ':') break;
        }
        return word.ToString();
    }
}

/// <summary>The OData $filter subset the callers send.</summary>
class Filter(SearchIndex index, string text)
{
    readonly List<string> tokens = Regex.Matches(text, @"\s*('(?:[^']|'')*'|[(),]|[^\s(),']+)").Select(m => m.Groups[1].Value).ToList();
    int at;

    public Func<JsonObject, bool> Parse()
    {
        var node = Or();
        if (at < tokens.Count) throw new FormatException($"unexpected '{tokens[at]}' in the filter");
        return node;
    }

    string Peek() => at < tokens.Count ? tokens[at] : null;

    string Take() => at < tokens.Count ? tokens[at++] : throw new FormatException("the filter ends early");

    void Expect(string token)
    {
        if (Take() != token) throw new FormatException($"'{token}' expected in the filter");
    }

    Func<JsonObject, bool> Or()
    {
        var left = And();
        while (Peek() == "or") { Take(); var l = left; var r = And(); left = d => l(d) || r(d); }
        return left;
    }

    Func<JsonObject, bool> And()
    {
        var left = Unary();
        while (Peek() == "and") { Take(); var l = left; var r = Unary(); left = d => l(d) && r(d); }
        return left;
    }

    Func<JsonObject, bool> Unary()
    {
        if (Peek() != "not") return Primary();
        Take();
        var inner = Unary();
        return d => !inner(d);
    }

    Func<JsonObject, bool> Primary()
    {
        var token = Take();
        switch (token)
        {
            case "(":
                var inner = Or();
                Expect(")");
                return inner;
            case "true": return _ => true;
            case "false": return _ => false;
            case "search.in":
            {
                var args = Arguments();
                var field = index.Field(args[0]) ?? throw new FormatException($"unknown field '{args[0]}'");
                var values = Literal(args[1]).ToString().Split((args.Count > 2 ? Literal(args[2]).ToString() : " ,").ToCharArray(), StringSplitOptions.RemoveEmptyEntries);
                return d => d[field["name"]!.ToString()] is { } v && values.Contains(v.ToString());
            }
            case "search.ismatch" or "search.ismatchscoring":
            {
                var args = Arguments().Select(a => Literal(a).ToString()).ToList();
                var fields = args.Count > 1 ? args[1].Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries) : null;
                return new Lucene(index, args[0], fields, args.Count > 3 && args[3] == "all").Parse();
            }
        }
        var op = Take();
        var literal = Literal(Take());
        // Any/all lambdas and geo functions fail to parse here and give 400, and the filterable
        // attribute is not checked. The service accepts those functions and rejects filters on
        // fields that are not filterable.
        var f = index.Field(token) ?? throw new FormatException($"unknown field '{token}'");
        var name = f["name"]!.ToString();
        var type = f["type"]!.ToString();
        return op switch
        {
            "eq" => d => literal == null ? d[name] == null : d[name] != null && Search.Order(d[name], literal, type) == 0,
            "ne" => d => literal == null ? d[name] != null : d[name] == null || Search.Order(d[name], literal, type) != 0,
            "lt" => d => d[name] != null && literal != null && Search.Order(d[name], literal, type) < 0,
            "le" => d => d[name] != null && literal != null && Search.Order(d[name], literal, type) <= 0,
            "gt" => d => d[name] != null && literal != null && Search.Order(d[name], literal, type) > 0,
            "ge" => d => d[name] != null && literal != null && Search.Order(d[name], literal, type) >= 0,
            _ => throw new FormatException($"unknown operator '{op}'"),
        };
    }

    List<string> Arguments()
    {
        Expect("(");
        var args = new List<string> { Take() };
        while (Peek() == ",") { Take(); args.Add(Take()); }
        Expect(")");
        return args;
    }

    static object Literal(string token) =>
        token == "null" ? null
        : token.StartsWith('\'') ? token[1..^1].Replace("''", "'")
        : token is "true" or "false" ? bool.Parse(token)
        : token;
}
