using DiscoveryUtilityUI.ViewModel;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Server;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

// DoAnalysis writes into the working folder and keeps static state, so runs go one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiscoveryUtilityTests
{
    /// <summary>
    /// Runs the engine as MainWindow.Analyze does, over the collection files in Data/, and reads
    /// the report zip it leaves.
    /// </summary>
    static class Engine
    {
        public static readonly DateTime StartDate = new DateTime(2023, 1, 1);

        public static TfsTeamProjectCollection Collection(string name)
        {
            return new TfsTeamProjectCollection(new Uri(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Data", name + ".json")));
        }

        public static DiscoveryUtility Build(string source, string[] projects, bool dataSize = true, bool configuration = false,
            bool workItem = true, bool versionControl = true, bool commits = false, bool isSourceTFS = false, int? sourceYear = null,
            string target = null, bool isTargetTFS = false, int? targetYear = null, string folderPaths = null)
        {
            TfsTeamProjectCollection sourceCollection = Collection(source);
            TfsTeamProjectCollection targetCollection = target == null ? null : Collection(target);
            // The picker hands over the ticked projects; MainWindow lists the target's projects through SoapClient.
            ProjectInfo[] sourceProjects = SoapClient.GetCollectionProjects(sourceCollection).Where(p => projects.Contains(p.Name)).ToArray();
            ProjectInfo[] targetProjects = targetCollection == null ? null : SoapClient.GetCollectionProjects(targetCollection);
            var errors = new ConcurrentBag<string>();
            return new DiscoveryUtility(sourceCollection, sourceProjects, targetCollection, targetProjects, dataSize, configuration,
                workItem, versionControl, commits, isSourceTFS, isTargetTFS, sourceYear, targetYear, folderPaths, ref errors, StartDate);
        }

        /// <summary>
        /// Runs DoAnalysis in a fresh working folder and returns the report's files, keyed by their
        /// path inside the run folder, each line decoded from Base64.
        /// </summary>
        public static Dictionary<string, string> Run(DiscoveryUtility utility)
        {
            string folder = Path.Combine(Path.GetTempPath(), "discovery-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Directory.SetCurrentDirectory(folder);
            Assert.True(utility.DoAnalysis());
            Assert.False(Directory.Exists(DiscoveryUtility.mainDirectory));
            var report = new Dictionary<string, string>();
            using (ZipArchive zip = ZipFile.OpenRead(DiscoveryUtility.mainDirectory + ".zip"))
            {
                foreach (ZipArchiveEntry entry in zip.Entries.Where(e => e.Length > 0))
                {
                    using (var reader = new StreamReader(entry.Open()))
                    {
                        IEnumerable<string> lines = reader.ReadToEnd().Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)
                            .Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line)));
                        report[entry.FullName.Substring(entry.FullName.IndexOf('/') + 1)] = string.Join("\n", lines);
                    }
                }
            }
            return report;
        }
    }
}
