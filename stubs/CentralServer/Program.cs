// The stand-in for the company's central server: the agent's calls under api/agent/, on
// loopback, with its state in memory. central.json beside it holds the enrolment codes with
// their seats (and which user is the tenant's admin), the tenant's policy and the days already in
// the company's package.
using System.Collections.Concurrent;
using System.Text.Json.Nodes;

var central = JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "central.json")))!;
var codes = central["codes"]!.AsObject();
var locked = central["lockedDays"]!.AsArray().Select(d => (string)d!).ToHashSet();
// It stands for the licence authority too: never licensed, and no trial still running.
var policy = central["policy"]!.AsObject();
policy["licensed"] = false;
policy.Remove("trialUntil");

var devices = new ConcurrentDictionary<string, JsonNode>();
var days = new ConcurrentDictionary<(string Token, string Day), JsonNode?>();
var proposals = new ConcurrentQueue<JsonNode?>();

var app = WebApplication.CreateBuilder(args).Build();

string? Device(HttpRequest request) =>
    request.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ") && devices.ContainsKey(h[7..]) ? h[7..] : null;

app.MapPost("api/agent/enroll", (JsonObject body) =>
{
    lock (codes)
    {
        if (codes[(string?)body["code"] ?? ""] is not JsonObject code) return Results.NotFound();
        if ((int)code["seats"]! <= 0) return Results.Conflict();
        code["seats"] = (int)code["seats"]! - 1;
        var token = Guid.NewGuid().ToString("N");
        devices[token] = code;
        return Results.Json(new { device_token = token, tenant = (string?)code["tenant"], user = (string?)code["user"] });
    }
});

// The policy carries the locked days and whether the device's user is the admin; the projects are
// left out while the version the agent sent is still current.
app.MapGet("api/agent/policy", (HttpRequest request, int projectsVersion = 0) =>
{
    if (Device(request) is not { } token) return Results.Unauthorized();
    var answer = policy.DeepClone().AsObject();
    answer["lockedDays"] = new JsonArray(locked.Select(d => (JsonNode?)d).ToArray());
    answer["admin"] = (bool?)devices[token]["admin"] ?? false;
    if (projectsVersion >= (int)policy["projectsVersion"]!) answer.Remove("projects");
    return Results.Json(answer);
});

app.MapPut("api/agent/days/{day}", (string day, HttpRequest request, JsonNode upload) =>
{
    if (Device(request) is not { } token) return Results.Unauthorized();
    if (locked.Contains(day)) return Results.Conflict();
    days[(token, day)] = upload;
    return Results.NoContent();
});

// Every tenant here is unlicensed, and support for an unlicensed tenant is refused.
app.MapPost("api/agent/support", (HttpRequest request) =>
    Device(request) is null ? Results.Unauthorized() : Results.StatusCode(StatusCodes.Status403Forbidden));

app.MapPost("api/agent/screenshare", (HttpRequest request) =>
    Device(request) is null ? Results.Unauthorized() : Results.NoContent());

app.MapPost("api/agent/extra-work", (HttpRequest request, JsonNode proposal) =>
{
    if (Device(request) is null) return Results.Unauthorized();
    proposals.Enqueue(proposal);
    return Results.Json(new { proposed = true });
});

app.MapPost("api/agent/portal", (HttpRequest request) =>
    Device(request) is not { } token ? Results.Unauthorized()
        : (bool?)devices[token]["admin"] != true ? Results.StatusCode(StatusCodes.Status403Forbidden)
        : Results.Content($"<!doctype html><title>Portal</title><h1>{System.Net.WebUtility.HtmlEncode((string?)devices[token]["tenant"])}</h1>", "text/html"));

app.Run();
