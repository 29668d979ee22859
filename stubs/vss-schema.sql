-- Stand-in, not the real VSS database: its tables and stored procedures for PostgreSQL, as far as
-- the program's calls need them. The SQL Server stand-in loads this afresh when it starts. Each
-- procedure is a function of the same name in schema dbo, with the procedure's parameters as
-- named arguments and its output parameter as an OUT column.
DROP SCHEMA IF EXISTS dbo CASCADE;
CREATE SCHEMA dbo;
SET search_path = dbo;

CREATE TABLE bitBucketProject (SN serial PRIMARY KEY, ProjectKey text NOT NULL UNIQUE);
CREATE TABLE bitBucketRepository (SN serial PRIMARY KEY, Project int NOT NULL REFERENCES bitBucketProject, Slug text NOT NULL, Name text,
    UNIQUE (Project, Slug));
CREATE TABLE bitBucketBranch (SN serial PRIMARY KEY, Repository int NOT NULL REFERENCES bitBucketRepository, Name text NOT NULL,
    UNIQUE (Repository, Name));
CREATE TABLE bitBucketPullRequest (SN serial PRIMARY KEY, Repository int NOT NULL REFERENCES bitBucketRepository, PullRequestId text NOT NULL,
    Title text, Target text, UNIQUE (Repository, PullRequestId));
CREATE TABLE bitBucketBuildProject (SN serial PRIMARY KEY, ProjectId text NOT NULL UNIQUE, ProjectName text);
CREATE TABLE bitBucketBuildType (SN serial PRIMARY KEY, BuildTypeId text NOT NULL UNIQUE, BuildName text, BuildProject int REFERENCES bitBucketBuildProject);
-- A branch build's Branch and a pull-request build's PullRequest hold serials.
CREATE TABLE bitbucketbuild (SN serial PRIMARY KEY, BuildId text NOT NULL UNIQUE, CommitId text, BuildDate timestamp,
    Branch int REFERENCES bitBucketBranch, PullRequest int REFERENCES bitBucketPullRequest, ReportedCommitId text, Version text,
    CommitMessage text, ReportedMessage text, StartDate timestamp, BuildTypeId text);
CREATE TABLE bitBucketBuildCommits (BuildSN int NOT NULL REFERENCES bitbucketbuild, CommitId text NOT NULL, PRIMARY KEY (BuildSN, CommitId));
CREATE TABLE bitBucketBuildIssues (BuildSN int NOT NULL REFERENCES bitbucketbuild, Issue text NOT NULL, PRIMARY KEY (BuildSN, Issue));
CREATE TABLE bitBucketPullRequestIssues (PullRequestSN int NOT NULL REFERENCES bitBucketPullRequest, Issue text NOT NULL,
    PRIMARY KEY (PullRequestSN, Issue));
CREATE TABLE bitBucketCommitIssues (Repository int NOT NULL REFERENCES bitBucketRepository, CommitId text NOT NULL, Issue text NOT NULL,
    PRIMARY KEY (Repository, CommitId, Issue));
CREATE TABLE svnEvent (SN serial PRIMARY KEY, BranchId text, EventDate timestamp, SourceBaseIdentifier text, BuildVersion text,
    Issue text, JiraInstance text);

CREATE FUNCTION FindBitBucketBuildProject(projectId text, projectName text, OUT buildProjectSN int) AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO bitBucketBuildProject (ProjectId, ProjectName) VALUES (FindBitBucketBuildProject.projectId, FindBitBucketBuildProject.projectName)
        ON CONFLICT (ProjectId) DO NOTHING;
    SELECT SN INTO buildProjectSN FROM bitBucketBuildProject p WHERE p.ProjectId = FindBitBucketBuildProject.projectId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION SetBitBucketBuildTypeIdData(BuildTypeId text, BuildName text, ProjectId text, OUT BuildTypeIdSN int) AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO bitBucketBuildType (BuildTypeId, BuildName, BuildProject)
        VALUES (SetBitBucketBuildTypeIdData.BuildTypeId, SetBitBucketBuildTypeIdData.BuildName,
                (SELECT SN FROM bitBucketBuildProject p WHERE p.ProjectId = SetBitBucketBuildTypeIdData.ProjectId))
        ON CONFLICT (BuildTypeId) DO UPDATE SET BuildName = EXCLUDED.BuildName, BuildProject = EXCLUDED.BuildProject
        RETURNING SN INTO BuildTypeIdSN;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION FindBitBucketRepository(ProjectKey text, RepositorySlug text, RepositoryName text, OUT RepositorySN int) AS $$
#variable_conflict use_column
DECLARE projectSN int;
BEGIN
    INSERT INTO bitBucketProject (ProjectKey) VALUES (FindBitBucketRepository.ProjectKey) ON CONFLICT (ProjectKey) DO NOTHING;
    SELECT SN INTO projectSN FROM bitBucketProject p WHERE p.ProjectKey = FindBitBucketRepository.ProjectKey;
    INSERT INTO bitBucketRepository (Project, Slug, Name) VALUES (projectSN, RepositorySlug, RepositoryName) ON CONFLICT (Project, Slug) DO NOTHING;
    SELECT SN INTO RepositorySN FROM bitBucketRepository r WHERE r.Project = projectSN AND r.Slug = RepositorySlug;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION FindBitBucketBranch(ProjectKey text, RepositorySlug text, BranchName text, OUT BranchSN int) AS $$
#variable_conflict use_column
DECLARE repositorySN int := (SELECT f.RepositorySN FROM dbo.FindBitBucketRepository(ProjectKey, RepositorySlug, NULL) f);
BEGIN
    INSERT INTO bitBucketBranch (Repository, Name) VALUES (repositorySN, BranchName) ON CONFLICT (Repository, Name) DO NOTHING;
    SELECT SN INTO BranchSN FROM bitBucketBranch b WHERE b.Repository = repositorySN AND b.Name = BranchName;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION FindBitBucketBuild(BuildId text, CommitId text, BuildDate timestamp, OUT BuildSN int) AS $$
#variable_conflict use_column
BEGIN
    INSERT INTO bitbucketbuild (BuildId, CommitId, BuildDate) VALUES (FindBitBucketBuild.BuildId, FindBitBucketBuild.CommitId, FindBitBucketBuild.BuildDate)
        ON CONFLICT (BuildId) DO NOTHING;
    SELECT SN INTO BuildSN FROM bitbucketbuild b WHERE b.BuildId = FindBitBucketBuild.BuildId;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION AddBitBucketCommitToBuild(BuildSN int, CommitId text) RETURNS void AS $$
    INSERT INTO dbo.bitBucketBuildCommits (BuildSN, CommitId) VALUES ($1, $2) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;

CREATE FUNCTION SetBitBucketBuildData(BuildId text, BuildDate timestamp, ProjectKey text, RepositorySlug text, CommitId text, Branch text,
        Version text, CommitMessage text, ReportedMessage text, StartDate timestamp, BuildTypeId text, OUT BuildSN int) AS $$
#variable_conflict use_column
DECLARE branchSN int := (SELECT f.BranchSN FROM dbo.FindBitBucketBranch(ProjectKey, RepositorySlug, Branch) f);
BEGIN
    INSERT INTO bitbucketbuild (BuildId, BuildDate, CommitId, Branch, Version, CommitMessage, ReportedMessage, StartDate, BuildTypeId)
        VALUES (SetBitBucketBuildData.BuildId, SetBitBucketBuildData.BuildDate, SetBitBucketBuildData.CommitId, branchSN,
                SetBitBucketBuildData.Version, SetBitBucketBuildData.CommitMessage, SetBitBucketBuildData.ReportedMessage,
                SetBitBucketBuildData.StartDate, SetBitBucketBuildData.BuildTypeId)
        ON CONFLICT (BuildId) DO UPDATE SET BuildDate = EXCLUDED.BuildDate, CommitId = EXCLUDED.CommitId, Branch = EXCLUDED.Branch,
            Version = EXCLUDED.Version, CommitMessage = EXCLUDED.CommitMessage, ReportedMessage = EXCLUDED.ReportedMessage,
            StartDate = EXCLUDED.StartDate, BuildTypeId = EXCLUDED.BuildTypeId
        RETURNING SN INTO BuildSN;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION SetBitBucketPullRequestData(ProjectKey text, RepositorySlug text, PullRequestId text, PullRequestTitle text, target text,
        OUT PullRequestSN int) AS $$
#variable_conflict use_column
DECLARE repositorySN int := (SELECT f.RepositorySN FROM dbo.FindBitBucketRepository(ProjectKey, RepositorySlug, NULL) f);
BEGIN
    INSERT INTO bitBucketPullRequest (Repository, PullRequestId, Title, Target)
        VALUES (repositorySN, SetBitBucketPullRequestData.PullRequestId, PullRequestTitle, SetBitBucketPullRequestData.target)
        ON CONFLICT (Repository, PullRequestId) DO UPDATE SET Title = EXCLUDED.Title, Target = EXCLUDED.Target
        RETURNING SN INTO PullRequestSN;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION SetBitBucketPullRequestBuildData(BuildId text, BuildDate timestamp, ProjectKey text, RepositorySlug text, CommitId text,
        PullRequestId text, PullRequestTitle text, ReportedCommitId text, PullRequestTarget text, Version text, CommitMessage text,
        ReportedMessage text, StartDate timestamp, BuildTypeId text, OUT BuildSN int) AS $$
#variable_conflict use_column
DECLARE pullRequestSN int := (SELECT f.PullRequestSN
    FROM dbo.SetBitBucketPullRequestData(ProjectKey, RepositorySlug, PullRequestId, PullRequestTitle, PullRequestTarget) f);
BEGIN
    INSERT INTO bitbucketbuild (BuildId, BuildDate, CommitId, PullRequest, ReportedCommitId, Version, CommitMessage, ReportedMessage, StartDate, BuildTypeId)
        VALUES (SetBitBucketPullRequestBuildData.BuildId, SetBitBucketPullRequestBuildData.BuildDate, SetBitBucketPullRequestBuildData.CommitId,
                pullRequestSN, SetBitBucketPullRequestBuildData.ReportedCommitId, SetBitBucketPullRequestBuildData.Version,
                SetBitBucketPullRequestBuildData.CommitMessage, SetBitBucketPullRequestBuildData.ReportedMessage,
                SetBitBucketPullRequestBuildData.StartDate, SetBitBucketPullRequestBuildData.BuildTypeId)
        ON CONFLICT (BuildId) DO UPDATE SET BuildDate = EXCLUDED.BuildDate, CommitId = EXCLUDED.CommitId, PullRequest = EXCLUDED.PullRequest,
            ReportedCommitId = EXCLUDED.ReportedCommitId, Version = EXCLUDED.Version, CommitMessage = EXCLUDED.CommitMessage,
            ReportedMessage = EXCLUDED.ReportedMessage, StartDate = EXCLUDED.StartDate, BuildTypeId = EXCLUDED.BuildTypeId
        RETURNING SN INTO BuildSN;
END $$ LANGUAGE plpgsql;

CREATE FUNCTION ExtendBitBucketPullRequestSNIssues(PullRequestSN int, issues text[]) RETURNS void AS $$
    INSERT INTO dbo.bitBucketPullRequestIssues (PullRequestSN, Issue) SELECT $1, unnest($2) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;

CREATE FUNCTION SetBitBucketPullRequestSNIssues(PullRequestSN int, issues text[]) RETURNS void AS $$
    DELETE FROM dbo.bitBucketPullRequestIssues WHERE PullRequestSN = $1 AND Issue <> ALL ($2);
    INSERT INTO dbo.bitBucketPullRequestIssues (PullRequestSN, Issue) SELECT $1, unnest($2) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;

CREATE FUNCTION ExtendBitBucketBuildSNIssues(BuildSN int, issues text[]) RETURNS void AS $$
    INSERT INTO dbo.bitBucketBuildIssues (BuildSN, Issue) SELECT $1, unnest($2) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;

CREATE FUNCTION ExtendBitBucketCommitIssues(RepositorySN int, commitID text, issues text[]) RETURNS void AS $$
    INSERT INTO dbo.bitBucketCommitIssues (Repository, CommitId, Issue) SELECT $1, $2, unnest($3) ON CONFLICT DO NOTHING;
$$ LANGUAGE sql;

CREATE FUNCTION AddSvnEventForBitBucketBuild(branchId text, "when" timestamp, SourceBaseIdentifier text, BuildVersion text, issue text,
        jiraInstance text DEFAULT NULL) RETURNS void AS $$
    INSERT INTO dbo.svnEvent (BranchId, EventDate, SourceBaseIdentifier, BuildVersion, Issue, JiraInstance) VALUES ($1, $2, $3, $4, $5, $6);
$$ LANGUAGE sql;
