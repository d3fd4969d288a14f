/*
 * Manages a project's drawings and sheets through the datastore services of m_Proj, with
 * m_Drawings converting between vdDocument objects and database rows. Drawings, IFC models and
 * sheets are added as new tree rows, loaded, saved, rotated, exported and given measurement
 * layers. A sheet shows its main drawing as an external-reference insert. When that drawing is
 * stored in the database (block xprop DrngInDB = "1"), it is written as a .vdcl file to a
 * temporary project folder, attached or bound, and the folder is then deleted. Most public
 * operations show a wait cursor and restore the previous one in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Windows.Forms;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Drawing2D;
using VectorDraw.Professional.vdPrimaries;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.Components;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Geometry;
using ILVSLib;
using ILStandardLIB;
using HostServices;
using ILImagingLIB;
using exnMediatorLib;
using exnLib;
using Licensing;

namespace garneVo
{
    /// <summary>
    /// Every query and save goes through the IProjectDomainExt given to the constructor, which
    /// supplies its ProjGID, OperationId, Services and mediator calls (MdtrExec).
    /// </summary>
    public class ProjectDrawingsManagement : IProjectDrawingsManagement
    {
        /// <summary>
        /// Helper bound to the project's datastore and ProjGID. It turns documents into data rows
        /// and back, attaches xrefs, copies layers and moves figures.
        /// </summary>
        public IDrawings m_Drawings { get; set; }

        /// <summary>
        /// Set once by the constructor and dereferenced by every method, so it must not be null.
        /// </summary>
        private IProjectDomainExt m_Proj = null;
        
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="proj"></param>
        public ProjectDrawingsManagement(IProjectDomainExt proj)
        {
            m_Proj = proj; 
            // The constructor reads proj.Services.ProjectsHostServices at once, so proj and its
            // services must already be set up.
            m_Drawings = new Drawings(m_Proj.Services.ProjectsHostServices.Datastore, m_Proj.ProjGID);
        }

        /// <summary>
        /// Loads the drawing row for docGID with all fields. If the only row is a Sheet whose
        /// DRNGDoc is empty, the sheet document is built around its main drawing, written into that
        /// row and saved. The row is then reloaded with checkForSheet false, so the recursion goes
        /// at most one level deep even if DRNGDoc is still empty.
        /// </summary>
        public DataTable LoadDoc(Guid docGID, bool checkForSheet = true)
        {
            DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new DataItem[] { DataItem.Drawings },
                         null, new object[] { new DrawingsLoadParams() { ProjGID = m_Proj.ProjGID, DrngId = docGID, SelectAllFields = true } }, ObjectUseMode.Undefined);
            // Only the first table is used, and it may hold zero or several rows, so callers check
            // Rows.Count == 1 themselves.
            DataTable dt = ds.Tables[0];

            // An empty Guid never triggers the sheet build, and neither does a sheet that already
            // has a stored document.
            if (checkForSheet && dt.Rows.Count == 1 && docGID != Guid.Empty
                && dt.Rows[0]["DRNGType"].ToInt() == (int)exnLib.DrawingType.Sheet && dt.Rows[0]["DRNGDoc"] == DBNull.Value)
            {
                // AddMainDrawing writes the serialised document straight into dt.Rows[0]; SaveDoc
                // then persists that changed row.
                AddMainDrawing(dt.Rows[0], dt.Rows[0]["DRNGDrawingGID"].ToString(), Convert.ToInt32(dt.Rows[0]["DRNGOperationMode"]));
                SaveDoc(dt);
                return LoadDoc(docGID, false);
            }
            return dt;
        }

        public void SaveDoc(DataTable dt)
        {
            // Saves the whole DataSet that dt belongs to, not just dt, and passes Guid.Empty as
            // the operation id instead of m_Proj.OperationId.
            m_Proj.Services.SaveData(Guid.Empty, dt.DataSet);
        }

        /// <summary>
        /// Writes the stored DRNGDoc bytes of one drawing to path\&lt;title&gt;.vdcl and returns
        /// that full path, or "" when not exactly one row is found. When docTable is null, the row
        /// is loaded by aDBXRefId, which must then be a GUID string. pathExisted tells the caller
        /// whether the folder existed before, so a caller can delete only folders this call
        /// created. For example, path "C:\Tmp" and a title needing no character substitution,
        /// "Plan1", give "C:\Tmp\Plan1.vdcl".
        /// </summary>
        private string ExportDrawing(DataTable docTable, string aDBXRefId, string path, bool DeleteExisting, ref bool pathExisted)
        {
            DataTable dt = docTable == null ? LoadDoc(new Guid(aDBXRefId), true) : docTable;
            if (dt.Rows.Count != 1) return "";

            pathExisted = Directory.Exists(path);
            if (!pathExisted) Directory.CreateDirectory(path);

            // The cast expects a stored document in DRNGDoc. Loading with checkForSheet true first
            // tries to build a missing sheet document.
            byte[] bytes = (byte[])dt.Rows[0]["DRNGDoc"];
            MemoryStream ms = new MemoryStream(bytes);
            bytes = null;

            // The title passes through SubstituteIllegalChars before it becomes the file name.
            string fullPath = path + @"\" + dt.Rows[0]["DRNGTitle"].ToString().SubstituteIllegalChars() + ".vdcl";
            // The non-short-circuit | evaluates both sides. The file is written when it is missing
            // or when DeleteExisting is set; otherwise the existing file is kept and its path is
            // still returned.
            if (!File.Exists(fullPath) | DeleteExisting) ilLIB.StreamToFile(ms, fullPath);
            return fullPath;
        }
        
        /// <summary>
        /// Saves a sheet to fname and returns the document used. When doc is null, the sheet is
        /// loaded from the database. Layers named in hiddenMeasurements are removed before saving.
        /// A main drawing stored in the database is exported, attached and bound with CmdXref "B",
        /// so the saved file carries its geometry instead of a link to a temporary file.
        /// </summary>
        public vdDocument ExportSheet(vdDocument doc, Guid sheetGID, string fname, List<string> hiddenMeasurements)
        {
            Cursor currCur = Cursor.Current;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                if (doc == null)
                {
                    doc = DocFromDB(sheetGID);
 
                    //To prevent xreffed rebar dwgs from being exported as no longer being frozen   (6/7/2011)
                    foreach (vdLayer fig in doc.Layers)
                        if (fig.IsMeasurementLayer()) fig.SetFrozen(false);
                }

                if (hiddenMeasurements != null)
                {
                    // Names not found in the document are skipped.
                    foreach (string aLayerName in hiddenMeasurements)
                    {
                        vdLayer aLayer = doc.Layers.FindName(aLayerName);
                        if (aLayer != null) aLayer.Delete();
                    }
                    // Deleting a layer only marks it, so erased items are purged before the
                    // document is saved.
                    doc.ClearEraseItems();                                               
                }

                vdInsert ins = doc.MainDrawing();
                // The DrngInDB mark is set by AddXRefFromDB. Main drawings kept only as external
                // files skip the export and bind step.
                if (ins != null && ins.Block.GetXPropStr("DrngInDB") == "1")
                {
                    string tempPath = exnLibExt.DBProjXRefsPath(m_Proj.ProjGID.ToString());

                    // The current permissions are saved here and restored in finally, whether or
                    // not the export succeeds.
                    vdFileProperties.FilePermissionsEnum permittedToEdit = doc.FileProperties.FilePermissions;
                    try
                    {
                        //This flag allows also non 'permittedToEdit' doc to export externally Attached DWG (as an XRef)
                        doc.FileProperties.FilePermissions = vdFileProperties.FilePermissionsEnum.PERMIT_REFERENECE;

                        bool pathExisted = false;
                        // SheetDrawingGID is the block xprop set by GetMainDrawing and
                        // UpdateXRefs. DeleteExisting is false, so a file already present in the
                        // temp folder is reused.
                        string xrefPath = ExportDrawing(null, ins.Block.GetXPropStr("SheetDrawingGID"), tempPath, false, ref pathExisted);
                        ins.Block.ExternalReferencePath = xrefPath;
                        string path = doc.DrawingPropsOfSheet(m_Proj).XRefsPath;
                        // SupportPath is replaced, not extended: it becomes the sheet's XRefsPath
                        // followed by ";", or "" when none is set.
                        doc.SupportPath = !string.IsNullOrEmpty(path) ? path + ";" : ""; //append locations of XRefs

                        ReloadExternalReferences(ins);
                        // Reapplies the sheet's X/Y scale and rotation to the insert after the
                        // reload, so the bound geometry matches the sheet settings.
                        ins.Setup(doc.DrawingPropsOfSheet(m_Proj).ScaleX(doc), doc.DrawingPropsOfSheet(m_Proj).ScaleY(doc), doc.DrawingPropsOfSheet(m_Proj).RotationAngle);

                        // Binds the xref at the insert's current point, scales and rotation,
                        // turning the external drawing into document content.
                        doc.CommandAction.CmdXref("B", ins.Block.ExternalReferencePath, ins.InsertionPoint, new double[] { ins.Xscale, ins.Yscale }, ins.Rotation);                
                    }
                    finally
                    {
                        doc.FileProperties.FilePermissions = permittedToEdit;
                        // The whole temp folder is deleted here, whatever pathExisted reported.
                        if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
                    }
                }

                doc.SaveAsEx(fname); //saves using: doc.FileProperties.VersionPreservation and doc.FileProperties.SavedVersion

            }
            finally { Cursor.Current = currCur; }
                          
            return doc;
        }

        /// <summary>
        /// Attaches a database-stored drawing to doc as an xref and returns the insert, or null for
        /// an empty id or when AddXRef returns null. The drawing is exported to the project temp
        /// folder, attached through m_Drawings.AddXRef and marked DrngInDB = "1". The folder is
        /// deleted in finally, so ExportSheet and DBXRefToDrawing export the drawing again when
        /// they need the file.
        /// </summary>
        private vdInsert AddXRefFromDB(vdDocument doc, string aDBXrefId, bool replaceExisting)
        {            
            if (aDBXrefId == "") return null;

            string tempPath = exnLibExt.DBProjXRefsPath(m_Proj.ProjGID.ToString());
            Cursor currCur = Cursor.Current;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                bool pathExisted = false;
                string xrefPath = ExportDrawing(null, aDBXrefId, tempPath, false, ref pathExisted);
                vdInsert ins = m_Drawings.AddXRef(doc, xrefPath, aDBXrefId, replaceExisting);
                if (ins != null) ins.Block.SetXProp("DrngInDB", "1");  //Since export to different path may be done by project (m_Drawings.AddXRef)
      
                return ins;
            }
            finally
            {
                Cursor.Current = currCur;
                if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
            }
        }

        /// <summary>
        /// Attaches the main drawing identified by DrawingGID to doc as an xref. When the row has
        /// no stored document, the file at DRNGOriginalPath is used, with the sheet's XRefsPath
        /// folders as a fallback. Otherwise the stored bytes are used through AddXRefFromDB. The
        /// insert's block is then tagged XRefIsMain = 1 and SheetDrawingGID = DrawingGID, the tags
        /// that UpdateXRefs and ExportSheet read.
        /// </summary>
        public void GetMainDrawing(vdDocument doc, string DrawingGID, bool drawDoc)
        {
            vdInsert mainDrngIns = null;
            // "*" requests all columns, including DRNGDoc and DRNGOriginalPath.
            DataTable dt = m_Proj.Services.ProjectsHostServices.LoadDrawing(new Guid(DrawingGID), "*");
            if (dt.Rows.Count != 1) ilLIB.ThrowExceptionSNH("Sheet not found");

            if (dt.Rows[0]["DRNGDoc"] == DBNull.Value)
            {
                string fullPath = dt.Rows[0]["DRNGOriginalPath"].ToString();
                mainDrngIns = m_Drawings.AddXRef(doc, fullPath, DrawingGID, false);
                //Added to be ok in case drawing directory position was changed and drawing original path needs to be considered. 
                if (mainDrngIns == null)
                {
                    string fileName = Path.GetFileName(fullPath);
                    DrawingProperties drawingProps = m_Proj.MdtrExec(ProjMdtrActions.LoadDrawingProps,
                        DrawingGID, false) as DrawingProperties;
                    string path = drawingProps.XRefsPath;
                    // Tries each ';'-separated folder in turn, joined with the original file name,
                    // and stops at the first successful attach. For example, XRefsPath "C:\A;D:\B"
                    // with original "X:\old\plan.dwg" tries "C:\A\plan.dwg" and then
                    // "D:\B\plan.dwg". The ref argument shortens path on each call, which ends the
                    // loop once it is empty.
                    while (!String.IsNullOrEmpty(path))
                    {
                        string fullP = ILStandardLIB.ilStandardLIB.StrUpToToken(ref path, ";") + "\\" + fileName;
                        mainDrngIns = m_Drawings.AddXRef(doc, fullP, DrawingGID, false);
                        if (mainDrngIns != null) break;
                    }
                }
                // Reached only when neither the original path nor any XRefsPath folder could be
                // attached.
                if (mainDrngIns == null) ilLIB.MessageExceptionRsrc("XRefNotFound");
            }
            else
            //explodes and adds to <doc>, data converted from some other product
            //that stores <dxf, and have to convert to <doc>
            {
                string tmpSupportPath = doc.SupportPath;
                try
                {                    
                    // Adds the original file's folder to SupportPath so references inside the
                    // stored drawing can resolve; the previous value is restored in finally.
                    doc.SupportPath += ";" + Path.GetDirectoryName(dt.Rows[0]["DRNGOriginalPath"].ToString()); //append extra path unique to the project
                    mainDrngIns = AddXRefFromDB(doc, DrawingGID, false);
                    if (mainDrngIns == null) ilLIB.ThrowExceptionSNH("Problem adding sheet");
                }
                finally { doc.SupportPath = tmpSupportPath; }
            }

            // These two xprops identify the main drawing insert and its drawing row for later
            // reloads and exports.
            mainDrngIns.Block.SetXProp("XRefIsMain", 1);
            mainDrngIns.Block.SetXProp("SheetDrawingGID", DrawingGID);

            // Zooming and redrawing are optional; AddMainDrawing passes true.
            if (drawDoc)
            {
                doc.Model.ZoomExtents();
                doc.Redraw(true);
            }
        }

        /// <summary>
        /// Builds a sheet document in a new vdDocumentComponent: sets its dimension style, attaches
        /// the main drawing, stores the osnap mode and the operation mode xprop, then serialises
        /// the document into dr. The row is not saved here; LoadDoc and AddSheet save it.
        /// </summary>
        private void AddMainDrawing(DataRow dr, string drawingGID, int dom)
        {
            vdDocumentComponent mainDrngDc = new vdDocumentComponent();
            vdDocument mainDrngDoc = mainDrngDc.Document;

            mainDrngDoc.ActiveDimStyle = mainDrngDoc.alcDimStyle();
            GetMainDrawing(mainDrngDoc, drawingGID, true);
            mainDrngDoc.StoreOsnapMode();
            mainDrngDoc.SetXProp("xpropSheetOperationMode", dom);

            m_Drawings.DocToDataRow(mainDrngDoc, dr, "");
        }

        /// <summary>
        /// Adds a sheet row under drawingGID and returns its new id as a string. The load uses a
        /// freshly generated DrngId; the table it returns is used only to create and add the new
        /// row. ImportDXF sheets become RebarSchedule tree nodes, but DRNGType is still Sheet.
        /// </summary>
        public string AddSheet(string title, string drawingGID, DrawingOperationMode dom, bool addMainDrawing = true)
        {
            Guid newGID = Guid.NewGuid();
            Cursor currCur = Cursor.Current;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new DataItem[] { DataItem.Drawings },
                    new string[] { m_Proj.ProjGID.ToString() }, new object[] { new DrawingsLoadParams() { ProjGID = m_Proj.ProjGID, SelectAllFields = true, DrngId = Guid.NewGuid() } });
                DataTable dt = ds.Tables[0];

                DataRow eqRw = dt.NewRow();
                eqRw["ObjTreeRootGID"] = m_Proj.ProjGID;
                eqRw["ObjGID"] = newGID;
                eqRw["ObjType"] = CommonInfo.GetDrawingTreeNodeTypeStr(dom == DrawingOperationMode.ImportDXF ? DrawingTreeNodeType.RebarSchedule : DrawingTreeNodeType.Sheet);
                eqRw["ObjTreeModificationCntr"] = 1;
                eqRw["ObjParentGID"] = drawingGID;  //Sheet parents are Drawings
                // Places the sheet after the last child of its drawing; for example, a current
                // maximum position of 4 gives 5.
                eqRw["ObjPos"] = m_Proj.Services.ProjectsHostServices.GetMaxBranchPos(new Guid(drawingGID)) + 1;

                eqRw["DRNGGID"] = newGID;
                eqRw["DRNGProjGID"] = m_Proj.ProjGID;
                eqRw["DRNGTitle"] = title;
                eqRw["DRNGDrawingGID"] = drawingGID;
                eqRw["DRNGAddedDate"] = DateTime.Now;
                eqRw["DRNGType"] = (int)exnLib.DrawingType.Sheet;
                eqRw["DRNGOperationMode"] = dom;

                // With addMainDrawing false, DRNGDoc stays empty. Because the row is a Sheet, the
                // first LoadDoc(Guid) call later builds and saves its document.
                if (addMainDrawing) AddMainDrawing(eqRw, drawingGID, (int)dom);
                else eqRw["DRNGDoc"] = DBNull.Value;

                dt.Rows.Add(eqRw);
                // The row is saved with the rest of the loaded DataSet under the project's
                // OperationId.
                m_Proj.Services.SaveData(m_Proj.OperationId, ds);
            }
            finally { Cursor.Current = currCur; }

            return newGID.ToString();
        }

        /// <summary>
        /// Adds an IFC model under the project root and returns its id, or Guid.Empty when fileName
        /// is empty. The title is the file name without extension plus "_V&lt;version&gt;" when
        /// versionId is not 0. For example, "C:\m\Tower.ifc" with version 3 gives "Tower_V3", and
        /// with version 0 gives "Tower". A title already used in the project is reported through
        /// MessageException before anything is created.
        /// </summary>
        public Guid AddIfcModel(string fileName, Guid modelId, int versionId)
        {
            if (String.IsNullOrEmpty(fileName)) return Guid.Empty;

            string title = Path.GetFileNameWithoutExtension(fileName) + (versionId == 0 ? string.Empty : string.Format("_V{0}", versionId));

            // Duplicate check:
            var projSrv = m_Proj.Services.ProjectsHostServices;
            if (projSrv.DrawingExistsInProject(Guid.Empty.ToString(), title))
                ilLIB.MessageException(string.Format(ILStandardLIB.ilStandardLIB.RsrcMngr.GetStrRsrc("DrawingAlreadyExistsInProject"), title));

            Guid newGID = Guid.NewGuid();
            Cursor currCur = Cursor.Current;
            try
            {
                
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
               
                DataSet ds = m_Proj.Services.LoadData(
                    m_Proj.OperationId, null, new DataItem[] { DataItem.Drawings },
                    new string[] { m_Proj.ProjGID.ToString() }, 
                    new object[] { new DrawingsLoadParams() { ProjGID = m_Proj.ProjGID, SelectAllFields = true, LoadEmpty= true} });

                DataTable dt = ds.Tables[0];

                DataRow eqRw = dt.NewRow();
                eqRw["ObjTreeRootGID"] = m_Proj.ProjGID;
                eqRw["ObjGID"] = newGID;
                eqRw["ObjType"] = CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Drawing);
                eqRw["ObjTreeModificationCntr"] = 1;
                eqRw["ObjParentGID"] = m_Proj.ProjGID;
                eqRw["ObjPos"] = m_Proj.Services.ProjectsHostServices.GetMaxBranchPos(m_Proj.ProjGID) + 1;
                eqRw["DRNGGID"] = newGID;
                eqRw["DRNGProjGID"] = m_Proj.ProjGID;
                eqRw["DRNGTitle"] = title;
                // A version-0 model points DRNGDrawingGID at its own id; later versions point it
                // at modelId.
                eqRw["DRNGDrawingGID"] = versionId == 0 ? newGID.ToString() : modelId.ToString();
                eqRw["DRNGOriginalPath"] = fileName;
                eqRw["DRNGAddedDate"] = DateTime.Now;
                eqRw["DRNGImportParams"] = null; 
                eqRw["DRNGOperationMode"] = DrawingOperationMode.IFCView;
                eqRw["DRNGType"] = exnLib.DrawingType.IFCModel;
                eqRw["DRNGVersionId"] = versionId;

                // The IFC file is loaded into a document and serialised into the row before the
                // row is added and saved.
                vdDocument doc = exnLibExt.LoadDocumentIfc(fileName);

                m_Drawings.DocToDataRow(doc, eqRw, "");
                dt.Rows.Add(eqRw);
                m_Proj.Services.SaveData(m_Proj.OperationId, ds);

            }
            finally { Cursor.Current = currCur; }
            return newGID;
        }

        /// <summary>
        /// Adds a drawing row under folderId and returns its id. folderId must not be empty, and
        /// the title must be unused in the project. The document is stored only when SaveInDB is
        /// set or the file is an image or PDF, loading FileName at PageNo unless doc is supplied.
        /// Otherwise only DRNGOriginalPath is kept and DRNGDoc is DBNull. importPrms, when given,
        /// is serialised into DRNGImportParams.
        /// </summary>
        public string AddDrawing(Guid folderId, string DrawingTitle, string FileName, DrawingType drngType, bool SaveInDB
            , int PageNo
            , vdDocument doc = null, IImportDrawingParams importPrms = null)
        {
            if (folderId == Guid.Empty) ilLIB.ThrowExceptionSNH("Folder is not specified");

            // Duplicate check:
            var projSrv = m_Proj.Services.ProjectsHostServices;
            if (projSrv.DrawingExistsInProject(Guid.Empty.ToString(), DrawingTitle))
                ilLIB.MessageException(string.Format(ILStandardLIB.ilStandardLIB.RsrcMngr.GetStrRsrc("DrawingAlreadyExistsInProject"), DrawingTitle));
            // Duplicate check ended!

            Guid newGID = Guid.NewGuid();
            Cursor currCur = Cursor.Current;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;
                DataSet ds = m_Proj.Services.LoadData(m_Proj.OperationId, null, new DataItem[] { DataItem.Drawings },
                    new string[] { m_Proj.ProjGID.ToString() }, new object[] { new DrawingsLoadParams() { ProjGID = m_Proj.ProjGID, SelectAllFields = true, DrngId = Guid.NewGuid() } });
                DataTable dt = ds.Tables[0];

                DataRow eqRw = dt.NewRow();
                eqRw["ObjTreeRootGID"] = m_Proj.ProjGID;
                eqRw["ObjGID"] = newGID;
                eqRw["ObjType"] = CommonInfo.GetDrawingTreeNodeTypeStr(DrawingTreeNodeType.Drawing);
                eqRw["ObjTreeModificationCntr"] = 1;
                eqRw["ObjParentGID"] = folderId;
                eqRw["ObjPos"] = m_Proj.Services.ProjectsHostServices.GetMaxBranchPos(folderId) + 1;

                eqRw["DRNGGID"] = newGID;
                eqRw["DRNGProjGID"] = m_Proj.ProjGID;
                eqRw["DRNGTitle"] = DrawingTitle;
                // Plain drawings store an empty-Guid string here; sheets and IFC models use this
                // column to point at a drawing.
                eqRw["DRNGDrawingGID"] = Guid.Empty.ToString(); 
                eqRw["DRNGOriginalPath"] = FileName;
                eqRw["DRNGAddedDate"] = DateTime.Now;
                eqRw["DRNGImportParams"] = importPrms == null ? null : ilLIB.SerializeObject(importPrms).ToArray();
                eqRw["DRNGOperationMode"] = DrawingOperationMode.View;

                if (SaveInDB || FileName.FileIsImage() || FileName.FileIsPDF())
                {
                    // A supplied doc is used as is; otherwise the file is loaded with PageNo
                    // selecting the page.
                    doc = doc == null ? exnLibExt.LoadDocument(null, FileName, PageNo, 200) : doc;
                    doc.ActiveLayOut.Entities.ConvertAttributes(); //To convert Segment3d to Segment in importing from an Autocad DWF
                    m_Drawings.DocToDataRow(doc, eqRw, "");
                }
                else eqRw["DRNGDoc"] = DBNull.Value;

                //Set DrawingType after loading document
                if (drngType == exnLib.DrawingType.Undefined)
                {
                    // A document holding exactly one image entity counts as an image drawing; a file
                    // not loaded here (kept out of the database) is vectorial.
                    if (doc != null && doc.ActiveLayOut.Entities.Count == 1 && doc.ActiveLayOut.Entities[0] is vdImage) drngType = exnLib.DrawingType.Image;
                    else drngType = exnLib.DrawingType.Vectorial;
                }
                // A caller-supplied type other than Undefined is stored unchanged.
                eqRw["DRNGType"] = drngType;

                dt.Rows.Add(eqRw);
                m_Proj.Services.SaveData(m_Proj.OperationId, ds);
            }
            finally { Cursor.Current = currCur; }
            return newGID.ToString();
        }

        /// <summary>
        /// Both loops run exactly once, with i = pageNo, and ind stays 1, so the title is always
        /// DrawingTitle unchanged. The title check runs before any row is added. The type comes
        /// from the extension: DWF gives RebarDef, vector gives Vectorial, image gives Image, and
        /// anything else gives PDF. The drawing goes directly under the project root.
        /// </summary>
        public List<string> AddDrawings(string DrawingTitle, string FileName, bool SaveInDB, int pageNo)
        {
            int ind = 1;
            for (int i = pageNo; i <= pageNo; i++)
            {
                string projDrawingTitle = ind == 1 ? DrawingTitle : DrawingTitle + "_" + i;
                if (m_Proj.Services.ProjectsHostServices.DrawingExistsInProject(Guid.Empty.ToString(), projDrawingTitle))
                    ilLIB.MessageException(string.Format(ILStandardLIB.ilStandardLIB.RsrcMngr.GetStrRsrc("DrawingAlreadyExistsInProject"), projDrawingTitle));
            }

            List<string> ids = new List<string>();
            for (int i = pageNo; i <= pageNo; i++)
            {
                var drngType = FileName.FileIsDWF() ? exnLib.DrawingType.RebarDef :
                               FileName.FileIsVector() ? exnLib.DrawingType.Vectorial :
                               FileName.FileIsImage() ? exnLib.DrawingType.Image : exnLib.DrawingType.PDF;
                string projDrawingTitle = ind == 1 ? DrawingTitle : DrawingTitle + "_" + i;
                string id = AddDrawing(m_Proj.ProjGID, projDrawingTitle, FileName, drngType, SaveInDB, i);
                ids.Add(id);
            }
            return ids;
        }

        /// <summary>
        /// Returns a title not yet used in the project. The title is first cut to at most 95
        /// characters (mLen - 5), leaving room for a suffix; a 120-character title gives exLen 25
        /// and is cut to 95. The candidates "title", "title_1", "title_2" and so on are then tried
        /// until one is free, so the loop ends only when a free name is found.
        /// </summary>
        public string GetDrawingUniqueName(string drawingTitle)
        {
            int ind = 0;
            int mLen = 100, exLen = drawingTitle.Length - (mLen - 5);
            if (exLen > 0) drawingTitle = drawingTitle.Substring(0, drawingTitle.Length - exLen);

            while (true)
            {
                string projDrawingTitle = ind == 0 ? drawingTitle : drawingTitle + "_" + ind;
                if (!m_Proj.Services.ProjectsHostServices.DrawingExistsInProject(Guid.Empty.ToString(), projDrawingTitle))
                    return projDrawingTitle;
                ind++;
            }

        }

        /// <summary>
        /// drawings is a ';'-separated file list consumed one entry per pass. Each title used is
        /// appended to the caller's drawingsTitles list, which must not be null, and the new ids
        /// are returned in order. PDFs are always stored in the database, whatever saveInDB says.
        /// For example, "a.pdf;b.dwg" with a two-page a.pdf yields titles "a_1", "a_2" and "b" when
        /// these are free.
        /// </summary>
        public List<string> AddDrawings(string drawings, bool saveInDB, List<string> drawingsTitles)
        {
            List<string> ids = new List<string>();

            string files = drawings;
            while (files != "")
            {
                string file = ILStandardLIB.ilStandardLIB.StrUpToToken(ref files, ";");
                string fileName = Path.GetFileNameWithoutExtension(file);
                if (file.FileIsPDF())
                {
                    int noPages = exnLibExt.PagesInPDF(file);
                    // A single-page PDF keeps the plain file name; multi-page PDFs get one drawing
                    // per page, suffixed with the page number.
                    if (noPages == 1)
                    {
                        drawingsTitles.Add(GetDrawingUniqueName(fileName));
                        ids.Add(AddDrawing(m_Proj.ProjGID, drawingsTitles[drawingsTitles.Count - 1], file, exnLib.DrawingType.PDF, true, 1));
                        continue;
                    }

                    for (int i = 1; i <= noPages; i++) //PDF may has many pages
                    {
                        drawingsTitles.Add(GetDrawingUniqueName(fileName + "_" + i.ToString()));
                        ids.Add(AddDrawing(m_Proj.ProjGID, drawingsTitles[drawingsTitles.Count - 1], file, exnLib.DrawingType.PDF, true, i));
                    }

                    continue;
                }

                drawingsTitles.Add(GetDrawingUniqueName(fileName));
                // Files other than PDFs become Vectorial or Image drawings, depending on
                // FileIsVector.
                ids.Add(AddDrawing(m_Proj.ProjGID, drawingsTitles[drawingsTitles.Count - 1], file, file.FileIsVector() ? exnLib.DrawingType.Vectorial : exnLib.DrawingType.Image, saveInDB, 1));
            }
            return ids;
        }

        /// <summary>
        /// Temporarily extends SupportPath with the sheet's XRefsPath and with the folder of path,
        /// when these are not empty. It then reloads the external references and prepares images,
        /// and restores the original SupportPath in finally.
        /// </summary>
        private void LoadXRefs(vdInsert ins, string path)
        {
            vdDocument doc = ins.Document;
            string tmpSupportPath = doc.SupportPath;
            try
            {
                IDrawingProperties drawingProps = doc.DrawingPropsOfSheet(m_Proj);
                string xrefsPath = drawingProps == null ? string.Empty : drawingProps.XRefsPath;
                if (!String.IsNullOrEmpty(xrefsPath)) doc.SupportPath = doc.SupportPath + ";" + xrefsPath;
                if (path != "") doc.SupportPath += ";" + Path.GetDirectoryName(path);

                ReloadExternalReferences(ins);
                doc.PrepareImages();
            }
            finally { doc.SupportPath = tmpSupportPath; }
        }

        /// <summary>
        /// Exports the stored drawing named by the block's SheetDrawingGID, points the block at the
        /// exported file and reloads it. Returns false when the drawing row is not found.
        /// projPathCreated is set only when this call created the temp folder, so the caller
        /// deletes nothing else. Without BindXref, the folder is deleted as soon as loading
        /// finishes; with it, the folder is kept so UpdateXRefs can bind from the file.
        /// </summary>
        private bool DBXRefToDrawing(vdInsert ins, bool BindXref, ref string projPathCreated)
        {
            vdBlock b = ins.Block;
            string drawingGID = b.GetXPropStr("SheetDrawingGID");
            DataTable dtSchedule = LoadDoc(new Guid(drawingGID), true);
            if (dtSchedule.Rows.Count != 1) return false;

            bool pathExisted = false;
            string tempPath = exnLibExt.DBProjXRefsPath(m_Proj.ProjGID.ToString());

            try
            {
                //Export xref drawing (if not created yet) in path of project: <Project>File\ProjectData\TmpFiles
                string xrefPath = ExportDrawing(dtSchedule, null, tempPath, false, ref pathExisted);
                if (!pathExisted) projPathCreated = tempPath;
                b.ExternalReferencePath = xrefPath;

                // The folder of the original path is added to the support path so the exported
                // drawing's own references can resolve.
                LoadXRefs(ins, dtSchedule.Rows[0]["DRNGOriginalPath"].ToString());                
                return true;
            }
            finally
            {
                if (!BindXref)
                {
                    if (Directory.Exists(tempPath)) Directory.Delete(tempPath, true);
                }
            }
        }

        //asigns data to mainDrawing
        private void UpdateXRefs(vdDocument aDoc, bool BindXrefs, string DrawingGID)
        {
            // Points the sheet's main drawing insert at its drawing again, either a fresh export
            // of the stored copy or the original file path, and reloads it. It then reapplies
            // sheet scale and rotation and optionally binds it. A document without a main drawing
            // is left untouched.
            vdInsert mainDrawing = aDoc.MainDrawing();
            if (mainDrawing == null) return;

            string projPathCreated = ""; //to delete temp path created in DBXRefToDrawing internally

            // Unfreezes the insert's layer so the main drawing is visible after the reload.
            mainDrawing.Layer.SetFrozen(false);
            try
            {
                mainDrawing.Block.SetXProp("SheetDrawingGID", DrawingGID);
                if (mainDrawing.Block.GetXPropStr("DrngInDB") == "1")
                    DBXRefToDrawing(mainDrawing, BindXrefs, ref projPathCreated);
                else
                {
                    DataTable dt = m_Proj.Services.ProjectsHostServices.LoadDrawing(new Guid(DrawingGID), "DRNGOriginalPath");
                    if (dt.Rows.Count == 1)
                    {
                        string xrefPath = dt.Rows[0]["DRNGOriginalPath"].ToString();
                        mainDrawing.Block.ExternalReferencePath = xrefPath;

                        LoadXRefs(mainDrawing, dt.Rows[0]["DRNGOriginalPath"].ToString());
                    }
                }

                // Runs after the reload in both branches, so the insert always ends up with the
                // sheet's current scale and rotation.
                mainDrawing.Setup(aDoc.DrawingPropsOfSheet(m_Proj).ScaleX(aDoc), aDoc.DrawingPropsOfSheet(m_Proj).ScaleY(aDoc), aDoc.DrawingPropsOfSheet(m_Proj).RotationAngle);

                // Binding happens inside the try, so the exported file still exists; the finally
                // block deletes its folder afterwards.
                if (BindXrefs) aDoc.CommandAction.CmdXref("B", mainDrawing.Block.ExternalReferencePath, mainDrawing.InsertionPoint, new double[] { mainDrawing.Xscale, mainDrawing.Yscale }, mainDrawing.Rotation);

                // Only main drawings that are not vector are locked, which keeps raster and PDF
                // backgrounds from being edited.
                if (!aDoc.DrngOfSheetIsVector()) mainDrawing.Layer.Lock = true;
            }
            finally
            {
                //Delete temp path where drawings where exported to
                if (projPathCreated != "" && Directory.Exists(projPathCreated)) Directory.Delete(projPathCreated, true);
            }
        }

        /// <summary>
        /// Freezes every measurement layer that does not belong to the project's measurement owner.
        /// Nothing changes when no owner is set.
        /// </summary>
        private void HideMsrmntLayers(vdDocument sheetDoc)
        {
            if (m_Proj.MSRMNTOwnerGID == Guid.Empty) return;

            // Layer0 is unfrozen and made active before the loop freezes other layers.
            sheetDoc.Layer0().SetFrozen(false);
            sheetDoc.ActiveLayer = sheetDoc.Layer0();

            foreach (vdLayer lr in sheetDoc.Layers)
                if (lr.IsMeasurementLayer() &&
                    !BelongsToOwner2dOrRebars(lr)) lr.SetFrozen(true);
        }

        /// <summary>
        /// Loads a sheet into doc, or into a new document when doc is null. Returns null for an
        /// empty id or when the sheet is not found. Measurement layers of other owners are hidden.
        /// With loadXrefs set, the main drawing is linked again, and a vector main drawing calls
        /// MessageExceptionRsrc when the dwg feature is unlicensed outside a trial.
        /// </summary>
        public vdDocument SheetFromDB(vdDocument doc, string SheetGID, bool BindXRef, bool loadXrefs)
        {
            if (SheetGID == "") return null;

            Cursor currCur = Cursor.Current;
            try
            {
                Cursor.Current = System.Windows.Forms.Cursors.WaitCursor;

                DataTable dt = LoadDoc(new Guid(SheetGID), true);
                if (dt.Rows.Count != 1) return null;

                DataRow dr = dt.Rows[0];
                if (doc == null) doc = m_Drawings.DocFromDataRow(dr, "");
                else m_Drawings.DocFromDataRow(dr, doc, SheetGID, "DRNGDoc", "DRNGOriginalPath");
                HideMsrmntLayers(doc);

                if (loadXrefs)
                {
                    UpdateXRefs(doc, BindXRef, dr["DRNGDrawingGID"].ToString());
                    if (!LicenseController.FeatureSupported(LicenseController.dwg) && !LicenseController.LicCtrl.IsTrial && doc.DrngOfSheetIsVector()) ilLIB.MessageExceptionRsrc("DocNotAvailableInVersion");
                }
            }
            finally
            {
                // Also runs on the early null return, so a supplied document gets the same
                // IsModified(false) call.
                if (doc != null) doc.IsModified(false);
                Cursor.Current = currCur;
            }

            return doc;
        }

        /// <summary>
        /// Returns null when the drawing is missing or has no stored document. Sheets without a
        /// document get one built first through LoadDoc.
        /// </summary>
        public vdDocument DocFromDB(Guid drngGID)
        {
            DataTable dt = LoadDoc(drngGID, true);
            if (dt.Rows.Count != 1 || dt.Rows[0]["DRNGDoc"] == DBNull.Value) return null;

            return m_Drawings.DocFromDataRow(dt.Rows[0], "");
        }

        public void DocToDB(Guid drngGID, vdDocument doc, object txn = null)
        {
            // A null doc is ignored, so callers holding only row information can call this without
            // a document.
            if (doc == null) return;  //When only minimal drawings info is loaded from database
            doc.StoreOsnapMode();
            // The osnap mode is stored into the document before m_Drawings writes it, with txn
            // passed through.
            m_Drawings.DocToDB(drngGID, doc, txn);
        }

        /// <summary>
        /// Copies every visible measurement layer from one document control into another, shifting
        /// the figures by the difference between the two sheet origins. The call does nothing
        /// unless both controls exist, differ and use the same DrngOperations type. A destination
        /// whose permissions are Denied causes a ThrowExceptionSNH call. Each copied layer is
        /// handed to the PasteMsrmntsToDrawing mediator action with one shared actions list.
        /// </summary>
        public void PasteMeasurements(IDocMsrmnts2dCtrl fromDocCtrl, IDocMsrmnts2dCtrl toDocCtrl, bool clearMsrmntFigures)
        {
            if (fromDocCtrl == null || toDocCtrl == null || fromDocCtrl == toDocCtrl ||
                fromDocCtrl.DrngOperations.GetType() != toDocCtrl.DrngOperations.GetType()) return;

            vdDocument fromDoc = fromDocCtrl.vdDoc;
            vdDocument toDoc = toDocCtrl.vdDoc;
            if (toDoc.FileProperties.FilePermissions == vdFileProperties.FilePermissionsEnum.Denied) ilLIB.ThrowExceptionSNH("Destination document is locked");

            vdFileProperties.FilePermissionsEnum permittedToEdit = fromDoc.FileProperties.FilePermissions;
            ActionsList aList = new PasteMsrmntsActionsList(toDocCtrl.m_ActionsList);
            bool addActions = false;
            try
            {
                // SetDocMode is called here; the finally block makes the matching false call only
                // when the source permissions were Denied at the start.
                m_Drawings.SetDocMode(fromDoc, true);

                gPoint fromOrigin = new gPoint(fromDoc.DrawingPropsOfSheet(m_Proj).OriginX, fromDoc.DrawingPropsOfSheet(m_Proj).OriginY, 0);
                gPoint toOrigin = new gPoint(toDoc.DrawingPropsOfSheet(m_Proj).OriginX, toDoc.DrawingPropsOfSheet(m_Proj).OriginY, 0);
                // The shift is the destination origin minus the source origin; for example, (10,5)
                // to (30,5) moves figures by (20,0).
                gPoint transl = new gPoint(toOrigin - fromOrigin);

                foreach (vdLayer srcLayer in fromDoc.Layers)
                {
                    if (srcLayer.Deleted || //.Prof10.1 requirement
                        !srcLayer.IsMeasurementLayer() || srcLayer.IsFrozen()) continue;

                    // CopyLayerToDoc may return null, and such layers are skipped.
                    vdLayer toLayer = m_Drawings.CopyLayerToDoc(srcLayer, fromDoc, toDoc);
                    if (toLayer != null)
                    {
                        m_Proj.MdtrExec(ProjMdtrActions.PasteMsrmntsToDrawing, new PasteMsrmntsPrms() {ActionsList = aList, DocCtrl = toDocCtrl, SourceLayer = srcLayer, NewLayer = toLayer, ClearMsrmntFigures = clearMsrmntFigures });
                        addActions = true;

                        if (fromOrigin != toOrigin)
                            try
                            {
                                // Calculation is disabled while figures move and re-enabled in
                                // finally, even if the move or save fails.
                                toDocCtrl.DrngOperations.DisableCalc();
                                m_Drawings.MoveFigures(toLayer, transl);
                                DocToDB(new Guid(toDocCtrl.SheetGID), toDoc);
                            }
                            finally { toDocCtrl.DrngOperations.EnableCalc(); }
                    }
                }

                // The actions list is added to its parent only once, and only if at least one
                // layer was pasted.
                if (addActions) aList.ParentActionsList.Add(aList);
            }
            finally
            {
                if (permittedToEdit == vdFileProperties.FilePermissionsEnum.Denied)
                {
                    fromDoc.FileProperties.FilePermissions = permittedToEdit;
                    m_Drawings.SetDocMode(fromDoc, false);
                }
                // The destination is saved even when pasting fails partway.
                DocToDB(new Guid(toDocCtrl.SheetGID), toDoc);
            }

            toDoc.ZoomExtents();
            toDocCtrl.DocDraw(false);
        }

        /// <summary>
        /// Loads from the database when DRNGDoc is set. Otherwise it loads the file at
        /// DRNGOriginalPath, or at docPath when docGID is empty or not found.
        /// </summary>
        public vdDocument LoadDoc(vdDocument doc, Guid docGID, string docPath, int pageNo)
        {
            bool loaded = false;
            if (docGID != Guid.Empty)
            {
                DataTable dt = LoadDoc(docGID, true);
                if (dt.Rows.Count == 1 && dt.Rows[0]["DRNGDoc"] != DBNull.Value)
                {
                    loaded = true;
                    doc = m_Drawings.DocFromDataRow(dt.Rows[0], "");
                }
                else if (dt.Rows.Count == 1) docPath = dt.Rows[0]["DRNGOriginalPath"].ToString();
            }

            // When the drawing is stored in the database, any supplied doc is replaced by a new
            // one from DocFromDataRow; otherwise doc is handed to LoadDocument with docPath and
            // pageNo.
            if (!loaded) doc = exnLibExt.LoadDocument(doc, docPath, pageNo, 200);
            return doc;
        }

        /// <summary>
        /// Rotates the image of a drawing whose document holds exactly one vdImage; any other
        /// content returns without change. A missing drawing calls ThrowExceptionSNH. The rotated
        /// bitmap replaces the image as JPEG, and the document is saved back under drngGID.
        /// </summary>
        public void RotateDrawing(Guid drngGID, double angleInDegrees) //Only for images (for now)
        {
            vdDocument doc = DocFromDB(drngGID);
            if (doc == null) ilLIB.ThrowExceptionSNH("Drawing not found");

            vdFigure f = null;
            if (doc.ActiveLayOut.Entities.Count != 1 || !((f = doc.ActiveLayOut.Entities[0]) is vdImage)) return;

            Bitmap b = ((f as vdImage).ImageDefinition.Image.Image as Bitmap).RotateFilter(angleInDegrees, true);
            doc.ReplaceImage(b, ImageFormat.Jpeg);
            DocToDB(drngGID, doc);
        }

        /// <summary>
        /// Reloads all external references of the insert's document, not only this insert's. It
        /// then moves the xref's base point to the insertion point and regenerates everything so
        /// the new geometry is shown.
        /// </summary>
        public void ReloadExternalReferences(vdInsert ins)
        {
            ins.Document.ReloadExternalReferences();            
            if (ins.Block.ExternalReference != null)
                ins.Block.ExternalReference.BasePoint = new gPoint(ins.InsertionPoint);
            ins.Document.CommandAction.RegenAll();
        }

        /// <summary>
        /// Reads the layer's measurement GID and returns false when it is empty. The GID is looked
        /// up first in the allowed 2D measurement list and, if no match is found, in the main rebar
        /// list. The result is true only when exactly one match exists and its MSRMNTOwnerGID
        /// equals the project's owner; that value must parse as a Guid.
        /// </summary>
        public bool BelongsToOwner2dOrRebars(vdLayer lr)
        {
            string msrmntGID = lr.MeasurementGID();
            if (msrmntGID == String.Empty) return false;

            DataRow[] drsMsrmnt = null;

            DataTable dtM = m_Proj.MdtrExec(ProjMdtrActions.Get2dMsrmntListForAllowedRequests, null, false) as DataTable;
            if (dtM != null) drsMsrmnt = dtM.Select(string.Format("MSRMNTGID = '{0}'", msrmntGID));
            if (drsMsrmnt == null || drsMsrmnt.Length == 0)
            {
                dtM = m_Proj.MdtrExec(ProjMdtrActions.GetRebarListMain, null, false) as DataTable;
                if (dtM != null) drsMsrmnt = dtM.Select(string.Format("MSRMNTGID = '{0}'", msrmntGID));
            }

            return drsMsrmnt != null && drsMsrmnt.Length == 1 && new Guid(drsMsrmnt[0]["MSRMNTOwnerGID"].ToString()) == m_Proj.MSRMNTOwnerGID;
        }
    }
}
