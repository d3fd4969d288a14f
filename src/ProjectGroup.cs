/*
 * Wraps one project group that is stored through the project host services and identified by an
 * integer Id. One constructor attaches to an existing Id. The other creates the group and reads
 * the new Id from the first returned row. Item calls pass the project's OperationId, and adding
 * items loads a table with Id 0, appends rows and saves it.
 */
using System;
using System.Collections.Generic;
using System.Data;
using HostServices.ProjectHostServices;
using exnLib;

namespace garneVo
{
    public class ProjectGroup : IProjectGroup
    {
        private IProjectDomainExt m_Proj;
        public int Id { get; set; }

        public ProjectGroup(IProjectDomainExt proj, int id)
        {
            m_Proj = proj;
            Id = id;
        }

        public ProjectGroup(IProjectDomainExt proj, ProjectGroupAddParams prms)
        {
            m_Proj = proj;
            DataTable dt = m_Proj.Services.ProjectsHostServices.AddProjectGroup(m_Proj.OperationId, prms);
            // Throws if the returned table has no rows; the Id value is converted through its
            // string form.
            Id = Convert.ToInt32(dt.Rows[0]["Id"].ToString());
        }

        public void Clear(bool itemsOnly)
        {
            m_Proj.Services.ProjectsHostServices.ClearProjectGroup(Id, itemsOnly);
        }

        public void AddItems(List<Guid> items, bool clearExisting)
        {
            // Passing itemsOnly true clears before the new items are appended.
            if (clearExisting)
                Clear(true);
            DataTable dt = m_Proj.Services.ProjectsHostServices.LoadProjectGroupItems(m_Proj.OperationId, new ProjectGroupLoadingParams { Id = 0 });
            foreach (Guid itemId in items)
            {
                // One row per Guid, so duplicates in items become duplicate rows.
                DataRow row = dt.NewRow();
                row["ProjId"] = m_Proj.ProjGID;
                row["GroupId"] = Id;
                row["ItemId"] = itemId;
                dt.Rows.Add(row);
            }
            m_Proj.Services.ProjectsHostServices.SaveProjectGroupItems(m_Proj.OperationId, dt);
        }

        public List<Guid> LoadItems()
        {
            List<Guid> lst = new List<Guid>();
            DataTable dt = m_Proj.Services.ProjectsHostServices.LoadProjectGroupItems(m_Proj.OperationId, new ProjectGroupLoadingParams { Id = Id });
            foreach (DataRow row in dt.Rows)
                lst.Add(new Guid(row["ItemId"].ToString()));
            return lst;
        }
    }
}
