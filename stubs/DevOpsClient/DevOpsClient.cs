// Stand-in for the Azure DevOps client package (not served here): only the types and members that
// the program calls, sending the work item tracking REST requests with HttpClient.
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi.Patch;
using Microsoft.VisualStudio.Services.WebApi.Patch.Json;

namespace Microsoft.VisualStudio.Services.Common
{
    public class VssBasicCredential
    {
        internal readonly string UserName;
        internal readonly string Password;

        public VssBasicCredential(string userName, string password)
        {
            UserName = userName;
            Password = password;
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public class VssConnection
    {
        private readonly Uri _baseUrl;
        private readonly VssBasicCredential _credential;

        public VssConnection(Uri baseUrl, VssBasicCredential credential)
        {
            _baseUrl = baseUrl;
            _credential = credential;
        }

        public T GetClient<T>()
        {
            return (T)Activator.CreateInstance(typeof(T), _baseUrl, _credential);
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch
{
    /// <summary>
    /// Only Add is defined here; the library's Operation enum also has Remove, Replace, Move, Copy
    /// and Test.
    /// </summary>
    public enum Operation
    {
        Add
    }
}

namespace Microsoft.VisualStudio.Services.WebApi.Patch.Json
{
    public class JsonPatchOperation
    {
        public Operation Operation { get; set; }
        public string Path { get; set; }
        public object Value { get; set; }
    }

    public class JsonPatchDocument : List<JsonPatchOperation>
    {
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class AttachmentReference
    {
        public Guid Id { get; set; }
        public string Url { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public int? Rev { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    public class WorkItemTrackingHttpClient
    {
        private readonly HttpClient _http = new HttpClient();
        private readonly string _baseUrl;

        public WorkItemTrackingHttpClient(Uri baseUrl, VssBasicCredential credential)
        {
            _baseUrl = baseUrl.AbsoluteUri.TrimEnd('/');
            byte[] pair = Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password);
            _http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(pair));
        }

        public async Task<AttachmentReference> CreateAttachmentAsync(string fileName, string uploadType = null)
        {
            var content = new ByteArrayContent(await File.ReadAllBytesAsync(fileName).ConfigureAwait(false));
            content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            string query = "?fileName=" + Uri.EscapeDataString(Path.GetFileName(fileName)) + "&uploadType=" + uploadType;
            // No api-version query parameter is sent in this stub, unlike the library client,
            // which adds one to its requests.
            JsonElement answer = await SendAsync(HttpMethod.Post, "/_apis/wit/attachments" + query, content).ConfigureAwait(false);
            return new AttachmentReference { Id = answer.GetProperty("id").GetGuid(), Url = answer.GetProperty("url").GetString() };
        }

        public async Task<WorkItem> UpdateWorkItemAsync(JsonPatchDocument document, int id)
        {
            var operations = document.Select(o => new { op = o.Operation.ToString().ToLowerInvariant(), path = o.Path, value = o.Value });
            var content = new StringContent(JsonSerializer.Serialize(operations), Encoding.UTF8, "application/json-patch+json");
            JsonElement answer = await SendAsync(HttpMethod.Patch, "/_apis/wit/workitems/" + id, content).ConfigureAwait(false);
            // Only Id and Rev are read back here, whereas the library client returns the whole
            // work item, with Fields, Relations and Url filled.
            return new WorkItem { Id = answer.GetProperty("id").GetInt32(), Rev = answer.GetProperty("rev").GetInt32() };
        }

        private async Task<JsonElement> SendAsync(HttpMethod method, string path, HttpContent content)
        {
            using HttpResponseMessage response = await _http.SendAsync(new HttpRequestMessage(method, _baseUrl + path) { Content = content }).ConfigureAwait(false);
            string text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Failures throw HttpRequestException here; the library client throws
                // VssServiceException types instead.
                throw new HttpRequestException($"{(int)response.StatusCode} {response.ReasonPhrase}: {text}");
            }
            return JsonDocument.Parse(text).RootElement;
        }
    }
}
