/*
 * Runs the host side of one project from the command line: the first argument is the project's
 * SQLite file and the rest are drawing files. It reads the project's row or creates one, then
 * builds a ProjectDomain whose mediator carries the project and drawing properties interfaces.
 * After that it adds the drawings, adds a sheet on the first one, groups all the drawings and
 * exports the sheet. The steps must run in this order, because each one uses ids returned by the
 * step before. It prints the project's data and returns 0 only when the project closes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using exnLib;
using exnMediatorLib;
using garneVo;
using HostServices;
using ILVSLib;
using ILVSLib.Notifications;

/// <summary>
/// Does the host's part: opens a project's datastore file, adds drawings and a sheet, groups the
/// drawings, exports the sheet, prints the project and closes it.
/// </summary>
static class Example
{
    static int Main(string[] args)
    {
        // At least two arguments are needed, since ids[0] and titles[0] below need one drawing.
        if (args.Length < 2)
        {
            Console.WriteLine("usage: Example <project file> <drawing files...>");
            return 1;
        }
        string projectFile = Path.GetFullPath(args[0]);
        DatastoreSpec spec = new DatastoreSpec() { FileName = projectFile };

        // the host creates the project's row when the file holds none
        Datastore db = new Datastore(spec);
        DataTable projects = db.Query("select ProjGID from alcPMProjects");
        // An existing row's GID is reused, and the same empty result decides the insert below.
        Guid projGID = projects.Rows.Count == 0 ? Guid.NewGuid() : new Guid(projects.Rows[0][0].ToString());
        if (projects.Rows.Count == 0)
            db.Execute("insert into alcPMProjects (ProjGID, ProjCode, ProjMeasurementParams) values (@p0, @p1, '')",
                projGID.ToString(), Path.GetFileNameWithoutExtension(projectFile));

        ProjectDomain proj = new ProjectDomain(Guid.NewGuid(), spec, projGID, true);
        MediatorBase mediator = new MediatorBase();
        new ProjectIntfc(mediator, proj);
        new DrawingPropertiesIntfc(mediator, proj);
        proj.ProjMediator = mediator;
        IProjectDrawingsManagement drawings = proj.ProjectDrawingsManagement;

        List<string> titles = new List<string>();
        // All drawing paths go in as one ';'-joined string of full paths; titles is then read
        // below by the same index as the returned ids.
        List<string> ids = drawings.AddDrawings(string.Join(";", args.Skip(1).Select(Path.GetFullPath)), false, titles);

        string sheetGID = drawings.AddSheet("New sheet", ids[0], DrawingOperationMode.View);
        string sheetTitle = "Sheet of " + titles[0];
        NotificationsManager.SendNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.UpdateTitle, projGID,
            "Title=" + sheetTitle + ";Id=" + sheetGID));

        proj.ProjectGroup.AddItems(ids.Select(id => new Guid(id)).ToList(), true);

        string export = Path.Combine(Path.GetDirectoryName(projectFile), sheetTitle.SubstituteIllegalChars() + ".vdcl");
        drawings.ExportSheet(null, new Guid(sheetGID), export, null);

        Console.WriteLine("Project: " + proj.ProjCode);
        foreach (DataRow r in proj.Categories.Rows)
            Console.WriteLine("Category: " + r["MCDescr"]);
        foreach (DataRow r in proj.GetDrawings().Rows)
            Console.WriteLine("{0}: {1} ({2})", r["ObjType"], r["DRNGTitle"], (DrawingType)Convert.ToInt32(r["DRNGType"]));
        foreach (DataRow r in proj.Sheets.Rows)
            Console.WriteLine("Sheet: " + r["SheetTitle"]);
        foreach (Guid item in proj.ProjectGroup.LoadItems())
            Console.WriteLine("Group item: " + titles[ids.IndexOf(item.ToString())]);
        Console.WriteLine("Exported: " + export);

        bool closed = new CloseProjectAction(proj.OperationId, proj).PerformAction(new CloseProjectActionParameters() { Proj = proj });
        Console.WriteLine(closed ? "Closed" : "The project could not be closed");
        return closed ? 0 : 1;
    }
}
