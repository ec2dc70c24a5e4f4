/*
 * Exercises the plugin's session lifecycle against the shared Host: restoring saved tokens on
 * load, logging, signing out on close, hub connect and disconnect, web-side messages, token
 * refresh, reconnection and REST calls checked against stub server data. SymedorSettings is static
 * and APIHelper and APISignalHelper are reached through singletons, so state carries from one test
 * to the next. Each test therefore starts with Off or Connected, and most end with Off, so the
 * next test does not inherit a live hub or session.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Platform.Hubs.Models;
using Rhino;
using Rhino.Runtime;
using Rhino.UI;
using Symedor.Shared;
using Symedor.SharedRhino;
using Symedor.SharedSignal;
using Xunit;

namespace Symedor.Tests
{
    [Collection("Host")]
    public class SessionTests
    {
        private readonly Host host;

        public SessionTests(Host host)
        {
            this.host = host;
        }

        /// <summary>
        /// Reads the singleton on every use, so after ReConnecting it sees the replaced HubPlugin
        /// and Connection rather than a captured old one.
        /// </summary>
        private static APISignalHelper Signal => APISignalHelper.Instance;

        /// <summary>Leaves no hub and no session, so the next EnsureConnected signs in afresh.</summary>
        private void Off()
        {
            // A live panel disconnects through its own method so its buttons and log update; once
            // the panel is gone or disposed, the hub is stopped directly with a callback that
            // ignores its argument.
            host.Run(() =>
            {
                var panel = RhinoPlugin.SymedorPlugin.Instance.PanelUserControl;
                if (panel != null && !panel.IsDisposed)
                {
                    panel.Disconnect();
                }
                else
                {
                    APISignalHelper.Disconnect(_ => { });
                }
            });
            APIHelper.TerminateClient();
        }

        private void Connected()
        {
            // Waiting for the registration line lets callers read Signal.Connection and HubPlugin
            // straight away.
            Off();
            host.EnsureConnected();
            WaitForLog("Registering is successful");
        }

        private void Reload()
        {
            // Settings are nulled between shutdown and load, so any value present after LoadPlugin
            // was restored by the plugin itself, which the load test relies on.
            host.Run(() => host.Plugin.Shutdown());
            SymedorSettings.AccessToken = SymedorSettings.RefreshToken = SymedorSettings.Email = null;
            SymedorSettings.AccessTokenExpiration = SymedorSettings.RefreshTokenExpiration = null;
            host.Plugin = host.LoadPlugin();
        }

        private void WaitForLog(string text)
        {
            Host.WaitUntil(() => host.PanelLog().Contains(text));
        }

        private static byte[] Bytes(System.Drawing.Icon icon)
        {
            var stream = new MemoryStream();
            icon.Save(stream);
            return stream.ToArray();
        }

        /// <summary>
        /// Parses the JSON reply of a host.Web call, whose Code and Message fields the tests
        /// inspect.
        /// </summary>
        private static ResponseMessage Answer(string json) => JsonConvert.DeserializeObject<ResponseMessage>(json);

        [Fact]
        public void LoadRestoresTheSavedSessionLogsAndClosingSignsOut()
        {
            Off();
            // A fresh folder name per run, so finding it in the command line and log proves this
            // load reported it, not an earlier one.
            string searchPath = Path.Combine(Host.AppData, "dlls-" + Guid.NewGuid().ToString("N"));
            HostUtils.AddAssemblySearchPath(searchPath);
            // The first reload disposes any panel left by other tests; the second saves and restores the session.
            Reload();
            // The marker written to Console is later found in the log file, showing console output
            // reaches the log.
            string marker = "console-" + Guid.NewGuid().ToString("N");
            Console.WriteLine(marker);
            var expires = new DateTime(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            SymedorSettings.AccessToken = "access-1";
            SymedorSettings.RefreshToken = "refresh-1";
            SymedorSettings.AccessTokenExpiration = expires;
            SymedorSettings.RefreshTokenExpiration = expires.AddDays(1);
            SymedorSettings.Email = "saved@example.com";
            Reload();
            Assert.Equal("access-1", SymedorSettings.AccessToken);
            Assert.Equal("refresh-1", SymedorSettings.RefreshToken);
            Assert.Equal(expires, SymedorSettings.AccessTokenExpiration);
            Assert.Equal(expires.AddDays(1), SymedorSettings.RefreshTokenExpiration);
            Assert.Equal("saved@example.com", SymedorSettings.Email);

            string logFile = Path.Combine(Host.AppData, "Symedor", "Logs", "SymedorRhinoLog.txt");
            Assert.Contains("Symedor log file: " + logFile, host.CommandLine);
            Assert.Contains(searchPath, host.CommandLine);
            string log;
            // FileShare.ReadWrite lets the file be read while another handle still has it open for
            // writing.
            using (var reader = new StreamReader(new FileStream(logFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                log = reader.ReadToEnd();
            }
            Assert.Contains(marker, log);
            Assert.Contains(searchPath, log);

            Assert.True(APIHelper.Instance.IsLogin());
            // Raising the closing event signs out: the refresh token becomes an empty string and
            // both expirations become null.
            host.Run(RhinoApp.RaiseClosing);
            Assert.False(APIHelper.Instance.IsLogin());
            Assert.Equal("", SymedorSettings.RefreshToken);
            Assert.Null(SymedorSettings.AccessTokenExpiration);
            Assert.Null(SymedorSettings.RefreshTokenExpiration);

            // The panel's containing form is checked for its title and for the icon embedded in
            // the plugin assembly.
            host.RunCommand("Show\n");
            host.Run(() =>
            {
                Form window = host.Panel.FindForm();
                Assert.Equal("Symedor", window.Text);
                var icon = DrawingUtilities.IconFromResource("Symedor.RhinoPlugin.EmbeddedResources.Symedor.ico", typeof(RhinoPlugin.SymedorPlugin).Assembly);
                Assert.Equal(Bytes(icon), Bytes(window.Icon));
            });
        }

        [Fact]
        public void DisconnectStopsTheHubAndAWrongPasswordConnectsNothing()
        {
            Connected();
            // The hub is captured first, because Signal.HubPlugin is null after the click and the
            // hub's final state is checked below.
            var hub = Signal.HubPlugin;
            host.Run(() => host.Field<Button>("button2").PerformClick());
            Assert.Null(Signal.HubPlugin);
            Assert.Null(Signal.Connection);
            Assert.Equal(Microsoft.AspNetCore.SignalR.Client.HubConnectionState.Disconnected, hub.State);
            Assert.EndsWith("Disconnected!", host.PanelLog());
            host.Run(() =>
            {
                Assert.True(host.Field<Button>("button1").Enabled);
                Assert.False(host.Field<Button>("button2").Enabled);
            });
            // The web-side reply may lag the local disconnect, so it is awaited until it reports
            // no registered plug-in.
            Host.WaitUntil(() => host.Web("ConnectWeb", "null").Contains("No plug-in is registered."));

            // The session is still held: Connect skips the sign-in, whatever the password.
            host.Connect(password: "wrong");
            WaitForLog("Registering is successful");
            Assert.DoesNotContain("Signin", host.PanelLog());
            Assert.NotNull(Signal.HubPlugin);

            host.Run(() => host.Field<Button>("button2").PerformClick());
            // Dropping the session makes the next Connect sign in with the password, which the
            // stub rejects with BadRequest.
            APIHelper.TerminateClient();
            host.Connect(password: "wrong");
            WaitForLog("Request failed with status code BadRequest");
            Assert.Null(Signal.HubPlugin);
            Assert.False(APIHelper.Instance.IsLogin());
            host.Run(() =>
            {
                Assert.True(host.Field<Button>("button1").Enabled);
                // A successful connect leaves textBox3 empty; a failed one keeps the password that
                // was passed.
                Assert.Equal("wrong", host.Field<TextBox>("textBox3").Text);
            });
        }

        [Fact]
        public void WebPageBindsIsAcknowledgedOnNullAndLeaves()
        {
            Connected();
            // Binding the web connection to company 1 sets Signal.Connection.Company and logs the
            // company name.
            host.Web("ConnectWeb", "{\"connectionId\":\"web-1\",\"type\":\"Web\",\"company\":1,\"companyName\":\"Example Company\"}");
            WaitForLog("Changing Company to:Example Company");
            Assert.Equal(1, Signal.Connection.Company);

            // A null payload is acknowledged with a log line and no hub error, and the company
            // name bound above is kept.
            host.Web("ConnectWeb", "null");
            WaitForLog("OnConnectWebMessage: Get null message!");
            Assert.DoesNotContain("Error during informing Hub", host.PanelLog());
            Assert.Equal("Example Company", Signal.Connection.CompanyName);

            // The first message, containing "Just CONNECTED", must not be logged; only the second
            // reaches the log as user: message.
            host.Web("ReceiveMessageFromUser", "{\"user\":\"Ann\",\"message\":\"Bob Just CONNECTED\"}");
            host.Web("ReceiveMessageFromUser", "{\"user\":\"Ann\",\"message\":\"Hello plug-in\"}");
            WaitForLog("OnReceiveMessageFromUser: Ann: Hello plug-in");
            Assert.DoesNotContain("Bob", host.PanelLog());

            // A Disconnect naming the bound web connection clears Signal.Connection; clearing may
            // follow the call, so it is awaited.
            host.Web("Disconnect", "{\"connectionId\":\"web-1\",\"type\":\"Web\",\"company\":1}");
            Host.WaitUntil(() => Signal.Connection == null);
            Assert.Contains("Disconnected from this web clinet", host.PanelLog());
            Off();
        }

        [Fact]
        public void ReceiveMessageWithEmptyOrUnknownCommandAnswersBad()
        {
            Connected();
            // The empty command and the unknown one both answer Code "Bad"; the unknown name is
            // echoed in brackets.
            var empty = Answer(host.Web("ReceiveMessage", "{\"command\":\"\",\"data\":\"{}\"}"));
            Assert.Equal("Bad", empty.Code);
            Assert.Equal("Message.Command is null or empty!", empty.Message);
            var unknown = Answer(host.Web("ReceiveMessage", "{\"command\":\"Foo\",\"data\":\"{}\"}"));
            Assert.Equal("Bad", unknown.Code);
            Assert.Equal("Unknown command! [Foo]", unknown.Message);
            Off();
        }

        [Fact]
        public async Task TokenProviderRefreshesAnExpiredTokenOrClearsTheSession()
        {
            Off();
            var api = APIHelper.Instance;
            Assert.True((await api.Login("user@example.com", "secret")).Item1);
            string oldAccess = SymedorSettings.AccessToken, oldRefresh = SymedorSettings.RefreshToken;
            // An access expiration one second in the past forces TokenProviderAsync to refresh
            // instead of returning the stored token.
            SymedorSettings.AccessTokenExpiration = DateTime.UtcNow.AddSeconds(-1);
            // before is taken one second early for slack; each new expiration must lie between
            // before and after shifted by 3240 or 77760 seconds, so a call from 12:00:00 to
            // 12:00:01 needs an access expiration between 12:53:59 and 12:54:01.
            var before = DateTime.UtcNow.AddSeconds(-1);
            string token = await api.TokenProviderAsync();
            var after = DateTime.UtcNow;
            Assert.NotEqual(oldAccess, token);
            Assert.Equal(SymedorSettings.AccessToken, token);
            Assert.NotEqual(oldRefresh, SymedorSettings.RefreshToken);
            Assert.InRange(SymedorSettings.AccessTokenExpiration.Value, before.AddSeconds(3240), after.AddSeconds(3240));
            Assert.InRange(SymedorSettings.RefreshTokenExpiration.Value, before.AddSeconds(77760), after.AddSeconds(77760));

            // A refresh token the server does not know: the refresh fails and the user is forgotten.
            SymedorSettings.AccessTokenExpiration = DateTime.UtcNow.AddSeconds(-1);
            SymedorSettings.RefreshToken = "unknown";
            // With a refresh token still in date but unknown to the server, the call throws and
            // UserId and UserName become empty strings.
            var error = await Assert.ThrowsAsync<Exception>(() => api.TokenProviderAsync());
            Assert.Equal("Error during refreshing token!", error.Message);
            Assert.Equal("", SymedorSettings.UserId);
            Assert.Equal("", SymedorSettings.UserName);

            // Once the refresh token is itself out of date there is no exception: the call returns
            // an empty token and clears the session.
            SymedorSettings.RefreshTokenExpiration = DateTime.UtcNow.AddSeconds(-1);
            Assert.Equal("", await api.TokenProviderAsync());
            Assert.False(api.IsLogin());
            Assert.Equal("", SymedorSettings.RefreshToken);
            Assert.Null(SymedorSettings.RefreshTokenExpiration);
        }

        [Fact]
        public async Task ReConnectingRegistersANewConnectionWithTheSavedArguments()
        {
            Connected();
            var oldHub = Signal.HubPlugin;
            string oldId = Signal.Connection.ConnectionId;
            // The test disposes the old hub itself; afterwards both the connection id and the hub
            // object must differ.
            await Signal.ReConnecting();
            await oldHub.DisposeAsync();
            string newId = Signal.Connection.ConnectionId;
            Assert.NotEqual(oldId, newId);
            Assert.NotSame(oldHub, Signal.HubPlugin);
            // The reply names the new connection id, showing web messages are routed to the
            // replacement connection.
            Assert.Equal("ReceiveMessageFromUser sent to " + newId,
                Answer(host.Web("ReceiveMessageFromUser", "{\"user\":\"Ann\",\"message\":\"again\"}")).Message);
            WaitForLog("OnReceiveMessageFromUser: Ann: again");

            // A reconnection the hub refuses leaves no connection and gives the panel its Connect button back.
            SymedorSettings.AccessToken = "refused";
            await Signal.ReConnecting();
            Assert.Null(Signal.Connection);
            host.Run(() => Assert.True(host.Field<Button>("button1").Enabled));
            Off();
        }

        [Fact]
        public async Task PlatformRestCallsReturnModelCompaniesAndTemporaryFiles()
        {
            Off();
            var api = APIHelper.Instance;
            await api.Login("user@example.com", "secret");
            // LoadRevitExportModel returns the model text and an error text; here the stub file
            // named 1_project1_option1.json matches company, project and option, and the error is
            // empty.
            var (model, none) = await api.LoadRevitExportModel(1, "project1", "option1");
            Assert.Equal(File.ReadAllText(Path.Combine(Host.Root, "stubs", "SymedorServer", "Data", "1_project1_option1.json")), model);
            Assert.Equal("", none);
            var (nothing, error) = await api.LoadRevitExportModel(1, "nope", "option1");
            Assert.Equal("", nothing);
            Assert.Equal("No Revit export model for company 1, project nope, option option1.", error);

            var (status, companies) = await api.GetCompnaies();
            Assert.Equal(HttpStatusCode.OK, status);
            Assert.Equal(new[] { "Example Company", "Second Company" }, companies.ConvertAll(c => c.Name));

            string folder = Path.Combine(Host.AppData, "rest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            var files = new List<string> { Path.Combine(folder, "a.txt"), Path.Combine(folder, "b.bin") };
            File.WriteAllText(files[0], "first");
            // Bytes 0, 255 and 128 check that the upload and download round trip is byte-exact
            // rather than text.
            File.WriteAllBytes(files[1], new byte[] { 0, 1, 2, 255, 128 });
            // The returned names follow the list order: names[1] is downloaded and compared with
            // b.bin.
            var (names, onePerFile, uploaded) = await api.UploadTemporary(files);
            Assert.Equal(HttpStatusCode.OK, uploaded);
            Assert.True(onePerFile);
            Assert.Equal(2, names.Count);
            // DownloadTemporary returns the path of the downloaded copy; the callback passed here
            // does nothing.
            string copy = await api.DownloadTemporary(folder, names[1], _ => { });
            Assert.Equal(File.ReadAllBytes(files[1]), File.ReadAllBytes(copy));
            Directory.Delete(folder, true);
            Off();
        }
    }
}
