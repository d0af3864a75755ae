// Stand-in for the TFS team tools command line (TfsTeams), not that tool: its entry point, reached as
// TfsTeams.Program.Main with a command and "/Name:value" arguments, working through the TFS stand-in.
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.TeamFoundation.Client;
using Microsoft.TeamFoundation.Framework.Client;
using Microsoft.TeamFoundation.Server;

namespace CommunityTfsTeamTools.TfsTeams
{
    public static class TfsTeams
    {
        public static class Program
        {
            // Commands: CreateTeam (/Team /Description), SetDefaultTeam (/Team), AddUser (/User /Team),
            // each with /Collection and /teamproject. A failure prints a message and changes nothing.
            public static void Main(string[] args)
            {
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach (var arg in args.Skip(1).Where(a => a.StartsWith("/") && a.Contains(":")))
                    options[arg.Substring(1, arg.IndexOf(':') - 1)] = arg.Substring(arg.IndexOf(':') + 1);
                Func<string, string> option = name =>
                {
                    if (!options.ContainsKey(name)) throw new ArgumentException(string.Format("Missing argument /{0}", name));
                    return options[name];
                };
                try
                {
                    var collection = new TfsTeamProjectCollection(new Uri(option("Collection")));
                    var project = collection.GetService<ICommonStructureService4>().GetProjectFromName(option("teamproject"));
                    var teams = collection.GetService<TfsTeamService>();
                    Func<TeamFoundationTeam> team = () => teams.QueryTeams(project.Uri).FirstOrDefault(t => t.Name == option("Team"))
                        ?? throw new ArgumentException(string.Format("Team '{0}' not found in team project '{1}'", option("Team"), project.Name));
                    switch (args.FirstOrDefault())
                    {
                        case "CreateTeam":
                            teams.CreateTeam(project.Uri, option("Team"), option("Description"));
                            Console.WriteLine("Created team '{0}' in team project '{1}'", option("Team"), project.Name);
                            break;
                        case "SetDefaultTeam":
                            teams.SetDefaultTeam(team());
                            Console.WriteLine("Team '{0}' is now the default team of team project '{1}'", option("Team"), project.Name);
                            break;
                        case "AddUser":
                            var identities = collection.GetService<IIdentityManagementService2>();
                            var user = identities.ReadIdentity(option("User"))
                                ?? throw new ArgumentException(string.Format("User '{0}' not found", option("User")));
                            identities.AddMemberToApplicationGroup(team().Identity, user);
                            Console.WriteLine("User '{0}' is a member of team '{1}'", user.DisplayName, option("Team"));
                            break;
                        default:
                            Console.WriteLine("Unknown command '{0}'", args.FirstOrDefault());
                            break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                }
            }
        }
    }
}
