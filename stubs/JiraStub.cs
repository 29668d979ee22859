// Stand-in, not the real server: one Jira instance's field list, issue fields with editmeta,
// field edits and transitions, for the issues in the data file. What the program writes is kept
// in memory and shows in later reads.
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs {
    class JiraStub : HttpStub {
        const string Base = "/rest/api/latest/";
        readonly JArray _fields;
        readonly JObject _issues;

        public JiraStub(JObject config) : base(config) {
            _fields = (JArray)config["fields"] ?? new JArray();
            _issues = (JObject)config["issues"] ?? new JObject();
        }

        protected override void Handle(HttpListenerContext context, string path, string body) {
            var method = context.Request.HttpMethod;
            var parts = path.StartsWith(Base) ? path.Substring(Base.Length).Split('/').Select(WebUtility.UrlDecode).ToArray() : new string[0];
            if (method == "GET" && parts.Length == 1 && parts[0] == "field") {
                ReplyJson(context, _fields);
                return;
            }
            var issue = parts.Length >= 2 && parts[0] == "issue" ? (JObject)_issues[parts[1]] : null;
            if (issue == null) {
                Reply(context, 404, "{\"errorMessages\":[\"Issue Does Not Exist\"]}", "application/json");
                return;
            }
            var values = (JObject)(issue["fields"] ?? (issue["fields"] = new JObject()));
            var editable = ((JArray)issue["editable"] ?? new JArray()).Select(f => (string)f).ToList();
            var transitions = (JArray)issue["transitions"] ?? new JArray();
            if (parts.Length == 2 && method == "GET") {
                var requested = (context.Request.QueryString["fields"]?.Split(',') ?? values.Properties().Select(p => p.Name).ToArray())
                    .Where(f => f != "").ToList();
                // The reply holds only key and fields, without the id and self that Jira also
                // gives.
                var answer = new JObject(
                    new JProperty("key", parts[1]),
                    new JProperty("fields", new JObject(requested.Select(f => new JProperty(f, values[f] ?? JValue.CreateNull())))));
                // Each editable field's editmeta is an empty object, where Jira gives its name,
                // schema, required flag and allowed operations.
                if (context.Request.QueryString["expand"] == "editmeta")
                    answer.Add("editmeta", new JObject(new JProperty("fields",
                        new JObject(requested.Where(editable.Contains).Select(f => new JProperty(f, new JObject()))))));
                ReplyJson(context, answer);
            } else if (parts.Length == 2 && method == "PUT") {
                var update = (JObject)JObject.Parse(body)["fields"];
                var notEditable = update.Properties().Select(p => p.Name).Where(f => !editable.Contains(f)).ToList();
                if (notEditable.Any()) {
                    Reply(context, 400, new JObject(new JProperty("errors", new JObject(notEditable.Select(f =>
                        new JProperty(f, "Field '" + f + "' cannot be set. It is not on the appropriate screen, or unknown."))))).ToString(), "application/json");
                    return;
                }
                Store(values, update);
                Reply(context, 204, "");
            } else if (parts.Length == 3 && parts[2] == "transitions" && method == "GET") {
                ReplyJson(context, new JObject(new JProperty("transitions", transitions)));
            } else if (parts.Length == 3 && parts[2] == "transitions" && method == "POST") {
                var request = JObject.Parse(body);
                var id = (string)request["transition"]?["id"];
                if (!transitions.Any(t => (string)t["id"] == id)) {
                    Reply(context, 400, "{\"errorMessages\":[\"It seems that you have tried to perform a workflow operation that is not valid.\"]}", "application/json");
                    return;
                }
                // Fields sent with a transition are stored without PUT's editable check, and the
                // issue keeps its status and transitions, whereas Jira moves it to the
                // transition's target status.
                Store(values, (JObject)request["fields"] ?? new JObject());
                Reply(context, 204, "");
            } else {
                Reply(context, 404, "{\"errorMessages\":[\"Not found\"]}", "application/json");
            }
        }

        static void Store(JObject values, JObject update) {
            foreach (var field in update.Properties()) values[field.Name] = field.Value;
        }
    }
}
