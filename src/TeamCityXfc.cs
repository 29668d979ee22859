/*
 * Reads facts about one build from the TeamCity REST builds/id:<id> resource. Each public getter
 * calls GetTeamCityData, selects one attribute or element of the returned XML with XPath, and
 * returns its text, or null when the node is absent. The last document is cached by build id, so
 * consecutive queries about one build cost a single request, while switching builds fetches again.
 * Each request uses a new WebClient whose credentials come from CredentialCache, where the user
 * and password are registered under TeamCityBaseUri when the first client is made.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Xml;

namespace TellJiraBitBucketBuildIsDone {
    class TeamCityXfc {
        private Uri _teamCityBaseRestUri;
        public Uri TeamCityRestUri {
            // Unless set, this is recomputed from TeamCityBaseUri on each read. Relative
            // resolution keeps the base path only up to its last slash, so the default base gives
            // the host root followed by httpAuth/app/rest/.
            get => _teamCityBaseRestUri ?? new Uri(TeamCityBaseUri, "httpAuth/app/rest/");
            set => _teamCityBaseRestUri = value;
        }
        public string TeamCityUser { get; set; }
        public string TeamCityPassword {
            // Write-only from outside; it is read only when the credential is registered.
            private get; set;
        }
        private WebClient TeamCityClient() {
            // Adds a Basic credential only when none exists for the base URI, so changing
            // TeamCityUser or TeamCityPassword after the first request has no effect. An entry
            // already added to the shared cache for the same URI is used as is, and REST requests
            // under that URI find it by prefix match.
            if (CredentialCache.GetCredential(TeamCityBaseUri,"Basic")==null) {
            CredentialCache.Add(TeamCityBaseUri, "Basic",
                                                              new NetworkCredential(TeamCityUser, TeamCityPassword));
            }
            var client = new WebClient { Credentials = CredentialCache };
            return client;
        }
        public CredentialCache CredentialCache { get; set; } = new CredentialCache();

        public Uri OverViewUrl(string buildId) {
            // For build id 123 this gives viewLog.html?buildId=123, resolved against the base URI.
            return new Uri(TeamCityBaseUri, "viewLog.html?buildId=" + buildId);
        }

        public Uri TeamCityBaseUri { get; set; } = new Uri("http://teamcity.example:8080");
        /// <summary>
        /// Empty until a fetch succeeds; it always names the build held in lastBuildReport.
        /// </summary>
        private string lastBuildId = "";
        //--------------------------------------------------------------------------------
        // primitive operations.
        public string CommitId(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            // SelectSingleNode takes the first revision when the build lists several.
            var node = buildInfo.SelectSingleNode("build/revisions/revision/@version");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string Repository(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            // Picks the value of the property whose name is exactly 'repository'.
            var node = buildInfo.SelectSingleNode("build/properties/property[@name='repository']/@value");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string VcsBranchName(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/revisions/revision/@vcsBranchName");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string PullRequestId(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            // Returns the build's branchName attribute as it is; no id is extracted from it here.
            var node = buildInfo.SelectSingleNode("build/@branchName");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public DateTime? StartDate(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/startDate");
            var text = node?.InnerText;
            if (text == null) return null;
            DateTime v;
            // First tries a trailing literal Z, read as UTC, then a numeric offset; any other text
            // is reported on stderr and gives null instead of throwing.
            if (DateTime.TryParseExact(text, "yyyyMMddTHHmmssZ", null, DateTimeStyles.AssumeUniversal, out v))
                return v;
            else if (DateTime.TryParseExact(text, "yyyyMMddTHHmmsszzz", null, DateTimeStyles.None, out v))
                return v;
            else {
                Console.Error.WriteLine("Ignoring unrecognized startdate: " + text);
                return null;
            }
        }
        //--------------------------------------------------------------------------------
        public string BuildTypeId(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/@buildTypeId");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string BuildTypeName(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/buildType/@name");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string BuildProjectId(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/buildType/@projectId");
            return node?.InnerText;
        }
        //--------------------------------------------------------------------------------
        public string BuildProjectName(string buildId) {
            var buildInfo = GetTeamCityData(buildId);
            var node = buildInfo.SelectSingleNode("build/buildType/@projectName");
            return node?.InnerText;
        }
        private XmlDocument lastBuildReport = null;
        private XmlDocument GetTeamCityData(string buildId) {
            // Ids are compared as strings, so "123" and "0123" are fetched separately.
            if (buildId == lastBuildId) return lastBuildReport;
            // The cache is cleared before the request and the id is recorded only with its report,
            // so a retry after a failed fetch fetches again.
            lastBuildId = "";
            lastBuildReport = null;
            Uri fullUrl = new Uri(TeamCityRestUri, "builds/id:"+buildId);
            // The client and the response stream are disposed even when loading fails; errors from
            // OpenRead or Load propagate to the caller.
            using (var client = TeamCityClient()) {
                using (var rawBuildData = client.OpenRead(fullUrl)) {
                    var doc = new XmlDocument();
                    // Debug.Assert does nothing in release builds.
                    Debug.Assert(rawBuildData != null, "rawBuildData != null");
                    doc.Load(rawBuildData);
                    lastBuildReport = doc;
                    lastBuildId = buildId;
                    return doc;
                }
            }
        }
        //--------------------------------------------------------------------------------
    }
}
