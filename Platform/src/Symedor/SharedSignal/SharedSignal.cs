/*
 * Keeps one SignalR hub connection from the Rhino side to the server's api/plugins endpoint.
 * ConnectToHub builds and starts the connection with a token from APIHelper, wires the message
 * handlers, registers this side as a Rhino connection, and starts a ping loop that sends Echo
 * every five minutes. When a ping fails, ReConnecting replays the arguments saved by the last
 * ConnectToHub call. Each incoming ReceiveMessage command goes through
 * SharedRhinoInterop.CommandProcessor, and its outcome is returned as a CommandResult through
 * SendMessage. Connection is shared state: it is replaced by ConnectWeb events and cleared by
 * Disconnect events or the static Disconnect.
 */
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Models.Architecture.Common;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Platform.Hubs.Models;
using Symedor.Shared;
using Symedor.SharedRhino;
using System.Diagnostics;
using System.Net;
using Helper = Symedor.Shared.Helper;

namespace Symedor.SharedSignal;

/// <summary>
/// Bundles the ConnectToHub arguments so ReConnecting can repeat the same call later.
/// </summary>
public class ArgumentData
{
    public Action<string?> consoleWriter { get; set; }
    public Action<ConnectionData?> updateCompany { get; set; }
    public Action disconnect { get; set; }
    public SharedRhinoInterop rhinoInterop { get; set; }
    public string? version { get; set; }
}

public class APISignalHelper
{
    private static APISignalHelper? _instance;
    static object _lock = new();

    public static APISignalHelper Instance
    {
        get
        {
            // The outer null test skips the lock once the instance exists. The inner test keeps
            // two threads that both saw null from each building an instance.
            if (_instance == null) {
                lock (_lock) {
                    //check lock
                    if (_instance == null) {
                        _instance = new APISignalHelper();
                    }
                }
            }
            return _instance;
        }
    }

    /// <summary>
    /// CTS signals the current ping loop to stop, and PingingServer is that loop's task; both are
    /// replaced on each successful registration and cleared on disconnect.
    /// </summary>
    public CancellationTokenSource? CTS { get; private set; }
    public Task? PingingServer { get; private set; }

    public HubConnection? HubPlugin
    {
        get; private set;
    }

    public ConnectionData? Connection
    {
        get; private set;
    }

    /// <summary>
    /// Read on every access, so calls go to whatever APIHelper.Instance returns at that moment.
    /// </summary>
    private APIHelper _apiHelper {
        get {
            return APIHelper.Instance;
        }
    }

    private APISignalHelper() { }

    public bool IsLogin()
    {
        return _apiHelper.IsLogin();
    }

    public async Task<(bool, string)> Login(string email, string password)
    {
        return await _apiHelper.Login(email, password);
    }

    /// <summary>
    /// Holds the task started after a failed ping; no code in this class awaits it.
    /// </summary>
    public Task? _reConnectTask {
        get; private set;
    }

    /// <summary>
    /// Stops the old ping loop, then rebuilds the whole connection from the saved arguments. A null
    /// result, which ConnectToHub returns only when building, starting or the first Echo failed,
    /// triggers the saved disconnect callback.
    /// </summary>
    public async Task ReConnecting()
    {
        if (Helper.IsNotNull(CTS)) {
            CTS.Cancel();
            await Task.Delay(TimeSpan.FromSeconds(1));
            CTS.Dispose();
            CTS = null;
        }
        if (Helper.IsNotNull(PingingServer)) {
            // Task.Dispose throws on a task that has not completed, so a still-running loop is
            // only dereferenced here.
            if (PingingServer.IsCompleted) PingingServer.Dispose();
            PingingServer = null;
        }

        var connectionData = await ConnectToHub(data.consoleWriter, data.updateCompany, data.disconnect, data.rhinoInterop, data.version);
        if (connectionData is null) {
            data.disconnect.Invoke();
        }
    }

    /// <summary>
    /// Written by every ConnectToHub call and read by ReConnecting.
    /// </summary>
    ArgumentData data { get; set; }

    public async Task<ConnectionData?> ConnectToHub(Action<string?> consoleWriter, Action<ConnectionData?> updateCompany,
        Action disconnect, SharedRhinoInterop rhinoInterop, string? version)
    {
        // Saved before anything can fail, so a later ReConnecting retries with these same
        // arguments.
        data = new ArgumentData
        {
            consoleWriter = consoleWriter,
            updateCompany = updateCompany,
            disconnect = disconnect,
            rhinoInterop = rhinoInterop,
            version = version
        };

        try {
            var url = SymedorSettings.ExportHost + "api/plugins";
            // Any previous connection is disposed before a new one replaces it.
            if (Helper.IsNotNull(HubPlugin))
                await HubPlugin.DisposeAsync();
            HubPlugin = new HubConnectionBuilder()
                .WithUrl(url, options => {
                    // The client asks APIHelper for the bearer token each time it connects or
                    // reconnects.
                    options.AccessTokenProvider = _apiHelper.TokenProviderAsync;
                })
                .WithAutomaticReconnect()
                .ConfigureLogging(logging => {
                    logging.SetMinimumLevel(LogLevel.Debug);
                })
                .AddNewtonsoftJsonProtocol(options => {
                    // Payloads use camelCase property names and write enums as their names rather
                    // than numbers. Reference loops are skipped instead of throwing.
                    options.PayloadSerializerSettings.ContractResolver = new CamelCasePropertyNamesContractResolver();
                    options.PayloadSerializerSettings.Converters.Add(new StringEnumConverter());
                    options.PayloadSerializerSettings.ReferenceLoopHandling = ReferenceLoopHandling.Ignore;
                })
                .Build();
            // A non-null ConnectWeb payload becomes Connection and is passed to updateCompany. A
            // null payload is answered on the hub but changes nothing.
            HubPlugin.On<ConnectionData>("ConnectWeb", async o => {
                if (await OnConnectWebMessage(consoleWriter, o))
                    updateCompany.Invoke(Connection);
            });
            HubPlugin.On<ConnectionData>("Disconnect", o => {
                OnDisconnect(consoleWriter, o);
            });
            HubPlugin.On<string, string>("ReceiveMessageFromUser", (o, f) =>
                OnReceiveMessageFromUser(consoleWriter, o, f));
            HubPlugin.On<DataMessage>("ReceiveMessage", o => OnReceiveMessage(consoleWriter, rhinoInterop, o));
            await HubPlugin.StartAsync();
            // The Echo right after StartAsync proves a round trip. If it throws, the catch below
            // clears HubPlugin and Connection.
            await HubPlugin.InvokeAsync("Echo", "Rhino Plugin", "Hello World!");
        }
        catch (Exception e) {
            // A null HubPlugin makes the registration step below skip, so the method returns null.
            HubPlugin = null;
            Connection = null;
            consoleWriter("ConnectToHub: Error during connection: " + e.Message);
            if (Helper.IsNotNull(e.InnerException))
                consoleWriter("ConnectToHub: Inner exception: " + e.InnerException.Message);
        }

        if (Helper.IsNotNull(HubPlugin)) {
            // Registers this side as a Rhino connection with no company yet; the reply's Message
            // becomes ConnectionId.
            Connection = new ConnectionData {
                Type = ConnectionType.Rhino.ToString(),
                ConnectionId = "",
                Company = null,
                CompanyName = "not set",
                BindTo = "",
                Version = version
            };
            try {
                var response = await HubPlugin.InvokeAsync<ResponseMessage>("Register", Connection);
                // A null Code also counts as not Ok, because IsThisType is false for empty
                // strings. In that case the unregistered Connection is returned with no ping loop.
                if (response.Code.IsThisType(ResultCode.Ok) == false) {
                    consoleWriter("ConnectToHub: Error during registering: " + response.Message);
                    return Connection;
                }
                else {
                    consoleWriter("ConnectToHub: Registering is successful: " + response.Message);
                }


                Connection.ConnectionId = response.Message;

                // Cancelling the previous source tells any earlier ping loop to stop before its
                // replacement starts.
                if (Helper.IsNotNull(CTS)) {
                    CTS.Cancel();
                    CTS.Dispose();
                    CTS = null;
                }

                CTS = new CancellationTokenSource();
                // The token is captured in the closure, so the loop keeps watching this
                // registration's source even after CTS is replaced.
                var pingToken = CTS.Token;
                if (Helper.IsNotNull(PingingServer)) {
                    if (PingingServer.IsCompleted) PingingServer.Dispose();
                    PingingServer = null;
                }
                // Pings every five minutes while this connection's token is not cancelled. Any ping
                // failure schedules ReConnecting on another task, which cancels this loop first.
                PingingServer = Task.Run(async () => {
                    while (!pingToken.IsCancellationRequested) {
                        try {
                            // The delay is not given the token, so a cancelled loop only notices
                            // once its current five-minute wait ends.
                            await Task.Delay(TimeSpan.FromMinutes(5));
                            // Pings through _instance, so it reaches whichever HubPlugin is
                            // current at that moment, possibly a newer one than this loop started
                            // with.
                            if (Helper.IsNotNull(_instance?.HubPlugin))
                                await _instance.HubPlugin.InvokeAsync("Echo", "Rhino Plugin", "Hello World!").ConfigureAwait(false);
                        }
                        catch (Exception ex) {
                            consoleWriter($"{nameof(PingingServer)}: {ex.Message}");
                            try {
                                consoleWriter($"{nameof(PingingServer)}: scheduling reconnection... ");
                                _instance._reConnectTask = Task.Run(async () => {
                                    // Cancelling here makes this loop stop on a later pass;
                                    // ReConnecting then cancels and disposes the same source.
                                    if (_instance.CTS is not null)
                                        _instance.CTS.Cancel();
                                    await _instance.ReConnecting().ConfigureAwait(false);
                                });
                            }
                            catch (Exception ex1) {
                                consoleWriter("Cannot schedule reconnection: " + ex1.Message);
                                // Reached only if scheduling itself throws; the loop still
                                // continues afterwards.
                                disconnect.Invoke();
                            }
                        }
                    }
                }, CTS.Token);
            }
            catch (Exception e) {
                // Reaching here leaves HubPlugin started and returns Connection with its empty
                // ConnectionId.
                consoleWriter("ConnectToHub: Error during registering: " + e.Message);
                if (Helper.IsNotNull(e.InnerException))
                    consoleWriter("ConnectToHub: Inner exception: " + e.InnerException.Message);
            }
        }

        return Connection;
    }

    /// <summary>
    /// Forwards one message through PluginSendMessage and logs the reply text, with the sent
    /// message appended as JSON when the code is Ok. With no connection it only logs.
    /// </summary>
    public async Task SendMessage(Action<string?> consoleWriter, DataMessage message)
    {
        if (HubPlugin == null) {
            consoleWriter("There is no connection!");
            return;
        }

        ResponseMessage resp = await HubPlugin.InvokeAsync<ResponseMessage>("PluginSendMessage", message);
        if (resp.Code.IsThisType(ResultCode.Ok))
            consoleWriter(resp.Message + ":" + Environment.NewLine + message.AsJson());
        else
            consoleWriter(resp.Message);
    }

    /// <summary>
    /// Runs a received command through rhinoInterop.CommandProcessor and answers with a
    /// CommandResult whose Data is a serialized ResponseMessage. E.g. an exception whose inner
    /// message is "x" gives Code Bad and a Message ending " InnerException: x".
    /// </summary>
    async Task OnReceiveMessage(Action<string?> consoleWriter, SharedRhinoInterop rhinoInterop, DataMessage message)
    {
        // Starts as an Ok reply with empty text; the processor or the catch below overwrites both
        // values.
        string? result = string.Empty;
        string? code = ResultCode.Ok.ToString();
        try {
            if (message is null) {
                consoleWriter("OnReceiveMessage: Message cannot be parsed to DataMessage!");
                await SendMessage(consoleWriter, new DataMessage {
                    Command = CommandType.CommandResult.ToString(),
                    Data = new ResponseMessage {
                        Message = "Message cannot be parsed to DataMessage!",
                        Code = ResultCode.Bad.ToString()
                    }.AsJson()
                });
                return;
            }

            // A command with no name is refused before it reaches the processor.
            if (string.IsNullOrEmpty(message.Command)) {
                consoleWriter("OnReceiveMessage: Message.Command is null or empty!");
                await SendMessage(consoleWriter, new DataMessage {
                    Command = CommandType.CommandResult.ToString(),
                    Data = new ResponseMessage {
                        Message = "Message.Command is null or empty!",
                        Code = ResultCode.Bad.ToString()
                    }.AsJson()
                });
                return;
            }

            // Item1 is the reply text and Item2 the result code string.
            var resp = await rhinoInterop.CommandProcessor(message);
            result = resp.Item1;
            code = resp.Item2;
           
        }
        catch (Exception ex) {
            consoleWriter("OnReceiveMessage: Failed while executing command!" + Environment.NewLine + ex.Message +
                        Environment.NewLine + " InExc: " + ex.InnerException?.Message);
            result = "Failed while executing command: " + ex.Message;
            if (Helper.IsNotNull(ex.InnerException))
                result += " InnerException: " + ex.InnerException.Message;

            code = ResultCode.Bad.ToString();
        }


        var dataMessage = new DataMessage {
            Command = CommandType.CommandResult.ToString(),
            Data = new ResponseMessage {
                Message = result,
                Code = code
            }.AsJson()
        };
      
        await SendMessage(consoleWriter, dataMessage);
    }

    void OnReceiveMessageFromUser(Action<string?> consoleWriter, string user, string message)
    {
        // Messages containing "just connected" in any letter case are not logged.
        if (!message.ToLower().Contains("just connected")) {
            consoleWriter("OnReceiveMessageFromUser: " + user + ": " + message);
        }
    }

    /// <summary>
    /// Returns true only when a non-null payload was stored as Connection, which is what makes the
    /// ConnectWeb handler call updateCompany.
    /// </summary>
    async Task<bool> OnConnectWebMessage(Action<string?> consoleWriter, ConnectionData message)
    {
        if (message is null) {
            string logMessage = "OnConnectWebMessage: Get null message!";
            // A null payload is still answered with an Ok code. Only a null or Bad reply from the
            // hub adds an error line to the log.
            var response = await HubPlugin.InvokeAsync<ResponseMessage>("ConnectWeb", new ResponseMessage {
                Code = ResultCode.Ok.ToString(),
            });
            if (response is null || response.Code.IsThisType(ResultCode.Bad)) {
                logMessage += $"\nOnConnectWebMessage: Error during informing Hub: {response?.Code} {response?.Message}";
            }

            consoleWriter(logMessage);
            return false;
        }

        this.Connection = message;
        consoleWriter("OnConnectWebMessage: " + Connection.AsJson());
        return true;
    }

    /// <summary>
    /// Stops pinging and clears Connection but leaves HubPlugin open, unlike the static Disconnect.
    /// </summary>
    void OnDisconnect(Action<string?> consoleWriter, ConnectionData? message)
    {
        consoleWriter("Disconnected from this web clinet: " + message.AsJson());
        if (Helper.IsNotNull(CTS)) {
            CTS.Cancel();
            CTS.Dispose();
            CTS = null;
        }

        if (Helper.IsNotNull(PingingServer)) {
            if (PingingServer.IsCompleted) PingingServer.Dispose();
            PingingServer = null;
        }

        Connection = null;
    }

    /// <summary>
    /// Blocks on StopAsync and DisposeAsync. Whether or not stopping throws, the finally block
    /// disposes the hub and nulls HubPlugin, Connection, CTS and PingingServer. With an instance
    /// but no HubPlugin, nothing is logged.
    /// </summary>
    public static void Disconnect(Action<string?> consoleWriter)
    {
        if (_instance is null) {
            consoleWriter("Disconnected!");
            return;
        }

        if (Helper.IsNotNull(_instance.HubPlugin)) {
            try {
                if (Helper.IsNotNull(_instance.CTS)) {
                    _instance.CTS.Cancel();
                    _instance.CTS.Dispose();
                }

                // Only a completed ping task is disposed, since Task.Dispose throws on a running
                // one; the reference is cleared in finally either way.
                if (Helper.IsNotNull(_instance.PingingServer) && _instance.PingingServer.IsCompleted)
                    _instance.PingingServer.Dispose();

                _instance.HubPlugin.StopAsync().GetAwaiter().GetResult();
            }
            catch (Exception ex) {
                consoleWriter(ex.Message);
                consoleWriter(ex.InnerException?.Message);
            }
            finally {
                _instance.HubPlugin.DisposeAsync().GetAwaiter().GetResult();
                _instance.HubPlugin = null;
                _instance.Connection = null;
                _instance.CTS = null;
                _instance.PingingServer = null;
            }

            consoleWriter("Disconnected!");
        }
    }

    /// <summary>
    /// These are pass-throughs to APIHelper; ConfigureAwait(false) lets the continuation run off
    /// the caller's context.
    /// </summary>
    public async Task<(List<string>, bool, HttpStatusCode)> UploadTemporary(List<string> files,
        CancellationToken token)
    {
        return await _apiHelper.UploadTemporary(files, token).ConfigureAwait(false);
    }

    public async Task<string?> DownloadTemporary(string folder, string? fileName, Action<string> consoleWriter)
    {
        return await _apiHelper.DownloadTemporary(folder, fileName, consoleWriter).ConfigureAwait(false);
    }

    static readonly JsonSerializerSettings _jsonSerializerSettings = Helper.GetDefaultSettings();
}
