// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.Server): the
// common structure service, which lists the collection's projects and their properties.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.Server
{
    public class ProjectInfo
    {
        internal ProjectInfo(StandIn.ProjectData project)
        {
            Name = project.Name;
            Uri = project.Uri.AbsoluteUri;
        }

        public string Name { get; }

        public string Uri { get; }
    }

    public class ProjectProperty
    {
        internal ProjectProperty(string name, string value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; }

        public string Value { get; }
    }

    public interface ICommonStructureService
    {
        ProjectInfo[] ListAllProjects();

        void GetProjectProperties(string projectUri, out string name, out string state, out int templateId, out ProjectProperty[] properties);
    }

    internal class CommonStructureService : ICommonStructureService
    {
        private readonly StandIn.Collection collection;

        public CommonStructureService(StandIn.Collection collection)
        {
            this.collection = collection;
        }

        public ProjectInfo[] ListAllProjects()
        {
            return collection.Projects.Select(p => new ProjectInfo(p)).ToArray();
        }

        public void GetProjectProperties(string projectUri, out string name, out string state, out int templateId, out ProjectProperty[] properties)
        {
            StandIn.ProjectData project = ProjectByUri(collection, projectUri);
            name = project.Name;
            // The state is always "WellFormed" and templateId always 0. Only the process template
            // and the two source control flags are listed, while the real service reads the
            // project's state and its full property set from the server.
            state = "WellFormed";
            templateId = 0;
            var list = new List<ProjectProperty>();
            if (project.ProcessTemplate != null)
            {
                list.Add(new ProjectProperty("Process Template", project.ProcessTemplate));
            }
            list.Add(new ProjectProperty("SourceControlTfvcEnabled", project.TfvcEnabled ? "True" : "False"));
            list.Add(new ProjectProperty("SourceControlGitEnabled", project.GitEnabled ? "True" : "False"));
            properties = list.ToArray();
        }

        /// <summary>The project whose vstfs uri this is; an unknown uri throws.</summary>
        internal static StandIn.ProjectData ProjectByUri(StandIn.Collection collection, string projectUri)
        {
            string absolute = new Uri(projectUri).AbsoluteUri;
            return collection.Projects.FirstOrDefault(p => string.Equals(p.Uri.AbsoluteUri, absolute, StringComparison.OrdinalIgnoreCase))
                ?? throw new Exception("TF200016: The following project does not exist: " + projectUri + ".");
        }
    }
}
