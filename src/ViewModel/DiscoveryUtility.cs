/*
 * Runs a discovery pass over a source TFS or Azure DevOps project collection, and optionally a
 * target one, and packages the results as a zip of Base64-encoded text and CSV files. The
 * constructor records the options and project names and builds a task factory from the
 * NumberOfThreads setting. DoAnalysis then creates a timestamped folder and runs StartAnalysis on
 * that factory, which fans out template, field, user, work item and version control work per
 * project and waits for it. Per-project workers write detail files directly and fill shared
 * concurrent dictionaries, which generateCSVs reads afterwards to build the overview CSVs. Errors
 * collect in the shared errorMessages bag and are written to the application log before zipping,
 * while DecryptData reverses the encoding by extracting a zip and decoding each file line by line.
 */
using log4net;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using DiscoveryUtilityUI.Model;
using DiscoveryUtilityUI.OtherResources;
using System.Windows.Controls;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Holds one analysis run: the constructor's options, source and target clients built on
    /// demand, and the per-project results that generateCSVs turns into overview CSVs. The
    /// cancellation token, log file paths, main directory and scheduler are static, so a new
    /// instance or a DoAnalysis call replaces them for every instance in the process.
    /// </summary>
    public class DiscoveryUtility
    {
        /// <summary>
        /// Source and target collections. The target may be null, and every target-side step checks
        /// for that before touching it or TargetApiClient.
        /// </summary>
        TfsTeamProjectCollection sourceTeamProjectCollection;
        TfsTeamProjectCollection targetTeamProjectCollection;

        /// <summary>
        /// General clients, left null until SourceApiClient or TargetApiClient first builds them.
        /// Each is either a RestClient or a SoapClient, and many steps choose their work by testing
        /// which one it is.
        /// </summary>
        IApiClient _sourceApiClient;
        IApiClient _targetApiClient;

        /// <summary>
        /// SOAP-only clients for calls that only SoapClient offers, such as user lists. When the
        /// general client field already holds a SoapClient, they share that object.
        /// </summary>
        SoapClient _sourceSoapClient;
        SoapClient _targetSoapClient;

        /// <summary>
        /// Project names chosen on each side. folderSpecificProjectPath holds TFVC server paths
        /// such as "$/Alpha/Src"; when it is non-empty, TFVC analysis walks these paths instead of
        /// whole projects.
        /// </summary>
        private List<string> sourcePrjArray = new List<string>();
        List<string> targetPrjArray = new List<string>();
        List<string> folderSpecificProjectPath = new List<string>();

        private string sourceCollectionUri = null;
        private string targetCollectionUri = null;
        /// <summary>
        /// Set in the constructor as the negation of the isSourceTFS and isTargetTFS arguments.
        /// They pick REST or SOAP clients and decide whether user unique names are compared
        /// directly or through e-mail addresses.
        /// </summary>
        private bool isSourceADO;
        private bool isTargetADO;

        /// <summary>
        /// Run options. Data size analysis runs only the work item and version control parts
        /// enabled by isWorkItem and isVersionControl. Configuration analysis runs templates,
        /// fields, users and, for REST sources, plugin details, whatever those two flags say.
        /// </summary>
        private bool isWorkItem = false;
        private bool isVersionControl = false;
        private bool isAnalyzeForDataSize = false;
        private bool isAnalyzeForConfigurationData = false;
        private bool includeCommitInformation = false;

        /// <summary>
        /// Shared with the caller through the constructor's ref parameter. Every stage adds
        /// messages here from many threads, which a ConcurrentBag allows, and DoAnalysis writes the
        /// whole bag into the application log near the end.
        /// </summary>
        private ConcurrentBag<string> errorMessages;

        /// <summary>
        /// Error code searched for in exception messages from work item queries. When it is found,
        /// GetWorkItemCountRecursively splits the date range in half and queries each half.
        /// </summary>
        public const string API_LIMIT_EXCEEDED_ERROR_CODE = "VS402337";
        /// <summary>
        /// Date format for the WIQL date bounds. The quoted 'GMT' part is appended as literal text;
        /// the DateTime value itself is not converted.
        /// </summary>
        public const string FORMATTED_DATE_TIME = "yyyy-MM-dd HH:mm:ss.fff 'GMT'";

        /// <summary>
        /// Per-project results keyed by getDataToPrintKey. Worker tasks fill them and generateCSVs
        /// reads them after all tasks finish. Each step fetches or creates a key's ProjectData,
        /// updates it and stores it back, so several steps can add to the same row.
        /// </summary>
        private ConcurrentDictionary<string, ProjectData> workItemDataForPrint = new ConcurrentDictionary<string, ProjectData>();
        private ConcurrentDictionary<string, ProjectData> tfvcVersionControlDataForPrint = new ConcurrentDictionary<string, ProjectData>();
        private ConcurrentDictionary<string, ProjectData> gitVersionControlDataForPrint = new ConcurrentDictionary<string, ProjectData>();

        const string PROJECT_EXCEPTION_MESSAGE = "\n***** ERROR OCCURED WHILE ANALYSIS *****\n";
        const string BUILD_PIPELINE = "Build Pipeline";
        const string DASHBOARDS = "Dashboards";
        const string WIDGETS = "Widgets";
        const string QUERIES = "Queries";
        const string ANALYSIS_STATUS = "Analysis Status";
        const string COMPLETED_SUCCESSFULLY = "Completed Successfully";
        const string COMPLETED_WITH_ERRORS = "Completed With Errors";
        /// <summary>
        /// Names chosen on both sides. Only these projects get a side-by-side template and user
        /// comparison.
        /// </summary>
        List<string> commonProjects = new List<string>();

        private static string sectionSeparator = "**************************";
        /// <summary>
        /// One lock for all file writes in the process, whichever file they target, so lines from
        /// concurrent tasks never interleave inside a line.
        /// </summary>
        private static readonly object fileWriteLock = new object();

        /// <summary>
        /// Relative paths until DoAnalysis or DecryptData point them into a run folder. Because
        /// they are static, WriteToLogs and WriteToFile calls from every instance share them.
        /// </summary>
        public static string mainDirectory = "";
        public static string internalLogFile = "Application.log";
        public static string decryptionLogFile = "Decryption.log";
        /// <summary>
        /// Set by GetWorkItemData when the first source project has both test plan and test suite
        /// work item types. When it is true, GetTestSuiteEntities adds no Test Suite entry.
        /// </summary>
        bool isAboveUpdate3 = false;

        /// <summary>
        /// Maps from unique name to e-mail, filled by GetUserList through its ref parameter.
        /// FindUserMatches and AddUnmatchedUniqueNameToList read them when one side is TFS and the
        /// other is Azure DevOps.
        /// </summary>
        private ConcurrentDictionary<string, string> sourceUniqueNameToEmailMap = new ConcurrentDictionary<string, string>();
        private ConcurrentDictionary<string, string> targetUniqueNameToEmailMap = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Plain Dictionary of each project's TFVC and Git flags.
        /// CreateFilesForVersionControlAnalysis writes it one project at a time before the parallel
        /// TFVC and Git passes start, and those passes only read it.
        /// </summary>
        private Dictionary<string, (bool isTfvcEnabled, bool isGitEnabled)> versionControlEnabledForProject
            = new Dictionary<string, (bool isTfvcEnabled, bool isGitEnabled)>();

        /// <summary>
        /// Subfolder names under the run directory. DoAnalysis also uses them to pick which folders
        /// to create.
        /// </summary>
        public static string PROJECT_TEMPLATE = "Project Template";
        public static string USER_DETAIL = "UserDetails";
        public static string WORKITEM_DETAIL = "WorkItem Details";
        public static string VERSION_CONTROL = "Version Control";
        public static string FIELDS_DETAIL = "Fields Details";

        /// <summary>
        /// Entity names. PrintWorkItemDetailsToFile counts entities with the four test names as
        /// test entities and all other names as work items.
        /// </summary>
        public static string TEST_SUITE = "Test Suite";
        public static string TEST_RUN = "Test Run";
        public static string TEST_RESULT = "Test Result";
        public static string TEST_PLAN = "Test Plan";
        public static string PIPE_LINE = "PipeLine";
        public static string PULL_REQUEST = "Pull Request";

        private string analyzerKey = "";
        /// <summary>
        /// Task factory bound to a LimitedConcurrencyLevelTaskScheduler built from the
        /// NumberOfThreads setting. Every analysis task is started through it, so all of them share
        /// that scheduler. The scheduler field is static and is replaced by each constructor call.
        /// </summary>
        TaskFactory factory = null;
        static LimitedConcurrencyLevelTaskScheduler taskScheduler = null;

        private string mainFile = "";
        /// <summary>
        /// TFS major versions, or null when none was given. IsRestClientPossible compares them
        /// against 2017.
        /// </summary>
        private int? _sourceTFSVersion = null;
        private int? _targetTFSVersion = null;

        /// <summary>
        /// Static token, checked at the start of each per-project step and passed to several client
        /// calls. A step that sees it cancelled logs a debug line and skips its work.
        /// </summary>
        public static CancellationTokenSource cancellationTokenSource = new CancellationTokenSource();
        public static CancellationToken cancellationToken = cancellationTokenSource.Token;

        /// <summary>
        /// Earliest date for work item and test result counts. It becomes the lower bound of the
        /// work item query range and is shown as Start Date in the Distribution CSV.
        /// </summary>
        DateTime selectedStartDate;
        /// <summary>
        /// Stores the run options, collects project names on each side and their intersection, and
        /// builds the task factory. It does no network work; clients are created later, on first
        /// use. Target arguments are read only when targetTeamProjectCollection is not null, and
        /// destinationProjectInfo may then still be null. Any failure is added to errorMessages and
        /// rethrown.
        /// </summary>
        public DiscoveryUtility(TfsTeamProjectCollection sourceTeamProjectCollection, ProjectInfo[] sourceProjectInfo,
            TfsTeamProjectCollection targetTeamProjectCollection, ProjectInfo[] destinationProjectInfo,
            bool isAnalyzeForDataSize, bool isAnalyzeForConfigurationData, bool isWorkItem, bool isVersionControl, bool includeGitCommitInfo,
            bool isSourceTFS, bool isTargetTFS,
            int? sourceTfsVersion, int? targetTfsVersion,
            string FolderSpecificPath,
            ref ConcurrentBag<string> errorMessages,
            DateTime selectedStartDate)
        {
            try
            {
                // Every run starts with a fresh token, so a Cancel of an earlier run does not empty this one.
                cancellationTokenSource = new CancellationTokenSource();
                cancellationToken = cancellationTokenSource.Token;
                this.sourceTeamProjectCollection = sourceTeamProjectCollection;
                this.targetTeamProjectCollection = targetTeamProjectCollection;
                this.isWorkItem = isWorkItem;
                this.isAnalyzeForDataSize = isAnalyzeForDataSize;
                this.isAnalyzeForConfigurationData = isAnalyzeForConfigurationData;
                this.isVersionControl = isVersionControl;
                this.includeCommitInformation = includeGitCommitInfo;
                // Dereferences the source collection, so a null source throws here and reaches the
                // catch below.
                sourceCollectionUri = sourceTeamProjectCollection.Uri.AbsoluteUri;
                this.errorMessages = errorMessages;
                this.isSourceADO = !isSourceTFS;
                _sourceTFSVersion = sourceTfsVersion;
                _targetTFSVersion = targetTfsVersion;
                this.selectedStartDate = selectedStartDate;

                foreach (ProjectInfo p in sourceProjectInfo)
                {
                    sourcePrjArray.Add(p.Name);
                }
                // With no target collection, targetPrjArray stays empty, so commonProjects below
                // is empty and no target comparison runs.
                if (targetTeamProjectCollection != null)
                {
                    if (destinationProjectInfo != null)
                    {
                        foreach (ProjectInfo p in destinationProjectInfo)
                        {
                            targetPrjArray.Add(p.Name);
                        }
                    }
                    targetCollectionUri = targetTeamProjectCollection.Uri.AbsoluteUri;
                    isTargetADO = !isTargetTFS;
                }
                // Intersect compares names exactly and drops duplicates. Example: source {Alpha,
                // beta, Gamma} and target {Beta, Gamma} give {Gamma}, because "beta" and "Beta"
                // differ in case.
                commonProjects = sourcePrjArray.Intersect(targetPrjArray).ToList();

                // The thread count comes from application settings and is logged before the
                // scheduler is built from it.
                int numberOfThreads = Properties.Settings.Default.NumberOfThreads;
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Number of threads:" + numberOfThreads);
                taskScheduler = new LimitedConcurrencyLevelTaskScheduler(numberOfThreads);
                factory = new TaskFactory(taskScheduler);

                if (!String.IsNullOrEmpty(FolderSpecificPath))
                {
                    // The folder paths come as one comma-separated string. Spaces around the
                    // commas are trimmed from each path.
                    folderSpecificProjectPath = FolderSpecificPath.Split(',').Select(path => path.Trim()).ToList();
                }
            }
            catch (Exception ex)
            {
                // Records the stack and message in the shared bag before rethrowing, so the
                // failure is kept even if the caller does not report it.
                errorMessages.Add("\n Exception at DiscoveryUtility constructor: " + ex.StackTrace + "\n Because of: " + ex.Message);
                throw ex;
            }

        }

        /// <summary>
        /// Chooses a REST client for Azure DevOps or TFS newer than 2017, and a SOAP client
        /// otherwise. A construction failure is recorded with the collection name and rethrown to
        /// the property that asked for the client.
        /// </summary>
        private IApiClient GetApiClient(TfsTeamProjectCollection collection, bool isADO, int? tfsVersion)
        {
            try
            {
                if (IsRestClientPossible(isADO, tfsVersion))
                {
                    return new RestClient(collection.Uri, collection.ClientCredentials, ref errorMessages);
                }
                else
                {
                    return new SoapClient(collection, ref errorMessages);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetApiClient, Failed to initialize _apiClient for " + collection.Name + "\n Trace:" + ex.StackTrace + "\n Because of:" + ex.Message);
                throw ex;
            }
        }

        private bool IsRestClientPossible(bool isADO, int? tfsVersion)
        {
            // Example: isADO true gives REST whatever the version. TFS 2017 or a null version
            // gives SOAP, and TFS 2018 gives REST.
            return isADO || (tfsVersion != null && tfsVersion.Value > 2017);
        }

        /// <summary>
        /// Builds the source client on first read and returns the same object afterwards. Code that
        /// tests _sourceApiClient directly, such as the checks in GetWorkItemDataForProject and
        /// AnalyzeGitRepoData, runs after this property has already been read on its path.
        /// </summary>
        private IApiClient SourceApiClient
        {
            get
            {
                if (_sourceApiClient == null)
                {
                    _sourceApiClient = GetApiClient(sourceTeamProjectCollection, isSourceADO, _sourceTFSVersion);
                }
                return _sourceApiClient;
            }
        }

        /// <summary>
        /// Returns null when no target collection was given, so callers guard with
        /// targetTeamProjectCollection or commonProjects before using it.
        /// </summary>
        private IApiClient TargetApiClient
        {
            get
            {
                if (_targetApiClient == null && targetTeamProjectCollection != null)
                {
                    _targetApiClient = GetApiClient(targetTeamProjectCollection, isTargetADO, _targetTFSVersion);
                }
                return _targetApiClient;
            }
        }

        /// <summary>
        /// Reuses the general source client when it is already a SoapClient. Otherwise, including
        /// when _sourceApiClient has not been built yet, it creates a separate SoapClient for
        /// SOAP-only calls such as GetUserList.
        /// </summary>
        private SoapClient SourceSoapClient
        {
            get
            {
                if (_sourceSoapClient == null)
                {
                    if (_sourceApiClient is SoapClient)
                    {
                        _sourceSoapClient = ((SoapClient)_sourceApiClient);
                    }
                    else
                    {
                        _sourceSoapClient = new SoapClient(sourceTeamProjectCollection, ref errorMessages);
                    }
                }
                return _sourceSoapClient;
            }
        }

        /// <summary>
        /// Follows the same rule as SourceSoapClient for the target side, and returns null when
        /// there is no target collection.
        /// </summary>
        private SoapClient TargetSoapClient
        {
            get
            {
                if (_targetSoapClient == null && targetTeamProjectCollection != null)
                {
                    if (_targetApiClient is SoapClient)
                    {
                        _targetSoapClient = ((SoapClient)_targetApiClient);
                    }
                    else
                    {
                        _targetSoapClient = new SoapClient(targetTeamProjectCollection, ref errorMessages);
                    }
                }
                return _targetSoapClient;
            }
        }

        /// <summary>
        /// Example: instance Coll, project Alpha and isSource true give a "Source:" line followed
        /// by indented "Instance: Coll" and "Project: Alpha" lines, each starting on a new line.
        /// </summary>
        private string GetCollectionInfoString(string instance, string project, bool isSource)
        {
            string infoString = isSource ? "\nSource:" : "\nTarget:";
            return infoString + "\n  Instance: " + instance + "\n  Project: " + project;
        }

        /// <summary>
        /// Runs one full analysis and leaves only a zip behind. It creates a timestamped folder,
        /// writes the run settings and creates the needed subfolders. It then runs StartAnalysis on
        /// the limited factory and blocks until it finishes. Finally it writes the CSVs and the
        /// error summary, zips the folder and deletes it. Returns true on success; any exception is
        /// recorded and rethrown.
        /// </summary>
        public bool DoAnalysis()
        {
            try
            {
                // Uses local time with hyphens in place of colons, because colons are not allowed
                // in Windows file names.
                analyzerKey = DateTime.Now.ToString("yyyy-MM-dd'T'HH-mm-ss");
                mainDirectory = "DiscoveryUtility_" + analyzerKey;
                Directory.CreateDirectory(mainDirectory);
                mainFile = mainDirectory + "/DiscoveryUtility.txt";
                // Redirects the static application log into the run folder, so later WriteToLogs
                // calls land inside the zip.
                internalLogFile = mainDirectory + "/Application.log";
                var basicInfoString = sectionSeparator + " DiscoveryUtility Basic details " + sectionSeparator + "\n Source Project Collection:" + sourceCollectionUri +
                                      "\n Source Project Count:" + sourcePrjArray.Count.ToString() + "\n Source Project Info:" + string.Join(", ", sourcePrjArray.ToArray()) +
                                      "\n Analyzing For DataSize?:" + isAnalyzeForDataSize + "\n Analyzing For Configuration Data?:" + isAnalyzeForConfigurationData +
                                      "\n Workitem Option Selected?:" + isWorkItem + "\n Version Control Opstion Selected?:" + isVersionControl +
                                      "\n Including GitCommit Information?:" + includeCommitInformation;
                WriteToFile(mainFile, basicInfoString);
                if (targetTeamProjectCollection != null)
                {
                    WriteToFile(mainFile, "\n Target project collection:" + targetCollectionUri + "\n Destination projects:" + string.Join(", ", targetPrjArray.ToArray()));
                }
                WriteToFile(mainFile, "\n Common projects:" + string.Join(", ", commonProjects.ToArray()));


                List<string> subDirectories;

                // Only data size gives the work item and version control folders, and only
                // configuration gives the user, template and fields folders. Both flags, or
                // neither, gives all five. These choices follow the same flags that StartAnalysis
                // uses to start the workers writing into each folder.
                if (isAnalyzeForDataSize && !isAnalyzeForConfigurationData)
                {
                    subDirectories = new List<string>() { WORKITEM_DETAIL, VERSION_CONTROL };
                }
                else if (!isAnalyzeForDataSize && isAnalyzeForConfigurationData)
                {
                    subDirectories = new List<string>() { USER_DETAIL, PROJECT_TEMPLATE, FIELDS_DETAIL };
                }
                else
                {
                    subDirectories = new List<string>() { PROJECT_TEMPLATE, USER_DETAIL, WORKITEM_DETAIL, VERSION_CONTROL, FIELDS_DETAIL };
                }

                // Folders must exist before any worker writes, because FileInfo.AppendText creates
                // a missing file but not a missing directory and throws
                // DirectoryNotFoundException.
                Parallel.ForEach(subDirectories, directory =>
                {
                    Directory.CreateDirectory(mainDirectory + "/" + directory);
                });

                WriteToLogs("\n Start Analysis at " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"));
                // StartAnalysis runs as a task on the limited factory and itself waits for every
                // top-level task it starts, so the Wait below returns only after all analysis work
                // has finished.
                Task parentTask = factory.StartNew(() => StartAnalysis());

                parentTask.Wait();

                // subtaskCount only feeds the log message. It adds two per enabled data size
                // option, so work items plus version control give 4.
                int subtaskCount = 0;
                if (isAnalyzeForDataSize)
                {
                    if (isWorkItem) subtaskCount += 2;
                    if (isVersionControl) subtaskCount += 2;
                }
                WriteToLogs("\n Creating CSV's Started " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + " Count:" + subtaskCount);
                WriteToLogs("\n Creating CSV's Started " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"));
                // Runs only after parentTask has finished, so the result dictionaries are complete
                // when the CSVs are built.
                generateCSVs(mainDirectory + "/WorkItem Overview.csv", mainDirectory + "/TFVC Version Control Overview.csv", mainDirectory + "/Distribution.csv", mainDirectory + "/Git Version Control Overview.csv");
                WriteToLogs("\n Creating CSV's Completed " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"));

                // The error summary goes into the application log after all work has finished, so
                // it holds every message any stage added.
                WriteToFile(internalLogFile, "\n " + errorMessages.Count.ToString() + " exceptions have been generated::\n" + String.Join("\n", errorMessages.ToArray()));

                WriteToLogs("\n Complete Analysis at " + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss"));

                // Passing true keeps the run folder as the top entry inside the zip. The folder is
                // deleted only after the zip is written; if zipping throws, the folder stays and
                // the exception goes to the catch.
                ZipFile.CreateFromDirectory(mainDirectory, mainDirectory + ".zip", CompressionLevel.Optimal, true);
                Directory.Delete(mainDirectory, true);

                return true;
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at doAnalysis: " + ex.StackTrace + "\n Because of: " + ex.Message);
                throw ex;

            }
        }
        /// <summary>
        /// Writes the overview CSVs from the result dictionaries. Each file gets two header rows: a
        /// description row, then a column-name row. Work item data feeds the WorkItem Overview and
        /// Distribution files, and version control data feeds the TFVC and Git overview files. Rows
        /// follow dictionary enumeration order, not project order. Every line goes through
        /// WriteToFile and so is Base64-encoded.
        /// </summary>
        private void generateCSVs(string workItemOverviewFile, string tfvcVersionControlOverviewFile, string distributionFile, string gitVersionControlOverviewFile)
        {
            if (isWorkItem && isAnalyzeForDataSize)
            {
                string header = ",,Total Number of WorkItems[Across all work item types],Total Number of Revisions across Total number of workitems,Total Number of Test Entities[Across all Test entity types],Total Number of Revisions across Total number of Test entities";
                WriteToFile(workItemOverviewFile, header);

                header = "Collection Name,Project Name,# WIT,# WIT Revisions,# Test Entities,# Test Revisions,Analysis Status";
                WriteToFile(workItemOverviewFile, header);

                header = ",,,,Total Number of entities,Total Number of Revisions for Total number of entities";
                WriteToFile(distributionFile, header);

                header = "Collection Name,Project Name,Work Item Type Name,Work Item Type Category,# WIT,# WIT Revisions (Approx),Start Date,Analysis Status";
                WriteToFile(distributionFile, header);

                foreach (KeyValuePair<string, ProjectData> entry in workItemDataForPrint)
                {
                    ProjectData data = entry.Value;
                    // Writes one row per project. Example: 120 work items with 900 revisions, 30
                    // test entities with 60 revisions and no entity errors give
                    // "<collection>,Alpha,120,900,30,60,Completed Successfully".
                    string content = string.Format("{0},{1},{2},{3},{4},{5},{6}", data.CollectionName, data.ProjectName, data.TotalWorkItems, data.TotalRevisions, data.TotalTestEntities, data.TotalTestRevisions, getAnalysisStatusMessage(data.IsWorkItemAnalysisSuccessfull));

                    WriteToFile(workItemOverviewFile, content);
                    if (data.EntityDetails != null && data.EntityDetails.Count > 0)
                    {
                        foreach (EntityDetail entity in data.EntityDetails)
                        {
                            // Writes one Distribution row per entity type. An entity with an error
                            // string is marked Completed With Errors, while the other entities of
                            // the same project can still show success.
                            content = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}", data.CollectionName, data.ProjectName, entity.entityName, entity.entityCategory, entity.entityCount, entity.entityRevisionCount, entity.startDate.ToString("MM-dd-yyyy"), getAnalysisStatusMessage(string.IsNullOrEmpty(entity.error)));
                            WriteToFile(distributionFile, content);
                        }
                    }
                }
            }
            if (isVersionControl && isAnalyzeForDataSize)
            {
                string header = ",,Repo Size [Version Control],Total Number of folders [Inside Repo],Total Number of files [Inside Repo],Total Number of ChangeSets,Total Number of Labels";
                WriteToFile(tfvcVersionControlOverviewFile, header);

                header = "Collection Name,Project Path,Repo Size,Folders,Files,ChangeSets,Labels,Analysis Status";
                WriteToFile(tfvcVersionControlOverviewFile, header);

                // Without commit information, the commit column is left blank in both the headers
                // and the rows, so Analysis Status stays in the seventh column in both layouts.
                if (includeCommitInformation)
                {
                    header = ",,,Total Number of folders [Inside Repo],Total Number of files [Inside Repo],Total Number of Commits";
                    WriteToFile(gitVersionControlOverviewFile, header);

                    header = "Collection Name,Project Name,Repo Name,Folders,Files,Commits,Analysis Status";
                    WriteToFile(gitVersionControlOverviewFile, header);
                }
                else
                {
                    header = ",,,Total Number of folders [Inside Repo],Total Number of files [Inside Repo]";
                    WriteToFile(gitVersionControlOverviewFile, header);

                    header = "Collection Name,Project Name,Repo Name,Folders,Files,,Analysis Status";
                    WriteToFile(gitVersionControlOverviewFile, header);
                }

                // TFVC rows are keyed by project path, so each folder-specific path gets its own
                // row.
                foreach (KeyValuePair<string, ProjectData> entry in tfvcVersionControlDataForPrint)
                {
                    ProjectData data = entry.Value;
                    string content = string.Format("{0},{1},{2},{3},{4},{5},{6},{7}", data.CollectionName, data.ProjectName, data.RepoSize, data.TotalFolders, data.TotalFiles, data.TotalChangeSets, data.TotalLabels, getAnalysisStatusMessage(data.IsTfvcAnalysisSuccessfull));

                    WriteToFile(tfvcVersionControlOverviewFile, content);
                }

                foreach (KeyValuePair<string, ProjectData> entry in gitVersionControlDataForPrint)
                {
                    ProjectData data = entry.Value;
                    if (data.GitRepoDetails != null && data.GitRepoDetails.Count > 0)
                    {
                        foreach (GitRepoDetail gitRepoDetail in data.GitRepoDetails)
                        {
                            // A repository whose structure walk failed reports -1 for both counts
                            // and is marked with errors. Example: Folders -1 and Files -1 give
                            // errors; Folders 3 and Files 10 give success only when the project's
                            // Git analysis also succeeded.
                            string analysisStatus = getAnalysisStatusMessage((gitRepoDetail.Folders != -1 || gitRepoDetail.Files != -1) && data.IsGitAnalysisSuccessfull);
                            string content = string.Format("{0},{1},{2},{3},{4},{5},{6}", data.CollectionName, data.ProjectName, gitRepoDetail.RepoName, gitRepoDetail.Folders, gitRepoDetail.Files, includeCommitInformation? gitRepoDetail.Commits.ToString(): "", analysisStatus);

                            WriteToFile(gitVersionControlOverviewFile, content);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps a success flag to the status text used in every CSV status column.
        /// </summary>
        public static string getAnalysisStatusMessage(bool isAnalysisSuccessful)
        {
            return isAnalysisSuccessful ? COMPLETED_SUCCESSFULLY : COMPLETED_WITH_ERRORS;
        }

        /// <summary>
        /// Starts each enabled analysis as its own task on the limited factory and waits for all of
        /// them. Plugin details run inline first, and only with a RestClient. Each started task
        /// gets a continuation that logs completion. WaitAll waits on these continuations, which
        /// run only after their task and its attached child tasks have finished.
        /// </summary>
        private void StartAnalysis()
        {
            try
            {
                List<Task> tasks = new List<Task>();
                if (isAnalyzeForConfigurationData)
                {
                    // Reading SourceApiClient here creates the source client, so later code that
                    // tests _sourceApiClient directly finds it set.
                    if (SourceApiClient is RestClient)
                    {
                        GetPluginDetails();
                    }
                    else
                    {
                        WriteToLogs("\n Skipped Analysis for Plugin Details because input TFS version < 2018, for collection:" + sourceTeamProjectCollection.Name);
                    }
                    tasks.Add(factory.StartNew(() => GetTemplateInfo()).ContinueWith(task => WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of all project templates completed")));
                    tasks.Add(factory.StartNew(() => GetFieldsData()).ContinueWith(task => WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of all workitem fields completed")));
                    tasks.Add(factory.StartNew(() => GetUserInfo()).ContinueWith(task => WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of user info completed")));
                }
                if (isAnalyzeForDataSize)
                {
                    if (isWorkItem)
                    {
                        tasks.Add(factory.StartNew(() => GetWorkItemData()).ContinueWith(task => WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of workitem completed")));
                    }
                    if (isVersionControl)
                    {
                        tasks.Add(factory.StartNew(() => GetVersionControlData()).ContinueWith(task => WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of version control data completed")));
                    }

                }
                // The list holds continuations, which run whether their task succeeded or failed,
                // so WaitAll does not surface a stage's exception. Each stage records its own
                // errors in errorMessages instead.
                Task.WaitAll(tasks.ToArray());
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at startAnalysis:" + ex.StackTrace + "\n Because of:" + ex.Message);
                throw ex;
            }

        }
        /// <summary>
        /// Starts one attached task per source project and returns at once. The task running this
        /// method completes only after those children finish, and StartAnalysis waits on that.
        /// </summary>
        private void GetTemplateInfo()
        {
            try
            {
                WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of all project templates started");
                for (int i = 0; i < sourcePrjArray.Count; i++)
                {
                    // Copying i into j gives each lambda its own index. A lambda that captured i
                    // would read the loop variable's later value, possibly sourcePrjArray.Count.
                    int j = i;
                    factory.StartNew(() => GetProjectTemplateInfo(sourcePrjArray[j]), TaskCreationOptions.AttachedToParent);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetTemplateInfo:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                return;
            }
        }

        /// <summary>
        /// Writes the source template name. For projects in commonProjects, it also writes the
        /// target template and whether the two names are equal. When a target exists but lacks the
        /// project, a not-present note is written instead; with no target, only the source part is
        /// written. Errors go to the bag and into the project's file.
        /// </summary>
        private void GetProjectTemplateInfo(string projectName)
        {
            string fileName = GetFileName(PROJECT_TEMPLATE, projectName);
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    WriteToFile(fileName, GetCollectionInfoString(sourceTeamProjectCollection.Name, projectName, isSource: true));
                    string srcProjectTemplate = SourceApiClient.GetProjectTemplateName(projectName);
                    WriteToFile(fileName, "  Project Template Name: " + srcProjectTemplate);

                    // The target is queried only for projects named on both sides. commonProjects
                    // is empty when there is no target, so TargetApiClient is never read in that
                    // case.
                    if (commonProjects.Contains(projectName))
                    {
                        WriteToFile(fileName, "\n ** Same Project is Selected in Target");
                        string targetProjectTemplate = TargetApiClient.GetProjectTemplateName(projectName);
                        WriteToFile(fileName, GetCollectionInfoString(targetTeamProjectCollection.Name, projectName, isSource: false));
                        WriteToFile(fileName, "  Project Template Name: " + targetProjectTemplate);

                        // String.Equals is an exact, case-sensitive comparison, so templates that
                        // differ only in case are reported as not the same.
                        if (srcProjectTemplate.Equals(targetProjectTemplate))
                        {
                            WriteToFile(fileName, "\n \n *** Source Project Template and Target Project Template are Same ***");
                        }
                        else
                        {
                            WriteToFile(fileName, "\n \n *** Source Project Template and Target Project Template are not Same ***");
                        }
                    }
                    else if (targetTeamProjectCollection != null)
                    {
                        string targetCollectionInfo = "\nTarget:\n  Instance: " + targetTeamProjectCollection.Name;
                        WriteToFile(fileName, targetCollectionInfo);
                        WriteToFile(fileName, "\n  Project with name \"" + projectName + "\" is not present in target collection.");
                    }
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at getProjectTemplateInfo with project:" + projectName);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at getProjectTemplateInfo with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                WriteToFile(fileName, PROJECT_EXCEPTION_MESSAGE + "Because of:" + getErrorMessage(ex));
            }
        }

        /// <summary>
        /// Starts one attached GetUserMisMatch task per source project, in the same way as
        /// GetTemplateInfo.
        /// </summary>
        private void GetUserInfo()
        {
            try
            {
                WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of user info started");
                for (int i = 0; i < sourcePrjArray.Count; i++)
                {
                    int j = i;
                    factory.StartNew(() => GetUserMisMatch(sourcePrjArray[j]), TaskCreationOptions.AttachedToParent);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetUserInfo:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                return;
            }
        }

        /// <summary>
        /// Example: folder UserDetails and project Alpha give mainDirectory followed by
        /// "/UserDetails/Alpha.txt". Project names are used as file names unchanged.
        /// </summary>
        private string GetFileName(string folderName, string projectName)
        {
            return mainDirectory + "/" + folderName + "/" + projectName + ".txt";
        }

        /// <summary>
        /// Sends the message to Logger at DEBUG level and appends it to a file. The decryption log
        /// is written as plain text. The application log is Base64-encoded like the other outputs
        /// inside the zip, which DecryptFileData decodes.
        /// </summary>
        public static void WriteToLogs(string msg, bool isDecryption = false)
        {
            Logger.WriteToLog(ELogLevel.DEBUG, msg);
            if (isDecryption)
            {
                WriteToFile(decryptionLogFile, msg, false);
            }
            else
            {
                WriteToFile(internalLogFile, msg);
            }
        }

        /// <summary>
        /// Appends Data as one line. With toEncrypt true, the text is UTF-8 encoded and then turned
        /// into Base64, so a message with embedded newlines still becomes a single line that
        /// DecryptFileData can decode line by line. Example: "Hi" becomes "SGk=". The file is
        /// opened, appended to and closed inside the lock on every call, so concurrent writers to
        /// any file take turns.
        /// </summary>
        private static void WriteToFile(string FileName, string Data, bool toEncrypt = true)
        {
            string encryptedData = Data;
            if (toEncrypt)
            {
                byte[] encDataByte = Encoding.UTF8.GetBytes(Data);
                encryptedData = Convert.ToBase64String(encDataByte);
            }
            lock (fileWriteLock)
            {
                using (StreamWriter fileToWrite = new FileInfo(FileName).AppendText())
                {
                    fileToWrite.WriteLine(encryptedData);
                }
            }
        }

        /// <summary>
        /// Compares user lists for one project. Source users are always counted. For a project
        /// named on both sides, target users are also fetched and matched, and any mismatches and
        /// matches are written. Errors this method catches, and anything GetUserList puts into
        /// logs, are appended to the project's file after the try, with a warning that counts may
        /// be wrong.
        /// </summary>
        private void GetUserMisMatch(string projectName)
        {
            string fileName = GetFileName(USER_DETAIL, projectName);
            List<string> logs = new List<string>();

            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    WriteToFile(fileName, GetCollectionInfoString(sourceTeamProjectCollection.Name, projectName, isSource: true));

                    var sourceUniqueNames = SourceSoapClient.GetUserList(projectName, ref sourceUniqueNameToEmailMap, logs);
                    WriteToFile(fileName, "  UserCount: " + sourceUniqueNames.Count);

                    if (commonProjects.Contains(projectName))
                    {
                        WriteToFile(fileName, "\n ** Same Project is Selected in Target");
                        WriteToFile(fileName, GetCollectionInfoString(targetTeamProjectCollection.Name, projectName, isSource: false));

                        var targetUniqueNames = TargetSoapClient.GetUserList(projectName, ref targetUniqueNameToEmailMap, logs);
                        WriteToFile(fileName, "  UserCount: " + targetUniqueNames.Count);

                        List<string> userNotExistInTarget;
                        List<string> userNotExistInSource;
                        List<string> matchedUsers;
                        // When both sides are the same kind, unique names are compared directly
                        // with set operations. When one side is TFS and the other Azure DevOps,
                        // FindUserMatches pairs users through e-mail addresses.
                        if (isSourceADO == isTargetADO)
                        {
                            userNotExistInTarget = sourceUniqueNames.Except(targetUniqueNames).ToList();
                            userNotExistInSource = targetUniqueNames.Except(sourceUniqueNames).ToList();
                            matchedUsers = sourceUniqueNames.Intersect(targetUniqueNames).ToList();
                        }
                        else
                        {
                            (matchedUsers, userNotExistInTarget, userNotExistInSource) = FindUserMatches(sourceUniqueNames, targetUniqueNames);
                        }

                        // The mismatch section is written only when at least one side has
                        // unmatched users.
                        if (userNotExistInTarget.Any() || userNotExistInSource.Any())
                        {
                            WriteToFile(fileName,
                            "\n ## MisMatch Details ##\n" +
                            "User not present in target project: " + string.Join(",", userNotExistInTarget) +
                            "\n" +
                            "User not present in source project: " + string.Join(", ", userNotExistInSource)
                            );
                        }

                        if (matchedUsers.Any())
                        {
                            WriteToFile(fileName,
                                  "\n ## Matching User Details ##\n" +
                                  "Matching Users: " + matchedUsers.Count + "\n" +
                                  string.Join("\n", matchedUsers)
                            );
                        }

                    }
                    else if (targetTeamProjectCollection != null)
                    {
                        string targetCollectionInfo = "\nTarget:\n  Instance: " + targetTeamProjectCollection.Name;
                        WriteToFile(fileName, targetCollectionInfo);
                        WriteToFile(fileName, "\n  Project with name \"" + projectName + "\" is not present in target collection.");
                    }
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetUserMisMatch with project:" + projectName);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at getUserMisMatch with project:" + projectName + "\nTrace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                logs.Add(errorMessage);
            }
            // Runs after both the try and the catch, so messages GetUserList put into logs are
            // written even when no exception reached this method.
            if (logs.Count > 0)
            {
                WriteToFile(fileName, PROJECT_EXCEPTION_MESSAGE + "\nExceptions occured while analysis, user count might be incorrect, below are the exceptions: \n" + String.Join("\n\n" + sectionSeparator + "\n", logs));
            }
        }

        /// <summary>
        /// Pairs source and target users when one side is TFS and the other Azure DevOps. An Azure
        /// DevOps unique name is used as the e-mail itself, and a TFS unique name is looked up in
        /// its e-mail map. Each match is removed from targetUniqueNames, which changes the caller's
        /// set. As a result, a target user pairs with at most one source user, and the names left
        /// afterwards are the target users missing in the source.
        /// </summary>
        public (List<string> matchedUsers, List<string> userNotExistInTarget, List<string> userNotExistInSource) FindUserMatches(HashSet<string> sourceUniqueNames, HashSet<string> targetUniqueNames)
        {
            List<string> userNotExistInTarget = new List<string>();
            List<string> userNotExistInSource = new List<string>();
            List<string> matchedUsers = new List<string>();
            string matchingTargetUniqueName;
            foreach (string sourceUniqueName in sourceUniqueNames)
            {
                // A TFS source name missing from sourceUniqueNameToEmailMap makes the indexer
                // throw KeyNotFoundException. That ends the whole comparison for this project in
                // GetUserMisMatch's catch.
                string sourceEmail = isSourceADO ? sourceUniqueName : sourceUniqueNameToEmailMap[sourceUniqueName];
                // An Azure DevOps target compares names to the e-mail while ignoring case. A TFS
                // target compares its mapped e-mail exactly with ==. Example: two addresses that
                // differ only in case match an Azure DevOps target but not a TFS target.
                matchingTargetUniqueName = isTargetADO ?
                    targetUniqueNames.FirstOrDefault(name => string.Equals(name, sourceEmail, StringComparison.OrdinalIgnoreCase)) :
                    targetUniqueNames.FirstOrDefault(name => targetUniqueNameToEmailMap[name] == sourceEmail);
                if (matchingTargetUniqueName != null)
                {
                    matchedUsers.Add(sourceUniqueName + " --> " + matchingTargetUniqueName);
                    // The removal happens after FirstOrDefault has finished enumerating, and the
                    // loop enumerates sourceUniqueNames rather than this set, so no running
                    // enumeration is disturbed.
                    targetUniqueNames.Remove(matchingTargetUniqueName);
                }
                else
                {
                    AddUnmatchedUniqueNameToList(userNotExistInTarget, sourceUniqueName, isSourceADO, isSource: true);
                }
            }
            foreach (string unMatchedTargetName in targetUniqueNames)
            {
                AddUnmatchedUniqueNameToList(userNotExistInSource, unMatchedTargetName, isTargetADO, isSource: false);
            }
            return (matchedUsers, userNotExistInTarget, userNotExistInSource);
        }

        /// <summary>
        /// Azure DevOps names are listed as they are. TFS names are listed with their e-mail as
        /// "{uniqueName, email}", read from the source or target map chosen by isSource.
        /// </summary>
        private void AddUnmatchedUniqueNameToList(List<string> unmatchedList, string uniqueName, bool isEmailBased, bool isSource)
        {
            if (isEmailBased)
            {
                unmatchedList.Add(uniqueName);
            }
            else
            {
                string email;
                if (isSource) email = sourceUniqueNameToEmailMap[uniqueName];
                else email = targetUniqueNameToEmailMap[uniqueName];
                unmatchedList.Add("{" + uniqueName + ", " + email + "}");
            }

        }
        /// <summary>
        /// Sets isAboveUpdate3 from the first source project's work item types, then starts one
        /// attached GetWorkItemDetails task per project. With an empty project list, the [0] index
        /// throws and the catch only records it.
        /// </summary>
        public void GetWorkItemData()
        {
            try
            {
                WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of workitem started");
                // Only the first project's types are checked, and the result applies to every
                // project.
                List<string> workItemTypeNames = SourceApiClient.GetWorkItemTypeNames(sourcePrjArray[0]);
                if (workItemTypeNames.Contains(TFSConstants.TESTPLAN) && workItemTypeNames.Contains(TFSConstants.TESTSUITE))
                {
                    isAboveUpdate3 = true;
                }
                // Only logs the skip. GetWorkItemDataForProject makes the SOAP or REST choice
                // again for each project.
                if (_sourceApiClient is SoapClient)
                {
                    WriteToLogs("\n Skipped Analysis for Pipelines, Git Pull Requests, Dashboard and Widgets and Query because input TFS version < 2018, for collection:" + sourceTeamProjectCollection.Name);
                }
                for (int i = 0; i < sourcePrjArray.Count; i++)
                {
                    int j = i;
                    factory.StartNew(() => GetWorkItemDetails(sourcePrjArray[j]), TaskCreationOptions.AttachedToParent);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at getWorkItemData:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                return;
            }
        }

        /// <summary>
        /// Starts one attached GenerateFieldDetailsData task per source project.
        /// </summary>
        public void GetFieldsData()
        {

            try
            {
                WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of workitem fields started");
                for (int i = 0; i < sourcePrjArray.Count; i++)
                {
                    int j = i;
                    factory.StartNew(() => GenerateFieldDetailsData(sourcePrjArray[j]), TaskCreationOptions.AttachedToParent);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetFieldsData:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                return;
            }
        }

        /// <summary>
        /// Writes the source header for the project, reads its work item type names and hands off
        /// to GetWorkItemDataForProject. That method rethrows its failures, so they are written
        /// into this project's file here.
        /// </summary>
        private void GetWorkItemDetails(string srcProject)
        {
            string fileName = GetFileName(WORKITEM_DETAIL, srcProject);

            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    WriteToFile(fileName, GetCollectionInfoString(sourceTeamProjectCollection.Name, srcProject, isSource: true));
                    List<string> workItemTypeNames = SourceApiClient.GetWorkItemTypeNames(srcProject);

                    GetWorkItemDataForProject(fileName, workItemTypeNames, srcProject);
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetWorkItemDetails with project:" + srcProject);
                }
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at getWorkItemDetails with project:" + srcProject + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                WriteToFile(fileName, internalMessage);
            }
        }
        /// <summary>
        /// Creates a folder per project and one CSV per work item type that lists each field with a
        /// running number. A failure for one type is recorded and the loop moves on to the next
        /// type. A failure before the loop, such as reading the type names, ends the project.
        /// FieldAnalysisError.txt is written only when there were errors.
        /// </summary>
        private void GenerateFieldDetailsData(string projectName)
        {
            string fieldDirectory = mainDirectory + "/" + FIELDS_DETAIL + "/" + projectName;
            // The folder is created before the try, so a failure here is outside the error
            // handling below.
            Directory.CreateDirectory(fieldDirectory);
            string fileName = fieldDirectory + "/FieldAnalysisError.txt";
            List<string> logs = new List<string>();

            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    List<string> workItemTypeNames = SourceApiClient.GetWorkItemTypeNames(projectName);
                    foreach (string workItemTypeName in workItemTypeNames)
                    {
                        string filename = fieldDirectory + "/" + workItemTypeName + ".csv";
                        string content = "Sr. Number,Field Definition Name,Field Type,Lookup Values";
                        WriteToFile(filename, content);

                        try
                        {
                            List<FieldDefinitionDetail> fieldDefinitionDetails = SourceApiClient.GetFieldsDetail(workItemTypeName, projectName);
                            int srNo = 0;
                            foreach (FieldDefinitionDetail fieldDefinitionDetail in fieldDefinitionDetails)
                            {
                                string lookupValues = "";
                                // Only fields of type LookUp with a value list get values. The
                                // values are joined with ", " and wrapped in quotes in the row so
                                // the commas stay inside one CSV cell. Example: values Low and
                                // High give "Low, High".
                                if (fieldDefinitionDetail.FieldType == "LookUp" && fieldDefinitionDetail.ValueList != null)
                                {
                                    lookupValues = String.Join(", ", fieldDefinitionDetail.ValueList);
                                }
                                content = string.Format("{0},{1},{2},{3}", ++srNo, fieldDefinitionDetail.FieldName, fieldDefinitionDetail.FieldType, "\"" + lookupValues + "\"");
                                WriteToFile(filename, content);
                            }
                        }
                        catch (Exception ex)
                        {
                            string errorMessage = "\n Exception at GenerateFieldDetailsData with project:" + projectName + ", Work Item type: " + workItemTypeName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                            errorMessages.Add(errorMessage);
                            logs.Add(errorMessage);
                        }
                    }
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GenerateFieldDetailsData with project:" + projectName);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at GenerateFieldDetailsData with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                logs.Add(errorMessage);
            }

            if (logs.Count > 0)
            {
                WriteToFile(fileName, logs.Count + " exceptions occurred while analysis of fields for project " + projectName + "\n" + String.Join("\n\n" + sectionSeparator + "\n", logs));
            }
        }

        /// <summary>
        /// Starts one task per work item type plus tasks for test runs and results and, depending
        /// on the client, test suites or pipelines, pull requests, dashboards and queries. All of
        /// them write into one shared ConcurrentDictionary keyed by entity name. These sub-tasks
        /// are not attached; this method waits for them itself before printing, so the file and the
        /// project's row are written only once all counts are in.
        /// </summary>
        private void GetWorkItemDataForProject(string Filename, List<string> workItemTypeNames, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    ConcurrentDictionary<string, EntityDetail> entityDetails = new ConcurrentDictionary<string, EntityDetail>();
                    List<Task> subTasks = new List<Task>();
                    foreach (string workItemTypeName in workItemTypeNames)
                    {
                        // Each foreach iteration has its own workItemTypeName variable, so every
                        // lambda captures a different type name.
                        subTasks.Add(factory.StartNew(() => GetRevisionDetails(projectName, entityDetails, workItemTypeName)));
                    }
                    subTasks.Add(factory.StartNew(() => GetTestRunEntities(entityDetails, projectName)));
                    subTasks.Add(factory.StartNew(() => GetTestResultEntities(entityDetails, projectName, selectedStartDate)));
                    // SOAP clients add the test suite count. REST clients add pipelines, pull
                    // requests, dashboards, widgets and queries, whose getters cast the source
                    // client to RestClient.
                    if (_sourceApiClient is SoapClient)
                    {
                        subTasks.Add(factory.StartNew(() => GetTestSuiteEntities(entityDetails, projectName)));
                    }
                    if (_sourceApiClient is RestClient)
                    {
                        subTasks.Add(factory.StartNew(() => GetPipelineEntities(entityDetails, projectName)));
                        subTasks.Add(factory.StartNew(() => GetGitPullRequestEntities(entityDetails, projectName)));
                        subTasks.Add(factory.StartNew(() => GetDashboardAndWidgetEntities(entityDetails, projectName)));
                        subTasks.Add(factory.StartNew(() => GetQueryEntities(entityDetails, projectName)));
                    }
                    // Each sub-task catches its own exceptions and records them on its entity, so
                    // the project goes on to printing with whatever counts were gathered.
                    Task.WaitAll(subTasks.ToArray());
                    PrintWorkItemDetailsToFile(Filename, entityDetails, projectName);
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetWorkItemAndFieldsDetails with project:" + projectName);
                }

            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetWorkItemAndFieldsDetails with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                // Rethrows with the stack intact so GetWorkItemDetails writes the message into the
                // project's file.
                throw;
            }
        }

        /// <summary>
        /// Writes a line per entity, sums the counts into work item and test totals, and stores
        /// them on the project's ProjectData. The project is marked successful only when no entity
        /// carries an error.
        /// </summary>
        private void PrintWorkItemDetailsToFile(string Filename, ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                WriteToFile(Filename, "\n \n " + sectionSeparator + "Work Items Details" + sectionSeparator + "\n");
                WriteToFile(Filename, "\n  Total WorkItem type Count:" + entityDetails.Count + "\n");

                int totalWorkItems = 0;
                int totalWorkItemsRevision = 0;
                int totalTestEntities = 0;
                int totalTestEntitiesRevision = 0;
                EntityDetail entity = null;
                List<string> logs = new List<string>();
                foreach (var entry in entityDetails)
                {
                    entity = entry.Value;
                    WriteToFile(Filename, "WorkItem Name:" + entity.entityName + ", Count:" + entity.entityCount + ", Revision Count:" + entity.entityRevisionCount + ", Start Date:" + entity.startDate);

                    // Example: Bug 40/200, Task 60/300 and Test Run 10/10 give 100 work items with
                    // 500 revisions and 10 test entities with 10 revisions. Pipelines, pull
                    // requests, dashboards, widgets and queries count as work items here, because
                    // only the four test names are split out.
                    if (entity.entityName.Equals(TEST_SUITE) || entity.entityName.Equals(TEST_RUN) || entity.entityName.Equals(TEST_PLAN) || entity.entityName.Equals(TEST_RESULT))
                    {
                        totalTestEntities += entity.entityCount;
                        totalTestEntitiesRevision += entity.entityRevisionCount;
                    }
                    else
                    {
                        totalWorkItems += entity.entityCount;
                        totalWorkItemsRevision += entity.entityRevisionCount;
                    }

                    if (!String.IsNullOrEmpty(entity.error))
                    {
                        logs.Add(entity.error);
                    }
                }
                string key = getDataToPrintKey(projectName, sourceTeamProjectCollection.ToString());
                if (!workItemDataForPrint.TryGetValue(key, out ProjectData data))
                {
                    data = new ProjectData(sourceTeamProjectCollection.ToString(), projectName);
                }
                data.updateWorkItemData(totalWorkItems, totalWorkItemsRevision, totalTestEntities, totalTestEntitiesRevision, entityDetails.Values.ToList(), logs.Count == 0);
                workItemDataForPrint[key] = data;
                WriteToFile(Filename, "\n Total WorkItem Count::" + totalWorkItems + "\n Total Revision Count::" + totalWorkItemsRevision);
                WriteToFile(Filename, "\n ### Test Entities Details ###" + "\n Total TestEntities Count::" + totalTestEntities + "\n Total Test Entities Revision Count::" + totalTestEntitiesRevision);
                if (logs.Count > 0)
                {
                    WriteToFile(Filename, PROJECT_EXCEPTION_MESSAGE + "\n Exceptions occured while analysis, this might have affected the count calculated, check the exceptions below:\n" + String.Join("\n\n" + sectionSeparator + "\n", logs));
                }

            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at PrintWorkItemDetailsToFile with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Builds the key shared by the three result dictionaries. Example: collection string Coll
        /// and project Alpha give "Coll::Alpha". TFVC code passes a path such as "$/Alpha/Src" as
        /// the project part.
        /// </summary>
        string getDataToPrintKey(string projectName, string collectionName)
        {
            return collectionName + "::" + projectName;
        }

        /// <summary>
        /// Counts work items of one type whose AuthorizedDate falls after selectedStartDate and up
        /// to now, and sums their Rev values for the revision count. A null or empty result stores
        /// 0 and 0. A failure is recorded on the entity through addErrorToEntityDetails.
        /// </summary>
        private void GetRevisionDetails(string projectName, ConcurrentDictionary<string, EntityDetail> entityDetails, string workItemTypeName)
        {
            try
            {
                int workItemCount = 0, revisionCount = 0;
                List<WorkItemDetail> workItemList = Util.callFunctionWithRetryConnectionError<List<WorkItemDetail>>(
                    () => GetWorkItemCountRecursively(projectName, workItemTypeName, selectedStartDate, DateTime.UtcNow)
                );
                if (workItemList != null && workItemList.Count > 0)
                {
                    workItemCount = workItemList.Count;
                    // Example: three items with Rev 1, 4 and 5 give 3 items and 10 revisions.
                    revisionCount = workItemList.Sum(wi => wi.Rev);
                }
                entityDetails.TryAdd(workItemTypeName, new EntityDetail(workItemTypeName, workItemCount, revisionCount, selectedStartDate));
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetRevisionDetails with project:" + projectName + ", entity type: " + workItemTypeName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                addErrorToEntityDetails(workItemTypeName, internalMessage, entityDetails);
            }
        }

        /// <summary>
        /// If the entity is missing, a zero-count entry holding the error is added. If it exists,
        /// the error is set on that same object; TryAdd then returns false, and the dictionary
        /// already holds the updated object.
        /// </summary>
        private static void addErrorToEntityDetails(string workItemTypeName, string error, ConcurrentDictionary<string, EntityDetail> entityDetails)
        {
            EntityDetail entity = null;
            if (!entityDetails.TryGetValue(workItemTypeName, out entity))
            {
                entity = new EntityDetail(workItemTypeName, 0, 0, error);
            }
            else
            {
                entity.error = error;
            }
            entityDetails.TryAdd(workItemTypeName, entity);
        }

        /// <summary>
        /// Builds a WIQL query for one project and type over the range (startTime, endTime],
        /// doubling single quotes so the names stay inside their literals. When the server refuses
        /// with VS402337, the range is halved and this method fetches each half, recursing until
        /// every piece succeeds. Any other error is wrapped and rethrown.
        /// </summary>
        private List<WorkItemDetail> GetWorkItemCountRecursively(string projectName, string workItemType, DateTime startTime, DateTime endTime)
        {
            string fromDate = startTime.ToString(FORMATTED_DATE_TIME);
            string toDate = endTime.ToString(FORMATTED_DATE_TIME);
            string query = "SELECT [System.Id] FROM WorkItems WHERE [System.TeamProject] ='"
                            + projectName.Replace("'", "''") + "' And  [System.WorkItemType] IN ('" + workItemType.Replace("'", "''") + "')" +
                            " And [System.AuthorizedDate] > '" + fromDate +
                            "' And [System.AuthorizedDate] <= '" + toDate + "'" +
                            " ORDER BY [System.WorkItemType], [System.Id]";
            try
            {
                return SourceApiClient.GetWorkItems(query);
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains(API_LIMIT_EXCEEDED_ERROR_CODE))
                {
                    TimeSpan diff = endTime.Subtract(startTime);
                    // Example: 0:00 to 8:00 gives a middle of 4:00. The halves (0:00, 4:00] and
                    // (4:00, 8:00] meet without overlap, because each query uses > for its start
                    // and <= for its end. The cast keeps whole milliseconds only and drops any
                    // fraction.
                    diff = TimeSpan.FromMilliseconds((long)diff.TotalMilliseconds / 2);
                    DateTime middleTime = startTime.Add(diff);
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Trying to fetch recursively: start Time:" + startTime.ToString() + " Middle Time: " + middleTime.ToString() + " End Time:" + endTime.ToString());
                    List<WorkItemDetail> workItemDetailListFirstHalf = GetWorkItemCountRecursively(projectName, workItemType, startTime, middleTime);
                    List<WorkItemDetail> workItemDetailListFromSecondHalf = GetWorkItemCountRecursively(projectName, workItemType, middleTime, endTime);
                    // A null half is skipped and the other half is returned alone. Two lists are
                    // merged into the first.
                    if (workItemDetailListFirstHalf == null) return workItemDetailListFromSecondHalf;
                    if (workItemDetailListFromSecondHalf == null) return workItemDetailListFirstHalf;
                    workItemDetailListFirstHalf.AddRange(workItemDetailListFromSecondHalf);
                    return workItemDetailListFirstHalf;
                }
                throw new Exception(ex.Message, ex);
            }
        }

        /// <summary>
        /// Optionally writes collection label counts, then prepares the per-project version control
        /// files and flags. It then runs TFVC and Git analysis one after the other inside one
        /// attached task and waits for it. Errors are recorded but not rethrown.
        /// </summary>
        private void GetVersionControlData()
        {
            try
            {
                WriteToLogs("\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Analysis of version control data started");

                if (isAnalyzeForConfigurationData)
                {
                    // The label count is requested with a null path and written to the main file
                    // as the collection figure. The target is queried only when a target
                    // collection exists.
                    int sourceLabelCount = SourceApiClient.GetLabelCount(null, cancellationToken);
                    WriteToFile(mainFile, "Source Collection Label Count::" + sourceLabelCount);
                    if (targetTeamProjectCollection != null)
                    {
                        int targetLabelCount = TargetApiClient.GetLabelCount(null, cancellationToken);
                        WriteToFile(mainFile, "Target Collection Label Count::" + targetLabelCount);
                    }
                }
                // Must finish before the analysis task starts, because it fills
                // versionControlEnabledForProject, which both passes read.
                CreateFilesForVersionControlAnalysis();
                // TFVC runs before Git within the same task.
                Task subTask = factory.StartNew(() => { AnalyzeTFVCData();  AnalyzeGitRepoData(); }, TaskCreationOptions.AttachedToParent);
                subTask.Wait();
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetVersionControlData:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
            }
        }

        /// <summary>
        /// Writes the source header and records TFVC and Git flags for each source project. It then
        /// does the same for each folder-specific path whose project was not already recorded, so
        /// each project gets its header once.
        /// </summary>
        private void CreateFilesForVersionControlAnalysis()
        {
            foreach (string projectName in sourcePrjArray)
            {
                string fileName = GetFileName(VERSION_CONTROL, projectName);
                WriteInitialContentToVCFile(projectName, fileName);
            }
            if(folderSpecificProjectPath.Count > 0)
            {
                foreach(string projectPath in folderSpecificProjectPath)
                {
                    string projectName = GetProjectName(projectPath);
                    string fileName = GetFileName(VERSION_CONTROL, projectName);
                    // Projects already in sourcePrjArray were recorded in the loop above, so only
                    // projects named solely by folder paths are added here.
                    if(!versionControlEnabledForProject.ContainsKey(projectName))
                    {
                        WriteInitialContentToVCFile(projectName, fileName);    
                    }
                }
            }
        }

        /// <summary>
        /// Asks the source client which version control kinds the project has. When it reports
        /// neither, the Git client is asked for repositories, and any repository found marks Git as
        /// enabled. When there is still neither, the project is treated as TFVC. The flags are
        /// stored for the later passes and written into the project's file.
        /// </summary>
        private void WriteInitialContentToVCFile(string projectName, string filename)
        {
            (bool isTfvcEnabled, bool isGitEnabled) = SourceApiClient.CheckVersionControlEnabled(projectName);
            if (!isGitEnabled && !isTfvcEnabled)
            {
                try
                {
                    var gitClient = sourceTeamProjectCollection.GetClient<Microsoft.TeamFoundation.SourceControl.WebApi.GitHttpClient>();
                    // Result blocks until the call finishes. Any failure, wrapped in an
                    // AggregateException, lands in the catch below and leaves Git disabled.
                    var gitRepository = gitClient.GetRepositoriesAsync(projectName, includeCommitInformation).Result;
                    if (gitRepository != null && gitRepository.Count > 0)
                    {
                        isGitEnabled = true;
                    }
                }
                catch (Exception)
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "Project: " + projectName + " is not git enabled project. it is TFVC repository based project.");
                }
            }
            // A project with no kind reported defaults to TFVC, so it still gets a TFVC pass.
            if (!isTfvcEnabled && !isGitEnabled)
            {
                isTfvcEnabled = true;
            }
            versionControlEnabledForProject[projectName] = (isTfvcEnabled, isGitEnabled);
            WriteToFile(filename, "Source: \n Instance: " + sourceTeamProjectCollection.Name + "\n Project Name: " + projectName + "\n IsTfvcEnabled: " + (isTfvcEnabled ? "True" : "False") + "\n isGitEnabled: " + (isGitEnabled ? "True" : "False"));
        }

        /// <summary>
        /// Runs in parallel over source projects only; folder-specific paths get no Git pass.
        /// Git-enabled projects take the REST path or the pre-2018 path, depending on the client
        /// type.
        /// </summary>
        private void AnalyzeGitRepoData()
        {
            Parallel.ForEach(sourcePrjArray, projectName =>
            {
                // versionControlEnabledForProject holds every source project, because
                // CreateFilesForVersionControlAnalysis recorded each one before this pass started.
                string fileName = GetFileName(VERSION_CONTROL, projectName);
                (bool isTfvcEnabled, bool isGitEnabled) = versionControlEnabledForProject[projectName];
                if (isGitEnabled)
                {
                    WriteToFile(fileName, "\n" + sectionSeparator + " Git Data " + sectionSeparator);
                    if (_sourceApiClient is RestClient)
                    {
                        GetGitRepoEntities(projectName, fileName);
                    }
                    else
                    {
                        GetGitRepoEntitiesBelow2018(projectName, fileName);
                    }
                }
                else
                {
                    WriteToLogs("\n Skipped Analysis for Git Repo Data because project " + projectName + " is not git based project");
                }
            });
        }

        /// <summary>
        /// Reads repositories through the collection's GitHttpClient for clients that are not REST.
        /// A repository whose details fail is recorded and left out. A failure while listing
        /// repositories is rethrown to the outer catch, which writes the error to the project's
        /// file and marks the project's Git analysis as failed.
        /// </summary>
        private void GetGitRepoEntitiesBelow2018(string projectName, string fileName)
        {
            string key = getDataToPrintKey(projectName, sourceTeamProjectCollection.ToString());
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    List<GitRepoDetail> gitRepoList = null;
                    try
                    {
                        var gitClient = sourceTeamProjectCollection.GetClient<Microsoft.TeamFoundation.SourceControl.WebApi.GitHttpClient>();
                        var gitRepositories = gitClient.GetRepositoriesAsync(projectName, includeCommitInformation).Result;
                        gitRepoList = new List<GitRepoDetail>();
                        foreach (var repo in gitRepositories)
                        {
                            try
                            {
                                var repoStats = GetRepoDetails(gitClient, repo);
                                gitRepoList.Add(repoStats);
                            }
                            catch (Exception repoEx)
                            {
                                errorMessages.Add($"\n Error getting details for repository {repo.Name} in project {projectName}\n Trace: {repoEx.StackTrace}\n Because of: {getErrorMessage(repoEx)}");
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        errorMessages.Add($"\n Exception at getting git repo details for project:{projectName}\n Because of:{getErrorMessage(ex)}");
                        // gitRepoList may still be null here, and rethrowing skips
                        // WriteGitRepoData below.
                        throw;
                    }
                    WriteGitRepoData(projectName, fileName, key, gitRepoList);
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetGitRepoEntities");
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetGitRepoEntitiesOMM with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                WriteToFile(fileName, PROJECT_EXCEPTION_MESSAGE + "\n Exception occurred while analyzing Git repositories.\nBecause of:" + getErrorMessage(ex));
                if (!gitVersionControlDataForPrint.TryGetValue(key, out ProjectData projectData))
                {
                    projectData = new ProjectData(sourceTeamProjectCollection.ToString(), projectName);
                }
                projectData.IsGitAnalysisSuccessfull = false;
                gitVersionControlDataForPrint[key] = projectData;
            }
        }
        /// <summary>
        /// Builds one repository's details from its branches. Refs filtered by "heads/" are branch
        /// refs, and the same list feeds both the commit count and the file and folder counts.
        /// Commits are counted even when includeCommitInformation is false.
        /// </summary>
        private GitRepoDetail GetRepoDetails(Microsoft.TeamFoundation.SourceControl.WebApi.GitHttpClient gitClient, Microsoft.TeamFoundation.SourceControl.WebApi.GitRepository repo)
        {
            GitRepoDetail repoDetail = new GitRepoDetail(repo.Name, repo.Id, 0, 0, 0);
            var refs = gitClient.GetRefsAsync(repo.Id, filter: "heads/").Result;
            repoDetail.Commits = GetCommitCountForRepository(gitClient, refs, repo.Id);
            (repoDetail.Files, repoDetail.Folders) = GetRepoStructureCounts(gitClient, refs, repo.Id);
            return repoDetail;
        }

        /// <summary>
        /// Counts distinct file and folder paths across all branches by fetching each branch's full
        /// item tree from the root. Example: main holding /a.txt and dev holding /a.txt and /b.txt
        /// give 2 files, because /a.txt is counted once.
        /// </summary>
        private (int files, int folders) GetRepoStructureCounts(Microsoft.TeamFoundation.SourceControl.WebApi.GitHttpClient gitClient, List<Microsoft.TeamFoundation.SourceControl.WebApi.GitRef> refs, Guid repoId)
        {
            var allFiles = new HashSet<string>();
            var allFolders = new HashSet<string>();

            try
            {
                foreach (var branch in refs)
                {
                    // The version descriptor needs the short branch name, so the "refs/heads/"
                    // prefix is removed; "refs/heads/main" becomes "main".
                    string branchName = branch.Name.Replace("refs/heads/", "");
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Fetching items count for branch: " + branchName);

                    var itemList = gitClient.GetItemsAsync(repoId, "/", Microsoft.TeamFoundation.SourceControl.WebApi.VersionControlRecursionType.Full, versionDescriptor: new Microsoft.TeamFoundation.SourceControl.WebApi.GitVersionDescriptor { VersionType = Microsoft.TeamFoundation.SourceControl.WebApi.GitVersionType.Branch, Version = branchName }).Result;

                    // A null item list is skipped so the other branches are still counted.
                    if (itemList == null) continue;

                    foreach (var item in itemList)
                    {
                        if (item.IsFolder)
                            allFolders.Add(item.Path);
                        else
                            allFiles.Add(item.Path);
                    }
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Error getting repository structure: " + getErrorMessage(ex));
                // Any failure while walking the branches gives (-1, -1), not a partial count, so
                // the repository's row reports errors.
                return (-1, -1);
            }

            return (allFiles.Count, allFolders.Count);
        }

        /// <summary>
        /// Counts distinct commit IDs reachable from any branch, paging 200 at a time per branch
        /// until a page comes back empty. Example: main with 250 commits reads pages of 200 and 50;
        /// a dev branch that shares 240 of those and adds 5 of its own adds only 5, giving 255.
        /// Errors are not caught here and go up through GetRepoDetails to its caller.
        /// </summary>
        private int GetCommitCountForRepository(Microsoft.TeamFoundation.SourceControl.WebApi.GitHttpClient gitClient, List<Microsoft.TeamFoundation.SourceControl.WebApi.GitRef> refs, Guid repoId)
        {
            var allCommits = new HashSet<string>();
            foreach (var branch in refs)
            {
                string branchName = branch.Name.Replace("refs/heads/", "");
                int skip = 0;
                while (true)
                {
                    var criteria = new Microsoft.TeamFoundation.SourceControl.WebApi.GitQueryCommitsCriteria
                    {
                        ItemVersion = new Microsoft.TeamFoundation.SourceControl.WebApi.GitVersionDescriptor
                        {
                            VersionType = Microsoft.TeamFoundation.SourceControl.WebApi.GitVersionType.Branch,
                            Version = branchName
                        }
                    };
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Fetching commit count for branch: " + branchName + ". Skipping commit: " + skip);
                    // Result blocks until the page arrives, and skip moves the window forward by
                    // one page each round.
                    var commits = gitClient.GetCommitsAsync(repoId, criteria, skip: skip, top: 200).Result;
                    if (commits == null || commits.Count == 0) break;
                    foreach (var commit in commits)
                        allCommits.Add(commit.CommitId);
                    skip += 200;
                }
            }
            return allCommits.Count;
        }

        /// <summary>
        /// When folder paths are given, each path is analyzed as written, without a TFVC header
        /// line or a check of the TFVC flag. Otherwise, each source project's root path is analyzed
        /// when its TFVC flag is set. Both loops run in parallel, and each iteration waits for its
        /// own TFVC task.
        /// </summary>
        private void AnalyzeTFVCData()
        {
            if(folderSpecificProjectPath.Count > 0)
            {
                Parallel.ForEach(folderSpecificProjectPath, projectPath =>
                {
                    string projectName = GetProjectName(projectPath);
                    string fileName = GetFileName(VERSION_CONTROL, projectName);
                    AnalyzeTFVCData(fileName, projectPath).Wait();
                });
            }
            else
            {
                Parallel.ForEach(sourcePrjArray, projectName =>
                {
                    // "$/" plus the project name is the project's TFVC root, for example
                    // "$/Alpha".
                    string projectPath = "$/" + projectName;
                    string fileName = GetFileName(VERSION_CONTROL, projectName);
                    (bool isTfvcEnabled, bool isGitEnabled) = versionControlEnabledForProject[projectName];
                    if(isTfvcEnabled)
                    {
                        WriteToFile(fileName, "\n" + sectionSeparator + " Tfvc Data " + sectionSeparator);
                        AnalyzeTFVCData(fileName, projectPath).Wait();
                    }
                });
            }
        }
        /// <summary>
        /// Builds the TFVC text for one path in a StringBuilder, then writes it to the project's
        /// file in a single call, followed by any errors, so each path's results form one block.
        /// Repo size runs only when the calculateRepoSize setting is exactly "true"; changesets and
        /// labels always run.
        /// </summary>
        private async Task AnalyzeTFVCData(string filename, string projectPath)
        {
            StringBuilder versionControlStringBuilder = new StringBuilder();
            await factory.StartNew(() =>
            {
                List<string> versionControlErrors = new List<string>();
                if (Util.getConfiguration("calculateRepoSize").Equals("true"))
                {
                    GetVersionControlRepoSizeData(projectPath, ref versionControlStringBuilder, versionControlErrors);
                }
                GetChangeSetAndLabelData(projectPath, ref versionControlStringBuilder, versionControlErrors);
                WriteToFile(filename, versionControlStringBuilder.ToString());
                if (versionControlErrors.Count > 0)
                {
                    WriteToFile(filename, PROJECT_EXCEPTION_MESSAGE + "\n Exceptions occurred while analyzing TFVC data\n" + String.Join("\n\n" + sectionSeparator + "\n", versionControlErrors));
                }
            }, TaskCreationOptions.AttachedToParent);
        }

        /// <summary>
        /// Reads the project name from a TFVC path by taking the text after "$/" up to the next
        /// slash. Example: "$/Alpha/Src" has its next slash at index 7, giving Substring(2, 5) =
        /// "Alpha". "$/Alpha" has no further slash, so the end is the length 7 and the result is
        /// also "Alpha".
        /// </summary>
        private string GetProjectName(string path)
        {
            int slashIndex = path.IndexOf('/', 2);
            if (slashIndex == -1) slashIndex = path.Length;
            return path.Substring(2, slashIndex - 2);
        }

        /// <summary>
        /// Fetches the size, folder count and file count for a TFVC path, records them on the
        /// path's ProjectData and appends a readable block. Any failure is recorded and marks the
        /// path's TFVC analysis as failed.
        /// </summary>
        private void GetVersionControlRepoSizeData(string projectPath, ref StringBuilder versionControlStringBuilder, List<string> versionControlErrors)
        {
            string key = getDataToPrintKey(projectPath, sourceTeamProjectCollection.ToString());
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    versionControlStringBuilder.AppendLine("\nProject Folder: \"" + projectPath + "\" ");
                    (long repoSize, long numberOfFolders, long numberOfFiles) = SourceApiClient.GetRepoSizeData(projectPath, cancellationToken);
                    string repoSizeFormatted = RepoSizeFormatBytes(repoSize);
                    if (!tfvcVersionControlDataForPrint.TryGetValue(key, out ProjectData data))
                    {
                        data = new ProjectData(sourceTeamProjectCollection.ToString(), projectPath);
                    }
                    data.updateRepoSizeData(repoSizeFormatted, numberOfFolders, numberOfFiles);
                    tfvcVersionControlDataForPrint[key] = data;
                    versionControlStringBuilder.AppendLine("  Repo Size: " + repoSize + "(bytes) \t " + repoSizeFormatted);
                    versionControlStringBuilder.AppendLine("  Number of folders: " + numberOfFolders + "\n  Number of files: " + numberOfFiles);
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetVersionControlRepoSizeData with project folder:" + projectPath);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at GetVersionControlRepoSizeData with project folder:" + projectPath + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                versionControlErrors.Add(errorMessage);
                setTFVCAnalysisFailure(projectPath, key);
            }
        }

        /// <summary>
        /// Divides by 1024 until the value drops below 1024, stepping through the suffixes, and
        /// prints at most two decimals. Example: 1536 divides once to 1.5, giving "1.5 KB"; 500
        /// gives "500 B"; 0 gives "0 B".
        /// </summary>
        private static string RepoSizeFormatBytes(long bytes)
        {
            string[] Suffix = { "B", "KB", "MB", "GB", "TB" };
            int i;
            double dblBytes = bytes;
            for (i = 0; i < Suffix.Length && dblBytes >= 1024; i++)
            {
                dblBytes /= 1024;
            }
            return String.Format("{0:0.##} {1}", dblBytes, Suffix[i]);
        }

        /// <summary>
        /// Gets the changeset and label counts for a TFVC path, appends them to the text, and
        /// stores them with Changeset and Label entity details on the path's ProjectData. A failure
        /// marks the path's TFVC analysis as failed.
        /// </summary>
        private void GetChangeSetAndLabelData(string projectPath, ref StringBuilder versionControlStringBuilder, List<string> versionControlErrors)
        {
            string key = getDataToPrintKey(projectPath, sourceTeamProjectCollection.ToString());
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    int numberOfChangeSets = SourceApiClient.GetChangeSetCount(projectPath, cancellationToken);
                    versionControlStringBuilder.AppendLine("\n  Total Changesets:: " + numberOfChangeSets);

                    int numberOflabels = SourceApiClient.GetLabelCount(projectPath, cancellationToken);
                    versionControlStringBuilder.AppendLine("  ## Label Count:: " + numberOflabels + " ##");
                    if (!tfvcVersionControlDataForPrint.TryGetValue(key, out ProjectData data))
                    {
                        data = new ProjectData(sourceTeamProjectCollection.ToString(), projectPath);
                    }
                    List<EntityDetail> entityDetails = new List<EntityDetail>();
                    // Revision counts are 0 for these entities.
                    entityDetails.Add(new EntityDetail(TFSConstants.CHANGE_SET, numberOfChangeSets, 0));
                    entityDetails.Add(new EntityDetail(TFSConstants.LABELS, numberOflabels, 0));
                    data.updateChangeSetData(numberOfChangeSets, numberOflabels, entityDetails);
                    tfvcVersionControlDataForPrint[key] = data;
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at getChangeSetAndLabelData with project folder:" + projectPath);
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at getChangeSetAndLabelData with project folder:" + projectPath + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                versionControlErrors.Add(errorMessage);
                setTFVCAnalysisFailure(projectPath, key);
            }
        }

        /// <summary>
        /// Creates the path's entry when it is missing, so a failed path still gets a row marked
        /// Completed With Errors.
        /// </summary>
        private void setTFVCAnalysisFailure(string projectPath, string key)
        {
            if (!tfvcVersionControlDataForPrint.TryGetValue(key, out ProjectData data))
            {
                data = new ProjectData(sourceTeamProjectCollection.ToString(), projectPath);
            }
            data.IsTfvcAnalysisSuccessfull = false;
            tfvcVersionControlDataForPrint[key] = data;
        }

        /// <summary>
        /// Writes the source collection's extensions to Plugin Details.csv inside the Fields
        /// Details folder, one numbered row each. A failure adds a single placeholder row marked
        /// Completed With Errors in place of the remaining rows; rows already written stay.
        /// </summary>
        private void GetPluginDetails()
        {
            string fileName = mainDirectory + "/" + FIELDS_DETAIL + "/Plugin Details.csv";
            try
            {
                string content = "Sr. Number,Publisher Name,Version,RegistrationId,ExtensionName,ExtensionDisplayName,Analysis Status";
                WriteToFile(fileName, content);

                List<PluginDetail> plugins = ((RestClient)SourceApiClient).GetPluginDetailsList();
                int srNo = 0;
                foreach (PluginDetail plugin in plugins)
                {
                    content = string.Format("{0},{1},{2},{3},{4},{5},{6}", ++srNo, plugin.PublisherName, plugin.Version, plugin.RegistrationId, plugin.ExtensionName, plugin.ExtensionDisplayName, COMPLETED_SUCCESSFULLY);
                    WriteToFile(fileName, content);
                }
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetPluginDetails with collection:" + sourceTeamProjectCollection.ToString() + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                string content = string.Format("{0},{1},{2},{3},{4},{5},{6}", 0, "-", "-", "-", "-", "-", COMPLETED_WITH_ERRORS);
                WriteToFile(fileName, content);
            }
        }
        /// <summary>
        /// Counts pull requests through the REST client and also uses the count as the revision
        /// count. The call is made before the cancellation check, so a cancel only skips storing
        /// the result.
        /// </summary>
        private void GetGitPullRequestEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                int pullRequestCount = ((RestClient)_sourceApiClient).GetGitPullRequestsCount(projectName);
                if (!cancellationToken.IsCancellationRequested)
                {
                    entityDetails.TryAdd(PULL_REQUEST, new EntityDetail(PULL_REQUEST, pullRequestCount, pullRequestCount));
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetGitPullEntities ");
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at GetGitPullRequestEntities with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                addErrorToEntityDetails(PULL_REQUEST, errorMessage, entityDetails);
            }
        }

        /// <summary>
        /// REST path for Git data: the client returns the repository details directly. A failure
        /// marks the project's Git analysis as failed, the same way the pre-2018 path does.
        /// </summary>
        private void GetGitRepoEntities(string projectName, string filename)
        {
            string key = getDataToPrintKey(projectName, sourceTeamProjectCollection.ToString());
            try
            {
                List<GitRepoDetail> gitRepoList = ((RestClient)SourceApiClient).GetGitRepositories(projectName, includeCommitInformation);
                WriteGitRepoData(projectName, filename, key, gitRepoList);
            }
            catch (Exception ex)
            {
                errorMessages.Add("\n Exception at GetGitRepoEntities with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex));
                WriteToFile(filename, PROJECT_EXCEPTION_MESSAGE + "\n Exception occurred while analyzing Git repositories.\nBecause of:" + getErrorMessage(ex));

                if (!gitVersionControlDataForPrint.TryGetValue(key, out ProjectData projectData))
                {
                    projectData = new ProjectData(sourceTeamProjectCollection.ToString(), projectName);
                }
                projectData.IsGitAnalysisSuccessfull = false;
                gitVersionControlDataForPrint[key] = projectData;
            }
        }

        /// <summary>
        /// Writes a summary with the repository count and each repository's file, folder and, when
        /// enabled, commit counts. It also stores the list on the project's ProjectData for the Git
        /// CSV. Example: two repositories with 30 and 12 commits give "Total Git Repositories: 2,
        /// Total Commits: 42".
        /// </summary>
        private void WriteGitRepoData(string projectName, string filename, string key, List<GitRepoDetail> gitRepoList)
        {
            if (!cancellationToken.IsCancellationRequested)
            {
                string commitInfo = "";
                int repositoryCount = gitRepoList.Count;
                if (includeCommitInformation)
                {
                    long totalCommit = gitRepoList.Sum(repo => repo.Commits);
                    commitInfo += string.Format(", Total Commits: {0}", totalCommit);
                }
                StringBuilder versionControlStringBuilder = new StringBuilder();
                versionControlStringBuilder.AppendLine("\nTotal Git Repositories: " + repositoryCount + commitInfo);
                string gitRepos = "";
                foreach (var repo in gitRepoList)
                {
                    gitRepos += "{";
                    gitRepos += "Repository Name: \"" + repo.RepoName + "\"";
                    gitRepos += string.Format(", Files Count: {0}", repo.Files);
                    gitRepos += string.Format(", Folder Count: {0}", repo.Folders);
                    if (includeCommitInformation)
                    {
                        gitRepos += string.Format(", Commits: {0}", repo.Commits);
                    }
                    gitRepos += "}\n";
                }
                versionControlStringBuilder.AppendLine("\nGit Repositories: \n" + gitRepos);

                List<EntityDetail> entityDetails = new List<EntityDetail> { new EntityDetail("Git Repositories", repositoryCount, 0) };

                if (!gitVersionControlDataForPrint.TryGetValue(key, out ProjectData data))
                {
                    data = new ProjectData(sourceTeamProjectCollection.ToString(), projectName);
                }
                data.updateGitRepoData(repositoryCount, entityDetails, gitRepoList);
                gitVersionControlDataForPrint[key] = data;

                WriteToFile(filename, versionControlStringBuilder.ToString());
            }
            else
            {
                Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetGitRepoEntities");
            }
        }
        /// <summary>
        /// Splits build pipelines into Classic and everything else, which counts as Yaml, and
        /// stores one entry per kind present with its summed revisions. No pipelines gives one zero
        /// entry named Build Pipeline, and a failure gives an error entry under that same name.
        /// Example: 3 Classic pipelines with revisions 2, 2 and 5 and 1 Yaml pipeline with 4 give
        /// Classic 3/9 and Yaml 1/4.
        /// </summary>
        private void GetPipelineEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    List<PipelineDetail> allBuildPipelines = ((RestClient)SourceApiClient).GetBuildPipelines(projectName);
                    int pipelineCount = allBuildPipelines.Count;
                    if (pipelineCount == 0)
                    {
                        entityDetails.TryAdd(BUILD_PIPELINE, new EntityDetail(BUILD_PIPELINE, 0, 0));
                    }
                    else
                    {
                        int classic = 0;
                        int yaml = 0;
                        int classicRevision = 0;
                        int yamlRevision = 0;
                        foreach (PipelineDetail pipeline in allBuildPipelines)
                        {
                            if (pipeline.Type.Equals(PipelineType.Classic))
                            {
                                classic++;
                                classicRevision += pipeline.Revision;
                            }
                            else
                            {
                                yaml++;
                                yamlRevision += pipeline.Revision;
                            }
                        }
                        if (classic != 0)
                        {
                            string BuildPipeline = BUILD_PIPELINE + " - [Type: \"Classic\"]";
                            entityDetails.TryAdd(BuildPipeline, new EntityDetail(BuildPipeline, classic, classicRevision));
                        }
                        if (yaml != 0)
                        {
                            string BuildPipeline = BUILD_PIPELINE + " - [Type: \"Yaml\"]";
                            entityDetails.TryAdd(BuildPipeline, new EntityDetail(BuildPipeline, yaml, yamlRevision));
                        }
                    }
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetPipelineEntities ");
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at GetPipelineEntities with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                addErrorToEntityDetails(BUILD_PIPELINE, errorMessage, entityDetails);
            }
        }

        /// <summary>
        /// Stores dashboard and widget totals, each reusing its count as the revision count. A
        /// failure marks both entries with the same error.
        /// </summary>
        private void GetDashboardAndWidgetEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    (int totalDashboards, int totalWidgets) = ((RestClient)SourceApiClient).GetDashboardsAndWidgets(projectName);
                    entityDetails.TryAdd(DASHBOARDS, new EntityDetail(DASHBOARDS, totalDashboards, totalDashboards));
                    entityDetails.TryAdd(WIDGETS, new EntityDetail(WIDGETS, totalWidgets, totalWidgets));
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetDashboardAndWidgetEntities ");
                }
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetDashboardAndWidgetEntities with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                addErrorToEntityDetails(DASHBOARDS, internalMessage, entityDetails);
                addErrorToEntityDetails(WIDGETS, internalMessage, entityDetails);
            }
        }

        /// <summary>
        /// Stores the total query count and reuses it as the revision count.
        /// </summary>
        private void GetQueryEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    int queries = ((RestClient)SourceApiClient).GetTotalQueries(projectName);
                    entityDetails.TryAdd(QUERIES, new EntityDetail(QUERIES, queries, queries));
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetQueryEntities ");
                }
            }
            catch (Exception ex)
            {
                string errorMessage = "\n Exception at GetQueryEntities with project:" + projectName + "\n Trace:" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(errorMessage);
                addErrorToEntityDetails(QUERIES, errorMessage, entityDetails);
            }
        }

        /// <summary>
        /// Test results are counted from startTime, which GetWorkItemDataForProject passes as
        /// selectedStartDate, and the entry keeps that date for the Distribution CSV.
        /// </summary>
        private void GetTestResultEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName, DateTime startTime)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    (int totalCount, int totalRevisionCount) =
                         SourceApiClient.GetTestResultsAndRevisionsCount(projectName, cancellationToken, startTime);
                    entityDetails.TryAdd(TEST_RESULT, new EntityDetail(TEST_RESULT, totalCount, totalRevisionCount, startTime));
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestResultEntities");
                }
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetTestResultEntities for project" + projectName + ":" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                addErrorToEntityDetails(TEST_RESULT, internalMessage, entityDetails);
            }
        }

        /// <summary>
        /// Stores test run and revision counts. Unlike test results, no start date is passed.
        /// </summary>
        private void GetTestRunEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    (int totalCount, int totalRevisionCount) =
                        SourceApiClient.GetTestRunsAndRevisionsCount(projectName, cancellationToken);
                    entityDetails.TryAdd(TEST_RUN, new EntityDetail(TEST_RUN, totalCount, totalRevisionCount));
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestRunEntities");
                }
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetTestRunEntities for project" + projectName + ":" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                addErrorToEntityDetails(TEST_RUN, internalMessage, entityDetails);
            }
        }

        /// <summary>
        /// Runs only on the SOAP path and adds a Test Suite entry only when isAboveUpdate3 is
        /// false. GetWorkItemData sets that flag before starting the projects, so it is already
        /// fixed when this runs.
        /// </summary>
        private void GetTestSuiteEntities(ConcurrentDictionary<string, EntityDetail> entityDetails, string projectName)
        {
            try
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    if (!isAboveUpdate3)
                    {
                        (int totalCount, int totalRevisionCount) =
                            ((SoapClient)SourceApiClient).GetTestSuitesAndRevisionsCount(projectName, cancellationToken);
                        entityDetails.TryAdd(TEST_SUITE, new EntityDetail(TEST_SUITE, totalCount, totalRevisionCount));
                    }
                }
                else
                {
                    Logger.WriteToLog(ELogLevel.DEBUG, "\n Task Cancellation at GetTestSuiteEntities");
                }
            }
            catch (Exception ex)
            {
                string internalMessage = "\n Exception at GetTestSuiteEntities for project" + projectName + ":" + ex.StackTrace + "\n Because of:" + getErrorMessage(ex);
                errorMessages.Add(internalMessage);
                addErrorToEntityDetails(TEST_SUITE, internalMessage, entityDetails);
            }
        }
        /// <summary>
        /// Joins the message, the inner exception's message when there is one, and the full
        /// ToString text with stack traces. Example: an outer "A" with an inner "B" gives "A, B"
        /// followed by a Details section.
        /// </summary>
        public static string getErrorMessage(Exception e)
        {
            string errorMessage = e.Message;
            if (e.InnerException != null)
            {
                errorMessage += ", " + e.InnerException.Message;
            }
            errorMessage += " \nDetails:\n" + e.ToString();
            return errorMessage;
        }
        /// <summary>
        /// Extracts a result zip into a Decrypted_&lt;zip name&gt; folder beside it, points the
        /// decryption log there and decodes every extracted file on its own thread, joining all of
        /// them before returning the folder path. When the zip was already extracted, it shows a
        /// message box and returns "already exist"; any other failure returns an empty string.
        /// </summary>
        public static string DecryptData(OpenFileDialog openFileDialog)
        {
            string folderPath = "";
            try
            {
                folderPath = Path.GetDirectoryName(openFileDialog.FileName);
                string zippedFileName = Path.GetFileNameWithoutExtension(openFileDialog.FileName);
                // Example: a zip named DiscoveryUtility_x.zip gives a sibling folder named
                // Decrypted_DiscoveryUtility_x.
                folderPath = folderPath + "\\Decrypted_" + zippedFileName;
                Directory.CreateDirectory(folderPath);
                decryptionLogFile = folderPath + "/Decryption.log";
                ZipFile.ExtractToDirectory(openFileDialog.FileName, folderPath);
                // Files are listed before the decryption log is first written, so the log is not
                // in the list and stays plain text.
                string[] allfiles = Directory.GetFiles(folderPath, "*.*", SearchOption.AllDirectories);

                WriteToFile(decryptionLogFile, "\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Decryption Started", false);

                // One thread per file; all threads are started before any is joined, so the files
                // decode concurrently.
                Thread[] threads = new Thread[allfiles.Count()];

                for (int i = 0; i < allfiles.Count(); i++)
                {
                    int currentIndex = i;
                    threads[i] = new Thread(() => DecryptFileData(allfiles[currentIndex]));
                    threads[i].Start();
                }

                for (int i = 0; i < allfiles.Count(); i++)
                {
                    threads[i].Join();
                }

                WriteToFile(decryptionLogFile, "\n" + DateTime.Now.ToString("yyyy-MM-dd'T'HH:mm:ss") + "::: Decryption Completed", false);
                return folderPath;
            }
            catch (System.Exception ex)
            {
                string msg = "";
                // Extracting over existing files throws with "already exists" in its message. That
                // case gets a message box instead of a log entry.
                bool zipAlreadyExist = ex.Message.Contains("already exists");

                if (!(ex is ThreadAbortException))
                {
                    string note = "";
                    if (ex.Message.Contains("Could not find a part of the path"))
                    {
                        // Adds a hint about the Windows 260-character path limit when the message
                        // says part of a path could not be found.
                        note = " The Possible cause for this error is \"Path Length\" being greater than 260 characters, which is the Windows limitation.";
                    }
                    if (!zipAlreadyExist)
                    {
                        DiscoveryUtility.WriteToLogs("\n Exception while unzipping and decrypting files in decryptData method:" + ex.StackTrace + "\n Because of:" + ex.Message + note, true);
                    }
                }
                if (zipAlreadyExist)
                {
                    System.Windows.MessageBox.Show("Zip file is already extracted at " + folderPath, "Zip Already Extracted", MessageBoxButton.OK, MessageBoxImage.Error);
                    msg = "already exist";
                }
                return msg;
            }
        }
        /// <summary>
        /// Replaces a file's Base64 lines with their decoded text, each preceded by a newline.
        /// Example: lines "SGk=" and "SGk=" become a newline, "Hi", a newline and "Hi". An empty
        /// file ends up empty. A line that is not valid Base64 throws; the error is logged and
        /// rethrown on the file's thread.
        /// </summary>
        private static void DecryptFileData(string file)
        {
            try
            {
                byte[] dataByte = null;
                string decryptedData = "";

                List<string> lines = File.ReadLines(file).ToList();
                foreach (string line in lines)
                {
                    dataByte = Convert.FromBase64String(line);
                    decryptedData += "\n" + Encoding.UTF8.GetString(dataByte);
                }
                File.WriteAllText(file, decryptedData);
            }
            catch (Exception ex)
            {
                DiscoveryUtility.WriteToLogs("\n Exception while unzipping and decrypting files in decryptFileData method:" + ex.StackTrace + "\n Because of:" + ex.Message, true);
                throw ex;
            }
        }
    }
}
