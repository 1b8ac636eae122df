// Stand-in for the data types of the Azure DevOps REST client packages
// (Microsoft.TeamFoundationServer.Client, Microsoft.VisualStudio.Services.Client,
// Microsoft.VisualStudio.Services.ExtensionManagement.WebApi): only the members that src/ and the
// stand-in's collection file use. Collection files deserialize straight into several of them.
using System;
using System.Collections.Generic;

namespace Microsoft.VisualStudio.Services.Common
{
    /// <summary>
    /// This stub carries no credential at all, whereas the library's VssCredentials wraps the
    /// Windows or federated credentials that its HTTP clients send.
    /// </summary>
    public class VssCredentials
    {
    }

    public class VssClientHttpRequestSettings
    {
        public TimeSpan SendTimeout { get; set; }
    }

    public static class CollectionExtensions
    {
        /// <summary>Splits the items into lists of at most size items, in order.</summary>
        public static IEnumerable<IList<T>> Batch<T>(this IEnumerable<T> items, int size)
        {
            var batch = new List<T>(size);
            foreach (T item in items)
            {
                batch.Add(item);
                if (batch.Count == size)
                {
                    yield return batch;
                    batch = new List<T>(size);
                }
            }
            if (batch.Count > 0) yield return batch;
        }

        /// <summary>Adds the pair unless the key is already there, so the first value stays.</summary>
        public static bool TryAdd<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            if (dictionary.ContainsKey(key)) return false;
            dictionary.Add(key, value);
            return true;
        }
    }
}

namespace Microsoft.VisualStudio.Services.WebApi
{
    public interface IPagedList<T> : IList<T>
    {
        string ContinuationToken { get; }
    }

    public class PagedList<T> : List<T>, IPagedList<T>
    {
        public PagedList(IEnumerable<T> items, string continuationToken) : base(items)
        {
            ContinuationToken = continuationToken;
        }

        public string ContinuationToken { get; }
    }
}

namespace Microsoft.VisualStudio.Services.ExtensionManagement.WebApi
{
    public class InstalledExtension
    {
        public string PublisherName { get; set; }
        public string Version { get; set; }
        public Guid RegistrationId { get; set; }
        public string ExtensionName { get; set; }
        public string ExtensionDisplayName { get; set; }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models
{
    public class WorkItemType
    {
        public string Name { get; set; }
    }

    public class Wiql
    {
        public string Query { get; set; }
    }

    public class WorkItemReference
    {
        public int Id { get; set; }
    }

    public class WorkItemQueryResult
    {
        public IEnumerable<WorkItemReference> WorkItems { get; set; }
        public DateTime AsOf { get; set; }
    }

    public class WorkItem
    {
        public int? Id { get; set; }
        public int? Rev { get; set; }
        public IDictionary<string, object> Fields { get; set; }
    }

    public enum FieldType
    {
        String, Integer, DateTime, PlainText, Html, TreePath, History, Double, Guid, Boolean, Identity,
        PicklistInteger, PicklistString, PicklistDouble
    }

    public class WorkItemField
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
        public FieldType Type { get; set; }
    }

    public class WorkItemTypeFieldWithReferences
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
        public object[] AllowedValues { get; set; }
    }

    public enum WorkItemTypeFieldsExpandLevel
    {
        None, AllowedValues, DependentFields, All
    }

    public enum QueryExpand
    {
        None, Wiql, Clauses, All, Minimal
    }

    public class QueryHierarchyItem
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public bool? IsFolder { get; set; }
        public bool? HasChildren { get; set; }
        public string Wiql { get; set; }
        public List<QueryHierarchyItem> Children { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Core.WebApi
{
    public class TeamProject
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public Dictionary<string, Dictionary<string, string>> Capabilities { get; set; }
    }

    public class WebApiTeam
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Core.WebApi.Types
{
    public class TeamContext
    {
        public TeamContext(Guid projectId, Guid teamId)
        {
            ProjectId = projectId;
            TeamId = teamId;
        }

        public Guid? ProjectId { get; }
        public Guid? TeamId { get; }
    }
}

namespace Microsoft.TeamFoundation.SourceControl.WebApi
{
    public enum VersionControlRecursionType
    {
        /// <summary>
        /// Here the members number 0 to 3 in order, but the public enum gives
        /// OneLevelPlusNestedEmptyFolders the value 4 and Full the value 120, so only the names
        /// agree and any numeric cast gives different results.
        /// </summary>
        None, OneLevel, OneLevelPlusNestedEmptyFolders, Full
    }

    public class TfvcItem
    {
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public long Size { get; set; }
    }

    public class TfvcChangesetRef
    {
        public int ChangesetId { get; set; }
    }

    public class TfvcLabelRef
    {
        public string Name { get; set; }
        public string LabelScope { get; set; }
    }

    public enum TfvcVersionType
    {
        None, Changeset, Shelveset, Change, Date, Latest, Tip, MergeSource
    }

    public class TfvcVersionDescriptor
    {
        public TfvcVersionType VersionType { get; set; }
        public string Version { get; set; }
    }

    public class TfvcChangesetSearchCriteria
    {
        public string ItemPath { get; set; }
        public TfvcVersionDescriptor versionDescriptor { get; set; }
    }

    public class TfvcLabelRequestData
    {
        /// <summary>Null asks for every label of the collection.</summary>
        public string LabelScope { get; set; }
    }

    public class GitRepository
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
    }

    public enum GitObjectType
    {
        Bad, Commit, Tree, Blob, Tag
    }

    public class GitItem
    {
        public string Path { get; set; }
        public bool IsFolder { get; set; }
        public GitObjectType GitObjectType { get; set; }
    }

    public enum GitVersionType
    {
        Branch, Tag, Commit
    }

    public class GitVersionDescriptor
    {
        public GitVersionType VersionType { get; set; }
        public string Version { get; set; }
    }

    public class GitQueryCommitsCriteria
    {
        /// <summary>Null asks for the default branch.</summary>
        public GitVersionDescriptor ItemVersion { get; set; }
    }

    public class GitCommitRef
    {
        public string CommitId { get; set; }
    }

    public class GitRef
    {
        public string Name { get; set; }
    }

    public enum PullRequestStatus
    {
        NotSet, Active, Abandoned, Completed, All
    }

    public class GitPullRequestSearchCriteria
    {
        public PullRequestStatus? Status { get; set; }
    }

    public class GitPullRequest
    {
        public int PullRequestId { get; set; }
        public PullRequestStatus Status { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Build.WebApi
{
    public enum DefinitionType
    {
        Xaml = 1, Build = 2
    }

    public enum DefinitionQueryOrder
    {
        None, LastModifiedAscending, LastModifiedDescending, DefinitionNameAscending, DefinitionNameDescending
    }

    /// <summary>Type 1 is a classic (designer) process, 2 a YAML one.</summary>
    public class BuildProcess
    {
        public int Type { get; set; }
    }

    public class BuildDefinition
    {
        public string Name { get; set; }
        public DefinitionType Type { get; set; }
        public int? Revision { get; set; }
        public BuildProcess Process { get; set; }
    }
}

namespace Microsoft.TeamFoundation.Dashboards.WebApi
{
    public class Widget
    {
        public string Name { get; set; }
    }

    public class Dashboard
    {
        public Guid? Id { get; set; }
        public string Name { get; set; }
        public string ETag { get; set; }
        public List<Widget> Widgets { get; set; } = new List<Widget>();
    }

    public class DashboardGroupEntry : Dashboard
    {
    }

    public class DashboardGroup
    {
        public IEnumerable<DashboardGroupEntry> DashboardEntries { get; set; }
    }

    public class WidgetsVersionedList
    {
        public IEnumerable<Widget> Widgets { get; set; }
        public string ETag { get; set; }
    }
}

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    public class TestRun
    {
        public int Id { get; set; }
    }

    public class TestCaseResult
    {
        public DateTime StartedDate { get; set; }
    }
}
