// Stand-in for the TFS team settings service (Microsoft.TeamFoundation.ProcessConfiguration.Client), not
// a TFS client: each team's settings read from and stored on its team in the collection file.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.ProcessConfiguration.Client
{
    public class TeamFieldValue
    {
        public string Value { get; set; }

        public bool IncludeChildren { get; set; }
    }

    /// <summary>
    /// This stub's settings hold only these three values; the real TeamSettings has more, which are
    /// neither read nor stored here.
    /// </summary>
    public class TeamSettings
    {
        public string BacklogIterationPath { get; set; }

        public string[] IterationPaths { get; set; }

        public TeamFieldValue[] TeamFieldValues { get; set; }
    }

    public class TeamConfiguration
    {
        public Guid TeamId { get; set; }

        public TeamSettings TeamSettings { get; set; }
    }

    public class TeamSettingsConfigurationService
    {
        internal TeamSettingsConfigurationService() { }

        public IEnumerable<TeamConfiguration> GetTeamConfigurations(IEnumerable<Guid> teamIds) => teamIds.Select(Configuration).ToList();

        private static TeamConfiguration Configuration(Guid teamId)
        {
            var team = Team(teamId);
            return new TeamConfiguration
            {
                TeamId = teamId,
                TeamSettings = new TeamSettings
                {
                    BacklogIterationPath = (string)team.Attribute("BacklogIteration"),
                    IterationPaths = team.Elements("Iteration").Select(i => (string)i.Attribute("Path")).ToArray(),
                    TeamFieldValues = team.Elements("TeamField").Select(f => new TeamFieldValue
                    {
                        Value = (string)f.Attribute("Value"),
                        IncludeChildren = (bool)f.Attribute("IncludeChildren")
                    }).ToArray()
                }
            };
        }

        public void SetTeamSettings(Guid teamId, TeamSettings settings)
        {
            var team = Team(teamId);
            team.SetAttributeValue("BacklogIteration", settings.BacklogIterationPath);
            team.Elements("Iteration").Remove();
            team.Elements("TeamField").Remove();
            team.Add(settings.IterationPaths.Select(p => new XElement("Iteration", new XAttribute("Path", p))),
                settings.TeamFieldValues.Select(f => new XElement("TeamField",
                    new XAttribute("Value", f.Value), new XAttribute("IncludeChildren", f.IncludeChildren))));
            TfsTeamProjectCollection.Store();
        }

        private static XElement Team(Guid teamId) =>
            TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Team", teamId.ToString(), "Id");
    }
}
