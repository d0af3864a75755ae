// Stand-in for the TFS client library (Microsoft.TeamFoundation.Client), not a TFS client: the team
// project collection, the Team Project Picker dialog and the team service, working on one collection
// file (TFS_COLLECTION, else TfsCollection.xml beside this assembly) in place of a server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.ProcessConfiguration.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.Client
{
    public enum TeamProjectPickerMode { SingleProject }

    public class TfsTeamProjectCollection
    {
        private static readonly string FilePath = Environment.GetEnvironmentVariable("TFS_COLLECTION")
            ?? Path.Combine(Path.GetDirectoryName(typeof(TfsTeamProjectCollection).Assembly.Location), "TfsCollection.xml");
        private static XDocument _file;

        // The services hold no state of their own: they all work on the one collection file.
        private static readonly object[] Services =
        {
            new WorkItemStore(), new TfsTeamService(), new TeamSettingsConfigurationService(),
            new CommonStructureService(), new IdentityManagementService()
        };

        internal TfsTeamProjectCollection() { }

        public TfsTeamProjectCollection(Uri uri)
        {
            // A URI other than the collection file's throws here at once; the real constructor
            // does not contact the server, so a wrong address fails only on first use.
            if (uri != Uri) throw new ArgumentException(string.Format("No team project collection at '{0}'", uri));
        }

        // The collection file, loaded once a process; every collection opened on it shares this state.
        internal static XElement Data => (_file ?? (_file = XDocument.Load(FilePath))).Root;

        // Every change is written back to the file at once.
        internal static void Store() => _file.Save(FilePath);

        internal static XElement Find(XElement parent, string kind, string value, string attribute = "Name")
        {
            var found = parent.Descendants(kind).FirstOrDefault(e => (string)e.Attribute(attribute) == value);
            if (found == null) throw new ArgumentException(string.Format("{0} '{1}' not found", kind, value));
            return found;
        }

        public Uri Uri => new Uri((string)Data.Attribute("Uri"));

        public string Name => (string)Data.Attribute("Name");

        public T GetService<T>() => Services.OfType<T>().First();
    }

    public class TeamProjectPicker
    {
        /// <summary>
        /// Both arguments are ignored here: the dialog always lists the projects of the one
        /// collection file for a single choice, while the real picker uses them to set how many
        /// projects may be chosen and whether the collection can be changed.
        /// </summary>
        public TeamProjectPicker(TeamProjectPickerMode mode, bool disableCollectionChange) { }

        public TfsTeamProjectCollection SelectedTeamProjectCollection { get; private set; }

        public ProjectInfo[] SelectedProjects { get; private set; } = new ProjectInfo[0];

        public DialogResult ShowDialog()
        {
            var projects = new ListBox { Dock = DockStyle.Fill };
            projects.Items.AddRange(TfsTeamProjectCollection.Data.Elements("Project").Select(p => (object)(string)p.Attribute("Name")).ToArray());
            projects.SelectedIndex = 0;
            var connect = new Button { Text = "Connect", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
            var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
            using (var dialog = new Form { Text = "Connect to Team Project", AcceptButton = connect, CancelButton = cancel })
            {
                dialog.Controls.AddRange(new Control[] { projects, connect, cancel });
                var result = dialog.ShowDialog();
                if (result == DialogResult.OK)
                {
                    SelectedTeamProjectCollection = new TfsTeamProjectCollection();
                    SelectedProjects = new[]
                    {
                        SelectedTeamProjectCollection.GetService<ICommonStructureService4>().GetProjectFromName((string)projects.SelectedItem)
                    };
                }
                return result;
            }
        }
    }

    public class TfsTeamService
    {
        internal TfsTeamService() { }

        public IEnumerable<TeamFoundationTeam> QueryTeams(string projectUri) =>
            TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Project", projectUri, "Uri")
                .Elements("Team").Select(t => new TeamFoundationTeam(t)).ToList();

        public TeamFoundationTeam CreateTeam(string projectUri, string name, string description)
        {
            var project = TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Project", projectUri, "Uri");
            if (project.Elements("Team").Any(t => (string)t.Attribute("Name") == name))
                throw new ArgumentException(string.Format("Team '{0}' already exists in team project '{1}'", name, project.Attribute("Name").Value));
            var team = new XElement("Team", new XAttribute("Name", name), new XAttribute("Id", Guid.NewGuid()), new XAttribute("Description", description));
            project.Add(team);
            TfsTeamProjectCollection.Store();
            return new TeamFoundationTeam(team);
        }

        // A project has one default team.
        public void SetDefaultTeam(TeamFoundationTeam team)
        {
            team.Identity.Element.Parent.SetAttributeValue("DefaultTeam", team.Identity.TeamFoundationId);
            TfsTeamProjectCollection.Store();
        }
    }

    public class TeamFoundationTeam
    {
        internal TeamFoundationTeam(XElement team) { Identity = new TeamFoundationIdentity(team); }

        public TeamFoundationIdentity Identity { get; }

        public string Name => Identity.DisplayName;

        // Members are users only, so direct and expanded membership are the same here.
        public TeamFoundationIdentity[] GetMembers(TfsTeamProjectCollection collection, MembershipQuery query)
        {
            var ids = Identity.Element.Elements("Member").Select(m => (string)m.Attribute("Id")).ToList();
            return TfsTeamProjectCollection.Data.Elements("User").Where(u => ids.Contains((string)u.Attribute("Id")))
                .Select(u => new TeamFoundationIdentity(u)).ToArray();
        }
    }
}
