// Stand-in for the TFS work item tracking client (Microsoft.TeamFoundation.WorkItemTracking.Client), not
// a TFS client: projects, their work item types and query trees from the collection file, and work items
// validated and saved there.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.Client;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
    // Items looked up by name; an unknown name throws.
    public class NamedCollection<T>
    {
        private readonly Func<string, T> _find;

        internal NamedCollection(Func<string, T> find) { _find = find; }

        public T this[string name] => _find(name);
    }

    public class WorkItemStore
    {
        internal WorkItemStore() { }

        public NamedCollection<Project> Projects => new NamedCollection<Project>(name =>
            new Project(TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "Project", name)));

        public WorkItemLinkTypeCollection WorkItemLinkTypes { get; } = new WorkItemLinkTypeCollection();
    }

    public class WorkItemLinkTypeCollection
    {
        internal WorkItemLinkTypeCollection() { }

        public NamedCollection<WorkItemLinkTypeEnd> LinkTypeEnds => new NamedCollection<WorkItemLinkTypeEnd>(name =>
            new WorkItemLinkTypeEnd((string)TfsTeamProjectCollection.Find(TfsTeamProjectCollection.Data, "LinkTypeEnd", name).Attribute("Name")));
    }

    public class WorkItemLinkTypeEnd
    {
        /// <summary>
        /// Holds only the name; the real link type end also carries its Id, link type and opposite
        /// end.
        /// </summary>
        internal WorkItemLinkTypeEnd(string name) { Name = name; }

        public string Name { get; }
    }

    public class WorkItemLink
    {
        public WorkItemLink(WorkItemLinkTypeEnd linkTypeEnd, int targetId)
        {
            LinkTypeEnd = linkTypeEnd;
            TargetId = targetId;
        }

        public WorkItemLinkTypeEnd LinkTypeEnd { get; }

        public int TargetId { get; }
    }

    public class Project
    {
        internal readonly XElement Element;

        internal Project(XElement element) { Element = element; }

        public QueryHierarchy QueryHierarchy => new QueryHierarchy(Element.Element("Queries"));

        public NamedCollection<WorkItemType> WorkItemTypes => new NamedCollection<WorkItemType>(name =>
            new WorkItemType(TfsTeamProjectCollection.Find(Element, "WorkItemType", name)));
    }

    public class WorkItemType
    {
        internal readonly XElement Element;

        internal WorkItemType(XElement element) { Element = element; }

        public string Name => (string)Element.Attribute("Name");
    }

    public abstract class QueryItem
    {
        internal readonly XElement Element;

        internal QueryItem(XElement element) { Element = element; }

        public string Name => (string)Element.Attribute("Name");

        public Guid Id => (Guid)Element.Attribute("Id");
    }

    public class QueryDefinition : QueryItem
    {
        internal QueryDefinition(XElement element) : base(element) { }
    }

    // A folder enumerates its folders and queries, in the order of the collection file.
    public class QueryFolder : QueryItem, IEnumerable<QueryItem>
    {
        internal QueryFolder(XElement element) : base(element) { }

        public IEnumerator<QueryItem> GetEnumerator() => Element.Elements()
            .Select(e => e.Name == "Folder" ? new QueryFolder(e) : (QueryItem)new QueryDefinition(e)).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class QueryHierarchy : QueryFolder
    {
        internal QueryHierarchy(XElement element) : base(element) { }
    }

    public class WorkItem
    {
        // Every type has these fields; the collection file lists each type's own fields.
        private static readonly string[] CoreFields = { "Title", "Description", "Assigned To", "Iteration Path", "Area Path" };
        private readonly WorkItemType _type;
        private readonly Dictionary<string, object> _fields = new Dictionary<string, object>();

        public WorkItem(WorkItemType type) { _type = type; }

        public int Id { get; private set; }

        public List<WorkItemLink> Links { get; } = new List<WorkItemLink>();

        public string Title { get => (string)this["Title"]; set => this["Title"] = value; }

        public string Description { get => (string)this["Description"]; set => this["Description"] = value; }

        public string IterationPath { get => (string)this["Iteration Path"]; set => this["Iteration Path"] = value; }

        public string AreaPath { get => (string)this["Area Path"]; set => this["Area Path"] = value; }

        public object this[string name]
        {
            get { _fields.TryGetValue(Field(name), out var value); return value; }
            set => _fields[Field(name)] = value;
        }

        private string Field(string name)
        {
            if (!CoreFields.Contains(name) && !_type.Element.Elements("Field").Any(f => (string)f.Attribute("Name") == name))
                throw new ArgumentException(string.Format("Field '{0}' is not defined for '{1}'", name, _type.Name));
            return name;
        }

        public ArrayList Validate()
        {
            // Returns message strings, where the real Validate returns the invalid Field objects.
            var problems = new ArrayList();
            if (string.IsNullOrWhiteSpace(Title)) problems.Add("Title: a value is required");
            if (!IsNode(IterationPath, "Iteration")) problems.Add(string.Format("Iteration Path: '{0}' is no iteration of the project", IterationPath));
            if (!IsNode(AreaPath, "Area")) problems.Add(string.Format("Area Path: '{0}' is no area of the project", AreaPath));
            foreach (var link in Links.Where(l => !TfsTeamProjectCollection.Data.Descendants("WorkItem").Any(w => (int)w.Attribute("Id") == l.TargetId)))
                problems.Add(string.Format("Link {0}: work item {1} does not exist", link.LinkTypeEnd.Name, link.TargetId));
            return problems;
        }

        // A work item path leaves out the structure's segment: "Demo\Release 1" is node "Demo\Iteration\Release 1".
        private bool IsNode(string path, string structure)
        {
            var project = _type.Element.Parent;
            var name = (string)project.Attribute("Name");
            if (path == null || !(path + "\\").StartsWith(name + "\\")) return false;
            var nodePath = path.Insert(name.Length, "\\" + structure);
            return project.Descendants("Node").Any(n => (string)n.Attribute("Path") == nodePath);
        }

        // The first save gives the next free Id; every save stores the fields and links.
        public void Save()
        {
            // Saves even when Validate would report problems; the real Save throws a
            // ValidationException for an item with invalid fields.
            var data = TfsTeamProjectCollection.Data;
            if (Id == 0)
            {
                Id = data.Descendants("WorkItem").Select(w => (int)w.Attribute("Id")).DefaultIfEmpty().Max() + 1;
                _type.Element.Parent.Add(new XElement("WorkItem", new XAttribute("Id", Id), new XAttribute("Type", _type.Name)));
            }
            TfsTeamProjectCollection.Find(data, "WorkItem", Id.ToString(), "Id").ReplaceNodes(
                _fields.Select(f => new XElement("Field", new XAttribute("Name", f.Key), f.Value)),
                Links.Select(l => new XElement("Link", new XAttribute("Type", l.LinkTypeEnd.Name), new XAttribute("Target", l.TargetId))));
            TfsTeamProjectCollection.Store();
        }
    }
}
