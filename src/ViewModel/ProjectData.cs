/*
 * Gathers the discovery results for one project in a collection. These are totals for work items,
 * revisions, test entities, changesets, labels, Git repos and repository size, plus per-entity and
 * per-repo detail lists and one success flag per analysis area. Each analysis area reports through
 * its own update method. That method overwrites its totals but appends its detail rows, so one
 * instance collects rows from several passes. Clone returns a copy whose lists can grow without
 * touching the source.
 */
using DiscoveryUtilityUI.Model;
using System.Collections.Generic;

namespace DiscoveryUtilityUI.ViewModel
{
    class ProjectData
    {
        private string collectionName;
        private string projectName;
        /// <summary>
        /// Kept as text exactly as passed to updateRepoSizeData, not as a number.
        /// </summary>
        private string reposize;
        private long totalFolders;
        private long totalFiles;
        private int totalWorkItems;
        private int totalRevisions;
        private int totalTestEntities;
        private int totalTestRevisions;
        private int totalChangeSets;
        private int totalLabels;
        private int totalGitRepos;
        private List<EntityDetail> entityDetails;
        private List<GitRepoDetail> gitRepoDetails;
        /// <summary>
        /// All three flags start true; updateWorkItemData sets only the work item flag, and the
        /// other two are changed only through their properties.
        /// </summary>
        private bool isWorkItemAnalysisSuccessfull = true, isTfvcAnalysisSuccessfull = true, isGitAnalysisSuccessfull = true;

        /// <summary>
        /// Only the names are set here; counts start at zero, both lists at null and the flags at
        /// true.
        /// </summary>
        public ProjectData(string collectionName, string projectName)
        {
            CollectionName = collectionName;
            ProjectName = projectName;
        }

        /// <summary>
        /// Overwrites the work item and test totals and the work item flag, then appends the given
        /// entity rows to any already held instead of replacing them.
        /// </summary>
        public void updateWorkItemData(int totalWorkItems, int totalRevisions, int totalTestEntities, int totalTestRevisions, List<EntityDetail> entityDetails, bool isWorkItemAnalysisSuccessfull)
        {
            TotalWorkItems = totalWorkItems;
            TotalRevisions = totalRevisions;
            TotalTestEntities = totalTestEntities;
            TotalTestRevisions = totalTestRevisions;
            this.isWorkItemAnalysisSuccessfull = isWorkItemAnalysisSuccessfull;
            updateEntityDetailsList(entityDetails);
        }

        /// <summary>
        /// Overwrites the changeset and label totals and appends entity rows; the TFVC success flag
        /// is left unchanged.
        /// </summary>
        public void updateChangeSetData(int totalChangeSets, int totalLabels, List<EntityDetail> entityDetails)
        {
            TotalChangeSets = totalChangeSets;
            TotalLabels = totalLabels;
            updateEntityDetailsList(entityDetails);
        }

        /// <summary>
        /// Overwrites the repo total, then merges entity rows and repo rows under the same append
        /// rules.
        /// </summary>
        public void updateGitRepoData(int totalGitRepos, List<EntityDetail> entityDetails, List<GitRepoDetail> gitRepoDetails)
        {
            TotalGitRepos = totalGitRepos;
            updateEntityDetailsList(entityDetails);
            updateGitRepoDetailsList(gitRepoDetails);
        }

        /// <summary>
        /// Replaces the size text and both counts outright; nothing is accumulated.
        /// </summary>
        public void updateRepoSizeData(string reposize, long totalFolders, long totalFiles)
        {
            RepoSize = reposize;
            TotalFolders = totalFolders;
            TotalFiles = totalFiles;
        }


        public string CollectionName
        {
            get
            {
                return collectionName;
            }

            set
            {
                collectionName = value;
            }
        }

        public string ProjectName
        {
            get
            {
                return projectName;
            }

            set
            {
                projectName = value;
            }
        }

        public string RepoSize
        {
            get
            {
                return reposize;
            }

            set
            {
                reposize = value;
            }
        }

        public long TotalFolders
        {
            get
            {
                return totalFolders;
            }

            set
            {
                totalFolders = value;
            }
        }

        public long TotalFiles
        {
            get
            {
                return totalFiles;
            }

            set
            {
                totalFiles = value;
            }
        }

        public int TotalWorkItems
        {
            get
            {
                return totalWorkItems;
            }

            set
            {
                totalWorkItems = value;
            }
        }

        public int TotalRevisions
        {
            get
            {
                return totalRevisions;
            }

            set
            {
                totalRevisions = value;
            }
        }
        public int TotalTestEntities
        {
            get
            {
                return totalTestEntities;
            }

            set
            {
                totalTestEntities = value;
            }
        }
        public int TotalTestRevisions
        {
            get
            {
                return totalTestRevisions;
            }

            set
            {
                totalTestRevisions = value;
            }
        }

        public int TotalChangeSets
        {
            get
            {
                return totalChangeSets;
            }

            set
            {
                totalChangeSets = value;
            }
        }

        public int TotalLabels
        {
            get
            {
                return totalLabels;
            }

            set
            {
                totalLabels = value;
            }
        }

        public int TotalGitRepos
        {
            get
            {
                return totalGitRepos;
            }

            set
            {
                totalGitRepos = value;
            }
        }

        /// <summary>
        /// Stays null until the first non-empty list is merged in or a list is assigned.
        /// </summary>
        public List<EntityDetail> EntityDetails
        {
            get
            {
                return entityDetails;
            }

            set
            {
                entityDetails = value;
            }
        }

        public List<GitRepoDetail> GitRepoDetails
        {
            get
            {
                return gitRepoDetails;
            }

            set
            {
                gitRepoDetails = value;
            }
        }

        public bool IsWorkItemAnalysisSuccessfull
        {
            get
            {
                return isWorkItemAnalysisSuccessfull;
            }

            set
            {
                isWorkItemAnalysisSuccessfull = value;
            }
        }

        public bool IsGitAnalysisSuccessfull
        {
            get
            {
                return isGitAnalysisSuccessfull;
            }

            set
            {
                isGitAnalysisSuccessfull = value;
            }
        }

        public bool IsTfvcAnalysisSuccessfull
        {
            get
            {
                return isTfvcAnalysisSuccessfull;
            }

            set
            {
                isTfvcAnalysisSuccessfull = value;
            }
        }

        /// <summary>
        /// Null or empty input leaves the list untouched. When the current list is null or empty,
        /// the incoming list object is adopted by reference, not copied, so later AddRange calls
        /// also grow the caller's list. Example: starting from null, adding [A, B] makes the
        /// property point at that same list; adding [C] next turns it into [A, B, C].
        /// </summary>
        private void updateEntityDetailsList(List<EntityDetail> entityDetailsToBeAdded)
        {
            if (entityDetailsToBeAdded != null && entityDetailsToBeAdded.Count > 0)
            {
                if (EntityDetails == null || EntityDetails.Count == 0)
                {
                    EntityDetails = entityDetailsToBeAdded;
                }
                else
                {
                    EntityDetails.AddRange(entityDetailsToBeAdded);
                }
            }
        }

        /// <summary>
        /// Uses the same merge rules as updateEntityDetailsList, applied to repo rows, including
        /// adopting the first non-empty list by reference.
        /// </summary>
        private void updateGitRepoDetailsList(List<GitRepoDetail> gitRepoDetailsToBeAdded)
        {
            if (gitRepoDetailsToBeAdded != null && gitRepoDetailsToBeAdded.Count > 0)
            {
                if (GitRepoDetails == null || GitRepoDetails.Count == 0)
                {
                    GitRepoDetails = gitRepoDetailsToBeAdded;
                }
                else
                {
                    GitRepoDetails.AddRange(gitRepoDetailsToBeAdded);
                }
            }
        }

        /// <summary>
        /// Copies the counts, names, success flags and both detail lists. The lists are new
        /// instances, so appending to the clone leaves the source unchanged.
        /// </summary>
        public static ProjectData Clone(ProjectData dataToClone)
        {
            // Names go through the constructor; every other value is copied property by property.
            ProjectData clonedData = new ProjectData(dataToClone.CollectionName, dataToClone.ProjectName);
            clonedData.RepoSize = dataToClone.RepoSize;
            clonedData.TotalFolders = dataToClone.TotalFolders;
            clonedData.TotalFiles = dataToClone.TotalFiles;
            clonedData.TotalWorkItems = dataToClone.TotalWorkItems;
            clonedData.TotalRevisions = dataToClone.TotalRevisions;
            clonedData.TotalTestEntities = dataToClone.TotalTestEntities;
            clonedData.TotalTestRevisions = dataToClone.TotalTestRevisions;
            clonedData.TotalChangeSets = dataToClone.TotalChangeSets;
            clonedData.TotalLabels = dataToClone.TotalLabels;
            clonedData.TotalGitRepos = dataToClone.TotalGitRepos;
            // Only the lists are new; the EntityDetail and GitRepoDetail objects inside are
            // shared, so editing an element through the clone also changes it in the source.
            clonedData.EntityDetails = dataToClone.EntityDetails == null ? null : new List<EntityDetail>(dataToClone.EntityDetails);
            clonedData.GitRepoDetails = dataToClone.GitRepoDetails == null ? null : new List<GitRepoDetail>(dataToClone.GitRepoDetails);
            clonedData.IsWorkItemAnalysisSuccessfull = dataToClone.IsWorkItemAnalysisSuccessfull;
            clonedData.IsTfvcAnalysisSuccessfull = dataToClone.IsTfvcAnalysisSuccessfull;
            clonedData.IsGitAnalysisSuccessfull = dataToClone.IsGitAnalysisSuccessfull;
            return clonedData;
        }

    }
}
