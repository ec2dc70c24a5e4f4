// Stand-in for the Symedor platform: the plug-in hub, the bearer tokens this server issues and the
// test users it signs in. The hub payloads are the platform's models of Platform.Hubs.Models.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR;
using Newtonsoft.Json;
using Platform.Hubs.Models;

namespace SymedorServer;

/// <summary>
/// The "Symedor" section of the configuration; lifetimes and waits in seconds, folders relative to
/// the program (an empty TempFolder makes a new folder under the system's temporary folder).
/// </summary>
public sealed class ServerSettings
{
    public int AccessTokenLifetimeSeconds { get; set; } = 3600;
    public int RefreshTokenLifetimeSeconds { get; set; } = 86400;
    public int WebWaitSeconds { get; set; } = 60;
    public string UsersFile { get; set; } = "users.json";
    public string DataFolder { get; set; } = "Data";
    public string TempFolder { get; set; } = "";
}

public sealed class CompanyRecord
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Email { get; set; }
    public bool HasLogo { get; set; }
}

public sealed class UserRecord
{
    public string Email { get; set; }
    public string Password { get; set; }
    public string Id { get; set; }
    public string FirstName { get; set; }
    public List<CompanyRecord> Companies { get; set; }

    public static List<UserRecord> Load(string path) =>
        System.Text.Json.JsonSerializer.Deserialize<List<UserRecord>>(File.ReadAllText(path),
            new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
}

/// <summary>
/// Random opaque tokens kept in memory with their expiry. A refresh token is used once: refreshing
/// takes it out and issues a new pair.
/// </summary>
public sealed class TokenStore(ServerSettings settings)
{
    readonly ConcurrentDictionary<string, (UserRecord User, DateTime Expires)> _access = new();
    readonly ConcurrentDictionary<string, (UserRecord User, DateTime Expires)> _refresh = new();

    public object Issue(UserRecord user)
    {
        var access = NewToken();
        var refresh = NewToken();
        _access[access] = (user, DateTime.UtcNow.AddSeconds(settings.AccessTokenLifetimeSeconds));
        _refresh[refresh] = (user, DateTime.UtcNow.AddSeconds(settings.RefreshTokenLifetimeSeconds));
        return new
        {
            access_token = access,
            token_type = "Bearer",
            expires_in = settings.AccessTokenLifetimeSeconds,
            refresh_token = refresh,
            refresh_expires_in = settings.RefreshTokenLifetimeSeconds
        };
    }

    public UserRecord FindAccess(string token)
    {
        if (string.IsNullOrEmpty(token) || !_access.TryGetValue(token, out var entry))
            return null;
        if (entry.Expires > DateTime.UtcNow)
            return entry.User;
        _access.TryRemove(token, out _);
        return null;
    }

    public UserRecord TakeRefresh(string token)
    {
        if (string.IsNullOrEmpty(token) || !_refresh.TryRemove(token, out var entry))
            return null;
        return entry.Expires > DateTime.UtcNow ? entry.User : null;
    }

    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
}

/// <summary>
/// The registered plug-in connection and the web calls waiting for its next CommandResult, oldest
/// first.
/// </summary>
public sealed class PluginRegistry
{
    readonly object _lock = new();
    readonly ConcurrentQueue<TaskCompletionSource<string>> _waiting = new();
    ConnectionData _plugin;

    public ConnectionData Plugin
    {
        get
        {
            lock (_lock)
                return _plugin;
        }
    }

    public void Register(ConnectionData data)
    {
        lock (_lock)
            _plugin = data;
    }

    public bool IsRegistered(string connectionId) => Plugin?.ConnectionId == connectionId;

    public void Remove(string connectionId)
    {
        lock (_lock)
        {
            if (_plugin?.ConnectionId != connectionId)
                return;
            _plugin = null;
        }
        while (_waiting.TryDequeue(out var waiter))
            waiter.TrySetCanceled();
    }

    public TaskCompletionSource<string> ExpectResult()
    {
        var waiter = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        _waiting.Enqueue(waiter);
        return waiter;
    }

    /// <summary>Hands a CommandResult to the oldest web call still waiting; false when none waits.</summary>
    public bool CompleteResult(string data)
    {
        while (_waiting.TryDequeue(out var waiter))
        {
            if (waiter.TrySetResult(data))
                return true;
        }
        return false;
    }
}

/// <summary>
/// The hub at api/plugins, reached only with a bearer token this server issued (checked before the
/// hub by the middleware in Program.cs).
/// </summary>
public sealed class PluginHub(PluginRegistry registry) : Hub
{
    UserRecord User => Context.GetHttpContext()?.Items["user"] as UserRecord;

    void Print(string method, object payload) =>
        Console.WriteLine($"{DateTime.Now:HH:mm:ss} hub {method} from {Context.ConnectionId} ({User?.Email}): "
            + JsonConvert.SerializeObject(payload));

    public override Task OnConnectedAsync()
    {
        Print("connected", null);
        return base.OnConnectedAsync();
    }

    public override Task OnDisconnectedAsync(Exception exception)
    {
        Print("disconnected", exception?.Message);
        registry.Remove(Context.ConnectionId);
        return base.OnDisconnectedAsync(exception);
    }

    public string Echo(string name, string message)
    {
        Print(nameof(Echo), new[] { name, message });
        return $"{name}: {message}";
    }

    public ResponseMessage Register(ConnectionData data)
    {
        Print(nameof(Register), data);
        data ??= new ConnectionData();
        data.ConnectionId = Context.ConnectionId;
        registry.Register(data);
        return new ResponseMessage { Code = ResultCode.Ok.ToString(), Message = Context.ConnectionId };
    }

    public ResponseMessage PluginSendMessage(DataMessage message)
    {
        Print(nameof(PluginSendMessage), message);
        if (!registry.IsRegistered(Context.ConnectionId))
            return new ResponseMessage { Code = ResultCode.Bad.ToString(), Message = ResponseMessage.ShallReregister };

        if (message?.Command.IsThisType(CommandType.CommandResult) == true && !registry.CompleteResult(message.Data))
            Console.WriteLine("  no web call is waiting for this CommandResult");
        return new ResponseMessage { Code = ResultCode.Ok.ToString(), Message = "Message is handed to the web side" };
    }

    public ResponseMessage ConnectWeb(ResponseMessage message)
    {
        Print(nameof(ConnectWeb), message);
        return new ResponseMessage { Code = ResultCode.Ok.ToString(), Message = "ConnectWeb acknowledged" };
    }
}
