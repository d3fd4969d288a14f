/*
 * Drives a ProjectDomain opened by TestProject on a fresh datastore, changing rows directly with
 * SQL. It then checks that the domain's tables, notifications, locks and caches follow. Most tests
 * edit the datastore first and then send the project a ProjectDomainNotificationMessage, because
 * loaded tables are expected to stay as loaded until the matching notification reloads them.
 * Listeners observe the messages the project sends.
 */
using System;
using System.Collections.Generic;
using System.Data;
using exnLib;
using HostServices;
using ILStandardLIB;
using ILVSLib;
using Xunit;

namespace garneVo.Tests
{
    public class ProjectTests
    {
        [Fact]
        public void OpenReadAndCloseAProject()
        {
            using (TestProject t = new TestProject())
            {
                // While open, GetProject with the same spec and project id returns the cached
                // instance instead of reading again.
                Assert.Same(t.Proj, ProjectDomain.GetProject(t.Spec, t.ProjGID));
                Assert.Equal("P-1", t.Proj.ProjCode);
                Assert.Equal("Units=m", t.Proj.ProjParameters);
                Assert.Equal(t.ProjGID.ToString(), t.Proj.ProjectData.Rows[0]["ProjGID"]);
                Assert.True(t.Proj.EmptyWBS);
                Assert.Empty(t.Proj.WBSSubset.Rows);
                Assert.Empty(t.Proj.Sheets.Rows);

                Assert.True(t.Close());
                // After a close that returns true the cache no longer holds the project, so this
                // reads a new instance from the datastore.
                IProjectDomainExt reopened = ProjectDomain.GetProject(t.Spec, t.ProjGID);
                Assert.NotSame(t.Proj, reopened);
                Assert.Equal("P-1", ((ProjectDomain)reopened).ProjCode);
            }
        }

        [Fact]
        public void TheDefaultCategoryIsCreatedOnceSavedAndUnlocked()
        {
            using (TestProject t = new TestProject())
            {
                // The seeded project has no categories, so opening it creates the default one; the
                // count on alcObjectsInUse shows that creating it leaves no lock row behind.
                Assert.Equal("Category 1", ((DataRow)Assert.Single(t.Proj.Categories.Rows))["MCDescr"]);
                Assert.Equal(0L, t.Scalar("select count(*) from alcObjectsInUse"));

                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.Categories, t.ProjGID, null));
                Assert.Single(t.Proj.Categories.Rows);
                // Reloading must not add a second default: exactly one category row is stored for
                // the project.
                Assert.Equal(1L, t.Scalar("select count(*) from alcPMProjCategs where MCProjGID = @p0", t.ProjGID.ToString()));
            }
        }

        [Fact]
        public void ASecondOperationsLockIsRefusedWhileTheFirstHoldsIt()
        {
            using (TestProject t = new TestProject())
            {
                Services s = t.Proj.Services;
                string[] keys = new[] { t.ProjGID.ToString() };
                DataItem[] items = new[] { DataItem.PMProjCategs };
                Guid first = Guid.NewGuid();
                s.LoadData(first, null, items, keys, null, ObjectUseMode.LockForWrite);
                // The same operation id may take the same lock again. A different id is refused
                // with a UserMessageException until ClearObjectsInUse releases the keys.
                s.LoadData(first, null, items, keys, null, ObjectUseMode.LockForWrite);
                Assert.Throws<UserMessageException>(() => s.LoadData(Guid.NewGuid(), null, items, keys, null, ObjectUseMode.LockForWrite));

                s.AppMngmntHostServices.ClearObjectsInUse(items, keys);
                s.LoadData(Guid.NewGuid(), null, items, keys, null, ObjectUseMode.LockForWrite);
            }
        }

        [Fact]
        public void ProjectTypeCountsOnlyWithAWBS()
        {
            using (TestProject t = new TestProject())
            {
                // With an empty WBS no type can be set, so this returns false.
                Assert.False(t.Proj.SetProjType(0));
                t.Db.Execute("insert into alcPMWBS (WBSGID, WBSProjGID, WBSCode) values (@p0, @p1, '01')", Guid.NewGuid().ToString(), t.ProjGID.ToString());
                // The inserted WBS row is seen only after the WBS notification reloads the table.
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.WBS, t.ProjGID, null));
                Assert.False(t.Proj.EmptyWBS);

                Assert.True(t.Proj.SetProjType(2));
                Assert.Equal(2, t.Proj.ProjType);
                // Setting the value already held reports false, so true means the type changed.
                Assert.False(t.Proj.SetProjType(2));
            }
        }

        [Fact]
        public void NotificationsReloadTheirTables()
        {
            using (TestProject t = new TestProject())
            {
                Assert.Empty(t.Proj.Sheets.Rows);
                Assert.True(t.Proj.EmptyWBS);
                t.AddRow("S1", DrawingType.Sheet);
                t.Db.Execute("update alcPMProjects set ProjCode = 'P-2'");
                t.Db.Execute("insert into alcPMWBS (WBSGID, WBSProjGID, WBSCode) values (@p0, @p1, '01')", Guid.NewGuid().ToString(), t.ProjGID.ToString());

                // Each code reloads its own table: ProjectInfo picks up the new code, Sheets the
                // new sheet and WBS the new row.
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.ProjectInfo, t.ProjGID, null));
                Assert.Equal("P-2", t.Proj.ProjCode);
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.Sheets, t.ProjGID, null));
                Assert.Equal("S1", ((DataRow)Assert.Single(t.Proj.Sheets.Rows))["SheetTitle"]);
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.WBS, t.ProjGID, null));
                Assert.Single(t.Proj.WBS.Rows);
            }
        }

        [Fact]
        public void RefreshAllReloadsAndStoresSheetsUnlessTold()
        {
            using (TestProject t = new TestProject())
            using (Listener l = new Listener(t.ProjGID))
            {
                Assert.Empty(t.Proj.Sheets.Rows);
                t.AddRow("S1", DrawingType.Sheet);

                // The Listener joins the project's own group, so it sees what the project sends.
                // With "StoreSheets=0" the sheets are reloaded but no SheetNotificationMessage
                // goes out, while null data sends exactly one.
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.RefreshAll, t.ProjGID, "StoreSheets=0"));
                Assert.Single(t.Proj.Sheets.Rows);
                Assert.DoesNotContain(l.Got, m => m is SheetNotificationMessage);

                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.RefreshAll, t.ProjGID, null));
                Assert.Single(l.Got, m => m is SheetNotificationMessage);
            }
        }

        [Fact]
        public void UpdateTitleRenamesTheLoadedAndTheStoredSheet()
        {
            using (TestProject t = new TestProject())
            {
                string id = t.AddRow("S1", DrawingType.Sheet);
                Assert.Single(t.Proj.Sheets.Rows);

                // The data carries the new title and the drawing id as "Title=...;Id=...". The
                // apostrophes check that the title reaches both the loaded row and the stored row
                // intact.
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.UpdateTitle, t.ProjGID, "Title=O'Brien's plan;Id=" + id));
                Assert.Equal("O'Brien's plan", t.Proj.Sheets.Rows[0]["SheetTitle"]);
                Assert.Equal("O'Brien's plan", t.Scalar("select DRNGTitle from alcPMDrawings where DRNGGID = @p0", id));

                // A blank title is ignored, so the stored title stays as before.
                t.Proj.HandleNotification(new ProjectDomainNotificationMessage(ProjectDomainNotificationCode.UpdateTitle, t.ProjGID, "Title= ;Id=" + id));
                Assert.Equal("O'Brien's plan", t.Scalar("select DRNGTitle from alcPMDrawings where DRNGGID = @p0", id));
            }
        }

        [Fact]
        public void DeleteSheetRemovesItAndReloads()
        {
            using (TestProject t = new TestProject())
            {
                string drawing = t.AddRow("D1", DrawingType.Image);
                string sheet = t.AddRow("S1", DrawingType.Sheet);
                Assert.Single(t.Proj.Sheets.Rows);

                // Only the sheet goes: the reload leaves no sheets, while the image drawing is
                // still listed by GetDrawings.
                t.Proj.DeleteSheet(t.Proj.OperationId, new Guid(sheet));
                Assert.Empty(t.Proj.Sheets.Rows);
                Assert.Equal(drawing, ((DataRow)Assert.Single(t.Proj.GetDrawings().Rows))["DRNGGID"]);
            }
        }

        [Fact]
        public void TheTemporaryGroupKeepsItsItems()
        {
            using (TestProject t = new TestProject())
            {
                IProjectGroup g = t.Proj.ProjectGroup;
                Assert.Same(g, t.Proj.ProjectGroup);
                Guid a = Guid.NewGuid(), b = Guid.NewGuid(), c = Guid.NewGuid();

                // With false, items are appended in order, giving a, b, c; with true, the list is
                // replaced by the new items.
                g.AddItems(new List<Guid> { a, b }, false);
                g.AddItems(new List<Guid> { c }, false);
                Assert.Equal(new[] { a, b, c }, g.LoadItems());
                g.AddItems(new List<Guid> { b }, true);
                Assert.Equal(new[] { b }, g.LoadItems());

                // Clear(true) empties the items but keeps the group's row; Clear(false) removes
                // the row itself, leaving none in the table.
                g.Clear(true);
                Assert.Empty(g.LoadItems());
                Assert.Equal(1L, t.Scalar("select count(*) from alcPMProjectGroups where Id = @p0", g.Id));
                g.Clear(false);
                Assert.Equal(0L, t.Scalar("select count(*) from alcPMProjectGroups"));
            }
        }

        [Fact]
        public void DrawingPropertiesAreReadCachedAndFoundByProject()
        {
            using (TestProject t = new TestProject())
            {
                string id = t.AddRow("D1", DrawingType.Image);
                t.Db.Execute("update alcPMDrawings set DRNGXRefsPath = 'a;b', DRNGScaleX = 2, DRNGOriginY = 5");

                // Properties are found by project id and drawing id. ScaleY, never set, reads 1,
                // and an unknown project id throws ShouldNotHappenException.
                IDrawingProperties dp = ProjectDomain.GetDrawingProperties(t.ProjGID, id);
                Assert.Equal("a;b", dp.XRefsPath);
                Assert.Equal(2, dp.ScaleX(null));
                Assert.Equal(1, dp.ScaleY(null));
                Assert.Equal(5, dp.OriginY);
                // The loaded instance is cached, so false returns it again and true builds a new
                // one.
                Assert.Same(dp, t.Proj.GetDrawingProperties(id, false));
                Assert.NotSame(dp, t.Proj.GetDrawingProperties(id, true));
                Assert.Throws<ShouldNotHappenException>(() => ProjectDomain.GetDrawingProperties(Guid.NewGuid(), id));
            }
        }

        [Fact]
        public void ARefusedCloseLeavesTheProjectOpenAndASecondCloseThrows()
        {
            using (TestProject t = new TestProject())
            {
                // The refusing listener sits in an unrelated group, so its refusal reaches the
                // close through a message sent to every group. That single refusal keeps the
                // project open.
                using (Listener l = new Listener(Guid.NewGuid()) { Answer = false })
                {
                    Assert.False(t.Close());
                    // CloseAllProjects runs on another task with a ten second limit, so a hang
                    // under the refusal fails the test instead of blocking it. The project is
                    // still the cached instance afterwards.
                    Assert.True(System.Threading.Tasks.Task.Run(() => ProjectDomain.CloseAllProjects()).Wait(10000));
                }
                Assert.Same(t.Proj, ProjectDomain.GetProject(t.Spec, t.ProjGID));

                Assert.True(t.Close());
                Assert.Throws<ShouldNotHappenException>(() => t.Close());
            }
        }

        [Fact]
        public void UpdateTableDeletesThenMerges()
        {
            using (TestProject t = new TestProject())
            {
                DataTable dt = t.Proj.Categories;
                DataTable add = dt.Clone();
                // A clone keeps the table's columns, so the values go in as category id,
                // description and project id.
                add.Rows.Add(Guid.NewGuid().ToString(), "Walls", t.ProjGID.ToString());

                // The listed row is deleted first and the new rows merged after, leaving only
                // "Walls". Changes are accepted, so the row reads Unchanged.
                t.Proj.UpdateTable(dt, new[] { dt.Rows[0] }, add);
                Assert.Equal("Walls", ((DataRow)Assert.Single(dt.Rows))["MCDescr"]);
                Assert.Equal(DataRowState.Unchanged, dt.Rows[0].RowState);
            }
        }
    }
}
