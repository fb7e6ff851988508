// Stand-in for the Gallerel cloud (sign-in and the container HEAD), for tests and local runs; not the real service.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.Create(args);
var users = JsonNode.Parse(File.ReadAllText(app.Configuration["users"])).AsArray();
var tokens = new ConcurrentDictionary<string, JsonNode>();

JsonNode Find(string name) => users.FirstOrDefault(u => (string)u["username"] == name);
JsonNode Caller(HttpRequest req) => tokens.GetValueOrDefault(req.Headers["X-Auth-Token"].ToString());

IResult Access(JsonNode user)
{
    var token = Guid.NewGuid().ToString("N");
    tokens[token] = user;
    var role = (bool)user["admin"] ? "identity:user-admin" : "identity:default";
    return Results.Json(new { access = new { token = new { id = token },
        user = new { id = (string)user["id"], name = (string)user["username"], roles = new[] { new { name = role } } } } });
}

app.MapPost("/v2.0/tokens", (JsonObject body, HttpRequest req) =>
{
    var auth = body["auth"];
    if (auth["impersonation"] is JsonNode imp)
        return Caller(req) == null ? Results.Unauthorized()
            : Find((string)imp["username"]) is JsonNode found ? Access(found) : Results.NotFound();
    var creds = auth["passwordCredentials"];
    var user = Find((string)creds["username"]);
    return user?["password"] != null && (string)user["password"] == (string)creds["password"] ? Access(user) : Results.Unauthorized();
});

app.MapGet("/v2.0/users/{id}/admins", (string id, HttpRequest req) =>
{
    if (Caller(req) == null)
        return Results.Unauthorized();
    var account = (int?)users.FirstOrDefault(u => (string)u["id"] == id)?["account"];
    return Results.Json(new { users = users.Where(u => (int)u["account"] == account && (bool)u["admin"])
        .Select(u => new { id = (string)u["id"], username = (string)u["username"] }) });
});

app.MapMethods("/v1/{account}/{container}", ["HEAD"], (int account, string container, HttpContext ctx) =>
{
    if ((int?)Caller(ctx.Request)?["account"] != account)
        return Results.Unauthorized();
    var dir = new DirectoryInfo(Path.Combine(app.Configuration["data"], account.ToString(), container));
    if (!dir.Exists)
        return Results.NotFound();
    var files = dir.GetFiles("*", SearchOption.AllDirectories);
    ctx.Response.Headers["X-Container-Object-Count"] = files.Length.ToString();
    ctx.Response.Headers["X-Container-Bytes-Used"] = files.Sum(f => f.Length).ToString();
    return Results.NoContent();
});

app.Run();
