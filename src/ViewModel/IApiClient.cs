using DiscoveryUtilityUI.Model;
using System.Collections.Generic;
using System.Threading;

namespace DiscoveryUtilityUI.ViewModel
{
    /// <summary>
    /// Source-control and work-tracking queries used by the survey. The cancellable methods are the
    /// long-running counts.
    /// </summary>
    internal interface IApiClient
    {
        /** Get project's project template */
        string GetProjectTemplateName(string projectName);

        /** Check which version control types are enabled in project */
        (bool, bool) CheckVersionControlEnabled(string projectName);

        /** Get list of work item type names */
        List<string> GetWorkItemTypeNames(string projectName);

        /** Get count of changesets only, not file revisions */
        int GetChangeSetCount(string projectPath, CancellationToken cancellationToken);

        /** Get count of labels */
        int GetLabelCount(string projectPath, CancellationToken cancellationToken);

        /** Get repo size */
        (long totalRepoSize, long foldersCount, long filesCount) GetRepoSizeData(string projectPath, CancellationToken cancellationToken);

        /** Get work items */
        List<WorkItemDetail> GetWorkItems(string query);

        /** Get fields and their definition (picklist / limit) */
        List<FieldDefinitionDetail> GetFieldsDetail(string workItemTypeName, string projectName);

        /** Get test results + result revisions */
        (int, int) GetTestResultsAndRevisionsCount(string projectName, CancellationToken cancellationToken, System.DateTime startTime);

        /** Get test runs + run revisions */
        (int, int) GetTestRunsAndRevisionsCount(string projectName, CancellationToken cancellationToken);
    }
}
