// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.TestManagement.Client):
// the test management service with a project's test results, runs and suites.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Microsoft.TeamFoundation.TestManagement.Client
{
    public interface ITestManagementService
    {
        ITestManagementTeamProject GetTeamProject(string projectName);
    }

    public interface ITestManagementTeamProject
    {
        ITestCaseResultHelper TestResults { get; }

        ITestRunHelper TestRuns { get; }

        ITestSuiteHelper TestSuites { get; }
    }

    public interface ITestCaseResultHelper
    {
        IEnumerable<ITestCaseResult> Query(string query);
    }

    public interface ITestRunHelper
    {
        IEnumerable<ITestRun> Query(string query);
    }

    public interface ITestSuiteHelper
    {
        ITestSuiteCollection Query(string query);
    }

    public interface ITestCaseResult
    {
        DateTime DateStarted { get; }
    }

    public interface ITestRun
    {
        int Id { get; }

        int TestPlanId { get; }
    }

    public interface ITestSuiteBase
    {
        int Id { get; }

        int Revision { get; }
    }

    public interface ITestSuiteCollection : IEnumerable<ITestSuiteBase>
    {
    }

    internal class TestManagementService : ITestManagementService
    {
        private readonly StandIn.Collection collection;

        public TestManagementService(StandIn.Collection collection)
        {
            this.collection = collection;
        }

        public ITestManagementTeamProject GetTeamProject(string projectName)
        {
            return new TestManagementTeamProject(collection.Project(projectName));
        }
    }

    /// <summary>One project's test data; it answers all three kinds of query.</summary>
    internal class TestManagementTeamProject : ITestManagementTeamProject, ITestCaseResultHelper, ITestRunHelper, ITestSuiteHelper
    {
        private static readonly Regex whereClause = new Regex(@"\bwhere\b", RegexOptions.IgnoreCase);
        private static readonly Regex planCondition = new Regex(@"\bwhere\s+TestPlanId\s*>\s*(\d+)\s*$", RegexOptions.IgnoreCase);
        private readonly StandIn.ProjectData project;

        public TestManagementTeamProject(StandIn.ProjectData project)
        {
            this.project = project;
        }

        public ITestCaseResultHelper TestResults => this;

        public ITestRunHelper TestRuns => this;

        public ITestSuiteHelper TestSuites => this;

        IEnumerable<ITestCaseResult> ITestCaseResultHelper.Query(string query)
        {
            // Results come from the matching runs, so the TestPlanId condition selects results by
            // their run's plan, and each result carries only DateStarted.
            return RunsFor(query).SelectMany(r => r.Results).Select(r => new TestCaseResult(r.StartedDate)).ToList();
        }

        IEnumerable<ITestRun> ITestRunHelper.Query(string query)
        {
            return RunsFor(query).Select(r => new TestRun(r.Id, r.TestPlanId)).ToList();
        }

        ITestSuiteCollection ITestSuiteHelper.Query(string query)
        {
            // Any where clause makes this throw NotSupportedException, while the real service
            // evaluates the conditions of a suite query.
            if (whereClause.IsMatch(query))
            {
                throw new NotSupportedException("The stand-in reads test suites without conditions only: " + query);
            }
            return new TestSuiteCollection(project.TestSuites.Select(s => (ITestSuiteBase)new TestSuite(s.Id, s.Revision)).ToList());
        }

        /// <summary>The runs a query over runs or results asks for: all, or those whose plan id is above a number.</summary>
        private IEnumerable<StandIn.TestRunData> RunsFor(string query)
        {
            Match match = planCondition.Match(query);
            if (match.Success)
            {
                int planId = int.Parse(match.Groups[1].Value);
                return project.TestRuns.Where(r => r.TestPlanId > planId);
            }
            // Only a trailing condition TestPlanId > n is understood, for results as for runs; any
            // other where clause throws NotSupportedException here, whereas the real service
            // evaluates the whole query.
            if (whereClause.IsMatch(query))
            {
                throw new NotSupportedException("The stand-in reads only the condition TestPlanId > n: " + query);
            }
            return project.TestRuns;
        }

        private class TestCaseResult : ITestCaseResult
        {
            public TestCaseResult(DateTime dateStarted)
            {
                DateStarted = dateStarted;
            }

            public DateTime DateStarted { get; }
        }

        private class TestRun : ITestRun
        {
            public TestRun(int id, int testPlanId)
            {
                Id = id;
                TestPlanId = testPlanId;
            }

            public int Id { get; }

            public int TestPlanId { get; }
        }

        private class TestSuite : ITestSuiteBase
        {
            public TestSuite(int id, int revision)
            {
                Id = id;
                Revision = revision;
            }

            public int Id { get; }

            public int Revision { get; }
        }

        private class TestSuiteCollection : ITestSuiteCollection
        {
            private readonly List<ITestSuiteBase> suites;

            public TestSuiteCollection(List<ITestSuiteBase> suites)
            {
                this.suites = suites;
            }

            public IEnumerator<ITestSuiteBase> GetEnumerator() => suites.GetEnumerator();

            IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        }
    }
}
