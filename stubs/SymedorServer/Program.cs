// Stand-in for the Symedor platform: it plays the account server, the API server and the plug-in
// hub on one port, so that the Rhino plug-in can sign in, move files and take commands without the
// real platform. It serves exactly what the plug-in calls, plus the web page's side under /web.
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Platform.Hubs.Models;
using SymedorServer;

var builder = WebApplication.CreateBuilder(new WebApplicationOptions
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory
});
builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = null);
builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = long.MaxValue);

var settings = builder.Configuration.GetSection("Symedor").Get<ServerSettings>() ?? new ServerSettings();
var users = UserRecord.Load(Path.Combine(AppContext.BaseDirectory, settings.UsersFile));
var dataFolder = Path.Combine(AppContext.BaseDirectory, settings.DataFolder);
var tempFolder = string.IsNullOrEmpty(settings.TempFolder)
    ? Directory.CreateTempSubdirectory("symedor-server-").FullName
    : Directory.CreateDirectory(settings.TempFolder).FullName;
var tokens = new TokenStore(settings);
var registry = new PluginRegistry();

builder.Services.AddSingleton(registry);
builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = ConnectionData.MaximumReceiveMessageSize)
    .AddNewtonsoftJsonProtocol(o =>
    {
        o.PayloadSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
        o.PayloadSerializerSettings.Converters.Add(new StringEnumConverter());
        o.PayloadSerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
    });

var app = builder.Build();

// Every call is printed; everything under /api except the token endpoint needs a bearer token that
// this server issued (header, or access_token in the query as SignalR WebSockets send it).
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path;
    Console.WriteLine($"{DateTime.Now:HH:mm:ss} {ctx.Request.Method} {path}");
    if (path.StartsWithSegments("/api") && !path.StartsWithSegments("/api/auth/token"))
    {
        string header = ctx.Request.Headers.Authorization;
        var token = header is not null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
            ? header.Substring(7).Trim()
            : (string)ctx.Request.Query["access_token"];
        var user = tokens.FindAccess(token);
        if (user is null)
        {
            Console.WriteLine("  401: missing, unknown or expired bearer token");
            ctx.Response.StatusCode = StatusCodes.Status401Unauthorized;
            await ctx.Response.WriteAsJsonAsync(new { error = "invalid_token" });
            return;
        }
        ctx.Items["user"] = user;
    }
    await next();
});

static UserRecord CurrentUser(HttpContext ctx) => (UserRecord)ctx.Items["user"];

static IResult Error(int status, string error, string description = null) => description is null
    ? Results.Json(new { error }, statusCode: status)
    : Results.Json(new { error, error_description = description }, statusCode: status);

// Account: password grant as form fields, refresh grant as headers.
app.MapPost("/api/auth/token", async (HttpContext ctx) =>
{
    var form = ctx.Request.HasFormContentType ? await ctx.Request.ReadFormAsync() : null;
    string grant = ctx.Request.Headers["grant_type"];
    if (string.IsNullOrEmpty(grant))
        grant = form?["grant_type"];

    if (grant == "password")
    {
        string email = form?["username"], password = form?["password"];
        Console.WriteLine($"  password grant for {email}");
        var user = users.FirstOrDefault(u => string.Equals(u.Email, email, StringComparison.OrdinalIgnoreCase));
        if (user is null || user.Password != password)
            return Error(400, "invalid_grant", "The user name or password is incorrect.");
        return Results.Json(tokens.Issue(user));
    }

    if (grant == "refresh_token")
    {
        var user = tokens.TakeRefresh(ctx.Request.Headers["refresh_token"]);
        Console.WriteLine($"  refresh grant: {(user is null ? "refused" : user.Email)}");
        if (user is null)
            return Error(400, "invalid_grant", "The refresh token is unknown or expired.");
        return Results.Json(tokens.Issue(user));
    }

    return Error(400, "unsupported_grant_type", $"Grant type '{grant}' is not supported.");
});

app.MapGet("/api/user/info", (HttpContext ctx) =>
{
    var user = CurrentUser(ctx);
    return Results.Json(new { id = user.Id, firstName = user.FirstName });
});

app.MapGet("/api/companies", (HttpContext ctx) => Results.Json(CurrentUser(ctx).Companies ?? new()));

// API: temporary files, kept under a stored name in the temporary folder.
app.MapPost("/api/common/upload", async (HttpContext ctx) =>
{
    if (!ctx.Request.HasFormContentType)
        return Error(400, "A multipart form is expected.");
    var form = await ctx.Request.ReadFormAsync();
    var names = new List<string>();
    foreach (var file in form.Files)
    {
        var stored = Guid.NewGuid().ToString("N") + Path.GetExtension(Path.GetFileName(file.FileName));
        await using (var target = File.Create(Path.Combine(tempFolder, stored)))
            await file.CopyToAsync(target);
        Console.WriteLine($"  stored {file.Name} ({file.FileName}, {file.Length} bytes) as {stored}");
        names.Add(stored);
    }
    return Results.Json(names);
});

app.MapGet("/api/common/temp/{name}", (string name) =>
{
    var path = Path.Combine(tempFolder, name);
    if (name != Path.GetFileName(name) || !File.Exists(path))
        return Error(404, $"No temporary file '{name}'.");
    return Results.File(path, "application/octet-stream", name);
});

// A stored export model is the file Data/{companyId}_{projectId}_{optionId}.json.
app.MapGet("/api/company/{companyId}/modular/projects/{projectId}/options/{optionId}/revitExport",
    (long companyId, string projectId, string optionId) =>
    {
        var name = $"{companyId}_{projectId}_{optionId}.json";
        var path = Path.Combine(dataFolder, name);
        if (name != Path.GetFileName(name) || !File.Exists(path))
            return Error(404, $"No Revit export model for company {companyId}, project {projectId}, option {optionId}.");
        return Results.Text(File.ReadAllText(path), "application/json");
    });

app.MapHub<PluginHub>("/api/plugins");

// The web page's side: each call goes to the registered plug-in.
var web = app.MapGroup("/web");

web.MapPost("/ReceiveMessage", async (DataMessage message, IHubContext<PluginHub> hub) =>
{
    Console.WriteLine("  web ReceiveMessage " + JsonConvert.SerializeObject(message));
    var plugin = registry.Plugin;
    if (plugin is null)
        return NoPlugin();

    var waiter = registry.ExpectResult();
    await hub.Clients.Client(plugin.ConnectionId).SendAsync("ReceiveMessage", message);
    await Task.WhenAny(waiter.Task, Task.Delay(TimeSpan.FromSeconds(settings.WebWaitSeconds)));
    waiter.TrySetCanceled();
    if (!waiter.Task.IsCompletedSuccessfully)
        return Error(504, $"The plug-in sent no CommandResult within {settings.WebWaitSeconds} s.");
    return Results.Text(waiter.Task.Result ?? "", "application/json");
});

web.MapPost("/ConnectWeb", (ConnectionData? data, IHubContext<PluginHub> hub) => SendToPlugin(hub, "ConnectWeb", data));

web.MapPost("/Disconnect", (ConnectionData data, IHubContext<PluginHub> hub) => SendToPlugin(hub, "Disconnect", data));

web.MapPost("/ReceiveMessageFromUser", (UserMessage body, IHubContext<PluginHub> hub) =>
    SendToPlugin(hub, "ReceiveMessageFromUser", body.User, body.Message));

async Task<IResult> SendToPlugin(IHubContext<PluginHub> hub, string method, params object[] arguments)
{
    Console.WriteLine($"  web {method} " + JsonConvert.SerializeObject(arguments));
    var plugin = registry.Plugin;
    if (plugin is null)
        return NoPlugin();
    await hub.Clients.Client(plugin.ConnectionId).SendCoreAsync(method, arguments);
    return Results.Json(new ResponseMessage { Code = ResultCode.Ok.ToString(), Message = $"{method} sent to {plugin.ConnectionId}" });
}

static IResult NoPlugin() => Error(404, "No plug-in is registered.");

// A temporary folder made for this run goes away with it.
if (string.IsNullOrEmpty(settings.TempFolder))
    app.Lifetime.ApplicationStopped.Register(() => Directory.Delete(tempFolder, true));

Console.WriteLine($"Users: {users.Count}; data folder: {dataFolder}; temporary folder: {tempFolder}");
app.Run();

record UserMessage(string User, string Message);
