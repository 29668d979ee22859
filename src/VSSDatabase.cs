/*
 * Wraps calls to a SQL Server database that records build, branch, repository, pull-request,
 * commit and issue data, plus a few read-only lookups over the build tables. Most public methods
 * build a SqlCommand on the shared SQL object's connection, fill its parameters through the
 * private helpers, run it with DoNonQuery, and return the integer serial number from an output
 * parameter. The Find and Set methods that return such a number produce the int keys that the
 * SN-taking methods (issues, commits, merges) accept. Every command runs on the same SQL object,
 * and RecordSuccess ends the work by committing it, or by rolling it back in diagnostic mode.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using Newtonsoft.Json.Linq;

namespace TellJiraBitBucketBuildIsDone
{
    internal class VSSDatabase
    {
        /// <summary>
        /// The one SQL wrapper that every method uses for its connection, execution and transaction
        /// calls; it is set once in a constructor and never replaced.
        /// </summary>
        readonly SQL Vss;
        public VSSDatabase(SQL vss) {
            Vss = vss;
        }
        
        /// <summary>
        /// Instances made with this constructor all share the single static default SQL object, so
        /// their commands and their RecordSuccess calls act on the same object.
        /// </summary>
        public VSSDatabase() {
            Vss = _MasterVssSql;
        }

        /// <summary>
        /// Exposes the SQL object so callers can issue their own commands on the same connection
        /// and transaction.
        /// </summary>
        public SQL DBXfc => Vss;

        /// <summary>
        /// Sends a null DateTime as DBNull, so the procedure gets SQL NULL instead of a default
        /// date. Non-nullable DateTime arguments convert to DateTime? implicitly and always carry a
        /// value.
        /// </summary>
        void DateParameter(SqlCommand cmd, string name, DateTime? value) {
            SqlParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.DateTime;
            if (value.HasValue)
                p.Value = value.Value;
            else
                p.Value = DBNull.Value;
            cmd.Parameters.Add(p);
        }
        
        /// <summary>
        /// Sends a null int as DBNull. Every SN argument in this class is a non-nullable int, so
        /// from these callers this always has a value.
        /// </summary>
        void IntParameter(SqlCommand cmd, string name, int? value) {
            SqlParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Int32;
            if (value.HasValue)
                p.Value = value.Value;
            else
                p.Value = DBNull.Value;
            cmd.Parameters.Add(p);
        }
        
        /// <summary>
        /// Builds a table-valued parameter with one string column. The column shape and the
        /// TypeName below must match the server's table type, or the call fails.
        /// </summary>
        void StringTableParameter(SqlCommand cmd, string name, IEnumerable<string> value) {
            DataTable tvp = new DataTable();
            tvp.Columns.Add("Varcharitem", typeof(string));
            tvp.Columns[0].MaxLength = 50;
            // Unlike Varchar50Parameter, this does not truncate. A DataTable enforces MaxLength
            // when a row is added, so an issue key longer than 50 characters throws here, before
            // any database call.
            value.ToList().ForEach(v => tvp.Rows.Add(new object[] { v }));

            SqlParameter p = cmd.CreateParameter();
            p.SqlDbType = SqlDbType.Structured;
            p.Direction = ParameterDirection.Input;
            p.ParameterName = name;
            p.TypeName = "dbo.Varchar50InParm";
            p.Value = tvp;
            cmd.Parameters.Add(p);
        }

        /// <summary>
        /// Values longer than 50 characters are silently cut. A 60-character string is sent as its
        /// first 50 characters, so two inputs that differ only after character 50 reach the
        /// database as the same value.
        /// </summary>
        void Varchar50Parameter(SqlCommand cmd, string name, string value) {
            SqlParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.SqlDbType = SqlDbType.VarChar;
            p.Size = 50;
            if (value == null)
                p.Value = DBNull.Value;
            else if (value.Length > 50)
                p.Value = value.Substring(0, 50);
            else
                p.Value = value;
            cmd.Parameters.Add(p);
        }

        void VarcharMaxParameter(SqlCommand cmd, string name, string value) {
            SqlParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.SqlDbType = SqlDbType.VarChar;
            if (value == null)
                p.Value = DBNull.Value;
            else
                p.Value = value;
            // A size of -1 marks the parameter as varchar(max), so long texts such as commit
            // messages are sent without a length cap.
            p.Size = -1;
            cmd.Parameters.Add(p);
        }
        
        /// <summary>
        /// Returns the parameter so the caller can read Value after the command has executed.
        /// Before execution, Value holds nothing useful.
        /// </summary>
        IDbDataParameter IntOutParameter(SqlCommand cmd, string name) {
            SqlParameter p = cmd.CreateParameter();
            p.ParameterName = name;
            p.DbType = DbType.Int32;
            p.Direction = ParameterDirection.Output;
            cmd.Parameters.Add(p);
            return p;
        }
        
        /// <summary>
        /// A null or empty key is replaced by a fixed fallback key before the 50-character
        /// parameter is added, so project-keyed procedures never receive NULL here. A
        /// whitespace-only key is passed through unchanged.
        /// </summary>
        void AddProjectKey(SqlCommand cmd, string projectKey) {
            if( String.IsNullOrEmpty(projectKey) )
                projectKey = "jdoe";
            Varchar50Parameter(cmd, "@ProjectKey", projectKey);
        }
        
        void AddRepositorySlug(SqlCommand cmd, string repositorySlug) {
            Varchar50Parameter(cmd, "@RepositorySlug", repositorySlug);
        }
        
        /// <summary>
        /// Distinct uses ordinal, case-sensitive string equality. ["ABC-1","ABC-1","abc-1"] becomes
        /// two rows, ABC-1 and abc-1. A null issues sequence throws before any command runs.
        /// </summary>
        public void ExtendBitBucketBuildSNIssues(int BuildSN, IEnumerable<string> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.ExtendBitBucketBuildSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@BuildSN", BuildSN);
                StringTableParameter(cmd, "@issues", issues.Distinct()); 
                Vss.DoNonQuery(cmd);
            }
        }

        public void ExtendBitBucketPullRequestSNIssues(int PullRequestSN, IEnumerable<string> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.ExtendBitBucketPullRequestSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@PullRequestSN", PullRequestSN);
                StringTableParameter(cmd, "@issues", issues.Distinct()); 
                Vss.DoNonQuery(cmd);
            }
        }
        
        public int FindBitBucketBranch(string projectKey, string repositorySlug, String BranchName) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketBranch";
                cmd.CommandType = CommandType.StoredProcedure;
                AddProjectKey(cmd, projectKey);
                AddRepositorySlug(cmd, repositorySlug);
                Varchar50Parameter(cmd, "@BranchName", BranchName);
                var parm = IntOutParameter(cmd, "@BranchSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int FindBitBucketBuild(string buildId, string commitId, DateTime BuildDate) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketBuild";
                cmd.CommandType = CommandType.StoredProcedure;

                Varchar50Parameter(cmd, "@BuildId", buildId);
                Varchar50Parameter(cmd, "@CommitId", commitId);
                DateParameter(cmd, "@BuildDate", BuildDate);

                var parm = IntOutParameter(cmd, "@BuildSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int FindBitBucketBuildProject(string projectKey, string projectName) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketBuildProject";
                cmd.CommandType = CommandType.StoredProcedure;

                // The key goes straight to @projectId, not through AddProjectKey, so an empty key
                // is not replaced by the fallback key and a null key is sent as NULL.
                Varchar50Parameter(cmd, "@projectId", projectKey);
                VarcharMaxParameter(cmd, "@projectName", projectName);

                var parm = IntOutParameter(cmd, "@buildProjectSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int FindBitBucketBuildTypeId(string buildTypeId, string buildTypeName) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketBuildTypeId";
                cmd.CommandType = CommandType.StoredProcedure;

                Varchar50Parameter(cmd, "@BuildTypeId", buildTypeId);
                VarcharMaxParameter(cmd, "@buildConfName", buildTypeName);

                var parm = IntOutParameter(cmd, "@buildTypeIdSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int FindBitBucketProject(string projectKey, string projectName) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketProject";
                cmd.CommandType = CommandType.StoredProcedure;
                // Here the key does go through AddProjectKey, so an empty project key is stored
                // under the fallback key. The project name is still cut to 50 characters.
                AddProjectKey(cmd, projectKey);
                Varchar50Parameter(cmd, "@projectName", projectName);
                var parm = IntOutParameter(cmd, "@projectSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }
        
        public int FindBitBucketPullRequest(string projectKey, string repositorySlug, string pullRequestId) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketPullRequest";
                cmd.CommandType = CommandType.StoredProcedure;
                AddProjectKey(cmd, projectKey);
                AddRepositorySlug(cmd, repositorySlug);
                Varchar50Parameter(cmd, "@PullRequestId", pullRequestId);
                var parm = IntOutParameter(cmd, "@PullRequestSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int FindBitBucketRepository(string projectKey, string repositorySlug, string repositoryName) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.FindBitBucketRepository";
                cmd.CommandType = CommandType.StoredProcedure;
                AddProjectKey(cmd, projectKey);
                AddRepositorySlug(cmd, repositorySlug);
                Varchar50Parameter(cmd, "@RepositoryName", repositoryName);
                var parm = IntOutParameter(cmd, "@RepositorySN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        /// <summary>
        /// Both serial numbers are passed as plain int parameters, and the procedure is run for its
        /// effect only; nothing is read back.
        /// </summary>
        public void MergeBitBucketBuildSNIssuesFromPullRequestSN(int BuildSN, int PullRequestSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.MergeBitBucketBuildSNIssuesFromPullRequestSN";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@BuildSN", BuildSN);
                IntParameter(cmd, "PullRequestSN", PullRequestSN);
                Vss.DoNonQuery(cmd);
            }
        }

        public void RegenerateBitBucketBuildSNIssues(int BuildSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.RegenerateBitBucketBuildSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@BuildSN", BuildSN);
                Vss.DoNonQuery(cmd);
            }
        }

        public void RegenerateBitBucketPullRequestSNIssues(int PullRequestSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.RegenerateBitBucketPullRequestSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@PullRequestSN", PullRequestSN);
                Vss.DoNonQuery(cmd);
            }
        }

        public int SetBitBucketBuildData(
            String buildId, DateTime? BuildDate, String ProjectKey, String RepositorySlug,
            string commitId, string Branch, string Version, string CommitMessage, string ReportedMessage,
            DateTime? StartDate, string BuildTypeId
        ) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketBuildData";
                cmd.CommandType = CommandType.StoredProcedure;
                
                Varchar50Parameter(cmd, "@BuildId", buildId);
                DateParameter(cmd, "@BuildDate", BuildDate);
                AddProjectKey(cmd, ProjectKey);
                AddRepositorySlug(cmd, RepositorySlug);
                Varchar50Parameter(cmd, "@CommitId", commitId);
                Varchar50Parameter(cmd, "@Branch", Branch);
                Varchar50Parameter(cmd, "@Version", Version);
                VarcharMaxParameter(cmd, "@CommitMessage", CommitMessage);
                VarcharMaxParameter(cmd, "@ReportedMessage", ReportedMessage);
                var parm = IntOutParameter(cmd, "@BuildSN");
                // Parameters for a stored procedure are bound by name, so adding the output
                // parameter between inputs does not affect which value reaches which argument.
                DateParameter(cmd, "@StartDate", StartDate);
                Varchar50Parameter(cmd, "@BuildTypeId", BuildTypeId);

                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public int SetBitBucketBuildTypeIdData(
            string buildTypeId, string BuildName, String BuildProjectId
        ) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketBuildTypeIdData";
                cmd.CommandType = CommandType.StoredProcedure;

                Varchar50Parameter(cmd, "@BuildTypeId", buildTypeId);
                VarcharMaxParameter(cmd, "@BuildName", BuildName);
                Varchar50Parameter(cmd, "@ProjectId", BuildProjectId);

                var parm = IntOutParameter(cmd, "@BuildTypeIdSN");

                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        /// <summary>
        /// A null parentProjectId is sent as SQL NULL by Varchar50Parameter, while the project name
        /// can be any length because it is varchar(max).
        /// </summary>
        public int SetBitBucketBuildProjectData(
            String buildProjectId, String projectName, String parentProjectId
        ) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketBuildProjectData";
                cmd.CommandType = CommandType.StoredProcedure;

                Varchar50Parameter(cmd, "@BuildProjectId", buildProjectId);
                VarcharMaxParameter(cmd, "@ProjectName", projectName);
                Varchar50Parameter(cmd, "@ParentProjectId", parentProjectId);

                var parm = IntOutParameter(cmd, "@BuildProjectSN");

                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public void SetBitBucketBuildSNIssues(int BuildSN, IEnumerable<String> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketBuildSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@BuildSN", BuildSN);
                StringTableParameter(cmd, "@issues", issues.Distinct());
                
                Vss.DoNonQuery(cmd);
            }
        }

        /// <summary>
        /// Same pattern as SetBitBucketBuildData, but for a pull-request build. The target branch
        /// and the reported commit id are sent in place of a branch name.
        /// </summary>
        public int SetBitBucketPullRequestBuildData(
            String buildId, DateTime? BuildDate, String ProjectKey, String RepositorySlug,
            string commitId, string PullRequestId, string PullRequestTitle, String ReportedCommitId,
            String PullRequestTarget, string Version, string CommitMessage, string ReportedMessage,
            DateTime? StartDate, string BuildTypeId
        ) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketPullRequestBuildData";
                cmd.CommandType = CommandType.StoredProcedure;
                
                Varchar50Parameter(cmd, "@BuildId", buildId);
                DateParameter(cmd, "@BuildDate", BuildDate);
                AddProjectKey(cmd, ProjectKey);
                AddRepositorySlug(cmd, RepositorySlug);
                Varchar50Parameter(cmd, "@CommitId", commitId);
                Varchar50Parameter(cmd, "@PullRequestId", PullRequestId);
                VarcharMaxParameter(cmd, "@PullRequestTitle", PullRequestTitle);
                Varchar50Parameter(cmd, "@ReportedCommitId", ReportedCommitId);
                Varchar50Parameter(cmd, "@PullRequestTarget", PullRequestTarget); // Branch
                Varchar50Parameter(cmd, "@Version", Version);
                VarcharMaxParameter(cmd, "@CommitMessage", CommitMessage);
                VarcharMaxParameter(cmd, "@ReportedMessage", ReportedMessage);
                var parm = IntOutParameter(cmd, "@BuildSN");
                DateParameter(cmd, "@StartDate", StartDate);
                Varchar50Parameter(cmd, "@BuildTypeId", BuildTypeId);
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }
        
        public int SetBitBucketPullRequestData(string ProjectKey, string RepositorySlug, string PullRequestId, string PullRequestTitle,
        string PullRequestTarget ) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketPullRequestData";
                cmd.CommandType = CommandType.StoredProcedure;
                AddProjectKey(cmd, ProjectKey);
                AddRepositorySlug(cmd, RepositorySlug);
                Varchar50Parameter(cmd, "@PullRequestId", PullRequestId);
                VarcharMaxParameter(cmd, "@PullRequestTitle", PullRequestTitle);
                Varchar50Parameter(cmd, "@target", PullRequestTarget);
                var parm = IntOutParameter(cmd, "@PullRequestSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }
        
        /// <summary>
        /// Identifies the pull request by project key, repository slug and id rather than by serial
        /// number, and returns that serial number. The caller can then use the SN-based issue
        /// methods without a separate Find call.
        /// </summary>
        public int SetBitBucketPullRequestIssues(string projectKey, string repositorySlug, String pullRequestId, IEnumerable<string> issues) { 
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketPullRequestIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                
                AddProjectKey(cmd, projectKey);
                AddRepositorySlug(cmd, repositorySlug);
                Varchar50Parameter(cmd, "@PullRequestId", pullRequestId);
                StringTableParameter(cmd, "@issues", issues.Distinct());
                var parm = IntOutParameter(cmd, "@PullRequestSN");
                Vss.DoNonQuery(cmd);
                return (int)parm.Value;
            }
        }

        public void SetBitBucketPullRequestSNIssues(int pullRequestSN, IEnumerable<String> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketPullRequestSNIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@PullRequestSN", pullRequestSN);
                StringTableParameter(cmd, "@issues", issues.Distinct());
                
                Vss.DoNonQuery(cmd);
            }
        }

        /// <summary>
        /// Commits are keyed by repository serial number plus commit id. The C# side matches
        /// ExtendBitBucketCommitIssues apart from the procedure name.
        /// </summary>
        public void SetBitBucketCommitIssues(int RepositorySN, String commitID, IEnumerable<String> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.SetBitBucketCommitIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                
                IntParameter(cmd, "@RepositorySN", RepositorySN);
                Varchar50Parameter(cmd, "@commitID", commitID);
                StringTableParameter(cmd, "@issues", issues.Distinct());
                
                Vss.DoNonQuery(cmd);
            }
        }

        public void ExtendBitBucketCommitIssues(int RepositorySN, String commitID, IEnumerable<String> issues) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.ExtendBitBucketCommitIssues";
                cmd.CommandType = CommandType.StoredProcedure;
                
                IntParameter(cmd, "@RepositorySN", RepositorySN);
                Varchar50Parameter(cmd, "@commitID", commitID);
                StringTableParameter(cmd, "@issues", issues.Distinct());
                
                Vss.DoNonQuery(cmd);
            }
        }
        
        /// <summary>
        /// Reads the first column of each result row as a string and copies all rows into a list
        /// before the reader is disposed. The returned sequence stays usable after the command and
        /// reader are gone.
        /// </summary>
        public IEnumerable<string> JiraIssuesFromComment(string Comment) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.JiraIssuesFromComment";
                cmd.CommandType = CommandType.StoredProcedure;
                VarcharMaxParameter(cmd, "@Comment", Comment);
                var result = new List<string>();
                using(var reader = Vss.DoQuery(cmd)) {
                    while(reader.Read()) {
                        result.Add(reader.GetString(0));
                    }
                }
                return result;
            }
        }
        
        public string BranchBuildForCommit(string commit) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                // The left join lets a build match either on its own head CommitId or on any
                // commit listed for it. Builds with no listed commits are still checked against
                // their head commit. Only builds with a branch count, and the newest by buildDate
                // wins.
                cmd.CommandText = "SELECT TOP 1 buildId FROM bitbucketbuild b LEFT OUTER JOIN bitBucketBuildCommits c ON b.SN = c.BuildSN WHERE b.Branch is not null AND (b.CommitId = @CommitId OR c.CommitId = @CommitId) ORDER BY buildDate DESC";
                cmd.CommandType = CommandType.Text;
                Varchar50Parameter(cmd, "@CommitId", commit);
                return (string) Vss.DoScalar(cmd);
            }
        }
        
        public bool AnyBuildsForBranch(int BranchSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                // Returns true only when the first buildId found is neither null nor empty. A
                // build whose buildId is an empty string is treated as no build.
                cmd.CommandText = "SELECT TOP 1 buildId FROM bitbucketbuild b WHERE b.Branch = @BranchSN";
                cmd.CommandType = CommandType.Text;
                IntParameter(cmd, "@BranchSN", BranchSN);
                return !String.IsNullOrEmpty((string) Vss.DoScalar(cmd));
            }
        }
        
        public bool AnyBuildsForRepo(int RepoSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                // Reaches the repository through the branch table, so builds whose branch has no
                // row in bitbucketbranch are not counted.
                cmd.CommandText = "SELECT TOP 1 buildId FROM bitbucketbuild b INNER JOIN bitbucketbranch n ON b.branch = n.sn WHERE n.repository = @RepoSN";
                cmd.CommandType = CommandType.Text;
                IntParameter(cmd, "@RepoSN", RepoSN);
                return !String.IsNullOrEmpty((string) Vss.DoScalar(cmd));
            }
        }
        
        // the commit is in the buildcommits list, so it was included in the release or master branch
        public string ReleaseOrMasterBuildForCommitInBranchRepo(string commit, int BranchSN) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                // Matches builds on master, main, any release/ branch, or the given branch. The
                // inner join means the commit must be listed in the build's commit rows, and a
                // build's head CommitId alone does not match. The newest such build by buildDate
                // is returned.
                cmd.CommandText = "SELECT TOP 1 buildId FROM bitbucketbuild b INNER JOIN bitBucketBuildCommits c ON b.SN = c.BuildSN INNER JOIN bitBucketBranch r on b.Branch=r.SN WHERE (r.name = 'master' or r.name = 'main' or r.name like 'release/%' or r.sn = @BranchSN) AND c.CommitId = @CommitId ORDER BY buildDate DESC";
                cmd.CommandType = CommandType.Text;
                IntParameter(cmd, "@BranchSN", BranchSN);
                Varchar50Parameter(cmd, "@CommitId", commit);
                return (string) Vss.DoScalar(cmd);
            }
        }
        
        public string PullRequestBuildForCommit(string commit) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                // Only pull-request builds qualify, and only through their listed commits. The
                // newest one by buildDate is returned.
                cmd.CommandText = "SELECT TOP 1 buildId FROM bitbucketbuild b INNER JOIN bitBucketBuildCommits c ON b.SN = c.BuildSN WHERE b.PullRequest is not null AND c.CommitId = @CommitId ORDER BY buildDate DESC";
                cmd.CommandType = CommandType.Text;
                Varchar50Parameter(cmd, "@CommitId", commit);
                return (string) Vss.DoScalar(cmd);
            }
        }
        
        /// <summary>
        /// Attaches one commit id, cut to 50 characters, to a build identified by the serial number
        /// returned from the Set build methods.
        /// </summary>
        public void AddBitBucketCommitToBuild(int dbBuildSn, string commitId) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.AddBitBucketCommitToBuild";
                cmd.CommandType = CommandType.StoredProcedure;
                IntParameter(cmd, "@BuildSN", dbBuildSn);
                Varchar50Parameter(cmd, "@CommitId", commitId);
                Vss.DoNonQuery(cmd);
            }
        }
        
        public void AddSvnEvent(string svnBranchId, DateTime when, string sourceBaseIdentifier, string version, string jiraIssue, string jiraInstanceId) {
            using (SqlCommand cmd = Vss.Connection.CreateCommand()) {
                cmd.CommandText = "dbo.AddSvnEventForBitBucketBuild";
                cmd.CommandType = CommandType.StoredProcedure;
                Varchar50Parameter(cmd, "@branchId", svnBranchId); // svn branch
                DateParameter(cmd, "@When", when);
                Varchar50Parameter(cmd, "@SourceBaseIdentifier", sourceBaseIdentifier);
                Varchar50Parameter(cmd, "@BuildVersion", version); // version
                Varchar50Parameter(cmd, "@issue", jiraIssue);  // "JIRA-110"
                // When no instance id is given, the @jiraInstance parameter is left out of the
                // call entirely rather than sent as NULL.
                if( !String.IsNullOrEmpty(jiraInstanceId) )
                    Varchar50Parameter(cmd, "@jiraInstance", jiraInstanceId);  // jira instance
                Vss.DoNonQuery(cmd);
            }
        }
        
        /// <summary>
        /// Ends the unit of work on the shared SQL object. It must be called after the batch of
        /// commands, otherwise nothing is committed. In diagnostic mode the same work is rolled
        /// back, so a full run leaves the database unchanged.
        /// </summary>
        public void RecordSuccess() {
            if( Program.DiagnosticMode )
                Vss.RollbackTransaction();
            else
                Vss.CommitTransaction();
        }

        /// <summary>
        /// Created once per application domain when the class is first used, and shared by every
        /// instance built with the parameterless constructor.
        /// </summary>
        private static readonly SQL _MasterVssSql = new SQL(@"sqlserver.example\SQLINSTANCE", "vssdatabase", null, null);
    }
}
