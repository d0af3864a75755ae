/*
 * Prepares a chosen TFS team project for a demo by following the steps in DemoDictionary.xml. Main
 * asks for confirmation and calls ConnectToTfs, which stores the collection and project in static
 * fields. Main then fetches the services it needs and runs four sections in fixed order: team
 * creation and settings, team members, query favorites and work items. Each section runs only when
 * its element's Run attribute parses as true. Team creation, default-team and member changes are
 * handed to TfsTeams.Program.Main as command-line style arguments, while ConfigureTeamFavorites
 * and UserName read the shared static fields, so they only work after Main has connected.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using CommunityTfsTeamTools.TfsTeams;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Framework.Common;
using Microsoft.TeamFoundation.ProcessConfiguration.Client;
using Microsoft.TeamFoundation.Server;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace SetupTfsDemo
{
    internal partial class Program
    {
        #region Globals
        /// <summary>
        /// Assigned in ConnectToTfs; every service lookup and every /Collection argument comes from
        /// this connection.
        /// </summary>
        private static TfsTeamProjectCollection _tfs;
        /// <summary>
        /// Its Name prefixes the iteration, area and backlog paths, and its Uri is used to query
        /// the project's teams.
        /// </summary>
        private static ProjectInfo _selectedTeamProject;
        private static WorkItemStore _wis;
        private static TfsTeamService _tts;
        private static TeamSettingsConfigurationService _teamConfig;
        /// <summary>
        /// Not set in Main; ConfigureTeamFavorites fetches it again on every call.
        /// </summary>
        private static IIdentityManagementService2 _ids;
        /// <summary>
        /// Maps query names to query ids held as strings. It is filled by GetQueryGuidList in the
        /// favorites section, and ConfigureTeamFavorites searches it both by key and by value.
        /// </summary>
        private static readonly Dictionary<string, string> QueryAndGuid = new Dictionary<string, string>();
        #endregion

        /// <summary>
        /// Shows a modal single-project picker and returns true only when a project was chosen. The
        /// collection field is assigned from the picker before that check, whatever the outcome.
        /// </summary>
        public static bool ConnectToTfs()
        {
            bool projectSelected = false;

            var picker = new TeamProjectPicker(TeamProjectPickerMode.SingleProject, false);
            picker.ShowDialog();

            _tfs = picker.SelectedTeamProjectCollection;

            // When nothing is picked, the project field keeps its earlier value and false is
            // returned, so Main skips all setup.
            if (picker.SelectedProjects.Any())
            {
                _selectedTeamProject = picker.SelectedProjects[0];
                projectSelected = true;
            }


            return projectSelected;

        }

        private static void Main(string[] args)
        {
            Console.WriteLine("> Continue setting up TFS Demo setup?{0}Yes [Y] No [N]{0}>",
                Environment.NewLine);
            // Only the Y key continues. Note that the else branch belongs to this test, so a
            // cancelled or empty project pick ends the program without the exit prompt.
            if ("Y" == Console.ReadKey().Key.ToString().ToUpper())
            {
                Console.WriteLine("{0}{0}Please connect to TFS and select the team project you would like to set up for Demo",
                    Environment.NewLine);

                if (ConnectToTfs())
                {
                    #region Condition TFS Team Project and connect to services

                    if (_selectedTeamProject != null)
                    {
                        // The work item store is used later for the query hierarchy, work item
                        // types and link types. The common structure service fetched next is used
                        // only to set iteration dates.
                        _wis = _tfs.GetService<WorkItemStore>();

                        //Services for team creation and settings
                        var commonStruct = _tfs.GetService<ICommonStructureService4>();
                        _tts = _tfs.GetService<TfsTeamService>();
                        _teamConfig = _tfs.GetService<TeamSettingsConfigurationService>();
                    #endregion

                        #region Load Demo dictionary and run Team Setup (if applicable)

                        Console.WriteLine("{0}Reading DemoDictionary xml file for setup instructions",
                            Environment.NewLine);
                        // The relative path resolves against the process's current directory, so
                        // the XML file must sit in the working folder.
                        var xDoc = XDocument.Load("DemoDictionary.xml");

                        // The first TeamSetting element must exist and carry a Run attribute.
                        // Convert.ToBoolean then accepts "true" or "false" in any case and throws
                        // a FormatException on any other text.
                        string teamSetting =
                            xDoc.Descendants("TeamSetting").FirstOrDefault().Attribute("Run").Value;

                        Console.WriteLine("Configure TeamSettings is set to '{0}' in DemoDictionary.xml", teamSetting);

                        if (Convert.ToBoolean(teamSetting))
                        {
                            Console.WriteLine("{0}Creating a new Team", Environment.NewLine);

                            #region Create Team

                            var teamSettingElement = xDoc.Descendants("TeamSetting").FirstOrDefault();
                            // Arguments mimic a command line: the verb comes first, then
                            // /Switch:value pairs. The collection URI and project name are passed
                            // so the team tool can make its own connection.
                            TfsTeams.Program.Main(new[]
                            {
                                "CreateTeam",
                                string.Format("/Team:{0}", teamSettingElement.Element("Name").Value),
                                string.Format("/Description:{0}", teamSettingElement.Element("Description").Value),
                                    string.Format("/Collection:{0}", _tfs.Uri),
                                string.Format("/teamproject:{0}", _selectedTeamProject.Name)
                            });

                            Console.WriteLine("{0}Evaluating whether team needs to be set up as a default team",
                                Environment.NewLine);

                            // The SetAsDefaultTeam element must be present and hold a boolean
                            // string, or this line throws.
                            if (
                                Convert.ToBoolean(teamSettingElement.Element("SetAsDefaultTeam").Value))
                            {

                                TfsTeams.Program.Main(new[]
                                {
                                    "SetDefaultTeam",
                                    string.Format("/Team:{0}", teamSettingElement.Element("Name").Value),
                                        string.Format("/Collection:{0}", _tfs.Uri),
                                    string.Format("/teamproject:{0}", _selectedTeamProject.Name)
                                });
                            }

                            Console.WriteLine("{0}Evaluating Team Settings", Environment.NewLine);

                            // The new team is found again by exact name among the project's teams.
                            // If no team matches, team is null and the configuration lookup that
                            // follows throws.
                            TeamFoundationTeam team =
                                _tts.QueryTeams(_selectedTeamProject.Uri)
                                   .Where(t => t.Name == teamSettingElement.Element("Name").Value)
                                   .FirstOrDefault();

                            //get the team configuration
                            TeamConfiguration teamConfiguration =
                                _teamConfig.GetTeamConfigurations(new[] { team.Identity.TeamFoundationId })
                                        .FirstOrDefault();

                            Console.WriteLine("{0}Evaluating Team Backlog Iteration Path",
                                Environment.NewLine);

                            //set the backlog iteration
                            var teamSettings = teamConfiguration.TeamSettings;

                            // The XML holds a path relative to the project. For example, "Release
                            // 1" in project "Demo" becomes "Demo\Release 1".
                            teamSettings.BacklogIterationPath = string.Format("{0}\\{1}", _selectedTeamProject.Name,
                                teamSettingElement.Element("BacklogIterationPath").Value);

                            Console.WriteLine("{0}Evaluating Iteration Path & Dates", Environment.NewLine);
                            
                            //set the iterations
                            IEnumerable<XElement> iterations = xDoc.Descendants("Iteration");
                            var iterationPaths = new List<string>();
                            // Each Iteration element does two things: it adds its full path to the
                            // team's iteration list, and it writes its start and finish dates onto
                            // the matching classification node.
                            foreach (XElement i in iterations)
                            {
                                // Classification node paths carry an "\Iteration" structure
                                // segment right after the project name, while team settings use
                                // paths without it.
                                const string iterationSegment = @"\Iteration";
                                string fullIterationPath = string.Format("{0}\\{1}", _selectedTeamProject.Name,
                                    i.Element("Path").Value);
                                iterationPaths.Add(fullIterationPath);

                                // Search starts at the end of the project name, so the backslash
                                // found is the one after it. Example: "Demo\Release 1\Sprint 1"
                                // gives the position just before "\Release 1".
                                var firstPos = fullIterationPath.IndexOf("\\", _selectedTeamProject.Name.Length);

                                // Continuing the example above, inserting at position 4 turns
                                // "Demo\Release 1\Sprint 1" into "Demo\Iteration\Release 1\Sprint
                                // 1", the form GetNodeFromPath expects.
                                string newIterationPath = fullIterationPath.Insert(firstPos, iterationSegment);

                                var node = commonStruct.GetNodeFromPath(newIterationPath);

                                // Dates are parsed with the current culture, and each node's dates
                                // are written to the server right away, one call per iteration.
                                commonStruct.SetIterationDates(node.Uri, Convert.ToDateTime(i.Element("StartDate").Value),
                                    Convert.ToDateTime(i.Element("FinishDate").Value));
                            }
                            // This replaces the team's whole iteration list with the XML paths, in
                            // document order.
                            teamSettings.IterationPaths = iterationPaths.ToArray();

                            Console.WriteLine("{0}Evaluating Team Area Path", Environment.NewLine);

                            //set the areas
                            var teamFieldValue = new TeamFieldValue { IncludeChildren = true, Value = _selectedTeamProject.Name };
                            // The only area given is the project root with children included, so
                            // the team covers every area under the project.
                            teamSettings.TeamFieldValues = new[] { teamFieldValue };

                            // The backlog, iteration and area changes so far exist only on the
                            // local settings object. They reach the server only through the
                            // SetTeamSettings call below.
                            Console.WriteLine("{0}Committing Team Settings", Environment.NewLine);
                            //save team settings
                            _teamConfig.SetTeamSettings(teamConfiguration.TeamId, teamSettings);
                            #endregion
                        }
                        

                        #endregion

                        #region Load Demo dictionary and Add Team Members (if applicable)

                        // This section reads its own Run flag and runs whether or not the team
                        // section ran.
                        string teamMember =
                            xDoc.Descendants("TeamMembers").FirstOrDefault().Attribute("Run").Value;

                        Console.WriteLine("Configure Team Members is set to '{0}' in DemoDictionary.xml", teamMember);

                        if (Convert.ToBoolean(teamMember))
                        {
                            Console.WriteLine("{0}Adding Team Members", Environment.NewLine);
                            IEnumerable<XElement> teamMembers = xDoc.Descendants("TeamMember");
                            foreach (var member in teamMembers)
                            {
                                // AddUser is called once per TeamMember element. The team comes
                                // from each element's own Team value, not from TeamSetting.
                                TfsTeams.Program.Main(new[]
                                {
                                    "AddUser",
                                    string.Format("/User:{0}", member.Element("User").Value),
                                    string.Format("/Team:{0}", member.Element("Team").Value),
                                    string.Format("/Collection:{0}", _tfs.Uri),
                                    string.Format("/teamproject:{0}", _selectedTeamProject.Name)
                                });
                            }
                        }
                    
                        #endregion

                        #region Load Demo dictionary and Setup Team Favorites (if applicable)

                        string teamFavorite =
                            xDoc.Descendants("TeamFavorites").FirstOrDefault().Attribute("Run").Value;

                        Console.WriteLine("Configure Team Favorites is set to '{0}' in DemoDictionary.xml", teamFavorite);

                        if (Convert.ToBoolean(teamFavorite))
                        {
                            // Builds the name-to-id map from the project's query hierarchy. This
                            // must happen before any query favorite is configured, because
                            // ConfigureTeamFavorites looks queries up only in that map.
                            GetQueryGuidList(_wis.Projects[_selectedTeamProject.Name].QueryHierarchy);

                            IEnumerable<XElement> teamFavorites = xDoc.Descendants("TeamFavorite");
                            foreach (var item in teamFavorites)
                            {
                                var favorite = item.Element("Type").Value;

                                // Type is matched case-insensitively. Query favorites go to the
                                // team named in TeamSetting, even when the TeamSetting section's
                                // Run flag was false.
                                switch (favorite.ToLower())
                                {
                                    case "query":
                                        Console.WriteLine("{0}Evaluating '{1}' - '{2}' as a favorite",
                                            Environment.NewLine, favorite,
                                            item.Element("Name").Value);

                                        ConfigureTeamFavorites(xDoc.Descendants("TeamSetting").FirstOrDefault().Element("Name").Value,
                                            item.Element("Name").Value);
                                        break;
                                    // Build definition favorites are only logged here; nothing is
                                    // written for them.
                                    case "builddefinition":
                                        Console.WriteLine("{0}Evaluating '{1}' - '{2}' as a favorite",
                                            Environment.NewLine, favorite, item.Element("Name").Value);
                                        
                                        break;
                                    default:
                                        Console.WriteLine("{0}Favorite Type '{1}' Not found",
                                            Environment.NewLine, favorite);
                                        break;
                                }
                            }     
                        }
                        #endregion

                        #region Load Demo dictionary and create Work Items (if applicable)
                        // Each WorkItem element should hold one ProductBacklogItem and any number
                        // of Task elements. The backlog item is created first, then each task is
                        // created and linked beneath it.
                        string workItems =
                            xDoc.Descendants("WorkItems").FirstOrDefault().Attribute("Run").Value;

                        Console.WriteLine("Configure Work Items is set to '{0}' in DemoDictionary.xml", workItems);

                        if (Convert.ToBoolean(workItems))
                        {
                            Console.WriteLine("{0}Adding WorkItems", Environment.NewLine);
                            IEnumerable<XElement> workItemElements = xDoc.Descendants("WorkItem");
                            foreach (var wItem in workItemElements)
                            {
                                var pbi = wItem.Descendants("ProductBacklogItem").FirstOrDefault(); 
                                IEnumerable<XElement> tasks = wItem.Descendants("Task");

                                // The work item types are looked up by the names "Product Backlog
                                // Item" and "Task", so the project's process template must define
                                // both.
                                var workItem = new WorkItem(_wis.Projects[_selectedTeamProject.Name].WorkItemTypes["Product Backlog Item"]);
                                workItem.Title = pbi.Element("Title").Value;
                                workItem.Description = pbi.Element("Description").Value;
                                // The iteration is fixed to Release 1\Sprint 1 under the project
                                // and is not taken from the Iteration elements.
                                workItem.IterationPath = string.Format("{0}\\Release 1\\Sprint 1", _selectedTeamProject.Name);
                                workItem.AreaPath = _selectedTeamProject.Name;
                                // UserName returns the matching team member's display name, or an
                                // empty string, which leaves the item unassigned.
                                workItem["Assigned To"] = UserName(xDoc.Descendants("TeamSetting").FirstOrDefault().Element("Name").Value, pbi.Element("AssignedTo").Value);
                                // Effort is parsed as a decimal using the current culture.
                                workItem["Effort"] = Convert.ToDecimal(pbi.Element("Effort").Value);

                                // The item is saved only when validation finds no errors.
                                // Otherwise Validate is called again just to list the errors.
                                if(workItem.Validate().Count == 0)
                                {
                                    workItem.Save();
                                    // An empty Assigned To after saving means UserName found no
                                    // matching member, so this adds a second message to the one
                                    // UserName already printed.
                                    if(((string)workItem["Assigned To"]) == String.Empty)
                                        Console.WriteLine("Work Item '{0}' created but not assigned to '{1}' since user isn't a valid user in TPC '{2}' ", workItem.Id, pbi.Element("AssignedTo").Value, _tfs.Name);
                                }
                                else
                                {
                                    Console.WriteLine("Following exception(s) encountered during work item save: ");
                                    foreach (var error in workItem.Validate())
                                    {
                                        Console.WriteLine(" - '{0}' ",error);
                                    }
                                }
                                    
                                // Each task is assigned through UserName against the TeamSetting
                                // team, the same way as the backlog item.
                                foreach (var task in tasks)
                                {
                                    var taskWorkItem = new WorkItem(_wis.Projects[_selectedTeamProject.Name].WorkItemTypes["Task"]);
                                    taskWorkItem.Title = task.Element("Title").Value;
                                    taskWorkItem.Description = task.Element("Description").Value;
                                    taskWorkItem.IterationPath = string.Format("{0}\\Release 1\\Sprint 1", _selectedTeamProject.Name);
                                    taskWorkItem.AreaPath = _selectedTeamProject.Name;
                                    taskWorkItem["Assigned To"] = UserName(xDoc.Descendants("TeamSetting").FirstOrDefault().Element("Name").Value, task.Element("AssignedTo").Value);
                                    // Remaining Work is parsed as a decimal using the current
                                    // culture.
                                    taskWorkItem["Remaining Work"] = Convert.ToDecimal(task.Element("RemainingWork").Value);

                                    if (taskWorkItem.Validate().Count == 0)
                                    {
                                        // Save assigns the server id that the child link below
                                        // relies on.
                                        taskWorkItem.Save();
                                        if (((string)taskWorkItem["Assigned To"]) == String.Empty)
                                        {
                                            Console.WriteLine("Work Item '{0}' created but not assigned to '{1}' since user isn't a valid user in TPC '{2}' ",
                                                taskWorkItem.Id, task.Element("AssignedTo").Value, _tfs.Name);
                                        }
                                    }
                                    else
                                    {
                                        Console.WriteLine("Following exception(s) encountered during work item save: ");
                                        foreach (var error in taskWorkItem.Validate())
                                        {
                                            Console.WriteLine(" - '{0}' ", error);
                                        }
                                    }

                                    // The Child end is added to the backlog item's links, making
                                    // the task a child of that backlog item.
                                    WorkItemLinkTypeEnd linkTypeEnd = _wis.WorkItemLinkTypes.LinkTypeEnds["Child"];
                                    workItem.Links.Add(new WorkItemLink(linkTypeEnd, taskWorkItem.Id));

                                    // The backlog item is saved again after each link is added, so
                                    // there is one extra save per task.
                                    if (workItem.Validate().Count == 0)
                                    {

                                        workItem.Save();
                                    }
                                    else
                                    {
                                        Console.WriteLine("Following exception(s) encountered during work item save: ");
                                        foreach (var error in workItem.Validate())
                                        {
                                            Console.WriteLine(" - '{0}' ", error);
                                        }
                                    }


                                }
                                
                            }
                        }
                        #endregion

                        Console.WriteLine("{0}Done! Press any key to exit.", Environment.NewLine);
                        // Keeps the console open until a key is pressed.
                        Console.ReadKey(); 
                    }
                }
            }
            else
            {
                Console.WriteLine("{0}Press any key to Exit!", Environment.NewLine);
                Console.ReadKey();  
            }
        }

        /// <summary>
        /// Adds a query as a team favorite by storing an extended property on the team's identity.
        /// The property key combines the project URI's last segment, the team's id and a new
        /// favorite id, and the value is a JSON-style string naming the query. QueryAndGuid must
        /// already be filled.
        /// </summary>
        private static void ConfigureTeamFavorites(string teamName, string queryName)
        {
            _ids = _tfs.GetService<IIdentityManagementService2>();
          
            // A new Guid on every call becomes both the favorite's id and the key suffix, so
            // calling twice for the same query stores two separate favorites.
            var guid = Guid.NewGuid();
            string qGuid = string.Empty;

            var team = _tts.QueryTeams(_selectedTeamProject.Uri).FirstOrDefault(t => t.Name == teamName);

            // Dictionary keys are unique, so this loop finds at most one match. qGuid stays empty
            // when the name is absent.
            foreach (var q in QueryAndGuid.Where(q => q.Key == queryName))
            {
                qGuid = q.Value;    
            }

            // Returns before anything is written when the query name is not in the map.
            if (qGuid == string.Empty)
            {
                Console.WriteLine("Query '{0}' - Not found!", queryName);
                return;
            }

            // Segments.LastOrDefault takes the final path segment of the project URI. The favorite
            // Guid comes directly after "Queries", with no separator.
            string key = string.Format("Microsoft.TeamFoundation.Framework.Server.IdentityFavorites..{0}.{1}.WorkItemTracking.Queries{2}",
                        new Uri(_selectedTeamProject.Uri).Segments.LastOrDefault(), team.Identity.TeamFoundationId, guid);

            // The braces are passed in as arguments {0} and {4} so the format string holds no
            // literal braces. The name is found again by value, which gives back the first key
            // mapped to qGuid.
            var value = string.Format(@"{0}""data"":""{1}"",""id"":""{2}"",""name"":""{3}"",""type"":""Microsoft.TeamFoundation.WorkItemTracking.QueryItem""{4}",
                "{", qGuid, guid, QueryAndGuid.Where(q => q.Value == qGuid).FirstOrDefault().Key, "}");

          
            // The property is set on the local identity object with Local scope; the next call
            // sends it to the server.
            team.Identity.SetProperty(IdentityPropertyScope.Local, key, value);
            _ids.UpdateExtendedProperties(team.Identity);  


            Console.WriteLine("{0}Added Query '{1}' as Favorite", Environment.NewLine, queryName);

        }

        /// <summary>
        /// Returns the display name of a member of the named team whose display name equals
        /// assignedTo exactly, using case-sensitive string equality. Otherwise it logs a message
        /// and returns an empty string. The teams and their expanded membership are queried again
        /// on every call.
        /// </summary>
        private static string UserName(string teamName, string assignedTo)
        {
            var team = _tts.QueryTeams(_selectedTeamProject.Uri).Where(t => t.Name == teamName).FirstOrDefault();

            // Returning inside the loop yields the first match, and that value always equals
            // assignedTo.
            foreach (TeamFoundationIdentity teamMember in team.GetMembers(_tfs, MembershipQuery.Expanded).Where(t => t.DisplayName == assignedTo))
            {
                return teamMember.DisplayName;   
            }

            Console.WriteLine("The user '{0}' is not a valid user in the TPC", assignedTo);
            // An empty string is what the work item code checks after saving to report an
            // unassigned item.
            return string.Empty;
        }
    }
}
