/*
 * Defines shared label strings for entity names and categories. EntityDetail uses TEST_ENTITIES,
 * LABELS, CHANGE_SET and WORK_ITEM as the categories it assigns. All but WI_COMMENT are mutable
 * static fields, so assigning one changes it for every reader.
 */
using DiscoveryUtilityUI.Model;
using Microsoft.TeamFoundation.Build.WebApi;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Core.WebApi;
using Microsoft.TeamFoundation.SourceControl.WebApi;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.TeamFoundation.WorkItemTracking.WebApi;
using Microsoft.VisualStudio.Services.Common;
using Microsoft.VisualStudio.Services.WebApi;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using static DiscoveryUtilityUI.ViewModel.DiscoveryUtility;
using Task = System.Threading.Tasks.Task;

namespace DiscoveryUtilityUI.ViewModel
{
    class TFSConstants
    {
        public static string TESTSUITE = "Test Suite";
        public static string TESTPLAN = "Test Plan";
        public static string ITERATIONPATH = "Iteration Path";
        public static string AREAPATH = "Area Path";
        /// <summary>
        /// Category text given to test suites, runs, results and plans.
        /// </summary>
        public static string TEST_ENTITIES = "Test Entities";
        public static string WORK_ITEM = "Work Item";
        public static string CHANGE_SET = "ChangeSet";
        public static string LABELS = "Labels";
        /// <summary>
        /// Unlike the other members this is a compile-time constant, so it can be used where a
        /// constant expression is required.
        /// </summary>
        public const string WI_COMMENT = "History";
    }
}
