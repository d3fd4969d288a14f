using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Data;
using exnLib;
using exnMediatorLib;
using ILVSLib;
using VectorDraw.Professional.vdObjects;
using ILStandardLIB;
using System.Linq;
using Activatar;
using ILVSLib.Notifications;
using HostServices;
using Licensing;

namespace garneVo
{
    /// <summary>
    /// Project instance
    /// </summary>
    public class ProjectDomain : INotificationClient, IProjectDomainExt
    {
        /// <summary>
        /// stor project in active projects list
        /// </summary>
        /// <param name="proj">project instance</param>
        static private void AddToActiveProjects(IProjectDomainExt proj)
        {
            // multiple instances of the same project are not allowed
            if (ActiveProjects.Contains(proj))
                ilLIB.ThrowExceptionSNH("Project is already added to active projects list");

            // Every constructed ProjectDomain lands here, including the ones GetProject creates
            // for projects not yet open.
            ActiveProjects.Add(proj);
        }

        /// <summary>
        /// delete project from active projects list
        /// </summary>
        /// <param name="proj">project instance</param>
        static public void RemoveFromActiveProjects(IProjectDomainExt proj)
        {
            if (!ActiveProjects.Contains(proj))
                ilLIB.ThrowExceptionSNH("Project not found in acτive projects list");
            
            // Removes only the first match; the add rule keeps one entry per instance.
            for(int i=0; i<ActiveProjects.Count; i++)
            {
                if (ActiveProjects[i].Equals(proj))
                {
                    ActiveProjects.RemoveAt(i);
                    break;
                }
            }
        }

        static public IDrawingProperties GetDrawingProperties(Guid projGID, string DrawingGID)
        {
            // Returns the first active project with a matching id and never resets its cached
            // properties.
            foreach (var p in ActiveProjects)
            {
                if (p.ProjGID.Equals(projGID))
                    return p.GetDrawingProperties(DrawingGID, false);
            }

            // Reached only when no active project has this id; the null return follows the throw.
            ilLIB.ThrowExceptionSNH("Properties of drawing not found");
            return null;
        }

        /// <summary>
        /// returns the project instance that is associated with the specified project id
        /// </summary>
        /// <param name="dsSpec">project datastore specifications</param>
        /// <param name="projGID">project id</param>
        /// <returns>project instance</returns>
        static public IProjectDomainExt GetProject(DatastoreSpec dsSpec, Guid projGID)
        {
            foreach (var p in ActiveProjects)
            {
                if (p.ProjGID.Equals(projGID))
                    return p;
            }

            // An unknown id yields a new instance that registers itself as active, with an empty
            // operation id and notifications disabled, so later lookups of the same id find it.
            return new ProjectDomain(Guid.Empty, dsSpec, projGID, false);
        }

        static public void CloseAllProjects()
        {
            // Each close removes the head project, so the loop ends; a vetoed close leaves it in
            // place and stops the loop, leaving the rest open.
            while (ActiveProjects.Count > 0)
            {
                if (!new garneVo.CloseProjectAction(ActiveProjects[0].OperationId, null).
                    PerformAction(new garneVo.CloseProjectActionParameters() { Proj = ActiveProjects[0] }))
                    break;
            }
        }

        /**************************************************/
        /** Notifications **/
        /**************************************************/
        /// <summary>
        /// Notification Client Id. Not valid.
        /// </summary>
        public Guid NtfctnClientId
        {
            // Clients are told apart by group (the project id), not by client id.
            get { return Guid.Empty; }
        }
        /// <summary>
        /// Notification Group Id. Project gid
        /// </summary>
        public Guid NtfctnGroupId
        {
            get { return ProjGID; }
        }
        /// <summary>
        /// Notification Class. Domain level
        /// </summary>
        public NotificationClientClass NtfctnClass
        {
            get { return NotificationClientClass.ProjectManager; }
        }

        /// <summary>
        /// container to which project forms attach to.
        /// </summary>
        private toXtraTab DocsContainer
        {
            get
            {
                // Null while no UI is attached, so open-document lookups find nothing.
                return ProjUI == null? null: ProjUI.DocsContainer;
            }
        }

        /**************************************************/
        /** Member fields **/
        /**************************************************/
        // guid of current project
        private Guid m_ProjGID = Guid.Empty;

        //dataset that holds project table data
        private DataSet m_DataSet = null;

        /// <summary>
        /// properties of drawings loaded to document space
        /// </summary>
        private Dictionary<Guid, IDrawingProperties> DrawingsProperties { get; set; }

        // list of methods for loading project tables
        private Dictionary<DataItem, LoadProjectData> m_LoadProjectDataMethods = null;

        //project's drawing manager
        private IProjectDrawingsManagement m_ProjectDrawingsManagement = null;
        /// <summary>
        /// host services to be passed to
        /// </summary>
        public Services Services { get; set; }
        /**************************************************/
        /**IProjectDomain interface members**/
        /**************************************************/
        public Guid ProjGID
        {
            get { return m_ProjGID; }
        }
        public bool m_EnableNotifications = true;
        public bool EnableNotifications
        {
            get { return m_EnableNotifications; }
        }

        //project creation operation id
        private Guid m_OperationId = Guid.Empty;
        //project creation operation id
        public Guid OperationId
        {
            get { return m_OperationId; }
        }

        public Guid MSRMNTOwnerGID
        {
            get { return Services.ProjectsHostServices.MSRMNTOwnerGID; }
        }

        public string ProjParameters
        {
            get
            {
                // Assumes the project table holds at least one row; an empty table throws here.
                return ProjectData.Rows[0]["ProjMeasurementParams"].ToString();
            }
        }

        public string ProjCode
        {
            get
            {
                return ProjectData.Rows[0]["ProjCode"].ToString();
            }
        }

        public DataTable ProjectData
        {
            get { return Tbl(DataItem.PMProject); }
        }

        public IProjectUI ProjUI
        {
            get;
            set;
        }

        /// <summary>
        /// true when the project has no WBS
        /// </summary>
        public bool EmptyWBS
        {
            // Reading WBS loads the table on first use.
            get { return WBS.Rows.Count == 0; }
        }

        /// <summary>
        /// project type. Zero while the project has no WBS
        /// </summary>
        public int ProjType
        {
            get
            {
                if (WBS.Rows.Count == 0)
                    return 0;

                // Any nonzero type is reported only once the WBS has rows.
                return Services.ProjectsHostServices.ProjType;
            }
        }

        private IProjectGroup m_ProjectGroup = null;
        /// <summary>
        /// temporary (project generated) measurement group. Every time insert or update sheets group must be defined
        /// </summary>
        public IProjectGroup ProjectGroup
        {
            get
            {
                // Created lazily with a random name so every project gets its own temporary group.
                if (m_ProjectGroup == null)
                    m_ProjectGroup = new ProjectGroup(this,
                        new HostServices.ProjectHostServices.ProjectGroupAddParams()
                        {
                            Name = Guid.NewGuid().ToString(),
                            GroupType = 0,
                            IsTemp = true,
                        });

                return m_ProjectGroup;
            }
        }

        public IMainFrmOperations MainFrmOps
        {
            get { return MainOps.MainFrmOperations; }
        }

        public exnLib.IProjectMediator ProjMediator
        {
            get;
            set;
        }

        /// <summary>
        /// Project instance initialization
        /// </summary>
        /// <param name="operationId">project creation operation id</param>
        /// <param name="dsSpec">project datastore specifications</param>
        /// <param name="projGID">project id</param>
        /// <param name="enableNotifications">project handles notifications when true</param>
        public ProjectDomain(Guid operationId, DatastoreSpec dsSpec, Guid projGID, bool enableNotifications)
        {
            // Services must exist before SetProjGID, which forwards the id to them.
            Services = new Services(new ExnDataStores() { Proj = dsSpec });
            m_OperationId = operationId;
            SetProjGID(projGID);
            m_DataSet = new DataSet();
            DrawingsProperties = new Dictionary<Guid, IDrawingProperties>();
            InitLoadProjectDataMethods();
            // Registered before notifications are enabled and before ProjectCreated is sent, so
            // handlers can already find this project by id.
            AddToActiveProjects(this);
            m_EnableNotifications = enableNotifications;
            if (m_EnableNotifications)
                NotificationsManager.AddNotificationClient(this);
            NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.ProjectCreated, ProjGID, this));
            // Runs last because module creation goes through the mediator with this fully built
            // project.
            CreateProjectModules();
        }

        ~ProjectDomain()
        {
        }

        //Get the local modules of project system
        // every module is defined globally in Activatar.HostServices
        private List<ProjectModule> m_ProjectModules = null;
        private void CreateProjectModules()
        {
            m_ProjectModules = new List<ProjectModule>();
            foreach (lncModules lnmMdul in Enum.GetValues(typeof(lncModules)))
            {
                // lmNone is skipped and unlicensed modules are never created; licensed types
                // outside the three cases are ignored too.
                if (lnmMdul != lncModules.lmNone && LicenseController.LicCtrl.ModuleIsAvailable(lnmMdul))
                {
                    switch (lnmMdul)
                    {
                        case lncModules.lmProject:
                            m_ProjectModules.Add(
                                MdtrExec(ProjMdtrActions.pmCreateProjectModule, new CreateProjectModulePrms() { Proj = this }) as ProjectModule);
                            break;
                        case lncModules.lmMeasurement:
                            m_ProjectModules.Add(
                                MdtrExec(ProjMdtrActions.mtrCreateProjectModule, new CreateProjectModulePrms() { Proj = this }) as ProjectModule);
                            break;
                        case lncModules.lmRoom_Area:
                            m_ProjectModules.Add(
                                MdtrExec(ProjMdtrActions.rmCreateProjectModule, new CreateProjectModulePrms() { Proj = this }) as ProjectModule);
                            break;
                       default:
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// return an instance to project module referring to the required type or null if no such module has been created
        /// </summary>
        /// <param name="projectModuleType">type of module</param>
        /// <returns>project module instance</returns>
        public IProjectModule GetProjectModule(lncModules projectModuleType)
        {
            // Returns null when the module type was unlicensed or not created.
            return m_ProjectModules.Where(pm => pm.ProjectModuleType == projectModuleType).FirstOrDefault();
        }
      
        /// <summary>
        /// initialize method list
        /// </summary>
        private void InitLoadProjectDataMethods()
        {
            // in every load method data request are defined
            m_LoadProjectDataMethods = new Dictionary<DataItem, LoadProjectData>();
            // The key order here is the order RefreshAll reloads the tables in.
            m_LoadProjectDataMethods.Add(DataItem.PMProject, GetProjectData);
            m_LoadProjectDataMethods.Add(DataItem.PMProjCategs, GetCategories);
            m_LoadProjectDataMethods.Add(DataItem.PMWBS, GetWBS);
            m_LoadProjectDataMethods.Add(DataItem.PMWBSSubset, GetWBSSubset);
            m_LoadProjectDataMethods.Add(DataItem.PMProjSheets, GetSheets);
        }

        /// <summary>
        /// Update project datatable
        /// </summary>
        /// <param name="di">datatable to update</param>
        private void ExecuteLoadMethod(DataItem di)
        {
            // An unregistered item throws before the cursor is changed.
            if (!m_LoadProjectDataMethods.ContainsKey(di))
                ilLIB.ThrowExceptionSNH(string.Format("Load method not found {0}", di.ToString()));
            Cursor BkpCrsr = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;

                // The old table is freed first, so Tbl sees it missing if the load fails.
                exnLib.exnLibExt.FreeTable(m_DataSet, di);
                m_LoadProjectDataMethods[di]();
            }
            finally
            {
                Cursor.Current = BkpCrsr;
            }
        }

        /// <summary>
        /// Project's drawings manager.
        /// </summary>
        public IProjectDrawingsManagement ProjectDrawingsManagement
        {
            get
            {
                if (m_ProjectDrawingsManagement == null)
                    m_ProjectDrawingsManagement = new ProjectDrawingsManagement(this);

                return m_ProjectDrawingsManagement;
            }
        }

        /// <summary>
        /// Set project id.
        /// </summary>
        /// <param name="projGID">project id</param>
        public void SetProjGID(Guid projGID)
        {
            m_ProjGID = projGID;
            Services.ProjectsHostServices.SetProjGID(ProjGID);
        }

        /// <summary>
        /// Set project type.
        /// </summary>
        /// <param name="projType">project type</param>
        /// <returns>false when the project already has this type</returns>
        public bool SetProjType(int projType)
        {
            // Comparing against ProjType means a project with no WBS counts as type 0 even when
            // the host holds another type.
            if(projType == ProjType) return false;

            Services.ProjectsHostServices.SetProjType(projType);
            return true;
        }

        /// <summary>
        /// return project attached table. If data has not been loaded,
        /// data is loaded from m_DataStore
        /// </summary>
        /// <param name="di">table to return</param>
        /// <returns>project table</returns>
        private DataTable  Tbl(DataItem di)
        {
            // Lazy load: a table is fetched on first access and kept until freed.
            if (m_DataSet.Tables[di.ToString()] == null)
                ExecuteLoadMethod(di); // load specified table

            return m_DataSet.Tables[di.ToString()];
        }

        /// <summary>
        /// Project drawigns from attached database without loading
        /// </summary>
        /// <returns>list of drawings</returns>
        public DataTable GetDrawings()
        {
            return Services.ProjectsHostServices.LoadDrawingsEx("Drawings",
                2,
                DrawingOperationMode.domAll);
        }



        /// <summary>
        /// Update the title of a sheet
        /// </summary>
        /// <param name="Data">title and id of the sheet</param>
        private void UpdateTitle(object Data)
        {
            if (Data == null)
                return;

            string dwgTitle = ilLIB.ReadToken("Title", Data.ToString(), ";");
            string drawingGID = ilLIB.ReadToken("Id", Data.ToString(), ";");
            // Blank titles are ignored, so a sheet can never be renamed to empty.
            if (dwgTitle.Trim() == "")
                return;

            DataRow[] drs = Sheets.Select(string.Format("{0} = '{1}'",
                /*0*/"SheetGID",
                /*1*/drawingGID));
            // The local row changes only on an exact single match; the mediator and database
            // updates still run otherwise.
            if (drs.Length == 1)
                drs[0]["SheetTitle"] = dwgTitle;
            try
            {
                // START and END bracket the updates; finally sends END even when a mediator call
                // throws.
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, ProjGID, "START"));
                // new Guid throws on a missing or malformed Id token, after START is sent.
                MdtrExec(ProjMdtrActions.mtrUpdateSheetTitle, new UpdateMsrmntPrms(new Guid(drawingGID), dwgTitle));
                MdtrExec(ProjMdtrActions.rmUpdateSheetTitle, new UpdateMsrmntPrms(new Guid(drawingGID), dwgTitle));
            }
            finally
            {
                NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, ProjGID, "END"));
            }
            // Quotes are doubled for the SQL literal; the datastore prefix comes before the
            // opening quote.
            Services.ProjectsHostServices.ExecScript(
                string.Format("Update alcPMDrawings set DRNGTitle = {2}'{0}' where DRNGGID = '{1}'",
                    dwgTitle.Replace("'", "''"),
                    drawingGID,
                    Services.ProjectsHostServices.Datastore.StrProthema));

        }

        /// <summary>
        /// helper method for project table updates
        /// </summary>
        /// <param name="dt">datatable to upate</param>
        /// <param name="RowsToDelete">datarows to delete</param>
        /// <param name="TableToMerge">datatable to merge</param>
        public void UpdateTable(DataTable dt, DataRow[] RowsToDelete, DataTable TableToMerge)
        {
            foreach (DataRow dr in RowsToDelete)
                dr.Delete();
            // Deletions are committed before merging so merged rows with the same keys are not
            // matched against removed rows.
            dt.AcceptChanges();
            if (TableToMerge.Rows.Count > 0)
                dt.Merge(TableToMerge);
            dt.AcceptChanges();
        }

        /// <summary>
        /// update drawings and trigger refresh of project datatables
        /// </summary>
        /// <param name="storeSheetsBeforeRefresh">open sheets are stored to the project before the refresh when true</param>
        private void RefreshAll(bool storeSheetsBeforeRefresh)
        {
           Cursor BkpCrsr = Cursor.Current;
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                // Notifications are blocked for the whole refresh and released in finally.
                NotificationsManager.BeginNtfctnsBlock();
                if (m_EnableNotifications)
                {
                    if (storeSheetsBeforeRefresh)
                        NotificationsManager.SendNotification(new SheetNotificationMessage(DrawingNotificationCode.StoreToProject, ProjGID, null));
                    NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, ProjGID, "START"));
                }
                // Cached drawing properties are cleared so they are rebuilt from the reloaded
                // data.
                ResetDrawingsProperties();

                foreach (var m in m_LoadProjectDataMethods)
                    ExecuteLoadMethod(m.Key);

                // Sent even when notifications are disabled, in addition to the one each sheet
                // load already sends.
                NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.SheetsLoaded, ProjGID, null));

                if (m_EnableNotifications)
                    NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshData, ProjGID, null));
            }
            finally
            {
                if (m_EnableNotifications)
                    NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.SheetUpdate, ProjGID, "END"));
                NotificationsManager.EndNtfctnsBlock();

                Cursor.Current = BkpCrsr;
            }
        }

        /// <summary>
        /// notification management
        /// </summary>
        /// <param name="message">notification that identifies the action to be performed</param>
        /// <returns>true</returns>
        public bool HandleNotification(INotificationMessage message)
        {
            ProjectDomainNotificationMessage doMsg = message as ProjectDomainNotificationMessage;
            if (doMsg == null)
                return true;

            switch (doMsg.Code)
            {
                case ProjectDomainNotificationCode.Categories:
                    ExecuteLoadMethod(DataItem.PMProjCategs);
                    break;
                case ProjectDomainNotificationCode.ProjectInfo:
                    ExecuteLoadMethod(DataItem.PMProject);
                    break;
                case ProjectDomainNotificationCode.Sheets:
                    ExecuteLoadMethod(DataItem.PMProjSheets);
                    if (m_EnableNotifications)
                        NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshData, ProjGID, null));
                    break;
                case ProjectDomainNotificationCode.UpdateTitle:
                    UpdateTitle(doMsg.Data);
                    break;
                case ProjectDomainNotificationCode.RefreshAll:
                    if (m_EnableNotifications)
                        NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.RefreshStarted, ProjGID, null));
                    // Sheets are stored unless Data carries StoreSheets=0; no data means store.
                    RefreshAll(doMsg.Data == null || ilLIB.ReadToken("StoreSheets", doMsg.Data.ToString(), ";") != "0");
                    break;
                case ProjectDomainNotificationCode.WBS:
                    ExecuteLoadMethod(DataItem.PMWBS);
                    // The subset table is not reloaded here; the notification asks for it.
                    NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.WBSSubset, ProjGID, null));
                    if (m_EnableNotifications)
                       NotificationsManager.SendNotification(new ProjectViewNotificationMessage(ProjectViewNotificationCode.RefreshWBS, ProjGID, null));
                    break;
            }
            // Always true, including for foreign message types.
            return true;
        }

        /// <summary>
        /// Load Project data
        /// </summary>
        private void GetProjectData()
        {
            Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMProject },
                            new string[] { ProjGID.ToString() });

            // means that the project domain is ready
            if(m_EnableNotifications)
                NotificationsManager.SendNotification(new ApplicationNotificationMessage(ApplicationNotificationCode.ReadyProject, null));
        }

        /// <summary>
        /// Get Project Subcontractor Categories
        /// </summary>
        private void GetCategories()
        {
            Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMProjCategs },
                            new string[] { ProjGID.ToString() });
            /// Every project must have at least one category. If not create one
            if (Tbl(DataItem.PMProjCategs).Rows.Count == 0)
            {
                try
                {
                    // The unlocked copy is dropped so the reload can take a write lock before the
                    // default category is added.
                    m_DataSet.Tables.Remove(m_DataSet.Tables[DataItem.PMProjCategs.ToString()]);
                    Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMProjCategs },
                                    new string[] { ProjGID.ToString() },
                                    null, 
                                    ObjectUseMode.LockForWrite);

                    DataRow dr = Tbl(DataItem.PMProjCategs).NewRow();
                    // The default name is the resource format filled with 1.
                    dr["MCDescr"] = string.Format(ilStandardLIB.RsrcMngr.GetStrRsrc("DefaultCateg"), 1);
                    dr["MCGID"] = Guid.NewGuid();
                    dr["MCProjGID"] = ProjGID;

                    Tbl(DataItem.PMProjCategs).Rows.Add(dr);

                    Services.SaveData(m_OperationId, m_DataSet);
                }
                finally
                {
                    // The lock is released even when saving fails.
                    Services.AppMngmntHostServices.ClearObjectsInUse(new DataItem[] { DataItem.PMProjCategs },
                                        new string[] { ProjGID.ToString() });
                }
            }
        }

        public DataTable Categories
        {
            get { return Tbl(DataItem.PMProjCategs); }
        }

        /// <summary>
        /// Get project WBS
        /// </summary>
        private void GetWBS()
        {
            Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMWBS },
                                new string[] { ProjGID.ToString() });
        }

        public DataTable WBS
        {
            get { return Tbl(DataItem.PMWBS); }
        }

        /// <summary>
        /// Get project whole WBS for excel import
        /// </summary>
        private void GetWBSSubset()
        {
            Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMWBSSubset },
                new string[] { ProjGID.ToString() });
        }

        public DataTable WBSSubset
        {
            get { return Tbl(DataItem.PMWBSSubset); }
        }

        /// <summary>
        /// Get project sheets
        /// </summary>
        private void GetSheets()
        {
            Services.LoadData(m_OperationId, m_DataSet, new DataItem[] { DataItem.PMProjSheets },
                new string[] { ProjGID.ToString() });
            // Fires on every sheet reload, including lazy first access to Sheets.
            NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.SheetsLoaded, ProjGID,null));
        }

        /// <summary>
        /// project sheets table
        /// </summary>
        public DataTable Sheets
        {
            get { return Tbl(DataItem.PMProjSheets); }
        }

        public void DeleteSheet(Guid operationId, Guid sheetGID)
        {
            Services.ProjectsHostServices.DeleteSheet(operationId, sheetGID);
            // Open sheets are stored before the full reload after a delete.
            RefreshAll(true);
        }

        public void ResetDrawingsProperties()
        {
            DrawingsProperties.Clear();
        }

        public IDrawingProperties GetDrawingProperties(string DrawingGID, bool resetProperties)
        {
            if (resetProperties)
                ResetDrawingsProperties();

            // Throws when the id is not a valid Guid.
            Guid gid = new Guid(DrawingGID);
            
            if (DrawingsProperties.ContainsKey(gid))
                return DrawingsProperties[gid];

            IDrawingProperties dp = MdtrExec(ProjMdtrActions.mtrExtDrwOpInitDwgPrms, DrawingGID) as IDrawingProperties;
            // A null result is not cached, so the mediator is asked again next time.
            if (dp != null)
                DrawingsProperties.Add(gid, dp);

            return dp;
        }

        public object MdtrExec(ProjMdtrActions actionId, object prms, bool callAll= false)
        {
            // Throws when no mediator is attached.
            return ProjMediator.Exec(actionId, prms, callAll);
        }

        public HostServices.IMeasurementsAnalysis GetMeasurementAnalysis(HostServices.MsrmntAnalysisParams prms)
        {
            return MdtrExec(ProjMdtrActions.mtrGetMsrmntAnalysis, prms) as HostServices.IMeasurementsAnalysis;
        }

        public vdDocument GetOpenDoc(string docGID)
        {
            DevExpress.XtraTab.XtraTabPage pg = DocsContainer == null? null:DocsContainer.FormIsOpen(docGID);
            if (pg != null)
            {
                ContainerControl cc = DocsContainer.FormInTabPage(pg);
                // Read-only document forms are treated as not open for editing and yield null.
                if (cc is IDocCtrl && !(cc as IDocCtrl).FrmIsReadOnly)
                    return (cc as IDocCtrl).vdDoc;
            }
            return null;
        }

        // projects currently open
        private static List<IProjectDomainExt> ActiveProjects = new List<IProjectDomainExt>();
    }
}
