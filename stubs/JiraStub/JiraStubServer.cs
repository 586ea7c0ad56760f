// A stand-in for a Jira server, not Jira itself: it serves only the two REST calls that
// JiraRestLibrary makes (create an issue, add attachments to it) and keeps what it gets in memory.
// Settings: --urls, --user, --password, --projects (comma-separated project keys).
using System.Text;
using System.Text.Json;

namespace JiraStub
{
    public class StubIssue
    {
        public string Id;
        public string Key;
        public Dictionary<string, JsonElement> Fields;
        public List<(string FileName, byte[] Data)> Attachments = new List<(string, byte[])>();
    }

    public class JiraStubServer
    {
        public readonly WebApplication App;
        public readonly Dictionary<string, StubIssue> Issues = new Dictionary<string, StubIssue>();
        readonly Dictionary<string, int> m_IssueCounts = new Dictionary<string, int>();
        readonly string m_Authorization;

        public static Task Main(string[] args)
        {
            return new JiraStubServer(args).App.RunAsync();
        }

        public JiraStubServer(string[] args)
        {
            WebApplicationBuilder builder = WebApplication.CreateBuilder(args);
            // Keeps the stand-in's own lines readable among ASP.NET's request logging.
            builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
            App = builder.Build();
            string credentials = App.Configuration["user"] + ":" + App.Configuration["password"];
            m_Authorization = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials));
            foreach (string project in (App.Configuration["projects"] ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries))
            {
                m_IssueCounts[project.Trim()] = 0;
            }
            App.MapPost("/rest/api/2/issue/", CreateIssue);
            App.MapPost("/rest/api/2/issue/{key}/attachments", AddAttachments);
        }

        bool IsAuthorized(HttpRequest request)
        {
            return request.Headers.Authorization == m_Authorization;
        }

        static IResult FieldError(string field, string message)
        {
            return Results.BadRequest(new { errorMessages = new string[0], errors = new Dictionary<string, string> { [field] = message } });
        }

        async Task<IResult> CreateIssue(HttpRequest request)
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }
            using JsonDocument body = await JsonDocument.ParseAsync(request.Body);
            JsonElement fields = body.RootElement.GetProperty("fields");
            string project = fields.TryGetProperty("project", out JsonElement p) && p.TryGetProperty("key", out JsonElement k) ? k.GetString() : null;
            string summary = fields.TryGetProperty("summary", out JsonElement s) ? s.GetString() : null;
            lock (Issues)
            {
                // Only the project and the summary are checked. Real Jira also rejects a create
                // request without an issue type, but this stub accepts one.
                if (project == null || !m_IssueCounts.ContainsKey(project))
                {
                    return FieldError("project", "valid project is required");
                }
                if (string.IsNullOrWhiteSpace(summary))
                {
                    return FieldError("summary", "You must specify a summary of the issue.");
                }
                StubIssue issue = new StubIssue
                {
                    Id = (10000 + Issues.Count).ToString(),
                    Key = project + "-" + ++m_IssueCounts[project],
                    Fields = fields.EnumerateObject().ToDictionary(f => f.Name, f => f.Value.Clone())
                };
                Issues[issue.Key] = issue;
                Console.WriteLine("{0} {1}", issue.Key, JsonSerializer.Serialize(issue.Fields));
                string self = string.Format("{0}://{1}/rest/api/2/issue/{2}", request.Scheme, request.Host, issue.Id);
                return Results.Created(self, new { id = issue.Id, key = issue.Key, self });
            }
        }

        async Task<IResult> AddAttachments(HttpRequest request, string key)
        {
            if (!IsAuthorized(request))
            {
                return Results.Unauthorized();
            }
            if (request.Headers["X-Atlassian-Token"] != "nocheck")
            {
                return Results.StatusCode(StatusCodes.Status403Forbidden);
            }
            IFormCollection form = await request.ReadFormAsync();
            lock (Issues)
            {
                // Issues are looked up only by key, so a numeric issue id, which real Jira also
                // accepts on this route, gets 404 from this stub.
                if (!Issues.TryGetValue(key, out StubIssue issue))
                {
                    return Results.NotFound();
                }
                var added = new List<object>();
                foreach (IFormFile file in form.Files.GetFiles("file"))
                {
                    using MemoryStream data = new MemoryStream();
                    file.CopyTo(data);
                    issue.Attachments.Add((file.FileName, data.ToArray()));
                    Console.WriteLine("{0} attachment {1} ({2} bytes)", key, file.FileName, data.Length);
                    added.Add(new { filename = file.FileName, size = data.Length });
                }
                return Results.Json(added);
            }
        }
    }
}
