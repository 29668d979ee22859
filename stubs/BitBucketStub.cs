// Stand-in, not the real server: BitBucket Server's commit and pull-request REST calls for the
// projects and repositories in the data file.
using System;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;

namespace Stubs {
    /// <summary>
    /// Pull-request commits come back with values only, none of Bitbucket Server's paging fields,
    /// so any client sees one page.
    /// </summary>
    class BitBucketStub : HttpStub {
        readonly JObject _projects;

        public BitBucketStub(JObject config) : base(config) {
            _projects = (JObject)config["projects"] ?? new JObject();
        }

        // rest/api/1.0/projects/{p}/repos/{r}/commits/{id}
        // rest/api/1.0/projects/{p}/repos/{r}/pull-requests/{id}[/commits]
        protected override void Handle(HttpListenerContext context, string path, string body) {
            var parts = path.Trim('/').Split('/').Select(WebUtility.UrlDecode).ToArray();
            var repository = parts.Length >= 9 && string.Join("/", parts.Take(4)) == "rest/api/1.0/projects" && parts[5] == "repos"
                ? _projects[parts[4]]?[parts[6]] : null;
            JToken answer = null;
            if (repository != null && parts[7] == "commits" && parts.Length == 9) {
                var commit = FindCommit(repository, parts[8]);
                if (commit != null)
                    answer = new JObject(
                        new JProperty("id", commit["id"]),
                        new JProperty("displayId", ((string)commit["id"]).Substring(0, Math.Min(11, ((string)commit["id"]).Length))),
                        new JProperty("message", commit["message"]),
                        new JProperty("parents", new JArray(((JArray)commit["parents"] ?? new JArray()).Select(p => new JObject(new JProperty("id", p))))));
            } else if (repository != null && parts[7] == "pull-requests") {
                var pullRequest = ((JArray)repository["pullRequests"] ?? new JArray()).FirstOrDefault(p => (string)p["id"] == parts[8]);
                if (pullRequest != null && parts.Length == 9)
                    answer = new JObject(
                        new JProperty("id", pullRequest["id"]),
                        new JProperty("title", pullRequest["title"]),
                        new JProperty("toRef", new JObject(new JProperty("displayId", pullRequest["toRef"]))));
                else if (pullRequest != null && parts.Length == 10 && parts[9] == "commits")
                    answer = new JObject(
                        new JProperty("values", new JArray(((JArray)pullRequest["commits"] ?? new JArray())
                            .Select(id => new JObject(new JProperty("id", id))))));
            }
            if (answer == null) Reply(context, 404, "{\"errors\":[{\"message\":\"not found\"}]}", "application/json");
            else ReplyJson(context, answer);
        }

        static JToken FindCommit(JToken repository, string id) =>
            ((JArray)repository["commits"] ?? new JArray()).FirstOrDefault(c => (string)c["id"] == id);
    }
}
