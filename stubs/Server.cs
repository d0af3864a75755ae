// Stand-in for the TFS common structure service (Microsoft.TeamFoundation.Server), not a TFS client:
// projects and classification nodes from the collection file, iteration dates stored there.
using System;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.Server
{
    public class ProjectInfo
    {
        public ProjectInfo(string uri, string name)
        {
            Uri = uri;
            Name = name;
        }

        public string Uri { get; }

        public string Name { get; }
    }

    public class NodeInfo
    {
        /// <summary>
        /// Carries only the URI; the real NodeInfo also gives the node's name and path.
        /// </summary>
        internal NodeInfo(string uri) { Uri = uri; }

        public string Uri { get; }
    }

    public interface ICommonStructureService4
    {
        ProjectInfo GetProjectFromName(string projectName);

        // A path such as "Demo\Iteration\Release 1"; an unknown path throws.
        NodeInfo GetNodeFromPath(string nodePath);

        void SetIterationDates(string nodeUri, DateTime? startDate, DateTime? finishDate);
    }

    internal class CommonStructureService : ICommonStructureService4
    {
        public ProjectInfo GetProjectFromName(string projectName)
        {
            var project = TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Project", projectName);
            return new ProjectInfo((string)project.Attribute("Uri"), projectName);
        }

        public NodeInfo GetNodeFromPath(string nodePath) =>
            new NodeInfo((string)TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Node", nodePath, "Path").Attribute("Uri"));

        public void SetIterationDates(string nodeUri, DateTime? startDate, DateTime? finishDate)
        {
            var node = TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Node", nodeUri, "Uri");
            node.SetAttributeValue("StartDate", startDate);
            node.SetAttributeValue("FinishDate", finishDate);
            TfsTeamProjectCollection.Store();
        }
    }
}
