// Stand-in for the REST HTTP clients of the Azure DevOps client packages
// (Microsoft.TeamFoundationServer.Client, Microsoft.VisualStudio.Services.Client,
// Microsoft.VisualStudio.Services.ExtensionManagement.WebApi): only the members that src/ calls.
// Every answer is a thin query over the loaded collection (StandIn.Collection), returned through
// Collection.Answer so that a failure arrives as a faulted task. Source control clients are in
// SourceControlClients.cs.
using Microsoft.TeamFoundation.Core.WebApi.Types;
using Microsoft.VisualStudio.Services.Common;
using StandIn;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.VisualStudio.Services.WebApi
{
    /// <summary>The base of every HTTP client: it holds the collection that the uri names.</summary>
    public abstract class VssHttpClientBase
    {
        protected VssHttpClientBase(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
        {
            // Credentials and settings are ignored and no request is sent: the data comes from the
            // collection that baseUrl names.
            Collection = StandIn.Collection.Load(baseUrl);
        }

        protected StandIn.Collection Collection { get; }
    }

    public class VssConnection
    {
        private readonly Uri baseUrl;
        private readonly VssCredentials credentials;
        private readonly VssClientHttpRequestSettings settings;

        public VssConnection(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
        {
            this.baseUrl = baseUrl;
            this.credentials = credentials;
            this.settings = settings;
        }

        public T GetClient<T>() where T : VssHttpClientBase
        {
            // Each call creates a new client through the three-argument constructor, whereas the
            // real connection keeps one client per type and hands it out again.
            return (T)Activator.CreateInstance(typeof(T), baseUrl, credentials, settings);
        }
    }
}

namespace Microsoft.TeamFoundation.WorkItemTracking.WebApi
{
    using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
    using Microsoft.VisualStudio.Services.WebApi;

    public class WorkItemTrackingHttpClientCompatBase : VssHttpClientBase
    {
        public WorkItemTrackingHttpClientCompatBase(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        /// <summary>The fields of a work item type; allowed values only when expand asks for them.</summary>
        public Task<List<WorkItemTypeFieldWithReferences>> GetWorkItemTypeFieldsAsync(string project, string type, WorkItemTypeFieldsExpandLevel expand)
        {
            return Collection.Answer(() =>
            {
                WorkItemTypeData typeData = Collection.Project(project).WorkItemTypes.FirstOrDefault(t => string.Equals(t.Name, type, StringComparison.OrdinalIgnoreCase))
                    ?? throw new Exception("The work item type '" + type + "' does not exist in project '" + project + "'.");
                bool withValues = expand == WorkItemTypeFieldsExpandLevel.AllowedValues || expand == WorkItemTypeFieldsExpandLevel.All;
                return typeData.Fields.Select(f => new WorkItemTypeFieldWithReferences
                {
                    Name = f.Name,
                    ReferenceName = f.ReferenceName,
                    AllowedValues = withValues ? f.AllowedValues.Cast<object>().ToArray() : new object[0]
                }).ToList();
            });
        }
    }

    public class WorkItemTrackingHttpClient : WorkItemTrackingHttpClientCompatBase
    {
        public WorkItemTrackingHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<List<WorkItemType>> GetWorkItemTypesAsync(string project)
        {
            return Collection.Answer(() => Collection.Project(project).WorkItemTypes.Select(t => new WorkItemType { Name = t.Name }).ToList());
        }

        public Task<WorkItemQueryResult> QueryByWiqlAsync(Wiql wiql, bool? timePrecision = null)
        {
            // The timePrecision argument is ignored, and AsOf is the local machine's current UTC
            // time rather than the server's.
            return Collection.Answer(() => new WorkItemQueryResult
            {
                WorkItems = Collection.QueryWorkItems(wiql.Query).Select(w => new WorkItemReference { Id = w.Id }).ToList(),
                AsOf = DateTime.UtcNow
            });
        }

        /// <summary>The work items in the order of ids, with the asked fields (by default id, type and rev).</summary>
        public Task<List<WorkItem>> GetWorkItemsAsync(IEnumerable<int> ids, IEnumerable<string> fields = null, DateTime? asOf = null)
        {
            return Collection.Answer(() =>
            {
                var byId = Collection.WorkItems.ToDictionary(w => w.Id);
                // With no fields given only id, type and rev are returned, where the real service
                // returns every field; asOf is ignored.
                List<string> asked = (fields ?? new[] { "System.Id", "System.WorkItemType", "System.Rev" }).ToList();
                var result = new List<WorkItem>();
                foreach (int id in ids)
                {
                    if (!byId.TryGetValue(id, out WorkItemData data))
                    {
                        throw new Exception("Work item " + id + " does not exist, or you do not have permissions to read it.");
                    }
                    var known = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
                    {
                        ["System.Id"] = data.Id,
                        ["System.WorkItemType"] = data.Type,
                        ["System.Rev"] = data.Rev,
                        ["System.TeamProject"] = data.Project,
                        ["System.AuthorizedDate"] = data.AuthorizedDate
                    };
                    var values = new Dictionary<string, object>();
                    // Only the five names in known can be returned; any other asked field is
                    // silently left out of Fields.
                    foreach (string field in asked.Where(known.ContainsKey))
                    {
                        values[field] = known[field];
                    }
                    result.Add(new WorkItem { Id = data.Id, Rev = data.Rev, Fields = values });
                }
                return result;
            });
        }

        public Task<List<WorkItemField>> GetFieldsAsync()
        {
            return Collection.Answer(() => Collection.Fields.ToList());
        }

        /// <summary>The root items of the query tree, expanded depth levels down (the roots are level 1).</summary>
        public Task<List<QueryHierarchyItem>> GetQueriesAsync(string project, QueryExpand? expand = null, int? depth = null)
        {
            // The expand argument is ignored, so every copied item keeps its Wiql, which the real
            // service includes only when expand asks for it.
            return Collection.Answer(() => Collection.Project(project).Queries.Select(q => Copy(q, 1, depth ?? 1)).ToList());
        }

        /// <summary>One item of the query tree, by id or by path or name, expanded depth levels down (the item is level 1).</summary>
        public Task<QueryHierarchyItem> GetQueryAsync(string project, string query, QueryExpand? expand = null, int? depth = null)
        {
            return Collection.Answer(() =>
            {
                QueryHierarchyItem found = Find(Collection.Project(project).Queries, "", query)
                    ?? throw new Exception("The query '" + query + "' does not exist, or you do not have permission to read it.");
                return Copy(found, 1, depth ?? 1);
            });
        }

        private static QueryHierarchyItem Find(IEnumerable<QueryHierarchyItem> items, string parentPath, string query)
        {
            foreach (QueryHierarchyItem item in items ?? Enumerable.Empty<QueryHierarchyItem>())
            {
                string path = parentPath.Length == 0 ? item.Name : parentPath + "/" + item.Name;
                // Besides the id and the full path, an item also matches by its bare name at any
                // depth, so the first such item in tree order wins; the real service takes only an
                // id or a path.
                if (item.Id.ToString().Equals(query, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(path, query, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(item.Name, query, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }
                QueryHierarchyItem below = Find(item.Children, path, query);
                if (below != null) return below;
            }
            return null;
        }

        /// <summary>A copy of item at level, with Children filled only while level is below depth.</summary>
        private static QueryHierarchyItem Copy(QueryHierarchyItem item, int level, int depth)
        {
            bool isFolder = item.IsFolder ?? false;
            return new QueryHierarchyItem
            {
                Id = item.Id,
                Name = item.Name,
                IsFolder = item.IsFolder,
                HasChildren = isFolder && item.Children != null && item.Children.Count > 0,
                Wiql = item.Wiql,
                Children = isFolder && item.Children != null && level < depth ? item.Children.Select(c => Copy(c, level + 1, depth)).ToList() : null
            };
        }
    }
}

namespace Microsoft.TeamFoundation.Core.WebApi
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class ProjectHttpClient : VssHttpClientBase
    {
        public ProjectHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<TeamProject> GetProject(string id, bool? includeCapabilities = null, bool includeHistory = false)
        {
            return Collection.Answer(() =>
            {
                ProjectData project = Collection.Project(id);
                var answer = new TeamProject { Id = project.Id, Name = project.Name };
                // Capabilities are filled only when includeCapabilities is true; includeHistory is
                // ignored.
                if (includeCapabilities == true)
                {
                    var process = new Dictionary<string, string>();
                    if (project.ProcessTemplate != null)
                    {
                        process["templateName"] = project.ProcessTemplate;
                    }
                    answer.Capabilities = new Dictionary<string, Dictionary<string, string>>
                    {
                        ["versioncontrol"] = new Dictionary<string, string>
                        {
                            ["tfvcEnabled"] = project.TfvcEnabled ? "True" : "False",
                            ["gitEnabled"] = project.GitEnabled ? "True" : "False"
                        },
                        ["processTemplate"] = process
                    };
                }
                return answer;
            });
        }
    }

    public class TeamHttpClient : VssHttpClientBase
    {
        public TeamHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<List<WebApiTeam>> GetTeamsAsync(string projectId, int? top = null, int? skip = null)
        {
            return Collection.Answer(() => Collection.Page(Collection.Project(projectId).Teams.Select(t => new WebApiTeam { Id = t.Id, Name = t.Name }), skip, top));
        }
    }
}

namespace Microsoft.TeamFoundation.Build.WebApi
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class BuildHttpClient : VssHttpClientBase
    {
        public BuildHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        /// <summary>The project's definitions, PageSize at a time; the token is the index of the next definition.</summary>
        public Task<IPagedList<BuildDefinition>> GetFullDefinitionsAsync2(string project, DefinitionQueryOrder? queryOrder = null, string continuationToken = null)
        {
            return Collection.Answer<IPagedList<BuildDefinition>>(() =>
            {
                IEnumerable<BuildDefinition> definitions = Collection.Project(project).BuildDefinitions;
                if (queryOrder == DefinitionQueryOrder.DefinitionNameAscending)
                {
                    definitions = definitions.OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase);
                }
                else if (queryOrder == DefinitionQueryOrder.DefinitionNameDescending)
                {
                    definitions = definitions.OrderByDescending(d => d.Name, StringComparer.OrdinalIgnoreCase);
                }
                List<BuildDefinition> all = definitions.ToList();
                int start = 0;
                // The token is the decimal index of the next definition: with 100 definitions, a
                // PageSize of 20 and token "40", the page holds definitions 40 to 59 and the next
                // token is "60"; the last page gives a null token. The real service's token
                // carries no such meaning for the client.
                if (!string.IsNullOrEmpty(continuationToken)
                    && (!int.TryParse(continuationToken, NumberStyles.None, CultureInfo.InvariantCulture, out start) || start > all.Count))
                {
                    throw new Exception("The continuation token '" + continuationToken + "' is not valid.");
                }
                List<BuildDefinition> page = Collection.Page(all, start, Collection.PageSize);
                int next = start + page.Count;
                return new PagedList<BuildDefinition>(page, next < all.Count ? next.ToString(CultureInfo.InvariantCulture) : null);
            });
        }
    }
}

namespace Microsoft.TeamFoundation.Dashboards.WebApi
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class DashboardHttpClient : VssHttpClientBase
    {
        public DashboardHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<DashboardGroup> GetDashboardsAsync(TeamContext teamContext)
        {
            return Collection.Answer(() => new DashboardGroup
            {
                DashboardEntries = Team(teamContext).Dashboards.Select(d => new DashboardGroupEntry { Id = d.Id, Name = d.Name, ETag = d.ETag, Widgets = null }).ToList()
            });
        }

        public Task<WidgetsVersionedList> GetWidgetsAsync(TeamContext teamContext, Guid dashboardId, string eTag = null)
        {
            return Collection.Answer(() =>
            {
                Dashboard dashboard = Team(teamContext).Dashboards.FirstOrDefault(d => d.Id == dashboardId)
                    ?? throw new Exception("The dashboard " + dashboardId + " does not exist.");
                return new WidgetsVersionedList { Widgets = dashboard.Widgets.ToList(), ETag = dashboard.ETag };
            });
        }

        private TeamData Team(TeamContext teamContext)
        {
            return Collection.Project(teamContext.ProjectId.ToString()).Teams.FirstOrDefault(t => t.Id == teamContext.TeamId)
                ?? throw new Exception("The team " + teamContext.TeamId + " does not exist in project " + teamContext.ProjectId + ".");
        }
    }
}

namespace Microsoft.VisualStudio.Services.ExtensionManagement.WebApi
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class ContributionsHttpClient : VssHttpClientBase
    {
        public ContributionsHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<List<InstalledExtension>> GetInstalledExtensionsAsync()
        {
            return Collection.Answer(() => Collection.Extensions.ToList());
        }
    }
}

namespace Microsoft.TeamFoundation.TestManagement.WebApi
{
    using Microsoft.VisualStudio.Services.WebApi;

    public class TestManagementHttpClient : VssHttpClientBase
    {
        public TestManagementHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<List<TestRun>> GetTestRunsAsync(string project, bool? includeRunDetails = null, int? skip = null, int? top = null)
        {
            // The includeRunDetails argument is ignored, and each run carries only its Id.
            return Collection.Answer(() => Collection.Page(Collection.Project(project).TestRuns.Select(r => new TestRun { Id = r.Id }), skip, top));
        }

        public Task<List<TestCaseResult>> GetTestResultsAsync(string project, int runId, int? skip = null, int? top = null)
        {
            return Collection.Answer(() =>
            {
                TestRunData run = Collection.Project(project).TestRuns.FirstOrDefault(r => r.Id == runId)
                    ?? throw new Exception("Test run " + runId + " does not exist in project " + project + ".");
                return Collection.Page(run.Results, skip, top);
            });
        }
    }
}
