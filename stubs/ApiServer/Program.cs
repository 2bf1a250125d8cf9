// STAND-IN for the vendor's web service, which can't be had here. QuaroVex.Core's QuaroVexApi and
// LoginService call it under /api/ (POST, JSON bodies), and the Patcher and SelfUpdater read
// /downloads/Update.json. It answers from its own state:
// - sign-in stand-in: accounts from data/accounts.json; a right name and password give a new token,
//   a wrong one a failure with a message;
// - the catalogue from data/programs.json, its download addresses pointing at this server;
// - choices saved per user and computer, counters summed per user and program (in memory);
// - /downloads/Update.json (data/Update.json) and the files it names, from the setup stand-in's
//   build folder (setting Downloads);
// - subscription (billing) stand-in: every computer is unpaid, so /api/subscription answers null,
//   unless a test's own call to POST /stub/activate sets that computer active.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var app = WebApplication.CreateBuilder(args).Build();
var root = app.Environment.ContentRootPath;
var downloads = app.Configuration["Downloads"] ?? Path.Combine(root, "..", "Installer", "bin", "Debug", "net48");
string Read(string file, HttpRequest request) =>
    File.ReadAllText(Path.Combine(root, "data", file)).Replace("{server}", $"{request.Scheme}://{request.Host}");

var accounts = JsonNode.Parse(File.ReadAllText(Path.Combine(root, "data", "accounts.json")))!.AsArray();
var sessions = new ConcurrentDictionary<string, JsonNode>();
var activeComputers = new ConcurrentDictionary<string, bool>();
var choices = new ConcurrentDictionary<string, ConcurrentDictionary<int, bool>>();
var counters = new ConcurrentDictionary<(int User, int Program), int>();

JsonNode? UserOf(Call call) => call.Token != null && sessions.TryGetValue(call.Token, out var user) ? user : null;
int IdOf(JsonNode user) => (int)user["id"]!;
JsonArray Catalogue(HttpRequest request) => JsonNode.Parse(Read("programs.json", request))!.AsArray();

app.MapPost("/api/login", (Call call) =>
{
    var account = accounts.FirstOrDefault(a => string.Equals((string?)a!["username"], call.Username, StringComparison.OrdinalIgnoreCase)
                                               && (string?)a!["password"] == call.Password);
    if (account == null)
        return Results.Json(new { success = false, msg = "The username or password you entered is incorrect." });

    var token = Guid.NewGuid().ToString("N");
    var user = new JsonObject
    {
        ["id"] = IdOf(account), ["username"] = (string?)account["username"], ["email"] = (string?)account["email"],
        ["token"] = token, ["meta"] = account["meta"]!.DeepClone()
    };
    sessions[token] = user;
    return Results.Json(new { success = true, user });
});

app.MapPost("/api/subscription", (Call call) =>
    UserOf(call) is { } user && call.HardwareId != null && activeComputers.ContainsKey(call.HardwareId)
        ? Results.Json(new { user })
        : Results.Json<object?>(null));

app.MapPost("/api/programs", (Call call, HttpRequest request) =>
    UserOf(call) == null ? Results.Unauthorized() : Results.Json(Catalogue(request)));

app.MapPost("/api/programs/user", (Call call, HttpRequest request) =>
{
    if (UserOf(call) is not { } user) return Results.Unauthorized();
    if (!choices.TryGetValue($"{IdOf(user)}|{call.HardwareId}", out var chosen)) return Results.Json<object?>(null);

    var programs = Catalogue(request).Where(p => chosen.ContainsKey((int)p!["id"]!)).Select(p => p!.DeepClone()).ToList();
    programs.ForEach(p => p["shouldUpdate"] = chosen[(int)p["id"]!]);
    return Results.Json(new { success = true, programs });
});

app.MapPost("/api/programs/update", (Call call, HttpRequest request) =>
{
    if (UserOf(call) is not { } user) return Results.Unauthorized();
    if (Catalogue(request).All(p => (int)p!["id"]! != call.ProgramId))
        return Results.Json(new { success = false, msg = $"No program has the id {call.ProgramId}." });

    choices.GetOrAdd($"{IdOf(user)}|{call.HardwareId}", _ => new())[call.ProgramId] = call.ShouldUpdate;
    return Results.Json(new { success = true });
});

app.MapPost("/api/counter", (Call call) =>
{
    if (UserOf(call) is not { } user) return Results.Unauthorized();
    foreach (var id in call.Ids ?? []) counters.AddOrUpdate((IdOf(user), id), 1, (_, count) => count + 1);
    return Results.Json(new { success = true });
});

app.MapPost("/api/counter/user", (Call call, HttpRequest request) =>
{
    if (UserOf(call) is not { } user || IdOf(user) != call.UserId) return Results.Unauthorized();
    var names = Catalogue(request).ToDictionary(p => (int)p!["id"]!, p => (string?)p!["name"]);
    return Results.Json(counters.Where(c => c.Key.User == call.UserId).OrderByDescending(c => c.Value)
        .Select(c => new { name = names.GetValueOrDefault(c.Key.Program), counter = c.Value }));
});

app.MapPost("/stub/activate", (Call call) =>
{
    activeComputers[call.HardwareId!] = true;
    return Results.Ok();
});

app.MapGet("/downloads/Update.json", (HttpRequest request) => Results.Text(Read("Update.json", request), "application/json"));
app.MapGet("/downloads/{file}", (string file) =>
{
    var path = Path.Combine(downloads, Path.GetFileName(file));
    return File.Exists(path) ? Results.File(Path.GetFullPath(path), "application/octet-stream") : Results.NotFound();
});

app.Run();

internal record Call(string? Token, string? HardwareId, string? Username, string? Password, int ProgramId, bool ShouldUpdate,
    int[]? Ids, int UserId);
