using System.IO;
using System.Linq;
using Xunit;

namespace TellJiraBitBucketBuildIsDone.Tests {
    /// <summary>One test a job, each through the built program run as its own process.</summary>
    public class JobTests {
        [Fact]
        public void UsageAndArgumentErrors() {
            // The full option list goes to standard output, and the exit code is still 1, the same
            // as for the usage errors below.
            var full = StandIns.Run(new[] { "-?" });
            Assert.Equal(1, full.Code);
            Assert.Contains("-dryrun Turns off/rollsback", full.Out);

            // With no arguments, standard output gets only a short hint and the reason goes to
            // standard error.
            var none = StandIns.Run(new string[0]);
            Assert.Equal(1, none.Code);
            Assert.Contains("Use -? for the full option list.", none.Out);
            Assert.Contains("Not enough parameters.", none.Error);

            // The third argument is type:branch, and the letter before the colon must be a known
            // build type, such as B or P in these tests.
            var badType = StandIns.Run(new[] { "101", "1.0", "X:main" });
            Assert.Equal(1, badType.Code);
            Assert.Contains("Unrecognized BuildType X", badType.Error);

            // Three positional words are the most accepted, so a fourth word that is not an option
            // is refused.
            var tooMany = StandIns.Run(new[] { "101", "1.0", "B:main", "extra" });
            Assert.Equal(1, tooMany.Code);
            Assert.Contains("Too many parameters", tooMany.Error);

            // An unknown option writes its error and also prints the option list, so standard
            // output holds "Options:".
            var unknown = StandIns.Run(new[] { "101", "1.0", "B:main", "-nosuch" });
            Assert.Equal(1, unknown.Code);
            Assert.Contains("Unrecognized option: -nosuch", unknown.Error);
            Assert.Contains("Options:", unknown.Out);

            // A pull request type with an empty number ends with exit code 250, which is not the
            // usage code 1.
            Assert.Equal(250, StandIns.Run(new[] { "101", "1.0", "P:" }).Code);

            using (var standIns = new StandIns()) {
                // The build's repository is emptied and -r is removed below, so no repository name
                // is left from either source and the program stops with 240.
                standIns.Data["teamCity"]["builds"]["101"]["repository"] = "";
                standIns.Start();
                var options = standIns.Options().Where(o => !o.StartsWith("-r:")).ToList();
                var noRepository = StandIns.Run(new[] { "101", "1.0", "B:main" }.Concat(options));
                Assert.Equal(240, noRepository.Code);
                Assert.Contains("-r option is required", noRepository.Error);
            }
        }

        [Fact]
        public void BranchBuildsWalkBackToTheEarlierBuild() {
            using (var standIns = new StandIns().Start()) {
                // As the first build of the repository, build 101 links its commit's issue DEMO-2.
                var first = standIns.Run("101", "1.0.101", "B:main");
                Assert.Equal(0, first.Code);
                Assert.Contains("Entries added to DEMO-2", first.Out);

                var second = standIns.Run("102", "1.0.102", "B:main");
                Assert.Equal(0, second.Code);
                // 4444 names DEMO-5; 3333 merges pull request #7, whose title names DEMO-3 and DEMO-4;
                // 2222 already belongs to build 101, so the walk ends there.
                Assert.Equal(new[] { "3333", "4444" }, standIns.BuildCommits("102"));
                Assert.Equal(new[] { "DEMO-3", "DEMO-4", "DEMO-5" }, standIns.BuildIssues("102"));
                // The branch is stored once in bitBucketBranch and the build points at it by
                // serial number.
                Assert.Equal(new[] { "main" }, standIns.Query("SELECT n.Name FROM bitbucketbuild b JOIN bitBucketBranch n ON n.SN = b.Branch WHERE b.BuildId = '102'"));
                // The issues that the pull request title names are linked to the merge commit
                // itself.
                Assert.Equal(new[] { "DEMO-3", "DEMO-4" }, standIns.Query("SELECT Issue FROM bitBucketCommitIssues WHERE CommitId LIKE '3333%' ORDER BY 1"));

                // DEMO-2 belongs only to build 101, so build 102 leaves its Release Fixed as it
                // was.
                Assert.Equal("demo-repo-main:1.0.101", standIns.JiraField("jiraETools", "DEMO-2", "Release Fixed"));
                Assert.Equal("demo-repo-main:1.0.102", standIns.JiraField("jiraETools", "DEMO-3", "Release Fixed"));
                Assert.Equal("demo-repo-main:1.0.102", standIns.JiraField("jiraETools", "DEMO-3", "Fixed In"));
                // Once the commits are built, Unbuilt Commits reads as empty.
                Assert.Equal("", standIns.JiraField("jiraETools", "DEMO-3", "Unbuilt Commits"));
                // The text the field held before stays at the top, the table header follows at
                // index 2, and the row for this build comes right under the header.
                var sccData = standIns.JiraField("jiraETools", "DEMO-3", "Scc Data").Split('\n');
                Assert.Equal("Notes kept from the issue's creation", sccData[0]);
                Assert.Equal("||Branch||Version||Build Date||BuildCommit||Commits This Issue||", sccData[2]);
                Assert.StartsWith("|[demo-repo-main|", sccData[3]);
                Assert.Contains("DEMO-3, DEMO-4 Parser rewrite (PR#7)", sccData[3]);

                // A failed commit fetch is not cached as the commit fetched before it.
                var bitBucket = standIns.BitBucket();
                // Fetching a good commit first means the bad id 9999 comes right after a
                // successful fetch, and both the message lookup and the parents lookup must then
                // throw.
                Assert.Equal("DEMO-2 Add build step", bitBucket.CommitMessage("2222222222222222222222222222222222222222"));
                Assert.Throws<System.Net.WebException>(() => bitBucket.CommitMessage("9999"));
                Assert.Throws<System.Net.WebException>(() => bitBucket.CommitParents("9999"));
            }
        }

        [Fact]
        public void PullRequestBuildIsRecordedOnceInJira() {
            using (var standIns = new StandIns()) {
                // Build 104 is a copy of 103, made before Start, so the rerun sees the same
                // TeamCity data for the same pull request.
                standIns.Data["teamCity"]["builds"]["104"] = standIns.Data["teamCity"]["builds"]["103"].DeepClone();
                standIns.Start();
                var build = standIns.Run("103", "1.0.103", "P:8");
                Assert.Equal(0, build.Code);
                Assert.Contains("Entries added to DEMO-6", build.Out);
                // For a pull request build the name is repository, "Pull", target branch and
                // number, here demo-repo-Pull-main-8.
                Assert.Equal("demo-repo-Pull-main-8:1.0.103", standIns.JiraField("jiraETools", "DEMO-6", "Build Fixed"));
                Assert.Equal(new[] { "DEMO-6 New report|main" },
                    standIns.Query("SELECT Title || '|' || Target FROM bitBucketPullRequest WHERE PullRequestId = '8'"));
                Assert.Equal(new[] { "DEMO-6" }, standIns.Query("SELECT Issue FROM bitBucketPullRequestIssues"));
                // The built merge commit is outside the pull request; its parent cccc is the source commit.
                Assert.Equal(new[] { "bbbb", "cccc", "dddd" }, standIns.BuildCommits("103"));
                // The reported commit is the pull request's source commit cccc, not the merge
                // commit that was built.
                Assert.Equal(new[] { "cccc" }, standIns.Query("SELECT left(ReportedCommitId, 4) FROM bitbucketbuild WHERE BuildId = '103'"));

                // The rerun still links DEMO-6 to build 104 in the database, but it adds no Jira
                // entries, and Build Fixed keeps the value from build 103.
                var rerun = standIns.Run("104", "1.0.104", "P:8");
                Assert.Equal(0, rerun.Code);
                Assert.DoesNotContain("Entries added", rerun.Out);
                Assert.Equal(new[] { "DEMO-6" }, standIns.BuildIssues("104"));
                Assert.Equal("demo-repo-Pull-main-8:1.0.103", standIns.JiraField("jiraETools", "DEMO-6", "Build Fixed"));

                // A pull request number that BitBucket does not hold ends with exit code 10.
                var missing = standIns.Run("103", "1.0.103", "P:99");
                Assert.Equal(10, missing.Code);
                Assert.Contains("Pull request 99 does not exist in demo-repo", missing.Error);

                // A failed pull request fetch is not cached as the pull request fetched before it.
                var bitBucket = standIns.BitBucket();
                Assert.Equal("DEMO-6 New report", bitBucket.PullRequestTitle("8"));
                // A missing pull request throws ProgramException, unlike a missing commit, which
                // throws WebException.
                Assert.Throws<ProgramException>(() => bitBucket.PullRequestTitle("99"));
                Assert.Throws<ProgramException>(() => bitBucket.PullRequestDestination("99"));
            }
        }

        [Fact]
        public void DryRunChangesNothingAndDiagnosticsOnlyEcho() {
            using (var standIns = new StandIns().Start()) {
                // The dry run echoes its SQL and reports its Jira entries, but it leaves
                // bitbucketbuild empty and the Jira field never set.
                var dryRun = standIns.Run("102", "1.0.102", "B:main", "-dryrun");
                Assert.Equal(0, dryRun.Code);
                Assert.Contains("SQL Command: dbo.SetBitBucketBuildData", dryRun.Out);
                Assert.Contains("Diagnostic mode: Jira PUT skipped.", dryRun.Out);
                Assert.Contains("Entries added to DEMO-5", dryRun.Out);
                Assert.Empty(standIns.Query("SELECT BuildId FROM bitbucketbuild"));
                Assert.Null(standIns.JiraField("jira", "DEMO-5", "Release Fixed"));

                // -diagnostics echoes the same SQL but still writes both the database and Jira.
                var diagnostics = standIns.Run("102", "1.0.102", "B:main", "-diagnostics");
                Assert.Equal(0, diagnostics.Code);
                Assert.Contains("SQL Command: dbo.SetBitBucketBuildData", diagnostics.Out);
                Assert.DoesNotContain("Diagnostic mode", diagnostics.Out);
                Assert.Equal(new[] { "102" }, standIns.Query("SELECT BuildId FROM bitbucketbuild"));
                Assert.Equal("demo-repo-main:1.0.102", standIns.JiraField("jira", "DEMO-5", "Release Fixed"));
            }
        }

        [Fact]
        public void CredentialsComeFromSettingsFilesAndCommandLine() {
            using (var standIns = new StandIns().Start()) {
                // The whole build output is copied to a temporary directory, so the edited config
                // changes only the runs started from that copy.
                var programDirectory = Directory.CreateTempSubdirectory().FullName;
                foreach (var file in Directory.GetFiles(StandIns.ProgramDirectory, "*", SearchOption.AllDirectories)) {
                    var copy = Path.Combine(programDirectory, Path.GetRelativePath(StandIns.ProgramDirectory, file));
                    Directory.CreateDirectory(Path.GetDirectoryName(copy));
                    File.Copy(file, copy);
                }
                // The credential file holds user:password on one line.
                var credentialFile = Path.Combine(programDirectory, "teamcity.credentials");
                File.WriteAllText(credentialFile, "tc:tcpass\n");
                var configFile = Path.Combine(programDirectory, "TellJiraBitBucketBuildIsDone.dll.config");
                // Each Replace fills a setting that is empty in the shipped config. The VSS
                // password is wrong on purpose, and because the later run succeeds, the TeamCity
                // file wins even though TCCredentialUser is also set.
                File.WriteAllText(configFile, File.ReadAllText(configFile)
                    .Replace("\"TCCredentialFile\" value=\"\"", $"\"TCCredentialFile\" value=\"{credentialFile}\"")
                    .Replace("\"TCCredentialUser\" value=\"\"", "\"TCCredentialUser\" value=\"ignored\"")
                    .Replace("\"BBCredentialUser\" value=\"\"", "\"BBCredentialUser\" value=\"bb\"")
                    .Replace("\"BBCredentialPassword\" value=\"\"", "\"BBCredentialPassword\" value=\"bbpass\"")
                    .Replace("\"JCredentialUser\" value=\"\"", "\"JCredentialUser\" value=\"jira\"")
                    .Replace("\"JCredentialPassword\" value=\"\"", "\"JCredentialPassword\" value=\"jirapass\"")
                    .Replace("\"JETOOLSCredentialUser\" value=\"\"", "\"JETOOLSCredentialUser\" value=\"etools\"")
                    .Replace("\"JETOOLSCredentialPassword\" value=\"\"", "\"JETOOLSCredentialPassword\" value=\"etoolspass\"")
                    .Replace("\"VSSCredentialUser\" value=\"\"", "\"VSSCredentialUser\" value=\"vss\"")
                    .Replace("\"VSSCredentialPassword\" value=\"\"", "\"VSSCredentialPassword\" value=\"wrong\""));
                // No -cr options are passed, so every credential comes from the copied config.
                var options = standIns.Options(credentials: false);

                // The config's VSS password fails the database login, which gives exit code 255.
                var refused = StandIns.Run(new[] { "102", "1.0.102", "B:main" }.Concat(options), programDirectory);
                Assert.Equal(255, refused.Code);
                Assert.Contains("Login failed for user 'vss'", refused.Error);

                var vssFile = Path.Combine(programDirectory, "vss.credentials");
                File.WriteAllText(vssFile, "vss:vsspass\r\n");
                // -cr:V:@file reads user:password from a file, and the CRLF line ending is
                // accepted.
                var build = StandIns.Run(new[] { "102", "1.0.102", "B:main", "-cr:V:@" + vssFile }.Concat(options), programDirectory);
                Assert.Equal(0, build.Code);
                Assert.Equal("demo-repo-main:1.0.102", standIns.JiraField("jira", "DEMO-5", "Release Fixed"));

                // A -cr option on the command line overrides the config's correct BitBucket
                // password, so the request fails with 401 and exit code 255.
                var wrongBitBucket = StandIns.Run(new[] { "102", "1.0.102", "B:main", "-cr:BB:bb:nope", "-cr:V:vss:vsspass" }.Concat(options), programDirectory);
                Assert.Equal(255, wrongBitBucket.Code);
                Assert.Contains("401", wrongBitBucket.Error);
            }
        }

        [Fact]
        public void JiraOrderFallsBackAndSvnEventNamesTheInstance() {
            using (var standIns = new StandIns().Start()) {
                // ETools alone does not hold DEMO-5; a dry run, so that the real run below walks the same commits.
                var eToolsOnly = standIns.Run("102", "1.0.102", "B:main", "-jo:E", "-dryrun");
                Assert.Equal(0, eToolsOnly.Code);
                // The failure for DEMO-5 is reported on standard error, yet the exit code stays 0.
                Assert.Contains("Failure adding build information to issue DEMO-5", eToolsOnly.Error);

                var fallback = standIns.Run("102", "1.0.102", "B:main", "-jo:EL", "-ji:Legacy", "-s:svn-trunk");
                Assert.Equal(0, fallback.Code);
                Assert.Contains("Entries added to DEMO-5", fallback.Out);
                Assert.Equal("demo-repo-main:1.0.102", standIns.JiraField("jira", "DEMO-5", "Release Fixed"));
                // The row joins the -s branch, the repository-branch name, the version, the issue
                // and the -ji instance.
                Assert.Equal(new[] { "svn-trunk|demo-repo-main|1.0.102|DEMO-5|Legacy" },
                    standIns.Query("SELECT BranchId || '|' || SourceBaseIdentifier || '|' || BuildVersion || '|' || Issue || '|' || JiraInstance FROM svnEvent"));
            }
        }
    }
}
