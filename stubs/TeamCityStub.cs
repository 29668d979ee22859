// Stand-in, not the real server: TeamCity's REST build query, answered from the builds in the
// data file. Like the real server it asks for Basic credentials with a 401 challenge first.
using System.Net;
using System.Xml.Linq;
using Newtonsoft.Json.Linq;

namespace Stubs {
    class TeamCityStub : HttpStub {
        const string BuildPath = "/httpAuth/app/rest/builds/id:";
        readonly JObject _builds;

        public TeamCityStub(JObject config) : base(config) {
            _builds = (JObject)config["builds"] ?? new JObject();
        }

        protected override void Handle(HttpListenerContext context, string path, string body) {
            var build = path.StartsWith(BuildPath) ? _builds[WebUtility.UrlDecode(path.Substring(BuildPath.Length))] : null;
            if (build == null) {
                Reply(context, 404, "No build found by locator");
                return;
            }
            // The reply holds only these fields, each set to an empty string when the data lacks
            // it; the real server's build element also carries attributes such as id, number,
            // status and state.
            var xml = new XElement("build",
                new XAttribute("buildTypeId", (string)build["buildTypeId"] ?? ""),
                new XAttribute("branchName", (string)build["branchName"] ?? ""),
                new XElement("buildType",
                    new XAttribute("name", (string)build["buildTypeName"] ?? ""),
                    new XAttribute("projectId", (string)build["projectId"] ?? ""),
                    new XAttribute("projectName", (string)build["projectName"] ?? "")),
                new XElement("startDate", (string)build["startDate"] ?? ""),
                new XElement("revisions",
                    new XElement("revision",
                        new XAttribute("version", (string)build["revision"] ?? ""),
                        new XAttribute("vcsBranchName", (string)build["vcsBranchName"] ?? ""))),
                new XElement("properties",
                    new XElement("property", new XAttribute("name", "repository"), new XAttribute("value", (string)build["repository"] ?? ""))));
            Reply(context, 200, xml.ToString(), "application/xml");
        }
    }
}
