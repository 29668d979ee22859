/*
 * Records a finished build in VSSDatabase and posts it to Jira issues. DoWork first fills any
 * missing inputs from TeamCityXfc and BitBucketXfc. When BuildType is 'P' it collects the pull
 * request's commits from SourceCommit onward. Otherwise WalkCommits goes depth-first through the
 * parents of the build commit and folds each merged pull request into one entry. Both paths feed
 * an IssueCommitIdMessages whose issues and messages drive the Jira updates. The db*SN properties
 * set during DoWork are shared state: WalkCommits reads dbBranchSN and dbBuildSN, so both must be
 * set before the walk starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TellJiraBitBucketBuildIsDone
{
    /// <summary>
    /// The caller sets the input properties and the output targets before calling DoWork.
    /// VSSDatabase, BitBucketXfc, TeamCityXfc and JiraXfc are dereferenced without null checks.
    /// </summary>
    class Worker
    {
        #region Input Properties
        /// <summary>
        /// The build commit.
        /// </summary>
        public string CommitId { get; set; }

        /// <summary>
        /// This is a backing field rather than an auto-property so that DoWork can pass it by ref
        /// to SetupPullRequest and keep the fetched value.
        /// </summary>
        string _destination;
        public string Destination { get => _destination; set { _destination = value; } }

        /// <summary>
        /// If this is null or empty, DoWork replaces it with the issues found in the collected
        /// commit messages.
        /// </summary>
        IList<string> _issues;
        public IList<string> Issues { get => _issues; set => _issues = value; }

        public string Message { get; set; }

        /// <summary>
        /// This is where the pull request's commit range starts. If it is empty, the value comes
        /// from Bitbucket, and if that commit is not in the PR, the first PR commit is used
        /// instead.
        /// </summary>
        string _sourceCommit;
        public string SourceCommit { get => _sourceCommit; set => _sourceCommit = value; }

        /// <summary>
        /// This is passed by ref to SetupPullRequest, so a title fetched from Bitbucket is stored
        /// here and later reused as Message and in Jira entries.
        /// </summary>
        string _pullRequestTitle;
        public string PullRequestTitle { get => _pullRequestTitle; set { _pullRequestTitle = value; } }

        /// <summary>
        /// Defaults to the local time when the Worker is created and is used as the build timestamp
        /// everywhere.
        /// </summary>
        public DateTime When { get; set; } = DateTime.Now;

        public string BuildId { get; set; }

        public string Version { get; set; }

        /// <summary>
        /// 'P' selects the pull request path. Any other value takes the branch path, and only 'B'
        /// sends true as the first argument to AddBuildToJira.
        /// </summary>
        public char BuildType { get; set; }

        public string PullRequestId { get; set; }

        public string Branch { get; set; }
        #endregion Input Properties

        #region OutputTargets

        public VSSDatabase VSSDatabase { get; set; }
        public TeamCityXfc TeamCityXfc { get; set; }
        public BitBucketXfc BitBucketXfc { get; set; }
        public JiraXfc JiraXfc { get; set; }
        /// <summary>
        /// This is used for an issue only when JiraXfc.HasIssue reports that the primary instance
        /// lacks it.
        /// </summary>
        public JiraXfc AltJiraXfc { get; set; }
        #endregion OutputTargets
        /// <summary>
        /// Caps WalkCommits by the number of entries stored under the empty key. Because the test
        /// is strictly greater-than, even Depth 0 lets the first call through.
        /// </summary>
        public int Depth { get; set; } = 10;

        #region UnsetValues
        // VSS Stuff
        public int dbPullRequestSN { get; set; }
        /// <summary>
        /// This is first set by FindBitBucketBuild so that commits can be linked to it, then on the
        /// branch path it is overwritten by SetBitBucketBuildData's result.
        /// </summary>
        public int dbBuildSN { get; set; }
        public int dbBranchSN { get; set; }
        public int dbRepositorySN { get; set; }

        // SVN Recording
        public string CommitMessage { get; set; }
        public string SvnBranchId { get; set; }
        #endregion UnsetValues

        #region Guts
        /// <summary>
        /// Captures the pull request number from merge commit messages. For example, "Merge pull
        /// request #42 from x" yields "42".
        /// </summary>
        static readonly Regex PullRequestCommitMessage = new Regex("^(?:Merge pull request #|Pull request #)([0-9]+)");
        public void DoWork()
        {
            IList<string> pullRequests = new List<string>();
            IList<string> otherCommits = new List<string>();
            IssueCommitIdMessages issueCommitIdMessages = new IssueCommitIdMessages() { Worker = this };
            // Use commitId supplied or get from TeamCity
            if (String.IsNullOrEmpty(CommitId))
                CommitId = TeamCityXfc.CommitId(BuildId);

            // This must run after CommitId is resolved, because the message is fetched for that
            // commit.
            if (String.IsNullOrEmpty(CommitMessage))
                CommitMessage = BitBucketXfc.CommitMessage(CommitId);
            string buildtypeId = null;
            string buildtypeName = null;
            string buildProjectid = null;
            string buildProjectName = null;
            DateTime? startDate = null;
            bool hasOlderBuild = false;
            // Build type and project data are registered only when a BuildId is given and TeamCity
            // reports a build type for it.
            if (null != BuildId)
            {
                buildtypeId = TeamCityXfc.BuildTypeId(BuildId);
                startDate = TeamCityXfc.StartDate(BuildId);
                if (null != buildtypeId)
                {
                    buildtypeName = TeamCityXfc.BuildTypeName(BuildId);
                    buildProjectid = TeamCityXfc.BuildProjectId(BuildId);
                    buildProjectName = TeamCityXfc.BuildProjectName(BuildId);
                    VSSDatabase.FindBitBucketBuildProject(buildProjectid, buildProjectName);
                    VSSDatabase.SetBitBucketBuildTypeIdData(buildtypeId, buildtypeName, buildProjectid);
                }
            }
            // The repository serial is needed later by RepoHasBuilds to decide whether to shrink
            // Depth.
            dbRepositorySN = VSSDatabase.FindBitBucketRepository(BitBucketXfc.Project, BitBucketXfc.Repository, null);
            string issueLabel;
            Uri issueLink;
            if (BuildType == 'P')
            {
                dbPullRequestSN = SetupPullRequest(PullRequestId, ref _pullRequestTitle, ref _destination);

                // If the commit already has a pull request build, the database is still updated
                // but the Jira loop below is skipped.
                if (!String.IsNullOrEmpty(VSSDatabase.PullRequestBuildForCommit(CommitId)))
                    hasOlderBuild = true;
                dbBuildSN = VSSDatabase.FindBitBucketBuild(BuildId, CommitId, When);
                if (String.IsNullOrEmpty(Message))
                    Message = PullRequestTitle;
                issueCommitIdMessages.Add(CommitId, CommitMessage, Message);

                // Fill in SourceCommit if not supplied, or otherwise deal with reality
                IList<string> allPullRequestCommitIds = BitBucketXfc.PullRequestCommits(PullRequestId).ToList();
                if (String.IsNullOrEmpty(SourceCommit)) 
                    SourceCommit = BitBucketXfc.PullRequestSourceCommit(PullRequestId, CommitId);
                if (String.IsNullOrEmpty(SourceCommit))
                {
                    Console.Error.WriteLine("Warning: Commit " + CommitId + " is no longer attached to Pull Request " + PullRequestId + ", using entire pull request history.");
                    SourceCommit = allPullRequestCommitIds.FirstOrDefault();
                }
                // A SourceCommit outside the PR falls back to the whole history. Otherwise the
                // list is cut to start at it: with [a,b,c,d] and SourceCommit c, the result is
                // [c,d].
                if (!allPullRequestCommitIds.Contains(SourceCommit))
                {
                    Console.Error.WriteLine("Warning: Commit " + SourceCommit + " is no longer part of Pull Request " + PullRequestId + ", using entire pull request history.");
                    SourceCommit = allPullRequestCommitIds.FirstOrDefault();
                }
                else
                {
                    allPullRequestCommitIds = allPullRequestCommitIds.SkipWhile(c => c != SourceCommit).ToList();
                }
                // The built commit need not be among the PR's listed commits, so it is linked to
                // the build separately.
                if (!allPullRequestCommitIds.Contains(CommitId))
                    VSSDatabase.AddBitBucketCommitToBuild(dbBuildSN, CommitId);
                // The loop stops at the first commit that already has a pull request build, so
                // that commit and all later ones are not linked or given messages.
                foreach (string commitId in allPullRequestCommitIds)
                {
                    if (!String.IsNullOrEmpty(VSSDatabase.PullRequestBuildForCommit(commitId)))
                    {
                        break;
                    }
                    VSSDatabase.AddBitBucketCommitToBuild(dbBuildSN, commitId);
                    issueCommitIdMessages.Add(commitId, null, PullRequestTitle);
                }
                VSSDatabase.SetBitBucketPullRequestBuildData(BuildId, When, BitBucketXfc.Project, BitBucketXfc.Repository, CommitId, PullRequestId, PullRequestTitle, SourceCommit, Destination, Version, CommitMessage, Message, startDate, buildtypeId);
                // For example, repository "app", destination "main" and PR "7" give the label
                // "app-Pull-main-7".
                issueLabel = BitBucketXfc.Repository + "-Pull-" + Destination + "-" + PullRequestId;
                issueLink = BitBucketXfc.PullRequestUIUrl(PullRequestId);
            }
            else
            {
                // A history walk happens only when no Message was supplied. A supplied Message
                // becomes the build's single entry.
                if (String.IsNullOrEmpty(Message))
                {
                    dbBranchSN = VSSDatabase.FindBitBucketBranch(BitBucketXfc.Project, BitBucketXfc.Repository, Branch);
                    // A branch build is "known" to be recent regardless of age, if it has never been built on this branch
                    if (!String.IsNullOrEmpty(VSSDatabase.BranchBuildForCommit(CommitId)))
                        Program.JiraOptional = true;

                    // Program.JiraOptional is only ever set to true here, never reset to false.
                    if (!BranchHasBuilds(dbBranchSN))
                        Program.JiraOptional = true;

                    // Having not seen a build of this repo before, set a Depth of 0 to just get this build.
                    if (!RepoHasBuilds(dbRepositorySN) && Depth > 0)
                        Depth = 0;

                    // The build row must exist before WalkCommits, because the walk adds each
                    // visited commit to dbBuildSN.
                    dbBuildSN = VSSDatabase.FindBitBucketBuild(BuildId, CommitId, When);
                    WalkCommits(CommitId, pullRequests, otherCommits, new HashSet<string>(), issueCommitIdMessages);
                    // With no issue argument, the messages collected under the empty key are
                    // joined behind an issue-list heading.
                    Message = AccumulateMessage(issueCommitIdMessages);
                }
                else
                {
                    issueCommitIdMessages.Add(CommitId, Message, null);
                }
                dbBuildSN = VSSDatabase.SetBitBucketBuildData(BuildId, When, BitBucketXfc.Project, BitBucketXfc.Repository, CommitId, Branch, Version, CommitMessage, Message, startDate, buildtypeId);
                // For example, repository "app" and branch "main" give the label "app-main".
                issueLabel = BitBucketXfc.Repository + "-" + Branch;
                issueLink = BitBucketXfc.BranchCommitsUri(Branch);
            }
            // Explicitly supplied issues take precedence over those derived from the commit
            // messages.
            if (Issues == null || !Issues.Any())
                Issues = issueCommitIdMessages.Issues.ToList();
            // With no issues there is nothing to post, but the run is still recorded as a success.
            if (Issues == null || !Issues.Any())
            {
                Console.Error.Write("Warning: Issue list could not be determined!");
                VSSDatabase.RecordSuccess();
                return;
            }
            if (BuildType == 'P')
                VSSDatabase.SetBitBucketPullRequestSNIssues(dbPullRequestSN, Issues);
            VSSDatabase.ExtendBitBucketBuildSNIssues(dbBuildSN, Issues);
            if (!hasOlderBuild)
            {
                foreach (String issue in Issues)
                {
                    try
                    {
                        // An issue with no messages of its own gets the messages stored under the
                        // empty key.
                        List<CommitIdMessage> snMessages = issueCommitIdMessages[issue];
                        if (snMessages == null || !snMessages.Any()) snMessages = issueCommitIdMessages[string.Empty];
                        JiraXfc jxfc = AltJiraXfc != null && !JiraXfc.HasIssue(issue) ? AltJiraXfc : JiraXfc;
                        jxfc.AddBuildToJira(BuildType == 'B', issue, issueLabel, issueLink, When, BitBucketXfc.CommitDisplayId(CommitId), BitBucketXfc.CommitUri(CommitId), snMessages, Version, TeamCityXfc.OverViewUrl(BuildId), Message);
                        if (!String.IsNullOrEmpty(SvnBranchId))
                            VSSDatabase.AddSvnEvent(SvnBranchId, When, issueLabel, Version, issue, jxfc.JiraInstanceId);
                        Console.Out.WriteLine("Entries added to " + issue);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine("Failure adding build information to issue "
                             + issue + ":\n" + e.ToString());
                    }
                }
            }
            VSSDatabase.RecordSuccess();
        }

        /// <summary>
        /// Fills in the title and destination only when they are empty, saves the pull request and
        /// attaches the issue ids parsed from the title. Returns the pull request's database
        /// serial.
        /// </summary>
        int SetupPullRequest(string pullRequestId, ref string pullRequestTitle, ref string destination)
        {
            if (String.IsNullOrEmpty(pullRequestTitle))
                pullRequestTitle = BitBucketXfc.PullRequestTitle(pullRequestId);
            if (String.IsNullOrEmpty(destination))
                destination = BitBucketXfc.PullRequestDestination(pullRequestId);
            int pullRequestSN = VSSDatabase.SetBitBucketPullRequestData(BitBucketXfc.Project, BitBucketXfc.Repository, pullRequestId, pullRequestTitle, destination);

            var issues = Program.ParseIssueIds(pullRequestTitle);
            VSSDatabase.ExtendBitBucketPullRequestSNIssues(pullRequestSN, issues);
            return pullRequestSN;
        }
        /// <summary>
        /// Because the title starts as null, this overload always fetches it from Bitbucket, and
        /// the destination it fetches is discarded.
        /// </summary>
        void SetupPullRequest(string pullRequestId, out string pullRequestTitle)
        {
            pullRequestTitle = null;
            string destination = null;
            SetupPullRequest(pullRequestId, ref pullRequestTitle, ref destination);
        }

        #region Message from commitId
        /// <summary>
        /// Returns "" when there are no messages and a single message unchanged. Several messages
        /// are joined with newlines, and for the empty key an issue list is prefixed, giving list +
        /// ":\nx\ny" for messages x and y.
        /// </summary>
        string AccumulateMessage(IssueCommitIdMessages issueCommitIdMessages, string issue = null)
        {
            if (issue == null) issue = "";
            List<CommitIdMessage> commitIdMessages = issueCommitIdMessages[issue];
            if (commitIdMessages == null || commitIdMessages.Count == 0) return "";
            else if (commitIdMessages.Count == 1) return commitIdMessages[0].message;

            string message = commitIdMessages.Select(cm => cm.message).Aggregate((soFar, next) => soFar + "\n" + next) ?? "";
            if (issue != "") return message;

            string issuesIntro = issueCommitIdMessages.StringIssueList();
            return issuesIntro + ":\n" + message;
        }
        /// <summary>
        /// A depth-first walk over commit parents. ignoredCommits holds both the visited commits
        /// and the commits of merged pull requests. A branch stops at Depth, at a visited or
        /// ignored commit, or at a commit that already has a release or master build for this
        /// branch.
        /// </summary>
        void WalkCommits(string commitId, IList<string> pullRequests, IList<string> commits, HashSet<string> ignoredCommits, IssueCommitIdMessages issueCommitMessages)
        {
            if (issueCommitMessages[""].Count > Depth)
                return;
            if (String.IsNullOrEmpty(commitId)) return;
            if (ignoredCommits.Contains(commitId)) return;
            // The commit is marked before recursing, so a commit reached through two merge parents
            // is processed once.
            ignoredCommits.Add(commitId);
            string buildForCommit = VSSDatabase.ReleaseOrMasterBuildForCommitInBranchRepo(commitId, dbBranchSN);
            if (!String.IsNullOrEmpty(buildForCommit)) return;
            VSSDatabase.AddBitBucketCommitToBuild(dbBuildSN, commitId);
            string commitMessage = BitBucketXfc.CommitMessage(commitId);
            IList<string> parentIds = BitBucketXfc.CommitParents(commitId).ToList();
            // A merge commit stands for its whole pull request: the PR's title becomes its message
            // and the PR's commits are ignored later in the walk.
            Match match = PullRequestCommitMessage.Match(commitMessage);
            if (match.Success)
            {
                String pullRequestId = match.Groups[1].Value;
                pullRequests.Add(pullRequestId);
                string pullRequestTitle;
                SetupPullRequest(pullRequestId, out pullRequestTitle);
                issueCommitMessages.Add(commitId, pullRequestTitle + " (PR#" + pullRequestId + ")", null);
                IEnumerable<string> pullRequestCommitIds = BitBucketXfc.PullRequestCommits(pullRequestId);
                // The parent ids were already read, so PR commits are skipped only when a later
                // recursive call reaches them.
                ignoredCommits.UnionWith(pullRequestCommitIds);
            }
            else
            {
                commits.Add(commitId);
                issueCommitMessages.Add(commitId, null, null);
            }
            foreach (string parentId in parentIds)
                WalkCommits(parentId, pullRequests, commits, ignoredCommits, issueCommitMessages);
        }

        /// <summary>
        /// A one-entry cache: the database is queried only when the serial differs from the last
        /// one checked.
        /// </summary>
        private bool BranchHasBuilds(int dbBranchSN)
        {
            if (dbBranchSN != _branchSNChecked)
            {
                _branchSNChecked = dbBranchSN;
                _branchSNCheckResult = VSSDatabase.AnyBuildsForBranch(dbBranchSN);
            }
            return _branchSNCheckResult;
        }

        /// <summary>
        /// This uses the same one-entry cache as BranchHasBuilds, keyed on the repository serial.
        /// </summary>
        private bool RepoHasBuilds(int dbRepoSN)
        {
            if (dbRepoSN != _repoSNChecked)
            {
                _repoSNChecked = dbRepoSN;
                _repoSNCheckResult = VSSDatabase.AnyBuildsForRepo(dbRepoSN);
            }
            return _repoSNCheckResult;
        }

        /// <summary>
        /// These hold the last serial checked and its result for the two cached lookups above.
        /// </summary>
        private int _branchSNChecked;
        private bool _branchSNCheckResult = false;
        private int _repoSNChecked;
        private bool _repoSNCheckResult = false;
        #endregion Message from commitId
        #endregion Guts
    }
}
