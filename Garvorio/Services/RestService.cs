/*
 * HTTP client for the server API under Utils.BaseUrl: it builds URIs, sends JSON or multipart
 * bodies and deserializes replies with Newtonsoft. A single static HttpClient serves every
 * instance, so the Authorization header set by UpdateAuthentication goes out on all later requests
 * until it is cleared. Most methods report failure as null or default, but which exceptions they
 * catch differs from method to method, and Upload reports failure in the returned object's Name.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Net.Http.Headers;
using System.IO;
using System.Net;
using System.Threading;
using System.Linq;

using Plugin.Media.Abstractions;
using Xamarin.Forms;
using Xamarin.Essentials;

using Garvorio.Models;
using Garvorio.Utils;

using Newtonsoft.Json;

namespace Garvorio.Services
{
    public class RestService : IRestService
    {
        /// <summary>
        /// Static, so its connections and default headers are shared by every RestService.
        /// </summary>
        static HttpClient _client = new HttpClient();

        public RestService()
        {
        }

        public async Task<bool> GarvoRioReachable()
        {
            var uri = UriForEndpoint("status");
            // The token cancels after REACHABLE_TIMEOUT milliseconds; a timeout gives false, while
            // other failures such as an unreachable host still throw to the caller.
            var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromMilliseconds(Constants.REACHABLE_TIMEOUT));
            try
            {
                var response = await _client.GetAsync(uri, cts.Token);
                // Any status other than 200, even another success code, counts as unreachable.
                return response.StatusCode == HttpStatusCode.OK;
            }
            catch (TaskCanceledException)
            {
                return false;
            }
        }

        public bool HasWifi()
        {
            return HasConnectionProfile(ConnectionProfile.WiFi);
        }

        public bool HasCellular()
        {
            return HasConnectionProfile(ConnectionProfile.Cellular);
        }

        bool HasConnectionProfile(ConnectionProfile profile)
        {
            // Xamarin.Essentials lists every active connection type, so a device on both Wi-Fi and
            // cellular passes both checks.
            var profiles = Connectivity.ConnectionProfiles;
            if (profiles.Contains(profile))
            {
                return true;
            }

            return false;
        }

        public async Task<List<T>> GetAll<T>(string endpoint, double timeout = Constants.DEFAULT_HTTP_TIMEOUT)
        {
            var uri = UriForEndpoint(endpoint);
            // Here timeout is in milliseconds; a cancel and a non-success status both return null,
            // but other exceptions propagate.
            var cts = new CancellationTokenSource();
            cts.CancelAfter(TimeSpan.FromMilliseconds(timeout));
            try
            {
                var response = await _client.GetAsync(uri, cts.Token);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<List<T>>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (TaskCanceledException) { }
            return default;
        }

        public async Task<T> Get<T>(string endpoint, string id)
        {
            var uri = UriForEndpoint(endpoint, id);
            // No token here, so only the HttpClient's own timeout bounds the call; a non-success
            // status gives default(T).
            var response = await _client.GetAsync(uri);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            return default;
        }

        public async Task<bool> Delete(string endpoint, string id)
        {
            var uri = UriForEndpoint(endpoint, id);
            // True only for a success status; transport errors throw.
            var response = await _client.DeleteAsync(uri);
            if (response.IsSuccessStatusCode)
            {
                return true;
            }
            return false;
        }

        public async Task<T> Post<T>(string endpoint, T entity)
        {
            var uri = UriForEndpoint(endpoint);
            // Any exception, including a JSON error, is swallowed and gives default, so callers
            // such as SyncService treat null as a failed post.
            try
            {
                var content = new StringContent(JsonConvert.SerializeObject(entity), Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {

            }
            return default;
        }

        public async Task<LoginReply> Login(string username, string password)
        {
            try
            {
                // Posts the credentials as JSON to "login"; any exception or non-success status
                // returns null, which the caller has to treat as a failed login.
                var creds = new Credentials()
                {
                    Username = username,
                    Password = password
                };
                var uri = UriForEndpoint("login");

                var content = new StringContent(JsonConvert.SerializeObject(creds), Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<LoginReply>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {

            }

            return default;
        }

        public async Task<LoginReply> Register(string username, string password, string email)
        {
            try
            {
                var uri = UriForEndpoint("register");

                // Same flow as Login, posting the username, password and email to "register".
                var content = new StringContent(JsonConvert.SerializeObject(new Registration() { Username = username, Password = password, Email = email }), Encoding.UTF8, "application/json");
                var response = await _client.PostAsync(uri, content);
                if (response.IsSuccessStatusCode)
                {
                    return JsonConvert.DeserializeObject<LoginReply>(await response.Content.ReadAsStringAsync());
                }
            }
            catch (Exception)
            {

            }

            return default;
        }

        public void UpdateAuthentication(string username, string token)
        {
            // Removing first keeps a single Authorization value across calls, and
            // TryAddWithoutValidation lets the raw "username:token" text through without header
            // format parsing.
            _client.DefaultRequestHeaders.Remove("Authorization");
            var value = $"{username}:{token}";
            _client.DefaultRequestHeaders.TryAddWithoutValidation("Authorization", value);
        }

        public void ClearHeader(string headerName)
        {
            _client.DefaultRequestHeaders.Remove(headerName);
            return;
        }

        /// <summary>
        /// Joins the parts with slashes and skips empty ones: ("models", "42", "upload") gives
        /// {BaseUrl}/models/42/upload and ("models") gives {BaseUrl}/models. A null id or suffix is
        /// not equal to "", so it adds a trailing slash.
        /// </summary>
        Uri UriForEndpoint(string endpoint, string id = "", string endpointSuffix = "")
        {
            string uriString = $"{Utils.Utils.BaseUrl}/{endpoint}";
            if (id != "")
            {
                uriString = $"{uriString}/{id}";
            }
            if (endpointSuffix != "")
            {
                uriString = $"{uriString}/{endpointSuffix}";
            }

            return new Uri(uriString);
        }

        public async Task Update<T>(T item) where T : Base
        {
            Uri endpoint;
            // Only Inference is handled; the item is PUT to {BaseUrl}/inferences/{Id} and the
            // reply is not read.
            if (typeof(T) == typeof(Inference))
            {
                endpoint = UriForEndpoint("inferences");
            }
            else
            {
                throw new NotImplementedException();
            }
            var itemString = await Task.Run(() => JsonConvert.SerializeObject(item));
            var content = new StringContent(itemString, Encoding.UTF8, "application/json");
            await _client.PutAsync($"{endpoint}/{item.Id}", content);
        }

        public async Task<T> Upload<T>(string id, string endpoint, string path, string endpointSuffix = "", string endpointParam = "") where T : NameBase, new()
        {
            var uri = UriForEndpoint(endpoint, id, endpointSuffix);
            MultipartFormDataContent form = new MultipartFormDataContent();
            // The file is read before the try block, so a missing or unreadable path throws to the
            // caller instead of coming back in Name.
            ByteArrayContent fileContent = new ByteArrayContent(File.ReadAllBytes(path));
            // The multipart file name is the last '/' segment, so "/data/img/a.jpg" is sent as
            // "a.jpg".
            var pathSegments = path.Split('/');
            var fileName = pathSegments[pathSegments.Length - 1];
            form.Add(fileContent, "file", fileName);
            try
            {
                var response = await _client.PostAsync(uri, form);
                // A 404 returns a new T whose Name is "NotFound"; the body of any other status,
                // failed ones included, is deserialized as T, and callers check its Id to see
                // whether the upload worked.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    var result = new T();
                    result.Name = HttpStatusCode.NotFound.ToString();
                    return result;
                }
                return JsonConvert.DeserializeObject<T>(await response.Content.ReadAsStringAsync());
            }
            catch (Exception e)
            {
                // Exceptions come back as a new T that carries the exception text in Name.
                var result = new T();
                result.Name = e.ToString();
                return result;
            }
        }

        public async Task<T> Infer<T>(string modelId, MediaFile file) where T : NameBase, new()
        {
            // Posts the media file to {BaseUrl}/inferences/{modelId}.
            return await Upload<T>(modelId, "inferences", file.Path);
        }

        public async Task<T> UploadAsset<T>(string id, string path, string endpointParam = "") where T : SyncItem, new()
        {
            var endpoint = "";
            // An explicit endpoint wins; otherwise only Inference maps to "inferences" and any
            // other type throws NotSupportedException. The upload goes to {endpoint}/{id}/upload.
            if (!string.IsNullOrEmpty(endpointParam))
            {
                endpoint = endpointParam;
            }
            else if (typeof(T) == typeof(Inference))
            {
                endpoint = "inferences";
            }
            else
            {
                throw new NotSupportedException();
            }

            return await Upload<T>(id, endpoint, path, "upload");
        }

        // Adding training requests
        public async Task<TrainingRequest> AddTrainingRequest(TrainingRequest req)
        {
            // Posts the request as JSON to "trainingrequests"; a non-success status returns null,
            // while transport errors throw.
            var uri = UriForEndpoint("trainingrequests");

            var itemString = await Task.Run(() => JsonConvert.SerializeObject(req));
            var content = new StringContent(itemString, Encoding.UTF8, "application/json");
            var response = await _client.PostAsync(uri, content);
            if (response.IsSuccessStatusCode)
            {
                return JsonConvert.DeserializeObject<TrainingRequest>(await response.Content.ReadAsStringAsync());
            }
            return default;
        }

        public async Task<Stream> Download(string modelId, string assetType)
        {
            Stream result;
            var endpoint = UriForEndpoint("models");
            // Builds {BaseUrl}/models/{modelId}/download/{assetType} by joining strings onto the
            // URI.
            var path = $"{endpoint}/{modelId}/download/{assetType}";
            var cts = new CancellationTokenSource();
            // DOWNLOAD_TIMEOUT is read as minutes here, unlike the millisecond timeouts above.
            cts.CancelAfter(TimeSpan.FromMinutes(Constants.DOWNLOAD_TIMEOUT));
            try
            {
                // By default GetAsync reads the whole body before it returns, so the stream is
                // already in memory; any failure, including a non-success status caught by
                // EnsureSuccessStatusCode, gives null.
                var response = await _client.GetAsync(path, cts.Token);
                response.EnsureSuccessStatusCode();
                result = await response.Content.ReadAsStreamAsync();
            }
            catch (Exception)
            {
                result = default;
            }
            return result;
        }
    }
}
