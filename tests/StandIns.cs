using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using Newtonsoft.Json.Linq;
using Npgsql;
using Xunit;

// The stand-ins share one PostgreSQL database, which each start loads afresh.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TellJiraBitBucketBuildIsDone.Tests {
    /// <summary>
    /// Starts the stand-ins from stubs/ as their own process, from the example data with free
    /// loopback ports, and runs the built program against them as a CI server would.
    /// </summary>
    sealed class StandIns : IDisposable {
        public static readonly string Root = FindRoot();
        /// <summary>
        /// The trailing separator is trimmed so that DirectoryInfo names the framework folder, and
        /// its parent is then the build configuration, for example Debug in bin/Debug/net10.0.
        /// </summary>
        static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar)).Parent.Name;
        public static readonly string ProgramDirectory = Path.Combine(Root, "src", "bin", Configuration, "net10.0");

        public readonly JObject Data;
        Process _process;

        public StandIns() {
            Data = JObject.Parse(File.ReadAllText(Path.Combine(Root, "stubs", "example.json")));
            foreach (var server in new[] { "teamCity", "bitBucket", "jira", "jiraETools", "sqlServer" })
                Data[server]["port"] = FreePort();
        }

        static string FindRoot() {
            var directory = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(directory.FullName, "TellJiraBitBucketBuildIsDone.sln"))) directory = directory.Parent;
            return directory.FullName;
        }

        static int FreePort() {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Writes the data file and starts the stand-ins; the data may be changed first.</summary>
        public StandIns Start() {
            var dataFile = Path.GetTempFileName();
            File.WriteAllText(dataFile, Data.ToString());
            _process = Process.Start(new ProcessStartInfo("dotnet") {
                ArgumentList = { Path.Combine(Root, "stubs", "bin", Configuration, "net10.0", "Stubs.dll"), dataFile },
                RedirectStandardOutput = true, RedirectStandardError = true
            });
            var line = _process.StandardOutput.ReadLine();
            if (line != "Stand-ins listening.") throw new InvalidOperationException("Stand-ins did not start: " + line + _process.StandardError.ReadToEnd());
            return this;
        }

        string Url(string server, string path = "") => $"http://127.0.0.1:{Data[server]["port"]}/{path}";

        /// <summary>Endpoints and credentials for every server, as the command line gives them.</summary>
        public List<string> Options(bool credentials = true) {
            var options = new List<string> {
                "-p:DEMO", "-r:demo-repo", "-b:TC:" + Url("teamCity"), "-b:BB:" + Url("bitBucket"),
                "-b:J:" + Url("jira", "rest/api/latest/"), "-b:JE:" + Url("jiraETools", "rest/api/latest/"),
                "-vs:127.0.0.1," + Data["sqlServer"]["port"], "-vd:vssdatabase"
            };
            if (credentials)
                options.AddRange(new[] { "-cr:TC:tc:tcpass", "-cr:BB:bb:bbpass", "-cr:J:jira:jirapass", "-cr:JE:etools:etoolspass", "-cr:V:vss:vsspass" });
            return options;
        }

        public static (int Code, string Out, string Error) Run(IEnumerable<string> args, string programDirectory = null) {
            var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add(Path.Combine(programDirectory ?? ProgramDirectory, "TellJiraBitBucketBuildIsDone.dll"));
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using (var process = Process.Start(start)) {
                // Standard error is read in the background while standard output is read to its
                // end, so neither pipe can fill and stall the program. The wait is 120 seconds at
                // most.
                var error = process.StandardError.ReadToEndAsync();
                var output = process.StandardOutput.ReadToEnd();
                Assert.True(process.WaitForExit(120000), "The program did not end.");
                return (process.ExitCode, output, error.Result);
            }
        }

        public (int Code, string Out, string Error) Run(params string[] args) => Run(Options().Concat(args));

        /// <summary>One field of an issue as the Jira stand-in holds it, looked up by field name.</summary>
        public string JiraField(string server, string issue, string fieldName) {
            // The field id comes from the data's field list, so a name that is not listed throws
            // here. A field the issue does not hold comes back as null.
            var fieldId = (string)Data[server]["fields"].First(f => (string)f["name"] == fieldName)["id"];
            using (var client = new HttpClient()) {
                client.DefaultRequestHeaders.Add("Authorization", "Basic " + Convert.ToBase64String(
                    Encoding.UTF8.GetBytes($"{Data[server]["user"]}:{Data[server]["password"]}")));
                var json = JObject.Parse(client.GetStringAsync(Url(server, $"rest/api/latest/issue/{issue}?fields={fieldId}")).Result);
                return (string)json["fields"][fieldId];
            }
        }

        public JiraXfc Jira(string server) => new JiraXfc {
            BaseUrl = Url(server, "rest/api/latest/"), Username = (string)Data[server]["user"], Password = (string)Data[server]["password"],
            EToolsStyle = server == "jiraETools"
        };

        public BitBucketXfc BitBucket() => new BitBucketXfc {
            BitBucketBaseUri = new Uri(Url("bitBucket")), BitBucketUser = (string)Data["bitBucket"]["user"],
            BitBucketPassword = (string)Data["bitBucket"]["password"], CredentialCache = new CredentialCache(), Project = "DEMO", Repository = "demo-repo"
        };

        /// <summary>The first column of every row of a query on the PostgreSQL behind the SQL Server stand-in.</summary>
        public List<string> Query(string sql, params object[] values) {
            // The PostgreSQL connection string comes from the data file, and the search path dbo
            // lets queries name tables without a schema. The values are bound in order as $1, $2
            // and so on.
            var connection = new NpgsqlConnectionStringBuilder((string)Data["sqlServer"]["postgres"]) { SearchPath = "dbo" };
            using (var postgres = new NpgsqlConnection(connection.ConnectionString)) {
                postgres.Open();
                using (var command = new NpgsqlCommand(sql, postgres)) {
                    foreach (var value in values) command.Parameters.Add(new NpgsqlParameter { Value = value });
                    using (var reader = command.ExecuteReader()) {
                        var result = new List<string>();
                        while (reader.Read()) result.Add(Convert.ToString(reader.GetValue(0)));
                        return result;
                    }
                }
            }
        }

        /// <summary>
        /// Only the first four characters of each commit id are kept, sorted, which matches the
        /// short ids the tests compare against.
        /// </summary>
        public List<string> BuildCommits(string buildId) => Query(
            "SELECT left(c.CommitId, 4) FROM bitBucketBuildCommits c JOIN bitbucketbuild b ON b.SN = c.BuildSN WHERE b.BuildId = $1 ORDER BY 1", buildId);

        public List<string> BuildIssues(string buildId) => Query(
            "SELECT i.Issue FROM bitBucketBuildIssues i JOIN bitbucketbuild b ON b.SN = i.BuildSN WHERE b.BuildId = $1 ORDER BY 1", buildId);

        public void Dispose() {
            if (_process != null && !_process.HasExited) _process.Kill(true);
        }
    }
}
