/*
 * Reads project metadata from a Team Foundation Server project collection through its client
 * object model and turns it into names, flags, counts and sizes. The constructor binds the
 * instance to one collection and resolves the work item store and version control server once, and
 * later calls reuse them. Most project-specific calls find the project by name in that work item
 * store. Failures are added to a ConcurrentBag supplied by the caller. Some methods then return a
 * default such as an empty list, and others add the message and rethrow. The counting and size
 * methods check a CancellationToken and return whatever partial totals they reached when it is
 * signalled.
 */
using DiscoveryUtilityUI.Model;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Data;
using System.Linq;
using System.Threading;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Each instance serves one project collection, and most calls that take a project name look
    /// the project up in the work item store obtained at construction.
    /// </summary>
    class SoapClient : IApiClient
    {
        private TfsTeamProjectCollection TeamProjectCollection;
        private WorkItemStore WITStore;
        private VersionControlServer versionControlServer;
        /// <summary>
        /// This is the same bag instance the caller passed in, so the caller can read every message
        /// added here, and ConcurrentBag accepts adds from several threads at once.
        /// </summary>
        private ConcurrentBag<string> ErrorMessages;

        /// <summary>
        /// The bag is stored as given rather than copied, so messages added later by this instance
        /// reach whoever created it.
        /// </summary>
        public SoapClient(TfsTeamProjectCollection teamProjectCollection, ref ConcurrentBag<string> errorMessages)
        {
            TeamProjectCollection = teamProjectCollection;
            // Resolved once here and reused by the instance methods, except GetWorkItems and the
            // test and structure helpers, which ask the collection for their own services.
            WITStore = teamProjectCollection.GetService<WorkItemStore>();
            versionControlServer = teamProjectCollection.GetService<VersionControlServer>();
            ErrorMessages = errorMessages;
        }

        /// <summary>
        /// To fetch projects in tpc
        /// </summary>
        /// <returns>list of project names</returns>
        public static ProjectInfo[] GetCollectionProjects(TfsTeamProjectCollection teamProjectCollection)
        {
            ICommonStructureService commonStructureService = null;
            ProjectInfo[] projectList = null;

            // This static helper needs no SoapClient instance, so it can run before one exists;
            // its failures go to the log and back to the caller instead of to ErrorMessages.
            try
            {
                commonStructureService = (ICommonStructureService)teamProjectCollection.GetService(typeof(ICommonStructureService));
                projectList = commonStructureService.ListAllProjects();
            }
            catch (Exception exception)
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Exception at CollectionProjects:" + exception.StackTrace + "\n Because of:" + exception.Message);
                throw exception;
            }

            return projectList;
        }

        /// <summary>
        /// Check if Project is Code managed in TFVC or Git
        /// </summary>
        /// <returns>(bool TFVC, bool Git)</returns>
        public (bool, bool) CheckVersionControlEnabled(string projectName)
        {
            bool isTfvc;
            bool isGitEnabled;

            ICommonStructureService _css = TeamProjectCollection.GetService<ICommonStructureService>();
            string projectUri = string.Empty;
            string projectState = string.Empty;
            int projectID = 0;
            ProjectProperty[] projectProperties = null;

            // The project URI comes from the work item store by name, and this method has no
            // catch, so any failure in the lookup or the service call reaches the caller.
            _css.GetProjectProperties(WITStore.Projects[projectName].Uri.AbsoluteUri, out projectUri, out projectState, out projectID, out projectProperties);
            // A flag is true only when the property value is exactly the string "True"; a missing
            // property makes FirstOrDefault return null and so gives false. For example, a project
            // with only TFVC enabled yields (true, false).
            isTfvc = (projectProperties.Where(pt => pt.Name == "SourceControlTfvcEnabled").Select(pt => pt.Value).FirstOrDefault() == "True");
            isGitEnabled = (projectProperties.Where(pt => pt.Name == "SourceControlGitEnabled").Select(pt => pt.Value).FirstOrDefault() == "True");
            return (isTfvc, isGitEnabled);
        }

        /// <summary>
        /// Gets work item type by its name.
        /// </summary>
        /// <param name="workItemTypeName">Name of the work item type.</param>
        /// <returns>Work item type object</returns>
        private WorkItemType GetWorkItemTypeFromItsName(string workItemTypeName, string projectName)
        {
            // Nothing is caught here, so an unknown project or type name surfaces as an exception
            // from GetFieldsDetail.
            Project currentProject = WITStore.Projects[projectName];
            return currentProject.WorkItemTypes[workItemTypeName];
        }

        /// <summary>
        /// Gets work item type names defined for the specified project
        /// </summary>
        /// <returns>List of string</returns>
        public List<string> GetWorkItemTypeNames(string projectName)
        {
            // The list is created before the try, so a failure returns an empty list instead of
            // null, and GetTemplateNameBasedOnUniqeEntity relies on that empty list.
            List<string> workItemTypeNames = new List<string>();
            Project currentProject;
            WorkItemTypeCollection workItemTypes;

            try
            {
                currentProject = WITStore.Projects[projectName];
                workItemTypes = currentProject.WorkItemTypes;
                workItemTypeNames = workItemTypes.Cast<WorkItemType>().Select(workItemType => workItemType.Name).ToList();
            }
            catch (Exception ex)
            {
                // The error is recorded and not rethrown.
                ErrorMessages.Add("\n Exception at GetWorkItemTypeNames with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + ex.Message);
            }
            return workItemTypeNames;
        }

        /// <summary>
        /// To fetch project template - AGILE , SCRUM , CMMI
        /// </summary>
        /// <returns>Process(AGILE , SCRUM , CMMI)</returns>
        public string GetProjectTemplateName(string projectName)        
        {
            // It starts as an empty string, so a failure anywhere below returns "" rather than
            // null.
            string templateName = "";
            try
            {
                // The stored process template property is preferred, and inference from work item
                // types runs only when that property is null or empty, for example when the
                // project has no such property.
                templateName = GetTemplateName(projectName);
                if (templateName == null || templateName.Equals(""))
                {
                    templateName = GetTemplateNameBasedOnUniqeEntity(projectName);
                }
            }
            catch (Exception exception)
            {
                // Thread aborts are not recorded, but the abort still propagates after this block,
                // because the runtime re-raises ThreadAbortException at the end of a catch.
                if (!(exception is ThreadAbortException))
                {
                    ErrorMessages.Add("\n Exception at GetProjectTemplateName with project: " + projectName + ", collection: " + TeamProjectCollection + "\n Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                }                
            }
            return templateName;
        }

        /// <summary>
        /// Method to getTemplateName  based on specific Work Types.
        /// </summary>
        /// <returns>templateName</returns>
        private string GetTemplateNameBasedOnUniqeEntity(string projectName)
        {
            string templateName = "";
            try
            {
                string agileTemplateName = "MSF for Agile Software Development";
                string cmmiTemplateName = "MSF for CMMI Process Improvement";
                string scrumTemplateName = "Microsoft Visual Studio Scrum";
                // GetWorkItemTypeNames swallows its own errors, so a failed read shows up here as
                // an empty list rather than as an exception.
                List<string> workItemTypes = GetWorkItemTypeNames(projectName);
                // The checks run in order and the first match wins, so a project with both Risk
                // and Product Backlog Item types is reported as CMMI. Types {Bug, Task, User
                // Story} match neither check and, because the list is not empty, give the Agile
                // name.
                if (workItemTypes.Contains("Risk"))
                {
                    templateName = cmmiTemplateName;
                }

                else if (workItemTypes.Contains("Product Backlog Item"))
                {
                    templateName = scrumTemplateName;
                }

                // An empty list means the types could not be read; no template is guessed then.
                else if (workItemTypes.Count > 0)
                {
                    templateName = agileTemplateName;
                }
            }
            catch (Exception ex)
            {
                ErrorMessages.Add("\n Exception at getTemplateNameBasedOnUniqeEntity with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + ex.Message);
                // The exception is rethrown after it is recorded, so GetProjectTemplateName's
                // catch adds a second message for the same failure.
                throw ex;
            }
            return templateName;
        }


        /// <summary>
        /// Reads the project's "Process Template" property through the common structure service and
        /// returns null when the property is absent, which GetProjectTemplateName treats the same
        /// as empty.
        /// </summary>
        private string GetTemplateName(string projectName)
        {
            string TemplateName = "";
            try
            {
                ICommonStructureService _css = TeamProjectCollection.GetService<ICommonStructureService>();
                string projectUri = string.Empty;
                string projectState = string.Empty;
                int projectID = 0;

                ProjectProperty[] projectProperties = null;
                // This is the same property lookup that CheckVersionControlEnabled uses, keyed by
                // the project URI from the work item store.
                _css.GetProjectProperties(WITStore.Projects[projectName].Uri.AbsoluteUri, out projectUri, out projectState, out projectID, out projectProperties);
                TemplateName = projectProperties.Where(pt => pt.Name == "Process Template").Select(pt => pt.Value).FirstOrDefault();
            }
            catch (Exception ex)
            {
                ErrorMessages.Add("\n Exception at getTemplteName with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + ex.Message);
                // After this rethrow, GetProjectTemplateName records the failure again and skips
                // the type-based inference, so it returns "".
                throw ex;
            }
            return TemplateName;
        }


        /// <summary>
        /// To fetch list of users from application groups
        /// </summary>
        /// <param name="projectName"></param>
        /// <param name="uniqueNameToEmailMap"></param>
        /// <param name="errorWhileAnalysis"></param>
        /// <returns></returns>
        public HashSet<string> GetUserList(string projectName, ref ConcurrentDictionary<string, string> uniqueNameToEmailMap, List<string> errorWhileAnalysis)
        {
            // The set is returned even after a failure and then holds whatever members were added
            // before the exception.
            HashSet<string> users = new HashSet<string>();
            try
            {
                IIdentityManagementService identityService = TeamProjectCollection.GetService<IIdentityManagementService>();
                Project currentProject = WITStore.Projects[projectName];
                if (currentProject != null)
                {
                    // Only application groups scoped to the project URI serve as starting points,
                    // and user accounts are reached through the membership of those groups.
                    TeamFoundationIdentity[] projectGroups = identityService.ListApplicationGroups(currentProject.Uri.ToString(), ReadIdentityOptions.None);
                    // One visited set is shared by every level of the recursion, so a group
                    // reached through several parents is expanded only once.
                    HashSet<string> visitedGroups = new HashSet<string>();
                    var descriptors = projectGroups.Select(grp => grp.Descriptor).ToArray();
                    // Expanded membership fills each group's Members descriptors, and the
                    // recursion reads them to fetch the next level.
                    var currentMemberIds = identityService.ReadIdentities(descriptors, MembershipQuery.Expanded, ReadIdentityOptions.None);
                    FetchGroupMembersRecursively(identityService, currentMemberIds, ref users, ref uniqueNameToEmailMap, visitedGroups);
                }
                else
                {
                    // This is thrown into the local catch, so an unknown project ends as a
                    // recorded message and an empty set, not as an exception to the caller.
                    throw new Exception("Project with name " + projectName + " is not available in the collection, hence cannot load users.");
                }
            }
            catch (Exception exception)
            {

                String errorMessage = "\n Exception at GetUserList with project: " + projectName + ", collection: " + TeamProjectCollection + "\n Trace:" + exception.StackTrace + "\n Because of:" + DiscoveryUtility.getErrorMessage(exception);
                ErrorMessages.Add(errorMessage);
                // The same text goes both to the shared bag and to the caller's per-analysis list.
                errorWhileAnalysis.Add(errorMessage);
            }

            return users;
        }


        private void FetchGroupMembersRecursively(IIdentityManagementService identityService, TeamFoundationIdentity[] memberIds, ref HashSet<string> memberList, ref ConcurrentDictionary<string, string> uniqueNameToEmailMap, HashSet<string> visitedGroups)
        {
            try
            {
                foreach (TeamFoundationIdentity memberIdentity in memberIds)
                {
                    if (!memberIdentity.IsContainer)
                    {
                        string accountName = memberIdentity.UniqueName.Substring(memberIdentity.UniqueName.LastIndexOf("\\") + 1);

                        // Built-in service accounts are excluded by their account or display name,
                        // and the set stores the full unique name, not the shortened account name.
                        if (!accountName.Equals("LOCAL SERVICE") && !accountName.Equals("NETWORK SERVICE") && !memberIdentity.DisplayName.Equals("Microsoft.VisualStudio.Services.TFS") && !accountName.Equals("TeamFoundationService (TEAM FOUNDATION)"))
                        {
                            memberList.Add(memberIdentity.UniqueName);
                            // Only identities that expose a Mail property get a map entry, and
                            // TryAdd keeps the first address stored for a unique name instead of
                            // overwriting it.
                            if (memberIdentity.TryGetProperty("Mail", out object mail))
                            {
                                uniqueNameToEmailMap.TryAdd(memberIdentity.UniqueName, mail.ToString());
                            }
                        }
                    }
                    else
                    {
                        // Groups are keyed by their descriptor identifier, and marking a group
                        // before recursing stops endless loops when groups contain each other.
                        if (!visitedGroups.Contains(memberIdentity.Descriptor.Identifier))
                        {
                            visitedGroups.Add(memberIdentity.Descriptor.Identifier);
                            // Each group not yet visited costs one server call to read its members
                            // with expanded membership.
                            TeamFoundationIdentity[] subMemberIdentities = identityService.ReadIdentities(memberIdentity.Members, MembershipQuery.Expanded, ReadIdentityOptions.None);
                            FetchGroupMembersRecursively(identityService, subMemberIdentities, ref memberList, ref uniqueNameToEmailMap, visitedGroups);
                        }
                        else
                        {
                            Logger.WriteToLog(ELogLevel.DEBUG, "\n Skipping group " + memberIdentity.DisplayName + ", because it is already visited.");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                ErrorMessages.Add("\n Exception at FetchGroupMembersRecursively with Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                // The rethrow passes through every level of the recursion, and each level adds its
                // own message, so one failure deep in nested groups produces several entries
                // before GetUserList records it once more.
                throw exception;
            }
        }


        public List<WorkItemDetail> GetWorkItems(string query)
        {
            try
            {
                WorkItemStore workItemStore = TeamProjectCollection.GetService<WorkItemStore>();
                // The query text is passed to the work item query unchanged.
                Query q = new Query(workItemStore, query);

                Microsoft.TeamFoundation.Client.ICancelableAsyncResult asyncResult = q.BeginQuery();
                // EndQuery blocks until the asynchronous query finishes, so the call is
                // synchronous overall.
                WorkItemCollection workItems = q.EndQuery(asyncResult);
                List<WorkItemDetail> workItemDetails = new List<WorkItemDetail>();
                if (workItems != null)
                {
                    foreach (WorkItem workItem in workItems)
                    {
                        // Only the id, the type name and the revision number are kept for each
                        // item.
                        workItemDetails.Add(new WorkItemDetail(workItem.Id,workItem.Type.Name, workItem.Rev));
                    }
                }
                return workItemDetails;
            }
            catch (Exception Ex)
            {
                // The new exception carries the original message and the original's inner
                // exception, and nothing is added to ErrorMessages.
                throw new Exception(Ex.Message, Ex.InnerException);
            }
        }

        /// <summary>
        /// To fetch the WIT attributes details.
        /// </summary>
        /// <param name="workItemTypeName"></param>
        /// <returns></returns>
        public List<FieldDefinitionDetail> GetFieldsDetail(string workItemTypeName, string projectName)
        {
            List<FieldDefinitionDetail> fieldDetails = new List<FieldDefinitionDetail>();
            WorkItemType workItemType = GetWorkItemTypeFromItsName(workItemTypeName, projectName);
            foreach (FieldDefinition field in workItemType.FieldDefinitions)
            {
                // The field named by TFSConstants.WI_COMMENT is left out of the result.
                if (field.Name.Equals(TFSConstants.WI_COMMENT))
                {
                    continue;
                }

                Collection<string> valueList = null;
                string fieldType = field.FieldType.ToString();
                // Any field with allowed values is reported as LookUp whatever its real type, with
                // its values listed. For example, allowed values Active and Closed give type
                // LookUp and ValueList [Active, Closed].
                if (field.AllowedValues.Count > 0)
                {
                    fieldType = "LookUp";
                    valueList = new Collection<string>();
                    foreach (var value in field.AllowedValues)
                    {
                        valueList.Add(value.ToString());
                    }
                }
                else if (field.Name.Equals(TFSConstants.ITERATIONPATH) || field.Name.Equals(TFSConstants.AREAPATH))
                {
                    fieldType = "LookUp";
                }
                FieldDefinitionDetail fieldDetail = new FieldDefinitionDetail(field.Name, fieldType, field.ReferenceName);
                // valueList is non-null only in the allowed-values branch, so path fields keep
                // ValueList unset.
                if (fieldType == "LookUp" && valueList != null)
                {
                    fieldDetail.ValueList = valueList.ToList();
                }
                    
                fieldDetails.Add(fieldDetail);
            }
            return fieldDetails;
        }

        public int GetChangeSetCount(string projectPath, CancellationToken cancellationToken)
        {
            try
            {
                int changesetCount = 0;
                // Queries history from changeset 1 to the latest version, with full recursion
                // under the path, no user filter, Int32.MaxValue as the result cap and changes
                // included.
                var changesets = versionControlServer.QueryHistory(projectPath,
                                                     VersionSpec.Latest,
                                                     0,
                                                     RecursionType.Full,
                                                     null,
                                                     new ChangesetVersionSpec(1),
                                                     VersionSpec.Latest,
                                                     Int32.MaxValue,
                                                     true,
                                                     true, false, true);
                var enumerator = changesets.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    // On cancellation the loop stops and the count so far is returned, with no
                    // exception.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    Changeset changeset = (Changeset)enumerator.Current;
                    changesetCount++;
                    Change[] changes = changeset.Changes;
                }

                return changesetCount;
            }
            catch (Exception exception)
            {
                ErrorMessages.Add("\n Exception at GetChangeSetCount with projectPath:" + projectPath + "\n Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                // A bare throw keeps the original stack trace for the caller.
                throw;
            }
        }

        public int GetLabelCount(string projectPath, CancellationToken cancellationToken)
        {
            try
            {
                int countLabels = 0;
                // Cancellation is checked once before the single server call, and a token that is
                // already cancelled yields 0.
                if (!cancellationToken.IsCancellationRequested)
                {
                    // Queries labels with no name or owner filter, scoped to projectPath, without
                    // item details.
                    VersionControlLabel[] labels = versionControlServer.QueryLabels(null, projectPath, null, false);
                    if (labels != null)
                    {
                        countLabels = labels.Count();
                    }
                }
                return countLabels;
            }
            catch (Exception exception)
            {
                ErrorMessages.Add("\n Exception at GetLabelCount with projectPath:" + projectPath + "\n Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                throw;
            }
        }


        public (long totalRepoSize, long foldersCount, long filesCount) GetRepoSizeData(string projectPath, CancellationToken cancellationToken)
        {
            try
            {
                long repoSize = 0;
                long foldersCount = 0;
                long filesCount = 0;
                // The three totals start at zero and pass by ref through every level of the
                // recursive walk.
                CalculateRepoSize(projectPath, ref repoSize, ref foldersCount, ref filesCount, cancellationToken);
                return (repoSize, foldersCount, filesCount);
            }
            catch (Exception exception)
            {
                ErrorMessages.Add("\n Exception at GetRepoSizeData with projectPath:" + projectPath + "\n Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                throw;
            }
        }

        private ITestManagementTeamProject GetTestManagementService(string projectName)
        {
            try
            {
                ITestManagementService tmService = TeamProjectCollection.GetService<ITestManagementService>();
                return tmService.GetTeamProject(projectName);
            }
            catch (Exception exception)
            {
                ErrorMessages.Add("\n Exception at GetTestManagementService with projectName:" + projectName + "\n Trace:" + exception.StackTrace + "\n Because of:" + exception.Message);
                throw;
            }
        }

        public (int, int) GetTestResultsAndRevisionsCount(string projectName, CancellationToken cancellationToken, DateTime startTime)
        {
            int countResults = 0;
            if (!cancellationToken.IsCancellationRequested)
            {
                ITestManagementTeamProject testManagementTeamProject = GetTestManagementService(projectName);
                // The server query selects only results linked to a test plan, and the start-time
                // filter then runs on the client over that whole set.
                var testResults = testManagementTeamProject.TestResults.Query("Select TestResultId from TestResult where TestPlanId > 0");
                var filteredResults = testResults.Where(r => r.DateStarted >= startTime).ToList();
                countResults = filteredResults.Count();
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestResultsAndRevisionsCount ");
            }
            // Both tuple elements carry the same count, and nothing in this method catches
            // exceptions.
            return (countResults, countResults);
        }


        public (int, int) GetTestRunsAndRevisionsCount(string projectName, CancellationToken cancellationToken)
        {
            int countRuns = 0;

            if (!cancellationToken.IsCancellationRequested)
            {
                ITestManagementTeamProject testManagementTeamProject = GetTestManagementService(projectName);
                // Cancellation is checked between runs, so a cancelled token returns the partial
                // count.
                var testRuns = testManagementTeamProject.TestRuns.Query("Select TestRunId from TestRun where TestPlanId > 0");
                foreach (ITestRun testRun in testRuns)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    countRuns++;
                }
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestRunsAndRevisionsCount ");
            }

            // Both tuple elements carry the same run count.
            return (countRuns, countRuns);
        }

        public (int, int) GetTestSuitesAndRevisionsCount(string projectName, CancellationToken cancellationToken)
        {
            int count = 0;
            int countRevisions = 0;
            if (!cancellationToken.IsCancellationRequested)
            {

                ITestManagementTeamProject testManagementTeamProject = GetTestManagementService(projectName);
                ITestSuiteCollection testSuites = testManagementTeamProject.TestSuites.Query("Select Id from TestSuite");
                foreach (ITestSuiteBase testSuite in testSuites)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }
                    count++;
                    // Revisions are summed from each suite's current Revision number. For example,
                    // suites at revisions 3 and 5 give (2, 8).
                    countRevisions = testSuite.Revision + countRevisions;
                }
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestSuitesAndRevisionsCount ");
            }

            return (count, countRevisions);
        }

        private void CalculateRepoSize(string path, ref long repoSize, ref long foldersCount, ref long filesCount, CancellationToken cancellationToken)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                return;
            }
            // OneLevel returns the folder itself together with its direct children, which is why
            // the folder list leaves out the item whose ServerItem equals path.
            ItemSet items = versionControlServer.GetItems(path, VersionSpec.Latest, RecursionType.OneLevel, DeletedState.NonDeleted, ItemType.Any);
            List<Item> results = items.Items.ToList();
            IEnumerable<Item> files = results.Where(item => item.ItemType == ItemType.File);
            IEnumerable<Item> folders = results.Where(item => item.ItemType == ItemType.Folder && item.ServerItem != path);

            // Counts are added before the size loop, so a cancellation inside that loop leaves
            // this folder's counts complete but its size partial.
            filesCount = filesCount + files.Count();
            foldersCount = foldersCount + folders.Count();
            foreach (Item file in files)
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    return;
                }
                // ContentLength is the file's length at the latest version.
                repoSize = repoSize + file.ContentLength;
            }
            foreach (Item folder in folders)
            {
                // The walk is depth-first with one server call per folder. A root holding files of
                // 10 and 20 bytes and one subfolder with a 5-byte file ends with size 35, folders
                // 1 and files 3, because the root itself is not counted.
                CalculateRepoSize(folder.ServerItem, ref repoSize, ref foldersCount, ref filesCount, cancellationToken);
            }
        }
    }

}
