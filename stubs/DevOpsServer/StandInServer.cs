// Stand-in for the Azure DevOps server, for runs and tests on this machine: it holds work items and
// attachments in memory and answers the two work item tracking requests that the program sends.
// Start: dotnet run --project stubs/DevOpsServer -- URL TOKEN ID...
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace DevOpsServer
{
    public class StandInServer
    {
        public Dictionary<Guid, byte[]> Attachments { get; } = new Dictionary<Guid, byte[]>();
        public Dictionary<int, JsonObject> WorkItems { get; } = new Dictionary<int, JsonObject>();
        private readonly HttpListener _listener = new HttpListener();
        private readonly Uri _url;
        private readonly string _token;

        public StandInServer(string url, string token, IEnumerable<int> ids)
        {
            _url = new Uri(url.TrimEnd('/') + "/");
            _token = token;
            foreach (int id in ids)
            {
                // Seeded items carry only id, rev and relations; the real service also returns
                // fields and a url for each item.
                WorkItems[id] = new JsonObject { ["id"] = id, ["rev"] = 1, ["relations"] = new JsonArray() };
            }
            _listener.Prefixes.Add(_url.AbsoluteUri);
        }

        public static void Main(string[] args)
        {
            new StandInServer(args[0], args[1], args.Skip(2).Select(int.Parse)).Start();
            Console.WriteLine("Listening on {0}", args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            _listener.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    Handle(await _listener.GetContextAsync());
                }
            });
        }

        private void Handle(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath.Substring(_url.AbsolutePath.Length);
            var body = new MemoryStream();
            request.InputStream.CopyTo(body);
            string authorization = request.Headers["Authorization"] ?? string.Empty;
            string password = authorization.StartsWith("Basic ")
                ? Encoding.UTF8.GetString(Convert.FromBase64String(authorization.Substring(6))).Split(':', 2).ElementAtOrDefault(1)
                : null;
            int status;
            JsonNode answer;
            if (password != _token)
            {
                status = 401;
                answer = new JsonObject { ["message"] = "Bad personal access token" };
            }
            else if (request.HttpMethod == "POST" && path == "_apis/wit/attachments")
            {
                Guid id = Guid.NewGuid();
                Attachments[id] = body.ToArray();
                status = 201;
                // This url has no handler here, so a GET on it answers 404, where the real service
                // serves the stored file.
                answer = new JsonObject { ["id"] = id, ["url"] = _url.AbsoluteUri + "_apis/wit/attachments/" + id };
                Console.WriteLine("Stored attachment {0} ({1} bytes) as {2}", request.QueryString["fileName"], body.Length, id);
            }
            else if (request.HttpMethod == "PATCH" && path.StartsWith("_apis/wit/workitems/")
                && int.TryParse(path.Substring(20), out int number) && WorkItems.TryGetValue(number, out JsonObject workItem))
            {
                var urls = new List<string>();
                foreach (JsonNode operation in JsonNode.Parse(body.ToArray()).AsArray())
                {
                    // Only add operations on /relations/- are applied and any other operation is
                    // skipped without error, while the real service applies field and other
                    // patches or rejects them.
                    if ((string)operation["op"] == "add" && (string)operation["path"] == "/relations/-")
                    {
                        workItem["relations"].AsArray().Add(operation["value"].DeepClone());
                        urls.Add((string)operation["value"]["url"]);
                    }
                }
                workItem["rev"] = (int)workItem["rev"] + 1;
                status = 200;
                answer = workItem;
                Console.WriteLine("Linked work item {0}, rev {1}: {2}", number, workItem["rev"], string.Join(" ", urls));
            }
            else
            {
                status = 404;
                answer = new JsonObject { ["message"] = "Not found: " + path };
            }
            if (status >= 400)
            {
                Console.WriteLine("{0} {1} {2}: {3}", status, request.HttpMethod, request.Url.AbsolutePath, answer["message"]);
            }
            byte[] bytes = Encoding.UTF8.GetBytes(answer.ToJsonString());
            context.Response.StatusCode = status;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes);
            context.Response.Close();
        }
    }
}
