/*
 * Gives the project's queries and updates over its SQLite datastore, each scoped to the project
 * GID set by SetProjGID, so that call must come before the others. CloseProject returns that GID
 * to Guid.Empty. Drawings and sheets share alcPMDrawings and are told apart by ObjType and
 * DRNGType. A project group is a header row plus item rows, which are added, cleared, loaded and
 * saved here. AppMngmntHostServices removes records from alcObjectsInUse, either for a whole
 * project or per item and key.
 */
using System;
using System.Data;
using Mono.Data.Sqlite;
using HostServices.ProjectHostServices;

namespace HostServices.ProjectHostServices
{
    public class ProjectGroupAddParams
    {
        public string Name { get; set; }
        public int GroupType { get; set; }
        /// <summary>
        /// Stored as 1 or 0.
        /// </summary>
        public bool IsTemp { get; set; }
    }

    public class ProjectGroupLoadingParams
    {
        public int Id { get; set; }
    }
}

namespace HostServices
{
    /// <summary>
    /// the project's own services over its datastore
    /// </summary>
    public class ProjectsHostServices : Service
    {
        /// <summary>
        /// Until SetProjGID runs, every query filters on the text of Guid.Empty.
        /// </summary>
        private Guid m_ProjGID = Guid.Empty;

        public DatastoreSpec dsSpec { get; private set; }

        /// <summary>
        /// the measurement owner whose layers show; set by the host, Guid.Empty for all
        /// </summary>
        public Guid MSRMNTOwnerGID { get; set; }

        public ProjectsHostServices(Datastore datastore, DatastoreSpec spec) : base(datastore)
        {
            dsSpec = spec;
        }

        public void SetProjGID(Guid projGID)
        {
            m_ProjGID = projGID;
        }

        public int ProjType
        {
            get
            {
                DataTable dt = Datastore.Query("select ProjType from alcPMProjects where ProjGID = @p0", m_ProjGID.ToString());
                // A missing project row gives 0 rather than throwing.
                return dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
            }
        }

        public void SetProjType(int projType)
        {
            Datastore.Execute("update alcPMProjects set ProjType = @p0 where ProjGID = @p1", projType, m_ProjGID.ToString());
        }

        /// <summary>
        /// the project's drawings without their documents: 1 level the drawings, 2 with their sheets
        /// </summary>
        public DataTable LoadDrawingsEx(string tableName, int levels, DrawingOperationMode mode)
        {
            // The condition @p2 > 1 turns off the ObjType filter, so levels 1 returns only drawing
            // nodes and levels 2 returns every row. The condition @p3 = @p4 holds when mode is
            // domAll, which turns off the mode filter. For example, levels 1 with View returns the
            // project's drawings in View mode, ordered by ObjPos.
            DataTable dt = Datastore.Query(string.Format("select {0} from alcPMDrawings where DRNGProjGID = @p0 and (ObjType = @p1 or @p2 > 1) and (@p3 = @p4 or DRNGOperationMode = @p3) order by ObjPos", Services.DrawingColumns),
                m_ProjGID.ToString(), CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Drawing), levels, (int)mode, (int)DrawingOperationMode.domAll);
            dt.TableName = tableName;
            return dt;
        }

        /// <summary>
        /// the drawing's row with the given fields ("*" for all)
        /// </summary>
        public DataTable LoadDrawing(Guid drawingGID, string fields)
        {
            // fields goes into the SQL text as it is; only the id is a parameter.
            return Datastore.Query(string.Format("select {0} from alcPMDrawings where DRNGGID = @p0", fields), drawingGID.ToString());
        }

        public int GetMaxBranchPos(Guid parentGID)
        {
            // coalesce keeps one row even for a parent without children, so Rows[0] always exists.
            // Children at 1, 2 and 5 give 5, and no children give 0.
            DataTable dt = Datastore.Query("select coalesce(max(ObjPos), 0) from alcPMDrawings where ObjParentGID = @p0", parentGID.ToString());
            return Convert.ToInt32(dt.Rows[0][0]);
        }

        public bool DrawingExistsInProject(string excludedId, string title)
        {
            // excludedId keeps a drawing from matching its own title; the result is true when any
            // other drawing of the project has this title.
            return Datastore.Query("select 1 from alcPMDrawings where DRNGProjGID = @p0 and DRNGTitle = @p1 and DRNGGID <> @p2",
                m_ProjGID.ToString(), title, excludedId).Rows.Count > 0;
        }

        public void DeleteSheet(Guid operationId, Guid sheetGID)
        {
            // Because of the DRNGType condition, the GID of a drawing that is not a sheet deletes
            // nothing.
            Datastore.Execute("delete from alcPMDrawings where DRNGGID = @p0 and DRNGType = @p1", sheetGID.ToString(), (int)exnLib.DrawingType.Sheet);
        }

        public void ExecScript(string sql)
        {
            Datastore.Execute(sql);
        }

        public void CloseProject()
        {
            m_ProjGID = Guid.Empty;
        }

        /// <summary>
        /// the new group's row, with its Id
        /// </summary>
        public DataTable AddProjectGroup(Guid operationId, ProjectGroupAddParams prms)
        {
            using (SqliteConnection cn = Datastore.Open())
            {
                // The insert and the select share one connection because last_insert_rowid is kept
                // per connection; a second Open would not see this row's id.
                Datastore.Command(cn, "insert into alcPMProjectGroups (ProjId, Name, GroupType, IsTemp) values (@p0, @p1, @p2, @p3)",
                    new object[] { m_ProjGID.ToString(), prms.Name, prms.GroupType, prms.IsTemp ? 1 : 0 }).ExecuteNonQuery();
                DataTable dt = new DataTable();
                using (SqliteDataAdapter da = new SqliteDataAdapter(Datastore.Command(cn, "select * from alcPMProjectGroups where Id = last_insert_rowid()", new object[0])))
                    da.Fill(dt);
                return dt;
            }
        }

        public void ClearProjectGroup(int id, bool itemsOnly)
        {
            // The items go first, then the header row when itemsOnly is false.
            Datastore.Execute("delete from alcPMProjectGroupItems where GroupId = @p0", id);
            if (!itemsOnly) Datastore.Execute("delete from alcPMProjectGroups where Id = @p0", id);
        }

        public DataTable LoadProjectGroupItems(Guid operationId, ProjectGroupLoadingParams prms)
        {
            return Datastore.Query("select ProjId, GroupId, ItemId from alcPMProjectGroupItems where GroupId = @p0", prms.Id);
        }

        public void SaveProjectGroupItems(Guid operationId, DataTable dt)
        {
            using (SqliteConnection cn = Datastore.Open())
                SaveTable(cn, dt, "alcPMProjectGroupItems", null);
            // AcceptChanges marks every row as unchanged and drops deleted rows from the table.
            dt.AcceptChanges();
        }
    }

    /// <summary>
    /// the application's record of the objects that operations hold
    /// </summary>
    public class AppMngmntHostServices : Service
    {
        public AppMngmntHostServices(Datastore datastore) : base(datastore) { }

        public void ClearProjectObjectsInUse(Guid projGID)
        {
            Datastore.Execute("delete from alcObjectsInUse where ObjKey = @p0", projGID.ToString());
        }

        public void ClearObjectsInUse(DataItem[] items, string[] keys)
        {
            // Runs one delete per item and key pair: 3 items with 2 keys run 6 statements, and an
            // empty array runs none.
            foreach (DataItem item in items)
                foreach (string key in keys)
                    Datastore.Execute("delete from alcObjectsInUse where ObjItem = @p0 and ObjKey = @p1", item.ToString(), key);
        }
    }
}
