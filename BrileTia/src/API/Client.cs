/*
 * Wraps each server call in a one-line method that names the HTTP verb, route, query values and
 * optional body, then hands them to the shared SendAsync. SendAsync builds the URL from BaseUrl,
 * the route and the query values, with the session id appended last. It sends any body as JSON and
 * turns the reply text into the expected type with Newtonsoft.Json. A non-success status becomes
 * an ApiException carrying the status code and raw body, so each public method either yields a
 * deserialized value or throws.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace API
{
    /// <summary>Client of the maker's server, in NSwag style: one method per call the program makes; the session id goes in the query.</summary>
    public class Client
    {
        private readonly HttpClient _httpClient;
        /// <summary>
        /// This prefixes every request URL, and a trailing slash is trimmed before the route is
        /// added. Left empty, the request URI becomes relative (for example
        /// "/api/session?sessionID=abc"), which HttpClient can resolve only against its own
        /// BaseAddress.
        /// </summary>
        public string BaseUrl { get; set; } = "";

        public Client(HttpClient httpClient)
        {
            _httpClient = httpClient;
        }

        // login and session
        public Task<Session> ApiLoginAsync(Users body) => SendAsync<Session>(HttpMethod.Post, "api/login", null, body);
        public Task<Session> ApiSessionAsync(string sessionID) => SendAsync<Session>(HttpMethod.Get, "api/session", sessionID);
        public Task<SurveyForUser> ApiSurveysForUserAsync(string language, string sessionID) => SendAsync<SurveyForUser>(HttpMethod.Get, "api/surveys/forUser", sessionID, null, ("language", language));
        /// <summary>
        /// This calls SendAsync&lt;object&gt; and exposes it as a plain Task, so any reply body is
        /// deserialized and then discarded. Callers see only completion or an ApiException.
        /// </summary>
        public Task ApiSurveysSubmitAsync(string sessionID, SurveyUserResponse body) => SendAsync<object>(HttpMethod.Post, "api/surveys/submit", sessionID, body);
        public Task<UserChangeResponse> ApiUserChangeEmailAsync(string sessionID, ChangeEmailRequest body) => SendAsync<UserChangeResponse>(HttpMethod.Post, "api/user/changeEmail", sessionID, body);
        public Task<UserChangeResponse> ApiUserChangePasswordAsync(string sessionID, ChangePasswordRequest body) => SendAsync<UserChangeResponse>(HttpMethod.Post, "api/user/changePassword", sessionID, body);

        // server file database
        public Task<Folder> ApiPlikiSearchAsync(string sessionID, FolderRequest body) => SendAsync<Folder>(HttpMethod.Post, "api/pliki/search", sessionID, body);
        public Task<Folder> ApiPlikiFolderAsync(string sessionID, FolderRequest body) => SendAsync<Folder>(HttpMethod.Post, "api/pliki/folder", sessionID, body);
        public Task<FileRequst> ApiPlikiFileAsync(string sessionID, FileRequst body) => SendAsync<FileRequst>(HttpMethod.Post, "api/pliki/file", sessionID, body);

        // calculators
        public Task<SterownikBosch> ApiSterownikBoshAsync(string productNumber, string sessionID) => SendAsync<SterownikBosch>(HttpMethod.Get, "api/sterownik/bosh", sessionID, null, ("productNumber", productNumber));
        /// <summary>
        /// The formula travels in the query, escaped by Uri.EscapeDataString, so characters such as
        /// '+' or '/' reach the server as %2B and %2F.
        /// </summary>
        public Task<List<SterownikBosch>> ApiSterownikBoshByFormulaAsync(string formula, string sessionID) => SendAsync<List<SterownikBosch>>(HttpMethod.Get, "api/sterownik/boshByFormula", sessionID, null, ("formula", formula));
        public Task<List<TypSterownika>> ApiSterownikitypyfullAsync(string sessionID) => SendAsync<List<TypSterownika>>(HttpMethod.Get, "api/sterownikitypyfull", sessionID);
        public Task<List<DaneSterownika>> ApiSterownikReadAsync(string sessionID, SterownikMethodRequest body) => SendAsync<List<DaneSterownika>>(HttpMethod.Post, "api/sterownik/read", sessionID, body);

        // service requests
        public Task<List<ServiceRequest>> ApiServicesAsync(string sessionID) => SendAsync<List<ServiceRequest>>(HttpMethod.Get, "api/services", sessionID);
        public Task<List<ServiceType>> ApiServiceTypesAsync(string sessionID) => SendAsync<List<ServiceType>>(HttpMethod.Get, "api/service/types", sessionID);
        public Task<ServiceRequest> ApiServiceUploadAsync(string sessionID, ServiceRequest body) => SendAsync<ServiceRequest>(HttpMethod.Post, "api/service/upload", sessionID, body);
        /// <summary>
        /// A null id is dropped from the query, leaving only sessionID. With id 5 and session
        /// "abc", the path and query read "api/service?id=5&amp;sessionID=abc".
        /// </summary>
        public Task<ServiceRequest> ApiServiceAsync(string sessionID, int? id) => SendAsync<ServiceRequest>(HttpMethod.Get, "api/service", sessionID, null, ("id", id));
        public Task ApiServiceUploadfileAsync(string sessionID, int? id, ServiceFile body) => SendAsync<object>(HttpMethod.Post, "api/service/uploadfile", sessionID, body, ("id", id));
        /// <summary>
        /// The comment is a string body, so JsonConvert writes it as a quoted JSON string literal
        /// (hi becomes "hi"), not as raw text.
        /// </summary>
        public Task<ServiceRequest> ApiServiceCommentAsync(string sessionID, int? id, string body) => SendAsync<ServiceRequest>(HttpMethod.Post, "api/service/comment", sessionID, body, ("id", id));

        // box menus
        public Task<List<ICar>> ApiBrandsAsync(string sessionID) => SendAsync<List<ICar>>(HttpMethod.Get, "api/brands", sessionID);
        /// <summary>
        /// The reply must be JSON that Newtonsoft.Json can turn into a byte[], such as a base64
        /// string.
        /// </summary>
        public Task<byte[]> ApiBrandsDownloadLibraryAsync(string library, string sessionID) => SendAsync<byte[]>(HttpMethod.Get, "api/brands/downloadLibrary", sessionID, null, ("library", library));
        public Task<List<string>> ProtocolBrandsAsync(string sessionID) => SendAsync<List<string>>(HttpMethod.Get, "Protocol/brands", sessionID);
        public Task<List<string>> ProtocolBrandscomponentsAsync(string brand, string sessionID) => SendAsync<List<string>>(HttpMethod.Get, "Protocol/brandscomponents", sessionID, null, ("brand", brand));
        public Task<List<string>> ProtocolBrandcomponenttypesAsync(string brand, string component, string sessionID) => SendAsync<List<string>>(HttpMethod.Get, "Protocol/brandcomponenttypes", sessionID, null, ("brand", brand), ("component", component));
        public Task<MenuItem> ProtocolBrandcomponentdefinitionAsync(string brand, string component, string type, string sessionID) => SendAsync<MenuItem>(HttpMethod.Get, "Protocol/brandcomponentdefinition", sessionID, null, ("brand", brand), ("component", component), ("type", type));
        public Task<ECU> ProtocolEcuAsync(string ecu, string sessionID) => SendAsync<ECU>(HttpMethod.Get, "Protocol/ecu", sessionID, null, ("ecu", ecu));
        public Task<Command> ProtocolCommandAsync(string name, string sessionID) => SendAsync<Command>(HttpMethod.Get, "Protocol/command", sessionID, null, ("name", name));
        public Task<EcuNew> ProtocolEcunewAsync(string topName, string id, string sessionID) => SendAsync<EcuNew>(HttpMethod.Get, "Protocol/ecunew", sessionID, null, ("topName", topName), ("id", id));
        public Task<List<CommandNew>> ProtocolEcucommandAsync(string ids, string sessionID) => SendAsync<List<CommandNew>>(HttpMethod.Get, "Protocol/ecucommand", sessionID, null, ("ids", ids));

        private async Task<T> SendAsync<T>(HttpMethod method, string route, string sessionID, object body = null, params (string Name, object Value)[] query)
        {
            // The session id is appended after the call's own pairs and nulls are then filtered
            // out, which also removes sessionID when it is null, as in ApiLoginAsync. Values are
            // formatted with the invariant culture, so the text does not depend on the machine's
            // locale.
            var args = query.Append(("sessionID", sessionID)).Where(q => q.Value != null)
                .Select(q => q.Name + "=" + Uri.EscapeDataString(Convert.ToString(q.Value, System.Globalization.CultureInfo.InvariantCulture)));
            // The '?' is always added, so a call whose query values are all null ends in a bare
            // "?". Trimming '/' from BaseUrl leaves exactly one slash before the route.
            using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + route + "?" + string.Join("&", args));
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request);
            // The body is read before the status check so that the error text can go into the
            // ApiException.
            var text = await response.Content.ReadAsStringAsync();
            if (!response.IsSuccessStatusCode)
                throw new ApiException((int)response.StatusCode, text);
            // An empty or whitespace body yields default(T), which is null for the reference and
            // list types used here, instead of a deserialization error.
            return string.IsNullOrWhiteSpace(text) ? default : JsonConvert.DeserializeObject<T>(text);
        }
    }

    public class ApiException : Exception
    {
        public int StatusCode { get; }
        public string Response { get; }

        public ApiException(int statusCode, string response)
            : base($"The HTTP status code of the response was not expected ({statusCode}).\n\nStatus: {statusCode}\nResponse: \n{response}")
        {
            StatusCode = statusCode;
            Response = response;
        }
    }
}
