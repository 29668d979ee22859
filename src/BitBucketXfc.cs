/*
 * Wraps the code server's REST API for one project and repository: it builds URLs from
 * BitBucketBaseUri, Project and Repository, fetches JSON with basic authentication, and reads
 * single fields through Newtonsoft's JObject. Every request goes through BitBucketClient and
 * GetBitBucketData. Pull-request and commit JSON pass through one-entry caches, so several field
 * reads on the same id cost one request. CredentialCache, the user, the password, Project and
 * Repository must be set before the first request. The last three methods only build browser page
 * URIs and make no request.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using System.Diagnostics;

namespace TellJiraBitBucketBuildIsDone
{
    class BitBucketXfc
    {
        /// <summary>
        /// Relative paths below have no leading slash, so they land under this URI only while it
        /// ends in '/'; without that slash, new Uri(base, relative) replaces the last path segment.
        /// </summary>
        public Uri BitBucketBaseUri { get; set; } = new Uri("https://code-server.example/");

        public string BitBucketUser { get; set; }
        public string BitBucketPassword { private get; set; }
        public CredentialCache CredentialCache { get; set; }
        public string Repository { get; set; }
        public string Project { get; set; } = "demoproject";
        /// <summary>
        /// Id and body of the last pull request fetched, set only after a request succeeds; Commit
        /// and CommitJSon below follow the same one-entry scheme.
        /// </summary>
        string PullRequestId { get; set; }
        string PullRequestJSon { get; set; }
        string Commit { get; set; }
        string CommitJSon { get; set; }

        /// <summary>
        /// CredentialCache must be non-null or GetCredential throws. A basic credential for the
        /// base URI is added once, and each call returns a new WebClient that authenticates with an
        /// explicit Authorization header built from user:password; the caller disposes it.
        /// </summary>
        WebClient BitBucketClient() // throws WebException
        {
            if (CredentialCache.GetCredential(BitBucketBaseUri, "Basic") == null)
            {
                CredentialCache.Add(BitBucketBaseUri, "Basic", new NetworkCredential(BitBucketUser, BitBucketPassword));
            }

            WebClient result = new WebClient();

            // the following is hack as specifiying these credentials above is not being done
            // correctly by the framework (to my knowledge)
            result.Headers.Add("Authorization", "Basic " +
                               Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes(
                               BitBucketUser + ":" + BitBucketPassword)));
            return result;
        }

        /// <summary>
        /// Reads the whole body as text; the using blocks dispose stream and client, and HTTP or
        /// network failures reach the caller as WebException.
        /// </summary>
        string GetBitBucketData(Uri target) // throws WebException
        {
            using (var client = BitBucketClient())
            using (var rawBuildData = client.OpenRead(target))
            {
                Debug.Assert(rawBuildData != null, "rawBuildData != null");
                TextReader textReader = new StreamReader(rawBuildData);
                return textReader.ReadToEnd();
            }
        }

        /// <summary>
        /// Caches the JSON of the last pull request fetched, so the title and destination for the
        /// same id cost one request. The id is stored only after a successful fetch, so a repeat
        /// call after a failed fetch tries again.
        /// </summary>
        string GetPullRequestJSon(string pullRequestId)
        {
            if (pullRequestId != PullRequestId)
            {
                Uri target = new Uri(BitBucketBaseUri, "rest/api/1.0/projects/" + Project + "/repos/" +
                     Repository + "/pull-requests/" + pullRequestId);
                try
                {
                    PullRequestJSon = GetBitBucketData(target);
                    PullRequestId = pullRequestId;
                }
                catch (WebException e)
                {
                    // Response is null when no HTTP reply arrived, so the comparison is false and
                    // the original exception is rethrown; only 404 becomes ProgramException with
                    // code 10.
                    var response = e.Response as HttpWebResponse;
                    if (response?.StatusCode == HttpStatusCode.NotFound)
                        throw new ProgramException("Pull request " + pullRequestId +
                                                   " does not exist in " + Repository, 10);
                    throw;
                }
            }
            return PullRequestJSon;
        }
        /// <summary>
        /// Caches only the last commit, so alternating between two commit ids refetches each time.
        /// As with pull requests, the id is stored only after the request succeeds.
        /// </summary>
        string GetCommitJSon(string commit)
        {
            if (Commit != commit)
            {
                Uri target = new Uri(BitBucketBaseUri, "rest/api/1.0/projects/" + Project + "/repos/" +
                    Repository + "/commits/" + commit);
                // Unlike pull requests, a missing commit is not translated, so the WebException
                // propagates.
                CommitJSon = GetBitBucketData(target);
                Commit = commit;
            }
            return CommitJSon;
        }

        public string PullRequestDestination(string pullRequestId)
        {
            string rawData = GetPullRequestJSon(pullRequestId);
            JObject pullRequestInfo = JObject.Parse(rawData);
            return (string)pullRequestInfo["toRef"]["displayId"];
        }
        public string CommitMessage(string targetCommit)
        {
            // CommitMessage, CommitDisplayId and CommitParents share GetCommitJSon's cache, so
            // reading several of them for one commit costs one request.
            string rawData = GetCommitJSon(targetCommit);

            JObject commitInfo = JObject.Parse(rawData);
            return (string)commitInfo["message"];
        }

        public string CommitDisplayId(string commitId)
        {
            string rawData = GetCommitJSon(commitId);
            JObject commitInfo = JObject.Parse(rawData);
            return (string)commitInfo["displayId"];
        }
        /// <summary>
        /// An empty commit gives the first listed id, or null if the list is empty; a commit in the
        /// list is returned as is; otherwise only its direct parents are checked. Example: merge M
        /// with parents A and B, where only B is in the pull request, returns B; if no parent
        /// matches, M itself comes back.
        /// </summary>
        public string PullRequestSourceCommit(string pullRequestId, string commit)
        {
            var commits = PullRequestCommits(pullRequestId).ToList();

            // return first commit in pull request if commit not specified
            if (string.IsNullOrEmpty(commit)) return commits.FirstOrDefault();
            // if given actual commit, return it
            if (commits.Contains(commit)) return commit;

            var ancestors = CommitParents(commit);
            return commits.Intersect(ancestors).FirstOrDefault() ?? commit;
        }

        public string PullRequestTitle(string pullRequestId)
        {
            string rawData = GetPullRequestJSon(pullRequestId);

            JObject pullRequestInfo = JObject.Parse(rawData);
            return (string)pullRequestInfo["title"];
        }

        /// <summary>
        /// Never cached, so each call makes a request; ids keep the order of the response's values
        /// array.
        /// </summary>
        public IEnumerable<string> PullRequestCommits(string pullRequestId)
        {
            Uri target = new Uri(BitBucketBaseUri, "rest/api/1.0/projects/" + Project + "/repos/" +
                Repository + "/pull-requests/" + pullRequestId + "/commits");

            string rawData = GetBitBucketData(target);

            JObject pullRequestInfo = JObject.Parse(rawData);
            return pullRequestInfo["values"].Select(c => (string)c["id"]);
        }

        /// <summary>
        /// Example: pull-request list [C3, C2, C1] and parents of commitId [X, C2] give target C2
        /// and the result [C2, C1]; with no matching parent the whole list is returned.
        /// </summary>
        public IEnumerable<string> PullRequestCommitAncestors(string pullRequestId, string commitId)
        {
            var commitsInPullRequest = PullRequestCommits(pullRequestId).ToList();
            var ancestors = CommitParents(commitId).ToList();

            var targetCommit = ancestors.Intersect(commitsInPullRequest).FirstOrDefault();
            return string.IsNullOrEmpty(targetCommit)
                ? commitsInPullRequest
                : commitsInPullRequest.SkipWhile(c => c != targetCommit);
        }

        /// <summary>
        /// A commit with an empty parents array yields nothing; a merge yields one id per parent,
        /// in JSON order.
        /// </summary>
        public IEnumerable<string> CommitParents(string commit)
        {
            var rawData = GetCommitJSon(commit);
            var theCommit = JObject.Parse(rawData);
            var parents = theCommit["parents"];
            return parents.Select(token => (string)token["id"]);
        }

        /// <summary>
        /// 'main' becomes 'refs/heads/main', while a name that already starts with refs/heads/ is
        /// kept.
        /// </summary>
        public Uri BranchCommitsUri(string branch)
        {
            string fullBranch = branch.StartsWith("refs/heads/") ? branch : "refs/heads/" + branch;
            return new Uri(BitBucketBaseUri, "projects/" + Project + "/repos/" + Repository +
                "/commits?until=" + Uri.EscapeUriString(fullBranch) + "&merges=include");
        }
        public Uri CommitUri(string commit)
        {
            return new Uri(BitBucketBaseUri, "projects/" + Project + "/repos/" + Repository + "/commits/" + commit);
        }

        public Uri PullRequestUIUrl(string pullRequestId)
        {
            return new Uri(BitBucketBaseUri, "projects/" + Project + "/repos/" + Repository + "/pull-requests/" +
                pullRequestId + "/overview");
        }
    }
}
