// Stand-in for the online budget planner's web service: ASP.NET Core on https://localhost:443
// (loopback only) with the self-signed certificate that make-cert.sh makes, serving the endpoints
// that DaltetecOnlineConnection calls from a JSON data file.
//
// Usage: Planner <data.json>
// The data file holds "users" (name, password), "school" (the default school) and "children"
// (its child schools), each school with its "Entries", and "budget" (the default budget).
// An optional "busy" count makes the first that many puts answer like a busy service, with
// {"dataset": {"WAIT_SIGNAL": true}}, and keep nothing; later puts are handled as usual.
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(args[0]));
var schools = new[] { data["school"] }.Concat(data["children"]?.AsArray() ?? []).ToList();
var tokens = new ConcurrentDictionary<string, bool>();
var kept = new ConcurrentDictionary<string, JsonArray>();
var busy = (int?)data["busy"] ?? 0;

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, 443, listen => listen.UseHttps(
    X509Certificate2.CreateFromPemFile(Path.Combine(AppContext.BaseDirectory, "localhost.crt"), Path.Combine(AppContext.BaseDirectory, "localhost.key")))));
var app = builder.Build();

app.MapPost("/request-api-token", async (HttpRequest request) =>
{
    var login = JsonNode.Parse((await request.ReadFormAsync())["data"].ToString());
    var known = data["users"].AsArray().Any(u => (string)u["name"] == (string)login["username"] && (string)u["password"] == (string)login["password"]);
    if (!known) return Results.StatusCode(401);
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = true;
    return Results.Text(new JsonObject { ["dataset"] = new JsonObject { ["jwt"] = token } }.ToJsonString(), "application/json");
});

var api = app.MapGroup("/api/v1").AddEndpointFilter(async (context, next) =>
    tokens.ContainsKey(context.HttpContext.Request.Headers["X-jwt"].ToString()) ? await next(context) : Results.StatusCode(401));

IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");
JsonNode Without(JsonNode school, string key)
{
    var copy = school.DeepClone().AsObject();
    copy.Remove(key);
    return copy;
}

// Each school's entries, with only the points inside the budget's financial year.
IResult Report(IEnumerable<JsonNode> from, int year)
{
    var period = data["budget"]["financial_year_periods"][year];
    var entries = new JsonArray();
    foreach (var entry in from.SelectMany(s => s["Entries"]?.AsArray() ?? []))
    {
        var copy = entry.DeepClone();
        var points = copy["Points"].AsArray().Where(p => (int)p["Timestamp"] >= (int)period[0] && (int)p["Timestamp"] <= (int)period[1]).Select(p => p.DeepClone());
        copy["Points"] = new JsonArray(points.ToArray());
        entries.Add(copy);
    }
    return Json(new JsonObject { ["dataset"] = entries });
}

api.MapGet("/ping", () => Json(new JsonObject { ["status"] = "ok" }));
api.MapGet("/school/get", () => Json(new JsonObject { ["dataset"] = new JsonArray(schools.Select(s => Without(s, "Entries")).ToArray()) }));
api.MapGet("/budget/default/get", () => Json(new JsonObject { ["dataset"] = new JsonArray(data["budget"].DeepClone()) }));
api.MapGet("/report/cost_centre/get/{year:int?}", (int? year) => Report(schools.Take(1), year ?? 0));
api.MapGet("/multi/report/cost_centre/get/{year:int?}", (int? year) => Report(schools, year ?? 0));

// Keeps the rows that arrive for the target school and says what it kept, or names the rows that
// lack their code.
var kinds = new Dictionary<string, (string Label, string Key)>
{
    ["budget-codes"] = ("budget codes", "code"),
    ["unmappable-codes"] = ("unmappable codes", "code"),
    ["cost-centres"] = ("cost centres", "code"),
    ["budget-monitor"] = ("budget monitor rows", "budget_code"),
};
foreach (var (kind, (label, key)) in kinds)
{
    api.MapPost($"/{kind}/put", async (HttpRequest request) =>
    {
        if (Interlocked.Decrement(ref busy) >= 0) return Json(new JsonObject { ["dataset"] = new JsonObject { ["WAIT_SIGNAL"] = true } });
        var form = await request.ReadFormAsync();
        var rows = JsonNode.Parse(form["data"].ToString())["dataset"]?.AsArray() ?? [];
        var target = form.ContainsKey("options") ? (string)JsonNode.Parse(form["options"].ToString())?["target_school_id"] : null;
        var school = target == null ? schools[0] : schools.FirstOrDefault(s => s["Id"].ToString() == target);
        if (school == null) return Json(new JsonObject { ["errors"] = new JsonArray($"No school {target}") });

        var errors = rows.Select((row, i) => string.IsNullOrEmpty((string)row[key]) ? $"Row {i + 1} has no {key}" : null).Where(e => e != null).ToArray();
        if (errors.Length > 0) return Json(new JsonObject { ["errors"] = new JsonArray(errors.Select(e => (JsonNode)e).ToArray()) });

        kept[kind + "/" + school["Id"]] = (JsonArray)rows.DeepClone();
        return Json(new JsonObject { ["info"] = new JsonArray($"{rows.Count} {label} saved for {school["Name"]}") });
    });
}

app.Run();
