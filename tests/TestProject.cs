/*
 * Builds a project the way the host opens it: a datastore file in a new temp folder, one project
 * row, a ProjectDomain on that row and the two mediator interfaces it answers through. Tests edit
 * rows with AddRow and read them with Scalar. Dispose closes every open project before deleting
 * the folder, so no open project still refers to the file.
 */
using System;
using System.IO;
using exnLib;
using exnMediatorLib;
using HostServices;

namespace garneVo.Tests
{
    /// <summary>
    /// a project on a new datastore file in a temp folder, opened as the host opens it
    /// </summary>
    public class TestProject : IDisposable
    {
        /// <summary>
        /// A new folder for each instance keeps tests from sharing a datastore file.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "garneVoTests", Guid.NewGuid().ToString());
        public readonly DatastoreSpec Spec;
        public readonly Datastore Db;
        public readonly Guid ProjGID = Guid.NewGuid();
        public readonly MediatorBase Mediator = new MediatorBase();
        public readonly ProjectDomain Proj;

        public TestProject()
        {
            Directory.CreateDirectory(Folder);
            Spec = new DatastoreSpec() { FileName = Path.Combine(Folder, "project.db") };
            Db = new Datastore(Spec);
            Db.Execute("insert into alcPMProjects (ProjGID, ProjCode, ProjMeasurementParams) values (@p0, 'P-1', 'Units=m')", ProjGID.ToString());
            Proj = new ProjectDomain(Guid.NewGuid(), Spec, ProjGID, true);
            // Constructing each interface on the mediator is what enlists it, so the objects are
            // not kept.
            new ProjectIntfc(Mediator, Proj);
            new DrawingPropertiesIntfc(Mediator, Proj);
            Proj.ProjMediator = Mediator;
        }

        public IProjectDrawingsManagement Drawings { get { return Proj.ProjectDrawingsManagement; } }

        /// <summary>
        /// a row of alcPMDrawings as the host stores it
        /// </summary>
        public string AddRow(string title, DrawingType type)
        {
            string id = Guid.NewGuid().ToString();
            // The row is its own object: ObjGID and DRNGGID share the id, and ObjParentGID and
            // DRNGProjGID both take the project id. ObjType is "Sheet" for sheets and "Drawing"
            // for every other type.
            Db.Execute("insert into alcPMDrawings (ObjGID, ObjType, ObjParentGID, ObjPos, DRNGGID, DRNGProjGID, DRNGTitle, DRNGType, DRNGOperationMode) values (@p0, @p1, @p2, 1, @p0, @p2, @p3, @p4, 1)",
                id, type == DrawingType.Sheet ? "Sheet" : "Drawing", ProjGID.ToString(), title, (int)type);
            return id;
        }

        public object Scalar(string sql, params object[] prms)
        {
            // Returns the first column of the first row; a query with no rows fails here.
            return Db.Query(sql, prms).Rows[0][0];
        }

        public bool Close()
        {
            // Returns whether the close went through; a listener refusing makes it false.
            return new CloseProjectAction(Proj.OperationId, Proj).PerformAction(new CloseProjectActionParameters() { Proj = Proj });
        }

        public void Dispose()
        {
            ProjectDomain.CloseAllProjects();
            if (Directory.Exists(Folder)) Directory.Delete(Folder, true);
        }
    }
}
