using Newtonsoft.Json;
using System.Net.Http;
using System.Text;

namespace Koparka
{
    /// <summary>Client of the maker's VIN service, in the style of API.Client.</summary>
    public class Client
    {
        /// <summary>
        /// The HttpClient is supplied by the caller and is never disposed here.
        /// </summary>
        private readonly HttpClient _httpClient;
        public string BaseUrl { get; set; }

        public Client(string baseUrl, HttpClient httpClient)
        {
            BaseUrl = baseUrl;
            _httpClient = httpClient;
        }

        public Task<VinData> ApiKoparkaStartrequestAsync(KoparkaRequest body) =>
            SendAsync<VinData>(HttpMethod.Post, "api/koparka/startrequest", body);

        /// <summary>
        /// vin and sessionID are escaped, and null becomes an empty string. No request body is
        /// sent.
        /// </summary>
        public Task<VinData> ApiKoparkaStatusofrequestAsync(string vin, string sessionID) =>
            SendAsync<VinData>(HttpMethod.Get, "api/koparka/statusofrequest?vin=" + Uri.EscapeDataString(vin ?? "") + "&sessionID=" + Uri.EscapeDataString(sessionID ?? ""), null);

        private async Task<T> SendAsync<T>(HttpMethod method, string path, object body)
        {
            using var request = new HttpRequestMessage(method, BaseUrl.TrimEnd('/') + "/" + path);
            // A null body means no content, which the GET status request relies on.
            if (body != null)
                request.Content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
            using var response = await _httpClient.SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            // The error body is kept in the exception message for diagnosis.
            if (!response.IsSuccessStatusCode)
                throw new HttpRequestException($"The HTTP status code of the response was not expected ({(int)response.StatusCode}): {text}");
            return JsonConvert.DeserializeObject<T>(text);
        }
    }

    /// <summary>
    /// JsonProperty fixes the camel-case wire names, independent of serializer settings.
    /// </summary>
    public class KoparkaRequest
    {
        [JsonProperty("sessionID")] public string SessionID { get; set; }
        [JsonProperty("vin")] public string Vin { get; set; }
        [JsonProperty("ramki")] public List<string> Ramki { get; set; }
        [JsonProperty("model")] public string Model { get; set; }
    }

    public class VinData
    {
        [JsonProperty("vin")] public string Vin { get; set; }
        [JsonProperty("status")] public string Status { get; set; }
        [JsonProperty("data")] public IDictionary<string, string> Data { get; set; }
    }
}
