// Stand-in for Microsoft.TeamFoundationServer.ExtendedClient (Microsoft.TeamFoundation.Client): the
// connection to a project collection, which here is the collection file that the uri names.
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.TestManagement.Client;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;
using Microsoft.VisualStudio.Services.Common;
using System;
using System.IO;

namespace Microsoft.TeamFoundation.Client
{
    public class TfsTeamProjectCollection
    {
        private readonly StandIn.Collection collection;

        /// <summary>
        /// Unlike the real connection, which contacts no server until the first request, this reads
        /// the collection file at once, so a missing or malformed file throws here.
        /// </summary>
        public TfsTeamProjectCollection(Uri uri)
        {
            Uri = uri;
            collection = StandIn.Collection.Load(uri);
            Name = Path.GetFileNameWithoutExtension(uri.IsAbsoluteUri ? uri.LocalPath : uri.OriginalString);
        }

        public Uri Uri { get; }

        public string Name { get; }

        public VssCredentials ClientCredentials { get; } = new VssCredentials();

        public T GetService<T>()
        {
            return (T)GetService(typeof(T));
        }

        /// <summary>
        /// Unlike the real connection, which keeps one instance per service type, this builds a new
        /// service object on every call.
        /// </summary>
        public object GetService(Type serviceType)
        {
            if (serviceType == typeof(WorkItemStore)) return new WorkItemStore(collection);
            if (serviceType == typeof(VersionControlServer)) return new VersionControlServer(collection);
            if (serviceType == typeof(ICommonStructureService)) return new CommonStructureService(collection);
            if (serviceType == typeof(IIdentityManagementService)) return new IdentityManagementService(collection);
            if (serviceType == typeof(ITestManagementService)) return new TestManagementService(collection);
            return null;
        }

        public T GetClient<T>()
        {
            return (T)Activator.CreateInstance(typeof(T), Uri, ClientCredentials, new VssClientHttpRequestSettings());
        }

        public override string ToString()
        {
            return Name;
        }
    }

    public enum TeamProjectPickerMode
    {
        NoProject,
        SingleProject,
        MultiProject
    }

    public interface ICancelableAsyncResult : IAsyncResult
    {
    }
}
