// Stand-in host, not a real server: starts the TeamCity, BitBucket Server, two Jira and SQL
// Server stand-ins from one JSON data file (ports, credentials and seeded data), prints one line
// when they listen, and runs until stopped.
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace Stubs {
    static class StubHost {
        static int Main(string[] args) {
            if (args.Length != 1) {
                Console.Error.WriteLine("Usage: Stubs <data.json>");
                return 1;
            }
            var data = JObject.Parse(File.ReadAllText(args[0]));
            new TeamCityStub((JObject)data["teamCity"]).Start();
            new BitBucketStub((JObject)data["bitBucket"]).Start();
            new JiraStub((JObject)data["jira"]).Start();
            new JiraStub((JObject)data["jiraETools"]).Start();
            new SqlServerStub((JObject)data["sqlServer"]).Start();
            Console.WriteLine("Stand-ins listening.");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
