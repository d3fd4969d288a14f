/*
 * xUnit tests of the project's drawing operations, each run on its own TestProject that is
 * disposed at the end. Helpers write small PNG, PDF and DXF files into the project folder and
 * build a sheet carrying a measurement layer. The tests then check what t.Drawings stores, reading
 * alcPMDrawings through Scalar and changing it through Execute. Mediator answers are registered by
 * constructing AnsweringIntfc on t.Mediator. DocWindow and UI are the host window and UI that the
 * operations reach through their interfaces.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Activatar;
using DevExpress.XtraTab;
using exnLib;
using exnMediatorLib;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using VectorDraw.Geometry;
using VectorDraw.Professional.ActionUtilities;
using VectorDraw.Professional.vdFigures;
using VectorDraw.Professional.vdObjects;
using VectorDraw.Professional.vdPrimaries;
using Xunit;

namespace garneVo.Tests
{
    /// <summary>
    /// a document window of the host: its document, operations and undo list
    /// </summary>
    public class DocWindow : ContainerControl, IDocCtrl, IDocMsrmnts2dCtrl, IDrngOperations
    {
        /// <summary>
        /// The window's document, read-only flag and sheet GID are set by each test.
        /// PasteMeasurements records its undo entries in m_ActionsList and redraws through DocDraw.
        /// </summary>
        public vdDocument vdDoc { get; set; }
        public bool FrmIsReadOnly { get; set; }
        public string SheetGID { get; set; }
        public ActionsList m_ActionsList { get; } = new ActionsList();
        public IDrngOperations DrngOperations { get { return this; } }
        /// <summary>
        /// Counts DocDraw calls whatever regen is, so a test can check how often the window was
        /// redrawn.
        /// </summary>
        public int Draws = 0;
        public void DisableCalc() { }
        public void EnableCalc() { }
        public void DocDraw(bool regen) { Draws++; }
    }

    public class UI : IProjectUI
    {
        /// <summary>
        /// GetOpenDoc looks in this container's tab pages by page name, as the last test shows.
        /// </summary>
        public toXtraTab DocsContainer { get; } = new toXtraTab();
    }

    public class DrawingsTests
    {
        /// <summary>
        /// A blank bitmap of w by h pixels saved as PNG under t.Folder, for example "plan.png" of
        /// 20 by 10. Its path is returned.
        /// </summary>
        private static string Png(TestProject t, string name, int w, int h)
        {
            string f = Path.Combine(t.Folder, name + ".png");
            using (Bitmap b = new Bitmap(w, h)) b.Save(f, ImageFormat.Png);
            return f;
        }

        /// <summary>
        /// A minimal text PDF: one /Type /Pages object, then objects numbered from 2 each marked
        /// /Type /Page. For pages 3, Enumerable.Range(2, 3) gives objects 2, 3 and 4, which
        /// PagesInPDF counts as 3.
        /// </summary>
        private static string Pdf(TestProject t, string name, int pages)
        {
            string f = Path.Combine(t.Folder, name + ".pdf");
            File.WriteAllText(f, "%PDF-1.4\n1 0 obj << /Type /Pages /Count " + pages + " >> endobj\n" +
                string.Concat(Enumerable.Range(2, pages).Select(i => i + " 0 obj << /Type /Page /Parent 1 0 R >> endobj\n")) + "%%EOF\n");
            return f;
        }

        /// <summary>
        /// The subfolder is created first. The file holds only an end-of-file marker, so no figures
        /// come from it; its existence and .dxf extension are what the tests use.
        /// </summary>
        private static string Dxf(TestProject t, string folder, string name)
        {
            string f = Path.Combine(t.Folder, folder, name + ".dxf");
            Directory.CreateDirectory(Path.GetDirectoryName(f));
            File.WriteAllText(f, "0\nEOF\n");
            return f;
        }

        /// <summary>
        /// Fails the test unless exactly one id came back, and returns that id.
        /// </summary>
        private static string One(List<string> ids) { return Assert.Single(ids); }

        /// <summary>
        /// a sheet on a new image drawing, with a measurement layer of owner holding one line
        /// </summary>
        private static string MeasuredSheet(TestProject t, string name, string msrmnt)
        {
            // The drawing is a 20 by 10 PNG. Its sheet is read back from the database, given layer
            // "M " plus msrmnt with that MSRMNTGID and one line from (0, 0, 0) to (1, 1, 0), and
            // written back. For "m1" the layer is "M m1", the name the export test hides.
            string drawing = One(t.Drawings.AddDrawings(name, Png(t, name, 20, 10), false, 1));
            string sheet = t.Drawings.AddSheet(name + " sheet", drawing, DrawingOperationMode.View);
            vdDocument doc = t.Drawings.DocFromDB(new Guid(sheet));
            vdLayer l = doc.AddLayer("M " + msrmnt);
            l.SetXProp("MSRMNTGID", msrmnt);
            doc.ActiveLayOut.Entities.Add(new vdLine() { Layer = l, Document = doc, StartPoint = new gPoint(0, 0, 0), EndPoint = new gPoint(1, 1, 0) });
            t.Drawings.DocToDB(new Guid(sheet), doc);
            return sheet;
        }

        private static DataTable Msrmnts(params object[] idOwnerPairs)
        {
            DataTable dt = new DataTable();
            dt.Columns.Add("MSRMNTGID");
            dt.Columns.Add("MSRMNTOwnerGID");
            // Arguments are read in pairs as id then owner, so an odd count throws on the last
            // index.
            for (int i = 0; i < idOwnerPairs.Length; i += 2) dt.Rows.Add(idOwnerPairs[i], idOwnerPairs[i + 1]);
            return dt;
        }

        [Fact]
        public void AddDrawingsFromFilesGivesAPdfADrawingAPage()
        {
            using (TestProject t = new TestProject())
            {
                List<string> titles = new List<string>();
                // Three files are passed as one ";"-separated string. A 3-page PDF becomes one
                // drawing per page, titled with _1 to _3, while a 1-page PDF keeps its bare name.
                List<string> ids = t.Drawings.AddDrawings(Png(t, "plan", 20, 10) + ";" + Pdf(t, "doc", 3) + ";" + Pdf(t, "one", 1), false, titles);

                Assert.Equal(new[] { "plan", "doc_1", "doc_2", "doc_3", "one" }, titles);
                DataTable dt = t.Proj.GetDrawings();
                Assert.Equal(ids, dt.Rows.Cast<DataRow>().Select(r => r["DRNGGID"]));
                // The rows come in insertion order. The image has type 2 and each PDF page type 3,
                // and ObjPos numbers them 1 to 5 under the project.
                Assert.Equal(new long[] { 2, 3, 3, 3, 3 }, dt.Rows.Cast<DataRow>().Select(r => (long)r["DRNGType"]));
                Assert.All(dt.Rows.Cast<DataRow>(), r => Assert.Equal(t.ProjGID.ToString(), r["ObjParentGID"]));
                Assert.Equal(new long[] { 1, 2, 3, 4, 5 }, dt.Rows.Cast<DataRow>().Select(r => (long)r["ObjPos"]));
                // ids[2] is doc_2, whose stored document holds a single image, the blank page made
                // for a PDF page.
                Assert.IsType<vdImage>(Assert.Single(t.Drawings.DocFromDB(new Guid(ids[2])).ActiveLayOut.Entities));
            }
        }

        [Fact]
        public void ADuplicateTitleIsRefusedAndUniqueNamesAreCutAndNumbered()
        {
            using (TestProject t = new TestProject())
            {
                string png = Png(t, "plan", 4, 4);
                One(t.Drawings.AddDrawings("Scan", png, false, 1));
                // Adding the same title again is refused through both AddDrawings and AddDrawing,
                // and only the first row remains.
                UserMessageException e = Assert.Throws<UserMessageException>(() => t.Drawings.AddDrawings("Scan", png, false, 1));
                Assert.Equal("Drawing 'Scan' already exists in the project", e.Message);
                Assert.Throws<UserMessageException>(() => t.Drawings.AddDrawing(t.ProjGID, "Scan", png, DrawingType.Image, true, 1));
                Assert.Single(t.Proj.GetDrawings().Rows);

                // "Scan" is taken, so the unique name gets "_1". A free 120-character name is cut
                // to 95 characters with no suffix.
                Assert.Equal("Scan_1", t.Drawings.GetDrawingUniqueName("Scan"));
                Assert.Equal(new string('x', 95), t.Drawings.GetDrawingUniqueName(new string('x', 120)));
            }
        }

        [Fact]
        public void AddIfcModelTitlesItsVersion()
        {
            using (TestProject t = new TestProject())
            {
                string ifc = Path.Combine(t.Folder, "Tower.ifc");
                File.WriteAllText(ifc, "ISO-10303-21;");
                Guid model = Guid.NewGuid();
                // Version 3 of Tower.ifc is titled "Tower_V3". The model's GUID is stored as
                // DRNGDrawingGID, and adding the same model and version again is refused.
                Guid id = t.Drawings.AddIfcModel(ifc, model, 3);

                DataRow r = t.Drawings.LoadDoc(id).Rows[0];
                Assert.Equal("Tower_V3", r["DRNGTitle"]);
                Assert.Equal(model.ToString(), r["DRNGDrawingGID"]);
                Assert.Equal((long)DrawingType.IFCModel, r["DRNGType"]);
                Assert.Throws<UserMessageException>(() => t.Drawings.AddIfcModel(ifc, model, 3));
            }
        }

        [Fact]
        public void ASheetAddedWithoutItsMainDrawingGetsItOnFirstLoad()
        {
            using (TestProject t = new TestProject())
            {
                string drawing = One(t.Drawings.AddDrawings("plan", Png(t, "plan", 20, 10), false, 1));
                // With the last argument false the sheet row has no stored document yet, so
                // DRNGDoc is null.
                string sheet = t.Drawings.AddSheet("S1", drawing, DrawingOperationMode.View, false);
                Assert.Equal(DBNull.Value, t.Scalar("select DRNGDoc from alcPMDrawings where DRNGGID = @p0", sheet));

                // The first load builds the main drawing insert, whose block names the drawing and
                // has DrngInDB "1", and stores the document, so DRNGDoc is no longer null.
                vdDocument doc = t.Drawings.LoadDoc(null, new Guid(sheet), null, 1);
                vdInsert main = doc.MainDrawing();
                Assert.Equal(drawing, main.Block.GetXPropStr("SheetDrawingGID"));
                Assert.Equal("1", main.Block.GetXPropStr("DrngInDB"));
                Assert.IsType<vdImage>(Assert.Single(main.Block.Entities));
                Assert.NotEqual(DBNull.Value, t.Scalar("select DRNGDoc from alcPMDrawings where DRNGGID = @p0", sheet));
                Assert.Equal("S1", ((DataRow)Assert.Single(t.Proj.Sheets.Rows))["SheetTitle"]);

                // With Guid.Empty and a file path, the file itself is loaded: a PNG gives one
                // image figure.
                Assert.Single(t.Drawings.LoadDoc(null, Guid.Empty, Png(t, "other", 2, 2), 1).ActiveLayOut.Entities);
            }
        }

        [Fact]
        public void GetMainDrawingFindsAMovedFileThroughTheXRefFolders()
        {
            using (TestProject t = new TestProject())
            {
                string dxf = Dxf(t, "a", "site");
                string drawing = One(t.Drawings.AddDrawings(dxf, false, new List<string>()));
                // DRNGXRefsPath gets two folders joined by ";". The first does not exist and the
                // second, b, will hold the moved file.
                t.Db.Execute("update alcPMDrawings set DRNGXRefsPath = @p0", Path.Combine(t.Folder, "none") + ";" + Path.Combine(t.Folder, "b"));
                File.Delete(dxf);
                string moved = Dxf(t, "b", "site");

                vdDocument doc = new vdDocument();
                t.Drawings.GetMainDrawing(doc, drawing, false);
                // The original file in a was deleted, so the reference resolves to the copy in b.
                // Separators are normalised to "/" before comparing.
                Assert.Equal(moved, doc.MainDrawing().Block.ExternalReferencePath.Replace(@"\", "/"));

                File.Delete(moved);
                // Once the file is in neither place, loading fails with the XRefNotFound resource
                // text.
                UserMessageException e = Assert.Throws<UserMessageException>(() => t.Drawings.GetMainDrawing(new vdDocument(), drawing, false));
                Assert.Equal(ilStandardLIB.RsrcMngr.GetStrRsrc("XRefNotFound"), e.Message);
            }
        }

        [Fact]
        public void SheetFromDBFreezesOtherOwnersAndRefusesAVectorSheet()
        {
            using (TestProject t = new TestProject())
            {
                Guid owner = Guid.NewGuid();
                t.Proj.Services.ProjectsHostServices.MSRMNTOwnerGID = owner;
                // For the current owner, the 2D list allows m1 (m2 belongs to another owner) and
                // the rebar list allows m3.
                new AnsweringIntfc(t.Mediator, ProjMdtrActions.Get2dMsrmntListForAllowedRequests, Msrmnts("m1", owner, "m2", Guid.NewGuid()));
                new AnsweringIntfc(t.Mediator, ProjMdtrActions.GetRebarListMain, Msrmnts("m3", owner));
                string sheet = MeasuredSheet(t, "plan", "m1");
                vdDocument stored = t.Drawings.DocFromDB(new Guid(sheet));
                foreach (string m in new[] { "m2", "m3", "m4" }) stored.AddLayer(m).SetXProp("MSRMNTGID", m);
                t.Drawings.DocToDB(new Guid(sheet), stored);

                vdDocument doc = t.Drawings.SheetFromDB(null, sheet, true, true);
                // The layers are "0", "M m1", m2, m3 and m4. Layer 0 and the owner's m1 and m3
                // stay thawed, while m2 (another owner) and m4 (in no list) are frozen.
                Assert.Equal(new[] { false, false, true, false, true }, doc.Layers.Select(l => l.IsFrozen()));
                Assert.False(doc.Modified);
                vdInsert main = doc.MainDrawing();
                // The loaded sheet's main drawing is bound and no longer refers to a file. Its
                // layer is locked, the document is unmodified and the temporary external reference
                // folder is gone.
                Assert.Null(main.Block.ExternalReferencePath);
                Assert.True(main.Layer.Lock);
                Assert.False(Directory.Exists(exnLibExt.DBProjXRefsPath(t.ProjGID.ToString())));

                string vector = One(t.Drawings.AddDrawings(Dxf(t, "a", "site"), false, new List<string>()));
                string vectorSheet = t.Drawings.AddSheet("V", vector, DrawingOperationMode.View);
                // A sheet on a DXF drawing is refused with the DocNotAvailableInVersion text when
                // the last argument is true, and loads with its main drawing when it is false.
                Assert.Equal(ilStandardLIB.RsrcMngr.GetStrRsrc("DocNotAvailableInVersion"),
                    Assert.Throws<UserMessageException>(() => t.Drawings.SheetFromDB(null, vectorSheet, false, true)).Message);
                Assert.NotNull(t.Drawings.SheetFromDB(new vdDocument(), vectorSheet, false, false).MainDrawing());
            }
        }

        [Fact]
        public void ExportSheetDropsHiddenLayersAndBindsTheMainDrawing()
        {
            using (TestProject t = new TestProject())
            {
                string sheet = MeasuredSheet(t, "plan", "m1");
                string file = Path.Combine(t.Folder, "out.vdcl");

                // The layer "M m1" is hidden, so it and its line must not reach the file.
                t.Drawings.ExportSheet(null, new Guid(sheet), file, new List<string> { "M m1" });

                vdDocument saved = vdDocument.FromBytes(File.ReadAllBytes(file));
                // Only layer 0 and the main insert remain. The insert is bound, holds the one
                // image figure, and the temporary folder is cleared again.
                Assert.Equal("0", Assert.Single(saved.Layers).Name);
                vdInsert main = Assert.IsType<vdInsert>(Assert.Single(saved.ActiveLayOut.Entities));
                Assert.Null(main.Block.ExternalReferencePath);
                Assert.IsType<vdImage>(Assert.Single(main.Block.Entities));
                Assert.False(Directory.Exists(exnLibExt.DBProjXRefsPath(t.ProjGID.ToString())));
            }
        }

        [Fact]
        public void RotateDrawingTurnsOnlyAOneImageDrawing()
        {
            using (TestProject t = new TestProject())
            {
                string image = One(t.Drawings.AddDrawings("plan", Png(t, "plan", 20, 10), false, 1));
                // A 20 by 10 image turned by 90 degrees is stored as 10 by 20.
                t.Drawings.RotateDrawing(new Guid(image), 90);
                Image turned = ((vdImage)t.Drawings.DocFromDB(new Guid(image)).ActiveLayOut.Entities[0]).ImageDefinition.Image.Image;
                Assert.Equal(new Size(10, 20), turned.Size);

                vdDocument two = new vdDocument();
                two.ActiveLayOut.Entities.Add(new vdLine() { StartPoint = new gPoint(0, 0, 0), EndPoint = new gPoint(1, 0, 0) });
                two.ActiveLayOut.Entities.Add(new vdLine() { StartPoint = new gPoint(0, 0, 0), EndPoint = new gPoint(0, 1, 0) });
                // A drawing of two lines, added with DrawingType.Undefined, is stored as
                // Vectorial.
                string vector = t.Drawings.AddDrawing(t.ProjGID, "lines", "lines.vdcl", DrawingType.Undefined, true, 1, two);
                byte[] before = (byte[])t.Scalar("select DRNGDoc from alcPMDrawings where DRNGGID = @p0", vector);
                // Rotating this vector drawing leaves its stored bytes unchanged.
                t.Drawings.RotateDrawing(new Guid(vector), 90);
                Assert.Equal(before, t.Scalar("select DRNGDoc from alcPMDrawings where DRNGGID = @p0", vector));
                Assert.Equal((long)DrawingType.Vectorial, t.Scalar("select DRNGType from alcPMDrawings where DRNGGID = @p0", vector));
            }
        }

        [Fact]
        public void PasteMeasurementsMovesByTheOriginsAndRefusesADeniedDestination()
        {
            using (TestProject t = new TestProject())
            {
                string from = MeasuredSheet(t, "a", "m1");
                string to = t.Drawings.AddSheet("b", One(t.Drawings.AddDrawings("b", Png(t, "b", 4, 4), false, 1)), DrawingOperationMode.View);
                // Sheet a's X origin is 10, and sheet b's origin is (15, 5).
                t.Db.Execute("update alcPMDrawings set DRNGOriginX = 10 where DRNGTitle = 'a'");
                t.Db.Execute("update alcPMDrawings set DRNGOriginX = 15, DRNGOriginY = 5 where DRNGTitle = 'b'");
                DocWindow src = new DocWindow() { vdDoc = t.Drawings.SheetFromDB(null, from, false, true), SheetGID = from };
                DocWindow dst = new DocWindow() { vdDoc = t.Drawings.SheetFromDB(null, to, false, true), SheetGID = to };

                t.Drawings.PasteMeasurements(src, dst, false);

                // One paste records one entry in the destination's undo list and redraws its
                // window once.
                Assert.Single(dst.m_ActionsList);
                Assert.Equal(1, dst.Draws);
                vdLine line = t.Drawings.DocFromDB(new Guid(to)).ActiveLayOut.Entities.OfType<vdLine>().Single();
                // The line's start (0, 0, 0) plus b's origin (15, 5) minus a's X origin 10 gives
                // the expected (5, 5, 0). The pasted line stays on a layer of measurement m1.
                Assert.Equal(new gPoint(5, 5, 0), line.StartPoint);
                Assert.Equal("m1", line.Layer.MeasurementGID());

                dst.vdDoc.FileProperties.FilePermissions = vdFileProperties.FilePermissionsEnum.Denied;
                // When the destination document's permissions are Denied, pasting throws
                // ShouldNotHappenException.
                Assert.Throws<ShouldNotHappenException>(() => t.Drawings.PasteMeasurements(src, dst, false));
            }
        }

        [Fact]
        public void BelongsToOwnerNeedsOneMatchOfTheCurrentOwner()
        {
            using (TestProject t = new TestProject())
            {
                Guid owner = Guid.NewGuid();
                t.Proj.Services.ProjectsHostServices.MSRMNTOwnerGID = owner;
                // The list holds m1 once and m2 twice, both for the current owner.
                new AnsweringIntfc(t.Mediator, ProjMdtrActions.Get2dMsrmntListForAllowedRequests, Msrmnts("m1", owner, "m2", owner, "m2", owner));
                vdLayer l = new vdDocument().AddLayer("x");

                // A layer with no MSRMNTGID does not belong. m1 belongs, while m2, listed twice,
                // and m9, not listed, do not.
                Assert.False(t.Drawings.BelongsToOwner2dOrRebars(l));
                foreach (var c in new[] { Tuple.Create("m1", true), Tuple.Create("m2", false), Tuple.Create("m9", false) })
                {
                    l.SetXProp("MSRMNTGID", c.Item1);
                    Assert.Equal(c.Item2, t.Drawings.BelongsToOwner2dOrRebars(l));
                }
            }
        }

        [Fact]
        public void TheHostsWindowsAnalysisAndModulesAreReachedThroughTheProject()
        {
            using (TestProject t = new TestProject())
            {
                UI ui = new UI();
                DocWindow w = new DocWindow() { vdDoc = new vdDocument() };
                XtraTabPage page = new XtraTabPage() { Name = "doc1" };
                page.Controls.Add(w);
                ui.DocsContainer.TabPages.Add(page);
                // GetOpenDoc gives null before ProjUI is set. Afterwards it finds the window by
                // its tab page's name, and gives null for an unknown name or a read-only window.
                Assert.Null(t.Proj.GetOpenDoc("doc1"));
                t.Proj.ProjUI = ui;
                Assert.Same(w.vdDoc, t.Proj.GetOpenDoc("doc1"));
                Assert.Null(t.Proj.GetOpenDoc("doc2"));
                w.FrmIsReadOnly = true;
                Assert.Null(t.Proj.GetOpenDoc("doc1"));

                IMeasurementsAnalysis analysis = new Analysis();
                new AnsweringIntfc(t.Mediator, ProjMdtrActions.mtrGetMsrmntAnalysis, analysis);
                // The mediator's answer to mtrGetMsrmntAnalysis is returned as the same object.
                Assert.Same(analysis, t.Proj.GetMeasurementAnalysis(new MsrmntAnalysisParams()));

                // No module is returned for lmProject in this test project.
                Assert.Null(t.Proj.GetProjectModule(lncModules.lmProject));
            }
        }

        /// <summary>
        /// An empty implementation, enough for checking that the same object comes back.
        /// </summary>
        private class Analysis : IMeasurementsAnalysis { }
    }
}
