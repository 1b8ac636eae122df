// Stand-in for the TFVC and Git REST HTTP clients of the Azure DevOps client package
// Microsoft.TeamFoundationServer.Client (Microsoft.TeamFoundation.SourceControl.WebApi): only the
// members that src/ calls. Every answer is a thin query over the loaded collection
// (StandIn.Collection), returned through Collection.Answer so that a failure arrives as a faulted task.
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using StandIn;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Microsoft.TeamFoundation.SourceControl.WebApi
{
    /// <summary>Path selection shared by the TFVC and Git clients.</summary>
    internal static class ItemPaths
    {
        public static bool Same(string path, string other)
        {
            return string.Equals(path.TrimEnd('/'), other.TrimEnd('/'), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The items strictly below scope that the recursion reaches (None reaches none).</summary>
        public static IEnumerable<T> Below<T>(IEnumerable<T> items, Func<T, string> pathOf, string scope, VersionControlRecursionType recursion)
        {
            string prefix = scope.TrimEnd('/') + "/";
            foreach (T item in items)
            {
                string path = pathOf(item);
                if (recursion == VersionControlRecursionType.None || Same(path, scope) || !StandIn.Collection.IsUnder(path, scope))
                {
                    continue;
                }
                if (recursion == VersionControlRecursionType.Full || path.Substring(prefix.Length).TrimEnd('/').IndexOf('/') < 0)
                {
                    yield return item;
                }
            }
        }
    }

    public class TfvcHttpClient : VssHttpClientBase
    {
        public TfvcHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        /// <summary>The changesets that touched the criteria's path (every one without it), newest first.</summary>
        public Task<List<TfvcChangesetRef>> GetChangesetsAsync(int? skip = null, int? top = null, TfvcChangesetSearchCriteria searchCriteria = null)
        {
            return Collection.Answer(() =>
            {
                IEnumerable<ChangesetData> newestFirst = Collection.ChangesetsUnder(searchCriteria?.ItemPath).AsEnumerable().Reverse();
                return Collection.Page(newestFirst.Select(c => new TfvcChangesetRef { ChangesetId = c.Id }), skip, top);
            });
        }

        public Task<List<TfvcLabelRef>> GetLabelsAsync(TfvcLabelRequestData requestData, int? top = null, int? skip = null)
        {
            return Collection.Answer(() => Collection.Page(Collection.LabelsIn(requestData?.LabelScope).Select(l => new TfvcLabelRef { Name = l.Name, LabelScope = l.Scope }), skip, top));
        }

        /// <summary>The scope item itself followed by the items below it that the recursion reaches.</summary>
        public Task<List<TfvcItem>> GetItemsAsync(string scopePath, VersionControlRecursionType recursionLevel, TfvcVersionDescriptor versionDescriptor = null)
        {
            return Collection.Answer(() =>
            {
                TfvcItem scope = Collection.TfvcItems.FirstOrDefault(i => ItemPaths.Same(i.Path, scopePath));
                if (scope == null && ItemPaths.Same(scopePath, "$/"))
                {
                    scope = new TfvcItem { Path = "$/", IsFolder = true };
                }
                if (scope == null)
                {
                    throw new Exception("VS403405: The item " + scopePath + " could not be found in the repository, or you do not have permission to access it.");
                }
                var items = new List<TfvcItem> { scope };
                items.AddRange(ItemPaths.Below(Collection.TfvcItems, i => i.Path, scopePath, recursionLevel));
                return items.Select(i => new TfvcItem { Path = i.Path, IsFolder = i.IsFolder, Size = i.Size }).ToList();
            });
        }
    }

    public class GitHttpClient : VssHttpClientBase
    {
        public GitHttpClient(Uri baseUrl, VssCredentials credentials, VssClientHttpRequestSettings settings)
            : base(baseUrl, credentials, settings)
        {
        }

        public Task<List<GitRepository>> GetRepositoriesAsync(string project, bool? includeLinks = null)
        {
            return Collection.Answer(() => Collection.Project(project).GitRepositories.Select(r => new GitRepository { Id = r.Id, Name = r.Name }).ToList());
        }

        /// <summary>The items of the default branch at and below scopePath.</summary>
        public Task<List<GitItem>> GetItemsAsync(string project, Guid repositoryId, string scopePath, VersionControlRecursionType recursionLevel)
        {
            return Collection.Answer(() => Items(Branch(Repository(repositoryId), null), scopePath, recursionLevel));
        }

        /// <summary>The items of the branch named by versionDescriptor (the default branch otherwise) at and below scopePath.</summary>
        public Task<List<GitItem>> GetItemsAsync(Guid repositoryId, string scopePath, VersionControlRecursionType recursionLevel, GitVersionDescriptor versionDescriptor = null)
        {
            return Collection.Answer(() => Items(Branch(Repository(repositoryId), versionDescriptor), scopePath, recursionLevel));
        }

        /// <summary>
        /// The commit ids of the branch named by ItemVersion (the default branch otherwise), newest
        /// first; a repository without branches has no commits.
        /// </summary>
        public Task<List<GitCommitRef>> GetCommitsAsync(Guid repositoryId, GitQueryCommitsCriteria searchCriteria, int? skip = null, int? top = null)
        {
            return Collection.Answer(() =>
            {
                RepositoryData repository = Repository(repositoryId);
                if (repository.Branches.Count == 0 && searchCriteria?.ItemVersion == null)
                {
                    return new List<GitCommitRef>();
                }
                BranchData branch = Branch(repository, searchCriteria?.ItemVersion);
                return Collection.Page(branch.Commits.Select(c => new GitCommitRef { CommitId = c }), skip, top);
            });
        }

        /// <summary>One ref per branch, "refs/heads/name", kept when it starts with "refs/" + filter.</summary>
        public Task<List<GitRef>> GetRefsAsync(Guid repositoryId, string filter = null)
        {
            return Collection.Answer(() => Repository(repositoryId).Branches
                .Select(b => new GitRef { Name = "refs/heads/" + b.Name })
                .Where(r => filter == null || r.Name.StartsWith("refs/" + filter, StringComparison.Ordinal))
                .ToList());
        }

        public Task<List<GitPullRequest>> GetPullRequestsByProjectAsync(string project, GitPullRequestSearchCriteria searchCriteria, int? skip = null, int? top = null)
        {
            return Collection.Answer(() =>
            {
                PullRequestStatus? status = searchCriteria?.Status;
                IEnumerable<GitPullRequest> requests = Collection.Project(project).PullRequests
                    .Where(p => status == null || status == PullRequestStatus.All || p.Status == status);
                return Collection.Page(requests, skip, top);
            });
        }

        private RepositoryData Repository(Guid repositoryId)
        {
            RepositoryData repository = Collection.Projects.SelectMany(p => p.GitRepositories).FirstOrDefault(r => r.Id == repositoryId);
            if (repository == null || repository.Unreadable)
            {
                throw new Exception("TF401019: The Git repository with name or identifier " + repositoryId + " does not exist or you do not have permissions for the operation you are attempting.");
            }
            return repository;
        }

        /// <summary>The branch a Branch descriptor names, else the default (first) branch.</summary>
        private static BranchData Branch(RepositoryData repository, GitVersionDescriptor version)
        {
            if (repository.Branches.Count == 0)
            {
                throw new Exception("VS403403: Cannot find any branches for the " + repository.Name + " repository.");
            }
            if (version == null || version.VersionType != GitVersionType.Branch || string.IsNullOrEmpty(version.Version))
            {
                return repository.Branches[0];
            }
            return repository.Branches.FirstOrDefault(b => string.Equals(b.Name, version.Version, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("The branch " + version.Version + " does not exist in the " + repository.Name + " repository.");
        }

        /// <summary>The scope folder itself (the implied root for "/") and the branch's items below it per recursion.</summary>
        private static List<GitItem> Items(BranchData branch, string scopePath, VersionControlRecursionType recursion)
        {
            GitItem scope = ItemPaths.Same(scopePath, "/")
                ? new GitItem { Path = "/", IsFolder = true, GitObjectType = GitObjectType.Tree }
                : branch.Items.FirstOrDefault(i => ItemPaths.Same(i.Path, scopePath))
                    ?? throw new Exception("The path " + scopePath + " does not exist in branch " + branch.Name + ".");
            var items = new List<GitItem> { scope };
            items.AddRange(ItemPaths.Below(branch.Items, i => i.Path, scopePath, recursion));
            return items.Select(Copy).ToList();
        }

        /// <summary>A copy with the object type filled in: Tree for folders, Blob for files, unless the item names another.</summary>
        private static GitItem Copy(GitItem item)
        {
            GitObjectType type = item.GitObjectType != GitObjectType.Bad ? item.GitObjectType : item.IsFolder ? GitObjectType.Tree : GitObjectType.Blob;
            return new GitItem { Path = item.Path, IsFolder = item.IsFolder || type == GitObjectType.Tree, GitObjectType = type };
        }
    }
}
