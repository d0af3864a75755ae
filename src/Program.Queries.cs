using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace SetupTfsDemo
{
    internal partial class Program
    {
        /// <summary>
        /// Walks the query tree, folders inside folders, and puts every query's name and Id into
        /// QueryAndGuid. A later query of the same name overwrites the earlier one.
        /// </summary>
        private static void GetQueryGuidList(QueryFolder folder)
        {
            foreach (QueryItem item in folder)
            {
                if (item is QueryFolder subfolder)
                    GetQueryGuidList(subfolder);
                else
                    QueryAndGuid[item.Name] = item.Id.ToString();
            }
        }
    }
}
