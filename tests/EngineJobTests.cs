/*
 * Runs the whole analysis engine end to end over the JSON collections under Data/ and checks rows
 * of the report files it zips. Each test builds a DiscoveryUtility through Engine.Build, choosing
 * the source collection, the ticked projects and which parts to analyse. Engine.Run then executes
 * DoAnalysis in a fresh temporary folder and returns each report file's decoded text, keyed by its
 * path inside the run folder. Assertions match literal CSV or text fragments, so a change in
 * column order, date format or status wording breaks them. The engine keeps static state, so these
 * tests rely on the assembly-wide setting in Engine.cs that stops them running in parallel.
 */
using DiscoveryUtilityUI.ViewModel;
using System.Collections.Generic;
using Xunit;

namespace DiscoveryUtilityTests
{
    public class EngineJobTests
    {
        /// <summary>
        /// These are the status texts that end a row. Several asserts stop before this column,
        /// which leaves the date and status of those rows unchecked.
        /// </summary>
        private const string Ok = "Completed Successfully", Failed = "Completed With Errors";

        [Fact]
        public void WorkItemDataSizeOverRest()
        {
            // With versionControl off, the run covers only work item data. isSourceTFS defaults to
            // false, so the cloud collection is read over REST. Most rows show Engine.StartDate, 1
            // January 2023, printed as 01-01-2023.
            Dictionary<string, string> report = Engine.Run(Engine.Build("cloud", new[] { "Alpha" }, versionControl: false));
            string distribution = report["Distribution.csv"];
            Assert.Contains("cloud,Alpha,Bug,Work Item,2,5,01-01-2023," + Ok, distribution);
            Assert.Contains("cloud,Alpha,Task,Work Item,1,1,01-01-2023," + Ok, distribution);
            Assert.Contains("cloud,Alpha,Test Run,Test Entities,2,2,01-01-1970," + Ok, distribution);
            Assert.Contains("cloud,Alpha,Test Result,Test Entities,2,2,01-01-2023," + Ok, distribution);
            Assert.Contains("cloud,Alpha,Build Pipeline - [Type: \"Classic\"],Work Item,2,5,01-01-1970," + Ok, distribution);
            Assert.Contains("cloud,Alpha,Build Pipeline - [Type: \"Yaml\"],Work Item,1,4,01-01-1970," + Ok, distribution);
            // These four rows are matched only up to their two counts, so their date and status
            // columns may hold anything.
            Assert.Contains("cloud,Alpha,Pull Request,Work Item,3,3,", distribution);
            Assert.Contains("cloud,Alpha,Dashboards,Work Item,3,3,", distribution);
            Assert.Contains("cloud,Alpha,Widgets,Work Item,3,3,", distribution);
            Assert.Contains("cloud,Alpha,Queries,Work Item,4,4,", distribution);
            Assert.Contains("cloud,Alpha,19,28,4,4," + Ok, report["WorkItem Overview.csv"]);
        }

        [Fact]
        public void WorkItemDataSizeOverSoap()
        {
            // Setting isSourceTFS with sourceYear 2017 reads the server collection over SOAP.
            // Unlike the REST run, the report gains a Test Suite row and has no Pull Request row
            // at all.
            Dictionary<string, string> report = Engine.Run(Engine.Build("server", new[] { "Alpha" }, versionControl: false, isSourceTFS: true, sourceYear: 2017));
            string distribution = report["Distribution.csv"];
            Assert.Contains("server,Alpha,Bug,Work Item,2,6,01-01-2023," + Ok, distribution);
            Assert.Contains("server,Alpha,Task,Work Item,0,0,01-01-2023," + Ok, distribution);
            Assert.Contains("server,Alpha,Test Run,Test Entities,1,1,", distribution);
            Assert.Contains("server,Alpha,Test Result,Test Entities,1,1,01-01-2023,", distribution);
            Assert.Contains("server,Alpha,Test Suite,Test Entities,2,8,", distribution);
            Assert.DoesNotContain("Pull Request", distribution);
            Assert.Contains("server,Alpha,2,6,4,10," + Ok, report["WorkItem Overview.csv"]);
        }

        [Fact]
        public void TfvcDataSizeOverRestAndSoapAndForAFolder()
        {
            // With two projects in one run, each gets its own row, so the failure on $/Beta leaves
            // the $/Alpha row intact.
            string rest = Engine.Run(Engine.Build("cloud", new[] { "Alpha", "Beta" }, workItem: false))["TFVC Version Control Overview.csv"];
            Assert.Contains("cloud,$/Alpha,3 KB,3,3,3,2," + Ok, rest);
            // $/Beta holds no items: its size fails, its changesets and labels still count.
            Assert.Contains("cloud,$/Beta,,0,0,1,1," + Failed, rest);

            string soap = Engine.Run(Engine.Build("server", new[] { "Alpha" }, workItem: false, isSourceTFS: true))["TFVC Version Control Overview.csv"];
            Assert.Contains("server,$/Alpha,3 KB,2,3,2,1," + Ok, soap);

            // folderPaths narrows the TFVC scope to one folder, so the only row is keyed by
            // $/Alpha/Main and the project root gets no row of its own.
            string folder = Engine.Run(Engine.Build("cloud", new[] { "Alpha" }, workItem: false, folderPaths: "$/Alpha/Main"))["TFVC Version Control Overview.csv"];
            Assert.Contains("cloud,$/Alpha/Main,2 KB,1,2,2,1," + Ok, folder);
            Assert.DoesNotContain("cloud,$/Alpha,", folder);
        }

        [Fact]
        public void GitDataSizeOverRestWithCommitsAndOverSoapWithout()
        {
            // commits: true fills the third count column. The later SOAP run leaves commits off,
            // so its rows show an empty field there, just before the status.
            Dictionary<string, string> rest = Engine.Run(Engine.Build("cloud", new[] { "Alpha" }, workItem: false, commits: true));
            string overview = rest["Git Version Control Overview.csv"];
            Assert.Contains("cloud,Alpha,web,2,2,3," + Ok, overview);
            Assert.Contains("cloud,Alpha,empty,0,0,0," + Ok, overview);
            // An unreadable repository is reported with errors while the others stand.
            Assert.Contains("cloud,Alpha,secret,-1,-1,0," + Failed, overview);
            // The per-project summary counts all three repositories, the unreadable one included.
            // Its commit total of 3 is web's 3, since empty and secret add 0.
            Assert.Contains("Total Git Repositories: 3, Total Commits: 3", rest["Version Control/Alpha.txt"]);

            Dictionary<string, string> soap = Engine.Run(Engine.Build("server", new[] { "Alpha" }, workItem: false, isSourceTFS: true));
            overview = soap["Git Version Control Overview.csv"];
            Assert.Contains("server,Alpha,web,2,3,," + Ok, overview);
            Assert.Contains("server,Alpha,tools,1,1,," + Ok, overview);
            // The summary line ends right after the repository count, with no commit total on it.
            Assert.Contains("Total Git Repositories: 2\n", soap["Version Control/Alpha.txt"]);
        }

        [Fact]
        public void ConfigurationAgainstATarget()
        {
            // A 2020 server source (read over REST) against a cloud target: users are matched by e-mail.
            Dictionary<string, string> mixed = Engine.Run(Engine.Build("server", new[] { "Alpha" }, dataSize: false, configuration: true,
                isSourceTFS: true, sourceYear: 2020, target: "cloud"));
            string template = mixed["Project Template/Alpha.txt"];
            Assert.Contains("Project Template Name: Agile", template);
            Assert.Contains("Project Template Name: Scrum", template);
            Assert.Contains("Source Project Template and Target Project Template are not Same", template);
            string users = mixed["UserDetails/Alpha.txt"];
            // When matched by e-mail, an unmatched source user is printed in braces with both
            // unique name and e-mail. A matched user is printed as name --> e-mail under Matching
            // Users.
            Assert.Contains("User not present in target project: {CORP\\carol, carol@example.com}\nUser not present in source project: bob@example.com", users);
            Assert.Contains("Matching Users: 1\nCORP\\alice --> alice@example.com", users);
            // Priority's type comes from the collection's field list.
            Assert.Equal("Sr. Number,Field Definition Name,Field Type,Lookup Values\n1,Title,String,\"\"\n2,State,LookUp,\"New, Active, Closed\"\n"
                + "3,Priority,Integer,\"\"\n4,Iteration Path,LookUp,\"\"", mixed["Fields Details/Alpha/Bug.csv"]);
            // After a leading 1, the row follows InstalledExtension's PublisherName, Version,
            // RegistrationId, ExtensionName and ExtensionDisplayName, then the status.
            Assert.Contains("1,example,1.2.0,88888888-0000-0000-0000-000000000001,timetracker,Time Tracker," + Ok, mixed["Fields Details/Plugin Details.csv"]);

            // Two servers (a SOAP source): users are compared by unique name.
            Dictionary<string, string> servers = Engine.Run(Engine.Build("server", new[] { "Alpha", "Legacy" }, dataSize: false, configuration: true,
                isSourceTFS: true, target: "cloud", isTargetTFS: true, targetYear: 2020));
            users = servers["UserDetails/Alpha.txt"];
            // Compared by unique name, even alice goes unmatched, because the source lists
            // CORP\alice and the target lists only e-mails. No Matching Users section is written.
            Assert.Contains("User not present in target project: CORP\\alice,CORP\\carol\nUser not present in source project: alice@example.com, bob@example.com", users);
            Assert.DoesNotContain("Matching Users", users);
            // Legacy has no "Process Template" property: its template is guessed from its work item types.
            Assert.Contains("Project Template Name: Microsoft Visual Studio Scrum", servers["Project Template/Legacy.txt"]);
            Assert.Contains("Project with name \"Legacy\" is not present in target collection.", servers["Project Template/Legacy.txt"]);
        }

        [Fact]
        public void CancelledRunCountsNothingAndTheNextRunCountsAgain()
        {
            DiscoveryUtility cancelled = Engine.Build("cloud", new[] { "Alpha" }, versionControl: false);
            // A Cancel click between building the run and starting it.
            DiscoveryUtility.cancellationTokenSource.Cancel();
            // Engine.Run still asserts that DoAnalysis returns true, and the overview file is
            // still written, but it holds no Alpha row.
            Assert.DoesNotContain("cloud,Alpha", Engine.Run(cancelled)["WorkItem Overview.csv"]);

            // Built after the cancel, this run counts the same 19,28,4,4 as
            // WorkItemDataSizeOverRest. So the static cancellation source must not leave later
            // runs cancelled.
            string next = Engine.Run(Engine.Build("cloud", new[] { "Alpha" }, versionControl: false))["WorkItem Overview.csv"];
            Assert.Contains("cloud,Alpha,19,28,4,4," + Ok, next);
        }
    }
}
