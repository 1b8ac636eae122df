// Stand-in for the Azure DevOps Server / TFS host that the client SDK talks to: one JSON file is one
// project collection, loaded once per file and shared by every SOAP service and HTTP client built
// from the same uri. Everything the stand-in answers is computed from what this file holds.
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.TeamFoundation.Dashboards.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.WebApi;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi.Models;
using Microsoft.VisualStudio.Services.ExtensionManagement.WebApi;
using Newtonsoft.Json;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace StandIn
{
    public class Collection
    {
        private static readonly ConcurrentDictionary<string, Collection> loaded = new ConcurrentDictionary<string, Collection>();

        /// <summary>More WIQL results than this fail with VS402337.</summary>
        public int WiqlResultLimit { get; set; } = 20000;
        /// <summary>Page size of answers paged by continuation token.</summary>
        public int PageSize { get; set; } = 100;
        public List<ProjectData> Projects { get; set; } = new List<ProjectData>();
        public List<WorkItemField> Fields { get; set; } = new List<WorkItemField>();
        public List<WorkItemData> WorkItems { get; set; } = new List<WorkItemData>();
        public List<TfvcItem> TfvcItems { get; set; } = new List<TfvcItem>();
        public List<ChangesetData> Changesets { get; set; } = new List<ChangesetData>();
        public List<LabelData> Labels { get; set; } = new List<LabelData>();
        public List<IdentityData> Identities { get; set; } = new List<IdentityData>();
        public List<InstalledExtension> Extensions { get; set; } = new List<InstalledExtension>();

        /// <summary>The uri names the collection file (a path or a file: uri).</summary>
        public static Collection Load(Uri uri)
        {
            string path = Path.GetFullPath(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
            return loaded.GetOrAdd(path, p => JsonConvert.DeserializeObject<Collection>(File.ReadAllText(p)));
        }

        public ProjectData Project(string nameOrId)
        {
            return Projects.FirstOrDefault(p => string.Equals(p.Name, nameOrId, StringComparison.OrdinalIgnoreCase) || p.Id.ToString() == nameOrId)
                ?? throw new Exception("VS800075: The project with id '" + nameOrId + "' does not exist, or you do not have permission to access it.");
        }

        public IdentityData Identity(string id)
        {
            return Identities.FirstOrDefault(i => i.Id == id) ?? throw new Exception("Identity not found: " + id);
        }

        private static readonly Regex condition = new Regex(@"\[([\w.]+)\]\s*(<=|>=|=|<|>|IN)\s*(\((?:\s*'(?:[^']|'')*'\s*,?)*\)|'(?:[^']|'')*')", RegexOptions.IgnoreCase);
        private static readonly Regex literal = new Regex("'((?:[^']|'')*)'");

        /// <summary>
        /// Runs a WIQL query of the form SELECT ... FROM WorkItems WHERE a AND b ..., with conditions on
        /// [System.TeamProject], [System.WorkItemType] and [System.AuthorizedDate] (dates written
        /// 'yyyy-MM-dd HH:mm:ss.fff GMT'). More matches than WiqlResultLimit fail with VS402337.
        /// </summary>
        public List<WorkItemData> QueryWorkItems(string wiql)
        {
            IEnumerable<WorkItemData> result = WorkItems;
            foreach (Match match in condition.Matches(wiql))
            {
                string field = match.Groups[1].Value, op = match.Groups[2].Value.ToUpperInvariant();
                List<string> values = literal.Matches(match.Groups[3].Value).Cast<Match>().Select(m => m.Groups[1].Value.Replace("''", "'")).ToList();
                switch (field)
                {
                    case "System.TeamProject":
                        result = result.Where(w => values.Contains(w.Project, StringComparer.OrdinalIgnoreCase)).ToList();
                        break;
                    case "System.WorkItemType":
                        result = result.Where(w => values.Contains(w.Type, StringComparer.OrdinalIgnoreCase)).ToList();
                        break;
                    case "System.AuthorizedDate":
                        DateTime date = DateTime.ParseExact(values[0], "yyyy-MM-dd HH:mm:ss.fff 'GMT'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
                        result = result.Where(w => Compare(w.AuthorizedDate.CompareTo(date), op)).ToList();
                        break;
                    default:
                        throw new Exception("TF51005: The query references a field that does not exist: " + field);
                }
            }
            List<WorkItemData> items = result.OrderBy(w => w.Id).ToList();
            if (items.Count > WiqlResultLimit)
            {
                throw new Exception("VS402337: The number of work items returned exceeds the size limit of " + WiqlResultLimit + ".");
            }
            return items;
        }

        private static bool Compare(int order, string op)
        {
            switch (op)
            {
                case "=": return order == 0;
                case ">": return order > 0;
                case ">=": return order >= 0;
                case "<": return order < 0;
                default: return order <= 0;
            }
        }

        /// <summary>The TFVC items at or below path.</summary>
        public List<TfvcItem> TfvcItemsUnder(string path) => TfvcItems.Where(i => IsUnder(i.Path, path)).ToList();

        /// <summary>The changesets, oldest first, that touched path or anything below it.</summary>
        public List<ChangesetData> ChangesetsUnder(string path) => Changesets.Where(c => c.Paths.Any(p => IsUnder(p, path))).OrderBy(c => c.Id).ToList();

        /// <summary>The labels whose scope lies at or below scope; a null scope gives every label.</summary>
        public List<LabelData> LabelsIn(string scope) => Labels.Where(l => IsUnder(l.Scope, scope)).ToList();

        /// <summary>True when path is scope itself or lies below it (TFVC and Git paths ignore case).</summary>
        public static bool IsUnder(string path, string scope)
        {
            if (scope == null) return true;
            string trimmed = scope.TrimEnd('/');
            return string.Equals(path, scope, StringComparison.OrdinalIgnoreCase) || string.Equals(path, trimmed, StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(trimmed + "/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The items of one page asked for by top and skip.</summary>
        public static List<T> Page<T>(IEnumerable<T> items, int? skip, int? top)
        {
            return items.Skip(skip ?? 0).Take(top ?? int.MaxValue).ToList();
        }

        /// <summary>An HTTP answer: a failure arrives as a faulted task, read by .Result as AggregateException.</summary>
        public static Task<T> Answer<T>(Func<T> compute)
        {
            try
            {
                return Task.FromResult(compute());
            }
            catch (Exception e)
            {
                return Task.FromException<T>(e);
            }
        }
    }

    public class ProjectData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>Null for a project that has no "Process Template" property.</summary>
        public string ProcessTemplate { get; set; }
        public bool TfvcEnabled { get; set; }
        public bool GitEnabled { get; set; }
        public List<WorkItemTypeData> WorkItemTypes { get; set; } = new List<WorkItemTypeData>();
        public List<RepositoryData> GitRepositories { get; set; } = new List<RepositoryData>();
        public List<GitPullRequest> PullRequests { get; set; } = new List<GitPullRequest>();
        public List<BuildDefinition> BuildDefinitions { get; set; } = new List<BuildDefinition>();
        public List<TeamData> Teams { get; set; } = new List<TeamData>();
        /// <summary>The root folders of the query tree, each with its whole subtree.</summary>
        public List<QueryHierarchyItem> Queries { get; set; } = new List<QueryHierarchyItem>();
        public List<TestRunData> TestRuns { get; set; } = new List<TestRunData>();
        public List<TestSuiteData> TestSuites { get; set; } = new List<TestSuiteData>();
        /// <summary>Ids of the identities that are this project's application groups.</summary>
        public List<string> ApplicationGroups { get; set; } = new List<string>();

        public Uri Uri => new Uri("vstfs:///Classification/TeamProject/" + Id);
    }

    public class WorkItemTypeData
    {
        public string Name { get; set; }
        public List<FieldData> Fields { get; set; } = new List<FieldData>();
    }

    /// <summary>A field of a work item type; Type names a member of the SOAP FieldType enum.</summary>
    public class FieldData
    {
        public string Name { get; set; }
        public string ReferenceName { get; set; }
        public string Type { get; set; }
        public List<string> AllowedValues { get; set; } = new List<string>();
    }

    public class WorkItemData
    {
        public int Id { get; set; }
        public string Project { get; set; }
        public string Type { get; set; }
        public int Rev { get; set; }
        public DateTime AuthorizedDate { get; set; }
    }

    public class ChangesetData
    {
        public int Id { get; set; }
        /// <summary>The server paths the changeset touched.</summary>
        public List<string> Paths { get; set; } = new List<string>();
    }

    public class LabelData
    {
        public string Name { get; set; }
        public string Scope { get; set; }
    }

    public class RepositoryData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        /// <summary>A repository that the user cannot read fails with TF401019.</summary>
        public bool Unreadable { get; set; }
        /// <summary>The first branch is the default branch.</summary>
        public List<BranchData> Branches { get; set; } = new List<BranchData>();
    }

    public class BranchData
    {
        public string Name { get; set; }
        /// <summary>Files and folders below the root "/", which is implied.</summary>
        public List<GitItem> Items { get; set; } = new List<GitItem>();
        /// <summary>Commit ids reachable from the branch, newest first.</summary>
        public List<string> Commits { get; set; } = new List<string>();
    }

    public class TeamData
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public List<Dashboard> Dashboards { get; set; } = new List<Dashboard>();
    }

    public class TestRunData
    {
        public int Id { get; set; }
        /// <summary>0 for a run that belongs to no test plan.</summary>
        public int TestPlanId { get; set; }
        public List<TestCaseResult> Results { get; set; } = new List<TestCaseResult>();
    }

    public class TestSuiteData
    {
        public int Id { get; set; }
        public int Revision { get; set; }
    }

    public class IdentityData
    {
        public string Id { get; set; }
        public string UniqueName { get; set; }
        public string DisplayName { get; set; }
        public bool IsContainer { get; set; }
        /// <summary>Null when the identity has no "Mail" property.</summary>
        public string Mail { get; set; }
        /// <summary>Ids of the direct members of a group.</summary>
        public List<string> Members { get; set; } = new List<string>();
    }
}
