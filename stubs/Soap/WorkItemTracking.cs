// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.WorkItemTracking.Client):
// the work item store with its projects, work item types, fields and WIQL queries.
using Microsoft.TeamFoundation.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    public class WorkItemStore
    {
        internal WorkItemStore(StandIn.Collection collection)
        {
            Collection = collection;
            Projects = new ProjectCollection(collection);
        }

        internal StandIn.Collection Collection { get; }

        public ProjectCollection Projects { get; }
    }

    public class ProjectCollection
    {
        private readonly StandIn.Collection collection;

        internal ProjectCollection(StandIn.Collection collection)
        {
            this.collection = collection;
        }

        /// <summary>The project of that name; an unknown name throws.</summary>
        public Project this[string projectName] => new Project(collection.Project(projectName));
    }

    public class Project
    {
        private readonly StandIn.ProjectData data;

        internal Project(StandIn.ProjectData data)
        {
            this.data = data;
            WorkItemTypes = new WorkItemTypeCollection(data.WorkItemTypes.Select(t => new WorkItemType(t)).ToList());
        }

        public string Name => data.Name;

        public Uri Uri => data.Uri;

        public WorkItemTypeCollection WorkItemTypes { get; }
    }

    public class WorkItemTypeCollection : IEnumerable<WorkItemType>
    {
        private readonly List<WorkItemType> types;

        internal WorkItemTypeCollection(List<WorkItemType> types)
        {
            this.types = types;
        }

        public int Count => types.Count;

        public WorkItemType this[string typeName] =>
            types.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.OrdinalIgnoreCase))
            ?? throw new Exception("TF26007: The work item type " + typeName + " does not exist.");

        public IEnumerator<WorkItemType> GetEnumerator() => types.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItemType
    {
        internal WorkItemType(StandIn.WorkItemTypeData data)
        {
            Name = data.Name;
            FieldDefinitions = new FieldDefinitionCollection(data.Fields.Select(f => new FieldDefinition(f)).ToList());
        }

        public string Name { get; }

        public FieldDefinitionCollection FieldDefinitions { get; }
    }

    public class FieldDefinitionCollection : IEnumerable<FieldDefinition>
    {
        private readonly List<FieldDefinition> fields;

        internal FieldDefinitionCollection(List<FieldDefinition> fields)
        {
            this.fields = fields;
        }

        public IEnumerator<FieldDefinition> GetEnumerator() => fields.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class FieldDefinition
    {
        internal FieldDefinition(StandIn.FieldData data)
        {
            Name = data.Name;
            ReferenceName = data.ReferenceName;
            // A field with no type in the data gets FieldType.String, the enum's default value.
            FieldType = string.IsNullOrEmpty(data.Type) ? default : (FieldType)Enum.Parse(typeof(FieldType), data.Type, true);
            AllowedValues = new AllowedValuesCollection(data.AllowedValues ?? new List<string>());
        }

        public string Name { get; }

        public string ReferenceName { get; }

        public FieldType FieldType { get; }

        public AllowedValuesCollection AllowedValues { get; }
    }

    public class AllowedValuesCollection : IEnumerable<string>
    {
        private readonly List<string> values;

        internal AllowedValuesCollection(List<string> values)
        {
            this.values = values;
        }

        public int Count => values.Count;

        public IEnumerator<string> GetEnumerator() => values.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public enum FieldType
    {
        String,
        Integer,
        DateTime,
        PlainText,
        Html,
        TreePath,
        History,
        Double,
        Guid,
        Boolean,
        Identity
    }

    public class Query
    {
        private readonly WorkItemStore store;
        private readonly string wiql;

        public Query(WorkItemStore store, string wiql)
        {
            this.store = store;
            this.wiql = wiql;
        }

        /// <summary>Runs the query at once; a failure (such as VS402337) throws here.</summary>
        public ICancelableAsyncResult BeginQuery()
        {
            // The WIQL runs synchronously inside BeginQuery and the returned result is already
            // complete, so its wait handle is set from the start and EndQuery never waits; the
            // real store runs the query in the background.
            StandIn.Collection collection = store.Collection;
            var types = new Dictionary<(string, string), WorkItemType>();
            List<WorkItem> items = collection.QueryWorkItems(wiql)
                .Select(w => new WorkItem(w.Id, TypeOf(collection, types, w), w.Rev))
                .ToList();
            return new CompletedQuery(new WorkItemCollection(items));
        }

        public WorkItemCollection EndQuery(ICancelableAsyncResult result)
        {
            return ((CompletedQuery)result).Result;
        }

        private static WorkItemType TypeOf(StandIn.Collection collection, Dictionary<(string, string), WorkItemType> types, StandIn.WorkItemData item)
        {
            var key = (item.Project.ToUpperInvariant(), item.Type.ToUpperInvariant());
            if (!types.TryGetValue(key, out WorkItemType type))
            {
                // A work item whose type the project does not list gets a type of that name with
                // no fields, instead of an error.
                StandIn.WorkItemTypeData data = collection.Project(item.Project).WorkItemTypes
                    .FirstOrDefault(t => string.Equals(t.Name, item.Type, StringComparison.OrdinalIgnoreCase))
                    ?? new StandIn.WorkItemTypeData { Name = item.Type };
                type = new WorkItemType(data);
                types.Add(key, type);
            }
            return type;
        }

        private class CompletedQuery : ICancelableAsyncResult
        {
            public CompletedQuery(WorkItemCollection result)
            {
                Result = result;
            }

            public WorkItemCollection Result { get; }

            public object AsyncState => null;

            public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);

            public bool CompletedSynchronously => true;

            public bool IsCompleted => true;
        }
    }

    public class WorkItemCollection : IEnumerable<WorkItem>
    {
        private readonly List<WorkItem> items;

        internal WorkItemCollection(List<WorkItem> items)
        {
            this.items = items;
        }

        public int Count => items.Count;

        public IEnumerator<WorkItem> GetEnumerator() => items.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class WorkItem
    {
        /// <summary>
        /// Only id, type and revision are held here; the real WorkItem also carries its fields,
        /// title, state and more.
        /// </summary>
        internal WorkItem(int id, WorkItemType type, int rev)
        {
            Id = id;
            Type = type;
            Rev = rev;
        }

        public int Id { get; }

        public WorkItemType Type { get; }

        public int Rev { get; }
    }
}
