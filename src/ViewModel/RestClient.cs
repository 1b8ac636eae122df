/*
 * Gathers inventory counts and details for one Azure DevOps or Team Foundation Server collection
 * through its REST clients: installed extensions, Git repositories with item and commit counts,
 * pull requests, build pipelines, dashboards and widgets, saved queries, process template, work
 * item types and fields, TFVC changesets, labels and size, and test runs and results. Every call
 * blocks on the task's Result, so service failures surface as an AggregateException whose
 * InnerException carries the service message that the catch blocks inspect. Lists are gathered
 * either by GetPaginatedData, which steps skip and top, or by ListAllPages, which follows
 * continuation tokens. GetFieldsDetail reads a collection-wide field-type map that
 * FieldNameToTypeMap loads on first use and keeps for the life of the instance.
 */
using DiscoveryUtilityUI.Model;
using DiscoveryUtilityUI.OtherResources;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.Core.WebApi.Types;
using Microsoft.TeamFoundation.Dashboards.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.ExtensionManagement.WebApi;
using Microsoft.VisualStudio.Services.WebApi;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Implements IApiClient; one instance is bound to a single collection URI and credential set
    /// given at construction.
    /// </summary>
    class RestClient : IApiClient
    {
        /// <summary>
        /// Built directly from the URI and credentials rather than from the shared connection, but
        /// with the same timeout settings.
        /// </summary>
        private WorkItemTrackingHttpClient WitClient { get; }
        private WorkItemTrackingHttpClientCompatBase WitCompatBaseClient { get; }
        private ProjectHttpClient ProjectClient { get; }
        private TeamHttpClient TeamClient { get; }
        private TfvcHttpClient TfvcClient { get; }
        private GitHttpClient GitClient { get; }
        private BuildHttpClient BuildClient { get; }
        private DashboardHttpClient DashboardClient { get; }
        private ContributionsHttpClient ContributionsClient { get; }
        private TestManagementHttpClient TestManagementClient { get; }
        private string CollectionUri { get; }
        /// <summary>
        /// Holds the caller's bag reference, so anything added here is visible to the caller that
        /// passed it in.
        /// </summary>
        private ConcurrentBag<string> ErrorMessages;
        /// <summary>
        /// Stays null until FieldNameToTypeMap is first read, then holds the collection's field
        /// reference names mapped to type names.
        /// </summary>
        private Dictionary<string, string> _fieldNameToTypeMap = null;
        /// <summary>
        /// Service error codes that the catch blocks search for in exception message text.
        /// </summary>
        public const string TFVC_PATH_NOT_EXIST_ERROR_CODE = "VS403405";
        public const string GIT_NO_BRANCH_FOUND_ERROR_CODE = "VS403403";
        public const string REPO_NOT_EXIST = "TF401019";
        public const string ITEM_NOT_EXIST_AT_SPECIFIC_VERSION_ERROR_CODE = "VS403420";
        /// <summary>
        /// Limits each work item fetch in GetWorkItems to id, type and revision, the only values a
        /// WorkItemDetail is built from.
        /// </summary>
        public readonly string[] FIELDS = new string[] { "System.Id", "System.WorkItemType", "System.Rev" };
        /// <summary>
        /// Page size used by GetPaginatedData; a page shorter than this ends the paging loop.
        /// </summary>
        public const int DEFAULT_PAGE_SIZE = 1000;
        /// <summary>
        /// Configuration key whose value sets how many work item ids go into each GetWorkItemsAsync
        /// call.
        /// </summary>
        private const string DEFAULT_BATCH_SIZE_WORKITEMS = "defaultBatchSizeForWorkItems";

        public RestClient(Uri collectionUri, VssCredentials creds, ref ConcurrentBag<string> errorMessages)
        {
            CollectionUri = collectionUri.ToString();
            var httpClientSettings = new VssClientHttpRequestSettings { SendTimeout = TimeSpan.FromSeconds(Convert.ToDouble(Util.getConfiguration("requestTimeoutInSeconds"))) };
            // Most clients below share this connection; WitClient and ContributionsClient are
            // created separately with the same credentials and settings.
            var connection = new VssConnection(collectionUri, creds, httpClientSettings);
            WitClient = new WorkItemTrackingHttpClient(collectionUri, creds, httpClientSettings);
            WitCompatBaseClient = connection.GetClient<WorkItemTrackingHttpClientCompatBase>();
            ProjectClient = connection.GetClient<ProjectHttpClient>();
            TeamClient = connection.GetClient<TeamHttpClient>();
            TfvcClient = connection.GetClient<TfvcHttpClient>();
            GitClient = connection.GetClient<GitHttpClient>();
            BuildClient = connection.GetClient<BuildHttpClient>();
            DashboardClient = connection.GetClient<DashboardHttpClient>();
            ContributionsClient = new ContributionsHttpClient(collectionUri, creds, httpClientSettings);
            TestManagementClient = connection.GetClient<TestManagementHttpClient>();
            ErrorMessages = errorMessages;
        }

        /// <summary>
        /// Lazy accessor: the first read calls GetCollectionFieldDetails once, and later reads
        /// reuse the stored map.
        /// </summary>
        private Dictionary<string, string> FieldNameToTypeMap
        {
            get
            {
                if (_fieldNameToTypeMap == null)
                {
                    _fieldNameToTypeMap = GetCollectionFieldDetails();
                }
                return _fieldNameToTypeMap;
            }
        }

        /// <summary>
        /// Maps each installed extension to a PluginDetail; a null reply is logged and yields an
        /// empty list instead of an exception.
        /// </summary>
        public List<PluginDetail> GetPluginDetailsList()
        {
            List<PluginDetail> pluginDetails = new List<PluginDetail>();
            var installedExtensions = ContributionsClient.GetInstalledExtensionsAsync().Result;
            if (installedExtensions != null)
            {
                foreach (var extension in installedExtensions)
                {
                    pluginDetails.Add(new PluginDetail(extension.PublisherName, extension.Version, extension.RegistrationId.ToString(), extension.ExtensionName, extension.ExtensionDisplayName));
                }
            } else
            {
                DiscoveryUtility.WriteToLogs($"GetInstalledExtensionsAsync() for ContributionsClient returns null for collection: {CollectionUri}", false);
            }
            return pluginDetails;
        }
        

        /// <summary>
        /// For each repository in the project, counts files and folders from the root path and
        /// optionally the commits; a null reply is logged and returns an empty list.
        /// </summary>
        public List<DiscoveryUtilityUI.Model.GitRepoDetail> GetGitRepositories(String projectName, bool includeCommitInformation)
        {
            var gitRepoDetailsList = new List<DiscoveryUtilityUI.Model.GitRepoDetail>();
            var gitRepos = GitClient.GetRepositoriesAsync(projectName).Result;
            if (gitRepos != null)
            {
                // An empty repository list is treated as a permissions problem and stops the whole
                // call with an exception, while a null reply only logs.
                if (gitRepos.Count == 0)
                {
                    throw new System.Exception("User might not have permission to access this resource. Please make sure user have right permissions.");
                }
                foreach (var gitRepo in gitRepos)
                {
                    (long totalFiles, long totalFolders) = GetGitRepoItemCounts(projectName, gitRepo.Name, gitRepo.Id, "/");
                    // Commits start at zero and stay zero when commit information is not requested
                    // or the repository is unreachable.
                    GitRepoDetail gitRepoDetail = new GitRepoDetail(gitRepo.Name, gitRepo.Id, totalFiles, totalFolders, 0L);
                    // Both values are -1 only when GetGitRepoItemCounts could not reach the
                    // repository.
                    bool isRepoAccessible = totalFiles != -1 && totalFolders != -1;
                    // Skipping unreachable repositories avoids a commit query that would fail for
                    // the same reason the item count did.
                    if (includeCommitInformation && isRepoAccessible)
                    {
                        gitRepoDetail.Commits = GetGitCommitInformation(gitRepo.Id);
                    }
                    gitRepoDetailsList.Add(gitRepoDetail);
                }
            }
            else
            {
                DiscoveryUtility.WriteToLogs($"GetRepositoriesAsync() for GitClient returns null for project: {projectName}", false);
            }
            return gitRepoDetailsList;
        }

        /// <summary>
        /// Pages through every commit of the repository with an empty criteria object and returns
        /// only how many there are.
        /// </summary>
        private long GetGitCommitInformation(Guid repoId)
        {
            // The lambda receives (top, skip) but GetCommitsAsync takes skip before top, so the
            // arguments are swapped into place here.
            var commitRefList = GetPaginatedData((top, skip) => GitClient.GetCommitsAsync(repoId, new GitQueryCommitsCriteria(), skip, top).Result);
            return commitRefList.LongCount();
        }

        /// <summary>
        /// Returns (files, folders) counted from a full recursive listing under scopePath; (0, 0)
        /// means no branch exists, and (-1, -1) means the repository is missing or inaccessible.
        /// </summary>
        private (long, long) GetGitRepoItemCounts(string projectName, string repoName, Guid gitRepoId, string scopePath)
        {
            try
            {
                long totalFiles=0, totalFolders=0;
                var GitItems = GitClient.GetItemsAsync(projectName, gitRepoId, scopePath, VersionControlRecursionType.Full).Result;

                if (GitItems != null)
                {
                    foreach (var item in GitItems)
                    {
                        // Tree entries count as folders and blob entries as files; any other
                        // object type is counted as neither.
                        if(item.GitObjectType == GitObjectType.Tree)
                        {
                            totalFolders++;
                        }
                        else if(item.GitObjectType == GitObjectType.Blob)
                        {
                            totalFiles++;
                        }
                    }
                }
                else
                {
                    DiscoveryUtility.WriteToLogs($"GetItemsAsync() for GitClient returns null for project: {projectName}, repo: {repoName}, scopePath: {scopePath}", false);
                }
                return (totalFiles, totalFolders);
            }
            catch (Exception e)
            {
                string noBranchMessage = "Cannot find any branches for the " + repoName + " repository.";
                string repoNotExistMessage = $"The Git repository with name or identifier {gitRepoId} does not exist or you do not have permissions for the operation you are attempting.";
                // The message is checked for both the error code and the English text, since
                // either form can identify an empty repository; it then counts as having no items.
                if (e.InnerException.Message.Contains(GIT_NO_BRANCH_FOUND_ERROR_CODE) || e.InnerException.Message.Contains(noBranchMessage))
                {
                    return (0, 0);
                }
                // A missing or forbidden repository is logged and signalled with -1 so
                // GetGitRepositories can still list it without failing the whole project.
                if (e.InnerException.Message.Contains(REPO_NOT_EXIST) || e.InnerException.Message.Contains(repoNotExistMessage))
                {
                    DiscoveryUtility.WriteToLogs($"Repository '{repoName}' (ID: {gitRepoId}) in project '{projectName}' " + "does not exist or access is denied.", false);
                    return (-1, -1);
                }
                // Any other failure is rethrown unchanged to the caller.
                throw;
            }
        }


        /// <summary>
        /// Counts pull requests in every status across the project by paging through all of them.
        /// </summary>
        public int GetGitPullRequestsCount(string projectName)
        {
            int totalPullRequests = 0;
            GitPullRequestSearchCriteria pullRequestSearchCriteria = new GitPullRequestSearchCriteria
            {
                Status = PullRequestStatus.All
            };
            var gitPullRequests = GetPaginatedData((top, skip) => GitClient.GetPullRequestsByProjectAsync(projectName, pullRequestSearchCriteria, top: top, skip: skip).Result);
            if(gitPullRequests != null) totalPullRequests = gitPullRequests.Count;
            return totalPullRequests;
        }

        public List<PipelineDetail> GetBuildPipelines(String projectName)
        {
            List<PipelineDetail> pipelineDetailsList = new List<PipelineDetail>();
            // Follows continuation tokens to collect every full definition, ordered by name.
            List<BuildDefinition> buildPipelines = ListAllPages(token => BuildClient.GetFullDefinitionsAsync2(projectName, queryOrder: DefinitionQueryOrder.DefinitionNameAscending, continuationToken: token).Result);

            foreach (var buildPipeline in buildPipelines)
            {
                // Only build definitions are kept; definitions of any other type are skipped.
                if (buildPipeline.Type == DefinitionType.Build)
                {
                    var revision = buildPipeline.Revision;
                    PipelineType pipelineType;
                    // A definition without process information is reported as Classic; otherwise
                    // the process type number is cast straight into PipelineType.
                    if (buildPipeline.Process != null)
                    {
                        pipelineType = (PipelineType)buildPipeline.Process.Type;
                    } else
                    {
                        pipelineType = PipelineType.Classic;
                    }
                    PipelineDetail pipelineDetail = new PipelineDetail { Type = pipelineType, Revision = (int)revision};
                    pipelineDetailsList.Add(pipelineDetail);
                }
            }
            return pipelineDetailsList;
        }

        /// <summary>
        /// Returns (dashboards, widgets) summed over every team in the project; a project lookup
        /// that yields null becomes an exception.
        /// </summary>
        public (int, int) GetDashboardsAndWidgets(String projectName)
        {
            TeamProject project = ProjectClient.GetProject(projectName).Result;
            if (project != null)
            {
                // Teams are paged with skip and top, and each team's dashboards are read with a
                // context built from the project and team ids.
                List<WebApiTeam> teams = GetPaginatedData((top, skip) => TeamClient.GetTeamsAsync(project.Id.ToString(), top: top, skip: skip).Result);
                int totalDashboards = 0, totalWidgets = 0;

                foreach (var item in teams)
                {
                    var teamContext = new TeamContext(project.Id, item.Id);

                    var dashboardGroup = DashboardClient.GetDashboardsAsync(teamContext).Result;
                    if (dashboardGroup != null && dashboardGroup.DashboardEntries != null)
                    {
                        var dashboards = dashboardGroup.DashboardEntries;
                        // Every dashboard entry counts toward the total, including entries skipped
                        // below for lacking an id.
                        totalDashboards += dashboards.Count();

                        foreach (var dashboard in dashboards)
                        {
                            if (!dashboard.Id.HasValue)
                            {
                                continue;
                            }
                            // Widgets need the dashboard id, so only dashboards with one are
                            // queried; their ETag is passed along with the request.
                            var widgets = DashboardClient.GetWidgetsAsync(teamContext, (Guid)dashboard.Id, dashboard.ETag).Result;
                            if (widgets != null && widgets.Widgets != null)
                            {
                                totalWidgets += widgets.Widgets.Count();
                            }
                        }

                    }
                }
                return (totalDashboards, totalWidgets);
            } else
            {
                throw new System.Exception("\n Exception at GetDashboardsAndWidgets with project:" + projectName + "\n Because of: teamProject is null");
            }
        }

        /// <summary>
        /// Fetches the top-level query tree to depth 2 and totals the saved queries found beneath
        /// each root item.
        /// </summary>
        public int GetTotalQueries(string projectName)
        {
            var queries = WitClient.GetQueriesAsync(projectName, QueryExpand.Minimal, 2).Result;
            int total = 0;
            foreach (var item in queries)
            {
                total += GetQueryCountRecursively(item, projectName);
            }
            return total;
        }


        /// <summary>
        /// Counts saved queries under one hierarchy item: a non-folder with WIQL is 1, an empty
        /// folder or a non-folder without WIQL is 0, and a folder sums its children.
        /// </summary>
        private int GetQueryCountRecursively(QueryHierarchyItem item, string projectName)
        {
            if (item == null) return 0;

            bool isFolder = item.IsFolder ?? false;
            bool hasChildren = item.HasChildren ?? false;
            if (isFolder && !hasChildren)
                return 0;
            if (!isFolder && item.Wiql != null)
                return 1;

            int numberOfQueries = 0;

            if (isFolder && hasChildren)
            {
                // Children deeper than the fetched depth arrive as null even though HasChildren is
                // true, so that folder is fetched again to depth 2 and counted from the fresh
                // copy; a folder four levels down therefore costs extra requests as the walk
                // descends.
                if (item.Children == null)
                {
                    var itemWithChildren = WitClient.GetQueryAsync(projectName, item.Id.ToString(), QueryExpand.Minimal, 2).Result;
                    return GetQueryCountRecursively(itemWithChildren, projectName);
                }

                foreach (var child in item.Children)
                {
                    numberOfQueries += GetQueryCountRecursively(child, projectName);
                }
            }
            return numberOfQueries;
            
        }

        /// <summary>
        /// Reads the project with its capabilities to return the process template name.
        /// </summary>
        public string GetProjectTemplateName(String projectName)
        {
            var project = ProjectClient.GetProject(projectName, true, false).Result;
            if (project != null)
            {
                // Indexing the capability dictionaries throws if the project reports no
                // processTemplate entry or no templateName key.
                var capabilities = project.Capabilities["processTemplate"];
                return capabilities["templateName"];
            } else
            {
                throw new System.Exception("\n Exception at GetProjectTemplateName with project:" + projectName + "\n Because of: teamProject is null");
            }
        }

        /// <summary>
        /// Returns only the names of the project's work item types, in the order the service lists
        /// them.
        /// </summary>
        public List<string> GetWorkItemTypeNames(String projectName)
        {
            var witTypes = WitClient.GetWorkItemTypesAsync(projectName).Result;
            return witTypes.Select(wiType => wiType.Name).ToList();
        }

        /// <summary>
        /// Returns (tfvcEnabled, gitEnabled) from the project's versioncontrol capabilities.
        /// </summary>
        public (bool, bool) CheckVersionControlEnabled(String projectName)
        {
            var project = ProjectClient.GetProject(projectName, true, false).Result;
            bool tfvcEnabled, gitEnabled;
            if (project != null)
            {
                var capabilities = project.Capabilities["versioncontrol"];
                // Comparison is exact and case-sensitive, so any value other than the string
                // "True" reads as disabled.
                tfvcEnabled = capabilities["tfvcEnabled"] == "True";
                gitEnabled = capabilities["gitEnabled"] == "True";
                return (tfvcEnabled, gitEnabled);
            }
            else
            {
                throw new System.Exception("\n Exception at CheckVersionControlEnabled method with project:" + projectName + "\n Because of: teamProject is null");
            }
        }
        

        /// <summary>
        /// Runs the WIQL query for ids, then fetches those items in batches to build id, type and
        /// revision records.
        /// </summary>
        public List<DiscoveryUtilityUI.Model.WorkItemDetail> GetWorkItems(string wiqlQuery)
        {
            try
            {
                Wiql wiql = new Wiql() { Query = wiqlQuery };
                DiscoveryUtility.WriteToLogs("Query: " + wiqlQuery, false);
                // The query result supplies both the matching ids and the AsOf time used later to
                // read every batch.
                WorkItemQueryResult result = WitClient.QueryByWiqlAsync(wiql, true).Result;
                var workItemDetails = new List<DiscoveryUtilityUI.Model.WorkItemDetail>();
                // A query with no matches returns an empty list without fetching anything.
                if (result.WorkItems.Count() != 0)
                {
                    List<int> idsList = new List<int>();
                    foreach (var item in result.WorkItems)
                    {
                        idsList.Add(item.Id);
                    }

                    DiscoveryUtility.WriteToLogs("Total ITems found from query: " + idsList.Count.ToString(), false);

                    // With a configured batch size of 200 and 450 ids, three requests are made,
                    // covering 200, 200 and 50 ids.
                    int batchSize = Convert.ToInt32(Util.getConfiguration(DEFAULT_BATCH_SIZE_WORKITEMS));
                    var batchedIdsList = idsList.Batch(batchSize);

                    DiscoveryUtility.WriteToLogs("Total batch of " + batchSize.ToString() + " created " + batchedIdsList.Count().ToString() + " for " 
                        + wiqlQuery, false);

                    foreach (IList<int> batch in batchedIdsList)
                    {
                        // Passing result.AsOf reads each batch at the query's point in time, so
                        // items changed after the query still match the query's view.
                        List<WorkItem> workItems = Util.callFunctionWithRetryConnectionError(() => WitClient.GetWorkItemsAsync(batch, FIELDS, result.AsOf).Result);
                        foreach (var witem in workItems)
                        {
                            // Items lacking an id or revision are left out instead of failing the
                            // cast.
                            if (!(witem.Id == null || witem.Rev == null))
                                workItemDetails.Add(new DiscoveryUtilityUI.Model.WorkItemDetail((int)witem.Id, witem.Fields["System.WorkItemType"].ToString(), (int)witem.Rev));
                        }
                    }
                }
                return workItemDetails;
            }
            catch (Exception e)
            {
                DiscoveryUtility.WriteToLogs("Error while getting WIs for " + wiqlQuery + " : errorMsg " + e.Message, false);
                DiscoveryUtility.WriteToLogs("Error while getting WIs for " + wiqlQuery + " : errorTrace " + e.StackTrace, false);
                // When a blocking call wrapped the failure, only the inner message is rethrown as
                // a new Exception; otherwise the original exception is rethrown as is.
                if (e.InnerException != null)
                {
                    throw new Exception(e.InnerException.Message);
                }
                else
                {
                    throw;
                }
            }
        }

        /// <summary>
        /// Builds the collection-wide map from field reference name to field type name; for a
        /// duplicate reference name, TryAdd keeps the first type seen.
        /// </summary>
        private Dictionary<string, string> GetCollectionFieldDetails()
        {
            var fieldNameToFieldType = new Dictionary<string, string>();
            var fields = WitClient.GetFieldsAsync().Result;
            foreach (var fieldDetail in fields)
            {
                fieldNameToFieldType.TryAdd(fieldDetail.ReferenceName, fieldDetail.Type.ToString());
            }
            return fieldNameToFieldType;
        }

        /// <summary>
        /// Describes each field of a work item type, giving it a type and, for lookup fields, its
        /// allowed values; the comment field is left out.
        /// </summary>
        public List<DiscoveryUtilityUI.Model.FieldDefinitionDetail> GetFieldsDetail(String workItemTypeName, string projectName)
        {
            List<DiscoveryUtilityUI.Model.FieldDefinitionDetail> fieldDefinitionDetailList = new List<DiscoveryUtilityUI.Model.FieldDefinitionDetail>();
            var fieldInstances = WitCompatBaseClient.GetWorkItemTypeFieldsAsync(projectName, workItemTypeName, WorkItemTypeFieldsExpandLevel.AllowedValues).Result;

            foreach (var field in fieldInstances)
            {
                if (field.Name.Equals(TFSConstants.WI_COMMENT))
                {
                    continue;
                }
                Collection<String> allowedValues = null;
                string fieldDefType = "";

                // Fields with allowed values become LookUp and carry those values as strings.
                if (field.AllowedValues != null && field.AllowedValues.Any())
                {
                    fieldDefType = "LookUp";
                    allowedValues = new Collection<String>();
                    foreach (var value in field.AllowedValues)
                    {
                        allowedValues.Add(value.ToString());
                    }
                }
                else if (field.Name.Equals(TFSConstants.ITERATIONPATH) || field.Name.Equals(TFSConstants.AREAPATH))
                {
                    fieldDefType = "LookUp";
                }
                else
                {
                    // The remaining fields take their type from the collection map, which is
                    // loaded on the first read here; a field missing from the map stops the whole
                    // call with an exception.
                    if (FieldNameToTypeMap.ContainsKey(field.ReferenceName))
                    {
                        fieldDefType = FieldNameToTypeMap[field.ReferenceName];
                    }
                    else
                    {
                        throw new System.Exception("Unable to find fieldtype for " + field.Name + " in project " + projectName);
                    }
                }
                DiscoveryUtilityUI.Model.FieldDefinitionDetail fieldDefinitionDetail = new DiscoveryUtilityUI.Model.FieldDefinitionDetail(field.Name, fieldDefType, field.ReferenceName);
                // The value list is attached only when allowed values were collected, so path
                // lookups keep no ValueList.
                if (fieldDefType == "LookUp" && allowedValues != null)
                {
                    fieldDefinitionDetail.ValueList = allowedValues.ToList();
                }

                fieldDefinitionDetailList.Add(fieldDefinitionDetail);
            }
            return fieldDefinitionDetailList;
        }

        /// <summary>
        /// Counts changesets touching projectPath at the latest version; cancellation is checked
        /// only once, before paging begins, and a cancelled call returns 0.
        /// </summary>
        public int GetChangeSetCount(string projectPath, System.Threading.CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                var changesets = GetPaginatedData((top, skip) => TfvcClient.GetChangesetsAsync(searchCriteria: new TfvcChangesetSearchCriteria { ItemPath = projectPath, versionDescriptor = new TfvcVersionDescriptor { VersionType = TfvcVersionType.Latest } }, skip: skip, top: top).Result);
                return changesets.Count;
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetChangeSetCount ");
                return 0;
            }
        }

        /// <summary>
        /// Counts labels scoped to projectPath, with the same single up-front cancellation check
        /// returning 0.
        /// </summary>
        public int GetLabelCount(string projectPath, System.Threading.CancellationToken cancellationToken)
        {
            if(!cancellationToken.IsCancellationRequested)
            {
                var labels = GetPaginatedData((top, skip) => TfvcClient.GetLabelsAsync(requestData: new TfvcLabelRequestData { LabelScope = projectPath }, top: top, skip: skip).Result);
                return labels.Count;
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetLabelCount ");
                return 0;
            }
        }

        /// <summary>
        /// Walks every TFVC item under projectPath at the latest version, returning (size, folders,
        /// files); this order differs from the (files, folders) order used for Git counts.
        /// </summary>
        public (long totalRepoSize, long foldersCount, long filesCount) GetRepoSizeData(string projectPath, System.Threading.CancellationToken cancellationToken)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                var tfvcItems = TfvcClient.GetItemsAsync(projectPath, VersionControlRecursionType.Full, versionDescriptor: new TfvcVersionDescriptor { VersionType = TfvcVersionType.Latest }).Result;
                long totalFiles = 0, totalFolders = 0, totalRepoSize = 0;
                if (tfvcItems != null)
                {
                    foreach (var item in tfvcItems)
                    {
                        // Only file sizes add to the total, so a tree of folders alone reports
                        // size 0.
                        if (item.IsFolder)
                            totalFolders++;
                        else
                        {
                            totalFiles++;
                            totalRepoSize += item.Size;
                        }
                    }
                }
                else
                {
                    DiscoveryUtility.WriteToLogs($"GetItemsAsync() for TfvcClient returns null for projectPath: {projectPath}", false);
                }
                return (totalRepoSize, totalFolders, totalFiles);
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetRepoSizeData ");
                return (0, 0, 0);
            }
        }

        /// <summary>
        /// Pages through all test runs in the project, with or without run details as requested.
        /// </summary>
        private List<TestRun> GetTestRuns(string projectName, bool includeRunDetails) => GetPaginatedData((top, skip) => TestManagementClient.GetTestRunsAsync(projectName, includeRunDetails: includeRunDetails, skip: skip, top: top).Result);

        /// <summary>
        /// Counts test results from every run whose StartedDate is at or after startTime, reporting
        /// that count as both results and revisions.
        /// </summary>
        public (int, int) GetTestResultsAndRevisionsCount(string projectName,System.Threading.CancellationToken cancellationToken, DateTime startTime)
        {
            int results = 0;
            List<TestCaseResult> testResults = new List<TestCaseResult>();

            List<TestRun> testRuns = GetTestRuns(projectName, false);
            foreach (var testRun in testRuns)
            {
                DiscoveryUtility.WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + $"::: Fetching Test Result for Run id: {testRun.Id}", false);
                // Results are fetched page by page for each run, so a project with many runs makes
                // at least one request per run.
                var currentResult = GetPaginatedData((top, skip) => TestManagementClient.GetTestResultsAsync(projectName, testRun.Id,skip:skip,top:top).Result);
                // startTime is taken as local time and converted to UTC before the comparison; on
                // a machine at UTC+2, 10:00 local becomes 08:00 UTC.
                DateTime universalStartTime = DateTime.SpecifyKind(startTime, DateTimeKind.Local).ToUniversalTime();
                // Results are filtered only after all of a run's pages have been downloaded.
                currentResult = currentResult.Where(r => r.StartedDate >= universalStartTime).ToList();
                testResults.AddRange(currentResult);
            }
            results = testResults.Count;

            return (results, results); // Every Test result has revision count = 1
        }

        /// <summary>
        /// Returns the total number of test runs twice, once as runs and once as revisions.
        /// </summary>
        public (int,int) GetTestRunsAndRevisionsCount(string projectName, System.Threading.CancellationToken cancellationToken)
        {
            var runs = GetTestRuns(projectName, false);
            var count = runs.Count;
            return (count,count);
        }

        /// <summary>
        /// Requests pages by skip and top until a page comes back shorter than top; with top 1000
        /// and 2500 items, the pages hold 1000, 1000 and 500, while exactly 2000 items need a third
        /// call that returns 0.
        /// </summary>
        public List<T> GetPaginatedData<T>(Func<int, int, List<T>> GetDataAsync,int top = DEFAULT_PAGE_SIZE, int skip = 0)
        {
            var dataList = new List<T>();
            List<T> page;
            do
            {
                page = GetDataAsync.Invoke(top, skip);
                // A null page is logged and ends the loop, returning what was gathered so far
                // instead of throwing.
                if (page != null)
                {
                    dataList.AddRange(page);
                    // skip advances by the requested page size, not by the page's actual count,
                    // which stays correct because only full pages continue the loop.
                    skip += top;
                }
                else
                {
                    DiscoveryUtility.WriteToLogs("Error while fetching data, GetDataAsync() returns null in GetPaginatedData()", false);
                    break;
                }
            } while (page.Count == top);
            return dataList;
        }

        /// <summary>
        /// Collects items across pages by passing each page's continuation token into the next
        /// request, starting from null.
        /// </summary>
        private List<T> ListAllPages<T>(Func<string, IPagedList<T>> GetPagedList)
        {
            List<T> list = new List<T>();
            string continuationToken = null;
            do
            {
                IPagedList<T> pagedList = GetPagedList(continuationToken);
                if (pagedList != null)
                {
                    list.AddRange(pagedList);
                    continuationToken = pagedList.ContinuationToken;
                }
                else
                {
                    DiscoveryUtility.WriteToLogs("Error while fetching page, GetPagedList() returns null in ListAllPages()", false);
                    break;
                }
            } while (!String.IsNullOrEmpty(continuationToken));
            return list;
        }

    }
}
