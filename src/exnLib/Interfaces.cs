/*
 * Defines the contracts that the project domain, its drawings, groups and mediator implement, plus
 * the base class of actions and a few small types. Example.Main drives a project through
 * IProjectDrawingsManagement. DrawingPropertiesIntfc reads drawing rows through
 * IProjectDomainExt.Services, and Drawings implements IDrawings.
 */
using System;
using System.Collections.Generic;
using System.Data;
using ILVSLib;
using HostServices;
using exnMediatorLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;

namespace exnLib
{
    /// <summary>
    /// What a project exposes to its modules and actions: its ids, services, mediator and drawing
    /// properties.
    /// </summary>
    public interface IProjectDomainExt
    {
        Guid ProjGID { get; }
        Guid OperationId { get; }
        Services Services { get; }
        /// <summary>
        /// This is read-only here; Example sets it on ProjectDomain after both interfaces have been
        /// created on the mediator.
        /// </summary>
        IProjectMediator ProjMediator { get; }
        Guid MSRMNTOwnerGID { get; }
        void ResetDrawingsProperties();
        IDrawingProperties GetDrawingProperties(string DrawingGID, bool resetProperties);
        object MdtrExec(ProjMdtrActions actionId, object prms, bool callAll = false);
    }

    public interface IProjectDrawingsManagement
    {
        DataTable LoadDoc(Guid docGID, bool checkForSheet = true);
        void SaveDoc(DataTable dt);
        vdDocument ExportSheet(vdDocument doc, Guid sheetGID, string fname, List<string> hiddenMeasurements);
        void GetMainDrawing(vdDocument doc, string DrawingGID, bool drawDoc);
        /// <summary>
        /// Returns the new sheet's GID as text; Example passes it to new Guid for the export.
        /// </summary>
        string AddSheet(string title, string drawingGID, DrawingOperationMode dom, bool addMainDrawing = true);
        Guid AddIfcModel(string fileName, Guid modelId, int versionId);
        string AddDrawing(Guid folderId, string DrawingTitle, string FileName, DrawingType drngType, bool SaveInDB, int PageNo, vdDocument doc = null, IImportDrawingParams importPrms = null);
        List<string> AddDrawings(string DrawingTitle, string FileName, bool SaveInDB, int pageNo);
        string GetDrawingUniqueName(string drawingTitle);
        /// <summary>
        /// This overload takes many drawings in one string. Example passes full paths joined by ';'
        /// and an empty titles list, then reads titles by the same index as the returned ids.
        /// </summary>
        List<string> AddDrawings(string drawings, bool saveInDB, List<string> drawingsTitles);
        vdDocument SheetFromDB(vdDocument doc, string SheetGID, bool BindXRef, bool loadXrefs);
        vdDocument DocFromDB(Guid drngGID);
        void DocToDB(Guid drngGID, vdDocument doc, object txn = null);
        void PasteMeasurements(IDocMsrmnts2dCtrl fromDocCtrl, IDocMsrmnts2dCtrl toDocCtrl, bool clearMsrmntFigures);
        vdDocument LoadDoc(vdDocument doc, Guid docGID, string docPath, int pageNo);
        void RotateDrawing(Guid drngGID, double angleInDegrees);
        void ReloadExternalReferences(vdInsert ins);
        bool BelongsToOwner2dOrRebars(vdLayer lr);
    }

    public interface IProjectGroup
    {
        int Id { get; set; }
        void Clear(bool itemsOnly);
        void AddItems(List<Guid> items, bool clearExisting);
        List<Guid> LoadItems();
    }

    public interface IProjectModule
    {
        IProjectDomainExt Proj { get; }
        Activatar.lncModules ProjectModuleType { get; }
    }

    public interface IProjectAction
    {
        IProjectDomainExt Proj { get; }
    }

    public interface IProjectMediator
    {
        object Exec(ProjMdtrActions actionId, object prms, bool callAll);
        void CloseProject();
    }

    public interface IProjectUI
    {
        toXtraTab DocsContainer { get; }
    }

    public interface IMainFrmOperations { }

    /// <summary>
    /// the main form's operations, set by the host
    /// </summary>
    public static class MainOps
    {
        /// <summary>
        /// Null until the host sets it.
        /// </summary>
        public static IMainFrmOperations MainFrmOperations { get; set; }
    }

    public abstract class exnBaseAction
    {
        /// <summary>
        /// Fixed at construction; Example passes the project's OperationId.
        /// </summary>
        public Guid OperationId { get; private set; }

        protected exnBaseAction(Guid operationId)
        {
            OperationId = operationId;
        }

        public abstract Services Services { get; }

        /// <summary>
        /// an action that does nothing returns false
        /// </summary>
        public virtual bool PerformAction(object prms)
        {
            // Example reads false from a close action as failure, so an action that does not
            // override this always reports failure.
            return false;
        }
    }

    /// <summary>
    /// DRNGType stores these as numbers: Undefined 0, Vectorial 1, Image 2, PDF 3, Sheet 4,
    /// RebarDef 5 and IFCModel 6. Reordering them changes what stored rows mean, and DeleteSheet
    /// casts Sheet to match 4.
    /// </summary>
    public enum DrawingType { Undefined, Vectorial, Image, PDF, Sheet, RebarDef, IFCModel }

    public interface IDrawingProperties
    {
        string XRefsPath { get; }
        /// <summary>
        /// The scale getters take a document; DrawingProperties ignores it and returns the row's
        /// value.
        /// </summary>
        double ScaleX(vdDocument doc);
        double ScaleY(vdDocument doc);
        double RotationAngle { get; }
        double OriginX { get; }
        double OriginY { get; }
    }

    public interface IDocCtrl
    {
        bool FrmIsReadOnly { get; }
        vdDocument vdDoc { get; }
    }

    public interface IDrngOperations
    {
        void DisableCalc();
        void EnableCalc();
    }

    public interface IDocMsrmnts2dCtrl
    {
        vdDocument vdDoc { get; }
        IDrngOperations DrngOperations { get; }
        ActionsList m_ActionsList { get; }
        string SheetGID { get; }
        void DocDraw(bool regen);
    }

    /// <summary>
    /// import parameters of a drawing, serialized into DRNGImportParams
    /// </summary>
    public interface IImportDrawingParams { }

    /// <summary>
    /// the undo group of one paste of measurements
    /// </summary>
    public class PasteMsrmntsActionsList : ActionsList
    {
        /// <summary>
        /// Only links the list to the given parent.
        /// </summary>
        public PasteMsrmntsActionsList(ActionsList parent)
        {
            ParentActionsList = parent;
        }
    }

    /// <summary>
    /// Implemented by Drawings, whose comments give each member's rules.
    /// </summary>
    public interface IDrawings
    {
        vdInsert AddXRef(vdDocument doc, string path, string xrefId, bool replaceExisting);
        void DocToDataRow(vdDocument doc, DataRow row, string fieldSuffix);
        vdDocument DocFromDataRow(DataRow row, string fieldSuffix);
        void DocFromDataRow(DataRow row, vdDocument doc, string id, string docColumn, string pathColumn);
        void DocToDB(Guid id, vdDocument doc, object txn);
        void SetDocMode(vdDocument doc, bool edit);
        vdLayer CopyLayerToDoc(vdLayer layer, vdDocument from, vdDocument to);
        void MoveFigures(vdLayer layer, gPoint offset);
    }
}
