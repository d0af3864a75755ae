/*
 * Runs the built SetupTfsDemo.exe end to end, then checks what it printed and what it left in its
 * own copy of the collection file. Folder prepares a fresh directory, Dictionary and the small
 * helpers after it build the DemoDictionary.xml text, Run starts the program there, and Collection
 * reloads the file once the run has ended. The stub writes each change to disk at once, so reading
 * the file after Run sees everything stored, even when a later step failed. Each test keeps that
 * order: Folder, then Run, then Collection.
 */
using System.Diagnostics;
using System.Xml.Linq;
using Xunit;

// The tests share one display.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SetupTfsDemo.Tests;

// Each test runs the built program as a user does: in a terminal (script) with its keys, in a folder
// of its own with a DemoDictionary.xml and a copy of the seed collection, the picker answered by xdotool.
public class ProgramTests
{
    /// <summary>
    /// Four levels above the test output folder (bin/Debug/&lt;framework&gt;/ under tests), taken
    /// as the folder holding src and stubs; both the seed collection and the program path depend on
    /// it.
    /// </summary>
    private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../.."));

    /// <summary>
    /// A new temporary directory per call, so no test alters the seed stubs/TfsCollection.xml or
    /// sees another test's changes; a null dictionary writes no DemoDictionary.xml.
    /// </summary>
    private static string Folder(string dictionary)
    {
        var dir = Directory.CreateTempSubdirectory("SetupTfsDemo").FullName;
        File.Copy(Path.Combine(Root, "stubs/TfsCollection.xml"), Path.Combine(dir, "TfsCollection.xml"));
        if (dictionary != null) File.WriteAllText(Path.Combine(dir, "DemoDictionary.xml"), dictionary);
        return dir;
    }

    /// <summary>
    /// The default keys are Y for the connect prompt and one more key for the closing prompt;
    /// picker is the key sent to the dialog, where Return triggers Connect and Escape triggers
    /// Cancel, and null means no dialog is expected.
    /// </summary>
    private static string Run(string dir, string keys = "Yx", string picker = "Return")
    {
        // -q keeps script's own messages out, -e passes on the child's exit code, -c gives the
        // command a pseudo-terminal, and the typescript goes to /dev/null.
        var start = new ProcessStartInfo("script", ["-qec", $"mono {Root}/src/bin/Debug/net48/SetupTfsDemo.exe", "/dev/null"])
        {
            WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true
        };
        // The stub reads this variable before its fallback path, so the run only touches this
        // directory's copy.
        start.Environment["TFS_COLLECTION"] = Path.Combine(dir, "TfsCollection.xml");
        start.Environment["TERM"] = "xterm";
        using var program = Process.Start(start);
        // Reading starts before any input or wait, so a full output pipe cannot stall the program.
        var output = program.StandardOutput.ReadToEndAsync();
        program.StandardInput.Write(keys);
        program.StandardInput.Flush();
        if (picker != null)
            Process.Start("xdotool", ["search", "--sync", "--name", "Connect to Team Project", "windowfocus", "--sync", "key", picker]).WaitForExit(30000);
        var ended = program.WaitForExit(60000);
        // Kill(true) also ends the processes under script, such as mono; the assertion then shows
        // the output so far.
        if (!ended) program.Kill(true);
        Assert.True(ended, "the program did not end: " + output.Result);
        return output.Result;
    }

    private static XElement Collection(string dir) => XElement.Load(Path.Combine(dir, "TfsCollection.xml"));

    /// <summary>
    /// Run is each bool written as True or False, so a null section argument turns that section
    /// off. With sprints 2 the team gets Release 1\Sprint 1 from 2027-01-01 to 2027-01-14 and
    /// Sprint 2 from 2027-02-01 to 2027-02-14; the month is 0 followed by the sprint number, so
    /// sprints must stay at 9 or below.
    /// </summary>
    private static string Dictionary(bool team = true, int sprints = 2, string members = null, string favorites = null, string workItems = null) => $"""
        <DemoDictionary>
          <TeamSetting Run="{team}"><Name>Demo Team</Name><Description>For the demo</Description>
            <SetAsDefaultTeam>True</SetAsDefaultTeam><BacklogIterationPath>Release 1</BacklogIterationPath>
            {string.Concat(Enumerable.Range(1, sprints).Select(s =>
                $@"<Iteration><Path>Release 1\Sprint {s}</Path><StartDate>2027-0{s}-01</StartDate><FinishDate>2027-0{s}-14</FinishDate></Iteration>"))}
          </TeamSetting>
          <TeamMembers Run="{members != null}">{members}</TeamMembers>
          <TeamFavorites Run="{favorites != null}">{favorites}</TeamFavorites>
          <WorkItems Run="{workItems != null}">{workItems}</WorkItems>
        </DemoDictionary>
        """;

    private static string Members(params string[] users) =>
        string.Concat(users.Select(u => $"<TeamMember><User>{u}</User><Team>Demo Team</Team></TeamMember>"));

    private static string Favorite(string type, string name) => $"<TeamFavorite><Type>{type}</Type><Name>{name}</Name></TeamFavorite>";

    /// <summary>
    /// The tasks sit in the same WorkItem element after the backlog item, which is what pairs them
    /// with it.
    /// </summary>
    private static string Pbi(string title, string assignedTo, params string[] tasks) =>
        $"<WorkItem><ProductBacklogItem><Title>{title}</Title><Description>About {title}</Description><AssignedTo>{assignedTo}</AssignedTo><Effort>5</Effort></ProductBacklogItem>{string.Concat(tasks)}</WorkItem>";

    private static string Task(string title, string assignedTo) =>
        $"<Task><Title>{title}</Title><Description>About {title}</Description><AssignedTo>{assignedTo}</AssignedTo><RemainingWork>3</RemainingWork></Task>";

    [Fact]
    public void AnyKeyButYExitsWithoutConnecting()
    {
        // n is not Y, so no picker is expected; x answers the exit prompt.
        var output = Run(Folder(null), "nx", picker: null);
        Assert.Contains("Press any key to Exit!", output);
        Assert.DoesNotContain("Please connect", output);
    }

    [Fact]
    public void CancelInThePickerEndsWithoutReadingTheDictionary()
    {
        // No dictionary file exists here, and its name must not appear in the output.
        var output = Run(Folder(null), "Y", "Escape");
        Assert.Contains("Please connect", output);
        Assert.DoesNotContain("DemoDictionary", output);
    }

    [Fact]
    public void ConnectReadsTheDictionaryAndSkipsEverySectionThatIsOff()
    {
        var dir = Folder(Dictionary(team: false));
        var output = Run(dir);
        foreach (var section in new[] { "TeamSettings", "Team Members", "Team Favorites", "Work Items" })
            Assert.Contains($"Configure {section} is set to 'False' in DemoDictionary.xml", output);
        Assert.Contains("Done! Press any key to exit.", output);
        Assert.Empty(Collection(dir).Descendants("Team"));
    }

    [Fact]
    public void TeamSetupMakesTheDefaultTeamWithItsSettingsAndASecondRunReusesIt()
    {
        var dir = Folder(Dictionary());
        Assert.Contains("Created team 'Demo Team' in team project 'Demo'", Run(dir));
        var project = Collection(dir).Element("Project");
        var team = project.Element("Team");
        Assert.Equal("For the demo", (string)team.Attribute("Description"));
        Assert.Equal((string)team.Attribute("Id"), (string)project.Attribute("DefaultTeam"));
        // The dictionary's Release 1 comes back prefixed with the project name, and the dates
        // below sit on nodes whose path also has the Iteration segment: Release 1\Sprint 1 becomes
        // Demo\Release 1\Sprint 1 on the team and Demo\Iteration\Release 1\Sprint 1 on the node.
        Assert.Equal(@"Demo\Release 1", (string)team.Attribute("BacklogIteration"));
        Assert.Equal([@"Demo\Release 1\Sprint 1", @"Demo\Release 1\Sprint 2"], team.Elements("Iteration").Select(i => (string)i.Attribute("Path")));
        Assert.Equal("Demo true", $"{team.Element("TeamField").Attribute("Value").Value} {team.Element("TeamField").Attribute("IncludeChildren").Value}");
        Assert.Equal([@"Demo\Iteration\Release 1\Sprint 1 2027-01-01T00:00:00 2027-01-14T00:00:00", @"Demo\Iteration\Release 1\Sprint 2 2027-02-01T00:00:00 2027-02-14T00:00:00"],
            project.Elements("Node").Where(n => n.Attribute("StartDate") != null).Select(n => $"{n.Attribute("Path").Value} {n.Attribute("StartDate").Value} {n.Attribute("FinishDate").Value}"));

        File.WriteAllText(Path.Combine(dir, "DemoDictionary.xml"), Dictionary(sprints: 1));
        // Creating the team again fails, yet the settings are still stored: SetTeamSettings drops
        // the old Iteration elements, so only Sprint 1 remains.
        Assert.Contains("Team 'Demo Team' already exists in team project 'Demo'", Run(dir));
        team = Assert.Single(Collection(dir).Descendants("Team"));
        Assert.Equal([@"Demo\Release 1\Sprint 1"], team.Elements("Iteration").Select(i => (string)i.Attribute("Path")));

        // A project whose name is one character: "\Iteration" still goes right after the name.
        dir = Folder(Dictionary(sprints: 1));
        // Every double-quoted value beginning with Demo now begins with D, so the expected node is
        // D\Iteration\Release 1\Sprint 1.
        File.WriteAllText(Path.Combine(dir, "TfsCollection.xml"), File.ReadAllText(Path.Combine(dir, "TfsCollection.xml")).Replace("\"Demo", "\"D"));
        Assert.Contains("Committing Team Settings", Run(dir));
        Assert.Equal(@"D\Iteration\Release 1\Sprint 1", (string)Collection(dir).Descendants("Node").Single(n => n.Attribute("StartDate") != null).Attribute("Path"));
    }

    [Fact]
    public void TeamMembersAreAddedAndAnUnknownUserIsReported()
    {
        // The first user is given by account and the second by display name; ReadIdentity matches
        // either, ignoring case, and finds nothing for the third.
        var dir = Folder(Dictionary(members: Members(@"DEMO\aadams", "Bob Brown", @"DEMO\nobody")));
        Assert.Contains(@"User 'DEMO\nobody' not found", Run(dir));
        // Only the two found users become members, in the order added.
        Assert.Equal(["c7bce89c-08a5-47bf-8771-9316e6e4557f", "1d40c2e4-bf9b-4ab2-aa07-7264bd693466"],
            Collection(dir).Descendants("Member").Select(m => (string)m.Attribute("Id")));
    }

    [Fact]
    public void QueryFavoritesArePinnedOnTheTeamAndOtherFavoritesAreReported()
    {
        var dir = Folder(Dictionary(favorites: Favorite("Query", "Blocked Tasks") + Favorite("Query", "No Such Query")
            + Favorite("BuildDefinition", "Demo CI") + Favorite("Chart", "Velocity")));
        var output = Run(dir);
        Assert.Contains("Added Query 'Blocked Tasks' as Favorite", output);
        Assert.Contains("Query 'No Such Query' - Not found!", output);
        Assert.Contains("Evaluating 'BuildDefinition' - 'Demo CI' as a favorite", output);
        Assert.Contains("Favorite Type 'Chart' Not found", output);
        var team = Collection(dir).Descendants("Team").Single();
        // Only the query that was found is stored, as one property on the team whose key includes
        // the team Id.
        var property = Assert.Single(team.Elements("Property"));
        Assert.Contains(team.Attribute("Id").Value, property.Attribute("Key").Value);
        // "Blocked Tasks" stands at the top of Shared Queries and again in its Current Sprint folder: the later one wins.
        Assert.Contains("\"data\":\"f4d601f5-4093-4612-83c7-a076027f4940\"", property.Attribute("Value").Value);
        Assert.Contains("\"name\":\"Blocked Tasks\"", property.Attribute("Value").Value);
    }

    [Fact]
    public void WorkItemsAreSavedAssignedAndLinkedAndFaultsAreReported()
    {
        // Carol Clark is not among the members, so the second item cannot be assigned, and its
        // task has an empty title.
        var dir = Folder(Dictionary(members: Members("Alice Adams", "Bob Brown"), workItems:
            Pbi("Sign in", "Alice Adams", Task("Build page", "Bob Brown"), Task("Test page", "Alice Adams"))
            + Pbi("Reset password", "Carol Clark", Task("", "Bob Brown"))));
        var output = Run(dir);
        Assert.Contains("Work Item '4' created but not assigned to 'Carol Clark'", output);
        Assert.Contains("Following exception(s) encountered during work item save: ", output);
        Assert.Contains("Title: a value is required", output);
        // Ids follow save order: the first item 1, its tasks 2 and 3, the second item 4; the
        // untitled task gets no Id.
        var items = Collection(dir).Descendants("WorkItem").ToList();
        Assert.Equal(
        [
            @"1 Product Backlog Item: Title=Sign in; Description=About Sign in; Iteration Path=Demo\Release 1\Sprint 1; Area Path=Demo; Assigned To=Alice Adams; Effort=5",
            @"2 Task: Title=Build page; Description=About Build page; Iteration Path=Demo\Release 1\Sprint 1; Area Path=Demo; Assigned To=Bob Brown; Remaining Work=3",
            @"3 Task: Title=Test page; Description=About Test page; Iteration Path=Demo\Release 1\Sprint 1; Area Path=Demo; Assigned To=Alice Adams; Remaining Work=3",
            @"4 Product Backlog Item: Title=Reset password; Description=About Reset password; Iteration Path=Demo\Release 1\Sprint 1; Area Path=Demo; Assigned To=; Effort=5"
        ], items.Select(w => $"{w.Attribute("Id").Value} {w.Attribute("Type").Value}: " + string.Join("; ", w.Elements("Field").Select(f => $"{f.Attribute("Name").Value}={f.Value}"))));
        // The first item is linked to both its tasks by Child links, in task order.
        Assert.Equal(["Child 2", "Child 3"], items[0].Elements("Link").Select(l => $"{l.Attribute("Type").Value} {l.Attribute("Target").Value}"));
    }
}
