using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Authentication;
using Newtonsoft.Json.Linq;
using Xunit;

namespace TellJiraBitBucketBuildIsDone.Tests {
    /// <summary>The rules that the jobs rest on.</summary>
    public class RuleTests {
        [Fact]
        public void JiraBuildListReplacesOneTypeAndShortens() {
            var list = new JiraBuildList("main:1.0;rel:2.0;main:0.9");
            // Every main entry is dropped, the new versions go in front with the newest first, and
            // rel:2.0 keeps its place: "main:1.0;rel:2.0;main:0.9" becomes
            // "main:1.2;main:1.1;rel:2.0".
            list.SetListForType("main", new[] { "1.1", "1.2" });
            Assert.Equal("main:1.2;main:1.1;rel:2.0", list.ToString());

            var nine = new JiraBuildList(string.Join(";", Enumerable.Range(1, 9).Select(i => "b:" + i)));
            // At a 20-character limit the first three entries and the last one fit with "..."
            // between them (19 characters). At a limit of 7 only "b:8;b:9" fits, and no marker is
            // added.
            Assert.Equal("b:1;b:2;b:3;...;b:9", nine.ToString(20));
            Assert.Equal("b:8;b:9", nine.ToString(7));
            // A leading "..." already in the list is kept, and the result is exactly 15
            // characters.
            Assert.Equal("...;b:7;b:8;b:9", new JiraBuildList("...;b:5;b:6;b:7;b:8;b:9").ToString(15));
        }

        [Fact]
        public void IssueIdsComeOnlyFromTheLeadingRun() {
            // Leading spaces and comma separators are allowed. Reading stops at the first word
            // that is not an upper-case id, so an id later in the message or in lower case is not
            // taken.
            Assert.Equal(new[] { "AB-1", "CD-22" }, Program.ParseIssueIds(" AB-1, CD-22 fix"));
            Assert.Equal(new[] { "AB-1" }, Program.ParseIssueIds("AB-1 fixes CD-2"));
            Assert.Empty(Program.ParseIssueIds("fix AB-1"));
            Assert.Empty(Program.ParseIssueIds("ab-1 lower case"));
        }

        [Fact]
        public void FieldsThatCannotBeEditedGoThroughTheAdminItemTransition() {
            using (var standIns = new StandIns()) {
                var issues = (JObject)standIns.Data["jira"]["issues"];
                // DEMO-7 has no editable fields but offers an Admin Item transition, while DEMO-8
                // only offers Close.
                issues["DEMO-7"] = JObject.Parse("{\"editable\": [], \"transitions\": [{\"id\": \"711\", \"name\": \"Admin Item\"}]}");
                issues["DEMO-8"] = JObject.Parse("{\"editable\": [], \"transitions\": [{\"id\": \"5\", \"name\": \"Close\"}]}");
                standIns.Start();
                var jira = standIns.Jira("jira");

                // With no editable field, the write goes through the Admin Item transition.
                jira.LegacyAddBuildToJira(false, "DEMO-7", "Ship-2", "1.0", null);
                Assert.Equal("Ship-2:1.0", standIns.JiraField("jira", "DEMO-7", "Build Fixed"));
                jira.AddFixedInData("DEMO-7", "repo-main", "1.0");
                Assert.Equal("repo-main:1.0", standIns.JiraField("jira", "DEMO-7", "Fixed In"));

                // DEMO-8 offers no Admin Item transition, so the update throws
                // InvalidCredentialException.
                Assert.Throws<InvalidCredentialException>(() => jira.LegacyAddBuildToJira(true, "DEMO-8", "repo-main", "1.0", null));
                // An unknown issue gives false rather than an exception.
                Assert.False(jira.HasIssue("DEMO-404"));
            }
        }

        [Fact]
        public void SccDataPutsTheNewestRowUnderTheHeader() {
            using (var standIns = new StandIns().Start()) {
                var jira = standIns.Jira("jiraETools");
                var commits = new List<CommitIdMessage> { new CommitIdMessage { displayCommitId = "2222", CommitUri = new Uri("http://bb/c/2222"), message = "fix | pipe" } };
                foreach (var version in new[] { "1.0", "1.1" })
                    jira.AddSccData("DEMO-2", "repo-main", new Uri("http://bb/main"), new DateTime(2026, 3, 5, 14, 7, 9), "2222",
                        new Uri("http://bb/c/2222"), commits, version, new Uri("http://tc/" + version), "DEMO-2 message");
                // The 1.1 row, added last, comes right under the header and 1.0 follows it. The
                // date appears as 03/05/26 14:07:09, and the pipe in the commit message is escaped
                // as "\|" so it does not split the table cell.
                var lines = standIns.JiraField("jiraETools", "DEMO-2", "Scc Data").Split('\n');
                Assert.Equal("||Branch||Version||Build Date||BuildCommit||Commits This Issue||", lines[0]);
                Assert.Equal(@"|[repo-main|http://bb/main]|[1.1|http://tc/1.1]|03/05/26 14:07:09|[2222|http://bb/c/2222]: DEMO-2 message|[2222|http://bb/c/2222]:fix \| pipe|", lines[1]);
                Assert.StartsWith("|[repo-main|http://bb/main]|[1.0|", lines[2]);
            }
        }

        [Fact]
        public void CommitWalkStopsAtDepth() {
            using (var standIns = new StandIns()) {
                standIns.Data["teamCity"]["builds"]["101"]["revision"] = "1111111111111111111111111111111111111111";
                standIns.Start();
                Assert.Equal(0, standIns.Run("101", "1.0.101", "B:main").Code);
                // The first build of a repository takes its own commit alone.
                Assert.Equal(new[] { "1111" }, standIns.BuildCommits("101"));
                // With -depth:1, build 102 gets the same two commits as in the unlimited walk.
                Assert.Equal(0, standIns.Run("102", "1.0.102", "B:main", "-depth:1").Code);
                Assert.Equal(new[] { "3333", "4444" }, standIns.BuildCommits("102"));
            }
        }

        [Fact]
        public void PullRequestSourceCommitFallsBackToTheWholePullRequest() {
            using (var standIns = new StandIns().Start()) {
                // The commit given by -c is not part of pull request 8, so a warning is printed,
                // the reported commit falls back to the pull request's cccc, and 4444 is still
                // stored with bbbb and cccc.
                var build = standIns.Run("103", "1.0.103", "P:8", "-c:4444444444444444444444444444444444444444");
                Assert.Equal(0, build.Code);
                Assert.Contains("Warning: Commit 4444444444444444444444444444444444444444 is no longer part of Pull Request 8", build.Error);
                Assert.Equal(new[] { "cccc" }, standIns.Query("SELECT left(ReportedCommitId, 4) FROM bitbucketbuild WHERE BuildId = '103'"));
                Assert.Equal(new[] { "4444", "bbbb", "cccc" }, standIns.BuildCommits("103"));
            }
        }
    }
}
