/*
 * Handles authenticated HTTP calls to the account and application services for a Rhino plugin,
 * through one shared instance. Login exchanges an e-mail and password for tokens, then stores them
 * with shortened expiry times in SymedorSettings. TokenProviderAsync reads the tokens back, and
 * refreshes or clears them once they expire. InitClient puts that token into a bearer header, and
 * the upload, download, export-model and company calls all build their requests through it, so
 * each of them needs a prior successful Login. Disconnect and TerminateClient wipe the stored
 * tokens, and InitClient then throws until the next Login.
 */
using Rhino;
using RestSharp;
using Symedor.Shared;
using System;
using System.IO;
using Models;
using Models.Extensions;
using Newtonsoft.Json;
using Helper = Symedor.Shared.Helper;
using System.Threading.Tasks;
using SpatialUtils;
using Newtonsoft.Json.Linq;
using System.Net;
using System.Collections.Generic;
using System.Threading;

namespace Symedor.SharedRhino
{
    public class APIHelper
    {
        #region Statics

        /// <summary>
        /// Created on the first read of Instance. The lock and the second null check stop two
        /// threads from each building an instance.
        /// </summary>
        static APIHelper _instance = null;
        static object _lock = new object();
        public static APIHelper Instance
        {
            get
            {
                if (_instance == null)
                {
                    lock (_lock)
                    {
                        if (_instance == null)
                            _instance = new APIHelper();
                    }
                }
                return _instance;
            }
        }

        /// <summary>
        /// Each base address comes from an environment variable when it is set, and otherwise from
        /// a fixed default. It cannot change after construction.
        /// </summary>
        public readonly string AccountBaseAddress;
        public readonly string ApiBaseAddress;

        private APIHelper()
        {
            // test
            AccountBaseAddress = Environment.GetEnvironmentVariable("SYMEDOR_ACCOUNT_HOST") ?? "https://account.test.example/";
            ApiBaseAddress = Environment.GetEnvironmentVariable("SYMEDOR_API_HOST") ?? "https://app.test.example/";
            // Copies the chosen hosts into the shared settings, so code that reads SymedorSettings
            // sees the same endpoints.
            SymedorSettings.AccExportHost = AccountBaseAddress;
            SymedorSettings.ExportHost = ApiBaseAddress;
            TmpDir = FileUtils.GetTemporaryDirectory();

            // Ensure that the application supports the TLS 1.2 protocol for secure network communications
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

            RhinoApp.WriteLine("AccountBaseAddress: " + AccountBaseAddress);
            RhinoApp.WriteLine("ApiBaseAddress: " + ApiBaseAddress);
        }

        /// <summary>
        /// Each call creates a new client and request. The token comes from TokenProviderAsync,
        /// which may refresh it or clear it. An empty token throws here, so no request goes out
        /// without authorization.
        /// </summary>
        public async Task<(RestClient, RestRequest)> InitClient(string baseUrl, string path)
        {
            RestClient client = new(baseUrl);
            var request = new RestRequest(path);
            var token = await TokenProviderAsync();
            if (string.IsNullOrEmpty(token))
                throw new Exception("AccessToken is null or empty!");

            request.AddHeader("Authorization", "Bearer " + token);
            return (client, request);
        }

        /// <summary>
        /// Static, so it works without an instance. It empties both tokens and nulls both
        /// expirations, which makes TokenProviderAsync treat the session as expired and makes
        /// IsLogin return false.
        /// </summary>
        public static void TerminateClient()
        {
            SymedorSettings.AccessToken = "";
            SymedorSettings.AccessTokenExpiration = null;

            SymedorSettings.RefreshToken = "";
            SymedorSettings.RefreshTokenExpiration = null;
        }


        #endregion

        /// <summary>
        /// Lazily recreated: after CleanTmpDir sets it to null, the next read creates a new
        /// temporary directory.
        /// </summary>
        private string TmpDir
        {
            get
            {
                if (string.IsNullOrEmpty(_tmpDir))
                    _tmpDir = FileUtils.GetTemporaryDirectory();

                return _tmpDir;
            }
            set => _tmpDir = value;
        }
        private string _tmpDir;

        /// <summary>
        /// Checks only that a token string is stored, not whether it has expired.
        /// </summary>
        public bool IsLogin()
        {
            return !string.IsNullOrEmpty(SymedorSettings.AccessToken);
        }

        /// <summary>
        /// Try to login to Symedor Service
        /// </summary>
        /// <param name="email">User e-mail</param>
        /// <param name="password">User password</param>
        public async Task<(bool, string)> Login(string email, string password)
        {
            // Collects diagnostic text, which is returned to the caller on both success and
            // failure.
            var resString = string.Empty;
            // Taken before the request, so token lifetimes are measured from before the network
            // round trip.
            var startPoint = DateTime.Now.GetUnixEpoch();
            RestClient client = new(AccountBaseAddress);
            var request = new RestRequest("/api/auth/token", Method.Post);

            resString += "AccountBaseAddress: " + AccountBaseAddress + Environment.NewLine;
            resString += "ApiBaseAddress: " + ApiBaseAddress + Environment.NewLine;

            request.AddHeader("Content-Type", "application/x-www-form-urlencoded");
            request.AddParameter("grant_type", "password", ParameterType.GetOrPost);
            request.AddParameter("username", email, ParameterType.GetOrPost);
            request.AddParameter("password", password, ParameterType.GetOrPost);

            var res = await client.ExecuteAsync(request);
            if (res.StatusCode != System.Net.HttpStatusCode.OK)
            {
                resString += res.ErrorMessage + " :" + Environment.NewLine;
                // Appends to the transport error text the inner exception's message when there is
                // one, and otherwise the outer exception's message.
                return (false, resString + (res.ErrorException?.InnerException == null ? res.ErrorException?.Message : res.ErrorException?.InnerException?.Message));
            }

            var login = JsonConvert.DeserializeObject<ExportLogin>(res.Content);
            // A second request on the same client tests the new access token by reading the user
            // profile. Tokens are stored only if this request also succeeds.
            request = new RestRequest("/api/user/info");
            request.AddHeader("Authorization", "Bearer " + login.Access_Token);
            res = await client.ExecuteAsync(request);
            if (res.StatusCode != System.Net.HttpStatusCode.OK || string.IsNullOrEmpty(res.Content))
                return (false, resString + "Cannot read the user info: " + res.StatusCode);

            // Only Id and FirstName are kept from the profile, along with the e-mail used to sign
            // in.
            var profile = JsonConvert.DeserializeObject<Profile>(res.Content);
            SymedorSettings.Email = email;
            SymedorSettings.UserId = profile.Id;
            SymedorSettings.UserName = profile.FirstName;

            RefreshTokens(startPoint, login);
            return (true, resString + "Signin is finished successfuly.");
        }

        /// <summary>
        /// Exchanges the stored refresh token for a new token pair. Any failure clears the user id
        /// and name and throws, so callers such as TokenProviderAsync get an exception rather than
        /// false.
        /// </summary>
        internal async Task<bool> RefreshToken(CancellationToken token)
        {
            var startPoint = DateTime.Now.GetUnixEpoch();
            RestClient client = new(AccountBaseAddress);
            var request = new RestRequest("/api/auth/token");

            request.AddHeader("refresh_token", SymedorSettings.RefreshToken);
            request.AddHeader("grant_type", "refresh_token");
            var response = await client.ExecutePostAsync(request);
            if (response.StatusCode != System.Net.HttpStatusCode.OK)
            {
                SymedorSettings.UserId = "";
                SymedorSettings.UserName = "";
                throw new Exception("Error during refreshing token!");
            }

            var login = JsonConvert.DeserializeObject<ExportLogin>(response.Content);
            if (string.IsNullOrEmpty(login.Access_Token))
            {
                SymedorSettings.UserId = "";
                SymedorSettings.UserName = "";
                throw new Exception("Error during parsing token!");
            }

            RefreshTokens(startPoint, login);
            return true;
        }

        /// <summary>
        /// Each expiry is set to 90% of the lifetime the server reports, counted from startPoint,
        /// so a token is replaced before the server would reject it. For example, an Expires_In of
        /// 3600 adds 3240 to startPoint.
        /// </summary>
        private static void RefreshTokens(long startPoint, ExportLogin login)
        {
            SymedorSettings.AccessToken = login.Access_Token;
            SymedorSettings.AccessTokenExpiration = (startPoint + (long)(login.Expires_In * 0.9)).FromUnixEpoch();

            SymedorSettings.RefreshToken = login.Refresh_Token;
            SymedorSettings.RefreshTokenExpiration = (startPoint + (long)(login.Refresh_Expires_In * 0.9)).FromUnixEpoch();
        }


        /// <summary>
        /// The check reads TmpDir through its getter, so if the directory was already cleared, a
        /// new one is created and then deleted. A deletion error is only written to the console,
        /// and the method returns true either way.
        /// </summary>
        internal bool CleanTmpDir()
        {
            if (!string.IsNullOrEmpty(TmpDir))
            {
                try
                {
                    Directory.Delete(TmpDir, true);
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error during disposing: " + e.Message);
                }
                TmpDir = null;
            }

            return true;
        }


        /// <summary>
        /// A null expiration compares as false, so a missing expiry counts as expired. A valid
        /// access token is returned as it is. Otherwise a valid refresh token triggers
        /// RefreshToken. Otherwise both tokens are cleared and the now empty access token is
        /// returned, which makes InitClient throw.
        /// </summary>
        public async Task<string> TokenProviderAsync()
        {
            if (DateTime.UtcNow < SymedorSettings.AccessTokenExpiration)
                return SymedorSettings.AccessToken;

            var refreshed = false;
            if (DateTime.UtcNow < SymedorSettings.RefreshTokenExpiration)
                refreshed = await RefreshToken(new CancellationToken());

            if (refreshed)
                return SymedorSettings.AccessToken;

            TerminateClient();
            return SymedorSettings.AccessToken;
        }

        /// <summary>
        /// Prints the same message whether or not an instance exists, but clears the tokens only
        /// when the singleton has been created.
        /// </summary>
        public static void Disconnect(System.Action<string> consoleWriter)
        {
            if (_instance == null)
            {
                consoleWriter("Disconnected!");
                return;
            }

            TerminateClient();
            consoleWriter("Disconnected!");
        }

        /// <summary>
        /// All files go in one multipart POST, each under its own file name. The flag is true only
        /// when the server returns as many names as were sent: for example, three files and two
        /// returned names give false. On a non-OK status the list is null.
        /// </summary>
        public async Task<(List<string>, bool, HttpStatusCode)> UploadTemporary(List<string> files, CancellationToken token = default)
        {
            var (client, request) = await InitClient(ApiBaseAddress, "api/common/upload");
            foreach (var file in files)
            {
                var fileName = Path.GetFileName(file);
                request.AddFile(fileName, file);
            }

            var response = await client.ExecuteAsync(request, Method.Post, token);
            if (response.StatusCode != HttpStatusCode.OK)
                return (null, false, response.StatusCode);

            var serverFiles = Helper.JsonDeserialization<List<string>>(response.Content) ?? new List<string>();
            return (serverFiles, files.Count == serverFiles.Count, response.StatusCode);
        }

        public async Task<string> DownloadTemporary(string folder, string fileName, Action<string> consoleWriter)
        {
            var (client, request) = await InitClient(ApiBaseAddress, $"api/common/temp/{fileName}");
            request.Method = Method.Get;
            // Returns an empty string when no stream comes back or when writing fails. Otherwise
            // it returns the path of a file with a random name inside folder, so repeated
            // downloads of the same fileName get separate names.
            using var stream = await client.DownloadStreamAsync(request);
            if (stream == null) return string.Empty;
            try
            {
                var tempFile = Path.GetRandomFileName();
                var tempFilePath = Path.Combine(folder, tempFile);
                using (var fileStream = new FileStream(tempFilePath, FileMode.Create))
                {
                    stream.CopyTo(fileStream);
                    fileStream.Flush();
                    fileStream.Close();
                }
                return tempFilePath;
            }
            catch (Exception e)
            {
                consoleWriter($"Error occured during downloading file: [{fileName}]:\n" + e.Message);
            }
            return string.Empty;
        }


        public async Task<(string, string)> LoadRevitExportModel(long companyId, string projectId, string optionId)
        {
            var error = string.Empty;
            try
            {
                var (client, request) = await InitClient(ApiBaseAddress, $"api/company/{companyId}/modular/projects/{projectId}/options/{optionId}/revitExport");
                var response = await client.ExecuteGetAsync(request).ConfigureAwait(false);
                if (response.StatusCode != HttpStatusCode.OK)
                {
                    var errorObject = Helper.JsonDeserialization<JToken>(response.Content);
                    // Chooses the error text. When the body yields nothing, the status code is
                    // used, for example NotFound. Otherwise an errors field takes precedence over
                    // an error field, and if neither is present the status code is used again.
                    var returnText = Helper.IsNullOrEmpty(errorObject) ? response.StatusCode.ToString() : // no error
                                     !Helper.IsNullOrEmpty(errorObject["errors"]) ? $"{errorObject["errors"]}" :
                                     Helper.IsNullOrEmpty(errorObject["error"]) ? response.StatusCode.ToString() : $"{errorObject["error"]}";

                    return (string.Empty, returnText);
                }

                return (response.Content, string.Empty);
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Cannot get REM model: " + e.Message);
                // Exceptions, including the one InitClient throws when there is no token, are
                // logged to Rhino and returned as the error text.
                error = e.Message;
            }

            return (string.Empty, error);
        }

        /// <summary>
        /// Both a non-OK response and an exception return InternalServerError with a null list, so
        /// the real status is not passed on.
        /// </summary>
        public async Task<(HttpStatusCode, List<UserCompany>)> GetCompnaies()
        {
            try
            {
                var (client, request) = await InitClient(AccountBaseAddress, "/api/companies");
                var response = await client.ExecuteGetAsync(request).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    var companies = JsonConvert.DeserializeObject<List<UserCompany>>(response.Content);
                    return (response.StatusCode, companies);
                }
            }
            catch (Exception e)
            {
                RhinoApp.WriteLine("Cannot get companies: " + e.Message);
            }

            return (HttpStatusCode.InternalServerError, null);
        }
    }
}
