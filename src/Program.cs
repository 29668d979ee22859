/*
 * Parses the command line into settings for one Worker run and returns a process exit code. Main
 * builds the service clients and fills credentials from the app settings through
 * LoadConfigurationFile. Options then override those values, and three positional arguments give
 * the build id, version and source info. After its checks, Main calls Worker.DoWork. A
 * UsageException or ProgramException becomes a printed message plus an exit code (1 through Usage,
 * or the exception's own code), and any other exception gives 255. SplitColon and GetCredentials
 * parse option values, and ParseIssueIds is a shared helper that pulls the leading issue keys from
 * a text.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace TellJiraBitBucketBuildIsDone {
    static class Program {
        /// <summary>
        /// Set only by -dryrun, which also turns on Verbose.
        /// </summary>
        public static bool DiagnosticMode;
        /// <summary>
        /// Set by -diagnostics or -dryrun; SQL.DumpDiagnostic prints each command and its
        /// parameters only while this is true.
        /// </summary>
        public static bool Verbose;
        /// <summary>
        /// Set by -a or -allowNoIssues.
        /// </summary>
        public static bool JiraOptional;

        /// <summary>
        /// Returns 0 on success, 1 after printing usage, the ProgramException code (such as 240 or
        /// 250) on a known failure, and 255 on any other exception.
        /// </summary>
        static int Main(string[] args) {
            try {
                // One credential cache is shared by the TeamCity and BitBucket clients;
                // TeamCityXfc adds its entry keyed by its base URI and Basic auth.
                var rcCache = new CredentialCache();
                var jiraXfc = new JiraXfc();
                // The ETools instance gets its id, base URL and EToolsStyle here in code; only
                // -b:JE and -cr:JE can change its URL and credentials.
                var etoolsXfc = new JiraXfc {JiraInstanceId = "ETools", BaseUrl = "https://jira.example/rest/api/latest/", EToolsStyle = true};
                // Stays true until a -jiraOrder option is seen; while true, naming ETools in
                // -baseUrl or -credentials keeps the legacy instance in the alternate slot (EL).
                var isELegacyOrder = true;
                var bitBucketXfc = new BitBucketXfc {CredentialCache = rcCache};
                var teamCityXfc = new TeamCityXfc {CredentialCache = rcCache};
                var vssDatabase = new VSSDatabase();
                // Worker starts in EL order, with ETools in the primary slot and the legacy
                // jiraXfc as the alternate, until a -jiraOrder option changes the slots.
                var worker = new Worker {VSSDatabase = vssDatabase, TeamCityXfc = teamCityXfc, BitBucketXfc = bitBucketXfc, JiraXfc = etoolsXfc, AltJiraXfc = jiraXfc};

                // Runs before the arguments are read, so any -credentials option replaces the
                // values taken from the app settings.
                LoadConfigurationFile(bitBucketXfc, teamCityXfc, vssDatabase, worker, jiraXfc, etoolsXfc);
                // Options may appear anywhere among the positional arguments and are applied in
                // order, so a later repeat of the same option wins.
                foreach (var arg in args) {
                    // An empty argument fails at arg[0] and ends in the general handler with 255;
                    // a lone "-" is not an option and counts as a positional argument.
                    if (arg[0] == '-' && arg.Length > 1) {
                        string optCode;
                        string optVal;
                        // Only the first colon splits, so "-cr:BB:user:pa:ss" gives the code "cr"
                        // and the value "BB:user:pa:ss".
                        SplitColon(arg.Substring(1), out optCode, out optVal);
                        // Option codes are matched without regard to case, so -HELP, -help and -h
                        // are the same.
                        switch (optCode.ToUpperInvariant()) {
                            case "?":
                            case "H":
                            case "HELP":
                                // Help returns at once with exit code 1, so the arguments after it
                                // are not read and no work is done.
                                return Usage(true);

                            case "A":
                            case "ALLOWNOISSUES":
                                JiraOptional = true;
                                break;

                            case "B":
                            case "BASEURL":
                                string baseType;
                                string baseUrl;
                                // The value is split once more into a system type and a URL; the
                                // URL keeps any further colons, such as those of its scheme and
                                // port.
                                SplitColon(optVal, out baseType, out baseUrl);
                                switch (baseType.ToUpperInvariant()) {
                                    case "JE":
                                    case "JETOOLS":
                                        // The primary slot already holds ETools by default, and
                                        // the legacy instance stays the alternate.
                                        if (isELegacyOrder) worker.AltJiraXfc = jiraXfc;
                                        etoolsXfc.BaseUrl = baseUrl;
                                        break;

                                    case "TC":
                                    case "TEAMCITY":
                                        // new Uri throws on an empty or malformed value, and Main
                                        // reports that as an unexpected exception with 255.
                                        teamCityXfc.TeamCityBaseUri = new Uri(baseUrl);
                                        break;

                                    case "BB":
                                    case "BITBUCKET":
                                        bitBucketXfc.BitBucketBaseUri = new Uri(baseUrl);
                                        break;

                                    case "J":
                                    case "JIRA":
                                        jiraXfc.BaseUrl = baseUrl;
                                        break;

                                  default:
                                          // Shown with the short usage text, since Full is false.
                                          throw new UsageException("Unrecognized Base url type " + baseType 
                                                                                                 + "\nRecognized types: TC/TeamCity, BB/BitBucket, J/Jira", false);
                                }
                                break;

                            case "C":
                            case "COMMITID":
                                // Stored as given, with no format check here.
                                worker.CommitId = optVal;
                                break;


                            case "CR":
                            case "CRED":
                            case "CREDENTIALS":
                                string credentialType;
                                string credentialSource;
                                // For "BB:user:pa:ss" the type is "BB" and the source is
                                // "user:pa:ss". GetCredentials then splits the source at its first
                                // colon into user "user" and password "pa:ss", while
                                // "BB:@creds.txt" reads the pair from that file instead.
                                SplitColon(optVal, out credentialType, out credentialSource);
                                string user;
                                string password;
                                // Credentials are read before the type is checked, so a credential
                                // file given with an unknown type is still read, and its errors
                                // surface before the usage error.
                                GetCredentials(credentialSource, out user, out password);
                                switch (credentialType.ToUpperInvariant()) {
                                    case "JE":
                                    case "JETOOLS":
                                        // As with -b:JE, legacy order keeps ETools primary and the
                                        // legacy instance alternate; once a -jiraOrder option has
                                        // been seen, this leaves the chosen slots alone.
                                        if (isELegacyOrder) worker.AltJiraXfc = jiraXfc;
                                        etoolsXfc.Username = user;
                                        etoolsXfc.Password = password;
                                        break;

                                    case "TC":
                                    case "TEAMCITY":
                                        teamCityXfc.TeamCityUser = user;
                                        teamCityXfc.TeamCityPassword = password;
                                        break;

                                    case "BB":
                                    case "BITBUCKET":
                                        bitBucketXfc.BitBucketUser = user;
                                        bitBucketXfc.BitBucketPassword = password;
                                        break;

                                    case "J":
                                    case "JIRA":
                                        jiraXfc.Username = user;
                                        jiraXfc.Password = password;
                                        break;

                                    case "V":
                                    case "VSS":
                                    case "VSSDB":
                                    case "VSSDATABASE":
                                        vssDatabase.DBXfc.Usr = user;
                                        vssDatabase.DBXfc.Pwd = password;
                                        break;

                                    default:
                                        throw new UsageException("Unrecognized credential type " + credentialType 
                                                                  + "\nRecognized types: TC/TeamCity, BB/BitBucket, J/Jira, V/VSS/VSSDB/VSSDatabase", 
                                                                  false);
                                }
                                break;

                            case "D":
                            case "DEST":
                            case "DESTINATION":
                                worker.Destination = optVal;
                                break;

                            case "DEPTH":
                                // int.Parse throws on a value that is not a number, which gives
                                // exit code 255 rather than a usage message.
                                worker.Depth = int.Parse(optVal);
                                break;

                            case "DIAGNOSTICS":
                                // Unlike -dryrun, this leaves DiagnosticMode false.
                                Verbose = true;
                                break;

                            case "DRYRUN":
                                DiagnosticMode = true;
                                Verbose = true;
                                break;

                            case "JI":
                            case "JIRAINSTANCEID":
                                // Only the legacy instance's id is set here; the ETools id stays
                                // as set in code.
                                jiraXfc.JiraInstanceId = optVal;
                                break;

                            case "J":
                            case "JO":
                            case "JORDER":
                            case "JIRAO":
                            case "JIRAORDER":
                                // Cleared before the value is checked, so an unrecognized value
                                // keeps the current slots but still stops later -b:JE and -cr:JE
                                // options from resetting the alternate.
                                isELegacyOrder = false;
                                // Values are matched case-sensitively, unlike option codes, so
                                // "el" matches no case.
                                switch (optVal) {
                                    case "E":
                                        worker.JiraXfc = etoolsXfc;
                                        worker.AltJiraXfc = null;
                                        break;
                                    case "EL":
                                        worker.JiraXfc = etoolsXfc;
                                        worker.AltJiraXfc = jiraXfc;
                                        break;
                                    case "L":
                                        worker.JiraXfc = jiraXfc;
                                        worker.AltJiraXfc = null;
                                        break;
                                    case "LE":
                                        worker.JiraXfc = jiraXfc;
                                        worker.AltJiraXfc = etoolsXfc;
                                        break;
                                }
                                break;

                            case "P":
                            case "PROJECTKEY":
                                bitBucketXfc.Project = optVal;
                                break;

                            case "R":
                            case "REPOSITORY":
                                bitBucketXfc.Repository = optVal;
                                break;

                            case "S":
                            case "SVNBRANCHID":
                                worker.SvnBranchId = optVal;
                                break;

                            case "VD":
                            case "VSSD":
                            case "VDATABASE":
                            case "VSSDATABASE":
                                // Here -vssdatabase names the database; as a -cr type the same
                                // word selects the database credentials.
                                vssDatabase.DBXfc.Db = optVal;
                                break;

                            case "VS":
                            case "VSSS":
                            case "VSERVER":
                            case "VSSSERVER":
                                vssDatabase.DBXfc.Srvr = optVal;
                                break;

                            case "W":
                            case "WHEN":
                                // DateTime.Parse uses the current culture and throws on bad input,
                                // which gives exit code 255.
                                worker.When = DateTime.Parse(optVal);
                                break;

                            default:
                                // Unknown options show the full usage text.
                                throw new UsageException("Unrecognized option: " + arg, true);
                        }
                    } else {
                        // Each positional argument fills the first slot still unset, in the order
                        // BuildId, Version, then build type with its id.
                        if (worker.BuildId == null) worker.BuildId = arg;
                        else if (worker.Version == null) worker.Version = arg;
                        else if (worker.BuildType == '\0') {
                            // The argument needs a type letter plus at least one more character.
                            if (arg.Length < 2) throw new UsageException("Could not parse SourceCodeInfo \"" + arg + "\"", false);
                            worker.BuildType = char.ToUpperInvariant(arg[0]);
                            if (worker.BuildType != 'B' && worker.BuildType != 'P') throw new UsageException($"Unrecognized BuildType {worker.BuildType}", false);
                            // The colon after the type letter is optional: "P:42" and "p42" both
                            // give build type 'P' with pull request id "42", and "Bmain" gives
                            // branch "main".
                            var value = arg.Substring(arg[1] == ':' ? 2 : 1);
                            // "B:" passes the length check but leaves an empty value, which ends
                            // with exit code 250.
                            if (string.IsNullOrEmpty(value)) throw new ProgramException((worker.BuildType == 'P' ? "PullRequestId" : "BranchId") + " is required.", 250);
                            if (worker.BuildType == 'P') worker.PullRequestId = value;
                            else worker.Branch = value;
                        } else throw new UsageException("Too many parameters", false);
                    }
                }
                // Fewer than three positional arguments leave BuildType unset.
                if (worker.BuildType == '\0') throw new UsageException("Not enough parameters.", false);
                // Without -r, the repository comes from the build's 'repository' property, which
                // costs a request through teamCityXfc at this point.
                if (string.IsNullOrEmpty(bitBucketXfc.Repository)) bitBucketXfc.Repository = teamCityXfc.Repository(worker.BuildId);
                // Exit code 240 marks a build that has neither -r nor a repository property.
                if (string.IsNullOrEmpty(bitBucketXfc.Repository)) throw new ProgramException("Build does not have a repository property, so -r option is required.", 240);
                              
                // Runs only after every argument has been parsed and checked; its exceptions go to
                // the handlers below.
                worker.DoWork();
                Console.Out.WriteLine("Exitting Success");
                return 0;
            } catch (UsageException ex) {
                // An empty message is not printed, but the usage text still is.
                if (!string.IsNullOrEmpty(ex.Message)) Console.Error.WriteLine(ex.Message);
                // Usage returns 1, so every usage error exits with 1.
                return Usage(ex.Full);
            } catch (ProgramException ex) {
                Console.Error.WriteLine(ex.Message);
                return ex.ReturnCode;
            } catch (Exception ex) {
                Console.Error.WriteLine($"Unexpected exception:\n{ex}");
                return 255;
            }
        }

        /// <summary>
        /// Loads TC, BB, VSS, J and JETOOLS credentials from the app
        /// settings. Empty values leave the current credentials as they are.
        /// </summary>
      static void LoadConfigurationFile(
                BitBucketXfc bitBucketXfc,
                TeamCityXfc teamCityXfc,
                VSSDatabase vssDatabase,
                Worker worker,
                JiraXfc jiraXfc,
                JiraXfc eToolsJira)
      {
            // Each set id is a key prefix: the TC set reads TCCredentialFile, or else
            // TCCredentialUser and TCCredentialPassword. User and password are applied separately,
            // so a set may supply just one of them.
            LoadConfigurationFileCredentialSet("TC", out var svcUser, out var svcPassword);
            if (!string.IsNullOrEmpty(svcUser)) teamCityXfc.TeamCityUser = svcUser;
            if (!string.IsNullOrEmpty(svcPassword)) teamCityXfc.TeamCityPassword = svcPassword;

            LoadConfigurationFileCredentialSet("BB", out svcUser, out svcPassword);
            if (!string.IsNullOrEmpty(svcUser)) bitBucketXfc.BitBucketUser = svcUser;
            if (!string.IsNullOrEmpty(svcPassword)) bitBucketXfc.BitBucketPassword = svcPassword;

            LoadConfigurationFileCredentialSet("VSS", out svcUser, out svcPassword);
            if (!string.IsNullOrEmpty(svcUser)) vssDatabase.DBXfc.Usr = svcUser;
            if (!string.IsNullOrEmpty(svcPassword)) vssDatabase.DBXfc.Pwd = svcPassword;

            LoadConfigurationFileCredentialSet("J", out svcUser, out svcPassword);
            if (!string.IsNullOrEmpty(svcUser)) jiraXfc.Username = svcUser;
            if (!string.IsNullOrEmpty(svcPassword)) jiraXfc.Password = svcPassword;

            // JETOOLS, not JE, is the app-settings prefix for the ETools credentials.
            LoadConfigurationFileCredentialSet("JETOOLS", out svcUser, out svcPassword);
            if (!string.IsNullOrEmpty(svcUser)) eToolsJira.Username = svcUser;
            if (!string.IsNullOrEmpty(svcPassword)) eToolsJira.Password = svcPassword;
        }

      /// <summary>
        /// If the set names a credential file, reads the credentials from it, else uses the user and password settings.
        /// </summary>
        static void LoadConfigurationFileCredentialSet(string setId, out string user, out string password) {
            var credentialFile = GetConfigurationSetting(setId + "CredentialFile");
            if (string.IsNullOrEmpty(credentialFile)) {
                user = GetConfigurationSetting(setId + "CredentialUser");
                password = GetConfigurationSetting(setId + "CredentialPassword");
            } else {
                // A missing or unreadable credential file throws from File.ReadAllText, which Main
                // reports with exit code 255.
                GetCredentialsFromFile(credentialFile, out user, out password);
            }
        }

        /// <summary>
        /// AppSettings gives null for a missing key, and callers treat null the same as an empty
        /// value.
        /// </summary>
        static string GetConfigurationSetting(string settingName) => ConfigurationManager.AppSettings[settingName];

        /// <summary>
        /// If value has a ":" splits into precolon, and postcolon
        /// strings. If not, defaults precolong to the value and post
        /// colon to empty.
        /// </summary>
        static void SplitColon(string value, out string preColon, out string postColon) {
            // Ordinal search for the first colon only: "a:b:c" gives "a" and "b:c", "a:" gives "a"
            // and an empty string, and "a" gives "a" and an empty string.
            var pos = value.IndexOf(":", StringComparison.Ordinal);
            if (pos < 0) {
                preColon = value;
                postColon = string.Empty;
            } else {
                preColon = value.Substring(0, pos);
                postColon = pos + 1 < value.Length ? value.Substring(pos + 1) : string.Empty;
            }
        }

        static void GetCredentials(string credentialSource,out string user,out string password) {
            // "@" followed by a path reads a file; a lone "@" is not a file reference and becomes
            // user "@" with an empty password.
            if (credentialSource.Length > 1 && credentialSource.StartsWith("@")) GetCredentialsFromFile(credentialSource.Substring(1), out user, out password);
            else SplitColon(credentialSource, out user, out password);
        }

       static void GetCredentialsFromFile(string fileSpec, out string user, out string password) {
           // Trailing line breaks are dropped, so a file ending in a newline gives the bare password.
           var content = File.ReadAllText(fileSpec).TrimEnd('\r', '\n');
            // The first colon separates user from password, so a user name cannot hold a colon but
            // a password can. Only line breaks are trimmed, so trailing spaces stay in the
            // password.
            SplitColon(content,out user,out password);
        }

       /// <summary>
       /// Prints the argument summary, and with full set also every option and a description of the
       /// whole process; it always returns 1, which Main uses as the exit code.
       /// </summary>
       static int Usage(bool full = false) {
            Console.WriteLine("Usage:");
            Console.WriteLine("  TellJiraBitBucketBuildIsDone.exe <BuildId> <Version> <SourceInfo> [Options]..");
            Console.WriteLine("    <TeamCityBuildId>: The TeamCity Build identifier");
            Console.WriteLine("    <Version>: The version assigned by the build.");
            Console.WriteLine("    <SourceInfo>:: (P[:]<PullRequestId>]|B[:]<Branch>)");
            Console.WriteLine("      <PullRequestId>: If present and not -, specifies the build is a pull");
            Console.WriteLine("        request build, and gives the pull request id.");
            Console.WriteLine("      <Branch>: If present and not -, specifies the build is a branch build,");
            Console.WriteLine("        and gives the branch name. Any refs/heads/ prefix on name will be");
            Console.WriteLine("        stripped.");

            if (!full) {
                Console.WriteLine("  Use -? for the full option list.");
            } else {
                Console.WriteLine("  Options:");

                Console.WriteLine("    -? Show full usage message.");
                Console.WriteLine("    -a[llowNoIssues] Warn, but do not error if no issues can be determined for");
                Console.WriteLine("      an unrecognized commit.");
                Console.WriteLine("    -b[aseUrl]:(TC|TeamCity|BB|BitBucket|J|Jira|JE|JETools):<url>");
                Console.WriteLine("      Override base url for the specified system.");
                Console.WriteLine("      TC default Base is http://teamcity.example:8080/");
                Console.WriteLine("      BB default Base is https://bitbucket.example/");
                Console.WriteLine("      Jira default Base is https://jira-legacy.example/rest/api/latest/");
                Console.WriteLine("      ETools Jira default Base is https://jira.example/rest/api/latest/");

                Console.WriteLine("    -c[ommitId]:<value> Commit id actually built.");
                Console.WriteLine("      (default: build's %build.vcs.number%.");

                Console.WriteLine("    -cr[ed[entials]]:(<credentialType>):@Filespec");
                Console.WriteLine("      Read credentials for the given system from the given file.");
                Console.WriteLine("      File contains credentials as user:password. Alternatively");
                Console.WriteLine("      user:password may appear in place of the \"@Filespec\"");
                Console.WriteLine("      <credentialTypes>: One of the following:");
                Console.WriteLine("        TC|TeamCity|BB|BitBucket|J|Jira|V|VSS|VSSDB|VSSDatabase");

                Console.WriteLine("    -depth:<value> Maximum commit count to prior build (default is 10).");
                Console.WriteLine("    -diagnostics Echoes operations that would be performed.");
                Console.WriteLine("    -dryrun Turns off/rollsback actual updates of VSSDatabase/Jira, implies.");
                Console.WriteLine("      -diagnostics.");

                Console.WriteLine("    -j[ira]i[nstanceid]: Jira Instance Id (currently only used with -S)");

                Console.WriteLine("    -j[[ira]o[rder]]: E|L|EL|LE");
                Console.WriteLine("      Specifies sequence for trying to find matching Jira issues.");
                Console.WriteLine("         E: Etools-only.");
                Console.WriteLine("         L: Legacy-only (default if no E-Tools Credentials supplied).");
                Console.WriteLine("         EL: E-Tools then Legacy (default if E-Tools Credentials supplied).");
                Console.WriteLine("         LE: Legacy then E-Tools.");

                Console.WriteLine("    -p[rojectKey]:<value> BitBucket Project Key (default is ttemay)");
                Console.WriteLine("    -r[epositorySlug]:<value> BitBucket RepositorySlug.");
                Console.WriteLine("      (default: build's %repository%)");
                Console.WriteLine("    -s[vnBranchId]: An SVN BranchID to cut a build SVN commit record against.");
                Console.WriteLine("    -v[ss]d[atabase]:<value> Database name of vssdatabase");
                Console.WriteLine("    -v[ss]s[server]:<value> Server hosting vssdatabase");
                Console.WriteLine("    -w[hen]:<value> Date to record (instead of now)");

                Console.WriteLine("");
                Console.WriteLine("Will record information in VSSDatabase about the build, and will add data to");
                Console.WriteLine("the VSS Object List, Build Fixed, and Release Fixed Jira fields.");
                Console.WriteLine("");
                Console.WriteLine("For Pull Request Builds will determine the Jira issue list and message by");
                Console.WriteLine("using the Pull Request's title (which must start with the list of issues).");
                Console.WriteLine("Will determine the Pull Request destination by querying BitBucket. Finally,");
                Console.WriteLine("will also determine the sourceCommit by finding the closest parent of commitId");
                Console.WriteLine("that shows in the Pull Request's commit list (most recent pull request commit");
                Console.WriteLine("if none do).");
                Console.WriteLine("");
                Console.WriteLine("For non Pull Request Builds will first check if the commit id matches that of");
                Console.WriteLine("an earlier build, and if so will just exit with success. If not will instead");
                Console.WriteLine("accumulate new commits by walking all parent commit ids until finding commit");
                Console.WriteLine("ids that are recognized from earlier builds of this branch or from commits or");
                Console.WriteLine("sourcecommits of pull request builds targetting the branch. The titles/issue");
                Console.WriteLine("lists of the Pull Requests will then be accumulated into the issue list and");
                Console.WriteLine("message. Finally, the message of all intermediate parents will be examined to");
                Console.WriteLine("see if they specify issues not already being included. If so, then those");
                Console.WriteLine("messages will also be included.");
                Console.WriteLine("");
                Console.WriteLine("Records recording the results of the above process will then be written to");
                Console.WriteLine("the VSSDatabase to allow reporting on the process. Then, if no issues were");
                Console.WriteLine("identified, the program will print a warning to stderr and exit (with status");
                Console.WriteLine("0 or 10 depending on whether the -allowNoIssues option is active).");
                Console.WriteLine("");
                Console.WriteLine("For Pull Request Builds, source identifiers will be generated as");
                Console.WriteLine("<repositorySlug>-Pull-<PullRequestId>. Entries will then be appended to all");
                Console.WriteLine("issues' Build Fixed information to record the new build. A VSS Object List line");
                Console.WriteLine("will then be appended with the source identifier (links to the BitBucket");
                Console.WriteLine("commits for that branch), the date, the built commit id (links to the BitBucket");
                Console.WriteLine("commit screen for the actual commit), the source commit id (links to the");
                Console.WriteLine("BitBucket commit screen for the Source Commit), the version (links to the");
                Console.WriteLine("TeamCity build) and the pull request title (links to BitBucket pull request");
                Console.WriteLine("overview).");
                Console.WriteLine("");
                Console.WriteLine("For non-Pull Request Builds, source identifiers will be generated as");
                Console.WriteLine("<repositorySlug>-<Branch>. Entries will then be appended to all issues' Release");
                Console.WriteLine("Fixed information to record the new build. A VSS Object List line will then be");
                Console.WriteLine("appended with the source identifier (links to the commits for that branch), the");
                Console.WriteLine("date, the built commit id (links to the BitBucket commit screen for the");
                Console.WriteLine("commit), a blank column, the version (links to the TeamCity build) and the");
                Console.WriteLine("generated message (also links to the commit screen).");
            }

            return 1;
        }

        /// <summary>
        /// Returns only the issue keys at the very start of the text, in order and with duplicates
        /// kept; keys later in the text are ignored.
        /// </summary>
        public static IList<string> ParseIssueIds(string text) {
            var issueIds = new List<string>();
            // Allows leading whitespace, then one or more keys made of uppercase letters, a dash
            // and digits, separated by commas or whitespace. For "ABC-12, DEF-3 fix" it matches
            // "ABC-12, DEF-3", and "ABC-12: DEF-3" stops at the colon, while "Fix ABC-12" matches
            // nothing.
            var leadingIssuesRegex = new Regex(@"\A\s*[A-Z]+-\d+((,|\s)+[A-Z]+-\d+)*");
            var issueIdRegex = new Regex(@"[A-Z]+-\d+");
            var leadingIssues = leadingIssuesRegex.Match(text);
            // With no leading key the result is an empty list, never null.
            if (leadingIssues.Success) {
                var issueList = leadingIssues.Groups[0].Value;
                // Scans the matched prefix again so that separators are dropped and each key is
                // added on its own.
                var issueMatches = issueIdRegex.Matches(issueList);
                foreach (Match issueMatch in issueMatches) {
                    issueIds.Add(issueMatch.Groups[0].Value);
                }
            }
            return issueIds;
        }
    }
}
