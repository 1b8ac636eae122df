/*
 * Records one Git repository's name, id, file and folder counts, commit count and size. Only the
 * commit count is left for callers to fill afterwards.
 */
using System;

namespace DiscoveryUtilityUI.Model
{
    class GitRepoDetail
    {
        private string repoName;
        private Guid repoId;
        private long commits;
        private long files;
        private long folders;
        private long size;

        /// <summary>
        /// Files come before folders in the parameter list; size defaults to 0 when omitted.
        /// </summary>
        public GitRepoDetail(string repoName, Guid repoId, long filesCount, long foldersCount, long size=0)
        {
            this.repoName = repoName;
            this.repoId = repoId;
            this.files = filesCount;
            this.folders = foldersCount;
            // Always starts at 0; the real count has to be written later through Commits.
            this.commits = 0;
            this.size = size;
        }

        public string RepoName { get => repoName; set => repoName = value; }
        public Guid RepoId { get => repoId; set => repoId = value; }
        public long Commits { get => commits; set => commits = value; }
        public long Files { get => files; set => files = value; }
        public long Folders { get => folders; set => folders = value; }
        public long Size { get => size; set => size = value; }

    }
}
