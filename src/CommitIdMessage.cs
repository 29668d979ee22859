/*
 * Groups commits by the issue ids found in their messages: each CommitIdMessage goes into the list
 * under the empty-string key and into the list of every parsed issue id, with keys compared
 * case-insensitively. Worker must be set before any Add, because it supplies the server client for
 * message, display id and page URI, and the database that each commit's issues are also written
 * to.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TellJiraBitBucketBuildIsDone
{
    class CommitIdMessage
    {
        public Uri CommitUri { get; set; }
        public string commitId { get; set; }
        public string displayCommitId { get; set; }
        public string message {get; set;}
    }

    class IssueCommitIdMessages : Dictionary<string, List<CommitIdMessage>>
    {
        public Worker Worker { get; set; }

        /// <summary>
        /// Seeds the empty key so Add can index base[string.Empty] without a check; Issues filters
        /// that key out.
        /// </summary>
        public IssueCommitIdMessages() : base(StringComparer.InvariantCultureIgnoreCase)
        {
            base.Add(string.Empty, new List<CommitIdMessage>());
        }

        /// <summary>
        /// One CommitIdMessage instance is shared by every list it joins. An issue id repeated in
        /// issues, even in different case, adds the commit to that list again.
        /// </summary>
        public void Add(string commitId, string displayId, IList<string> issues, string message,
            Uri commitScreenUri)
        {
            var commitIdMessage = new CommitIdMessage { commitId = commitId, displayCommitId = displayId, message = message, CommitUri = commitScreenUri};
            base[string.Empty].Add(commitIdMessage);
            foreach (var issue in issues)
            {
                List<CommitIdMessage> issueMessages;
                if (!TryGetValue(issue, out issueMessages))
                {
                    issueMessages = new List<CommitIdMessage>();
                    this.Add(issue, issueMessages);
                }
                issueMessages.Add(commitIdMessage);
            }
            Worker.VSSDatabase.ExtendBitBucketCommitIssues(Worker.dbRepositorySN, commitId, issues);
        }
        /// <summary>
        /// When the fetched message is empty, the alternative takes its place and is cleared, so
        /// its issues are not parsed twice. Union compares case-sensitively, unlike the dictionary
        /// keys.
        /// </summary>
        public void Add(string commitId, string overrideActualMessage = null,
            string additionalIssuesMessage = null)
        {
            if (overrideActualMessage == null)
            {
                overrideActualMessage = Worker.BitBucketXfc.CommitMessage(commitId);
                // if actual message is empty then try using alternative message
                if (string.IsNullOrEmpty(overrideActualMessage) && !string.IsNullOrEmpty(additionalIssuesMessage))
                {
                    overrideActualMessage = additionalIssuesMessage;
                    additionalIssuesMessage = null;
                }
            }
            var issues = Program.ParseIssueIds(overrideActualMessage);
            if (!string.IsNullOrEmpty(additionalIssuesMessage))
                issues = issues.Union(Program.ParseIssueIds(additionalIssuesMessage)).ToList();

            var display = Worker.BitBucketXfc.CommitDisplayId(commitId);
            var commitScreenUri = Worker.BitBucketXfc.CommitUri(commitId);

            Add(commitId, display, issues.ToList(), overrideActualMessage, commitScreenUri);
        }

        public IEnumerable<string> Issues 
        {
            get
            {
                return this.Keys.Where(s => !string.IsNullOrEmpty(s));
            }
        }

        public string StringIssueList()
        {
            if (!Issues.Any()) return "No Issues Recognized";
            // Comma-joined without spaces, in the dictionary's enumeration order.
            return Issues.Aggregate((soFar, next) => soFar + "," + next);
        }
    }
}
