/*
 * Loads project tables from the SQLite datastore into a DataSet and writes their changes back.
 * Each DataItem maps to a table, a key column and a query. LoadData runs each item's query with
 * its key and names the resulting DataTable after the item; with LockForWrite it first records the
 * object in alcObjectsInUse. SaveData later parses those table names back into DataItem values to
 * find the table and key, then hands each table to Service.SaveTable inside one transaction, where
 * row states become insert, update or delete statements.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using ILStandardLIB;
using Mono.Data.Sqlite;

namespace HostServices
{
    /// <summary>
    /// member names double as the names of loaded tables and as ObjItem values in alcObjectsInUse,
    /// and SaveData parses a table name back into this enum, so renaming a member stops tables
    /// loaded under the old name from saving.
    /// </summary>
    public enum DataItem { PMProject, PMProjCategs, PMWBS, PMWBSSubset, PMProjSheets, Drawings }

    public enum ObjectUseMode { Undefined, LockForWrite }

    public enum DrawingOperationMode { domAll, View, ImportDXF, IFCView }

    public enum DrawingTreeNodeType { Drawing, Sheet, RebarSchedule }

    public static class CommonInfo
    {
        /// <summary>
        /// gives the member's name as written, e.g. RebarSchedule yields "RebarSchedule".
        /// </summary>
        public static string GetDrawingTreeNodeTypeStr(DrawingTreeNodeType type)
        {
            return type.ToString();
        }
    }

    /// <summary>
    /// which rows of alcPMDrawings the Drawings item loads
    /// </summary>
    public class DrawingsLoadParams
    {
        /// <summary>
        /// when LoadData gets no keys, this id is the key of every item and also the project the
        /// drawing query filters on.
        /// </summary>
        public Guid ProjGID { get; set; }
        /// <summary>one drawing; Guid.Empty for all of the project's</summary>
        public Guid DrngId { get; set; }
        /// <summary>with the document and the import parameters when true</summary>
        public bool SelectAllFields { get; set; }
        /// <summary>no rows, only the columns</summary>
        public bool LoadEmpty { get; set; }
    }

    public interface IMeasurementsAnalysis { }

    public class MsrmntAnalysisParams { }

    public class Service
    {
        public Datastore Datastore { get; private set; }

        public Service(Datastore datastore)
        {
            Datastore = datastore;
        }

        /// <summary>
        /// writes the added, changed and deleted rows of dt into table; a table without key only takes new rows.
        /// A column named Sheet... stands for the table's DRNG... column.
        /// </summary>
        internal static void SaveTable(SqliteConnection cn, DataTable dt, string table, string key)
        {
            // maps load aliases back to real columns: SheetGID becomes DRNGGID and SheetTitle
            // becomes DRNGTitle, so PMProjSheets rows and its key SheetGID write into
            // alcPMDrawings.
            Func<string, string> col = c => c.StartsWith("Sheet") ? "DRNG" + c.Substring(5) : c;
            // other row states are passed over, and so are changed or deleted rows of a table
            // without key; deleted rows are read through their original version because a deleted
            // row's current values cannot be read.
            foreach (DataRow row in dt.Rows)
            {
                if (row.RowState == DataRowState.Added)
                {
                    // null columns are left out of the insert so the table's own defaults apply;
                    // parameters are numbered by position among the kept columns.
                    DataColumn[] cols = dt.Columns.Cast<DataColumn>().Where(c => row[c] != DBNull.Value).ToArray();
                    string sql = string.Format("insert into {0} ({1}) values ({2})", table,
                        string.Join(", ", cols.Select(c => col(c.ColumnName))),
                        string.Join(", ", cols.Select((c, i) => "@p" + i)));
                    Datastore.Command(cn, sql, cols.Select(c => row[c]).ToArray()).ExecuteNonQuery();
                }
                else if (key != null && row.RowState == DataRowState.Modified)
                {
                    DataColumn[] cols = dt.Columns.Cast<DataColumn>().ToArray();
                    // every column is set, and the key is matched against the extra last
                    // parameter; with three columns that is @p0 to @p2 in the set list and "where
                    // key = @p3". Its original value is used, so a row whose key was edited still
                    // finds its stored row.
                    string sql = string.Format("update {0} set {1} where {2} = @p{3}", table,
                        string.Join(", ", cols.Select((c, i) => col(c.ColumnName) + " = @p" + i)), col(key), cols.Length);
                    Datastore.Command(cn, sql, cols.Select(c => row[c]).Concat(new[] { row[key, DataRowVersion.Original] }).ToArray()).ExecuteNonQuery();
                }
                else if (key != null && row.RowState == DataRowState.Deleted)
                    Datastore.Command(cn, string.Format("delete from {0} where {1} = @p0", table, col(key)),
                        new[] { row[key, DataRowVersion.Original] }).ExecuteNonQuery();
            }
        }
    }

    /// <summary>
    /// host services of one project datastore
    /// </summary>
    public class Services
    {
        // the columns of alcPMDrawings that every load of drawings gives
        internal const string DrawingColumns = "ObjTreeRootGID, ObjGID, ObjType, ObjTreeModificationCntr, ObjParentGID, ObjPos, " +
            "DRNGGID, DRNGProjGID, DRNGTitle, DRNGDrawingGID, DRNGOriginalPath, DRNGAddedDate, DRNGOperationMode, DRNGType, DRNGVersionId";

        // table, key and query of each item; @p0 is the item's key, the project id
        private static readonly Dictionary<DataItem, string[]> Items = new Dictionary<DataItem, string[]>()
        {
            { DataItem.PMProject, new[] { "alcPMProjects", "ProjGID", "select ProjGID, ProjCode, ProjMeasurementParams, ProjType from alcPMProjects where ProjGID = @p0" } },
            { DataItem.PMProjCategs, new[] { "alcPMProjCategs", "MCGID", "select MCGID, MCDescr, MCProjGID from alcPMProjCategs where MCProjGID = @p0 order by MCDescr" } },
            { DataItem.PMWBS, new[] { "alcPMWBS", "WBSGID", "select * from alcPMWBS where WBSProjGID = @p0 order by WBSCode" } },
            { DataItem.PMWBSSubset, new[] { "alcPMWBS", "WBSGID", "select WBSGID, WBSCode, WBSDescr from alcPMWBS where WBSProjGID = @p0 order by WBSCode" } },
            { DataItem.PMProjSheets, new[] { "alcPMDrawings", "SheetGID", "select DRNGGID as SheetGID, DRNGTitle as SheetTitle from alcPMDrawings where DRNGProjGID = @p0 and DRNGType = " + (int)exnLib.DrawingType.Sheet + " order by ObjPos" } },
            { DataItem.Drawings, new[] { "alcPMDrawings", "DRNGGID", null } },
        };

        private readonly Datastore m_Datastore;

        public ProjectsHostServices ProjectsHostServices { get; private set; }
        public AppMngmntHostServices AppMngmntHostServices { get; private set; }

        public Services(ExnDataStores dataStores)
        {
            m_Datastore = new Datastore(dataStores.Proj);
            ProjectsHostServices = new ProjectsHostServices(m_Datastore, dataStores.Proj);
            AppMngmntHostServices = new AppMngmntHostServices(m_Datastore);
        }

        /// <summary>
        /// loads one table a item, named as the item, into ds (a new data set when null).
        /// With LockForWrite the loaded objects are recorded as in use by the operation, and objects
        /// that another operation holds are refused.
        /// </summary>
        public DataSet LoadData(Guid operationId, DataSet ds, DataItem[] items, string[] keys, object[] prms = null, ObjectUseMode mode = ObjectUseMode.Undefined)
        {
            ds = ds ?? new DataSet();
            DrawingsLoadParams dlp = prms == null ? null : prms.OfType<DrawingsLoadParams>().FirstOrDefault();
            for (int i = 0; i < items.Length; i++)
            {
                // with fewer keys than items the last key is reused, e.g. keys {A, B} for three
                // items gives A, B, B; with no keys the ProjGID of the first DrawingsLoadParams in
                // prms is used.
                string key = keys != null && keys.Length > 0 ? keys[Math.Min(i, keys.Length - 1)] : dlp.ProjGID.ToString();
                if (mode == ObjectUseMode.LockForWrite) Lock(operationId, items[i], key);

                DataTable dt;
                // the Drawings item ignores the chosen key and reads project and drawing from the
                // load parameters: an empty @p1 matches every drawing of the project, and
                // LoadEmpty sets @p2 to 1 so no row passes but the columns still come back.
                if (items[i] != DataItem.Drawings)
                    dt = m_Datastore.Query(Items[items[i]][2], key);
                else
                    dt = m_Datastore.Query(string.Format("select {0} from alcPMDrawings where DRNGProjGID = @p0 and (@p1 = '' or DRNGGID = @p1) and @p2 = 0",
                        dlp.SelectAllFields ? "*" : Services.DrawingColumns),
                        dlp.ProjGID.ToString(), dlp.DrngId == Guid.Empty ? "" : dlp.DrngId.ToString(), dlp.LoadEmpty ? 1 : 0);
                dt.TableName = items[i].ToString();
                // comes before Add, because Tables.Add throws when ds already holds a table of
                // that name.
                exnLib.exnLibExt.FreeTable(ds, items[i]);
                ds.Tables.Add(dt);
            }
            return ds;
        }

        private void Lock(Guid operationId, DataItem item, string key)
        {
            // a lock is one row per item and key; a row held by the same operation passes
            // silently, so reloading with LockForWrite is harmless for that operation.
            DataTable dt = m_Datastore.Query("select OperationId from alcObjectsInUse where ObjItem = @p0 and ObjKey = @p1", item.ToString(), key);
            if (dt.Rows.Count == 0)
                m_Datastore.Execute("insert into alcObjectsInUse (ObjItem, ObjKey, OperationId) values (@p0, @p1, @p2)", item.ToString(), key, operationId.ToString());
            else if (dt.Rows[0][0].ToString() != operationId.ToString())
                ilLIB.MessageException(string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("ObjectInUse"), item));
        }

        /// <summary>
        /// writes every added, changed and deleted row of each table back
        /// </summary>
        public void SaveData(Guid operationId, DataSet ds)
        {
            // all tables share one connection and transaction, so a failure part way leaves none
            // of the writes committed.
            using (SqliteConnection cn = m_Datastore.Open())
            using (SqliteTransaction txn = cn.BeginTransaction())
            {
                foreach (DataTable dt in ds.Tables)
                {
                    DataItem item;
                    if (Enum.TryParse(dt.TableName, out item))
                        Service.SaveTable(cn, dt, Items[item][0], Items[item][1]);
                }
                txn.Commit();
            }
            // runs only after the commit succeeds; it marks rows unchanged and drops deleted ones,
            // so calling SaveData again writes nothing.
            ds.AcceptChanges();
        }
    }
}
