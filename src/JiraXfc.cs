/*
 * Records a finished build on tracker issues through the REST API, using HTTP basic authentication
 * on every request. Custom field ids are looked up once by display name from the "field" resource,
 * with a fixed default id for each name that is not found. AddBuildToJira runs three updates in
 * order: the Build Fixed or Release Fixed and Unbuilt Commits fields, a row in the SCC Data wiki
 * table, and the Fixed In list. Each update reads the issue with expand=editmeta to find which
 * candidate field can be edited, writes it with PUT, and otherwise falls back to posting an "Admin
 * Item" transition that carries the field value. When Program.DiagnosticMode is set, non-GET
 * requests are skipped and return null, so reads still happen but nothing is written.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.IO;
using System.Text;
using System.Security.Authentication;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace TellJiraBitBucketBuildIsDone
{
    internal class JiraXfc
    {
        /// <summary>
        /// The five id lists are filled together by CheckCustomFieldIds; read them through the
        /// matching properties so the lookup has run first.
        /// </summary>
        private IEnumerable<string> _unbuiltCommitsFieldIds;
        private IEnumerable<string> _buildFixedFieldIds;
        private IEnumerable<string> _releaseFixedFieldIds;
        private IEnumerable<string> _sccDataFieldIds;
        private IEnumerable<string> _fixedInFieldIds;
        /// <summary>
        /// Set only after all five lists are assigned, so if the field query throws, the next
        /// property access retries the lookup.
        /// </summary>
        private bool _fieldIdsChecked = false;
        /// <summary>
        /// Used with RemoveEmptyEntries, so a "\r\n" pair and any blank lines in stored text
        /// produce no empty entries.
        /// </summary>
        private readonly char[] LINE_SEPARATORS = new char[] { '\r', '\n' };

        /// <summary>
        /// Resource names are appended directly to this, so it must end with a slash.
        /// </summary>
        public string BaseUrl { get; set; } = @"http://tracker.example:8080/rest/api/latest/";
        public string Username { get; set; }
        public string Password { get; set; }
        public string JiraInstanceId { get; set; } = null;
        /// <summary>
        /// When true, several failures are written to standard output and ignored instead of being
        /// raised or warned about.
        /// </summary>
        public bool EToolsStyle = false;

        /// <summary>
        /// Returns the id of every field whose "name" exactly equals name (case-sensitive), so a
        /// duplicated name yields several candidates; when none match, returns a one-item list
        /// holding defaultCode, so callers can always use First().
        /// </summary>
        private IList<string> FindCustomFieldCodes(JArray data, string name, string defaultCode)
        {
            IList<string> results = data
                .Where(i => i["name"].Value<string>() == name)
                .Select(i => i["id"].Value<string>())
                .ToList();

            return results.Any() ? results : new[] { defaultCode };
        }

        /// <summary>
        /// Runs at most once per instance after it succeeds; the first access to any of the id
        /// properties triggers this network call.
        /// </summary>
        private void CheckCustomFieldIds()
        {
            if (_fieldIdsChecked)
                return;
            string customFieldsData = RunQuery("field");
            JArray data = JArray.Parse(customFieldsData);
            _buildFixedFieldIds = FindCustomFieldCodes(data, "Build Fixed", "customfield_10201");
            _releaseFixedFieldIds = FindCustomFieldCodes(data, "Release Fixed", "customfield_10206");
            _unbuiltCommitsFieldIds = FindCustomFieldCodes(data, "Unbuilt Commits", "customfield_10500");
            _sccDataFieldIds = FindCustomFieldCodes(data, "Scc Data", "customfield_12702");
            _fixedInFieldIds = FindCustomFieldCodes(data, "Fixed In", "customfield_19405");
            _fieldIdsChecked = true;
        }

        /// <summary>
        /// Each of these accessors runs the one-time lookup before returning its list.
        /// </summary>
        private IEnumerable<string> UnbuiltCommitsFieldIds
        {
            get { CheckCustomFieldIds(); return _unbuiltCommitsFieldIds; }
        }

        private IEnumerable<string> BuildFixedFieldIds
        {
            get { CheckCustomFieldIds(); return _buildFixedFieldIds; }
        }

        private IEnumerable<string> ReleaseFixedFieldIds
        {
            get { CheckCustomFieldIds(); return _releaseFixedFieldIds; }
        }

        private IEnumerable<string> SccDataFieldIds
        {
            get { CheckCustomFieldIds(); return _sccDataFieldIds; }
        }

        private IEnumerable<string> FixedInFieldIds
        {
            get { CheckCustomFieldIds(); return _fixedInFieldIds; }
        }

        /// <summary>
        /// Builds BaseUrl + resource, then "/" + argument, then "?fields=...", then the extra
        /// parameters after "?" or "&amp;", and returns the response body as text. Example:
        /// resource "issue", argument "X-1", fields "status", otherQueryParameters
        /// "expand=editmeta" gives "issue/X-1?fields=status&amp;expand=editmeta"; with fields null
        /// it gives "issue/X-1?expand=editmeta". Error status codes make GetResponse throw a
        /// WebException, and callers such as HasIssue rely on that to detect failure.
        /// </summary>
        public string RunQuery(string resource, string argument = null, string fields = null, string data = null, string method = "GET", string otherQueryParameters = null)
        {
            if (Program.Verbose)
            {
                Console.Out.WriteLine("Jira " + method + ":");
                if (argument != null)
                    Console.Out.WriteLine("  Argument: " + argument);
                if (fields != null)
                    Console.Out.WriteLine("  Fields: " + fields);
                if (data != null)
                    Console.Out.WriteLine("  Data: " + data);
                if (otherQueryParameters != null)
                    Console.Out.WriteLine("  OtherQueryParameters: " + otherQueryParameters);
            }
            // Callers ignore the result of PUT and POST calls, so a null here lets them go on as
            // if the write had happened.
            if (Program.DiagnosticMode && method != "GET")
            {
                Console.Out.WriteLine("Diagnostic mode: Jira " + method + " skipped.");
                return null;
            }

            // Switches to '&' once a fields parameter has opened the query string.
            char parameterSep = '?';
            string url = BaseUrl + resource;
            if (argument != null)
                url += "/" + argument;
            if (fields != null)
            {
                url = string.Format("{0}{1}fields={2}", url, parameterSep, fields);
                parameterSep = '&';
            }
            if (otherQueryParameters != null)
            {
                // Added verbatim; neither this nor fields is URL-escaped.
                url = string.Format("{0}{1}{2}", url, parameterSep, otherQueryParameters);
            }

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.ContentType = "application/json";
            request.Method = method;

            // The body is sent only when data is given, which is the case for the PUT and POST
            // calls.
            if (data != null)
            {
                using (StreamWriter streamWriter = new StreamWriter(request.GetRequestStream()))
                {
                    streamWriter.Write(data);
                }
            }
            // The header value is "Basic " plus Base64 of "user:password".
            var encodedCredentials = GetEncodedCredentials();
            request.Headers.Add("Authorization", "Basic " + encodedCredentials);
            HttpWebResponse response = (HttpWebResponse) request.GetResponse();
            // A missing response stream is turned into an InvalidOperationException rather than a
            // null reader.
            using (StreamReader reader = new StreamReader(response.GetResponseStream() ?? throw new InvalidOperationException()))
            {
                string result = reader.ReadToEnd();
                if (Program.Verbose)
                {
                    Console.Out.WriteLine("Return:\n"+result);
                }

                return result;
            }
        }

        /// <summary>
        /// Example: Username "a" and Password "b" give the bytes of "a:b", encoded as "YTpi".
        /// </summary>
        private string GetEncodedCredentials()
        {
            string mergedCredentials = Username + ":" + Password;
            byte[] byteCredentials = UTF8Encoding.UTF8.GetBytes(mergedCredentials);
            return Convert.ToBase64String(byteCredentials);
        }

        /// <summary>
        /// A branch containing "Ship" that does not end with "Ship" uses the first Build Fixed id,
        /// and any other branch uses the first Release Fixed id: "Ship_1" picks Build Fixed, while
        /// "MainShip" and "Main" pick Release Fixed. The field is written through the "Admin Item"
        /// transition, not with an edit.
        /// </summary>
        private void TransitionBasedAddBuildToJira(string jira, string branch, string build)
        {
            try
            {
                string fixedFieldCode = branch.Contains("Ship") && !branch.EndsWith("Ship")
                    ? BuildFixedFieldIds.First()
                    : ReleaseFixedFieldIds.First();

                string fieldsResults = RunQuery("issue", jira, fixedFieldCode);
                JObject fieldsJobject = JObject.Parse(fieldsResults);
                JToken fields = fieldsJobject["fields"];
                string currentText = fields?[fixedFieldCode].Value<string>();
                // A null result means the build is already listed or the text would not change, so
                // no transition is posted.
                string newText = NewFixFieldsText(currentText, branch, build);
                if (newText == null)
                    return;

                string transitionsUrl = jira + "/transitions";
                string transistionsResults = RunQuery("issue", transitionsUrl);
                JObject transistionsJobject = JObject.Parse(transistionsResults);
                // The first transition named exactly "Admin Item" is used; its absence means the
                // issue's current state cannot take the update.
                JToken adminItemTransition = transistionsJobject["transitions"].FirstOrDefault(t => t["name"].Value<string>() == "Admin Item");
                if (adminItemTransition == null)
                {
                    if (EToolsStyle)
                    {
                        Console.Out.WriteLine("Ignored (EToolsStyle): Issue " + jira + " is not in a state that allows build completion to be marked.");
                        return;
                    }
                    else if (Program.JiraOptional)
                    {
                        Console.Error.WriteLine("Warning: Issue " + jira + " is not in a state that allows build completion to be marked.");
                        return;
                    }
                    throw new InvalidCredentialException("Issue " + jira + " is not in a state that allows build completion to be marked.");
                }
                string adminItemId = adminItemTransition["id"].Value<string>();

                // Body shape is {"transition":{"id":...},"fields":{code:text}}, posted to
                // issue/{key}/transitions.
                JObject updateFields = new JObject(
                    new JProperty("transition", new JObject(new JProperty("id", adminItemId))),
                    new JProperty("fields", new JObject(new JProperty(fixedFieldCode, newText))));
                RunQuery("issue", transitionsUrl, null, updateFields.ToString(), "POST");
            }
            catch (Exception)
            {
                // With EToolsStyle every failure here is swallowed, including the
                // InvalidCredentialException thrown above; otherwise it is rethrown to the caller.
                if (EToolsStyle)
                {
                    Console.Out.WriteLine("Ignored (EToolStyle) exception received hitting legacy fields");
                    return;
                }
                throw;
            }
        }

        /// <summary>
        /// Returns the first name, in propertyNames order, that exists as a property of targetJSon,
        /// or null when none does. Given editmeta fields, this picks the first candidate field that
        /// can be edited on the issue's current screen.
        /// </summary>
        private string FirstChildJTokenFrom(JToken targetJSon, IEnumerable<string> propertyNames)
        {
            return propertyNames.FirstOrDefault(n => targetJSon[n] != null);
        }

        /// <summary>
        /// Any exception, whether not found, refused credentials or a network error, gives false;
        /// only the status field is requested to keep the response small.
        /// </summary>
        public bool HasIssue(string issueId)
        {
            try
            {
                RunQuery("issue", issueId, "status");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Returns null when the branch/build pair is already present or when the rendered text
        /// equals currentText, which callers treat as "no write needed". The list for branch is set
        /// from a one-element list holding this build and rendered with ToString(255).
        /// </summary>
        private string NewFixFieldsText(string currentText, string branch, string build)
        {
            JiraBuildList currentFixList = new JiraBuildList(currentText);
            if (currentFixList.ContainsItem(branch, build))
                return null;

            currentFixList.SetListForType(branch, new []{build});
            string result = currentFixList.ToString(255);
            return (result != currentText) ? result : null;
        }

        /// <summary>
        /// Works like NewFixFieldsText but parses with newline, carriage return and semicolon as
        /// separators and renders entries joined by "\n".
        /// </summary>
        private string NewFixedInText(string currentText, string branch, string build)
        {
            JiraBuildList currentFixList = new JiraBuildList(currentText, true, new [] { '\n', '\r', ';' });
            if (currentFixList.ContainsItem(branch, build))
                return null;

            currentFixList.SetListForType(branch, new[] { build });
            string result = currentFixList.ToString("\n");
            return (result != currentText) ? result : null;
        }

        /// <summary>
        /// Backslashes are replaced first, so the backslashes added by later steps are not
        /// processed again. The wiki characters |!{}[] get a backslash so they cannot end a table
        /// cell or link. Any line break becomes the wiki forced break "\\", keeping a message on
        /// one table row; "\r\n" is handled before lone "\r" and "\n" so it becomes one break, not
        /// two. Example: "a|b\nc" becomes "a\|b\\c".
        /// </summary>
        private string EscapeForJiraWikiFieldTableLink(string text)
        {
            return text.Replace(@"\", " \\ ")
                .Replace("|", @"\|")
                .Replace("!", @"\!")
                .Replace("{", @"\{")
                .Replace("}", @"\}")
                .Replace("[", @"\[")
                .Replace("]", @"\]")
                .Replace("\r\n", "\\\\")
                .Replace("\r", "\\\\")
                .Replace("\n", "\\\\");
        }

        /// <summary>
        /// Each commit becomes "[id|uri]:message", with entries separated by a wiki line break, for
        /// example "[abc|u1]:m1\\ [def|u2]:m2"; an empty list gives an empty string.
        /// </summary>
        private string CommitsInBuildCell(List<CommitIdMessage> commitsInBuild)
        {
            StringBuilder sb = new StringBuilder();
            foreach (CommitIdMessage cim in commitsInBuild)
            {
                if (sb.Length != 0) sb.Append(@"\\ ");
                sb.Append(string.Format("[{0}|{1}]:{2}",
                    cim.displayCommitId, cim.CommitUri, EscapeForJiraWikiFieldTableLink(cim.message)));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The three steps run in order and are not isolated, so an exception from one skips the
        /// later ones. The legacy step receives version as the build and null unbuilt revisions.
        /// </summary>
        public void AddBuildToJira(
            bool releaseFlag, string jira, string branch, Uri branchSourceUrl, DateTime when, string buildCommit,
            Uri buildCommitUrl, List<CommitIdMessage> commitsInBuild, string version, Uri buildUrl, string effectiveMessage)
        {
            LegacyAddBuildToJira(releaseFlag, jira, branch, version, null);
            AddSccData(jira, branch, branchSourceUrl, when, buildCommit, buildCommitUrl, commitsInBuild, version, buildUrl, effectiveMessage);
            AddFixedInData(jira, branch, version);
        }

        /// <summary>
        /// Rows are added newest-first under the first exact header line. If there is no header, a
        /// blank spacer is added when there is existing content, then the header and the row go at
        /// the end. Branch and version are inserted unescaped; only the commit message and the
        /// commits cell are escaped. The "/" in the date format is the current culture's date
        /// separator.
        /// </summary>
        public void AddSccData(string jira, string branch, Uri branchSourceUrl, DateTime when, string buildCommit,
            Uri buildCommitUrl, List<CommitIdMessage> commitsInBuild, string version, Uri buildUrl, string effectiveMessage)
        {
            const string sccDataHeaderLine = "||Branch||Version||Build Date||BuildCommit||Commits This Issue||";
            // A null or empty field value is treated as having no lines.
            var sccData = GetSccData(jira, out string sccDataField) ?? string.Empty;
            if (sccDataField == null)
            {
                if (EToolsStyle)
                    Console.Out.WriteLine("Ignored (EToolsStyle): SccData field not found on issue " + jira + ": SccData skipped.");
                else
                    Console.Error.WriteLine("Warning: SccData field not found on issue " + jira + ": SccData skipped.");
                return;
            }

            string[] sccDataLines = sccData.Split(LINE_SEPARATORS, StringSplitOptions.RemoveEmptyEntries);
            string newLine = string.Format(@"|[{0}|{1}]|[{2}|{3}]|{4:MM/dd/yy HH:mm:ss}|[{5}|{6}]: {7}|{8}|",
                branch, branchSourceUrl, version, buildUrl, when, buildCommit, buildCommitUrl,
                EscapeForJiraWikiFieldTableLink(effectiveMessage), CommitsInBuildCell(commitsInBuild));
            bool foundHeaderLine = false;
            StringBuilder resultBuilder = new StringBuilder();
            for (int i = 0, c = sccDataLines.Length; i < c; i++)
            {
                resultBuilder.AppendLine(sccDataLines[i]);
                // The header must match exactly, including spacing; only its first occurrence gets
                // the new row, so repeated headers do not duplicate it.
                if (!foundHeaderLine && sccDataLines[i] == sccDataHeaderLine)
                {
                    foundHeaderLine = true;
                    resultBuilder.AppendLine(newLine);
                }
            }
            if (!foundHeaderLine)
            {
                if (sccDataLines.Any())
                    resultBuilder.AppendLine();   // Spacer line.
                resultBuilder.AppendLine(sccDataHeaderLine);
                resultBuilder.AppendLine(newLine);
            }

            // The whole field is rewritten, with lines ending in Environment.NewLine from
            // AppendLine.
            SetIssueField(jira, sccDataField, resultBuilder.ToString());
        }

        /// <summary>
        /// Requests every SCC Data candidate id together with editmeta and sets sccDataField to the
        /// first candidate that is editable. Returns null with a null sccDataField when none is
        /// editable; otherwise returns the field's current text.
        /// </summary>
        private string GetSccData(string jira, out string sccDataField)    // Discovers custom field code for field "SCC Data".
        {
            string fieldQueryResult = RunQuery("issue", jira, string.Join(",", SccDataFieldIds.ToArray()), otherQueryParameters: "expand=editmeta");
            JToken fieldQueryJson = JToken.Parse(fieldQueryResult);
            sccDataField = FirstChildJTokenFrom(fieldQueryJson["editmeta"]["fields"], SccDataFieldIds);
            if (sccDataField == null)
                return null;

            return fieldQueryJson["fields"][sccDataField].Value<string>();
        }

        /// <summary>
        /// Tries a plain PUT edit first and, on any exception, posts the "Admin Item" transition
        /// carrying the same field. A missing transition is only a warning when
        /// Program.JiraOptional is set and throws InvalidCredentialException otherwise. Exceptions
        /// from the fallback itself propagate.
        /// </summary>
        private void SetIssueField(string issue, string field, string newValue)
        {
            try
            {
                JObject escData = new JObject();
                escData.Add(new JProperty(field, newValue));
                JObject editData = new JObject(new JProperty("fields", escData));
                RunQuery("issue", issue, null, editData.ToString(), "PUT", null);
            }
            catch (Exception)
            {
                // Valid, but sometime cannot edit because the 'SCC Data' field is not "on" the In Shipping widget.  Transition indirectly.
                string transistionsUrl = issue + "/transitions";
                string transistionsResults = RunQuery("issue", transistionsUrl);
                JObject transistionsJobject = JObject.Parse(transistionsResults);
                JToken adminItemTransition = transistionsJobject["transitions"].FirstOrDefault(t => t["name"].Value<string>() == "Admin Item");
                if (adminItemTransition == null)
                {
                    if (Program.JiraOptional)
                    {
                        Console.Error.WriteLine("Warning: Issue " + issue + " is not in a state that allows " + field + " to be set.");
                        return;
                    }
                    throw new InvalidCredentialException("Issue " + issue + " is not in a state that allows " + field + " to be set.");
                }
                string adminItemId = adminItemTransition["id"].Value<string>();

                JObject updateFields = new JObject(
                    new JProperty("transition", new JObject(new JProperty("id", adminItemId))),
                    new JProperty("fields", new JObject(new JProperty(field, newValue))));
                RunQuery("issue", transistionsUrl, null, updateFields.ToString(), "POST");
            }
        }

        /// <summary>
        /// releaseFlag chooses the Release Fixed or Build Fixed candidates, and a single read
        /// fetches them together with the Unbuilt Commits candidates. If no fixed field is
        /// editable, the transition path is used; it chooses its field from the branch name, not
        /// from releaseFlag. The Unbuilt Commits work still runs, and both changed fields are saved
        /// in one PUT.
        /// </summary>
        public void LegacyAddBuildToJira(bool releaseFlag, string jira, string branch, string build, IEnumerable<int> unbuiltRevisions)
        {
            bool transitionUsedToUpdateTransaction = false;
            try
            {
                // Null is treated as no revisions, so the branch's unbuilt list is still set, just
                // from an empty sequence.
                if (unbuiltRevisions == null)
                    unbuiltRevisions = new List<int>();
                List<string> fixedFieldNames = releaseFlag ? ReleaseFixedFieldIds.ToList() : BuildFixedFieldIds.ToList();

                List<string> allFieldIds = fixedFieldNames.ToList();
                allFieldIds.AddRange(UnbuiltCommitsFieldIds.ToList());

                string fieldQueryResult = RunQuery("issue", jira, string.Join(",", allFieldIds.ToArray()),
                    otherQueryParameters: "expand=editmeta");
                JToken fieldQueryJson = JToken.Parse(fieldQueryResult);

                string fixedFieldCode = FirstChildJTokenFrom(fieldQueryJson["editmeta"]["fields"], fixedFieldNames);
                string unbuiltCommitsFieldCode = FirstChildJTokenFrom(fieldQueryJson["editmeta"]["fields"], UnbuiltCommitsFieldIds);

                string newFixFieldsText = null;
                string newUnbuiltCommitsText = null;

                if (String.IsNullOrEmpty(fixedFieldCode))
                {
                    // Set before the call, so if the transition path throws, the catch rethrows
                    // instead of running it a second time.
                    transitionUsedToUpdateTransaction = true;
                    TransitionBasedAddBuildToJira(jira, branch, build);
                }
                else
                {
                    string fixFieldsText = fieldQueryJson["fields"][fixedFieldCode].Value<string>();
                    newFixFieldsText = NewFixFieldsText(fixFieldsText , branch, build);
                }

                if (!String.IsNullOrEmpty(unbuiltCommitsFieldCode))
                {
                    var unbuiltCommitsText = fieldQueryJson["fields"][unbuiltCommitsFieldCode].Value<string>();
                    JiraBuildList unbuiltBuildList = new JiraBuildList(unbuiltCommitsText);
                    
                    // Sorted by absolute value, largest first, keeping signs: [5, -12, 3] gives
                    // "-12", "5", "3".
                    unbuiltBuildList.SetListForType(branch, unbuiltRevisions
                        .OrderByDescending(r => r < 0 ? -r : r)
                        .Select(i => i.ToString()));
                    newUnbuiltCommitsText = unbuiltBuildList.ToString(255);
                    if (newUnbuiltCommitsText == unbuiltCommitsText)
                        newUnbuiltCommitsText = null;
                }

                // Only fields whose text actually changed go into the PUT; if neither changed, no
                // request is sent.
                if (newFixFieldsText != null || newUnbuiltCommitsText != null)
                {
                    JObject saveableJson = new JObject();
                    if (newFixFieldsText != null)
                        saveableJson.Add(fixedFieldCode, newFixFieldsText);
                    if (newUnbuiltCommitsText != null)
                        saveableJson.Add(new JProperty(unbuiltCommitsFieldCode, newUnbuiltCommitsText));
                    JObject updateData = new JObject(new JProperty("fields", saveableJson));
                    RunQuery("issue", jira, null, updateData.ToString(), "PUT", null);
                }
            }
            catch (Exception e)
            {
                // Any failure before the transition path was tried falls back to it once, with the
                // original exception shown in the warning.
                if (!transitionUsedToUpdateTransaction)
                {
                    Console.Error.WriteLine(string.Format("Warning: Could not use standard edit for jira {0}, trying legacy transition based transfer:\n{1}", jira, e));
                    TransitionBasedAddBuildToJira(jira, branch, build);
                }
                else
                    throw;
            }
        }

        /// <summary>
        /// When no Fixed In candidate is editable, the transition-based write is tried; if it
        /// fails, the message goes to standard error when EToolsStyle is set and to standard output
        /// otherwise. When a field is editable, a PUT is sent only if the text changes, and errors
        /// from it propagate.
        /// </summary>
        public void AddFixedInData(string jira, string branch, string build)
        {
            List<string> fixedInFieldNames = FixedInFieldIds.ToList();

            string fieldQueryResult = RunQuery("issue", jira, string.Join(",", fixedInFieldNames.ToArray()), otherQueryParameters: "expand=editmeta");
            JToken fieldQueryJson = JToken.Parse(fieldQueryResult);

            string fixedInFieldCode = FirstChildJTokenFrom(fieldQueryJson["editmeta"]["fields"], fixedInFieldNames);

            if (fixedInFieldCode == null)
            {
                 if (!AddFixedInDataUsingTransition(jira, branch, build))
                 {
                    if (EToolsStyle)
                        Console.Error.WriteLine("Warning: Could not record Fixed In data " + branch + ":" + build + " on issue " + jira);
                    else
                        Console.Out.WriteLine("Ignored (!EToolsStyle): Could not record Fixed In data " + branch + ":" + build + " on issue " + jira);
                }
            }
            else
            {
                var fixedInText = fieldQueryJson["fields"][fixedInFieldCode].Value<string>();
                string newFixedInText = NewFixedInText(fixedInText, branch, build);
                if (newFixedInText != null)
                {
                    JObject saveableJson = new JObject();
                    saveableJson.Add(fixedInFieldCode, newFixedInText);
                    JObject updateData = new JObject(new JProperty("fields", saveableJson));
                    RunQuery("issue", jira, null, updateData.ToString(), "PUT", null);
                }
            }
        }

        /// <summary>
        /// Uses the first Fixed In id, which is the discovered id or the default. Returns true when
        /// nothing needs to change or the transition was posted. Returns false when no "Admin Item"
        /// transition exists or any exception occurs, so it never throws.
        /// </summary>
        public bool AddFixedInDataUsingTransition(string jira, string branch, string build)
        {
            try
            {
                string fixedInFieldCode = FixedInFieldIds.First();

                string fieldsResults = RunQuery("issue", jira, fixedInFieldCode);
                JObject fieldsJobject = JObject.Parse(fieldsResults);
                JToken fields = fieldsJobject["fields"];
                string currentText = fields?[fixedInFieldCode].Value<string>();
                string newText = NewFixedInText(currentText, branch, build);
                if (newText == null)
                    return true;

                string transitionsUrl = jira + "/transitions";
                string transistionsResults = RunQuery("issue", transitionsUrl);
                JObject transistionsJobject = JObject.Parse(transistionsResults);
                JToken adminItemTransition = transistionsJobject["transitions"].FirstOrDefault(t => t["name"].Value<string>() == "Admin Item");
                if (adminItemTransition == null)
                {
                    return false;
                }
                string adminItemId = adminItemTransition["id"].Value<string>();

                JObject updateFields = new JObject(
                    new JProperty("transition", new JObject(new JProperty("id", adminItemId))),
                    new JProperty("fields", new JObject(new JProperty(fixedInFieldCode, newText))));
                RunQuery("issue", transitionsUrl, null, updateFields.ToString(), "POST");
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
